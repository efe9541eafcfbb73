// Stand-in for Microsoft.BizTalk.ExplorerOM.BtsCatalogExplorer (BizTalk Server's catalog object model, not served by any registry).
using System;
using System.Linq;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// The catalog of one BizTalk group. It reads catalog.json from the group folder; SaveChanges
    /// writes it back. The folder is the group's one store: the SQL Server stand-in answers the
    /// management database's catalog tables, which the agent's SQL reads, from the same catalog.json.
    /// Refresh reads the folder again.
    /// </summary>
    public class BtsCatalogExplorer : IDisposable
    {
        private GroupCatalog _data;

        public string ConnectionString { get; set; }

        internal GroupCatalog Data
        {
            get
            {
                if (_data == null)
                {
                    Load();
                }
                return _data;
            }
        }

        public BtsCollection<Application> Applications => new BtsCollection<Application>(Data.Applications, a => a.Name);
        public BtsCollection<SendPort> SendPorts => new BtsCollection<SendPort>(Data.SendPorts, s => s.Name);
        public BtsCollection<SendPortGroup> SendPortGroups => new BtsCollection<SendPortGroup>(Data.SendPortGroups, s => s.Name);
        public BtsCollection<ReceivePort> ReceivePorts => new BtsCollection<ReceivePort>(Data.ReceivePorts, r => r.Name);
        public BtsCollection<Pipeline> Pipelines => new BtsCollection<Pipeline>(Data.Pipelines, p => p.FullName);

        private void Load()
        {
            _data = GroupFolder.Read<GroupCatalog>(GroupCatalog.File);

            foreach (var application in _data.Applications) application.Catalog = this;
            foreach (var artifact in _data.SendPorts.Cast<Artifact>().Concat(_data.SendPortGroups).Concat(_data.ReceivePorts).Concat(_data.Orchestrations))
            {
                artifact.Catalog = this;
            }
            foreach (var receivePort in _data.ReceivePorts)
            {
                foreach (var location in receivePort.Locations) location.ReceivePort = receivePort;
            }
            foreach (var port in _data.Orchestrations.Where(o => o.Ports != null).SelectMany(o => o.Ports))
            {
                port.Catalog = this;
            }
        }

        public void SaveChanges()
        {
            GroupFolder.Write(GroupCatalog.File, Data);
        }

        public void Refresh()
        {
            _data = null;
        }

        public void Dispose()
        {
            _data = null;
        }
    }
}
