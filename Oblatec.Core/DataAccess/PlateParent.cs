/*
 * Association row in PnS_PlateParent linking a required child ID to a required parent ID, with an
 * optional Type string describing the link.
 */
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_PlateParent")]
    public class PlateParent : AssociatedRecord
    {
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ChildID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ParentID { get; set; }

        /// <summary>
        /// Optional, so links can be stored without a type.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }
    }
}
