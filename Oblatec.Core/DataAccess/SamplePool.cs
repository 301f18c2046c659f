/*
 * Maps rows of PnS_SamplePool, pairing a required sample ID and location ID with a required
 * decimal stock level; EClass is stamped in the constructor.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_SamplePool")]
    public class SamplePool : PrimaryEntity
    {
        public SamplePool()
        {
            EClass = "SamplePool";
        }
       
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SampleID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string LocationID { get; set; }

        /// <summary>
        /// Non-nullable, so a new pool holds zero until a level is set.
        /// </summary>
        [Required]
        public decimal StockLevel { get; set; }
    }
}
