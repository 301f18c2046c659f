/*
 * Stores a peptide result in table Assay_ResultSignalPep. It holds the required peptide sequence,
 * its length and the algorithm name, an optional ProtSeqID, and the algorithm parameters as JSON
 * text serialized raw as "parameters".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultSignalPep")]
    public class ResultSignalPep : ResultEntity
    {
        public ResultSignalPep() : base()
        {
            EClass = "ResultSignalPep";
        }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProtSeqID { get; set; }
        [StringLength(100), Column(TypeName = "VARCHAR(100)"), Required]
        public string PeptideSeq { get; set; }
        /// <summary>
        /// Length is a non-nullable int set apart from PeptideSeq. Nothing here checks that it
        /// equals PeptideSeq.Length, and an unset value saves as 0.
        /// </summary>
        [Required]
        public int Length { get; set; }
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string Algorithm { get; set; }
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Parameters { get; set; }
        [NotMapped]
        [JsonProperty("parameters")]
        public JRaw ParametersJson
        {
            get
            {
                // A null Parameters column serializes as JSON null instead of being skipped.
                return Parameters == null ? new JRaw("null") : new JRaw(Parameters);
            }
            set
            {
                Parameters = value.ToString();
            }
        }



    }
}
