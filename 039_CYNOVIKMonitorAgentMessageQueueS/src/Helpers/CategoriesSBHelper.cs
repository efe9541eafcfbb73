using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;

namespace CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Helpers
{
    /// <summary>
    /// The Service Bus categories; their names are the category names the API's actions match on.
    /// </summary>
    public static class CategoriesSBHelper
    {
        internal static Category CreateServiceBusCategory()
        {
            return new Category { CategoryId = MessageQueueCategories.ServiceBus, Name = "Service Bus", Description = "An Azure Service Bus namespace" };
        }

        internal static Category CreateServiceBusQueuesCategory()
        {
            return new Category { CategoryId = MessageQueueCategories.ServiceBusQueue, Name = "Service Bus Queue", Description = "A queue in a Service Bus namespace" };
        }
    }
}
