using System.Threading.Tasks;
using Oblatec.Core.DataAccess;

namespace Oblatec.Modules.Files
{
    /// <summary>
    /// Not really a storage provider: the content is kept in the database, in a FileContent row
    /// with the file's ID, saved with the context's next SaveChanges.
    /// </summary>
    public class FileContentStorageProvider : IFileStorageProvider
    {
        private readonly OblatecDBContext _db;

        public FileContentStorageProvider(OblatecDBContext db)
        {
            _db = db;
        }

        public Task<File> AddAsync(File file)
        {
            _db.FileContents.Add(new FileContent { ID = file.ID, Content = file.Content });
            return System.Threading.Tasks.Task.FromResult(file);
        }

        public async Task<byte[]> GetAsync(File file)
        {
            return (await _db.FileContents.FindAsync(file.ID))?.Content;
        }
    }
}
