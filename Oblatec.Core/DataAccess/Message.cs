/*
 * Maps Core_Message. Each message must belong to a thread by ID and may also name a subject and a
 * project, with its Unicode body in an unbounded column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// One message of a thread.
    /// </summary>
    [Table("Core_Message")]
    public class Message : PrimaryEntity
    {
        public Message()
        {
            // EClass follows the class name, the form FetchEntity resolves.
            EClass = nameof(Message);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ThreadID { get; set; }
        /// <summary>
        /// SubjectClass and SubjectID are optional here, whereas Note requires both.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
    }
}
