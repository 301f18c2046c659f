/*
 * Maps Core_CollItem, a link row that puts one entity, named by class and ID, into a collection by
 * the collection's ID. All three columns are required, non-Unicode and at most 30 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// One entity in a collection.
    /// </summary>
    [Table("Core_CollItem")]
    public class CollItem : AssociatedRecord
    {
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string CollectionID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string EntityClass { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string EntityID { get; set; }
    }
}
