/*
 * Maps Core_Sequence, a plain row keyed by its own string ID. It holds a counter (NextValue), an
 * optional prefix and a minimum digit count. It has no EClass, and its audit hooks do nothing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// One ID sequence: the next number, its prefix and the least number of digits.
    /// </summary>
    [Table("Core_Sequence")]
    public class Sequence : IDataRow
    {
        [Key]
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ID { get; set; }
        [Required]
        public int NextValue { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Prefix { get; set; }
        [Required]
        public int MinDigits { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }

        /// <summary>
        /// IDataRow requires these hooks; left empty, they record nothing when a row is created or
        /// changed.
        /// </summary>
        public void CreatedAudit(CurrentUser currentUser) { }
        public void ModifiedAudit(CurrentUser currentUser) { }
    }
}
