using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A Storage Transaction
    /// </summary>
    [Table("PnS_StorageTransaction")]
    public class StorageTransaction : PrimaryEntity
    {
        /// <summary>
        /// Constructor
        /// Set EClass to class name
        /// </summary>
        public StorageTransaction()
        {
            // EClass holds the class name as a literal string, so renaming the class does not
            // change the value written to rows.
            this.EClass = "StorageTransaction";
        }
        /// <summary>
        /// Gets or sets Location ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string LocationID { get; set; }

        /// <summary>
        /// Gets or sets datetime in.  
        /// </summary>
        [Required]
        public DateTime Dti { get; set; }

    }

    /// <summary>
    /// An approval ties an experiment and optionally a result set to its items, documents and
    /// signatures, which point back to it through ApprovalID.
    /// </summary>
    [Table("WFM_Approval")]
    public class Approval : PrimaryEntity
    {
        /// <summary>
        /// Set the default class ID.
        /// </summary>
        public Approval()
        {
            // EClass is the literal "Approval"; stored rows and lookups by class name depend on
            // this exact text.
            EClass = "Approval";
        }

        /// <summary>
        /// Gets or sets the experiment to which this resultset is associated
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ExperimentID { get; set; }

        /// <summary>
        /// Gets or sets the resultset to which this materialset is associated
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ResultSetID { get; set; }

        /// <summary>
        /// Gets or sets Notes
        /// </summary>
        public string Notes { get; set; }
    }

    /// <summary>
    /// Represents a subject that was included with the materials submitted for approval.
    /// </summary>
    [Table("WFM_ApprovalItem")]
    public class ApprovalItem : AssociatedRecord
    {
        /// <summary>
        /// Gets or sets the approval id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ApprovalID { get; set; }
        /// <summary>
        /// Gets or sets the subject ID.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectID { get; set; }

        /// <summary>
        /// Gets or sets the subject class.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectClass { get; set; }

        /// <summary>
        /// Gets or sets the approval type.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the position in the list. starting from 0.
        /// </summary>
        [Required]
        public int Position { get; set; }
    }


    /// <summary>
    /// Links a file to an approval. Both IDs are nullable here, so a row can exist before it is
    /// attached to either side.
    /// </summary>
    [Table("WFM_ApprovalDoc")]
    public class ApprovalDoc : AssociatedRecord
    {
        /// <summary>
        /// No Required attribute, so the database column accepts null.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ApprovalID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string FileID { get; set; }

        /// <summary>
        /// Gets or sets the document role.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Role { get; set; }

    }
    /// <summary>
    /// One row per signer. ApprovalID, UserID, Role and UtcApproved must all be present before the
    /// row can be saved.
    /// </summary>
    [Table("WFM_ApprovalSignature")]
    public class ApprovalSignature : AssociatedRecord
    {
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ApprovalID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string UserID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string Role { get; set; }

        /// <summary>
        /// The name implies UTC, but no conversion is done here, so callers must supply a UTC value
        /// themselves.
        /// </summary>
        [Required]
        public DateTime UtcApproved { get; set; }

        /// <summary>
        /// Free text with no length attribute, so it maps to an unbounded column.
        /// </summary>
        public string Statement { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets the digital signature as a string of type x.
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string DigitalSignature { get; set; }

        /// <summary>
        /// Gets or sets the digital signature as a JRaw object. This allows us keep the 
        /// string intact when parsing, i.e. it won't alter the formatting, character set, etc
        /// </summary>
        [NotMapped]
        [JsonProperty("digitalSignature")]
        public JRaw DigitalSignatureJson
        {
            // Reads hand the stored text to Json.NET unparsed, so it is written into the response
            // exactly as stored; a null column is emitted as the JSON literal null rather than
            // dropping the property.
            get { return DigitalSignature == null ? new JRaw("null") : new JRaw(DigitalSignature); }
            // Only the raw JSON text is kept; the column is not validated as JSON here, so
            // malformed text is stored and later written out unchanged.
            set { this.DigitalSignature = value.ToString(); }
        }
    }
    /// <summary>
    /// Joins an experiment to a deliverable ID. Both are required, so neither side can be left
    /// blank.
    /// </summary>
    [Table("WFM_ExperimentDeliverable")]
    public class ExperimentDeliverable : AssociatedRecord
    {

        /// <summary>
        /// Gets or sets the experiment id.
        /// The experiment created after evaluating the given SOP.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ExperimentID { get; set; }

        /// <summary>
        /// Gets or sets the ID of the deliverable.
        /// The SOPVersionID associated with the SOP Matching the Product of the Experiment.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string DeliverableID { get; set; }
    }
    /// <summary>
    /// Defines the type of StepSetup for running a procedure.
    /// These will be used to automatically generate GUI/ mobile controls.
    /// </summary>
    [Table("WFM_Method")]
    public class Method : PrimaryEntity
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="Method"/> class.
        /// </summary>
        public Method()
        {
            // The EClass literal must stay "Method" for existing rows to keep matching.
            this.EClass = "Method";
        }

        /// <summary>
        /// Gets or sets the step type the procedures uses
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StepType { get; set; }


        /// <summary>
        /// Gets or sets the class to return for results.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ResultSubjectClass { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to allow unknown analytes.
        /// </summary>
        [Required]
        public bool AllowUnknownFields { get; set; }
		/// <summary>
        /// Gets or sets a value whether to require all subject IDs
        /// </summary>
        [Required]
        public bool RequireAllSubjectIDs { get; set; }
        /// <summary>
        /// Gets or sets a value whether to require the ability to create new samples
        /// </summary>
        [Required]
        public bool AllowNewSubjectIDs { get; set; }
    }

    /// <summary>
    /// A ProcessMaterial object is a subject or chemical that is fed into the BioProcess control GUI. 
    /// The object can be a stock solution, a cells fusion or a clone.
    /// </summary>
    [Table("WFM_ProcessMaterial")]
    public class ProcessMaterial : PrimaryEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessMaterial"/> class.
        /// </summary>
        public ProcessMaterial()
        {
            // The EClass literal is "ProcessMaterial", used the same way as on the other primary
            // entities.
            this.EClass = "ProcessMaterial";
        }

        /// <summary>
        /// Gets or sets the position (index).
        /// </summary>
        [Required]
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the source class id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }

        /// <summary>
        /// Gets or sets the source class.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }

        /// <summary>
        /// Gets or sets the destination id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ContentID { get; set; }

        /// <summary>
        /// Gets or sets the destination class.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ContentClass { get; set; }
    }

    /// <summary>
    /// Holds the configuration of one process, identified by the ProcessID/ProcessClass pair,
    /// together with raw JSON content.
    /// </summary>
    [Table("WFM_ProcessSetup")]
    public class ProcessSetup : PrimaryEntity
    {
        public ProcessSetup()
        {
            // EClass is fixed to "ProcessSetup" when the object is constructed.
            this.EClass = "ProcessSetup";
        }

        /// <summary>
        /// Required, at most 30 non-Unicode characters, because the column is VARCHAR rather than
        /// NVARCHAR.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ProcessID { get; set; }

        /// <summary>
        /// Required and paired with ProcessID, so a setup cannot be stored without saying what kind
        /// of process it configures.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string ProcessClass { get; set; }

        /// <summary>
        /// Gets or sets the content array as a string of type x.
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the content array as a JSON object. This allows us keep the 
        /// string intact when parsing, i.e. it won't alter the formatting, character set, etc
        /// </summary>
        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // Same raw passthrough as the other JRaw wrappers: a stored null comes out as JSON
            // null, and any other text is copied into the output verbatim.
            get { return Content == null ? new JRaw("null") : new JRaw(Content); }
            // The incoming token's text becomes the column value, so the caller's formatting and
            // character set are what is persisted.
            set { Content = value.ToString(); }
        }
    }

    /// <summary>
    /// A request addressed to an inbox. The nullable date fields record each stage, and a stage
    /// with no date is read as not yet reached.
    /// </summary>
    [Table("WFM_Request")]
    public class Request : PrimaryEntity
    {
        public Request()
        {
            // The EClass literal "Request" is stored with each row.
            this.EClass = "Request";
        }

        /// <summary>
        /// Required, so every request must belong to an inbox when it is saved.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string InboxID { get; set; }

        /// <summary>
        /// Gets or sets the workload as a string of type x.
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Payload { get; set; }

        /// <summary>
        /// Gets or sets the workload as a JRaw object. This allows us keep the 
        /// string intact when parsing, i.e. it won't alter the formatting, character set, etc
        /// </summary>
        [NotMapped]
        [JsonProperty("payload")]
        public JRaw PayloadJson
        {
            // The payload is never parsed on read; a null column serializes as JSON null so
            // clients always see a "payload" property.
            get { return Payload == null ? new JRaw("null") : new JRaw(Payload); }
            // Stores the raw JSON text of the payload as given; the exposed "payload" name maps
            // here because Payload itself carries JsonIgnore.
            set { this.Payload = value.ToString(); }
        }

        /// <summary>
        /// Optional: a request may sit in its inbox without a specific recipient.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string RecipientID { get; set; }

        /// <summary>
        /// Required, so the sender must always be recorded.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SentByID { get; set; }

        /// <summary>
        /// Nullable, so a request may have no associated customer.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CustomerID { get; set; }

        /// <summary>
        /// Represents the experimentid from which the current request was generated from.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginExperimentID { get; set; }

        /// <summary>
        /// Represents the stepid from which the current request was generated from.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string OriginStepID { get; set; }

        /// <summary>
        /// Gets or sets the datetime the default test was sent.
        /// </summary>
        public DateTime? DateSent { get; set; }

        /// <summary>
        /// Gets or sets the datetime the default test was opened.
        /// </summary>
        public DateTime? DateReceived { get; set; }

        /// <summary>
        /// Nullable like the other stage dates; null means the request has not been marked as in
        /// progress.
        /// </summary>
        public DateTime? DateInProgress { get; set; }

        /// <summary>
        /// Gets or sets the datetime the default test was completed.
        /// </summary>
        public DateTime? DateCompleted { get; set; }
    }


    /// <summary>
    /// Carries no columns of its own beyond the PrimaryEntity base. Requests reference it through
    /// InboxID.
    /// </summary>
    [Table("WFM_RequestInbox")]
    public class RequestInbox : PrimaryEntity
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestInbox"/> class.
        /// </summary>
        public RequestInbox()
        {
            // The EClass literal is "RequestInbox".
            this.EClass = "RequestInbox";
        }
    }


    /// <summary>
    /// Defines a SOP, which is an abstract of a generic protocol. 
    /// All versions of an SOP will share the same ID.
    /// An SOP points to a language specific method (<see cref="Method"/> class). 
    /// The method defines the language (currently GML). 
    /// Once a new version of the method is available
    /// It is updated and when running a SOP, the new version is taken automatically. 
    /// </summary>
    [Table("WFM_SOP")]
    public class SOP : PrimaryEntity
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SOP"/> class.
        /// </summary>
        public SOP()
        {
            // The EClass literal is "SOP". Versions share the SOP's ID through SOPVersion.SopID.
            this.EClass = "SOP";
        }

        /// <summary>
        /// Gets or sets the method id.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string MethodID { get; set; }

        /// <summary>
        /// Gets or sets the default experimentid
        /// This defines the default computations that are added 
        /// when an SOP is used to create a new experiment.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string TemplateExperimentID { get; set; }

        /// <summary>
        /// Nullable bool, so the column has three states: null is distinct from false.
        /// </summary>
        public bool? CanUseBase { get; set; }
    }

    /// <summary>
    /// One content snapshot of an SOP. SopID is required, and MethodID can differ between versions
    /// of the same SOP.
    /// </summary>
    [Table("WFM_SOPVersion")]
    public class SOPVersion : PrimaryEntity
    {

        public SOPVersion()
        {
            // The EClass literal is "SOPVersion".
            this.EClass = "SOPVersion";
        }

        /// <summary>
        /// Required link back to the owning SOP.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SopID { get; set; }

        /// <summary>
        /// Optional, and stored per version rather than only on the SOP.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string MethodID { get; set; }
        /// <summary>
        /// sop content in regards to methodid.
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the content array as a JRaw object. This allows us keep the 
        /// string intact when parsing, i.e. it won't alter the formatting, character set, etc
        /// </summary>
        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // Raw passthrough of version content: a null column becomes JSON null, and other text
            // is not reparsed or reformatted.
            get { return Content == null ? new JRaw("null") : new JRaw(Content); }
            // Whatever JSON arrives under "content" replaces the stored text wholesale; there is
            // no merge with the previous value.
            set { this.Content = value.ToString(); }
        }
    }
    
    /// <summary>
    /// Defines where the configuration of a particular step is stored.
    /// Each lab experiment has steps which are generic and all language specifi.
    /// For each language, there exists a content storage method which knows how to 
    /// follow the steps and apply the relevant configuration.
    /// </summary>
    [Table("WFM_StepSetup")]
    public class StepSetup : AssociatedRecord
    {
        /// <summary>
        /// Gets or sets the simulationstep for which thie configurationstep is defined
        /// The step should already exist, but a configuration step can be added/ reset at any time.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string StepID { get; set; }

        /// <summary>
        /// Gets or sets the type of configuration.
        /// currently "GML".
        /// </summary>
        [StringLength(100)]
        [Column(TypeName = "VARCHAR(100)")]
        [Required]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the content of the step:
        /// Example, if the stepsetup is GML, the content refer to an instance of <see cref="Methodology.Schema.GdlObj"/>
        /// If If the stepsetup is a protocol it referer to an instance of <see cref="Methodology.Schema.Procedure"/>
        /// </summary>
        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the content array as a JRaw object. This allows us keep the 
        /// string intact when parsing, i.e. it won't alter the formatting, character set, etc
        /// </summary>
        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // The content's shape depends on Type, so it stays opaque text here and is emitted
            // unchanged; a null column serializes as JSON null.
            get { return Content == null ? new JRaw("null") : new JRaw(Content); }
            // Persists the raw JSON as given; interpreting it against Type is left to whoever
            // reads the step setup.
            set { this.Content = value.ToString(); }
        }
    }
    /// <summary>
    /// An entity consumed by a step, in a given quantity and at a given position.
    /// </summary>
    [Table("WFM_StepInput")]
    public class StepInput : AssociatedRecord
    {
        /// <summary>
        /// Required, so every input belongs to a step.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string StepID { get; set; }
        /// <summary>
        /// Required. Together with EntityClass it identifies the consumed entity, because IDs alone
        /// do not say which table they belong to.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string EntityID { get; set; }

        /// <summary>
        /// Required, at most 30 characters.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string EntityClass { get; set; }

        /// <summary>
        /// Stored as decimal, unlike SampleTransfer.Quantity, which is a double. Values do not
        /// convert between the two without loss.
        /// </summary>
        [Required]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Required ordinal. Nothing here enforces uniqueness, so ordering relies on the values
        /// callers assign.
        /// </summary>
        [Required]
        public int Position { get; set; }
        /// <summary>
        /// Optional classifier, up to 30 characters.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Represents an transfer of a subject between two samples in an experiment
    /// </summary>
    [Table("WFM_SampleTransfer")]
    public class SampleTransfer : AssociatedRecord
    {
        /// <summary>
        /// Gets or sets the experimentstepid that caused the process transfer
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StepID { get; set; }

        /// <summary>
        /// Gets or sets the transfer index
        /// </summary>
        [Required]
        public int TransferIndex { get; set; }

        /// <summary>
        /// Gets or sets the sampleset guid that contains the subject to be transferred to the sample guid
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string InSampleID { get; set; }

        /// <summary>
        /// Gets or sets the sampleset guid that contains the subject to be transferred from the sampleset guid
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string OutSampleID { get; set; }

        /// <summary>
        /// Gets or sets amount of subject that was transferred from the sampleset to the sample guid.
        /// </summary>
        [Required]
        public double Quantity { get; set; }

        /// <summary>
        /// Gets or sets the subjects unit (i.e., cells, colony, fraction, uL).
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }

    }
}
