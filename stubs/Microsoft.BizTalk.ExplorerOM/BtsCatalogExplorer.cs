// Stand-in for Microsoft.BizTalk.ExplorerOM.BtsCatalogExplorer (BizTalk Server's catalog object model, not served by any registry).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// The catalog of one BizTalk group. It reads catalog.json from the group folder; SaveChanges
    /// writes it back and, as the real explorer keeps its catalog in the management database, also
    /// writes the state it changed (port and orchestration status, receive location enabling,
    /// tracking) to the management database the ConnectionString names, where the agent's SQL reads
    /// it. Refresh reads the folder again.
    /// </summary>
    public class BtsCatalogExplorer : IDisposable
    {
        private const string CatalogFile = "catalog.json";

        private GroupCatalog _data;
        private string _saved;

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
            _data = GroupFolder.Read<GroupCatalog>(CatalogFile);
            _saved = JsonConvert.SerializeObject(_data);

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
            var before = JsonConvert.DeserializeObject<GroupCatalog>(_saved);
            WriteStateToManagementDatabase(before, Data);
            GroupFolder.Write(CatalogFile, Data);
            _saved = JsonConvert.SerializeObject(Data);
        }

        public void Refresh()
        {
            _data = null;
        }

        public void Dispose()
        {
            _data = null;
        }

        /// <summary>
        /// The state columns of bts_sendport, bts_sendportgroup, bts_receiveport, adm_ReceiveLocation,
        /// bts_orchestration and StaticTrackingInfo (first byte of imgData) for what changed since the
        /// catalog was read.
        /// </summary>
        private void WriteStateToManagementDatabase(GroupCatalog before, GroupCatalog after)
        {
            var commands = new List<SqlCommand>();

            foreach (var port in after.SendPorts)
            {
                var old = before.SendPorts.FirstOrDefault(p => p.Name == port.Name);
                if (old == null || old.Status != port.Status || old.Tracking != port.Tracking)
                {
                    commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[bts_sendport] SET [nPortStatus] = @status, [nTracking] = @tracking WHERE [nvcName] = @name",
                        ("@status", (int)port.Status), ("@tracking", (int)port.Tracking), ("@name", port.Name)));
                }
            }

            foreach (var group in after.SendPortGroups)
            {
                var old = before.SendPortGroups.FirstOrDefault(p => p.Name == group.Name);
                if (old == null || old.Status != group.Status)
                {
                    commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[bts_sendportgroup] SET [nPortStatus] = @status WHERE [nvcName] = @name",
                        ("@status", (int)group.Status), ("@name", group.Name)));
                }
            }

            foreach (var port in after.ReceivePorts)
            {
                var old = before.ReceivePorts.FirstOrDefault(p => p.Name == port.Name);
                if (old == null || old.Tracking != port.Tracking)
                {
                    commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[bts_receiveport] SET [nTracking] = @tracking WHERE [nvcName] = @name",
                        ("@tracking", (int)port.Tracking), ("@name", port.Name)));
                }
                foreach (var location in port.Locations)
                {
                    var oldLocation = old?.Locations.FirstOrDefault(l => l.Name == location.Name);
                    if (oldLocation == null || oldLocation.Enable != location.Enable)
                    {
                        commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[adm_ReceiveLocation] SET [Disabled] = @disabled WHERE [Name] = @name",
                            ("@disabled", location.Enable ? 0 : -1), ("@name", location.Name)));
                    }
                }
            }

            foreach (var orchestration in after.Orchestrations)
            {
                var old = before.Orchestrations.FirstOrDefault(o => o.FullName == orchestration.FullName);
                if (old == null || old.Status != orchestration.Status)
                {
                    commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[bts_orchestration] SET [nOrchestrationStatus] = @status WHERE [nvcFullName] = @name",
                        ("@status", (int)orchestration.Status), ("@name", orchestration.FullName)));
                }
                if (old == null || old.Tracking != orchestration.Tracking)
                {
                    commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[StaticTrackingInfo] SET [imgData] = @tracking WHERE [uidServiceId] = @id",
                        ("@tracking", new[] { (byte)orchestration.Tracking }), ("@id", orchestration.Id)));
                }
            }

            foreach (var pipeline in after.Pipelines)
            {
                var old = before.Pipelines.FirstOrDefault(p => p.FullName == pipeline.FullName);
                if (old == null || old.Tracking != pipeline.Tracking)
                {
                    commands.Add(Command("UPDATE [BizTalkMgmtDb].[dbo].[StaticTrackingInfo] SET [imgData] = @tracking WHERE [uidServiceId] = @id",
                        ("@tracking", new[] { (byte)pipeline.Tracking }), ("@id", pipeline.Id)));
                }
            }

            if (commands.Count == 0)
            {
                return;
            }

            var database = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                foreach (var command in commands)
                {
                    command.CommandText = command.CommandText.Replace("BizTalkMgmtDb", database);
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                }
            }
        }

        private static SqlCommand Command(string sql, params (string Name, object Value)[] parameters)
        {
            var command = new SqlCommand(sql);
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Name, parameter.Value);
            }
            return command;
        }
    }
}
