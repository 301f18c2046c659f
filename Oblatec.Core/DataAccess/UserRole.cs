using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// @name Database.Data-Tables.UserRole
    /// @description system user Role and access permission table
    [Table("Core_UserRole")]
    public class UserRole : BasicEntity
    {
        // built in static Role Name for the data manager.
        public static readonly string DATA_MANAGER = "DataManager";

        public UserRole()
        {
            EClass = nameof(UserRole);
        }
        /// @name Database.Data-Tables.UserRole.Named-Columns.Name
        /// @description The name of the role
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        [Required]
        public string Name { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.Description
        /// @description a description of the role
        public string Description { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.Descriptions
        /// @description a list of descriptions per object type
        [NotMapped]
        public List<string> Descriptions { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.UsedByApp
        /// @description Flag that tells whether the record is used by an app
        [NotMapped]
        public bool UsedByApp { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.Version
        /// @description The version of the record, used for editing records only
        [Required]
        public int Version { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.ModifiedDate
        /// @description The modified Date of the record, used for data accuracy of last modification
        [Required]
        public DateTime ModifiedDate { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.ModifiedUtc
        /// @description The modified UTC of the record, used for data accuracy of last modification
        [Required]
        public DateTime ModifiedUtc { get; set; }

        /// @name Database.Data-Tables.UserRole.Named-Columns.ModifiedBy
        /// @description The user who last modified the record
        [Required]
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Sets created and modified fields from one set of values, so a new record starts with
        /// matching created and modified stamps; the base method is not called here.
        /// </summary>
        public override void CreatedAudit(CurrentUser currentUser)
        {
            CreatedDate = Now.Date;
            CreatedUtc = Now.Utc;
            CreatedBy = currentUser.ID;
            ModifiedDate = CreatedDate;
            ModifiedUtc = CreatedUtc;
            ModifiedBy = currentUser.ID;
        }

        /// <summary>
        /// The base audit runs first, then these three fields are set so they hold this class's
        /// values whatever the base wrote.
        /// </summary>
        public override void ModifiedAudit(CurrentUser currentUser)
        {
            // currentUser must not be null, as its ID is read for both audit fields.
            base.ModifiedAudit(currentUser);
            ModifiedDate = Now.Date;
            ModifiedUtc = Now.Utc;
            ModifiedBy = currentUser.ID;
        }
    }
}
