/*
 * Records a feature on a biosequence in table Assay_ResultSeqFeature. It holds an optional
 * sequence ID, nullable start and end positions, quality data kept as JSON text, and DNA and
 * protein strings.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultSeqFeature")]
    public class ResultSeqFeature : ResultEntity
    {
        public ResultSeqFeature() : base()
        {
            EClass = "ResultSeqFeature";
        }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string BioSequenceID { get; set; }
        /// <summary>
        /// Both positions are nullable, and no rule here keeps PosStart at or below PosEnd.
        /// </summary>
        public int? PosStart { get; set; }
        public int? PosEnd { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Quality { get; set; }
        [NotMapped]
        [JsonProperty("quality")]
        public JRaw QualityJson
        {
            get
            {
                // A null Quality is emitted as JSON null; any other stored text is inserted
                // verbatim, so it must be valid JSON.
                return Quality == null ? new JRaw("null") : new JRaw(Quality);
            }
            set
            {
                Quality = value.ToString();
            }
        }

        /// <summary>
        /// Neither sequence string declares a length limit.
        /// </summary>
        public string DnaSeq { get; set; }
        public string ProtSeq { get; set; }

    }
}
