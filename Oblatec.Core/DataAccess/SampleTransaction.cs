/*
 * Maps rows of PnS_SampleTransaction: a quantity against a required sample ID, with an optional
 * step ID, a transfer index and a taken date; EClass is stamped in the constructor.
 */
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_SampleTransaction")]
    public class SampleTransaction : PrimaryEntity
    {
        public SampleTransaction()
        {
            EClass = "SampleTransaction";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SampleID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StepID { get; set; }

        /// <summary>
        /// Non-nullable int, so it defaults to 0 if never assigned.
        /// </summary>
        [Required]
        public int TransferIndex { get; set; }
        
        [Required]
        public DateTime TakenDate { get; set; }
        
        [Required]
        public decimal Quantity { get; set; }
        
    }
}
