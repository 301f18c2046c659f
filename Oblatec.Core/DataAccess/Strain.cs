/*
 * Maps strains to table Bio_Strain as a PrimaryEntity. Origin, product and parent references are
 * VARCHAR(30) IDs, while resistance and storage are NVARCHAR(100) text.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Bio_Strain")]
    public class Strain : PrimaryEntity
    {
        public Strain()
        {
            EClass = "Strain";
        }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Resistance { get; set; }

        /// <summary>
        /// Host, like Genotype below, declares no length limit, unlike the other text columns.
        /// </summary>
        public string Host { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProductID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ParentID { get; set; }

        public string Genotype { get; set; }
           
        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Storage { get; set; }
    }
}
