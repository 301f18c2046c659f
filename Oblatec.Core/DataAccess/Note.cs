/*
 * Maps Core_Note: every note must name its subject by class and ID, and it carries optional
 * Unicode content of any length.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A note on a subject.
    /// </summary>
    [Table("Core_Note")]
    public class Note : PrimaryEntity
    {
        public Note()
        {
            EClass = nameof(Note);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectClass { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectID { get; set; }
        /// <summary>
        /// NVARCHAR(MAX) with no StringLength, so validation puts no limit on its length.
        /// </summary>
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
    }
}
