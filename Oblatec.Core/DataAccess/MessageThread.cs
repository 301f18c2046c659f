/*
 * Maps Core_MessageThread. A thread may name a subject by class and ID, and a project, all
 * optional and up to 30 characters. Messages point to it through Message.ThreadID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A thread of messages about one subject.
    /// </summary>
    [Table("Core_MessageThread")]
    public class MessageThread : PrimaryEntity
    {
        public MessageThread()
        {
            // EClass follows the class name for FetchEntity.
            EClass = nameof(MessageThread);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
    }
}
