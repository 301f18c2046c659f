/*
 * Maps rows of Core_Folder, stamping EClass in the constructor; ParentID and ProjectID are
 * optional plain string keys, with no navigation properties declared.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("Core_Folder")]
    public class Folder : PrimaryEntity
    {
        public Folder()
        {
            EClass = "Folder";
        }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ParentID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
    }
}
