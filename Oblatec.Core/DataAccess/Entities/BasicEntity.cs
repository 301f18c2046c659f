/*
 * Lightweight entity with a string ID, an owning user and creation stamps only; it has no
 * modification fields. CreatedAudit fills the owner and the creation stamps. ModifiedAudit is an
 * empty hook that subclasses may override.
 */
using Oblatec.Core.Common.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess.Entities
{
    public class BasicEntity : IBasicEntity, IDataRow
    {
        /// <summary>
        /// AccessType and EClass are left out of the database mapping and exist only on the object
        /// in memory.
        /// </summary>
        [NotMapped]
        public string AccessType { get; set; }

        [NotMapped]
        public string EClass { get; set; }

        public int SortIndex { get; set; }

        [Required]
        public string ID { get; set; }
        [Required]
        public string UserID { get; set; }

        [Required]
        public DateTime CreatedDate { get; set; }
        [Required]
        public DateTime CreatedUtc { get; set; }
        [Required]
        public string CreatedBy { get; set; }

        public virtual void CreatedAudit(CurrentUser currentUser)
        {
            // An owner the caller has already set is kept. Only a null, empty or whitespace UserID
            // falls back to the acting user.
            if (string.IsNullOrWhiteSpace(UserID))
                UserID = currentUser.ID;

            CreatedDate = Now.Date;
            CreatedUtc = Now.Utc;
            CreatedBy = currentUser.ID;
        }

        public virtual void ModifiedAudit(CurrentUser currentUser)
        { }
    }
}
