/*
 * Maps rows of Core_FolderItem, placing a subject, named by ID plus class name, into a folder by
 * FolderID; all three are optional strings, and EClass is stamped in the constructor.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("Core_FolderItem")]
    public class FolderItem : PrimaryEntity
    {
        public FolderItem()
        {
            EClass = "FolderItem";
        }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FolderID { get; set; }

    }
}
