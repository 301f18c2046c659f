/*
 * Links a child ID to a parent ID in table Assay_ResultSetParent. ChildID, ParentID and Type are
 * all required VARCHAR(30) values, so each link must carry a type.
 */
using System;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultSetParent")]
    public class ResultSetParent : AssociatedRecord
    {
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string ChildID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string ParentID { get; set; }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string Type { get; set; }
    }
}
