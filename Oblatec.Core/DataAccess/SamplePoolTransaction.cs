/*
 * Maps rows of PnS_SamplePoolTransaction: a quantity booked against a required pool ID, optionally
 * tied to a step ID and a Dti time; EClass is stamped in the constructor.
 */
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_SamplePoolTransaction")]
    public class SamplePoolTransaction : PrimaryEntity
    {
        public SamplePoolTransaction()
        {
            EClass = "SamplePoolTransaction";
        }
        
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string PoolID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StepID { get; set; }

        public DateTime? Dti { get; set; }

        /// <summary>
        /// Non-nullable; an unset quantity is zero.
        /// </summary>
        [Required]
        public decimal Quantity { get; set; }
    }
}
