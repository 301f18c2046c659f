/*
 * Maps a row of RLS_RoleAccessMatrix: a role and its holder, plus two optional scope columns, on
 * top of what AssociatedRecord declares.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Gives a user, or a whole department, a role, optionally scoped to a department or a project.
    /// </summary>
    [Table("RLS_RoleAccessMatrix")]
    public class RoleAccessMatrix : AssociatedRecord
    {
        /// <summary>
        /// The only required column here; every column is VARCHAR(30), matching its StringLength of
        /// 30.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Role { get; set; }
        /// <summary>
        /// Neither UserID nor DepartmentID is marked required, so which one names the holder is up
        /// to the code that writes the row.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string UserID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string DepartmentID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ScopedDepartmentID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ScopedProjectID { get; set; }
    }
}
