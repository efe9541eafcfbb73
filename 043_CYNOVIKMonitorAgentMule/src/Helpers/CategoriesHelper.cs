/*
 * Builds the fixed set of categories the agent reports under, pairing each MuleCategories id with
 * a display name.
 */
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.Mule.Models;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.Mule.Helpers
{
    public static class CategoriesHelper
    {
        internal static List<Category> CreateCategories()
        {
            // A new list is returned on each call, always holding these five entries in this order
            // (Server, Application, End Point, Connector, Flow), each with an empty Description.
            return new List<Category>
            {
                new Category
                {
                    CategoryId = MuleCategories.Server,
                    Name = "Server",
                    Description = ""
                },
                new Category
                {
                    CategoryId = MuleCategories.Application,
                    Name = "Application",
                    Description = ""
                },
                new Category
                {
                    CategoryId = MuleCategories.EndPoint,
                    Name = "End Point",
                    Description = ""
                },
                new Category
                {
                    CategoryId = MuleCategories.Connector,
                    Name = "Connector",
                    Description = ""
                },
                new Category
                {
                    CategoryId = MuleCategories.Flow,
                    Name = "Flow",
                    Description = ""
                }
            };
        }
    }
}
