/*
 * Links one plasmid to one biosequence in table Bio_PlasmidBiosequence as an AssociatedRecord.
 * Both IDs are required VARCHAR(30) values, and the optional Type labels the link.
 */
using System;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Bio_PlasmidBiosequence")]
    public class PlasmidBiosequence : AssociatedRecord
    {
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string PlasmidID { get; set; }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string BioSequenceID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }
    }
}
