using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using VALRITO.Libraries.Common.Generic;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    /// <summary>
    /// Builds the source's resources: the local folders, and the enabled SFTP, FTP and NFS
    /// locations grouped so that each server and login is connected to once. The groups are
    /// checked side by side.
    /// </summary>
    public class SourceHelper
    {
        private readonly ExtendedServiceSettings _settings;

        public SourceHelper(ExtendedServiceSettings settings)
        {
            _settings = settings;
        }

        public async Task<List<Resource>> Get(SettingsModel settingsModel)
        {
            var checks = new List<Task<List<Resource>>>();

            checks.Add(Task.Run(() => LocalLocationsHelper.Process(settingsModel)));

            foreach (var group in settingsModel.SSHLocations.Where(l => l.Enabled).GroupBy(l => new SshConnectionGroup(l), new SshConnectionGroup_Comparer()))
                checks.Add(Task.Run(() => SshLocationsHelper.Process(group)));

            foreach (var group in settingsModel.FTPLocations.Where(l => l.Enabled).GroupBy(l => new FtpConnectionGroup(l), new FtpConnectionGroup_Comparer()))
                checks.Add(Task.Run(() => FtpLocationsHelper.Process(group)));

            foreach (var group in settingsModel.NFSLocations.Where(l => l.Enabled).GroupBy(l => new NfsConnectionGroup(l), new NfsConnectionGroup_Comparer()))
                checks.Add(Task.Run(() => _settings.nfsLocationsHelper.Process(settingsModel, group)));

            var resources = await Task.WhenAll(checks);

            return resources.SelectMany(r => r).ToList();
        }

        /// <summary>
        /// 1536 gives "1.5 KB", 1048576 gives "1 MB"; under 1024 it is " bytes".
        /// </summary>
        internal static string ConvertBytesToHigher(double bytes)
        {
            return Doubles.ConvertByteSizeToString(bytes);
        }
    }
}
