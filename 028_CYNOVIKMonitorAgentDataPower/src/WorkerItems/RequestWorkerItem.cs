/*
 * Polls one SNMP agent on each Run and stores what it reads through data-access classes built from
 * the settings' connection string. The agent walks fixed OID subtrees for firmware details, system
 * usage, filesystem, memory and object status, and maps the returned columns onto model objects.
 * The firmware step runs first because it inserts or updates the device row and fills
 * _self.DataPowerId, which every later step uses as its key. SNMP v3 targets go through discovery
 * and a GETNEXT loop (GetObjectStatusV3 and GetTableAsync); other versions use the library's
 * subtree walk (GetObjectStatus). Both paths are bounded by TimeoutAfter, and each metric step
 * keeps a failure counter across runs that purges its stored rows after repeated failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.DataPower.Connectors;
using CYNOVIK.MonitorAgent.DataPower.DAL.Data;
using CYNOVIK.MonitorAgent.DataPower.Models;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using CYNOVIK.MonitorAgent.DataPower.Models.Settings;
using log4net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace CYNOVIK.MonitorAgent.DataPower.WorkerItems
{
    public class RequestWorkerItem : WorkItem
    {
        private static ILog _log;

        /// <summary>
        /// Cast from the IServiceSettings passed to the constructor; supplies the connection string
        /// and the debug and skip flags read on every run.
        /// </summary>
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// Target agent: address, port, SNMP version, credentials and the database id, which is
        /// filled here or in ConnectionTestAndDataPowerInformation.
        /// </summary>
        private DataPowerSnmp _self;

        private DateTimeOffset lastUpdatedWorkflows;

        /// <summary>
        /// Consecutive-failure counters, one per metric step; they persist between Run calls, reset
        /// to 0 after a successful insert and trigger a delete of stored rows once they pass 5.
        /// </summary>
        private int cpuFailCount = 0;
        private int memoryFailCount = 0;
        private int diskFailCount = 0;

        internal RequestWorkerItem(DataPowerSnmp dataPowerSnmp, double interval, string currentUser, ref IServiceSettings settings, int requesterId) : base(interval, currentUser, ref settings, null)
        {
            _log = LogManager.GetLogger(string.Format("CYNOVIK Monitor Agent - DataPower (RequestWorkerItem {0})", requesterId));
            WorkItemName = string.Format("RequestWorkerItem({0})", requesterId);

            lastUpdatedWorkflows = DateTimeOffset.MinValue;
            _settings = (ExtendedServiceSettings)settings;
            _self = dataPowerSnmp;

            // Looks up an existing row by the agent's name so a known device keeps its id; if none
            // is found, DataPowerId stays as passed in and the first run can insert it.
            DataPowerDataAccess dataPowerDataAccess = new DataPowerDataAccess(_settings.MonitorAgentConnectionString);

            DbDataPower dataPower = dataPowerDataAccess.SelectByName(_self.Name);
            if (dataPower != null)
            {
                _self.DataPowerId = dataPower.DataPowerId;
            }
        }
                       
        protected override void Run()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            if(_settings.EnableDebugOutput) _log.DebugFormat("Start ConnectionTestAndDataPowerInformation {0} ms", sw.ElapsedMilliseconds);
            // Must run first: when no id is known yet it inserts the device row and sets
            // _self.DataPowerId, which the steps below use in .Value calls.
            ConnectionTestAndDataPowerInformation();

            // If the firmware walk failed or returned nothing for a new device, no id exists and
            // the run ends here with nothing stored.
            if (_self.DataPowerId.HasValue)
            {
                if(_settings.EnableDebugOutput) _log.DebugFormat("End ConnectionTestAndDataPowerInformation / Start DoSystemUsage {0} ms", sw.ElapsedMilliseconds);
                DoSystemUsage();

                if (_settings.EnableDebugOutput) _log.DebugFormat("End DoSystemUsage / Start DoFilesystemStatus {0} ms", sw.ElapsedMilliseconds);
                DoFilesystemStatus();

                if (_settings.EnableDebugOutput) _log.DebugFormat("End DoFilesystemStatus / Start DoMemoryStatus {0} ms", sw.ElapsedMilliseconds);
                DoMemoryStatus();

                if (_settings.EnableDebugOutput) _log.DebugFormat("End DoMemoryStatus {0} ms", sw.ElapsedMilliseconds);
                // The object-status step is optional; unlike the other steps it catches no
                // exceptions, so a failure there leaves Run.
                if (!_settings.SkipObjectStatus)
                {
                    if (_settings.EnableDebugOutput) _log.DebugFormat("Start DoObjectStatus {0} ms", sw.ElapsedMilliseconds);
                    DoObjectStatus();
                    if (_settings.EnableDebugOutput) _log.DebugFormat("End DoObjectStatus {0} ms", sw.ElapsedMilliseconds);
                }
            }
        }

        private void ConnectionTestAndDataPowerInformation()
        {
            try
            {

                List<Variable> result;

                if (_self.SnmpVersion == VersionCode.V3)
                {
                    // .Result blocks until the v3 walk completes; an exception inside surfaces
                    // here wrapped in an AggregateException and is logged by the catch below.
                    result = GetObjectStatusV3(DpStatusFirmwareVersion2.OID).Result;
                }
                else
                {
                    result = GetObjectStatus(DpStatusFirmwareVersion2.OID);
                }

                // An empty walk writes nothing, so an existing row keeps its old firmware values.
                if (result.Count > 0)
                {
                    DpStatusFirmwareVersion2 firmwareVersion = new DpStatusFirmwareVersion2();

                    int OID_Length = DpStatusFirmwareVersion2.OID_Serial.ToString().Length;
                    foreach (Variable item in result)
                    {
                        ObjectIdentifier oid = new ObjectIdentifier(item.Id.ToString().Substring(0, OID_Length));

                        if (DpStatusFirmwareVersion2.OID_Serial == oid)
                        {
                            // Only the first serial value in walk order is kept; later rows of the
                            // same column are ignored.
                            if (firmwareVersion.Serial == null)
                            {
                                firmwareVersion.Serial = ((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding);
                            }
                        }
                        else if (DpStatusFirmwareVersion2.OID_Version == oid)
                        {
                            firmwareVersion.Version = ((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding);
                        }
                        else if (DpStatusFirmwareVersion2.OID_Build == oid)
                        {
                            firmwareVersion.Build = ((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding);
                        }
                        else if (DpStatusFirmwareVersion2.OID_BuildDate == oid)
                        {
                            DateTime d;
                            // A build date that does not parse leaves BuildDate unset rather than
                            // failing the whole step.
                            if (DateTime.TryParse(((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding), out d))
                            {
                                firmwareVersion.BuildDate = d;
                            }
                        }
                    }

                    DataPowerDataAccess dataPowerDataAccess = new DataPowerDataAccess(_settings.MonitorAgentConnectionString);

                    // Updates the row found by name at construction, otherwise inserts one stamped
                    // with the current UTC time and remembers its new id for the later steps.
                    if (_self.DataPowerId.HasValue)
                    {
                        dataPowerDataAccess.Update(_self.DataPowerId.Value, firmwareVersion, _self.Name);
                    }
                    else
                    {
                        DbDataPower dataPower = dataPowerDataAccess.Insert(firmwareVersion, _self.Name, DateTimeOffset.UtcNow);

                        _self.DataPowerId = dataPower.DataPowerId;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so Run goes on to check DataPowerId and may
                // skip the remaining steps.
                _log.Error("Could not get DataPower information", ex);
            }
        }

        private void DoSystemUsage()
        {
            try
            {
                try
                {

                    List<Variable> result;

                    if (_self.SnmpVersion == VersionCode.V3)
                    {
                        result = GetObjectStatusV3(DpStatusSystemUsage.OID).Result;
                    }
                    else
                    {
                        result = GetObjectStatus(DpStatusSystemUsage.OID);
                    }

                    if (result.Count > 0)
                    {
                        DpStatusSystemUsage systemUsage = new DpStatusSystemUsage { DataPowerId = _self.DataPowerId.Value };

                        int OID_Length = DpStatusSystemUsage.OID_Load.ToString().Length;
                        foreach (Variable item in result)
                        {
                            ObjectIdentifier oid = new ObjectIdentifier(item.Id.ToString().Substring(0, OID_Length));
                           
                            if (DpStatusSystemUsage.OID_Interval == oid)
                            {
                                // Interval is read as Integer32 while Load and WorkList are
                                // Gauge32; a value of another SNMP type makes the cast throw and
                                // is counted as a failure by the catch.
                                systemUsage.Interval = ((Integer32)item.Data).ToInt32();
                            }
                            else if (DpStatusSystemUsage.OID_Load == oid)
                            {
                                // The unsigned gauge is cast to int; in an unchecked context a
                                // value above 2147483647 comes out negative.
                                systemUsage.Load = (int)((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusSystemUsage.OID_WorkList == oid)
                            {
                                systemUsage.WorkList = (int)((Gauge32)item.Data).ToUInt32();
                            }
                        }

                        SystemUsageDataAccess systemUsageDataAccess = new SystemUsageDataAccess(_settings.MonitorAgentConnectionString);
                        systemUsageDataAccess.Insert(systemUsage);
                        // A stored sample clears the failure streak.
                        cpuFailCount = 0;

                    }
                    else
                    {
                        // An empty walk counts as a failure just like an exception.
                        cpuFailCount++;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Could not get CPU information", ex);
                    cpuFailCount++;
                }
            }
            finally
            {
                // Runs after success or failure; once the count exceeds 5, which happens on the
                // sixth consecutive failure, stored system-usage rows for this device are deleted.
                // Each further failing run deletes again until a sample succeeds.
                if (cpuFailCount > 5)
                {
                    SystemUsageDataAccess systemUsageDataAccess = new SystemUsageDataAccess(_settings.MonitorAgentConnectionString);
                    systemUsageDataAccess.Delete(_self.DataPowerId.Value);
                }
            }
        }

        private void DoMemoryStatus()
        {
            try
            {
                try
                {

                    List<Variable> result;

                    if (_self.SnmpVersion == VersionCode.V3)
                    {
                        result = GetObjectStatusV3(DpStatusMemoryStatus.OID).Result;
                    }
                    else
                    {
                        result = GetObjectStatus(DpStatusMemoryStatus.OID);
                    }

                    if (result.Count > 0)
                    {
                        DpStatusMemoryStatus memoryStatus = new DpStatusMemoryStatus { DataPowerId = _self.DataPowerId.Value };

                        // Same column-prefix matching as the firmware step, using OID_Usage's
                        // string length as the cut point.
                        int OID_Length = DpStatusMemoryStatus.OID_Usage.ToString().Length;
                        foreach (Variable item in result)
                        {
                            ObjectIdentifier oid = new ObjectIdentifier(item.Id.ToString().Substring(0, OID_Length));

                            if (DpStatusMemoryStatus.OID_Usage == oid)
                            {
                                // All memory fields are copied as unsigned gauges, so a
                                // non-Gauge32 value throws and is counted as a memory failure.
                                memoryStatus.Usage = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_TotalMemory == oid)
                            {
                                memoryStatus.TotalMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_UsedMemory == oid)
                            {
                                memoryStatus.UsedMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_FreeMemory == oid)
                            {
                                memoryStatus.FreeMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_ReqMemory == oid)
                            {
                                memoryStatus.ReqMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_StatusHoldMemory == oid)
                            {
                                memoryStatus.StatusHoldMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_ReservedMemory == oid)
                            {
                                memoryStatus.ReservedMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusMemoryStatus.OID_InstalledMemory == oid)
                            {
                                memoryStatus.InstalledMemory = ((Gauge32)item.Data).ToUInt32();
                            }
                        }

                        MemoryStatusDataAccess memoryStatusDataAccess = new MemoryStatusDataAccess(_settings.MonitorAgentConnectionString);
                        memoryStatusDataAccess.Insert(memoryStatus);
                        memoryFailCount = 0;
                    }
                    else
                    {
                        memoryFailCount++;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Could not get Memory information", ex);
                    memoryFailCount++;
                }
            }
            finally
            {
                // Same purge rule as DoSystemUsage: the sixth consecutive failure and each one
                // after it deletes stored memory rows for this device.
                if (memoryFailCount > 5)
                {
                    MemoryStatusDataAccess memoryStatusDataAccess = new MemoryStatusDataAccess(_settings.MonitorAgentConnectionString);
                    memoryStatusDataAccess.Delete(_self.DataPowerId.Value);
                }
            }
        }

        private void DoFilesystemStatus()
        {
            try
            {
                try
                {
                    List<Variable> result;

                    if (_self.SnmpVersion == VersionCode.V3)
                    {
                        result = GetObjectStatusV3(DpStatusFilesystemStatus.OID).Result;
                    }
                    else
                    {
                        result = GetObjectStatus(DpStatusFilesystemStatus.OID);
                    }

                    if (result.Count > 0)
                    {
                        DpStatusFilesystemStatus filesystemStatus = new DpStatusFilesystemStatus { DataPowerId = _self.DataPowerId.Value };

                        // Columns are matched on a prefix as long as OID_FreeEncrypted's string
                        // form, so every filesystem column id compared must have that length.
                        int OID_Length = DpStatusFilesystemStatus.OID_FreeEncrypted.ToString().Length;
                        foreach (Variable item in result)
                        {
                            ObjectIdentifier oid = new ObjectIdentifier(item.Id.ToString().Substring(0, OID_Length));

                            if (DpStatusFilesystemStatus.OID_FreeEncrypted == oid)
                            {
                                filesystemStatus.FreeEncrypted = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusFilesystemStatus.OID_FreeInternal == oid)
                            {
                                filesystemStatus.FreeInternal = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusFilesystemStatus.OID_FreeTemporary == oid)
                            {
                                filesystemStatus.FreeTemporary = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusFilesystemStatus.OID_TotalEncrypted == oid)
                            {
                                filesystemStatus.TotalEncrypted = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusFilesystemStatus.OID_TotalInternal == oid)
                            {
                                filesystemStatus.TotalInternal = ((Gauge32)item.Data).ToUInt32();
                            }
                            else if (DpStatusFilesystemStatus.OID_TotalTemporary == oid)
                            {
                                filesystemStatus.TotalTemporary = ((Gauge32)item.Data).ToUInt32();
                            }
                        }

                        FilesystemStatusDataAccess filesystemStatusDataAccess = new FilesystemStatusDataAccess(_settings.MonitorAgentConnectionString);
                        filesystemStatusDataAccess.Insert(filesystemStatus);
                        diskFailCount = 0;
                    }
                    else
                    {
                        diskFailCount++;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Could not get Disk information", ex);
                    diskFailCount++;
                }
            }
            finally
            {
                // Same purge rule as the other metric steps, applied to filesystem rows through
                // diskFailCount.
                if (diskFailCount > 5)
                {
                    FilesystemStatusDataAccess filesystemStatusDataAccess = new FilesystemStatusDataAccess(_settings.MonitorAgentConnectionString);
                    filesystemStatusDataAccess.Delete(_self.DataPowerId.Value);
                }
            }
        }

        private void DoObjectStatus()
        {
            List<Variable> result;

            if (_self.SnmpVersion == VersionCode.V3)
            {
                result = GetObjectStatusV3(DpObjectStatus.OID).Result;
            }
            else
            {
                result = GetObjectStatus(DpObjectStatus.OID);
            }

            // Groups the flat walk into one DpObjectStatus per table row, keyed by the instance
            // suffix of the OID.
            Dictionary<string, DpObjectStatus> objectStatusColection = new Dictionary<string, DpObjectStatus>();
            int OID_Length = dpStatusObjectStatusEntries.OID_dpStatusObjectStatusClass.ToString().Length;
            foreach (Variable item in result)
            {
                ObjectIdentifier oid = new ObjectIdentifier(item.Id.ToString().Substring(0, OID_Length));
                string instance = item.Id.ToString().Substring(OID_Length + 1);

                // The first column seen for an instance creates its entry with fixed Domain
                // "default" and Node null; later columns fill fields on that same entry.
                if (!objectStatusColection.ContainsKey(instance))
                {
                    objectStatusColection.Add(instance, new DpObjectStatus
                    {
                        DataPowerId = _self.DataPowerId.Value,
                        Instance = instance,
                        Domain = "default",
                        Node = null
                    });
                }
                
                if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusClass == oid)
                {
                    objectStatusColection[instance].Class = (DpStatusObjectStatusClass)((Integer32)item.Data).ToInt32();
                }
                else if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusOpState == oid)
                {
                    objectStatusColection[instance].OpState = (DpStatusObjectStatusOpState)((Integer32)item.Data).ToInt32();
                }
                else if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusAdminState == oid)
                {
                    objectStatusColection[instance].AdminState = (DpStatusObjectStatusAdminState)((Integer32)item.Data).ToInt32();
                }
                else if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusName == oid)
                {
                    objectStatusColection[instance].Name = ((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding);
                    // When the name decodes to null, the whole walk is dumped to the warning log
                    // to show which row lacked it.
                    if (objectStatusColection[instance].Name == null)
                    {
                        string debug = @"Could not find any name/name is null for: ";
                        foreach (Variable v in result)
                        {
                            debug = string.Format("{0}{1}\r\n", debug, v);
                        }

                        _log.Warn(debug);
                    }
                }
                else if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusEventCode == oid)
                {
                    objectStatusColection[instance].EventCode = ((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding);
                }
                else if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusErrorCode == oid)
                {
                    objectStatusColection[instance].ErrorCode = ((OctetString)item.Data).ToString(((OctetString)item.Data).Encoding);
                }
                else if (dpStatusObjectStatusEntries.OID_dpStatusObjectStatusConfigState == oid)
                {
                    objectStatusColection[instance].ConfigState = (DpObjectStatusConfigState)((Integer32)item.Data).ToInt32();
                }
            }

            ObjectStatusDataAccess objectStatusDataAccess = new ObjectStatusDataAccess(_settings.MonitorAgentConnectionString);

            DataTable dataTable = ObjectStatusDataAccess.CreateObjectStatusTableType();

            // Loads the stored rows so that only new or changed rows are written, and stored rows
            // missing from this walk can be removed.
            List<DpObjectStatus> existingObjectStatus = objectStatusDataAccess.SelectAll(_self.DataPowerId.Value);

            foreach (KeyValuePair<string, DpObjectStatus> item in objectStatusColection)
            {
                // A linear search per walked row, so the cost grows with walked rows times stored
                // rows.
                DpObjectStatus existingEntry = existingObjectStatus.FirstOrDefault(w => w.Instance == item.Value.Instance);

                // A row absent from the database is queued for the bulk insert.
                if (existingEntry == null)
                {
                    dataTable.Rows.Add(ObjectStatusDataAccess.CreateDataRowFromObjectStatus(dataTable, item.Value));
                }
                else if (!(existingEntry.Class == item.Value.Class &&
                    existingEntry.OpState == item.Value.OpState &&
                    existingEntry.AdminState == item.Value.AdminState &&
                    existingEntry.Name == item.Value.Name &&
                    existingEntry.EventCode == item.Value.EventCode &&
                    existingEntry.ErrorCode == item.Value.ErrorCode &&
                    existingEntry.ConfigState == item.Value.ConfigState &&
                    existingEntry.Domain == item.Value.Domain &&
                    existingEntry.Node == item.Value.Node)
                    )
                {
                    // A row differing in any compared field is queued as well; identical rows are
                    // skipped and cause no write.
                    dataTable.Rows.Add(ObjectStatusDataAccess.CreateDataRowFromObjectStatus(dataTable, item.Value));
                }
            }

            //cleanup database
            foreach (DpObjectStatus item in existingObjectStatus)
            {
                // Any stored instance not seen in this walk is deleted, so an empty walk deletes
                // every stored object-status row for this device.
                if (!objectStatusColection.ContainsKey(item.Instance))
                {
                    objectStatusDataAccess.Delete(_self.DataPowerId.Value, item.ObjectStatusId.Value);
                }
            }
            

            // Writes all queued new and changed rows in one call after the deletes; an empty table
            // is still passed.
            objectStatusDataAccess.BulkInsert(dataTable);
        }

        private List<Variable> GetObjectStatus(ObjectIdentifier oid)
        {
            List<Variable> result = new List<Variable>();

            // Walks every variable under oid with the configured community string and appends them
            // to result as they arrive; Server must be a literal IP address for IPAddress.Parse.
            Task<int> timeout =Messenger.WalkAsync(_self.SnmpVersion, new IPEndPoint(IPAddress.Parse(_self.Server), _self.Port), new OctetString(_self.ReadCommunity), oid, result, WalkMode.WithinSubtree);

            // Blocks for at most 3 minutes; a timeout or walk error is rethrown from .Result
            // wrapped in an AggregateException and handled by the calling step.
            int x = TimeoutAfter(timeout, TimeSpan.FromMinutes(3)).Result;

            return result;
        }


        /// <summary>
        /// Races task against a delay; when task wins, the delay is cancelled and awaiting task
        /// returns its value or rethrows its exception. When the delay wins, a TimeoutException is
        /// thrown, but task itself is not cancelled and only stops being waited on.
        /// </summary>
        public async Task<TResult> TimeoutAfter<TResult>(Task<TResult> task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    return await task;
                }

                throw new TimeoutException("The operation has timed out after " + TimeSpans.ToReadableString(timeout));
            }
        }

        /// <summary>
        /// Sets up v3 security from _self, sends a discovery request, then runs the GETNEXT table
        /// walk. It contains no await, so it runs synchronously and returns an already completed
        /// task, which callers read with .Result.
        /// </summary>
        private async Task<List<Variable>> GetObjectStatusV3(ObjectIdentifier table)
        {
            int timeout = 30000;

            // We need at least user name to make things easier
            if (string.IsNullOrEmpty(_self.SecurityName))
            {
                Console.WriteLine("User name need to be specified for v3.");
                throw new InvalidOperationException("User name need to be specified for v3.");
            }

            // SecurityLevel above 0 selects an authentication provider by protocol number (1 MD5,
            // 2 SHA1, anything else throws ArgumentException); level 0 uses no authentication.
            IAuthenticationProvider auth = _self.SecurityLevel > 0 ? GetAuthenticationProviderByName(_self.AuthenticationProtocol, _self.AuthenticationPassword) : DefaultAuthenticationProvider.Instance;
            byte[] engineID = SnmpConnector.StringToByteArray(_self.ContextEngineID);

            IPrivacyProvider priv;
            // Privacy is applied only at SecurityLevel 2: protocol 1 uses DES and 4 uses AES, and
            // any other number falls back to no encryption. Each provider gets the configured
            // engine id.
            if (_self.SecurityLevel == 2)
            {
                if (_self.PrivacyProtocol == 1)
                {
                    if (DESPrivacyProvider.IsSupported)
                        priv = new DESPrivacyProvider(new OctetString(_self.PrivacyPassword), auth) { EngineId = new OctetString(engineID) };
                    else
                    {
                        Console.WriteLine("DES (ECB) is not supported by .NET Core.");
                        throw new NotSupportedException("DES (ECB) is not supported by .NET Core.");
                    }
                }
                else if (_self.PrivacyProtocol == 4)
                {
                    if (AESPrivacyProvider.IsSupported)
                        priv = new AESPrivacyProvider(new OctetString(_self.PrivacyPassword), auth) { EngineId = new OctetString(engineID) };
                    else
                    {
                        Console.WriteLine("AES128 is not supported by .NET Core.");
                        throw new NotSupportedException("AES128 is not supported by .NET Core.");
                    }
                }
                else
                    priv = new DefaultPrivacyProvider(auth) { EngineId = new OctetString(engineID) };
            }
            else
            {
                priv = new DefaultPrivacyProvider(auth) { EngineId = new OctetString(engineID) };
            }

            IPEndPoint receiver = new IPEndPoint(IPAddress.Parse(_self.Server), _self.Port);

            // discovery request
            Discovery discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
            // Discovery waits up to 30000 ms; its report supplies the engine parameters the first
            // GETNEXT request needs.
            ReportMessage report = discovery.GetResponse(timeout, receiver);
            if(_settings.EnableDebugOutput) _log.DebugFormat("Discovery - ReportMessage version: {0}", report.Version);

            Task<List<Variable>> result = GetTableAsync(table, priv, receiver, report);

            // Waits up to 3 minutes for the walk; GetTableAsync's own 90-second limit is checked
            // only between replies, so this outer wait also covers a reply that never arrives.
            List<Variable> timeoutTask = TimeoutAfter(result, TimeSpan.FromMinutes(3)).Result;

            return result.Result;
        }

        /// <summary>
        /// Performs a GETNEXT walk over one subtree: each request asks for the variable after the
        /// last id received, and the loop stops at the first id outside the subtree or at
        /// EndOfMibView. Results come back in agent order.
        /// </summary>
        private async Task<List<Variable>> GetTableAsync(ObjectIdentifier table, IPrivacyProvider priv, IPEndPoint receiver, ISnmpMessage report)
        {
            List<Variable> result = new List<Variable>();
            string rowMask = string.Format(CultureInfo.InvariantCulture, "{0}.1.", table);

            string subTreeMask = string.Format(CultureInfo.InvariantCulture, "{0}.", table);

            // The first request asks for the successor of the table id itself, which is the first
            // variable inside the subtree.
            List<Variable> vList = new List<Variable>
            {
                new Variable(table)
            };

            Stopwatch sw = new Stopwatch();
            sw.Start();

            do
            {
                GetNextRequestMessage request = new GetNextRequestMessage(
                VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                new OctetString(_self.SecurityName),
                vList,
                priv,
                Messenger.MaxMessageSize,
                report);

                ISnmpMessage reply = await request.GetResponseAsync(receiver).ConfigureAwait(false);
                // Each reply replaces report, so the next request is built with the engine
                // parameters from the latest message.
                report = reply;
                if(_settings.EnableDebugOutput) _log.DebugFormat("reply.Pdu().Variables version: {0}", report.Version);

                bool breakMode = false;
                foreach (Variable v in reply.Pdu().Variables)
                {
                    //is outside subtree, or past the agent's last variable
                    if (!v.Id.ToString().StartsWith(subTreeMask, StringComparison.Ordinal) || v.Data.TypeCode == SnmpType.EndOfMibView)
                    {
                        breakMode = true;
                        break;
                    }
                    else
                    {
                        if (_settings.EnableDebugOutput)
                        {
                            _log.DebugFormat("no break {0}", v.Id.ToString());
                        }
                        // Only the last id returned is kept as the next request's starting point,
                        // so the walk advances by one variable per round trip.
                        vList.Clear();
                        vList.Add(new Variable(v.Id));
                        result.Add(v);
                    }
                }

                // A reply with no variables leaves vList unchanged, so the same request repeats
                // until the 90-second limit throws.
                if (breakMode)
                {
                    return result;
                }
            } while (sw.Elapsed < new TimeSpan(0, 1, 30));
            throw new TimeoutException("The table walk did not complete within the allowed time.");
        }

        /// <summary>
        /// Maps a numeric protocol to a provider keyed by the passphrase: 1 is MD5, 2 is SHA1, and
        /// any other value throws ArgumentException naming the authentication parameter.
        /// </summary>
        public static IAuthenticationProvider GetAuthenticationProviderByName(int authentication, string phrase)
        {
            if (authentication == 1)
                return new MD5AuthenticationProvider(new OctetString(phrase));
            else if (authentication == 2)
                return new SHA1AuthenticationProvider(new OctetString(phrase));

            throw new ArgumentException("unknown name", "authentication");
        }
    }
}
