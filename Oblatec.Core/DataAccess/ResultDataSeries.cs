/*
 * Stores a data series for a subject in table Assay_ResultDataSeries. Its content is an
 * NVARCHAR(MAX) string that is hidden from JSON and emitted raw under "content" through
 * ContentJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultDataSeries")]
    public class ResultDataSeries : ResultEntity
    {
        public ResultDataSeries() : base()
        {
            EClass = "ResultDataSeries";
        }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectClass { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            get
            {
                // A null column is emitted as JSON null. Otherwise the stored text is inserted
                // unchanged, so it must already be valid JSON for the output to parse.
                return Content == null ? new JRaw("null") : new JRaw(Content);
            }
            set
            {
                Content = value.ToString();
            }
        }


    }
}
