/*
 * Defines the plasmid record as an Entity Framework entity in table Bio_Plasmid, built on
 * PrimaryEntity. The constructor tags each instance with its class string. The other properties
 * are optional text columns, and their length attributes drive both validation and the column
 * type.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Bio_Plasmid")]
    public class Plasmid : PrimaryEntity
    {
        public Plasmid()
        {
            // This runs for every new instance, so EClass starts as "Plasmid" before any other
            // property is assigned.
            EClass = "Plasmid";
        }

        /// <summary>
        /// IDs use non-Unicode VARCHAR(30) and descriptive fields use NVARCHAR(100); each
        /// StringLength matches its column size.
        /// </summary>
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Storage { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Content { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Resistance { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Gene { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Promoter { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Terminator { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Vector { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string IntegrationSite { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string ReplicationOrigin { get; set; }

        /// <summary>
        /// Genotype has no length attribute, so it declares no limit, unlike the other text
        /// properties.
        /// </summary>
        public string Genotype { get; set; }
            
    }
}
