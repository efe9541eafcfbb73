/*
 * Turns pipeline tracking records into monitoring resources and switches tracking flags on
 * pipelines in the BizTalk catalog. ConvertToResource grades each pipeline against two optional
 * settings and uses GetUniqueNameAndCount to give names that clash when case is ignored a numbered
 * suffix. EnableTracking and DisableTracking each open their own catalog from the settings'
 * connection string. They save only when a flag actually changes, and return whether it did.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using Microsoft.BizTalk.ExplorerOM;
using Microsoft.BizTalk.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System.Xml.XPath;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    class PipelineHelper
    {
        /// <summary>
        /// Names are checked only against resources already added, so the processing order decides
        /// which duplicate keeps its plain name.
        /// </summary>
        public static List<Resource> ConvertToResource(List<BizTalkPipelineTracking> pipelines, ExtendedServiceSettings _settings)
        {
            var result = new List<Resource>();

            // Sorting by name and then by descending version lets the first-sorted version of a
            // pipeline keep the plain name, while later ones get suffixes.
            foreach (var p in pipelines.OrderBy(p => p.Name).ThenByDescending(p => p.Version))
            {
                string description = string.Empty;
                // The status stays Ok with an empty log text unless a check below finds a missing
                // flag.
                var status = ResourceStatusCode.Ok;

                //Stage 1 if tracking should be enabled
                if (_settings.PipelineWarnForMissingTracking)
                {
                    // Both branches set the same text, so a pipeline that lacks either event type
                    // gets a single warning.
                    if (!p.TrackEvents_PortStartAndEndEvents)
                    {
                        description = string.Format("Tracking is not enabled");
                        status = ResourceStatusCode.Warning;
                    }
                    else if (!p.TrackEvents_MessageSendAndReceiveEvents)
                    {
                        description = string.Format("Tracking is not enabled");
                        status = ResourceStatusCode.Warning;
                    }
                }


                //Stage 2 if full tracking should be enabled
                if (_settings.PipelineWarnForFullMissingTracking)
                {
                    // Runs after stage 1 and overwrites its text, so if both checks fail, the
                    // full-tracking message is reported.
                    if (!p.TrackEvents_MessageBeforePipelineProcessing)
                    {
                        description = string.Format("Full tracking is not enabled");
                        status = ResourceStatusCode.Warning;
                    }
                    else if (!p.TrackEvents_MessageAfterPipelineProcessing)
                    {
                        description = string.Format("Full tracking is not enabled");
                        status = ResourceStatusCode.Warning;
                    }
                }


                var res = new Resource
                {
                    Name = p.Name,
                    Description = string.Format("Version: {0}", p.Version),
                    ApplicationId = p.ApplicationId,
                    CategoryId = BizTalkCategories.Pipeline,
                    LogText = description,
                    StatusCode = status,
                };

                int nameCount = 0;
                // Example: "Orders" and "orders [1]" already exist, and a new "ORDERS" matches
                // "Orders" and then "orders [1]", so it becomes "ORDERS [2]" with nameCount 2.
                string uiniqueName = GetUniqueNameAndCount(result.Select(r => r.Name), res.Name, out nameCount);
                // Null means the name was already free, so the resource keeps its name and its
                // version description.
                if (uiniqueName != null)
                {
                    res.Description = string.Format("Original name is: {0}. The [{1}] at the end is to handle the fact that Resources in Integration Manager are unique by case ignored names\r\n{2}", res.Name, nameCount, res.Description);
                    res.Name = uiniqueName;
                }

                result.Add(res);
            }

            return result;
        }

        /// <summary>
        /// Counts up from 0 until the name plus AppendCount(cnt) matches no existing name when case
        /// is ignored. It returns "name [cnt]" with that count, or null and a count of 0.
        /// </summary>
        private static string GetUniqueNameAndCount(IEnumerable<string> result, string resourceName, out int nameCount)
        {
            int cnt = 0;

            // Passing true makes string.Compare ignore case, and the name sequence is enumerated
            // afresh on each pass.
            while (result.Any(r => string.Compare(r, string.Format("{0}{1}", resourceName, AppendCount(cnt)), true) == 0))
            {
                cnt++;
            }

            nameCount = cnt;
            if (cnt > 0)
            {
                return string.Format("{0} [{1}]", resourceName, cnt);
            }

            return null;
        }

        /// <summary>
        /// Gives " [n]" for n above 0 and nothing for 0, so the first probe tests the bare name.
        /// </summary>
        private static string AppendCount(int cnt)
        {
            if (cnt > 0)
            {
                return string.Format(" [{0}]", cnt);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns false when no pipeline has this name or all required flags are already set;
        /// otherwise it adds them, saves and returns true.
        /// </summary>
        internal static bool EnableTracking(string resourceName, Guid correlationId, ExtendedServiceSettings _settings, bool fullTracking)
        {
            using (var catalog = new BtsCatalogExplorer
            {
                ConnectionString = _settings.ConnectionString
            })
            {
                var pipeline = catalog.Pipelines[resourceName];

                if (pipeline != null)
                {
                    if (fullTracking)
                    {
                        // Full tracking needs all four flags, and any single missing flag triggers
                        // the update.
                        if (pipeline.Tracking.HasFlag(PipelineTrackingTypes.ServiceStartEnd) == false
                            || pipeline.Tracking.HasFlag(PipelineTrackingTypes.MessageSendReceive) == false
                            || pipeline.Tracking.HasFlag(PipelineTrackingTypes.InboundMessageBody) == false
                            || pipeline.Tracking.HasFlag(PipelineTrackingTypes.OutboundMessageBody) == false)
                        {
                            // OR-ing adds the four flags and keeps any other tracking flags the
                            // pipeline already has.
                            pipeline.Tracking |= PipelineTrackingTypes.ServiceStartEnd | PipelineTrackingTypes.MessageSendReceive | PipelineTrackingTypes.InboundMessageBody | PipelineTrackingTypes.OutboundMessageBody;
                            catalog.SaveChanges();

                            return true;
                        }

                    }
                    else
                    {
                        // Basic tracking requires only the service start/end and message
                        // send/receive flags.
                        if (pipeline.Tracking.HasFlag(PipelineTrackingTypes.ServiceStartEnd) == false || pipeline.Tracking.HasFlag(PipelineTrackingTypes.MessageSendReceive) == false)
                        {
                            pipeline.Tracking |= PipelineTrackingTypes.ServiceStartEnd | PipelineTrackingTypes.MessageSendReceive;
                            catalog.SaveChanges();

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors EnableTracking: it saves and returns true only if at least one targeted flag was
        /// set, and otherwise returns false.
        /// </summary>
        internal static bool DisableTracking(string resourceName, Guid correlationId, ExtendedServiceSettings _settings, bool fullTracking)
        {
            using (var catalog = new BtsCatalogExplorer
            {
                ConnectionString = _settings.ConnectionString
            })
            {
                var p = catalog.Pipelines[resourceName];

                if (p != null)
                {
                    if (fullTracking)
                    {
                        if (p.Tracking.HasFlag(PipelineTrackingTypes.ServiceStartEnd) == true
                            || p.Tracking.HasFlag(PipelineTrackingTypes.MessageSendReceive) == true
                            || p.Tracking.HasFlag(PipelineTrackingTypes.InboundMessageBody) == true
                            || p.Tracking.HasFlag(PipelineTrackingTypes.OutboundMessageBody) == true)
                        {
                            // Each flag is cleared with AND-NOT, so tracking flags outside this
                            // set stay untouched.
                            p.Tracking &= ~PipelineTrackingTypes.ServiceStartEnd;
                            p.Tracking &= ~PipelineTrackingTypes.MessageSendReceive;
                            p.Tracking &= ~PipelineTrackingTypes.InboundMessageBody;
                            p.Tracking &= ~PipelineTrackingTypes.OutboundMessageBody;
                            catalog.SaveChanges();

                            return true;
                        }
                    }
                    else
                    {
                        // Without full tracking, only the two event flags are cleared, and the
                        // message body flags stay as they are.
                        if (p.Tracking.HasFlag(PipelineTrackingTypes.ServiceStartEnd) == true || p.Tracking.HasFlag(PipelineTrackingTypes.MessageSendReceive) == true)
                        {
                            p.Tracking &= ~PipelineTrackingTypes.ServiceStartEnd;
                            p.Tracking &= ~PipelineTrackingTypes.MessageSendReceive;
                            catalog.SaveChanges();

                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
