/*
 * Maps the Log_AuditEvent table. Each row ties an event type, a report and content to a subject
 * named by its class and ID, with an optional version number. The constructor stamps the row's
 * entity class.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// An audit event on a subject, in the order of the subject's versions.
    /// </summary>
    [Table("Log_AuditEvent")]
    public class AuditEvent : BasicEntity
    {
        public AuditEvent()
        {
            // EClass is the bare class name, the form OblatecDBContext.FetchEntity joins to the
            // namespace to find the type again.
            EClass = nameof(AuditEvent);
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }
        public int? SubjectVersion { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Report { get; set; }
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }
    }
}
