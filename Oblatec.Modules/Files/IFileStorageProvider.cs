/*
 * Abstracts asynchronous file storage: adding a File returns a File, and getting one returns its
 * bytes.
 */
using System.Threading.Tasks;
using Oblatec.Core.DataAccess;

namespace Oblatec.Modules.Files
{
    public interface IFileStorageProvider
    {
        Task<File> AddAsync(File file);
        Task<byte[]> GetAsync(File file);
    }
}
