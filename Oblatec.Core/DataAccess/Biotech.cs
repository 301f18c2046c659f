using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// An antibody chain from a cell clone. Its sequences are held as IDs of BioSequence rows, not
    /// as inline text.
    /// </summary>
    [Table("Bio_AbChain")]
    public class AbChain : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public AbChain()
        {
            // The EClass literal "AbChain" is stored with each row.
            this.EClass = "AbChain";
        }
        
        /// <summary>
        /// Gets or sets the AbChain CellClone ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CellCloneID { get; set; }
        
        /// <summary>
        /// Gets or sets the species of this AbChain, eg Human.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Species { get; set; }

        /// <summary>
        /// Gets or sets the ChainType, H = Heavy, L = Light.
        /// </summary>
        [StringLength(2)]
        [Column(TypeName = "VARCHAR(2)")]
        public string ChainType { get; set; }

        /// <summary>
        /// Gets or sets the Full Protrein Seq ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FullProteinSeqID { get; set; }

        /// <summary>
        /// Gets or sets the variable Protrein Seq ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string VarProteinSeqID { get; set; }

        /// <summary>
        /// Gets or sets the full DNA Seq ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FullDnaSeqID { get; set; }

        /// <summary>
        /// Gets or sets the variable DNA Seq ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string VarDnaSeqID { get; set; }
        
    }

    /// <summary>
    /// A genetic part built from a forward and a reverse oligo, both referenced by ID.
    /// </summary>
    [Table("Bio_BioBrick")]
    public class BioBrick : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public BioBrick()
        {
            // The EClass literal is "BioBrick".
            this.EClass = "BioBrick";
        }
        
        /// <summary>
        /// Gets or sets the OligoFW ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OligoFWID { get; set; }
        
        /// <summary>
        /// Gets or sets the OligoRV ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OligoRVID { get; set; }

        /// <summary>
        /// Gets or sets the element str.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Element { get; set; }

        /// <summary>
        /// Gets or sets the is favorite bool.
        /// </summary>
        [Required]
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Gets or sets the length int.
        /// </summary>
        public int? Length { get; set; }

        /// <summary>
        /// Gets or sets the linker3.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Linker3 { get; set; }

        /// <summary>
        /// Gets or sets the Linker5.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Linker5 { get; set; }
        
    }

    /// <summary>
    /// Holds raw sequence text. SeqData is required and has no length attribute, so the column is
    /// unbounded.
    /// </summary>
    [Table("Bio_BioSequence")]
    public class BioSequence : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public BioSequence()
        {
            // The EClass literal is "BioSequence".
            this.EClass = "BioSequence";
        }

        /// <summary>
        /// Gets or sets the sequence data.
        /// </summary>
        [Required]
        public string SeqData { get; set; }

    }

    /// <summary>
    /// A cell clone with optional origin and strain references.
    /// </summary>
    [Table("Bio_CellClone")]
    public class CellClone : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public CellClone()
        {
            // The EClass literal is "CellClone".
            this.EClass = "CellClone";
        }

        /// <summary>
        /// Gets or sets the origin id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }

        /// <summary>
        /// Gets or sets the strain id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StrainID { get; set; }

    }

    /// <summary>
    /// Respresents a pure chemical compound
    /// </summary>
    [Table("Bio_Compound")]
    public class Compound : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public Compound()
        {
            // The EClass literal is "Compound".
            this.EClass = "Compound";
        }
        /// <summary>
        /// Gets or sets the compound origin id
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }

        /// <summary>
        /// Gets or sets the species of the Compound
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Species { get; set; }

        /// <summary>
        /// Gets or sets the mixture quantity unit.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "NVARCHAR(30)")]
        public string QuantityUnit { get; set; }

        /// <summary>
        /// Gets or sets the full protein sequence ID of this compound
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FullProteinSeqID { get; set; }

        /// <summary>
        /// Gets or sets the full DNA sequence ID of this compound
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FullDnaSeqID { get; set; }

        /// <summary>
        /// Gets or sets the MW of the compount in g/mole
        /// </summary>
        public double? MW { get; set; }

        /// <summary>
        /// Detrmines the weight per unit volume of the compound 
        /// </summary>        
        public double? Density { get; set; }
    }

    /// <summary>
    /// A many-to-many link between a compound and its antibody chains. Both IDs are required, and
    /// Type is optional.
    /// </summary>
    [Table("Bio_CompoundAbChain")]
    public class CompoundAbChain : AssociatedRecord
    {
        /// <summary>
        /// Required. It is VARCHAR(30) to match the ID columns it refers to.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string CompoundID { get; set; }
        /// <summary>
        /// Required reference to an AbChain row.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string AbChainID { get; set; }

        /// <summary>
        /// Optional label for the chain's role in the compound.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Represents a component that has been combining with a chemical solvent
    /// </summary>
    [Table("Bio_Mixture")]
    public class Mixture : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public Mixture()
        {
            // The EClass literal is "Mixture".
            this.EClass = "Mixture";
        }

        /// <summary>
        /// Gets or sets the mixture category.
        /// </summary>
        [StringLength(12)]
        [Column(TypeName = "VARCHAR(12)")]
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the mixture quantity unit.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "NVARCHAR(30)")]
        public string QuantityUnit { get; set; }
    }

    /// <summary>
    /// One component of a mixture, in position order. Only MixtureID and Position are required.
    /// </summary>
    [Table("Bio_MixtureComponent")]
    public class MixtureComponent : AssociatedRecord
    {
        /// <summary>
        /// Required, so a component cannot exist without its mixture.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string MixtureID { get; set; }
        /// <summary>
        /// Nullable, so a component row may carry only a position and a quantity without naming the
        /// component.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ComponentID { get; set; }

        /// <summary>
        /// Says which table ComponentID refers to; both are nullable independently.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ComponentClass { get; set; }

        /// <summary>
        /// Required ordinal within the mixture; its uniqueness is not enforced here.
        /// </summary>
        [Required]
        public int Position { get; set; }

        /// <summary>
        /// Nullable, so an unknown amount is stored as null, distinct from zero.
        /// </summary>
        public double? Quantity { get; set; }

        /// <summary>
        /// NVARCHAR, unlike the ID columns, so unit symbols outside ASCII survive storage.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "NVARCHAR(30)")]
        public string QuantityUnit { get; set; }


    }

    /// <summary>
    /// Represents a DNA Oligo
    /// </summary>
    [Table("Bio_Oligo")]
    public class Oligo : PrimaryEntity
    {

        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public Oligo()
        {
            // The EClass literal is "Oligo".
            this.EClass = "Oligo";
        }

        /// <summary>
        /// Gets or sets the origin ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginID { get; set; }

        /// <summary>
        /// Gets or sets the seq data.
        /// </summary>
        public string SeqData { get; set; }

        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        public int? Length { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Direction { get; set; }

        /// <summary>
        /// Gets or sets the element string.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Element { get; set; }

        /// <summary>
        /// Gets or sets the element type.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ElementType { get; set; }

        /// <summary>
        /// Gets or sets the RE site.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "NVARCHAR(30)")]
        public string RESite { get; set; }

        /// <summary>
        /// Gets or sets the purpose.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Purpose { get; set; }

        /// <summary>
        /// Gets or sets the storage.
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "NVARCHAR(100)")]
        public string Storage { get; set; }

        /// <summary>
        /// Gets or sets the project id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ProjectID { get; set; }

	}
}
