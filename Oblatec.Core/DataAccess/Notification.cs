/*
 * Maps rows of EvM_Notification, a BasicEntity carrying a required type and status, delivery flags
 * for email and SMS, JSON template variables, a URL, content and its own modified-audit columns.
 * CreatedAudit is overridden to fill both the created and the modified fields from one set of
 * values.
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
    [Table("EvM_Notification")]
    public class Notification : BasicEntity
    {
        public Notification()
        {
            EClass = "Notification";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Type { get; set; }
        
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Status { get; set; }

        /// <summary>
        /// Each Send flag pairs with a Sent flag; as non-nullable bools, they default to false when
        /// not set.
        /// </summary>
        [Required]
        public bool SendEmail { get; set; }

        [Required]
        public bool EmailSent { get; set; }

        [Required]
        public bool SendSms { get; set; }

        [Required]
        public bool SmsSent { get; set; }
        
        [Required]
        public bool CanReply { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string TemplateVariables { get; set; }

        [NotMapped]
        [JsonProperty("templateVariables")]
        public JRaw TemplateVariablesJson
        {
            get => TemplateVariables == null ? new JRaw("null") : new JRaw(TemplateVariables);
            set => TemplateVariables = value.ToString();
        }

        [StringLength(256)]
        [Column(TypeName = "NVARCHAR(256)")]
        public string Url { get; set; }
        
        /// <summary>
        /// No length or column type is given, so its size and type come from the provider's default
        /// string mapping.
        /// </summary>
        public string Content { get; set; }

        [Required]
        public int Version { get; set; }

        [Required]
        public DateTime ModifiedDate { get; set; }

        [Required]
        public DateTime ModifiedUtc { get; set; }

        [Required]
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Requires a non-null currentUser. Copying CreatedDate and CreatedUtc into the modified
        /// fields, rather than reading Now again, makes the two pairs identical on insert.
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
    }
}
