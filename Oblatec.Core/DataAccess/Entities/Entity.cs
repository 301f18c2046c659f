/*
 * Named, typed, audited entity whose free-form Attributes and Tags are stored as raw JSON text in
 * NVARCHAR(MAX) columns. The JRaw properties expose that text under the JSON names "attributes"
 * and "tags" without parsing it. CreatedAudit fills in a default Name, Status, Type and
 * DepartmentID before the inherited creation stamps are written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess.Entities
{
    public class Entity : AuditedRow, IBasicEntity
    {
        [NotMapped]
        public string AccessType { get; set; }

        [NotMapped]
        public string EClass { get; set; }

        [Key, Required]
        public string ID { get; set; }

        [Required]
        public int SortIndex { get; set; }
        [Required]
        public string Type { get; set; }
        [Required]
        public string Status { get; set; }
        [Required]
        public string DepartmentID { get; set; }
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Holds the raw JSON text and is hidden from serialization, so only AttributesJson appears
        /// in the output.
        /// </summary>
        [JsonIgnore, Column(TypeName = "NVARCHAR(MAX)")]
        public string Attributes { get; set; }

        [NotMapped, JsonProperty("attributes")]
        public JRaw AttributesJson
        {
            get
            {
                // The stored text is emitted verbatim, so it must already be valid JSON. For
                // example, {"a":1} is written as-is, and a null column is written as the JSON
                // literal null.
                return Attributes != null ? new JRaw(Attributes) : new JRaw("null");
            }
            set
            {
                // Stores the raw JSON text of the incoming value back into the mapped column.
                Attributes = value.ToString();
            }
        }

        [JsonIgnore, Column(TypeName = "NVARCHAR(MAX)")]
        public string Tags { get; set; }

        [NotMapped, JsonProperty("tags")]
        public JRaw TagsJson
        {
            get
            {
                // Same pattern as AttributesJson: the raw text goes out unchanged, and a null
                // column becomes JSON null.
                return Tags != null ? new JRaw(Tags) : new JRaw("null");
            }
            set
            {
                Tags = value.ToString();
            }
        }

        public override void CreatedAudit(CurrentUser currentUser)
        {
            // Name defaults to ID, so ID must be assigned before this runs. An entity with ID "X1"
            // and no name ends up named "X1".
            if (string.IsNullOrWhiteSpace(Name))
                Name = ID;
            if (string.IsNullOrWhiteSpace(Status))
                Status = "Initial";
            if (string.IsNullOrWhiteSpace(Type))
                Type = "Other";
            if (string.IsNullOrWhiteSpace(DepartmentID))
                DepartmentID = currentUser.DepartmentID;
            base.CreatedAudit(currentUser);
        }
    }
}
