/*
 * Maps a result set to table Assay_ResultSet, with flags for publication and approval and a
 * raw-JSON Setup column exposed to serialization through SetupJson. The audit override seeds the
 * group counter when the record is created.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultSet")]
    public class ResultSet : PrimaryEntity
    {
        public ResultSet()
        {
            EClass = "ResultSet";
        }

        /// <summary>
        /// Overwrites any LatestGroup already assigned, so every newly created result set starts at
        /// group 1, then runs the base creation audit with the same user.
        /// </summary>
        public override void CreatedAudit(CurrentUser currentUser)
        {
            LatestGroup = 1;

            base.CreatedAudit(currentUser);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string OriginID { get; set; }
        [Required]
        public int LatestGroup { get; set; }
        [Required]
        public bool Published { get; set; }
        [Required]
        public bool Approved { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ScientistID { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Setup { get; set; }

        [JsonProperty("setup")]
        [NotMapped]
        public JRaw SetupJson
        {
            // A null Setup serializes as JSON null; otherwise the stored text is written unparsed.
            get => Setup == null ? new JRaw("null") : new JRaw(Setup);
            set => Setup = value.ToString();
        }

        [NotMapped]
        public List<ResultSetParent> Parents { get; set; }
        [NotMapped]
        public List<ResultSetParent> Children { get; set; }
    }
}
