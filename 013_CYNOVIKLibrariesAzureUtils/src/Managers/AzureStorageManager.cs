/*
 * Lists, downloads and inspects items in an Azure storage account across three services: File
 * Share files, Blob container blobs and Queue messages. Each public method here parses the
 * connection string and builds a new client on every call, does its work, and on any exception
 * logs a message with its inputs and rethrows it wrapped in a new Exception that keeps the
 * original as the inner exception. File listing walks directories recursively through
 * GetDirectoryFiles, filtering by regex and size. The paginated file variant gathers the whole
 * filtered result first and then slices it by page, while blob pages are sliced before filtering
 * and queue messages are paged without filtering. Apart from the static logger, these members
 * share no state between calls.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using log4net;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.File;
using Microsoft.WindowsAzure.Storage.Queue;
using CYNOVIK.Libraries.Azure.Utils.Models;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
	public partial class AzureStorageManager : IAzureStorageManager
	{
		/// <summary>
		/// One static logger for the class; each catch block below writes its error here before
		/// rethrowing.
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger("Web Sites Manager");

		/// <summary>
		/// Get all files from Azure Storage File Share
		/// </summary>
		/// <param name="connectionString">the connection string used to connect to the Storage account</param>
		/// <param name="share">Name of the File Share</param>
		/// <param name="path">the path on the File Share</param>
		/// <param name="filter">regex filter</param>
		/// <param name="excludeChildFolders">optional - exclude child folder(s, without any path separators)</param>
		/// <returns>a list of Files</returns>
		public List<Models.File> GetAllFiles(string connectionString, string share, string path, string filter, List<string> excludeChildFolders, long minSize = 0, long maxSize = 0, bool includeChildFolders = true)
		{
			// Stays null only when an exception is thrown, and that path rethrows, so callers
			// receive either a list or an exception.
			List<Models.File> files = null;

			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudFileClient client = account.CreateCloudFileClient();
				// The share name is lowercased because Azure file share names must be lowercase.
				CloudFileShare fileShare = client.GetShareReference(share.ToLower());
				CloudFileDirectory rootDirectory = fileShare.GetRootDirectoryReference();

				// Leading and trailing slashes are stripped so the path is relative to the share
				// root; for example "/reports/daily/" becomes "reports/daily".
				path = path.Trim(new char[] { '/' });

				// The trimmed path becomes the prefix of each file's FullPath in the recursion, so
				// files in the root directory get "/" followed by the file name.
				files = GetDirectoryFiles(
					rootDirectory.GetDirectoryReference(path),
					filter, excludeChildFolders,
					minSize, maxSize,
					includeChildFolders,
					path.Trim(new char[] { '/' })
				);
			}
			catch (Exception error)
			{
				// If the failure came after trimming, path holds the trimmed value, since it was
				// reassigned above.
				string message = "Failed to get all files for Share: " + share + " Path: " + path;

				_log.Error(message, error);
				// Wrapping keeps the original error as InnerException while giving callers the
				// share and path in the message.
				throw new System.Exception(message, error);
			}
			return files;
		}

		/// <summary>
		/// Get files from Azure Storage File Share
		/// </summary>
		/// <param name="connectionString">the connection string used to connect to the Storage account</param>
		/// <param name="share">Name of the File Share</param>
		/// <param name="path">the path on the File Share</param>
		/// <param name="filter">regex filter</param>
		/// <param name="excludeChildFolders">optional - exclude child folder(s, without any path separators)</param>
		/// <param name="numberOfItems">the total number of items to return</param>
		/// <param name="page">if there are items starting with items that were skipped</param>
		/// <returns>a list of Files</returns>
		public List<Models.File> GetFilesWithPagination(string connectionString, string share, string path, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = -1, int page = 1, long minSize = 0, long maxSize = 0, bool includeChildFolders = true)
		{
			List<Models.File> files = null;

			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudFileClient client = account.CreateCloudFileClient();
				CloudFileShare fileShare = client.GetShareReference(share.ToLower());
				CloudFileDirectory rootDirectory = fileShare.GetRootDirectoryReference();

				// The trimmed path is also passed on as the FullPath prefix, so results read like
				// "reports/daily/a.csv", and files in the share root read like "/a.csv".
				path = path.Trim(new char[] { '/' });

				// Every matching file in the subtree is gathered first; totalNumberOfItems is then
				// set to their count and the requested page is cut from that list, so the total
				// reflects the filters.
				files = GetDirectoryFilesPagination(
					rootDirectory.GetDirectoryReference(path),
					filter, excludeChildFolders,
					out totalNumberOfItems,
					numberOfItems, page,
					minSize, maxSize,
					includeChildFolders,
					path
				);
			}
			catch (Exception error)
			{
				string message = String.Format("Failed to get all files for Share: {0} Path: {1} numberOfItems: {2} page: {3} minSize: {4} maxSize: {5} includeChildFolders: {6}", share, path, numberOfItems, page, minSize, maxSize, includeChildFolders);

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
			return files;
		}

		/// <summary>
		/// Lists blobs under a virtual folder path in a container and returns one page of those
		/// whose short name and size pass the filters, with the count before filtering passed back
		/// through totalNumberOfItems.
		/// </summary>
		public List<Models.Blob> GetBlobsWithPagination(string connectionString, string blobContainerName, string path, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = -1, int page = 1, long minSize = 0, long maxSize = 0, bool includeChildFolders = true)
		{
			List<Models.Blob> blobs = null;

			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudBlobClient blobClient = account.CreateCloudBlobClient();
				CloudBlobContainer blobContainer = blobClient.GetContainerReference(blobContainerName);

				// A null or whitespace path becomes an empty prefix, so the whole container is
				// listed.
				if (string.IsNullOrWhiteSpace(path))
				{
					path = "";
				}

				// One leading slash is removed so the prefix matches blob names; for example
				// "/logs/app" becomes "logs/app".
				if (path.StartsWith("/"))
				{
					path = path.Substring(1);
				}

				// A trailing slash limits the prefix to a virtual folder: "logs" would also match
				// "logs2/x", while "logs/" does not.
				if (path.Length > 1 && !path.EndsWith("/"))
				{
					path += "/";
				}

				// With useFlatBlobListing set to true, ListBlobs returns every blob beneath the
				// prefix, including blobs in nested virtual folders, as one sequence with no
				// directory entries.
				blobs = GetBlobsFromDirectoryFlat(
					blobContainer.ListBlobs(path, true),
					filter, excludeChildFolders,
					out totalNumberOfItems,
					numberOfItems, page,
					minSize, maxSize,
					includeChildFolders
				);
			}
			catch (Exception error)
			{
				string message = "Failed to get blobs for BlobContainer: " + blobContainerName + " Path: " + path;

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
			return blobs;
		}

		/// <summary>
		/// Download blob from Azure Storage Blob Container
		/// </summary>
		/// <param name="connectionString">the connection string used to connect to the Storage account</param>
		/// <param name="blobContainerName">Name of the Blob Container</param>
		/// <param name="fullPath">the full path to the blob item including the blob name</param>
		/// <param name="blobName">the name of the blob item</param>
		public void DownloadBlob(Stream stream, string connectionString, string blobContainerName, string fullPath, out string blobName)
		{
			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudBlobClient blobClient = account.CreateCloudBlobClient();
				CloudBlobContainer blobContainer = blobClient.GetContainerReference(blobContainerName);
				// GetBlobReference only builds a reference; nothing is fetched until
				// DownloadToStream, so a missing blob fails there and is wrapped below.
				CloudBlob blob = blobContainer.GetBlobReference(fullPath);

				// The greedy ".*\/" consumes everything up to the last slash, leaving the file
				// name in the named group, which is group 1 because the other group is
				// non-capturing; "logs/app/run.txt" yields "run.txt", and a name without slashes
				// yields itself.
				Match match = Regex.Match(blob.Name, @"(?:.*\/)?(?<filename>.*)");
				blobName = match.Result("$1");

				// Writes into the caller's stream at its current position; the stream is neither
				// rewound nor closed here.
				blob.DownloadToStream(stream);
			}
			catch (Exception error)
			{
				string message = "Failed to get blob from BlobContainer: " + blobContainerName + " FullPath: " + fullPath;

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
		}

		/// <summary>
		/// Download file from FileShare
		/// </summary>
		/// <param name="connectionString">the connection string used to connect to the Storage account</param>
		/// <param name="fileShareName">Name of the File Share</param>
		/// <param name="fullPath">the full path to the file including the file name</param>
		public void DownloadFile(Stream stream, string connectionString, string fileShareName, string fullPath, out string fileName)
		{
			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudFileClient fileClient = account.CreateCloudFileClient();
				CloudFileShare fileShare = fileClient.GetShareReference(fileShareName.ToLower());
				CloudFileDirectory rootDir = fileShare.GetRootDirectoryReference();
				CloudFile currentFile = rootDir.GetFileReference(fullPath);

				// The name is taken from fullPath itself, so "a/b/c.txt" gives fileName "c.txt".
				Match match = Regex.Match(fullPath, @"(?:.*\/)?(?<filename>.*)");
				fileName = match.Result("$1");

				currentFile.DownloadToStream(stream);
			}
			catch (Exception error)
			{
				string message = "Failed to get file from FileShare: " + fileShareName + " FullPath: " + fullPath;

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
		}

		/// <summary>
		/// Copies the body of one message, found by Id among the peeked messages, into the caller's
		/// stream without removing it from the queue.
		/// </summary>
		public void DownloadQueueMessage(Stream stream, string connectionString, string queueName, string messageId)
		{
			try
			{
				// 32 is the largest batch the Queue service returns from one peek, so only the
				// first 32 messages can be found by Id.
				int maxMessageReads = 32;

				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudQueueClient client = account.CreateCloudQueueClient();
				CloudQueue queue = client.GetQueueReference(queueName.ToLower());

				if (queue.Exists())
				{
					// Peeking leaves messages in the queue and visible to other consumers; if the
					// Id is not among the peeked messages, or the queue does not exist, nothing is
					// written to the stream.
					var message = queue.PeekMessages(maxMessageReads).Where(x => x.Id == messageId).FirstOrDefault();

					if (message != null)
					{
						// AsBytes is the raw message body, copied to the caller's stream at its
						// current position.
						MemoryStream ms = new MemoryStream(message.AsBytes);

						ms.CopyTo(stream);
					}
				}
			}
			catch (Exception error)
			{
				string message = "Failed to download message from Queue: " + queueName + " MessageId: " + messageId;

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
		}

		/// <summary>
		/// Returns null when the queue does not exist, rather than throwing.
		/// </summary>
		public CYNOVIK.Libraries.Azure.Utils.Models.Queue GetQueue(string connectionString, string queueName)
		{
			CYNOVIK.Libraries.Azure.Utils.Models.Queue queue = null;

			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudQueueClient client = account.CreateCloudQueueClient();
				CloudQueue cloudQueue = client.GetQueueReference(queueName.ToLower());

				if (cloudQueue.Exists())
				{
					// PeekMessage returns null for an empty queue, hence the null checks on the
					// times below.
					CloudQueueMessage message = cloudQueue.PeekMessage();

					// FetchAttributes must run before ApproximateMessageCount has a value; without
					// it Length would stay null.
					cloudQueue.FetchAttributes();

					queue = new CYNOVIK.Libraries.Azure.Utils.Models.Queue()
					{
						Name = queueName,
						FirstMessageInsertionTime = message != null ? message.InsertionTime : null,
						FirstMessageExpirationTime = message != null ? message.ExpirationTime : null,
						Length = cloudQueue.ApproximateMessageCount
					};
				}
			}
			catch (Exception error)
			{
				string message = "Failed to get queue: " + queueName;

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
			return queue;
		}

		/// <summary>
		/// Builds one Queue model for each queue in the account that no filter excludes, costing
		/// one attribute fetch and at most one peek per queue.
		/// </summary>
		public List<CYNOVIK.Libraries.Azure.Utils.Models.Queue> GetQueues(string connectionString, List<string> excludeFilters)
		{
			List<CYNOVIK.Libraries.Azure.Utils.Models.Queue> queues = new List<CYNOVIK.Libraries.Azure.Utils.Models.Queue>();

			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudQueueClient client = account.CreateCloudQueueClient();

				foreach (CloudQueue cloudQueue in client.ListQueues())
				{
					// Each entry of excludeFilters is a regex, and a queue whose name matches any
					// one of them is skipped; for example "^poison" hides "poison-orders". A null
					// list keeps every queue.
					if (excludeFilters == null || !excludeFilters.Any(x => Regex.IsMatch(cloudQueue.Name, x)))
					{
						cloudQueue.FetchAttributes();

						CYNOVIK.Libraries.Azure.Utils.Models.Queue queue = new CYNOVIK.Libraries.Azure.Utils.Models.Queue()
						{
							Name = cloudQueue.Name,
							Length = cloudQueue.ApproximateMessageCount
						};

						// Peeks only when the count reports messages, saving a request for each
						// empty queue; the count is approximate, so the peek can still return
						// null.
						if (cloudQueue.ApproximateMessageCount > 0)
						{
							CloudQueueMessage message = cloudQueue.PeekMessage();

							queue.FirstMessageInsertionTime = message != null ? message.InsertionTime : null;
							queue.FirstMessageExpirationTime = message != null ? message.ExpirationTime : null;
						}

						queues.Add(queue);
					}
				}
			}
			catch (Exception error)
			{
				string message = "Failed to get queues. ExcludeFilter " + string.Join("", "", excludeFilters);

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
			return queues;
		}

		/// <summary>
		/// Returns the Id, body size and times of peeked messages, paged in memory;
		/// totalNumberOfItems comes from the queue's approximate count.
		/// </summary>
		public List<Message> GetQueueMessages(string connectionString, string queueName, out int totalNumberOfItems, int numberOfItems = -1, int page = 1)
		{
			List<Message> messages = new List<Message>();
			int maxMessageReads = 32;

			try
			{
				CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
				CloudQueueClient client = account.CreateCloudQueueClient();
				CloudQueue queue = client.GetQueueReference(queueName.ToLower());

				// Set before the Exists check, so a missing queue returns an empty list with a
				// total of 0.
				totalNumberOfItems = 0;

				if (queue.Exists())
				{
					queue.FetchAttributes();

					if (queue.ApproximateMessageCount != null)
					{
						// Get the total number of items in the queue
						totalNumberOfItems = queue.ApproximateMessageCount.Value;

						IEnumerable<CloudQueueMessage> result;

						// Retrieve up to maxMessageReads messages
						if (numberOfItems > 0)
						{
							// Pages are cut from at most 32 peeked messages: with numberOfItems
							// 10, page 2 skips 10 and takes 10, and page 4 yields at most 2. A
							// numberOfItems of 0 or less returns every peeked message.
							result = queue.PeekMessages(maxMessageReads).Skip(numberOfItems * (page - 1)).Take(numberOfItems);
						}
						else
						{
							result = queue.PeekMessages(maxMessageReads);
						}

						foreach (CloudQueueMessage message in result)
						{
							// Length is the byte count of the message body.
							messages.Add(

								new Message()
							  {
								  Id = message.Id,
								  Length = message.AsBytes.Length,
								  FirstMessageExpirationTime = message.ExpirationTime,
								  FirstMessageInsertionTime = message.InsertionTime
							  });
						}
					}
				}
			}
			catch (Exception error)
			{
				string message = "Failed peeking queue messages for " + queueName;

				_log.Error(message, error);
				throw new System.Exception(message, error);
			}
			return messages;
		}

		/// <summary>
		/// Get blobs from Azure Storage Blob
		/// </summary>
		/// <param name="blobItems">a list of the blob items</param>
		/// <returns>a list of Blobs</returns>
		private List<Models.Blob> GetBlobsFromDirectoryFlat(IEnumerable<IListBlobItem> blobItems, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = -1, int page = 1,
								long minSize = 0, long maxSize = 0, bool includeChildFolders = true)
		{
			List<Models.Blob> blobs = new List<Models.Blob>();

			// Counts every listed blob before the name and size filters, so the total can be
			// larger than the number of blobs the pages yield.
			totalNumberOfItems = blobItems.Count();

			if (blobItems == null || blobItems.Count() == 0)
			{
				return blobs;
			}

			IEnumerable<IListBlobItem> items;

			// Paging comes before filtering: with numberOfItems 10 and page 3, the items at
			// positions 20 to 29 are taken and then filtered, so a page may hold fewer than 10
			// blobs. A numberOfItems of 0 gives an empty page.
			if (numberOfItems > -1)
			{
				items = blobItems.Skip((page - 1) * numberOfItems).Take(numberOfItems);
			}
			else
			{
				items = blobItems;
			}

			foreach (IListBlobItem blobItem in items)
			{
				string blobName = GetBlobName(blobItem);
				long blobSize = GetBlobSize(blobItem);
				string name = null;

				// Same file name extraction as DownloadBlob; the filter below is matched against
				// this short name, not against the full path.
				Match match = Regex.Match(blobName, @"(?:.*\/)?(?<filename>.*)");
				name = match.Result("$1");

				// continue if doesn't match the filter
				if (!string.IsNullOrEmpty(filter))
				{
					if (!Regex.Match(name, filter).Success)
					{
						continue;
					}
				}
				// Size bounds are inclusive here: a blob of exactly minSize is kept, and a maxSize
				// of 0 means no upper limit.
				if (blobSize < minSize || (maxSize > 0 && blobSize > maxSize))
				{
					continue;
				}

				// Type is the full runtime class name of the listing item, for example the block
				// blob class.
				blobs.Add(new Models.Blob()
				{
					Name = name,
					FullPath = blobName,
					LastModifiedDate = GetBlobLastModified(blobItem),
					Type = blobItem.GetType().ToString(),
					Length = GetBlobLength(blobItem)
				});
			}
			return blobs;
		}

		/// <summary>
		/// Get all files from Azure Storage File Share Directory
		/// </summary>
		/// <param name="directory">the directory reference</param>
		/// <param name="filter">regex filter</param>
		/// <param name="excludeChildFolders">optional - exclude child folder(s, without any path separators)</param>
		/// <returns>a list of Files</returns>
		private List<Models.File> GetDirectoryFiles(CloudFileDirectory directory, string filter, List<string> excludeChildFolders, long minSize = 0, long maxSize = 0, bool includeChildFolders = true, string currentDirectory = "")
		{
			List<Models.File> files = new List<Models.File>();

			// A directory that does not exist yields an empty list instead of an error.
			if (directory.Exists())
			{
				// ListFilesAndDirectories returns only direct children; subfolders are handled by
				// the recursive call below.
				foreach (IListFileItem directoryItem in directory.ListFilesAndDirectories())
				{
					// The exact type comparison means only items whose runtime type is CloudFile
					// or CloudFileDirectory are handled, and any other item is ignored.
					if (directoryItem.GetType() == typeof(CloudFile))
					{
						CloudFile currentFile = (CloudFile)directoryItem;

						// The filter is a regex tested against the file name only, and it is
						// unanchored, so "csv" also matches "csv_old.txt".
						if (string.IsNullOrEmpty(filter) || Regex.IsMatch(currentFile.Name, filter))
						{
							// FetchAttributes runs only for files that pass the name filter,
							// costing one extra request per matching file, and fills Properties
							// before Length and LastModified are read.
							currentFile.FetchAttributes();

							// The lower bound is exclusive here: with minSize 0 an empty file is
							// dropped, and a file of exactly minSize bytes never passes. A maxSize
							// of 0 means no upper limit.
							if (currentFile.Properties.Length > minSize && (maxSize == 0 || currentFile.Properties.Length <= maxSize))
							{
								Models.File file = new Models.File()
								{
									Name = currentFile.Name,
									FullPath = currentDirectory + "/" + currentFile.Name,
									LastModifiedDate = currentFile.Properties.LastModified,
									Length = currentFile.Properties.Length
								};

								files.Add(file);
							}
						}
					}
					else if (directoryItem.GetType() == typeof(CloudFileDirectory) && includeChildFolders)
					{
						// exclude child folders based on the name filter
						if (excludeChildFolders == null || excludeChildFolders.Count == 0 || !excludeChildFolders.Contains(((CloudFileDirectory)directoryItem).Name))
						{
							// Each level appends "/" and the folder name to currentDirectory, so a
							// file two levels down reads "root/a/b/file.txt". excludeChildFolders
							// is checked against the bare folder name at every depth, not against
							// a path.
							files.AddRange(GetDirectoryFiles((CloudFileDirectory)directoryItem, filter, excludeChildFolders, minSize, maxSize, includeChildFolders, currentDirectory + "/" + ((CloudFileDirectory)directoryItem).Name));
						}
					}
				}
			}
			return files;
		}

		/// <summary>
		/// Get all files from Azure Storage File Share Directory
		/// </summary>
		/// <param name="directory">the directory reference</param>
		/// <param name="filter">regex filter</param>
		/// <param name="excludeChildFolders">optional - exclude child folder(s, without any path separators)</param>
		/// <param name="numberOfItems">the total number of items to return</param>
		/// <param name="page">if there are items starting with items that were skipped</param>
		/// <returns>a list of Files</returns>
		private List<Models.File> GetDirectoryFiles(CloudFileDirectory directory, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = -1, int page = 1,
													long minSize = 0, long maxSize = 0, bool includeChildFolders = true, string currentDirectory = "")
		{
			List<Models.File> files = new List<Models.File>();

			// Only the totals reported back by subfolders are added to this value below.
			totalNumberOfItems = 0;

			if (directory.Exists())
			{
				foreach (IListFileItem directoryItem in directory.ListFilesAndDirectories())
				{
					if (directoryItem.GetType() == typeof(CloudFile))
					{
						CloudFile currentFile = (CloudFile)directoryItem;

						if (string.IsNullOrEmpty(filter) || Regex.IsMatch(currentFile.Name, filter))
						{
							currentFile.FetchAttributes();

							if (currentFile.Properties.Length > minSize && (maxSize == 0 || currentFile.Properties.Length <= maxSize))
							{
								Models.File file = new Models.File()
								{
									Name = currentFile.Name,
									FullPath = currentDirectory + "/" + currentFile.Name,
									LastModifiedDate = currentFile.Properties.LastModified,
									Length = currentFile.Properties.Length
								};

								files.Add(file);
							}
						}
					}
					else if (directoryItem.GetType() == typeof(CloudFileDirectory) && includeChildFolders)
					{
						if (excludeChildFolders == null || excludeChildFolders.Count == 0 || !excludeChildFolders.Contains(((CloudFileDirectory)directoryItem).Name))
						{
							int total = 0;

							// The subtree's files are returned in full, and the paging values are
							// only passed down.
							files.AddRange(GetDirectoryFiles((CloudFileDirectory)directoryItem, filter, excludeChildFolders,
							out total, numberOfItems, page, minSize, maxSize, includeChildFolders, currentDirectory + "/" + ((CloudFileDirectory)directoryItem).Name));

							totalNumberOfItems += total;
						}
					}
				}
			}

			return files;
		}

		/// <summary>
		/// Get all files from Azure Storage File Share Directory
		/// </summary>
		/// <param name="directory">the directory reference</param>
		/// <param name="filter">regex filter</param>
		/// <param name="excludeChildFolders">optional - exclude child folder(s, without any path separators)</param>
		/// <returns>a list of Files</returns>
		private List<Models.File> GetDirectoryFilesPagination(CloudFileDirectory directory, string filter, List<string> excludeChildFolders, out int totalNumberOfItems, int numberOfItems = -1, int
		page = 1,
										long minSize = 0, long maxSize = 0, bool includeChildFolders = true, string currentDirectory = "")
		{
			List<Models.File> files = new List<Models.File>();
			totalNumberOfItems = 0;

			if (directory.Exists())
			{
				foreach (IListFileItem directoryItem in directory.ListFilesAndDirectories())
				{
					if (directoryItem.GetType() == typeof(CloudFile))
					{
						CloudFile currentFile = (CloudFile)directoryItem;

						if (string.IsNullOrEmpty(filter) || Regex.IsMatch(currentFile.Name, filter))
						{
							currentFile.FetchAttributes();

							if (currentFile.Properties.Length > minSize && (maxSize == 0 || currentFile.Properties.Length <= maxSize))
							{
								Models.File file = new Models.File()
								{
									Name = currentFile.Name,
									FullPath = currentDirectory + "/" + currentFile.Name,
									LastModifiedDate = currentFile.Properties.LastModified,
									Length = currentFile.Properties.Length
								};

								files.Add(file);
							}
						}
					}
					else if (includeChildFolders && directoryItem.GetType() == typeof(CloudFileDirectory))
					{
						if (excludeChildFolders == null || excludeChildFolders.Count == 0 || !excludeChildFolders.Contains(((CloudFileDirectory)directoryItem).Name))
						{
							// Subfolders go through the overload that takes totalNumberOfItems,
							// with numberOfItems set to -1, so the whole subtree is gathered
							// before any slicing.
							files.AddRange(
									GetDirectoryFiles((CloudFileDirectory)directoryItem, filter, excludeChildFolders, out totalNumberOfItems, -1, 1, minSize, maxSize, includeChildFolders
									, currentDirectory + "/" + ((CloudFileDirectory)directoryItem).Name));
						}
					}
				}
			}

			// Replaces whatever the recursive calls wrote, so the total is the number of files
			// that passed the filters across the whole tree.
			totalNumberOfItems = files.Count();

			if (numberOfItems > -1)
			{
				// For example, numberOfItems 5 and page 3 skip 10 and take 5. A page past the end
				// gives an empty list, and a numberOfItems of -1 returns every file.
				files = files.Skip(numberOfItems * (page - 1)).Take(numberOfItems).ToList();
			}

			return files;
		}
	}
}
