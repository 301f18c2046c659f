/*
 * Audited row keyed by a numeric ID, with a required sort position.
 */
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess.Entities
{
    public class AssociatedRecord : AuditedRow
    {
        [Key, Required]
        public long ID { get; set; }
        [Required]
        public int SortIndex { get; set; }
    }
}
