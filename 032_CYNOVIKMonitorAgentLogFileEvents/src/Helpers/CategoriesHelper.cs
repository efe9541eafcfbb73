/*
 * Builds the two categories this agent reports under, log file events and log file content, each
 * pairing an id from LogFileEventsCategories with a display name and description.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.LogFileEvents.Models;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Helpers
{
    public static class CategoriesHelper
    {
        public static List<Category> CreateCategories()
        {
            // Each call returns a new list, so a caller can change it without affecting later
            // calls.
            var categories = new List<Category>();
            categories.Add(new Category { CategoryId = LogFileEventsCategories.LogFileEvents, Name = "Log File Events", Description = "Check if two events occurs within a specific time span in log files" });
            categories.Add(new Category { CategoryId = LogFileEventsCategories.LogFileContent, Name = "Log File Content", Description = "Checks the content of log files." });
            return categories;
        }
    }
}
