/*
 * Maps rows of PnS_Batch: a PrimaryEntity with EClass stamped in the constructor and optional
 * 30-character references to a plasmid and a cell clone, plus a stock unit and a preparer.
 */
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_Batch")]
    public class Batch : PrimaryEntity
    {
        public Batch()
        {
            EClass = "Batch";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string PlasmidID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CellCloneID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StockUnit { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string PreparedBy { get; set; }

        /// <summary>
        /// Nullable, so a batch can be saved before its preparation date is known.
        /// </summary>
        public DateTime? PreparedDate { get; set; }
    }
}
