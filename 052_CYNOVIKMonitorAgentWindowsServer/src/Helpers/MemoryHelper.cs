/*
 * Wraps the server's memory reading into a one-element Resource list under the Memory category,
 * judged by the FreeMemory limit.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>The server's memory as a resource judged by its FreeMemory limit.</summary>
    public class MemoryHelper
    {
        internal static List<Resource> ConvertToResources(WindowsServerObject windowsServer)
        {
            string logText;
            // MemoryUsage already holds megabytes, so no conversion is made here. For example,
            // 2048 MB free of 8192 MB is 25.0% under a Percent limit.
            var resource = new Resource
            {
                CategoryId = WindowsServerCategories.Memory,
                ApplicationId = windowsServer.ApplicationId,
                Name = "Memory",
                Description = string.Format("Total memory: {0:0} MB", windowsServer.MemoryUsage.TotalMemory),
                StatusCode = FreeLimitHelper.Evaluate(windowsServer.FreeMemory, windowsServer.MemoryUsage.FreeMemory, windowsServer.MemoryUsage.TotalMemory, "memory", out logText)
            };
            resource.LogText = logText;
            return new List<Resource> { resource };
        }
    }
}
