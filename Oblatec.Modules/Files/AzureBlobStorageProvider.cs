using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Oblatec.Core.Settings;
using File = Oblatec.Core.DataAccess.File;

namespace Oblatec.Modules.Files
{
    /// <summary>
    /// Keeps file content as blobs named by file ID, in the container named by the bucket part of
    /// the store name ("AzureBlobStorageProvider:bucket"), "files" when there is none.
    /// </summary>
    public class AzureBlobStorageProvider : IFileStorageProvider
    {
        private readonly BlobContainerClient _container;
        private readonly string _bucket;

        public AzureBlobStorageProvider(IEnumerable<OblatecSettings.FileStorageSettings.ProviderSettings> settings, string bucket)
        {
            _bucket = string.IsNullOrEmpty(bucket) ? "files" : bucket;
            _container = new BlobContainerClient(settings.First().ConnectionString, _bucket);
        }

        public async Task<File> AddAsync(File file)
        {
            await _container.CreateIfNotExistsAsync();
            await _container.GetBlobClient(file.ID).UploadAsync(new System.BinaryData(file.Content), overwrite: true);
            file.ExternalSystem = "AzureBlobStorageProvider:" + _bucket;
            return file;
        }

        public async Task<byte[]> GetAsync(File file)
        {
            var content = await _container.GetBlobClient(file.ID).DownloadContentAsync();
            return content.Value.Content.ToArray();
        }
    }
}
