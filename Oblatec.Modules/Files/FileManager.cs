/*
 * Creates file records and stores or reads their content through a storage provider. The provider
 * is chosen from each file's ExternalSystem value or from the configured default. Both storing and
 * reading first fetch the file's subject entity and refuse access when its AccessType is "None". A
 * file with a SymlinkID takes its media type, size and content from the file it points to instead
 * of holding its own.
 */
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Common;
using Oblatec.Core.Settings;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Oblatec.Modules.Files
{
    public class FileManager
    {
        private readonly OblatecDBContext _db;
        private readonly IDataAccessManager _dam;
        private readonly string _defaultProvider;
        /// <summary>
        /// Provider settings come from configuration; the Azure provider is given only the entries
        /// of its own type.
        /// </summary>
        private readonly List<OblatecSettings.FileStorageSettings.ProviderSettings> _providerSettings;

        public FileManager(OblatecDBContext db, OblatecSettings.FileStorageSettings settings, IDataAccessManager dam)
        {
            _db = db;
            _dam = dam;
            _defaultProvider = settings.Default;
            _providerSettings = settings.Providers;
        }

        /// <summary>
        /// Assigns a new ID and adds the file to the context; nothing here saves the change.
        /// </summary>
        public File Create(File file)
        {
            file.ID = _db.CreateID<File>();
            _db.Files.Add(file);

            return file;
        }

        /// <summary>
        /// Blocks on the async version, so it runs the same checks and takes the same path.
        /// </summary>
        public File AddToStorage(File file, string overrideDefaultProvider = null)
        {
            return AddToStorageAsync(file, overrideDefaultProvider).GetAwaiter().GetResult();
        }

        public async Task<File> AddToStorageAsync(File file, string overrideDefaultProvider = null)
        {
            if (string.IsNullOrEmpty(file.SubjectClass))
            {
                throw new UserMessageException(ErrorCode.THE_SUBJECT_CLASS_HAS_NOT_BEEN_SET, "The subject class has not been set.");
            }

            if (string.IsNullOrEmpty(file.SubjectID))
            {
                throw new UserMessageException(ErrorCode.THE_SUBJECT_ID_HAS_NOT_BEEN_SET, "The subject ID has not been set.");
            }
            
            DynamicEntity checkAccess;

            using (IDatabaseAdapter adapter = _dam.CreateAdapter())
            {
                checkAccess = adapter.FetchEntity(file.SubjectID, file.SubjectClass, false);
            }
            
            // A subject that is not found leaves checkAccess null, and the check then lets the
            // file through.
            if (checkAccess != null && checkAccess.AccessType == "None")
            {
                throw new UserMessageException(ErrorCode.NO_ACCESS, "No access to subject.");
            }
            
            // A symlink stores no content here: its media type and size are copied from the
            // target, read with metadata only, and the file is returned without calling a
            // provider.
            if (!string.IsNullOrEmpty(file.SymlinkID))
            {
                File symlink = await GetAsync(file.SymlinkID, true);
                file.MediaType = symlink.MediaType;
                file.Size = symlink.Size;

                return file;
            }
            else
            {
                if (string.IsNullOrEmpty(file.MediaType))
                {
                    throw new UserMessageException(ErrorCode.THE_MEDIA_TYPE_HAS_NOT_BEEN_SET, "The media type of the file has not been set.");
                }

                // A size of 0 is taken as unset and replaced by the content's byte length.
                if (file.Size == 0)
                {
                    file.Size = file.Content.Length;
                }

                // An empty override falls back to the configured default provider; the provider's
                // AddAsync result is returned.
                return await GetFileStorage(string.IsNullOrEmpty(overrideDefaultProvider) ? _defaultProvider : overrideDefaultProvider).AddAsync(file);
            }
        }

        public File Get(string id, bool onlyMetadata = false)
        {
            return GetAsync(id, onlyMetadata).GetAwaiter().GetResult();
        }

        public async Task<File> GetAsync(string id, bool onlyMetadata = false)
        {
            File file = await _db.Files.FindAsync(id);

            if (file == null)
            {
                throw new UserMessageException(ErrorCode.NO_FILE_WITH_ID_0_FOUND, $"No file with ID '{id}' found.");
            }
            
            DynamicEntity checkAccess;

            using (IDatabaseAdapter adapter = _dam.CreateAdapter())
            {
                checkAccess = adapter.FetchEntity(file.SubjectID, file.SubjectClass, false);
            }
            
            if (checkAccess != null && checkAccess.AccessType == "None")
            {
                throw new UserMessageException(ErrorCode.NO_ACCESS, "No access to file.");
            }

            if (!onlyMetadata)
            {
                if (!string.IsNullOrEmpty(file.SymlinkID))
                {
                    // Following the link calls GetAsync again, so the target must exist and pass
                    // its own access check, and the target's ExternalSystem, not the link's, picks
                    // the provider.
                    File symlink = await GetAsync(file.SymlinkID, false);
                    file.Content = await GetFileStorage(symlink.ExternalSystem).GetAsync(symlink);
                }
                else
                {
                    file.Content = await GetFileStorage(file.ExternalSystem).GetAsync(file);
                }
            }

            return file;
        }

        // Returns the matching storage provider for a given ExternalSystem, defaulting to FileContentStorageProvider (not really a storage provider)
        private IFileStorageProvider GetFileStorage(string externalSystem = null)
        {
            // An ExternalSystem of "AzureBlobStorageProvider:invoices" selects the Azure provider
            // with bucket "invoices"; without a colon the bucket stays null, and any parts after a
            // second colon are ignored.
            string bucket = null;

            if (!string.IsNullOrEmpty(externalSystem))
            {
                string[] externalSystemParts = externalSystem.Split(':');
                externalSystem = externalSystemParts[0];

                if (externalSystemParts.Length > 1)
                {
                    bucket = externalSystemParts[1];
                }
            }

            switch (externalSystem)
            {
                case "AzureBlobStorageProvider":
                    return new AzureBlobStorageProvider(_providerSettings.Where(ps => ps.Type == "AzureBlobStorageProvider"), bucket);
                // Null, empty and any unmatched name fall to the content provider built on this
                // context.
                default:
                    return new FileContentStorageProvider(_db);
            }
        }
    }
}
