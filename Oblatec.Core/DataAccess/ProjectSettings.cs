/*
 * Maps MD_ProjectSettings. A setting is found by a required project ID and a Unicode name, and its
 * value sits in unbounded Unicode Content.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A named setting of a project.
    /// </summary>
    [Table("MD_ProjectSettings")]
    public class ProjectSettings : BasicEntity
    {
        public ProjectSettings()
        {
            // EClass follows the class name, the form FetchEntity resolves.
            EClass = nameof(ProjectSettings);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ProjectID { get; set; }
        /// <summary>
        /// The name is Unicode and capped at 100 characters, while ProjectID is VARCHAR(30).
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        [Required]
        public string Name { get; set; }
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
    }
}
