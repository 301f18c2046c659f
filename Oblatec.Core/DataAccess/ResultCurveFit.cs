/*
 * Stores a curve-fit result in table Assay_ResultCurveFit, tied to a subject by required SubjectID
 * and SubjectClass and optionally to a data series. The fit is kept as a JSON string column. An
 * unmapped companion property exposes it to Newtonsoft serialization as raw JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultCurveFit")]
    public class ResultCurveFit : ResultEntity
    {
        public ResultCurveFit() : base()
        {
            EClass = "ResultCurveFit";
        }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectClass { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string DataSeriesID { get; set; }

        /// <summary>
        /// This column is hidden from JSON and stored as NVARCHAR(MAX); FitResultJson is what gets
        /// serialized in its place.
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string FitResult { get; set; }
        [NotMapped]
        [JsonProperty("fitResult")]
        public JRaw FitResultJson
        {
            get
            {
                // The stored text is wrapped unparsed, so {"a":1} is written as
                // "fitResult":{"a":1} rather than as a quoted string. A null column becomes a JSON
                // null.
                return FitResult == null ? new JRaw("null") : new JRaw(FitResult);
            }
            set
            {
                // This copies the token's raw text into FitResult; a null JRaw reference throws
                // here.
                FitResult = value.ToString();
            }
        }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Model { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ModelVersion { get; set; }

    }
}
