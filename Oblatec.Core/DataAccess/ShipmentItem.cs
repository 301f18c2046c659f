/*
 * Association row in PnS_ShipmentItem tying an item, named by ID and class name, to a shipment
 * with a required decimal quantity; none of the IDs is required here.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_ShipmentItem")]
    public class ShipmentItem : AssociatedRecord
    {
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ShipmentID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ItemID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ItemClass { get; set; }

        [Required]
        public decimal Quantity { get; set; }
        
    }
}
