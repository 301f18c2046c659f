/*
 * Maps fifteen link tables as entity classes derived from AssociatedRecord. Each table pairs a
 * project ID with the ID of one kind of record, such as an experiment, template, strain or
 * compound. All fifteen classes declare the same two required string keys, each limited to 30
 * characters and stored as VARCHAR(30). They differ only in class name and in the table named by
 * their Table attribute. These classes declare no navigation properties, so a row is tied to its
 * project and its linked record only through the two string IDs.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.DataAccess.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Association between Project and Experiment
    /// </summary>
    [Table("WFM_Experiment_Project")]
    public class Experiment_Project : AssociatedRecord
    {
        /// <summary>
        /// Required rejects a null ProjectID when data-annotation validation runs, and by default
        /// an empty string too. StringLength(30) rejects anything longer than 30 characters, the
        /// same width as the VARCHAR(30) column.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        /// <summary>
        /// EntityID is the other end of the link, here an experiment ID; the Table attribute alone
        /// decides which kind of record it refers to.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Template
    /// </summary>
    [Table("Core_Template_Project")]
    public class Template_Project : AssociatedRecord
    {
        /// <summary>
        /// The table name is pinned by the Table attribute, so renaming this class leaves the table
        /// unchanged. The prefixes differ between tables in this file, so a new association's table
        /// name cannot be derived from the class name.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        /// <summary>
        /// The key is checked at 30 characters in validation and is also 30 wide in the column, so
        /// both limits must change together.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Biological Product
    /// </summary>
    [Table("Bio_Product_Project")]
    public class Product_Project : AssociatedRecord
    {
        /// <summary>
        /// Column(TypeName) fixes the database type explicitly instead of leaving string mapping to
        /// the provider's default.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Cell Clone
    /// </summary>
    [Table("Bio_CellClone_Project")]
    public class CellClone_Project : AssociatedRecord
    {
        /// <summary>
        /// The attributes shown declare no key or uniqueness over the ProjectID and EntityID pair,
        /// so storing the same pair twice is not blocked by anything in this class.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Strain
    /// </summary>
    [Table("Bio_Strain_Project")]
    public class Strain_Project : AssociatedRecord
    {
        /// <summary>
        /// VARCHAR is a non-Unicode column type, so these IDs are expected to use plain characters.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Plasmid
    /// </summary>
    [Table("Bio_Plasmid_Project")]
    public class Plasmid_Project : AssociatedRecord
    {
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        /// <summary>
        /// These attributes are checked only by code that runs data-annotation validation;
        /// otherwise the 30-character column width is the last limit.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and BioBrick
    /// </summary>
    [Table("Bio_BioBrick_Project")]
    public class BioBrick_Project : AssociatedRecord
    {
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Ab Chain
    /// </summary>
    [Table("Bio_AbChain_Project")]
    public class AbChain_Project : AssociatedRecord
    {
        /// <summary>
        /// Same two-key shape as the other associations here; only the table differs.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Batch
    /// </summary>
    [Table("PnS_Batch_Project")]
    public class Batch_Project : AssociatedRecord
    {
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Donor
    /// </summary>
    [Table("PnS_Donor_Project")]
    public class Donor_Project : AssociatedRecord
    {
        /// <summary>
        /// A donor link needs both IDs present; a row with either key missing fails the Required
        /// check.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Fermentation
    /// </summary>
    [Table("PnS_Fermentation_Project")]
    public class Fermentation_Project : AssociatedRecord
    {
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Result Set
    /// </summary>
    [Table("Assay_ResultSet_Project")]
    public class ResultSet_Project : AssociatedRecord
    {
        /// <summary>
        /// Links a project to a result set using the same string-ID scheme as the other tables.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Biological Sequence
    /// </summary>
    [Table("Bio_BioSequence_Project")]
    public class BioSequence_Project : AssociatedRecord
    {
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Sequence Annotation
    /// </summary>
    [Table("Bio_SequenceAnnotation_Project")]
    public class SequenceAnnotation_Project : AssociatedRecord
    {
        /// <summary>
        /// An annotation ID longer than 30 characters fails StringLength validation before it
        /// reaches the database.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Association between Project and Compound
    /// </summary>
    [Table("Bio_Compound_Project")]
    public class Compound_Project : AssociatedRecord
    {
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }
        /// <summary>
        /// The linked compound's ID, stored with the same VARCHAR(30) limit as ProjectID.
        /// </summary>
        [Required, StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string EntityID { get; set; }
    }
}
