/*
 * Reads the Application event log on the server that runs a receive location's receive handler
 * host. It collects the messages of entries whose source matches "BizTalk Server", in reverse log
 * order.
 */
using ICSharpCode.SharpZipLib.Zip;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.MonitorAgents.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using Microsoft.BizTalk.ExplorerOM;
using Microsoft.BizTalk.Operations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.BizTalk.ExplorerOM.Filters;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    public class EventLogHelper
    {
        internal static void GetLogs(ReceiveLocation rl, List<BizTalkServiceHost> hosts)
        {
            // Single throws unless exactly one host in the list matches the handler's host name.
            var host = hosts.Single(h => Strings.Compare(h.Host, rl.ReceiveHandler.Host.Name));

            var eventLog = new EventLog("Application", host.Server);

            // The Where query is deferred, so the log entries are read only when it is enumerated.
            var entries = eventLog.Entries.Cast<EventLogEntry>().Where(e => Strings.Compare(e.Source, "BizTalk Server"));

            entries = entries.Reverse();
            List<string> entryCollection = new List<string>();
            foreach (var entry in entries)
            {
                var alertName = entry.Message;
                entryCollection.Add(alertName);
            }
            // Count enumerates the reversed, filtered query again.
            int count = entries.Count();
            string RlName = rl.ReceiveHandler.Host.Name;
        }
    }
}
