/*
 * Maps rows of PnS_AnimalGroup; the constructor stamps EClass with the class name.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_AnimalGroup")]
    public class AnimalGroup : PrimaryEntity
    {
        public AnimalGroup()
        {
            EClass = "AnimalGroup";
        }
        
        /// <summary>
        /// Required, non-Unicode and capped at 30 characters.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string OriginID { get; set; }
    }
}
