/*
 * Supplies the fixed Category records the DataPower agent reports under, each pairing an id from
 * DataPowerCategories with a display name and an empty description. Every method builds new
 * objects on each call, so a caller can change what it gets back without affecting later calls.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.MonitorAgents.Models;
using CYNOVIK.MonitorAgent.DataPower.Models;

namespace CYNOVIK.MonitorAgent.DataPower.Helpers
{
    public static class CategoriesHelper
    {
        internal static Category CreateCategoryDataPower()
        {
            return new Category
            {
                CategoryId = DataPowerCategories.DataPower,
                Name = "DataPower",
                Description = ""
            };
        }

        internal static Category CreateCategoryService()
        {
            return new Category
            {
                CategoryId = DataPowerCategories.Service,
                Name = "Service",
                Description = ""
            };
        }

        internal static Category CreateCategoryNotificationRule()
        {
            return new Category
            {
                CategoryId = DataPowerCategories.NotificationRule,
                Name = "Notification Rule",
                Description = ""
            };
        }

        /// <summary>
        /// Returns the three health-check categories together, in the order CPU, Memory, Disk, so a
        /// caller can register all of them with one call.
        /// </summary>
        internal static List<Category> CreateCategoryHealthCheck()
        {            
            var data = new List<Category>
            {
                new Category
                {
                    CategoryId = DataPowerCategories.Cpu,
                    Name = "CPU",
                    Description = ""
                },
                new Category
                {
                    CategoryId = DataPowerCategories.Memory,
                    Name = "Memory",
                    Description = ""
                },
                new Category
                {
                    CategoryId = DataPowerCategories.Disk,
                    Name = "Disk",
                    Description = ""
                }
            };
            return data;
        }
    }
}
