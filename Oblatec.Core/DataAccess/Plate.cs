/*
 * Maps a barcoded plate to table PnS_Plate, recording its format, grid size, origin, storage
 * location and raw-JSON sample information. SampleInfo holds the JSON text in the database, while
 * SampleInfoJson carries it through serialization unparsed under the name sampleInfo. The Parents
 * and Children lists of PlateParent are not mapped and must be filled separately.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_Plate")]
    public class Plate : PrimaryEntity, IBarcodedEntity
    {
        public Plate()
        {
            EClass = "Plate";
        }

        /// <summary>
        /// NVARCHAR keeps the barcode Unicode, unlike the VARCHAR ID columns, and StringLength
        /// matches the 50-character column so over-long values fail validation before reaching the
        /// database.
        /// </summary>
        [StringLength(50)]
        [Column(TypeName = "NVARCHAR(50)")]
        public string Barcode { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Format { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }
        /// <summary>
        /// This is a non-nullable int, so an unset row count is 0.
        /// </summary>
        [Required]
        public int NRows { get; set; }
        [Required]
        public int NCols { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Lineage { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string LocationID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Position { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string SampleInfo { get; set; }

        [JsonProperty("sampleInfo")]
        [NotMapped]
        public JRaw SampleInfoJson
        {
            get => SampleInfo == null ? new JRaw("null") : new JRaw(SampleInfo);
            set => SampleInfo = value.ToString();
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }

        [NotMapped]
        public List<PlateParent> Parents { get; set; }
        [NotMapped]
        public List<PlateParent> Children { get; set; }
    }
}
