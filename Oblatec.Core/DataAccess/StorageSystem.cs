/*
 * Maps rows of PnS_StorageSystem, stamping EClass in the constructor and holding an optional
 * content type code of up to 30 characters.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_StorageSystem")]
    public class StorageSystem : PrimaryEntity
    {
        public StorageSystem()
        {
            EClass = "StorageSystem";
        }
        
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ContentType { get; set; }
    }
}
