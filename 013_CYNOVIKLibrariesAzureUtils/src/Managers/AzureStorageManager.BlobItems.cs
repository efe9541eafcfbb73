using Microsoft.WindowsAzure.Storage.Blob;
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Reads name, size and time of a listed blob item; a virtual directory has its prefix as
    /// name, no size and no time.
    /// </summary>
    public partial class AzureStorageManager
    {
        private static string GetBlobName(IListBlobItem blobItem)
        {
            CloudBlob blob = blobItem as CloudBlob;
            return blob != null ? blob.Name : ((CloudBlobDirectory)blobItem).Prefix;
        }

        private static long GetBlobSize(IListBlobItem blobItem)
        {
            return (blobItem as CloudBlob)?.Properties.Length ?? 0;
        }

        private static long GetBlobLength(IListBlobItem blobItem)
        {
            return (blobItem as CloudBlob)?.Properties.Length ?? 0;
        }

        private static DateTimeOffset? GetBlobLastModified(IListBlobItem blobItem)
        {
            return (blobItem as CloudBlob)?.Properties.LastModified;
        }
    }
}
