/*
 * Defines four barcoded entity classes, each mapped to its own PnS_ table: samples, animals,
 * locations and instruments. Each one implements IBarcodedEntity through its Barcode column and
 * sets EClass to its class name in its constructor. Sample also provides a static helper that
 * fills a child sample's blank fields from its parent. That helper reads and writes both objects
 * in place and returns nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.Common.Models;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Sample records hold a plate position, a storage location and links to material records
    /// through ID columns, and they can form a parent-child lineage.
    /// </summary>
    [Table("PnS_Sample")]
    public class Sample : PrimaryEntity, IBarcodedEntity
    {
        [StringLength(50)]
        [Column(TypeName = "NVARCHAR(50)")]
        public string Barcode { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }
        public int? OriginPosition { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string RequestID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ParentID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Lineage { get; set; }
        public DateTime? DateTaken { get; set; }
        public DateTime? DtiTaken { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string PlateID { get; set; }
        /// <summary>
        /// PosRow and PosCol are required non-nullable ints, so a sample saved without setting them
        /// stores 0 for both.
        /// </summary>
        [Required]
        public int PosRow { get; set; }
        [Required]
        public int PosCol { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string LocationID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Position { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StockUnit { get; set; }
        /// <summary>
        /// Format is the only required string on Sample, so it must be set before saving.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Format { get; set; }
        [Required]
        public bool IsControl { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ControlType { get; set; }
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Content { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string DonorID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string AnimalID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CompoundID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string BatchID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string PlasmidID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CellCloneID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FermentationID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OligoID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StrainID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string BioBrickID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        /// <summary>
        /// Children is not mapped, so it is never persisted with the row and stays null unless the
        /// caller fills it.
        /// </summary>
        [NotMapped]
        public List<EntityParent> Children { get; set; }

        /// <summary>
        /// Copies each listed parent field into the child only when the child's value is null,
        /// empty or whitespace, so values already on the child always win. Example: a child
        /// AnimalID of " " with a parent AnimalID of "A1" becomes "A1", while a child AnimalID of
        /// "A2" is kept. The parent's value is copied even when it is blank too. Both arguments are
        /// dereferenced, so neither may be null.
        /// </summary>
        public static void TransferInheritedProperties(Sample child, Sample parent)
        {
            child.AnimalID = string.IsNullOrWhiteSpace(child.AnimalID) ? parent.AnimalID : child.AnimalID;
            child.BatchID = string.IsNullOrWhiteSpace(child.BatchID) ? parent.BatchID : child.BatchID;
            child.CompoundID = string.IsNullOrWhiteSpace(child.CompoundID) ? parent.CompoundID : child.CompoundID;
            child.PlasmidID = string.IsNullOrWhiteSpace(child.PlasmidID) ? parent.PlasmidID : child.PlasmidID;
            child.StrainID = string.IsNullOrWhiteSpace(child.StrainID) ? parent.StrainID : child.StrainID;
            child.CellCloneID = string.IsNullOrWhiteSpace(child.CellCloneID) ? parent.CellCloneID : child.CellCloneID;
            child.OligoID = string.IsNullOrWhiteSpace(child.OligoID) ? parent.OligoID : child.OligoID;
            child.BioBrickID = string.IsNullOrWhiteSpace(child.BioBrickID) ? parent.BioBrickID : child.BioBrickID;
            child.ControlType = string.IsNullOrWhiteSpace(child.ControlType) ? parent.ControlType : child.ControlType;
            child.Description = string.IsNullOrWhiteSpace(child.Description) ? parent.Description : child.Description;
            child.Content = string.IsNullOrWhiteSpace(child.Content) ? parent.Content : child.Content;
            child.DonorID = string.IsNullOrWhiteSpace(child.DonorID) ? parent.DonorID : child.DonorID;
            child.Tags = string.IsNullOrWhiteSpace(child.Tags) ? parent.Tags : child.Tags;
            child.RequestID = string.IsNullOrWhiteSpace(child.RequestID) ? parent.RequestID : child.RequestID;
            child.FermentationID = string.IsNullOrWhiteSpace(child.FermentationID) ? parent.FermentationID : child.FermentationID;
            // The name is inherited only when the parent's Name differs from its own ID, so a
            // parent whose name just repeats its ID does not pass that name on.
            if (string.IsNullOrWhiteSpace(child.Name) && parent.Name != parent.ID)
                child.Name = parent.Name;
            // When the child has no attributes, the parent's string is copied unchanged. When both
            // have attributes, both must parse as JSON objects, or JObject.Parse throws and the
            // child's attributes are left as they were.
            if (string.IsNullOrWhiteSpace(child.Attributes))
                child.Attributes = parent.Attributes;
            else if (!string.IsNullOrWhiteSpace(parent.Attributes))
            {
                JObject childAttrs = JObject.Parse(child.Attributes);
                JObject parentAttrs = JObject.Parse(parent.Attributes);
                // This is a shallow merge over top-level keys only. Example: child {"a":1} and
                // parent {"a":2,"b":{"c":3}} give {"a":1,"b":{"c":3}}. The child's "a" stays, and
                // nested objects are not merged key by key.
                foreach (var pair in parentAttrs)
                {
                    // The indexer returns null only for a key missing from the child. A key
                    // present with a JSON null value is kept and not overwritten.
                    if (childAttrs[pair.Key] == null)
                        childAttrs[pair.Key] = pair.Value;
                }
                // JObject.ToString re-serializes as indented JSON, so the child's attribute text
                // is reformatted even when no key was added.
                child.Attributes = childAttrs.ToString();
            }
        }

        public Sample()
        {
            EClass = nameof(Sample);
        }
    }
    [Table("PnS_Animal")]
    public class Animal : PrimaryEntity, IBarcodedEntity
    {
        /// <summary>
        /// OriginID is required on Animal, unlike the nullable OriginID on Sample.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string OriginID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string GroupID { get; set; }
        [StringLength(50)]
        [Column(TypeName = "NVARCHAR(50)")]
        public string Barcode { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Cage { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string LocationID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Position { get; set; }

        public Animal()
        {
            EClass = nameof(Animal);
        }
    }
    [Table("PnS_Location")]
    public class Location : PrimaryEntity, IBarcodedEntity
    {
        /// <summary>
        /// A location carries both StorageSystemID and its own LocationID, so it can point to
        /// another location as well as to a storage system.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StorageSystemID { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string LocationID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Position { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string StorageHierarchy { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string HierarchyTag { get; set; }
        [StringLength(50)]
        [Column(TypeName = "NVARCHAR(50)")]
        public string Barcode { get; set; }
        /// <summary>
        /// Capacity is nullable, so a location may have no capacity value at all.
        /// </summary>
        public int? Capacity { get; set; }

        public Location()
        {
            EClass = nameof(Location);
        }
    }
    /// <summary>
    /// Instrument has only a barcode and a place, given by LocationID and Position, in the same
    /// form that samples and animals use.
    /// </summary>
    [Table("PnS_Instrument")]
    public class Instrument : PrimaryEntity, IBarcodedEntity
    {
        [StringLength(50)]
        [Column(TypeName = "NVARCHAR(50)")]
        public string Barcode { get; set; }
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string LocationID { get; set; }
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        public string Position { get; set; }

        public Instrument()
        {
            EClass = nameof(Instrument);
        }
    }
}
