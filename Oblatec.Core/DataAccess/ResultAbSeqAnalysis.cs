/*
 * Stores one sequence-analysis result in table Assay_ResultAbSeqAnalysis, extending ResultEntity
 * with a required BioSequenceID and optional analysis columns. The constructor chains to the base
 * constructor before setting EClass, so "ResultAbSeqAnalysis" replaces any value the base
 * assigned.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultAbSeqAnalysis")]
    public class ResultAbSeqAnalysis : ResultEntity
    {
        public ResultAbSeqAnalysis() : base()
        {
            EClass = "ResultAbSeqAnalysis";
        }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string BioSequenceID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string AbChainID { get; set; }

        /// <summary>
        /// Because the column is nullable, it holds three states: unknown, true or false.
        /// </summary>
        public bool? IsAntibody { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Isotype { get; set; }

        /// <summary>
        /// Each CDR string (up to 50 characters) is paired with a nullable position. Nothing here
        /// ties a position to its string, so set both together.
        /// </summary>
        [StringLength(50), Column(TypeName = "VARCHAR(50)")]
        public string CDR1 { get; set; }

        public int? PosCDR1 { get; set; }

        [StringLength(50), Column(TypeName = "VARCHAR(50)")]
        public string CDR2 { get; set; }

        public int? PosCDR2 { get; set; }

        [StringLength(50), Column(TypeName = "VARCHAR(50)")]
        public string CDR3 { get; set; }

        public int? PosCDR3 { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Species { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string GermlineV { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string GermlineJ { get; set; }

        /// <summary>
        /// The count and the HyperMutations text are stored separately, and neither is derived from
        /// the other.
        /// </summary>
        public int? NHyperMutations { get; set; }

        public string HyperMutations { get; set; }

        public string Numbering { get; set; }


    }
}
