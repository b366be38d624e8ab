/*
 * Maps file URIs to local disk paths and opens, creates or deletes files there. URLs under the
 * project base URL become paths beneath the configured container folder, or beneath the web root
 * when no folder is configured. Any other string is used as a path unchanged. Read streams default
 * to shared read access, and create mode makes any missing parent directory first.
 */
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Storage
{
    public class FileSystemStorageProvider : IStorageProvider
    {
        protected IConfiguration _configuration;
        private IServicePath _servicePath;
        public FileSystemStorageProvider(IConfiguration configuration, IServicePath servicePath)
        {
            _configuration=configuration;
            _servicePath=servicePath;
        }
        private string GetFilePath(string fileuri)
        {
            if (fileuri.StartsWith("http://") || fileuri.StartsWith("https://"))
            {
                var containerPath = _configuration["StorageContainerFilePath"];
                var uri = fileuri.Substring(_servicePath.ProjectBaseURL().Length).Split('?')[0].TrimStart('/');
                if (!String.IsNullOrEmpty(containerPath))
                {
                    return Path.Combine(containerPath, uri);
                }
                else
                {
                    return Path.Combine(_servicePath.WebRootPath(), uri);
                }
            }
            return fileuri;
        }
        /// <summary>
        /// includeHistory has no meaning on disk. File.Delete does not throw when the file is
        /// already absent.
        /// </summary>
        public async Task DeleteFile(String fileToDelete, bool includeHistory = false)
        {
            string filePath = GetFilePath(fileToDelete);
            System.IO.File.Delete(filePath);
        }

        public async Task<Stream> GetFileStream(String filePath, System.IO.FileMode mode)
        {
            // Defaults: Open gets Read access shared for Read, and every other mode gets ReadWrite
            // shared for ReadWrite.
            System.IO.FileAccess access = mode == System.IO.FileMode.Open ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            System.IO.FileShare share = mode == System.IO.FileMode.Open ? System.IO.FileShare.Read : System.IO.FileShare.ReadWrite;
            return await GetFileStream(filePath, mode, access, share);
        }

        public async Task<Stream> GetFileStream(String filePath, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
        {
            if (mode == System.IO.FileMode.Open)
            {
                filePath = GetFilePath(filePath);
                return new System.IO.FileStream(filePath, mode, access, share);
            }
            else if (mode == System.IO.FileMode.Create)
            {
                filePath = GetFilePath(filePath);
                // Creates the parent directory so that a file can be written into a folder that
                // does not exist yet.
                if (!System.IO.Directory.Exists(Path.GetDirectoryName(filePath)))
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                return new System.IO.FileStream(filePath, System.IO.FileMode.Create, access, share);
            }
            else
            {
                // Modes other than Open and Create are rejected.
                throw new ApplicationException("Unsupported File Mode");
            }
        }
    }
}
