/*
 * Association row in PnS_AnimalGroupDose pairing a group ID and a sample ID, both required, with
 * an optional dose and unit.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_AnimalGroupDose")]
    public class AnimalGroupDose : AssociatedRecord
    {

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string GroupID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SampleID { get; set; }
        
        /// <summary>
        /// Nullable, so a link can exist before any dose is recorded.
        /// </summary>
        public decimal? Dose { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }
    }
}
