/*
 * Builds Category records for ActiveMQ resource kinds, each with an id from
 * MessageQueueCategories, a display name and a description. The two internal factories return a
 * new Category on every call, so a caller can change one without touching another.
 * CreateCategories returns a new list on each call.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.MessageQueue.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;

namespace CYNOVIK.MonitorAgent.MessageQueue.Helpers
{
    public static class CategoriesMQHelper
    {
        public static List<Category> CreateCategories(SettingsModel settingsModel)
        {
            var categories = new List<Category>();

            #region Custom

            #endregion

            return categories;
        }

        /// <summary>
        /// Returns the queue category; its description notes that each queue message reaches
        /// exactly one consumer.
        /// </summary>
        internal static Category CreateCategoryActiveMqQueue()
        {
            return new Category
            {
                CategoryId = MessageQueueCategories.ActiveMqQueue,
                Name = "ActiveMQ Queue",
                Description = "A JMS Queue implements load balancer semantics. A single message will be received by exactly one consumer.",
            };
        }

        /// <summary>
        /// Returns the broker category, whose description just repeats its name.
        /// </summary>
        internal static Category CreateCategoryActiveMqBroker()
        {
            return new Category
            {
                CategoryId = MessageQueueCategories.ActiveMqBroker,
                Name = "ActiveMQ Broker",
                Description = "Active MQ Broker",
            };
        }
    }
}
