/*
 * Maps rows of EvM_Subscription, a BasicEntity with a required status and type, email and SMS
 * switches, a JSON condition, an email frequency and a version. CreatedAudit and ModifiedAudit are
 * overridden together: creation fills both the created and the modified stamps, and ModifiedAudit
 * writes only the modified trio.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// BasicEntity does not set Modified fields, so this class declares them and fills them in
    /// CreatedAudit and ModifiedAudit.
    /// </summary>
    [Table("EvM_Subscription")]
    public class Subscription : BasicEntity
    {
        public Subscription()
        {
            EClass = "Subscription";
        }
       
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Status { get; set; }

        /// <summary>
        /// Wider than the other codes here, allowing up to 100 non-Unicode characters.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        [Required]
        public string Type { get; set; }

        [Required]
        public bool Email { get; set; }

        [Required]
        public bool Sms { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Condition { get; set; }

        [NotMapped]
        [JsonProperty("condition")]
        public JRaw ConditionJson
        {
            // A null Condition is emitted as the JSON literal null rather than being left out.
            get => Condition == null ? new JRaw("null") : new JRaw(Condition);
            set => Condition = value.ToString();
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string EmailFrequency { get; set; }

        [Required]
        public int Version { get; set; }

        [Required]
        public DateTime ModifiedDate { get; set; }

        [Required]
        public DateTime ModifiedUtc { get; set; }

        [Required]
        public string ModifiedBy { get; set; }
        
        /// <summary>
        /// Needs a non-null currentUser; the modified stamps copy the created ones, so both pairs
        /// match exactly on insert.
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
        /// Needs a non-null currentUser and leaves CreatedBy, CreatedDate and CreatedUtc as they
        /// were set at creation.
        /// </summary>
        public override void ModifiedAudit(CurrentUser currentUser)
        {
            ModifiedDate = Now.Date;
            ModifiedUtc = Now.Utc;
            ModifiedBy = currentUser.ID;
        }
    }
}
