/*
 * Turns a broker's management API answers into monitor resources. GetNodes and GetQueues fetch the
 * nodes and queues arrays through Get, which adds Basic authentication and the /api suffix; the
 * caller then passes those JObject lists to ConvertNodeToResource and ConvertQueuesToResources.
 * Each converter starts a resource at Ok and only raises its status, through Evaluate for free
 * disk and memory or SetStatus for queue depth, fill percent and message age. Limits come from a
 * specific entry whose name matches, otherwise from the broker's defaults, and a null limit skips
 * those checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Helpers
{
    /// <summary>
    /// Reads a broker's nodes and queues over the RabbitMQ management HTTP API (APIUri, e.g.
    /// http://localhost:15672 or .../api) and turns them into resources with a status.
    /// </summary>
    public static class RabbitMQHelper
    {
        /// <summary>
        /// Bytes per MB. Node disk and memory byte counts are divided by this with integer
        /// truncation, so 1,572,864 bytes gives 1 MB.
        /// </summary>
        private const long MegaByte = 1024 * 1024;

        public static List<JObject> GetNodes(QueueManager broker)
        {
            // Parsing as a JArray means a response that is not a JSON array throws, and each
            // element is cast to JObject.
            return JArray.Parse(Get(broker, "nodes")).Cast<JObject>().ToList();
        }

        public static List<JObject> GetQueues(QueueManager broker)
        {
            return JArray.Parse(Get(broker, "queues")).Cast<JObject>().ToList();
        }

        private static string Get(QueueManager broker, string path)
        {
            var apiUri = broker.APIUri.TrimEnd('/');
            if (!apiUri.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                apiUri += "/api";
            }

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // The Basic header is built by hand from the UTF-8 bytes of 'Username:Password' in
                // Base64, so it goes out with the request itself.
                client.Headers[HttpRequestHeader.Authorization] =
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{broker.Username}:{broker.Password}"));
                // HTTP and network failures surface from DownloadString as a WebException; nothing
                // in this class catches them.
                return client.DownloadString($"{apiUri}/{path}");
            }
        }

        /// <summary>
        /// A node is in error when it is not running or has raised its disk or memory alarm;
        /// otherwise free disk (above the node's disk_free_limit) and free memory (below its
        /// mem_limit) are checked against the node's specific limits or the broker's.
        /// </summary>
        public static Resource ConvertNodeToResource(QueueManager broker, JObject node, int applicationId)
        {
            var name = (string)node["name"];
            var resource = new Resource
            {
                ApplicationId = applicationId,
                CategoryId = CategoriesHelper.Node,
                Name = name,
                StatusCode = ResourceStatusCode.Ok
            };

            // A missing 'running' field counts as not running, so the node is Error and no limits
            // are checked.
            if (!((bool?)node["running"] ?? false))
            {
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = $"Node '{name}' is not running";
                return resource;
            }

            // Either alarm short-circuits to Error, and the log text shows both raw alarm values.
            if (((bool?)node["disk_free_alarm"] ?? false) || ((bool?)node["mem_alarm"] ?? false))
            {
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = $"Node '{name}' has raised a resource alarm (disk: {node["disk_free_alarm"]}, memory: {node["mem_alarm"]})";
                return resource;
            }

            // A node-specific entry matches on exact, case-sensitive name, and the cast lets ??
            // fall back to the broker's FreeDisk. Free disk is measured above disk_free_limit: 5
            // GiB free with a 1 GiB limit gives 4096 MB.
            var diskLimit = (FreeLimit)broker.SpecificFreeDisk?.FirstOrDefault(s => s.Name == name) ?? broker.FreeDisk;
            var freeDisk = ((long?)node["disk_free"] ?? 0) - ((long?)node["disk_free_limit"] ?? 0);
            // Disk has no percent figure, so 100 is passed. A Percent disk limit therefore trips
            // only when a quota is above 100.
            Evaluate(resource, diskLimit, freeDisk / MegaByte, 100, "disk");

            var memoryLimit = (FreeLimit)broker.SpecificFreeMemory?.FirstOrDefault(s => s.Name == name) ?? broker.FreeMemory;
            var memLimit = (long?)node["mem_limit"] ?? 0;
            // Free memory is mem_limit minus mem_used, and the percent is taken of mem_limit. A
            // 2048 MB limit with 1536 MB used gives 512 MB and 25%. A zero or missing mem_limit
            // gives 100%.
            var freeMemory = memLimit - ((long?)node["mem_used"] ?? 0);
            Evaluate(resource, memoryLimit, freeMemory / MegaByte, memLimit > 0 ? freeMemory * 100 / memLimit : 100, "memory");

            // Only a resource still at Ok gets this summary; a Warning or Error keeps the text of
            // the check that set it.
            if (resource.StatusCode == ResourceStatusCode.Ok)
            {
                resource.LogText = $"Free disk {freeDisk / MegaByte} MB, free memory {freeMemory / MegaByte} MB above the node's limits";
            }

            return resource;
        }

        private static void Evaluate(Resource resource, FreeLimit limit, long freeMB, long freePercent, string text)
        {
            // With no limit configured, the resource keeps its current status and text.
            if (limit == null) return;

            ResourceStatusCode status = ResourceStatusCode.Ok;
            string logText = null;
            // Only Fixed and Percent set anything; None, ComesFirst or any other value leaves the
            // status alone. The comparisons are strict. With ErrorLimit 500 and WarningLimit 1000,
            // 499 MB is Error, 500 to 999 MB is Warning and 1000 MB is Ok.
            if (limit.EvaluationType == EvaluationType.Fixed)
            {
                if (freeMB < limit.ErrorLimit) { status = ResourceStatusCode.Error; logText = $"Free {text} {freeMB} MB is below the Error limit {limit.ErrorLimit} MB"; }
                else if (freeMB < limit.WarningLimit) { status = ResourceStatusCode.Warning; logText = $"Free {text} {freeMB} MB is below the Warning limit {limit.WarningLimit} MB"; }
            }
            else if (limit.EvaluationType == EvaluationType.Percent)
            {
                if (freePercent < limit.ErrorQuota) { status = ResourceStatusCode.Error; logText = $"Free {text} {freePercent}% is below the Error limit {limit.ErrorQuota}%"; }
                else if (freePercent < limit.WarningQuota) { status = ResourceStatusCode.Warning; logText = $"Free {text} {freePercent}% is below the Warning limit {limit.WarningQuota}%"; }
            }

            // A new status and its text replace the current ones only when the new status compares
            // greater, so a memory Warning after a disk Error leaves the Error in place.
            if (status > resource.StatusCode)
            {
                resource.StatusCode = status;
                resource.LogText = logText;
            }
        }

        /// <summary>
        /// Queues not matching an exclude filter, each checked against its SpecificQueues entry
        /// or the broker's QueueQuota: depth as a count (Fixed), as a percent of the queue's max
        /// length (Percent), or both (ComesFirst); then the age of the oldest message (the head
        /// message's timestamp property). A zero time span turns the age check off.
        /// </summary>
        public static List<Resource> ConvertQueuesToResources(QueueManager broker, List<JObject> queues, int applicationId)
        {
            var resources = new List<Resource>();
            foreach (var queue in queues)
            {
                var name = (string)queue["name"];
                // Filters are unanchored regular expressions matched anywhere in the name, so
                // 'tmp' drops 'orders.tmp.1' as well as 'tmp'.
                if (broker.ExcludeFilters != null && broker.ExcludeFilters.Any(e => Regex.IsMatch(name, e.Filter))) continue;

                // Specific entries match on case-sensitive name (ignoreCase false), and the first
                // match is used instead of the broker's QueueQuota.
                var specific = broker.SpecificQueues?.FirstOrDefault(q => string.Compare(q.Name, name, false) == 0);
                QuotaTimeLimit limit = (QuotaTimeLimit)specific ?? broker.QueueQuota;
                var depth = (long?)queue["messages"] ?? 0;
                // The max length comes from the queue's own x-max-length argument first, then from
                // an applied policy's max-length. With neither, it stays null and the percent
                // check is skipped.
                var maxLength = (long?)queue["arguments"]?["x-max-length"] ?? (long?)queue["effective_policy_definition"]?["max-length"];
                // The timestamp is read as Unix seconds. When it is absent, the log text omits the
                // oldest time and no age check runs.
                var headTimestamp = (long?)queue["head_message_timestamp"];

                var resource = new Resource
                {
                    ApplicationId = applicationId,
                    CategoryId = CategoriesHelper.Queue,
                    Name = name,
                    Description = specific?.Description ?? $"Virtual host '{queue["vhost"]}'",
                    StatusCode = ResourceStatusCode.Ok,
                    LogText = $"{depth} message(s)" + (headTimestamp.HasValue ? $", oldest {DateTimeOffset.FromUnixTimeSeconds(headTimestamp.Value).UtcDateTime:u}" : "")
                };

                if (limit != null)
                {
                    // ComesFirst runs both the count and the percent checks. With ErrorLimit 1000
                    // and WarningLimit 500, 700 messages give Warning from the count. If maxLength
                    // is 736, then 700*100/736 = 95, which is over an ErrorQuota of 90 and raises
                    // the status to Error.
                    if (limit.EvaluationType == EvaluationType.Fixed || limit.EvaluationType == EvaluationType.ComesFirst)
                    {
                        SetStatus(resource, depth > limit.ErrorLimit, depth > limit.WarningLimit,
                            $"{depth} message(s) on the queue, more than the {{0}} limit {{1}}", limit.ErrorLimit, limit.WarningLimit);
                    }

                    if ((limit.EvaluationType == EvaluationType.Percent || limit.EvaluationType == EvaluationType.ComesFirst) && maxLength > 0)
                    {
                        // Integer division truncates, so 999 messages of 1000 is 99%.
                        var percent = depth * 100 / maxLength.Value;
                        SetStatus(resource, percent > limit.ErrorQuota, percent > limit.WarningQuota,
                            $"The queue is {percent}% full, more than the {{0}} limit {{1}}%", limit.ErrorQuota, limit.WarningQuota);
                    }

                    if (headTimestamp.HasValue)
                    {
                        var age = DateTime.UtcNow - DateTimeOffset.FromUnixTimeSeconds(headTimestamp.Value).UtcDateTime;
                        // A zero span turns its level off. Age is now minus the head timestamp, so
                        // a head stamped 90 minutes ago against an ErrorTimeSpan of 01:00 is
                        // Error.
                        SetStatus(resource, limit.ErrorTimeSpan > TimeSpan.Zero && age > limit.ErrorTimeSpan,
                            limit.WarningTimeSpan > TimeSpan.Zero && age > limit.WarningTimeSpan,
                            "The oldest message is older than the {0} time span {1}", limit.ErrorTimeSpan, limit.WarningTimeSpan);
                    }
                }

                resources.Add(resource);
            }

            return resources;
        }

        /// <summary>
        /// Error applies only below Error, and Warning only when error is false and the status is
        /// below Warning, so a status is never lowered and its text is kept. The text is a format
        /// string: {0} receives the level name and {1} the limit.
        /// </summary>
        private static void SetStatus(Resource resource, bool error, bool warning, string text, object errorLimit, object warningLimit)
        {
            if (error && resource.StatusCode < ResourceStatusCode.Error)
            {
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = string.Format(text, "Error", errorLimit);
            }
            else if (warning && !error && resource.StatusCode < ResourceStatusCode.Warning)
            {
                resource.StatusCode = ResourceStatusCode.Warning;
                resource.LogText = string.Format(text, "Warning", warningLimit);
            }
        }
    }
}
