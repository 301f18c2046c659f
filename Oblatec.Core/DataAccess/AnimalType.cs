/*
 * Maps rows of PnS_AnimalType, stamping EClass in the constructor and holding optional species and
 * strain text.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_AnimalType")]
    public class AnimalType: PrimaryEntity
    {
        public AnimalType()
        {
            EClass = "AnimalType";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Species { get; set; }

        /// <summary>
        /// NVARCHAR rather than VARCHAR, so strain names may hold Unicode characters, up to 100 of
        /// them.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Strain { get; set; }
    }
}
