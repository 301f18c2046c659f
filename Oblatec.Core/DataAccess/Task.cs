/*
 * Maps rows of Core_Task: work about a subject named by ID and class name, with free-text content,
 * timing, priority, assignee and project, all optional; EClass is stamped in the constructor.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("Core_Task")]
    public class Task : PrimaryEntity
    {
        public Task()
        {
            EClass = "Task";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }

        /// <summary>
        /// No length or column type is given, so its size and type come from the provider's default
        /// string mapping.
        /// </summary>
        public string Content { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Timing { get; set; }

        [StringLength(10)]
        [Column(TypeName = "VARCHAR(10)")]
        public string Priority { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string AssignedTo { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
    }
}
