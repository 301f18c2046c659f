/*
 * Holds an intermediate result in table Assay_ResultIntermediate. Its only column of its own is
 * Content, JSON text stored as NVARCHAR(MAX) and serialized raw as "content" through ContentJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultIntermediate")]
    public class ResultIntermediate : ResultEntity
    {
        public ResultIntermediate() : base()
        {
            EClass = "ResultIntermediate";
        }
        
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            get
            {
                return Content == null ? new JRaw("null") : new JRaw(Content);
            }
            set
            {
                // This copies the token's raw text back into Content; assigning a null reference
                // throws.
                Content = value.ToString();
            }
        }


    }
}
