/*
 * Stores, reads and deletes files as Azure blobs. Every operation first resolves its path to a
 * block blob: a relative path is prefixed with the project base URL, the base URL is stripped
 * again, and the first remaining segment becomes the container while the rest becomes the blob
 * name. Reads buffer the whole blob in memory, writes return a blob upload stream, and deletes can
 * include snapshots.
 */
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.IO;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Storage
{
    public class AzureStorageProvider : IStorageProvider
    {
        protected IHttpContextAccessor _httpContextAccessor;
        private IServicePath _servicePath;
        protected IConfiguration _configuration;


        public AzureStorageProvider(IConfiguration configuration, IHttpContextAccessor httpContextAccessor, IServicePath servicePath)
        {
                _httpContextAccessor = httpContextAccessor;
            _servicePath=servicePath;
            _configuration=configuration;
        }
        public async Task DeleteFile(String fileToDelete, bool deleteHistory)
        {
            CloudBlockBlob blockBlob = await GetBlockBlob(fileToDelete);
            // With deleteHistory set, the blob's snapshots are deleted together with the blob.
            await blockBlob.DeleteAsync(
                      deleteHistory ? DeleteSnapshotsOption.IncludeSnapshots : DeleteSnapshotsOption.None, null, null, null);
        }

        /// <summary>
        /// Access and share are ignored, because blobs support only the Open and Create modes here.
        /// </summary>
        public async Task<Stream> GetFileStream(String filePath, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
        {
            return await GetFileStream(filePath, mode);
        }

        public async Task<Stream> GetFileStream(String filePath, System.IO.FileMode mode)
        {
            var blockBlob = await GetBlockBlob(filePath);

            if (mode == System.IO.FileMode.Open)
            {
                // The whole blob is downloaded into memory and then rewound, so the caller reads
                // from the start.
                var inputStream = new MemoryStream();
                await blockBlob.DownloadToStreamAsync(inputStream);
                inputStream.Seek(0, SeekOrigin.Begin);

                return inputStream;
            }
            else if (mode == System.IO.FileMode.Create)
            {
                // The upload completes when the caller closes or disposes this stream.
                return await blockBlob.OpenWriteAsync();
            }
            else
            {
                throw new ApplicationException("Unsupported File Mode");
            }
        }

        private async Task<CloudBlockBlob> GetBlockBlob(String filePath)
        {
            // The connection string is read from configuration on every call.
            var storageAccount = CloudStorageAccount.Parse(_configuration["StorageConnectionString"]);
            if (!filePath.StartsWith("http://") && !filePath.StartsWith("https://"))
            {
                filePath = _servicePath.ProjectBaseURL() + "/" + filePath.TrimStart('/');
            }

            String fullPath = filePath.Substring(_servicePath.ProjectBaseURL().Length).TrimStart('/');

            var indexofSubPath = fullPath.IndexOf('/');

            String storageContainer = fullPath.Substring(0, indexofSubPath);
            String fileName = fullPath.Substring(indexofSubPath + 1);

            //Create a Blob client object
            var blobClient = storageAccount.CreateCloudBlobClient();

            //Get a reference to the container.
            var container = blobClient.GetContainerReference(storageContainer);

            // The container is created on first use, even when the call is only a read or a
            // delete.
            await container.CreateIfNotExistsAsync();

            return container.GetBlockBlobReference(fileName);
        }
    }
}
