/*
 * Base row type that stamps creation and modification audit fields: a date, a UTC time and the
 * acting user's ID. A caller runs CreatedAudit once when a row is first created and ModifiedAudit
 * on later changes. Version is declared here, but neither method changes it.
 */
using Oblatec.Core.Common.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess.Entities
{
    public class AuditedRow : IDataRow
    {
        [Required]
        public int Version { get; set; }

        [Required]
        public DateTime CreatedDate { get; set; }
        [Required]
        public DateTime CreatedUtc { get; set; }
        [Required]
        public string CreatedBy { get; set; }

        [Required]
        public DateTime ModifiedDate { get; set; }
        [Required]
        public DateTime ModifiedUtc { get; set; }
        [Required]
        public string ModifiedBy { get; set; }

        public virtual void CreatedAudit(CurrentUser currentUser)
        {
            CreatedDate = Now.Date;
            CreatedUtc = Now.Utc;
            CreatedBy = currentUser.ID;
            // A new row starts with its modified stamps equal to its created stamps, so both sets
            // are filled from the first save.
            ModifiedDate = CreatedDate;
            ModifiedUtc = CreatedUtc;
            ModifiedBy = CreatedBy;
        }

        /// <summary>
        /// This method is not virtual, unlike CreatedAudit, so subclasses cannot change how updates
        /// are stamped.
        /// </summary>
        public void ModifiedAudit(CurrentUser currentUser)
        {
            ModifiedDate = Now.Date;
            ModifiedUtc = Now.Utc;
            ModifiedBy = currentUser.ID;
        }
    }
}
