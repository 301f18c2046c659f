/*
 * Maps rows of Core_Event: an event about a subject given by ID and class name, with JSON content,
 * an optional new status and a Dti timestamp. Content is serialized through ContentJson as raw
 * JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("Core_Event")]
    public class Event : PrimaryEntity
    {
        public Event()
        {
            EClass = "Event";
        }
       
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }

        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // When Content is null, the getter emits the JSON literal null instead of building a
            // raw value from a null string.
            get => Content == null ? new JRaw("null") : new JRaw(Content);
            set => Content = value.ToString();
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string NewStatus { get; set; }

        public DateTime? Dti { get; set; }
    }
}
