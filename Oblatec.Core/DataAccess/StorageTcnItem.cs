/*
 * Association row in PnS_StorageTcnItem linking a required TransactionID to a subject given by ID
 * and class name; all three are required and non-Unicode, up to 30 characters.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_StorageTcnItem")]
    public class StorageTcnItem : AssociatedRecord
    {

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string TransactionID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectClass { get; set; }
    }
}
