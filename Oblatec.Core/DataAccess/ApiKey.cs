using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// An API key of a user, kept only as a hash, valid for one scope or all.
    /// </summary>
    [Table("Core_ApiKey")]
    public class ApiKey : BasicEntity
    {
        public ApiKey()
        {
            EClass = nameof(ApiKey);
        }

        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Name { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        [Required]
        public string Hash { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Scope { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Status { get; set; }
    }
}
