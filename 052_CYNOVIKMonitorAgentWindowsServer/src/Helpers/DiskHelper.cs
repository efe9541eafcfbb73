/*
 * Turns each disk reading of a Windows server into one Resource under the Disk category. Sizes are
 * converted from bytes to megabytes before FreeLimitHelper judges them and writes the log text.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>
    /// One resource a disk, judged by the disk's entry in FreeDiskSpecifics (by name) or else by
    /// FreeDisk.
    /// </summary>
    public class DiskHelper
    {
        /// <summary>
        /// Bytes per megabyte, e.g. 536870912000 bytes / 1048576 = 512000 MB.
        /// </summary>
        private const double Megabyte = 1024 * 1024;

        internal static List<Resource> ConvertToResources(WindowsServerObject windowsServer)
        {
            var resources = new List<Resource>();
            foreach (var disk in windowsServer.DisksUsage)
            {
                // The first FreeDiskSpecifics entry whose Name matches the disk name by
                // Strings.Compare wins. Disks with no entry share the server-wide FreeDisk limit.
                var limit = (Models.Settings.FreeLimit)windowsServer.FreeDiskSpecifics.FirstOrDefault(s => Strings.Compare(s.Name, disk.Name)) ?? windowsServer.FreeDisk;
                string logText;
                var resource = new Resource
                {
                    CategoryId = WindowsServerCategories.Disk,
                    ApplicationId = windowsServer.ApplicationId,
                    Name = disk.Name,
                    Description = string.Format("Volume: {0}, File system: {1}, Size: {2:0} MB", disk.VolumeLabel, disk.DriveFormat, disk.TotalSize / Megabyte),
                    StatusCode = FreeLimitHelper.Evaluate(limit, disk.TotalFreeSpace / Megabyte, disk.TotalSize / Megabyte, "disk space", out logText)
                };
                // The text produced by Evaluate's out parameter becomes the resource's log text.
                resource.LogText = logText;
                resources.Add(resource);
            }
            return resources;
        }
    }
}
