/*
 * Maps MD_Department: a required Unicode name of up to 850 characters and a required status of up
 * to 30.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A department that users and records belong to.
    /// </summary>
    [Table("MD_Department")]
    public class Department : BasicEntity
    {
        public Department()
        {
            // EClass is the class name, so OblatecDBContext.FetchEntity can resolve the type from
            // it.
            EClass = nameof(Department);
        }

        [StringLength(850)]
        [Column(TypeName = "NVARCHAR(850)")]
        [Required]
        public string Name { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Status { get; set; }
    }
}
