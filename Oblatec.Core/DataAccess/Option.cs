/*
 * Maps Core_Option: an instance-wide value stored as unbounded Unicode text and found by a
 * required type and name. UserPreference keeps the same type and name fields for a user's own
 * value, under Content instead of ValueText.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// An instance-wide option value, by type and name.
    /// </summary>
    [Table("Core_Option")]
    public class Option : BasicEntity
    {
        public Option()
        {
            EClass = nameof(Option);
        }

        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        [Required]
        public string Type { get; set; }
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        [Required]
        public string Name { get; set; }
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string ValueText { get; set; }
    }
}
