/*
 * Maps a workflow step to table WFM_Step, linked to an experiment through ExperimentID and to
 * another row through ParentID. It repeats Experiment's SOP, method, template and date fields and
 * adds a duration, a location and a project. Its setup is kept as raw JSON text and surfaced
 * through SetupJson. Children uses the EntityParent pair type and is not stored.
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
    [Table("WFM_Step")]
    public class Step : PrimaryEntity
    {
        public Step()
        {
            EClass = "Step";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ParentID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ExperimentID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string AnalystID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string LocationID { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Setup { get; set; }

        [JsonProperty("setup")]
        [NotMapped]
        public JRaw SetupJson
        {
            // Wraps the column text without parsing or reformatting it; null maps to the JSON
            // literal null.
            get => Setup == null ? new JRaw("null") : new JRaw(Setup);
            // Stores the raw text of the incoming token, so JSON posted under setup lands in the
            // column unchanged.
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
        /// <summary>
        /// Nullable, with no unit stated in the code; null leaves the duration unset.
        /// </summary>
        public int? Duration { get; set; }
        public DateTime? DateStarted { get; set; }
        public DateTime? DateCompleted { get; set; }
        public DateTime? DateCanceled { get; set; }
        public bool? IsTemplate { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }

        [NotMapped]
        public List<EntityParent> Children { get; set; }
    }
}
