/*
 * Defines nine result record types for mass spectrometry, FACS, fermenter, time-series and LCMS
 * data, each mapped to its own table and derived from ResultEntity. Every constructor runs the
 * base constructor first and then writes the class's own name into EClass, so each instance
 * carries that string from creation on. Records refer to each other only through string ID fields
 * such as HitID, SampleID, GatingSetID and PopulationID, with no relationship properties declared
 * here. Three classes keep a JSON document as text in an NVARCHAR(MAX) column and expose it
 * through an unmapped JRaw property. That property writes the stored text verbatim into serialized
 * output.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.DataAccess.Entities;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Mass Spectrometry Hit
    /// </summary>
    [Table("AppMS_ResultMSHit")]
    public class ResultMSHit: ResultEntity
    {
        /// <summary>
        /// EClass is assigned after base() returns, so it overrides anything the base constructor
        /// set. The value is a string literal, so renaming the class does not change it.
        /// </summary>
        public ResultMSHit() : base() { EClass = "ResultMSHit"; }
        [StringLength(100), Column(TypeName = "VARCHAR(100)")]
        public string Description { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Quality { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string CompoundID { get; set; }
        /// <summary>
        /// The measurements are nullable, so a value that was not reported stays null rather than
        /// being stored as 0.
        /// </summary>
        public double? DescriptivePower { get; set; }
        public double? PrecisionPct { get; set; }
        public double? PrecisionArea { get; set; }
        public double? PrecisionQuantified { get; set; }
        public double? MoverZ { get; set; }
        public double? RetentionTime { get; set; }
        public double? RSquared { get; set; }
        /// <summary>
        /// InternalStandard is NVARCHAR, unlike the VARCHAR text fields around it, so it can hold
        /// Unicode text up to 100 characters.
        /// </summary>
        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string InternalStandard { get; set; }
        public double? LimitOfDetection { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }
        public int? ChainLength { get; set; }
        public int? DoubleBonds { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string CompoundClass { get; set; }
        [StringLength(200), Column(TypeName = "NVARCHAR(200)")]
        public string IdentityElements { get; set; }
    }

    /// <summary>
    /// Mass Spectrometry Quantity
    /// </summary>
    [Table("AppMS_ResultMSQuantity")]
    public class ResultMSQuantity : ResultEntity
    {
        public ResultMSQuantity() : base() { EClass = "ResultMSQuantity"; }
        /// <summary>
        /// A quantity row must name both a hit and a sample; each ID is required and capped at 30
        /// characters.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string HitID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SampleID { get; set; }
        public double? Area { get; set; }
        public double? Quantity { get; set; }
        /// <summary>
        /// QuantityText allows only 10 characters, so a longer textual quantity fails validation.
        /// </summary>
        [StringLength(10), Column(TypeName = "VARCHAR(10)")]
        public string QuantityText { get; set; }
        /// <summary>
        /// Spectrum has no length or column-type attribute, so its size and type come from the
        /// provider's default string mapping.
        /// </summary>
        public string Spectrum { get; set; }
    }

    /// <summary>
    /// FACS Tube Data
    /// </summary>
    [Table("AppFACS_ResultFACSTube")]
    public class ResultFACSTube : ResultEntity
    {
        /// <summary>
        /// Same constructor pattern: after base() runs, EClass becomes this class's name.
        /// </summary>
        public ResultFACSTube() : base() { this.EClass = "ResultFACSTube"; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SampleID { get; set; }
        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string AssayName { get; set; }
        public int? VolumeAcquired_nl { get; set; }
        public DateTime? DtiBegin { get; set; }
        public DateTime? DtiEnd { get; set; }
    }

    /// <summary>
    /// Fermenter Instrument Data
    /// </summary>
    [Table("AppFerm_ResultFermOnline")]
    public class ResultFermOnline : ResultEntity
    {
        public ResultFermOnline() : base() { this.EClass = "ResultFermOnline"; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string FermentationID { get; set; }
        /// <summary>
        /// Content holds the JSON text exactly as stored. JsonIgnore keeps the raw string out of
        /// serialized output, so the document appears once, under "content".
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
        /// <summary>
        /// NotMapped keeps ContentJson out of the table, and JRaw makes the serializer emit
        /// Content's text unchanged. For example, a Content of {"t":[1,2]} comes out as
        /// "content":{"t":[1,2]} rather than as a quoted, escaped string, so Content must hold
        /// well-formed JSON.
        /// </summary>
        [NotMapped()]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // A null Content becomes the JSON literal null, giving "content":null. Each read
            // builds a new JRaw from the current text.
            get { return (Content == null) ? new JRaw("null") : new JRaw(Content); }
            // The setter stores the JRaw's text in Content, so JSON read into this property is
            // saved as its raw text.
            set { Content = value.ToString(); }
        }
    }

    /// <summary>
    /// Time Series Instrument Data
    /// </summary>
    [Table("Assay_ResultTimeSeries")]
    public class ResultTimeSeries : ResultEntity
    {
        public ResultTimeSeries() : base() { this.EClass = "ResultTimeSeries"; }
        /// <summary>
        /// Both subject fields are required, so a series cannot pass validation without a subject
        /// ID and a subject class string.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
        [NotMapped()]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // Same null handling as ResultFermOnline: a missing Content serializes as null.
            get { return (Content == null) ? new JRaw("null") : new JRaw(Content); }
            set { Content = value.ToString(); }
        }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string FileID { get; set; }
    }

    /// <summary>
    /// FACS Gating Set (or transformation) for a FACS Tube
    /// </summary>
    [Table("AppFACS_ResultFACSGatingSet")]
    public class ResultFACSGatingSet : ResultEntity
    {
        public ResultFACSGatingSet() : base() { this.EClass = "ResultFACSGatingSet"; }
        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Description { get; set; }
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Parameters { get; set; }
        /// <summary>
        /// Parameters is passed through the same way, appearing as raw JSON under "parameters".
        /// </summary>
        [NotMapped()]
        [JsonProperty("parameters")]
        public JRaw ParametersJson
        {
            get { return (Parameters == null) ? new JRaw("null") : new JRaw(Parameters); }
            set { Parameters = value.ToString(); }
        }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string PlateID { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string FileID { get; set; }
    }

    /// <summary>
    /// FACS Gating Population within a FACS Gating Set
    /// </summary>
    [Table("AppFACS_ResultFACSPopulation")]
    public class ResultFACSPopulation : ResultEntity
    {
        public ResultFACSPopulation() : base() { this.EClass = "ResultFACSPopulation"; }
        /// <summary>
        /// ParentID and RootID are plain strings with no relationship attribute, so nothing here
        /// checks that they name existing rows.
        /// </summary>
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ParentID { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string RootID { get; set; }
        /// <summary>
        /// IsTotal is a non-nullable bool, so Required can never fail for it; an unset value is
        /// simply false.
        /// </summary>
        [Required]
        public Boolean IsTotal { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string GatingSetID { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string FileID { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string PlateID { get; set; }
        /// <summary>
        /// Lineage has no declared length, so its column size is left to the provider's mapping.
        /// </summary>
        public string Lineage { get; set; }
    }

    /// <summary>
    /// FACS Count and Statistics for one Population within a FACS Gating Set
    /// </summary>
    [Table("AppFACS_ResultFACSCount")]
    public class ResultFACSCount : ResultEntity
    {
        public ResultFACSCount() : base() { this.EClass = "ResultFACSCount"; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string TubeID { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string GatingSetID { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string PopulationID { get; set; }
        public int? Count { get; set; }
        /// <summary>
        /// The percentages are decimal? rather than double?, so they are stored as exact decimal
        /// values; no precision is declared here.
        /// </summary>
        public decimal? PctParent { get; set; }
        public decimal? PctTotal { get; set; }
    }

    /// <summary>
    /// Result Entity for Mass Spectrometry Quantification
    /// </summary>
    [Table("Assay_ResultLCMS")]
    public class ResultLCMS : ResultEntity
    {
        public ResultLCMS() : base() { EClass = "ResultLCMS"; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SampleID { get; set; }
        /// <summary>
        /// MOverZ here and MoverZ in ResultMSHit differ in casing, so code that refers to these
        /// properties by name must use each class's own spelling.
        /// </summary>
        public double? MOverZ { get; set; }
        public double? Retention_min { get; set; }
        public double? PeakArea { get; set; }
        [StringLength(100), Column(TypeName = "VARCHAR(100)")]
        public string ValueText { get; set; }
        public double? Quantity { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string CompoundID { get; set; }
        [StringLength(100), Column(TypeName = "VARCHAR(100)")]
        public string CompoundLabel { get; set; }
    }
}
