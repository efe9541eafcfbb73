// Stand-in for NFSLibrary's NFSClient (the library is not served). The exports of a server are
// read through the local folders they are mounted on, named by the app setting NFSMounts:
// "export=local folder" pairs separated by ';', e.g. "/srv/nfs/files=/mnt/files". Paths inside a
// mounted export use '\' or '/' as the agent sends them.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using NFSLibrary.Protocols.Commons;

namespace NFSLibrary
{
    public class NFSClient
    {
        public enum NFSVersion
        {
            NFSv2 = 2,
            NFSv3 = 3,
            NFSv4 = 4
        }

        private readonly NFSVersion _version;
        private Dictionary<string, string> _mounts;
        private string _mountedFolder;

        /// <summary>
        /// The version is stored but changes nothing in this stub, whereas the library speaks the
        /// protocol of the version it is given.
        /// </summary>
        public NFSClient(NFSVersion version)
        {
            _version = version;
        }

        public void Connect(IPAddress address)
        {
            Connect(address, 0, 0, 60000, Encoding.ASCII, true);
        }

        /// <summary>
        /// The address, user and group ids, timeout, encoding and secure-port flag are all ignored,
        /// and no server is contacted. The library's client connects to the given address, while
        /// here the exports come only from the NFSMounts setting.
        /// </summary>
        public void Connect(IPAddress address, int userId, int groupId, int commandTimeout, Encoding characterEncoding, bool useSecurePort)
        {
            var setting = ConfigurationManager.AppSettings["NFSMounts"];
            if (string.IsNullOrWhiteSpace(setting))
                throw new IOException(string.Format("No export of {0} is mounted here (app setting NFSMounts)", address));

            _mounts = setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('='))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        }

        public List<string> GetExportedDevices()
        {
            return _mounts.Keys.ToList();
        }

        public void MountDevice(string device)
        {
            _mountedFolder = _mounts[device];
        }

        public void UnMountDevice()
        {
            _mountedFolder = null;
        }

        public List<string> GetItemList(string directoryFullName, bool excludeNavigationDots)
        {
            var folder = new DirectoryInfo(LocalPath(directoryFullName));
            var items = folder.GetFileSystemInfos().Select(i => i.Name).ToList();
            if (!excludeNavigationDots)
                items.InsertRange(0, new[] { ".", ".." });
            return items;
        }

        public NFSAttributes GetItemAttributes(string itemFullName, bool throwExceptionIfNotFound)
        {
            var path = LocalPath(itemFullName);
            FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);

            if (!info.Exists)
            {
                if (throwExceptionIfNotFound)
                    throw new FileNotFoundException(string.Format("'{0}' was not found on the export", itemFullName));
                return null;
            }

            return new NFSAttributes
            {
                Size = info is FileInfo file ? file.Length : 0,
                CreateDateTime = info.CreationTimeUtc,
                ModifiedDateTime = info.LastWriteTimeUtc,
                NFSType = info is DirectoryInfo ? NFSItemTypes.Directory : (info.Attributes & FileAttributes.ReparsePoint) != 0 ? NFSItemTypes.NFLNK : NFSItemTypes.NFREG
            };
        }

        public long Read(string sourceFileFullName, long offset, long totalLength, ref byte[] buffer)
        {
            using (var stream = new FileStream(LocalPath(sourceFileFullName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = offset;
                return stream.Read(buffer, 0, (int)totalLength);
            }
        }

        public void CompleteIO()
        {
        }

        public void Disconnect()
        {
            _mountedFolder = null;
            _mounts = null;
        }

        private string LocalPath(string path)
        {
            if (_mountedFolder == null)
                throw new InvalidOperationException("No export is mounted");

            var relative = (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return Path.Combine(_mountedFolder, relative);
        }
    }
}
