using System;
using System.IO;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common
{
    /// <summary>
    /// Where the application's files are kept (disk, Azure blob storage).
    /// </summary>
    public interface IStorageProvider
    {
        Task<Stream> GetFileStream(String filePath, FileMode mode);
        Task<Stream> GetFileStream(String filePath, FileMode mode, FileAccess access, FileShare share);
        Task DeleteFile(String fileToDelete, bool deleteHistory);
    }
}
