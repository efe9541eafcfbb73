/*
 * Declares a contract for reading Azure storage. It lists file-share files and container blobs
 * with size bounds and folder filtering, and pages them with the total count returned through an
 * out parameter. It streams a single blob, file or queue message into a caller-supplied stream,
 * and lists queues and their messages.
 */
using CYNOVIK.Libraries.Azure.Utils.Models;
using System.Collections.Generic;
using System.IO;
using File = CYNOVIK.Libraries.Azure.Utils.Models.File;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// The two paging methods have different defaults: files use numberOfItems -1 and page 1, while
    /// blobs use 25 items and page 0. Callers that rely on the defaults therefore page differently.
    /// </summary>
    public interface IAzureStorageManager
    {
        /// <param name="minSize">Bytes</param>
        /// <param name="maxSize">Bytes</param>
        List<File> GetAllFiles(string connectionString, string share, string path, string filter, List<string> excludeChildFolders, long minSize = 0, long maxSize = 0, bool includeChildFolders = true);

        /// <param name="minSize">Bytes</param>
        /// <param name="maxSize">Bytes</param>
        List<File> GetFilesWithPagination(string connectionString, string share, string path, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = -1, int page = 1, long minSize = 0, long maxSize = 0, bool includeChildFolders = true);


        /// <param name="minSize">Bytes</param>
        /// <param name="maxSize">Bytes</param>
        List<Blob> GetBlobsWithPagination(string connectionString, string blobContainerName, string path, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = 25, int page = 0, long minSize = 0, long maxSize = 0, bool includeChildFolders = true);


        /// <summary>
        /// The blob is written into the given stream, and its name comes back through blobName.
        /// </summary>
        void DownloadBlob(Stream stream, string connectionString, string blobContainerName, string fullPath, out string blobName);

        void DownloadFile(Stream stream, string connectionString, string fileShareName, string fullPath, out string fileName);


        void DownloadQueueMessage(Stream stream, string connectionString, string queueName, string messageId);

        Queue GetQueue(string connectionString, string queueName);

        List<Queue> GetQueues(string connectionString, List<string> excludeFilters);

        List<Message> GetQueueMessages(string connectionString, string queueName, out int totalNumberOfItems, int numberOfItems = -1, int page = 1);
    }
}
