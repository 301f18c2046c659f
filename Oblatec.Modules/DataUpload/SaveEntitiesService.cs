/*
 * Saves a batch of JSON-described entities inside one database transaction, deciding for each one
 * whether to insert or update by loading existing rows with the same IDs. Save resets the per-call
 * state and fills the insert and update lists. It then resolves lookups and '#' aliases into real
 * IDs and lets a post-processor and reflection-loaded pipes adjust and check entities. After
 * storing file content it writes the rows and commits, then runs post-commit work and an optional
 * bus event. All per-call lists live in instance fields that PrepareSave replaces, so Save calls
 * on one instance must run one after another.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using static Oblatec.Core.Settings.OblatecSettings;
using Oblatec.Modules.DataUpload.Pipe;
using Oblatec.Modules.DataUpload.Save;
using Oblatec.Modules.Events;
using Oblatec.Modules.Files;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static Oblatec.Core.DataAccess.Model.Datamodel;

namespace Oblatec.Modules.DataUpload
{
    /// <summary>
    /// Helper objects receive this service so they can call back into its public members, such as
    /// AddInsertEntity, AddUpdateEntity, GenerateInsert and CurrentUser, while a Save is running.
    /// </summary>
    public class SaveEntitiesService
    {
        /// <summary>
        /// Refilled by LoadPipes at the start of every Save; each pipe's permission hooks run in
        /// list order for every insert and update that is not bypassed by Options.
        /// </summary>
        public List<IEntityPipe> Pipes { get; } = new List<IEntityPipe>();
        public ICurrentUserAccessor CurrentUserAccessor { get; }
        public IDataAccessManager Dam { get; }
        /// <summary>
        /// Read through the accessor on every use, so the user is resolved at call time rather than
        /// at construction.
        /// </summary>
        public CurrentUser CurrentUser { get => CurrentUserAccessor.CurrentUser; }
        /// <summary>
        /// Points to the adapter that Save creates; that adapter is disposed when Save returns, but
        /// the property keeps the reference until the next Save replaces it.
        /// </summary>
        public IDatabaseAdapter Adapter { get; private set; }
        public Datamodel Model { get; }
        public IOblatecUserManager OblatecUserManager { get; }
        private readonly IEventBus _bus;
        public OblatecSettings OblatecSettings { get; }
        public IAuthenticator Authenticator { get; private set; }
        public ILogger Logger { get; private set; }
        private readonly InstanceSettings _settings;
        private readonly SpecialFieldHandler _specialFieldHandler;
        private readonly EntityValidator _entityValidator;
        private readonly PostProcessor _postProcessor;

        /// <summary>
        /// Only the data access manager, model, user accessor and settings repository are required.
        /// A null logger silences logging through the ?. calls, and a null bus turns
        /// SendNotifications into a no-op. Both settings objects are read once here.
        /// </summary>
        public SaveEntitiesService(IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor, SettingsRepository settings, IOblatecUserManager oblatecUserManager = null, IEventBus bus = null, IAuthenticator authenticator = null, ILogger<SaveEntitiesService> logger = null)
        {
            CurrentUserAccessor = currentUserAccessor;
            Model = model;
            OblatecUserManager = oblatecUserManager;
            OblatecSettings = settings.GetOblatecSettings();
            Authenticator = authenticator;
            Logger = logger;
            Dam = dam;
            _settings = settings.GetInstanceSettings();
            // Both helpers get this instance before _bus is assigned, so they must not depend on
            // the bus during construction.
            _specialFieldHandler = new SpecialFieldHandler(this);
            _entityValidator = new EntityValidator();
            _postProcessor = new PostProcessor(this);
            _bus = bus;
        }

        /// <summary>
        /// Never reset between saves, so generated aliases keep growing on one instance, e.g.
        /// "#AutoCreateID0", "#AutoCreateID1", "#CategoryID2". GenerateInsert and the '?' lookups
        /// in SetFieldValues draw from the same counter, which keeps every alias unique within a
        /// call.
        /// </summary>
        private int _idCounter = 0;

        /// <summary>
        /// Wraps the objects as { Entities: [...] }, which the other overload finds
        /// case-insensitively. DateParseHandling.None keeps date strings as plain string tokens, so
        /// they reach field conversion as written instead of as parsed dates.
        /// </summary>
        public List<DynamicEntity> Save(object[] entities, SaveEntitiesService.Options options = null)
        {
            var ser = new JsonSerializer { DateParseHandling = DateParseHandling.None };
            return Save(JObject.FromObject(new { Entities = entities }, ser), options);
        }

        /// <summary>
        /// The step order carries the meaning. Lookups and ID aliases must resolve before
        /// TranslateAliases rewrites '#' values, and files are stored before the insert so their
        /// computed fields get written. idAlias is set only after the rows are written, and
        /// post-commit work runs only after commit. The returned list holds the input entities plus
        /// any that were added with addToReturn.
        /// </summary>
        public List<DynamicEntity> Save(JObject json, SaveEntitiesService.Options options = null)
        {
            PrepareSave(options);
            // The key is matched case-insensitively, so "Entities" from the object overload and
            // "entities" from raw JSON both work; a missing key fails before any adapter is
            // created.
            var entitiesJObject = json.GetValue("entities", StringComparison.OrdinalIgnoreCase);
            if (entitiesJObject == null)
            {
                throw new UserMessageException(ErrorCode.BadData, "entities-array must be set");
            }
            var entitiesJson = entitiesJObject.Value<JArray>();

            var lookupsJObject = json.GetValue("lookups", StringComparison.OrdinalIgnoreCase);
            // Optional; when absent, only lookups created from '?' field values are queried.
            var lookupsJson = lookupsJObject?.Value<JArray>();

            // The using declaration disposes the adapter when the method exits, after the finally
            // block has already released the EF context.
            using var adapter = Adapter = Dam.CreateAdapter();

            try
            {
                Adapter.BeginTransaction();

                // GenerateEntities is evaluated before AddRange. Any entity that a pipe or helper
                // adds with addToReturn while it runs therefore lands in _entities ahead of the
                // input entities.
                _entities.AddRange(GenerateEntities(entitiesJson));

                // Must follow GenerateEntities, because SetFieldValues adds '?' lookups to
                // _lookups while fields are being set.
                QueryLookups(lookupsJson);

                // Only inserts can carry '#' IDs: GenerateEntities never queries '#' or '!' IDs,
                // so they never match a database row, and GenerateInsert turns empty or '!' IDs
                // into '#AutoCreateID' aliases.
                ReplaceIDAliases(_entitiesToInsert);

                _postProcessor.AllPostReplaceIDAliases(_idAliases, _entitiesToInsert, _entitiesToUpdate);

                // Covers updates too, so an update can reference a row created or looked up in the
                // same request.
                TranslateAliases(_entitiesToInsert.Concat(_entitiesToUpdate));

                _postProcessor.AllPostTranslateAliases(_entitiesToInsert, _entitiesToUpdate);

                _entityValidator.ValidateRequireAuditEventFields(_entitiesToInsert, _entitiesToUpdate);

                AddFiles(_entitiesToInsert);

                // Inserts go first, so rows created in this batch exist before updates that may
                // reference them are written.
                Adapter.InsertEntities(_entitiesToInsert);
                Adapter.UpdateEntities(_entitiesToUpdate, true);

                // Runs after the writes; the idAlias values only annotate the returned and event
                // entities.
                SetAliases(_entitiesToInsert, _entitiesToUpdate);

                Adapter.CommitTransaction();

                // Runs after commit, so work done here is not undone by the rollback below if it
                // throws.
                _postProcessor.AllPostCommit(_entitiesToInsert, _entitiesToUpdate, OblatecUserManager);

                SendNotifications();

                // _db exists only if AddFiles stored at least one file; its changes are saved
                // after the adapter transaction has committed.
                _db?.SaveChanges();
            }
            catch
            {
                // Rollback is attempted only while a transaction is still open, since an exception
                // can also come after the commit.
                if (Adapter.Transaction != null)
                {
                    Adapter.RollbackTransaction();
                }
                
                throw;
            }
            finally
            {
                // Cleared even on success, so the next Save lazily creates a fresh context and
                // file manager in AddFiles.
                _db?.Dispose();
                _db = null;
                _fileManager = null;
            }

            return _entities;
        }

        /// <summary>
        /// The five fields below, together with _lookups, are replaced by PrepareSave on each call;
        /// the helper classes and public Add methods write into them during a Save.
        /// </summary>
        private List<DynamicEntity> _entities;
        private List<DynamicEntity> _entitiesToUpdate;
        private List<DynamicEntity> _entitiesToInsert;
        /// <summary>
        /// Maps an alias such as "#Tag1" to a generated or looked-up ID; the case-insensitive
        /// comparer makes "#tag1" and "#TAG1" the same alias.
        /// </summary>
        private Dictionary<string, string> _idAliases;
        private Options _options;

        /// <summary>
        /// Runs before the adapter and the try block exist, so a failure while loading pipes
        /// propagates without any rollback.
        /// </summary>
        private void PrepareSave(SaveEntitiesService.Options options)
        {
            _options = options;

            if (_options == null)
            {
                // Default options leave both flags false, so every permission and version check
                // applies.
                _options = new Options();
            }

            _entities = new List<DynamicEntity>();
            _entitiesToInsert = new List<DynamicEntity>();
            _entitiesToUpdate = new List<DynamicEntity>();

            LoadPipes();

            _idAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _lookups = new Dictionary<string, DynamicEntity>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Every non-abstract exported IEntityPipe in an assembly whose name contains "Oblatec" or
        /// "Module" is created anew on each save. Each pipe type needs a public constructor that
        /// takes this service.
        /// </summary>
        private void LoadPipes()
        {
            // Without clearing, each Save would append a new set of pipe instances and run every
            // check again for each earlier call.
            Pipes.Clear();

            // Dynamic assemblies are excluded because ExportedTypes is not supported on them; any
            // loaded assembly whose full name contains either substring is scanned.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && (a.FullName.Contains("Oblatec") || a.FullName.Contains("Module")));
            foreach (var assembly in assemblies)
            {
                var pipeTypes = assembly.ExportedTypes.Where(t => typeof(IEntityPipe).IsAssignableFrom(t) && !t.IsAbstract);
                foreach (var pipeType in pipeTypes)
                {
                    Logger?.LogInformation("Loading pipe: {0}", pipeType.Name);
                    // Activator throws MissingMethodException if a pipe type has no constructor
                    // accepting this service, which aborts the Save.
                    var pipe = Activator.CreateInstance(pipeType, this) as IEntityPipe;
                    Pipes.Add(pipe);
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first builds an Unknown-state entity for each JSON object and
        /// collects the real IDs. Then one query per table loads the existing rows, and
        /// InsertOrUpdateEntities routes each entity. Example: [{id:"t1", eClass:"Tag"},
        /// {eClass:"Tag"}] queries Tag for "T1"; if that row exists the first entity becomes an
        /// update and the second an insert.
        /// </summary>
        private List<DynamicEntity> GenerateEntities(JArray json)
        {
            var entities = new List<DynamicEntity>();
            var entityJson = new Dictionary<DynamicEntity, JObject>();
            var entitiesWithID = new List<DynamicEntity>();

            foreach (JObject jentity in json)
            {
                // A missing id gives a null ID, which always ends up as an insert.
                string id = jentity.GetValue("id", StringComparison.OrdinalIgnoreCase)?.Value<string>();
                string eClass = jentity.GetValue("eClass", StringComparison.OrdinalIgnoreCase)?.Value<string>();

                if (string.IsNullOrEmpty(eClass))
                {
                    throw new UserMessageException(ErrorCode.BadData, "eClass must be set in entity: " + jentity);
                }

                var table = Model.FindTable(eClass);

                if (!table.IsEntity)
                {
                    throw new UserMessageException("Cannot insert into: " + table.FullName);
                }

                // The state stays Unknown until GenerateInsert or GenerateUpdate sets it.
                var entity = new DynamicEntity(table, DynamicEntity.EntityState.Unknown);
                entity.ID = id;
                entities.Add(entity);
                entityJson.Add(entity, jentity);

                // Add to list for query to get previous state later on.
                if (!string.IsNullOrEmpty(entity.ID) && entity.ID[0] != '#' && entity.ID[0] != '!')
                {
                    // Persist all IDs as uppercase.
                    entity.ID = entity.ID.ToUpperInvariant();
                    // IDs starting with '#' or '!' are aliases or sequence prefixes and keep their
                    // original case; the alias dictionary ignores case anyway.
                    entitiesWithID.Add(entity);
                }
            }

            // Get the previous values to determine whether to insert or update.
            _dbEntities = LoadDBEntities(entitiesWithID);

            // Reads _dbEntities, so it must follow the assignment above.
            InsertOrUpdateEntities(entityJson);

            return entities;
        }

        /// <summary>
        /// No duplicate check is made; calling it twice with the same entity inserts it twice.
        /// </summary>
        public void AddInsertEntity(DynamicEntity entity, bool addToReturn = false)
        {
            _entitiesToInsert.Add(entity);
            if (addToReturn)
            {
                _entities.Add(entity);
            }
        }

        /// <summary>
        /// Without addToReturn the entity is appended to the update list as is. With it, an entity
        /// already in the returned list with the same ID and eClass absorbs the new fields,
        /// overwriting matching keys, and is queued once. Example: returned {id:"A1", eClass:"Tag",
        /// Name:"x"} plus {id:"A1", eClass:"Tag", Color:"red"} gives one update carrying Name and
        /// Color.
        /// </summary>
        public void AddUpdateEntity(DynamicEntity entity, bool addToReturn = false)
        {
            if (!addToReturn)
            {
                _entitiesToUpdate.Add(entity);
            }
            else
            {
                var existing = _entities.FirstOrDefault(e => e.ID == entity.ID && e.Value<string>("eClass") == entity.Value<string>("eClass"));

                if (existing == null)
                {
                    _entities.Add(entity);
                    _entitiesToUpdate.Add(entity);
                }
                else
                {
                    foreach (var key in entity.Keys)
                    {
                        existing[key] = entity[key];
                    }

                    if (!_entitiesToUpdate.Any(e => e.ID == existing.ID && e.Value<string>("eClass") == existing.Value<string>("eClass")))
                    {
                        _entitiesToUpdate.Add(existing);
                    }
                }
            }
        }

        private void InsertOrUpdateEntities(Dictionary<DynamicEntity, JObject> entitiesJson)
        {
            foreach (var entityPair in entitiesJson)
            {
                var entity = entityPair.Key;
                var json = entityPair.Value;

                // ID matching is case-sensitive, which is why real IDs were uppercased earlier.
                // The EClass check keeps equal IDs in different tables apart.
                var dbEntity = _dbEntities.FirstOrDefault(e => e.ID.Equals(entity.ID) && e.Value("EClass").Equals(entity.Table.Name));
                if (dbEntity != null)
                {
                    // A null result means nothing changed; the entity is still returned to the
                    // caller but is not written.
                    var updateEntity = GenerateUpdate(entity, dbEntity, json);
                    if (updateEntity != null)
                    {
                        _entitiesToUpdate.Add(updateEntity);
                    }
                }
                else
                    _entitiesToInsert.Add(GenerateInsert(entity, json));
            }
        }

        /// <summary>
        /// One "in" query per table name; an empty list runs no query. Redacted rows are included
        /// so they count as existing instead of being inserted again. The accessType and EClass
        /// columns feed CheckUpdatePermissions and the match in InsertOrUpdateEntities.
        /// </summary>
        private List<DynamicEntity> LoadDBEntities(List<DynamicEntity> entitiesWithID)
        {
            var dbEntities = new List<DynamicEntity>();
            foreach (var entitiesGroup in entitiesWithID.GroupBy(e => e.Table.Name))
            {
                var table = entitiesGroup.First().Table;
                var query = new QueryDefinition
                {
                    View = table,
                    IncludeRedacted = true,
                    FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "in", entitiesGroup.Select(e => e.ID).ToList()),
                    IncludeAccessTypeColumn = true,
                    IncludeEClassColumn = true
                };
                dbEntities.AddRange(Adapter.ExecuteQueryDefinition(query).Rows);
            }
            return dbEntities;
        }

        /// <summary>
        /// Public so that helpers can build extra inserts; ignorePermissionCheck skips the table
        /// and pipe checks for such entities.
        /// </summary>
        public DynamicEntity GenerateInsert(DynamicEntity entity, JObject json = null, bool ignorePermissionCheck = false)
        {
            entity.State = DynamicEntity.EntityState.Insert;

            if (!ignorePermissionCheck)
            {
                CheckInsertPermissions(entity.Table, json);
            }

            // Only string ID columns get an alias. Example with _idCounter at 5: a null ID becomes
            // "#AutoCreateID5", and "!InvoiceSeq" becomes "#AutoCreateID5!InvoiceSeq", which
            // ReplaceCustomSequences later fills from the InvoiceSeq sequence.
            if ((string.IsNullOrEmpty(entity.ID) || entity.ID[0] == '!')
                && entity.Table.FindColumn("ID").Database.IsStringType)
            {
                var prefix = entity.ID;

                entity.ID = "#AutoCreateID" + _idCounter++;

                if (!string.IsNullOrEmpty(prefix))
                {
                    entity.ID += prefix;
                }
            }

            entity["eClass"] = entity.Table.Name;
            // Audit fields are added before the JSON values. JSON fields with these names are
            // either dropped through IgnoreFields or rejected as duplicates by SetFieldValues.
            entity.Add("CreatedBy", CurrentUser.ID);
            entity.Add("CreatedUtc", Core.Now.Utc);
            entity.Add("CreatedDate", Core.Now.Date);

            if (entity.Table.IsUpdateable)
            {
                entity.Add("Version", 0);
                entity.Add("ModifiedBy", entity.Value("CreatedBy"));
                entity.Add("ModifiedUtc", entity.Value("CreatedUtc"));
                entity.Add("ModifiedDate", entity.Value("CreatedDate"));
            }

            if (json != null)
            {
                SetFieldValues(json, entity);
            }

            // The post processor sees the JSON values before any defaults are applied.
            _postProcessor.SinglePostGenerated(entity, null);

            FieldHelper.SetNotNullDefaultColumns(entity);
            // When the ID is still an alias such as "#AutoCreateID5", this Name value also starts
            // with '#', so TranslateAliases later replaces it with the generated ID if Name is a
            // string column.
            FieldHelper.SetDefault(entity, "Name", entity.ID);
            FieldHelper.SetDefault(entity, "UserID", CurrentUser.ID);
            FieldHelper.SetDefault(entity, "DepartmentID", CurrentUser.DepartmentID);
            FieldHelper.SetDefault(entity, "Status", entity.Table.Status[0]);
            FieldHelper.SetDefault(entity, "Type", "Other");

            FieldHelper.SetNullValueTypes(entity);

            // Validation runs last, after defaults, so defaulted fields count toward
            // required-field checks.
            _entityValidator.ValidateFields(entity);

            return entity;
        }

        /// <summary>
        /// The JSON must carry the database version unless SyncMode is on or the update is
        /// versionless. Only changed fields are added, and a null result means no effective change.
        /// </summary>
        public DynamicEntity GenerateUpdate(DynamicEntity entity, DynamicEntity dbEntity, JObject json)
        {
            entity.State = DynamicEntity.EntityState.Update;

            CheckUpdatePermissions(entity.Table, dbEntity, json);

            entity["eClass"] = entity.Table.Name;

            if (entity.Table.IsUpdateable)
            {
                // Updates of only barcode, location or files don't require a version.
                var isVersionlessUpdate = json.Count == 3
                    && (json.GetValue("barcode", StringComparison.OrdinalIgnoreCase) != null
                        || json.GetValue("locationID", StringComparison.OrdinalIgnoreCase) != null
                        || json.GetValue("files", StringComparison.OrdinalIgnoreCase) != null);

                if (!_options.SyncMode && !isVersionlessUpdate)
                {
                    // Version must be specified when updating entity.
                    var jVersion = json.GetValue("version", StringComparison.OrdinalIgnoreCase);
                    if (jVersion == null)
                    {
                        throw new UserMessageException(ErrorCode.BadData, "The version must be provided to update this entity.", $"Get the version through /api/query/entity/{entity.Table.Name}/{entity.ID}");
                    }
                    var postedVersion = jVersion.Value<int>();
                    var dbVersion = dbEntity.Value<int>("version");
                    if (postedVersion != dbVersion)
                    {
                        var errorMessage = $"The database entity version and updated entity version does not match: {dbVersion} != {postedVersion}";
                        throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, errorMessage, $"This is probably due to updates performed to the entity in the database after retrieval of the posted entity. Get the latest version through /api/query/entity/{entity.Table.Name}/{entity.ID}");
                    }
                    // The checked database version is put on the entity; in SyncMode no Version
                    // field is added.
                    entity["Version"] = dbVersion;
                }
            }

            SetFieldValues(json, entity, dbEntity);

            _postProcessor.SinglePostGenerated(entity, dbEntity);

            // Check for required fields.
            _entityValidator.ValidateFields(entity);

            // Example: keys id, eClass and Version with no changed field give 3, so no update is
            // queued. Modified fields are added only after this check, so they never count as a
            // change.
            if (entity.Keys.Count == 2 || entity.Keys.Count == 3 && entity.HasField("Version")) // id, eClass, [version]
            {
                return null; // No need to update, but keep in list.
            }

            if (entity.Table.IsUpdateable)
            {
                entity.Add("ModifiedBy", CurrentUser.ID);
                entity.Add("ModifiedUtc", Core.Now.Utc);
                entity.Add("ModifiedDate", Core.Now.Date);
            }

            return entity;
        }

        /// <summary>
        /// These names are skipped only when the table has no such column or the column is shared;
        /// otherwise they go through normal field handling.
        /// </summary>
        public static List<string> IgnoreFields
        {
            get;
        } = new List<string> { "accessType", "id", "rank", "version", "eClass", "createdDate", "createdUtc", "createdBy", "modifiedDate", "modifiedBy", "modifiedUtc", "usedIn" };

        /// <summary>
        /// For each JSON property it skips id and eClass, rejects names already present on the
        /// entity and tries the special field handler. It then drops fields without a column, turns
        /// '?' foreign-key values into lookups and adds converted values. For updates, unchanged
        /// values are left out.
        /// </summary>
        private void SetFieldValues(JObject json, DynamicEntity entity, DynamicEntity dbEntity = null)
        {
            foreach (var jField in json)
            {
                var fieldName = jField.Key;
                var jValue = jField.Value;

                // Ignored fields
                if (fieldName.Equals("ID", StringComparison.OrdinalIgnoreCase)
                    || fieldName.Equals("eClass", StringComparison.OrdinalIgnoreCase))
                    continue;

                var column = entity.Table.FindColumn(fieldName);
                if ((column == null || column.Database.IsShared) && IgnoreFields.Contains(fieldName, StringComparer.OrdinalIgnoreCase))
                    continue;

                if (entity.HasField(fieldName))
                {
                    throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, "Duplicate field: " + fieldName + " in entity: " + json);
                }

                // The handler gets the first chance at every field, even one without a column; if
                // it adds the field, normal handling is skipped.
                var addedField = _specialFieldHandler.HandleField(entity, column, fieldName, jValue, dbEntity);
                if (addedField)
                    continue;

                // View fields.
                if (column == null)
                {
                    continue;
                }

                // Example: "CategoryID": "?Books" on a column with a foreign key to a category
                // table, with _idCounter at 7, stores alias "#CategoryID7" and a lookup filtering
                // Name = "Books". QueryLookups and TranslateAliases later replace the alias with
                // the found row's ID.
                if (!string.IsNullOrEmpty(column?.Database.ForeignKeyTo)
                    && !string.IsNullOrEmpty(jValue.Value<string>())
                    && jValue.Value<string>().StartsWith("?"))
                {
                    // Query
                    var alias = "#" + column.Name + _idCounter++;
                    _lookups.Add(alias, new DynamicEntity(Model.FindTable(column.Database.ForeignKeyTo)) { { "Name", jValue.Value<string>().Substring(1) } });
                    entity.Add(fieldName, alias);
                }
                else
                {
                    var value = FieldHelper.GetFieldValue(column, jValue);
                    var dbValue = dbEntity?.Value(fieldName);

                    // Null values are not stored on inserts, so the defaults in GenerateInsert can
                    // still fill those fields.
                    if (entity.State == DynamicEntity.EntityState.Insert && value == null)
                    {
                        continue;
                    }

                    if (entity.State == DynamicEntity.EntityState.Update)
                    {
                        // Values are compared by reference or by string form, so a database long 5
                        // and a posted int 5 count as unchanged. Clearing a field passes this test
                        // and is stored as null.
                        if (dbValue == value || (dbValue != null && value != null && dbValue.ToString().Equals(value.ToString()))) // Don't add fields that haven't changed.
                        {
                            continue;
                        }

                        if (value != null)
                        {
                            if (value.Equals(dbValue))
                                continue;

                            // The read-only check applies only to non-null values that differ from
                            // the database.
                            if (column.ReadOnly)
                            {
                                throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, "Readonly field: " + fieldName + " in entity: " + json);
                            }
                        }
                    }

                    entity.Add(fieldName, value);
                }
            }
        }

        /// <summary>
        /// Maps each alias to a filter entity whose fields must all match one row. It is filled
        /// from the request's lookups array and from '?' field values.
        /// </summary>
        Dictionary<string, DynamicEntity> _lookups;

        /// <summary>
        /// Each lookup queries its table for ID with equality filters on every field, joined by
        /// AND. Exactly one row must match, and its ID is stored under the alias. Repeating a
        /// request alias makes Dictionary.Add throw.
        /// </summary>
        private void QueryLookups(JArray json)
        {
            if (json != null)
            {
                foreach (JObject jLookup in json)
                {
                    var aliasJToken = jLookup.GetValue("alias", StringComparison.OrdinalIgnoreCase);
                    var eClassJToken = jLookup.GetValue("eClass", StringComparison.OrdinalIgnoreCase);
                    // A missing alias yields null here, which also fails the '#' test and raises
                    // the same error.
                    if (aliasJToken?.Value<string>()?[0] != '#' || eClassJToken == null)
                    {
                        throw new UserMessageException(ErrorCode.BadData, "alias and eClass must be set, and alias must start with a '#' in lookup: " + jLookup);
                    }
                    var lookup = new DynamicEntity(Model.FindTable(eClassJToken.Value<string>()));

                    foreach (var jField in jLookup)
                    {
                        if (jField.Key.Equals("alias", StringComparison.OrdinalIgnoreCase)
                            || jField.Key.Equals("eClass", StringComparison.OrdinalIgnoreCase))
                            continue;

                        lookup[jField.Key] = jField.Value;
                    }

                    _lookups.Add(aliasJToken.Value<string>(), lookup);
                }
            }

            foreach (var lookup in _lookups)
            {
                var lookupQuery = new QueryDefinition { View = lookup.Value.Table as View };
                lookupQuery.Columns.Add(new QueryDefinition.Field("ID"));

                foreach (var field in lookup.Value)
                {
                    lookupQuery.AddFilter(new QueryDefinition.Filter(new QueryDefinition.Field(field.Key), "eq", field.Value.ToString()), "AND");
                }

                var queryResult = Adapter.ExecuteQueryDefinition(lookupQuery);

                if (queryResult.Total == 0)
                {
                    throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, "could not find matching entity for lookup: " + lookup.ToString());
                }
                if (queryResult.Total > 1)
                {
                    throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, "more than one entity matches lookup: " + lookup.ToString());
                }

                // Lookup aliases enter _idAliases before ReplaceIDAliases runs, so an entity ID
                // that reuses a lookup alias is rejected by SetIDAlias as used twice.
                _idAliases.Add(lookup.Key, queryResult.Rows[0].ID);
            }
        }

        private void ReplaceIDAliases(List<DynamicEntity> entities)
        {
            // Null IDs fall out because null never equals '#'. The query is deferred, so both
            // methods below filter the current IDs again.
            var autoCreateIDAliases = entities.Where(e => e.ID?[0] == '#'); // aliases with assigned id, e.g. { id: "#MyTag", eClass: "MD_Tag", ...}]

            // Must run first: ReplaceCustomSequences strips the '!' part from IDs, and those
            // entities would then also match the "no '!'" filter here.
            ReplaceEClassSequences(autoCreateIDAliases);
            ReplaceCustomSequences(autoCreateIDAliases);
        }

        private void ReplaceCustomSequences(IEnumerable<DynamicEntity> aliases)
        {
            // Example: "#AutoCreateID3!InvoiceSeq" and "#Inv!InvoiceSeq" form group InvoiceSeq
            // with count 2, so the adapter creates two IDs. The first entity's alias
            // "#AutoCreateID3" gets the first ID and "#Inv" gets the second.
            var customIDAliases = aliases.Where(e => e.ID.Contains('!'));

            var idAliasToGenerateCounts = customIDAliases.GroupBy(c => c.ID.Split('!')[1]).Select(group => new CreatedIDs { SequenceID = group.Key, Count = group.Count() });

            // ToList enumerates the groups before the loop changes any ID, so the counts reflect
            // the original '!' IDs.
            var generatedIDs = Adapter.CreateIDs(idAliasToGenerateCounts.ToList());

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // SequenceID, Count

            foreach (var entity in customIDAliases)
            {
                var aliasParts = entity.ID.Split('!');
                var sequenceID = aliasParts[1];
                var alias = aliasParts[0];
                // The part before '!' becomes both the entity ID and the alias key.
                entity.ID = alias;
                SetIDAlias(generatedIDs, counts, entity, sequenceID, alias);
            }
        }

        private void ReplaceEClassSequences(IEnumerable<DynamicEntity> aliases)
        {
            // Sequence names are the table name plus "ID", e.g. table Tag uses sequence "TagID".
            var eClassIDsAliases = aliases.Where(e => !e.ID.Contains('!'));

            var idAliasToGenerateCounts = eClassIDsAliases.GroupBy(ks => ks.Table).Select(group => new CreatedIDs { SequenceID = group.Key.Name + "ID", Count = group.Count() });

            var generatedIDs = Adapter.CreateIDs(idAliasToGenerateCounts.ToList());

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // SequenceID, Count

            foreach (var entity in eClassIDsAliases)
            {
                var alias = entity.ID;

                var sequenceID = entity.Table.Name + "ID";

                SetIDAlias(generatedIDs, counts, entity, sequenceID, alias);
            }
        }

        /// <summary>
        /// Rejects an alias that is already used, whether by an ID or by a lookup. Each sequence
        /// keeps its own running index: the first alias passes 0 to Get, the next 1, and so on. If
        /// no created entry matches the sequence, the alias maps to itself and translation leaves
        /// it unchanged.
        /// </summary>
        private void SetIDAlias(List<CreatedIDs> createdIDs, Dictionary<string, int> counts, DynamicEntity entity, string sequenceID, string alias)
        {
            if (_idAliases.ContainsKey(alias))
                throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, "The alias: " + alias + " has been used twice, e.g. in entity: " + entity);
            _idAliases[alias] = alias; // Will be updated after generation of ids.

            var count = createdIDs.FirstOrDefault(c => c.SequenceID.Equals(sequenceID, StringComparison.OrdinalIgnoreCase));
            if (count != null)
            {
                var index = 0;
                if (counts.ContainsKey(sequenceID))
                {
                    index = counts[sequenceID] + 1;
                }
                counts[sequenceID] = index;
                _idAliases[alias] = count.Get(index);
            }
        }

        /// <summary>
        /// Every string, non-JSON column whose value starts with '#' is rewritten when its alias is
        /// known; unknown aliases stay as written. Example: "#Inv.Name" splits into alias "#Inv"
        /// and path "Name", and the value becomes the Name of the batch entity whose ID is "#Inv"
        /// or its generated ID.
        /// </summary>
        private void TranslateAliases(IEnumerable<DynamicEntity> entities)
        {
            foreach (var entity in entities)
            {
                foreach (var column in entity.Table.Columns)
                {
                    if (!ShouldReplaceAliasValue(entity, column))
                        continue;
                    
                    var alias = entity.Value<string>(column.Name);
                    string path = null;
                    if (alias.Contains('!')) // Custom sequence, e.g. "Name!MyCoolName"
                    {
                        // Drops a custom-sequence suffix, so "#X!Seq" translates like "#X".
                        alias = alias.Split('!')[0];
                    }
                    if (alias.Contains(".")) // Translate to alias ID or other field.
                    {
                        var parts = alias.Split(".");
                        alias = parts[0];
                        path = parts[1];
                    }

                    if (_idAliases.ContainsKey(alias))
                    {
                        var value = _idAliases[alias];
                        if (path != null)
                        {
                            // Matches either form of the ID, since that entity's own ID may or may
                            // not have been translated yet in this pass. First throws if no entity
                            // in the batch has either ID.
                            value = entities.First(e => e.ID == alias || e.ID == _idAliases[alias]).Value<string>(path);
                        }
                        entity[column.Name] = value;
                    }
                }
            }
        }

        private void SetAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            // Inserts and updates are combined so both get annotated.
            var entities = new List<DynamicEntity>(entitiesToInsert);
            entities.AddRange(entitiesToUpdate);

            // Find any entities that has idAlias set.
            var reversed = _idAliases.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);
            // The reversed map sends each generated ID back to its alias; of several aliases of
            // one ID, such as two lookups of the same row, the first is kept. Entities whose ID
            // was never an alias get no idAlias.
            foreach (var entity in entities.Where(e => e.ContainsKey("id") && e["id"] is string && !string.IsNullOrEmpty(e.ID) && reversed.ContainsKey(e.ID)))
            {
                if (reversed.ContainsKey(entity.ID))
                {
                    // These entity objects are the same ones in the returned list, so the caller
                    // and the saved-event file both see idAlias.
                    entity["idAlias"] = reversed[entity.ID];
                }
            }
        }

        private bool ShouldReplaceAliasValue(DynamicEntity entity, Column column)
        {
            // Only text columns can hold an alias; JSON columns are excluded even when their text
            // starts with '#'.
            return column.Database.IsStringType
                    && column.Database.Type != "JSON"
                    && entity.HasField(column.Name) 
                    && entity.Value<string>(column.Name)?[0] == '#';
        }

        /// <summary>
        /// Runs after commit. It writes the new, updated and previously loaded rows as JSON to a
        /// randomly named file in the current working directory, and the event carries that path.
        /// SendAsync is not awaited, so Save returns without waiting for delivery.
        /// </summary>
        private void SendNotifications()
        {
            if (_bus == null) return;

            var entitiesSavedEvent = new EntitiesSavedEvent();
            entitiesSavedEvent.EntitiesPath = Path.Combine(Directory.GetCurrentDirectory(), Path.GetRandomFileName());
            System.IO.File.WriteAllText(entitiesSavedEvent.EntitiesPath, JsonConvert.SerializeObject(new SavedEntities { New = _entitiesToInsert, Updated = _entitiesToUpdate, Old = _dbEntities }));
            _bus.SendAsync(entitiesSavedEvent);
        }

        /// <summary>
        /// Created lazily together with _db in AddFiles and cleared in Save's finally block.
        /// </summary>
        FileManager _fileManager;

        OblatecDBContext _db;

        /// <summary>
        /// Rows loaded for the real IDs in this Save; used to pick updates and sent as Old in the
        /// saved event.
        /// </summary>
        List<DynamicEntity> _dbEntities;

        /// <summary>
        /// Each Core_File insert is copied into a File object and its content stored through the
        /// file manager. The computed storage fields are then copied back onto the row. Content is
        /// removed before InsertEntities, so the bytes are not part of the inserted row or the
        /// returned entity.
        /// </summary>
        private void AddFiles(List<DynamicEntity> entitiesToInsert)
        {
            foreach (var file in entitiesToInsert.Where(e => e.Table.FullName == "Core_File"))
            {
                Logger?.LogInformation("AddFiles: {0}", file.Value<string>("name"));

                if (_db == null) _db = Dam.CreateEFContext();
                if (_fileManager == null) _fileManager = new FileManager(_db, OblatecSettings.FileStorage, Dam);

                var fileEntity = new Core.DataAccess.File
                {
                    ID = file.ID,
                    MediaType = file.Value<string>("mediaType"),
                    SubjectClass = file.Value<string>("subjectClass"),
                    SubjectID = file.Value<string>("subjectID"),
                    Content = file.Value<byte[]>("content"),
                    ResultSetID = file.Value<string>("ResultSetID"),
                    Position = file.Value<string>("Position"),
                    Type = file.Value<string>("Type"),
                    Name =file.Value<string>("Name"),
                    SymlinkID = file.Value<string>("SymlinkID")
                };

                if(fileEntity.Content != null)
                {
                    // Blocks on the async call because the whole save runs synchronously inside
                    // the open transaction.
                    _fileManager.AddToStorageAsync(fileEntity).GetAwaiter().GetResult();
                }

                // Set calculated fields.
                file["externalID"] = fileEntity.ExternalID;
                file["ExternalSystem"] = fileEntity.ExternalSystem;
                file["ExternalURI"] = fileEntity.ExternalURI;
                file["size"] = fileEntity.Size;
                file["mediaType"] = fileEntity.MediaType;
                file.Remove("content");
            }
        }

        /// <summary>
        /// SyncMode or IgnoreTablePermissionCheck skips every check, pipes included. Otherwise
        /// MD_User is always refused, then the table's write scope is checked, then each pipe,
        /// which can refuse by throwing.
        /// </summary>
        private void CheckInsertPermissions(Table table, JObject json)
        {
            if (_options.SyncMode || _options.IgnoreTablePermissionCheck) return;

            if (table.FullName == "MD_User"){
                throw new UserMessageException(ErrorCode.OptimisticConcurrencyFailure, "This entity cannot be inserted through /api/entity: " + table.Name);
            }

            switch (table.WriteAccessScope)
            {
                case "Admin":
                    if (!CurrentUser.IsAdmin)
                    {
                        throw new UserMessageException(ErrorCode.AccessBlocked, "Only Admins can insert this entity: " + table.Name);
                    }
                    break;
                // This scope requires a role entry equal to DATA_MANAGER.
                case "DataManager":
                    if (!CurrentUser.Roles.Any(r => r.Role.Equals(Core.DataAccess.UserRole.DATA_MANAGER)))
                    {
                        throw new UserMessageException(ErrorCode.AccessBlocked, "Only Admins or DataManagers can insert this entity: " + table.Name);
                    }
                    break;
                case "None":
                    throw new UserMessageException(ErrorCode.AccessBlocked, "No one can insert this entity: " + table.Name);
            }

            foreach (var pipe in Pipes)
            {
                Logger?.LogTrace("Pipe, CheckInsertPermissions: {0}", pipe.GetType().Name);

                pipe.CheckInsertPermissions(table, json);
            }
        }

        /// <summary>
        /// SyncMode skips permission checks and the version requirement on updates.
        /// IgnoreTablePermissionCheck skips table scope and pipe checks but still needs write
        /// access on updates.
        /// </summary>
        public class Options
        {
            public bool IgnoreTablePermissionCheck { get; set; } = false;
            public bool SyncMode { get; set; } = false;
        }

        /// <summary>
        /// Checks run in order: SyncMode bypasses everything, then the row's accessType (loaded by
        /// LoadDBEntities) must be "Write", then IgnoreTablePermissionCheck skips the rest. After
        /// that, regulated instances refuse Template updates and every pipe runs its own check.
        /// </summary>
        private void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json)
        {
            if (_options.SyncMode) return;

            if (!dbEntity.Value<string>("accessType").Equals("Write", StringComparison.OrdinalIgnoreCase))
            {
                throw new UserMessageException(ErrorCode.AccessBlocked, "The currently logged on user does not have permissions to edit this entity.", json.ToString());
            }

            if (_options.IgnoreTablePermissionCheck) return;

            if (_settings.Regulated && table.Name == "Template")
            {
                throw new UserMessageException(ErrorCode.RegulatedForbiddenErrorResponse, "Templates cannot be edited through the API on regulated instances.", "Use the /api/sync API for performing updates of templates.");
            }

            foreach (var pipe in Pipes)
            {
                Logger?.LogTrace("Pipe, CheckUpdatePermissions: {0}", pipe.GetType().Name);

                pipe.CheckUpdatePermissions(table, dbEntity, json);
            }
        }
    }
}
