/*
 * Maps RLS_PermissionMatrix: one row links a user role ID to a permission ID. Both are required,
 * and the permission ID allows up to 100 characters against 30 for the role.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Grants a permission to a user role.
    /// </summary>
    [Table("RLS_PermissionMatrix")]
    public class PermissionMatrix : BasicEntity
    {
        public PermissionMatrix()
        {
            // EClass follows the class name.
            EClass = nameof(PermissionMatrix);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string UserRoleID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        [Required]
        public string PermissionID { get; set; }
    }
}
