/*
 * Builds the fixed list of ten categories that the Windows Server agent files its data under,
 * pairing each WindowsServerCategories identifier with a display name and a description. Nothing
 * is cached, so each call returns a new list that the caller may change without affecting later
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    public static class CategoriesHelper
    {
        /// <summary>
        /// Each entry uses a different WindowsServerCategories member, and the returned list keeps
        /// the order of these Add calls.
        /// </summary>
        internal static List<Category> CreateCategories() 
        {
            var categories = new List<Category>();
            
            // Only the service and scheduled task entries carry real descriptive text; every other
            // entry gets an empty string.
            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.WindowsService,
                Name = "Windows Service",
                Description = "A Windows Service is a program running as background process on a Windows Server governed by the the service control manager"
            });

            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.WindowsScheduledTask,
                Name = "Windows Scheduled Task",
                Description = "The Task Scheduler enables you to automatically perform routine tasks on a chosen computer. The Task Scheduler does this by monitoring whatever criteria you choose to initiate the tasks (referred to as triggers) and then executing the tasks when the criteria is met."
            });

            // Description is set to an empty string rather than left null, so every category in
            // the list has a non-null description.
            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.Disk,
                Name = "Disk",
                Description = ""
            });

            categories.Add(new Category 
            {
                CategoryId = WindowsServerCategories.Memory,
                Name = "Memory",
                Description = ""
            });

            categories.Add(new Category 
            {
                CategoryId = WindowsServerCategories.Cpu,
                Name = "CPU",
                Description = ""
            });

            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.CpuCore,
                Name = "CPU - Core",
                Description = ""
            });

            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.Network,
                Name = "Network",
                Description = ""
            });

            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.WindowsServer,
                Name = "Windows Server",
                Description = ""
            });

            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.EventLog,
                Name = "Event Log",
                Description = ""
            });

            categories.Add(new Category
            {
                CategoryId = WindowsServerCategories.Ping,
                Name = "Ping",
                Description = ""
            });

            // With all ten entries added, the list goes back to the caller as-is, with no sorting
            // or filtering.
            return categories;
        }
    }
}
