/*
 * Maps MD_UserLogon, keyed by user ID, so each user has at most one row, and its
 * LastSessionStartedUtc is overwritten rather than appended. The audit hooks are empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// When a user last started a session.
    /// </summary>
    [Table("MD_UserLogon")]
    public class UserLogon : IDataRow
    {
        [Key]
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string UserID { get; set; }
        [Required]
        public DateTime LastSessionStartedUtc { get; set; }

        /// <summary>
        /// No audit stamps are kept for this row.
        /// </summary>
        public void CreatedAudit(CurrentUser currentUser) { }
        public void ModifiedAudit(CurrentUser currentUser) { }
    }
}
