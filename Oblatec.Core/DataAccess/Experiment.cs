/*
 * Defines the stored shape of an experiment row in table WFM_Experiment, plus a small ID-pair type
 * used for its child list. Setup holds raw JSON text in an NVARCHAR(MAX) column. It reaches JSON
 * serialization only through SetupJson, which embeds that text unparsed under the name setup. The
 * Children list is not mapped, so it is never stored with the row and holds only what calling code
 * assigns.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Pairs a parent ID with a child ID; Experiment and Step use it as the element type of their
    /// unmapped Children lists.
    /// </summary>
    public class EntityParent
    {
        public string ParentID { get; set; }
        public string ChildID { get; set; }
    }

    [Table("WFM_Experiment")]
    public class Experiment : PrimaryEntity
    {
        public Experiment()
        {
            // Fixes the entity class tag so each new instance identifies itself as an experiment.
            EClass = "Experiment";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ParentID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ElnNo { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StudyNo { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ScientistID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string AnalystID { get; set; }
        [Required]
        public bool Approved { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Setup { get; set; }

        [JsonProperty("setup")]
        [NotMapped]
        public JRaw SetupJson
        {
            // Passes the stored text through as-is, so it must already be valid JSON; a null
            // column becomes the JSON literal null rather than an omitted property.
            get => Setup == null ? new JRaw("null") : new JRaw(Setup);
            set => Setup = value.ToString();
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Builder { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SopID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SopVersionID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string MethodID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string TemplateID { get; set; }
        public DateTime? DateStarted { get; set; }
        public DateTime? DateCompleted { get; set; }
        public DateTime? DateCanceled { get; set; }
        public bool? IsTemplate { get; set; }

        [NotMapped]
        public List<EntityParent> Children { get; set; }
    }
}
