/*
 * Maps rows of PnS_RackSet: a record tied to a required plate ID, with both UTC and date recording
 * times, and JSON content serialized as raw JSON through ContentJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_RackSet")]
    public class RackSet : PrimaryEntity
    {
        public RackSet()
        {
            EClass = "RackSet";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string PlateID { get; set; }
        
        /// <summary>
        /// Both times are non-nullable, so an unset value is DateTime.MinValue, which [Required]
        /// does not reject.
        /// </summary>
        [Required]
        public DateTime RecordedUtc { get; set; }

        [Required]
        public DateTime RecordedDate { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }

        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            get => Content == null ? new JRaw("null") : new JRaw(Content);
            set => Content = value.ToString();
        }
    }
}
