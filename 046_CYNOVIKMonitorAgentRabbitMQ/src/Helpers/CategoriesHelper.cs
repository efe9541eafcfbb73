/*
 * Defines the three category ids and the Category entries that the RabbitMQ agent's source reports
 * its resources under.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Helpers
{
    /// <summary>
    /// The agent's categories: a broker (shown when it cannot be read), its nodes and its queues.
    /// </summary>
    public static class CategoriesHelper
    {
        /// <summary>
        /// These ids are stored in each Resource's CategoryId.
        /// </summary>
        public const int Broker = 1;
        public const int Node = 2;
        public const int Queue = 3;

        /// <summary>
        /// The API matches incoming category names against this constant, so Edit and SaveRabbitMQ
        /// accept only queue resources, and changing it changes which requests pass.
        /// </summary>
        public const string QueueCategoryName = "RabbitMQ Queue";

        public static List<Category> CreateCategories()
        {
            return new List<Category>
            {
                new Category { CategoryId = Broker, Name = "RabbitMQ Broker", Description = "A RabbitMQ broker, read over its management API" },
                new Category { CategoryId = Node, Name = "RabbitMQ Node", Description = "A node of the broker: free disk and free memory above its limits" },
                new Category { CategoryId = Queue, Name = QueueCategoryName, Description = "A queue: depth and age of the oldest message" }
            };
        }
    }
}
