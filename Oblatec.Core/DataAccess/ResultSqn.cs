/*
 * Maps a result in table Assay_ResultSqn that ties a required sample to a required biosequence,
 * with optional file and oligo IDs, all as VARCHAR(30).
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultSqn")]
    public class ResultSqn : ResultEntity
    {
        public ResultSqn() : base()
        {
            // EClass is set after the base constructor runs, so it replaces any value assigned
            // there.
            EClass = "ResultSqn";
        }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string FileID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SampleID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string BioSequenceID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string OligoID { get; set; }
    }
}
