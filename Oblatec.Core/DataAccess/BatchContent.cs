/*
 * Association row in PnS_BatchContent tying a required batch ID and compound ID to an optional
 * content batch and concentration. The free-form Attributes JSON is stored as text and exposed to
 * Json.NET through a raw wrapper.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_BatchContent")]
    public class BatchContent : AssociatedRecord
    {

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string BatchID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ContentBatchID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string CompoundID { get; set; }

        public double? Conc { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ConcUnit { get; set; }

        /// <summary>
        /// Hidden from serialization; AttributesJson carries it instead, so the text goes out as
        /// embedded JSON rather than as an escaped string.
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Attributes { get; set; }

        [NotMapped]
        [JsonProperty("attributes")]
        public JRaw AttributesJson
        {
            get => Attributes == null ? new JRaw("null") : new JRaw(Attributes);
            set => Attributes = value.ToString();
        }
    }
}
