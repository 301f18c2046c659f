/*
 * Defines two genotype tables. GenotypeChange, in Bio_GenotypeChange, is keyed to any subject by
 * required SubjectID and SubjectClass. StrainGenotype, in Bio_StrainGenotype, is keyed to a strain
 * by StrainID. Both are AssociatedRecords with gene, knocked-out gene, promoter, terminator,
 * integration site and plasmid columns of matching names and sizes.
 */
using System;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Type and Description are both required here, so every change needs a type and a description;
    /// the description has no declared length.
    /// </summary>
    [Table("Bio_GenotypeChange")]
    public class GenotypeChange: AssociatedRecord
    {
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectClass { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string Type { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Gene { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string KnockedOutGene { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Promoter { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Terminator { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string IntegrationSite { get; set; }

        /// <summary>
        /// Here PlasmidID is sized as NVARCHAR(100), like the descriptive columns around it.
        /// </summary>
        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string PlasmidID { get; set; }

        public bool? CodonOptimized { get; set; }

        [Required]
        public string Description { get; set; }
    }

    /// <summary>
    /// Only StrainID is required here, so Type and Description may be null, unlike in
    /// GenotypeChange.
    /// </summary>
    [Table("Bio_StrainGenotype")]
    public class StrainGenotype : AssociatedRecord
    {
        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string StrainID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Gene { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string KnockedOutGene { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Promoter { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Terminator { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string IntegrationSite { get; set; }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string PlasmidID { get; set; }

        /// <summary>
        /// This is spelled CodonOptmized here and CodonOptimized in GenotypeChange, so code mapping
        /// between the two classes must name each property as written.
        /// </summary>
        public bool? CodonOptmized { get; set; }
        public string Description { get; set; }
    }
}
