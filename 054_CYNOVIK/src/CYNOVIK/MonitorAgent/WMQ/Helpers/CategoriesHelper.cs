/*
 * Defines the agent's two resource categories, a queue manager and a queue, as fixed ids with
 * names and descriptions; Source lists them and stamps each resource with one of these ids.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.WMQ.Helpers
{
    /// <summary>
    /// The agent's categories: a queue manager and its queues.
    /// </summary>
    public static class CategoriesHelper
    {
        public const int QueueManager = 1;
        public const int Queue = 2;

        /// <summary>
        /// Kept as a constant so GetActions can match its filter against the queue category's name.
        /// </summary>
        public const string QueueCategoryName = "WMQ Queue";

        public static List<Category> CreateCategories()
        {
            return new List<Category>
            {
                new Category { CategoryId = QueueManager, Name = "WMQ Queue Manager", Description = "An IBM MQ queue manager: whether the agent can connect to it" },
                new Category { CategoryId = Queue, Name = QueueCategoryName, Description = "A queue named in the settings: its depth against its limits" }
            };
        }
    }
}
