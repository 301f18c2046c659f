/*
 * Entity with external-system references, a display ID, a description, an optional date and a
 * creating user. Its CreatedAudit fills a blank UserID from the acting user and then runs the
 * Entity defaults and audit stamps.
 */
using System;

namespace Oblatec.Core.DataAccess.Entities
{
    public class PrimaryEntity : Entity
    {
        public override void CreatedAudit(Common.Models.CurrentUser currentUser)
        {
            if (string.IsNullOrWhiteSpace(UserID))
                UserID = currentUser.ID;

            base.CreatedAudit(currentUser);
        }

        public string DisplayID { get; set; }
        public string ExternalURI { get; set; }
        public string ExternalID { get; set; }
        public string ExternalSystem { get; set; }

        public string Description { get; set; }
        /// <summary>
        /// UserID is declared here; Entity itself has no such property.
        /// </summary>
        public string UserID { get; set; } // creator
        public DateTime? Date { get; set; }
    }
}
