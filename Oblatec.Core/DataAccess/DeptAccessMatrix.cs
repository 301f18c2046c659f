/*
 * Maps RLS_DeptAccessMatrix, one row per grant linking a user ID to a department ID with an access
 * type. All three columns are required, non-Unicode and at most 30 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Gives a user Read or Write access to a department.
    /// </summary>
    [Table("RLS_DeptAccessMatrix")]
    public class DeptAccessMatrix : AssociatedRecord
    {
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string UserID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string DepartmentID { get; set; }
        /// <summary>
        /// Stored as plain text, not as an enum.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string AccessType { get; set; }
    }
}
