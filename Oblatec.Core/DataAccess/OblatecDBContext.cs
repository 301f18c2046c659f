/*
 * Declares the Entity Framework context for the program's tables. Each DbSet property registers
 * one entity type, whose table comes from its [Table] attribute, and the constructor hands the
 * event bus, settings and current-user accessor to BaseDBContext. FetchEntity turns a class name
 * into a type in Oblatec.Core.DataAccess and lets EF's Find load the row by key, checking already
 * tracked entities before querying.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// The EF context over the model's tables. Each DbSet is named by the plural that
    /// BaseDBContext.GetDbSet looks for.
    /// </summary>
    public class OblatecDBContext : BaseDBContext
    {
        /// <summary>
        /// Takes no options of its own: the bus, settings and current-user accessor go straight to
        /// BaseDBContext, so creating a context needs all three.
        /// </summary>
        public OblatecDBContext(IEventBus bus, OblatecSettings settings, ICurrentUserAccessor currentUserAccessor) : base(bus, settings, currentUserAccessor)
        {
        }

        /// <summary>
        /// EF Core maps the entity type of every DbSet property here and names its table from the
        /// type's [Table] attribute, such as Core_ApiKey for ApiKey. A type left out of this list
        /// is not part of the model unless it is reached through another mapped type.
        /// </summary>
        public DbSet<AnimalGroup> AnimalGroups { get; set; }
        public DbSet<AnimalGroupDose> AnimalGroupDoses { get; set; }
        public DbSet<AnimalType> AnimalTypes { get; set; }
        public DbSet<ApiKey> ApiKeys { get; set; }
        public DbSet<App> Apps { get; set; }
        /// <summary>
        /// SettingsRepository.LoadResources joins AppResources to FileContents on FileContentID and
        /// keys each content by AppID and Route, so a resource whose content row is missing drops
        /// out of that inner join.
        /// </summary>
        public DbSet<AppResource> AppResources { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<File> Files { get; set; }
        public DbSet<Experiment_Project> Experiment_Projects { get; set; }
        public DbSet<Template_Project> Template_Projects { get; set; }
        public DbSet<Product_Project> Product_Projects { get; set; }
        public DbSet<CellClone_Project> CellClone_Projects { get; set; }
        public DbSet<Strain_Project> Strain_Projects { get; set; }
        public DbSet<Plasmid_Project> Plasmid_Projects { get; set; }
        public DbSet<BioBrick_Project> BioBrick_Projects { get; set; }
        public DbSet<AbChain_Project> AbChain_Projects { get; set; }
        public DbSet<Batch_Project> Batch_Projects { get; set; }
        public DbSet<Donor_Project> Donor_Projects { get; set; }
        public DbSet<Fermentation_Project> Fermentation_Projects { get; set; }
        public DbSet<ResultSet_Project> ResultSet_Projects { get; set; }
        public DbSet<BioSequence_Project> BioSequence_Projects { get; set; }
        public DbSet<SequenceAnnotation_Project> SequenceAnnotation_Projects { get; set; }
        public DbSet<Compound_Project> Compound_Projects { get; set; }
        /// <summary>
        /// AuditEvent.SubjectVersion is nullable, so events can be stored for subjects that carry
        /// no version number.
        /// </summary>
        public DbSet<AuditEvent> AuditEvents { get; set; }
        public DbSet<Batch> Batches { get; set; }
        public DbSet<BatchContent> BatchContents { get; set; }
        public DbSet<AbChain> AbChains { get; set; }
        public DbSet<BioBrick> BioBricks { get; set; }
        public DbSet<BioSequence> BioSequences { get; set; }
        public DbSet<CellClone> CellClones { get; set; }
        public DbSet<Compound> Compounds { get; set; }
        public DbSet<CompoundAbChain> CompoundAbChains { get; set; }
        public DbSet<Mixture> Mixtures { get; set; }
        public DbSet<MixtureComponent> MixtureComponents { get; set; }
        public DbSet<Oligo> Oligos { get; set; }
        /// <summary>
        /// CollItem, DeptAccessMatrix and ProjectAccessMatrix derive from AssociatedRecord and set
        /// no EClass in their own constructors.
        /// </summary>
        public DbSet<CollItem> CollItems { get; set; }
        public DbSet<Collection> Collections { get; set; }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<Dashboard> Dashboards { get; set; }
        public DbSet<Department> Departments { get; set; }
        /// <summary>
        /// Several names here stay singular or just add an s, such as DeptAccessMatrix,
        /// PermissionMatrix, ResultDataSeries and ResultTimeSeriess. Renaming one changes the name
        /// that a lookup by plural must use.
        /// </summary>
        public DbSet<DeptAccessMatrix> DeptAccessMatrix { get; set; }
        public DbSet<Donor> Donors { get; set; }
        public DbSet<Event> Events { get; set; }
        public DbSet<Experiment> Experiments { get; set; }
        public DbSet<Fermentation> Fermentations { get; set; }
        /// <summary>
        /// FileContent rows hold bytes only; an AppResource reaches its content through
        /// FileContentID.
        /// </summary>
        public DbSet<FileContent> FileContents { get; set; }
        public DbSet<Folder> Folders { get; set; }
        public DbSet<FolderItem> FolderItems { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<MessageThread> MessageThreads { get; set; }
        public DbSet<Note> Notes { get; set; }
        public DbSet<Notification> Notifications { get; set; }
        public DbSet<Option> Options { get; set; }
        /// <summary>
        /// PermissionMatrix derives from BasicEntity and sets EClass, unlike the access matrices
        /// built on AssociatedRecord.
        /// </summary>
        public DbSet<PermissionMatrix> PermissionMatrix { get; set; }
        public DbSet<Plasmid> Plasmids { get; set; }
        public DbSet<PlasmidBiosequence> PlasmidBiosequences { get; set; }
        public DbSet<PlasmidCompound> PlasmidCompounds { get; set; }
        public DbSet<Plate> Plates { get; set; }
        public DbSet<PlateLayer> PlateLayers { get; set; }
        public DbSet<PlateParent> PlateParents { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<ProjectAccessMatrix> ProjectAccessMatrix { get; set; }
        public DbSet<ProjectSettings> ProjectSettings { get; set; }
        public DbSet<RackSet> RackSets { get; set; }
        public DbSet<ResultAbSeqAnalysis> ResultAbSeqAnalyses { get; set; }
        public DbSet<ResultAnimalValue> ResultAnimalValues { get; set; }
        public DbSet<ResultCurveFit> ResultCurveFits { get; set; }
        public DbSet<ResultDataSeries> ResultDataSeries { get; set; }
        public DbSet<ResultMSHit> ResultMSHits { get; set; }
        public DbSet<ResultMSQuantity> ResultMSQuantities { get; set; }
        public DbSet<ResultFACSTube> ResultFACSTubes { get; set; }
        public DbSet<ResultFermOnline> ResultFermOnlines { get; set; }
        public DbSet<ResultTimeSeries> ResultTimeSeriess { get; set; }
        public DbSet<ResultFACSGatingSet> ResultFACSGatingSets { get; set; }
        public DbSet<ResultFACSPopulation> ResultFACSPopulations { get; set; }
        public DbSet<ResultFACSCount> ResultFACSCounts { get; set; }
        public DbSet<ResultLCMS> ResultLCMSs { get; set; }
        public DbSet<ResultImage> ResultImages { get; set; }
        public DbSet<ResultIntermediate> ResultIntermediates { get; set; }
        public DbSet<ResultSeqFeature> ResultSeqFeatures { get; set; }
        public DbSet<ResultSet> ResultSets { get; set; }
        public DbSet<ResultSetParent> ResultSetParents { get; set; }
        public DbSet<ResultSignalPep> ResultSignalPeps { get; set; }
        public DbSet<ResultSqn> ResultSqns { get; set; }
        public DbSet<ResultValue> ResultValues { get; set; }
        public DbSet<RoleAccessMatrix> RoleAccessMatrix { get; set; }
        public DbSet<Sample> Samples { get; set; }
        public DbSet<Animal> Animals { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<Instrument> Instruments { get; set; }
        public DbSet<SamplePool> SamplePools { get; set; }
        public DbSet<SamplePoolTransaction> SamplePoolTransactions { get; set; }
        public DbSet<SampleTransaction> SampleTransactions { get; set; }
        public DbSet<SequenceAnnotation> SequenceAnnotations { get; set; }
        public DbSet<Shipment> Shipments { get; set; }
        public DbSet<ShipmentItem> ShipmentItems { get; set; }
        public DbSet<Step> Steps { get; set; }
        public DbSet<StorageSystem> StorageSystems { get; set; }
        public DbSet<StorageTcnItem> StorageTcnItems { get; set; }
        public DbSet<Strain> Strains { get; set; }
        public DbSet<GenotypeChange> GenotypeChanges { get; set; }
        public DbSet<StrainGenotype> StrainGenotypes { get; set; }
        public DbSet<Subscription> Subscriptions { get; set; }
        public DbSet<Task> Tasks { get; set; }
        /// <summary>
        /// UserLogon is an IDataRow keyed by UserID alone, so this set holds at most one row per
        /// user.
        /// </summary>
        public DbSet<UserLogon> UserLogons { get; set; }
        public DbSet<UserPreference> UserPreferences { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<StorageTransaction> StorageTransactions { get; set; }
        public DbSet<Approval> Approvals { get; set; }
        public DbSet<ApprovalItem> ApprovalItems { get; set; }
        public DbSet<ApprovalDoc> ApprovalDocs { get; set; }
        public DbSet<ApprovalSignature> ApprovalSignatures { get; set; }
        public DbSet<ExperimentDeliverable> ExperimentDeliverables { get; set; }
        public DbSet<Method> Methods { get; set; }
        public DbSet<ProcessMaterial> ProcessMaterials { get; set; }
        public DbSet<ProcessSetup> ProcessSetups { get; set; }
        public DbSet<Request> Requests { get; set; }
        public DbSet<RequestInbox> RequestInboxes { get; set; }
        public DbSet<SOP> SOPs { get; set; }
        public DbSet<SOPVersion> SOPVersions { get; set; }
        public DbSet<StepSetup> StepSetups { get; set; }
        public DbSet<StepInput> StepInputs { get; set; }
        public DbSet<SampleTransfer> SampleTransfers { get; set; }
        public DbSet<XRef> XRefs { get; set; }

        /// <summary>
        /// The entity of the class with this ID, or null when there is none.
        /// </summary>
        public PrimaryEntity FetchEntity(string eClass, string id)
        {
            // Example: FetchEntity("Note", id) builds "Oblatec.Core.DataAccess.Note", which EClass
            // = nameof(Note) matches. Find then returns a tracked Note at once or queries
            // Core_Note by key, giving null when no row exists. Type.GetType with a bare name
            // searches only the calling assembly and the core library. A class name with no such
            // type yields null, and Find then throws. A type that is not in the model, or an
            // entity that is not a PrimaryEntity, also throws instead of returning null. id must
            // be the whole primary key.
            return (PrimaryEntity)Find(Type.GetType("Oblatec.Core.DataAccess." + eClass), id);
        }
    }
}
