/*
 * Maps RLS_ProjectAccessMatrix. Each row grants an access type on a required project to a user or
 * a department, held in two optional columns.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Gives a user or a department Read, Write or Admin access to a project.
    /// </summary>
    [Table("RLS_ProjectAccessMatrix")]
    public class ProjectAccessMatrix : AssociatedRecord
    {
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ProjectID { get; set; }
        /// <summary>
        /// UserID and DepartmentID may both be null at column level; which one a row uses is up to
        /// the code that writes it.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string UserID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string DepartmentID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string AccessType { get; set; }
    }
}
