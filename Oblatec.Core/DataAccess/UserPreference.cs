/*
 * Maps MD_UserPreference: a value looked up by a required type and Unicode name, with its content
 * in unbounded Unicode text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A user's own value of an option, by type and name.
    /// </summary>
    [Table("MD_UserPreference")]
    public class UserPreference : BasicEntity
    {
        public UserPreference()
        {
            // EClass follows the class name for FetchEntity.
            EClass = nameof(UserPreference);
        }

        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        [Required]
        public string Type { get; set; }
        /// <summary>
        /// The name is NVARCHAR but the type is VARCHAR, so only the name is stored as Unicode.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        [Required]
        public string Name { get; set; }
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
    }
}
