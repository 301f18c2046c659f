/*
 * Annotates a span of a biosequence in table Bio_SequenceAnnotation as a PrimaryEntity, optionally
 * linked to a result set and a fragment. The value can be held as int, decimal, float or text, and
 * only the 200-character text is required.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Bio_SequenceAnnotation")]
    public class SequenceAnnotation : PrimaryEntity
    {
        public SequenceAnnotation()
        {
            EClass = "SequenceAnnotation";
        }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ResultSetID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string BioSequenceID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Fragment { get; set; }

        /// <summary>
        /// StartPos and EndPos are non-nullable ints, so an unset position saves as 0 rather than
        /// failing validation; no rule orders the two.
        /// </summary>
        [Required]
        public int StartPos { get; set; }

        [Required]
        public int EndPos { get; set; }

        public int? ValueInt { get; set; }

        public decimal? ValueDecimal { get; set; }

        [StringLength(200), Column(TypeName ="NVARCHAR(200)"), Required]
        public string ValueText { get; set; }

        public double? ValueFloat { get; set; }
           
    }
}
