/*
 * Links one plasmid to one compound in table Bio_PlasmidCompound as an AssociatedRecord. Both IDs
 * are required VARCHAR(30) values, and the optional Type, also up to 30 characters, labels the
 * link.
 */
using System;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Bio_PlasmidCompound")]
    public class PlasmidCompound : AssociatedRecord
    {
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string PlasmidID { get; set; }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string CompoundID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }
    }
}
