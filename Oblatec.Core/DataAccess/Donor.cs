/*
 * Maps rows of PnS_Donor, stamping EClass in the constructor, with an optional species and source.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_Donor")]
    public class Donor : PrimaryEntity
    {
        public Donor()
        {
            EClass = "Donor";
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Species { get; set; }

        /// <summary>
        /// Unicode column of up to 100 characters, unlike the VARCHAR species code.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Source { get; set; }
    }
}
