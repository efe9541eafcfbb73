/*
 * Builds the Category records for an MSMQ server and for its private, public and system queues.
 * Each pairs an id from MessageQueueCategories with a display name and a description. Every call
 * returns a new object, so a caller can change one without affecting the others.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Helpers
{
    /// <summary>
    /// The MSMQ categories; their names are the category names the API's actions match on.
    /// </summary>
    public static class CategoriesMSMQHelper
    {
        /// <summary>
        /// The server itself, as opposed to the three queue categories below.
        /// </summary>
        internal static Category CreateMSMQCategory()
        {
            return new Category { CategoryId = MessageQueueCategories.MSMQ, Name = "MSMQ", Description = "Microsoft Message Queuing server" };
        }

        internal static Category CreateMSMQPrivateQueuesCategory()
        {
            return new Category { CategoryId = MessageQueueCategories.MSMQPrivateQueue, Name = "MSMQ Private Queue", Description = "A private queue on the server" };
        }

        internal static Category CreateMSMQPublicQueuesCategory()
        {
            return new Category { CategoryId = MessageQueueCategories.MSMQPublicQueue, Name = "MSMQ Public Queue", Description = "A public queue published in the directory" };
        }

        internal static Category CreateMSMQSystemQueuesCategory()
        {
            return new Category { CategoryId = MessageQueueCategories.MSMQSystemQueue, Name = "MSMQ System Queue", Description = "A system queue: journal, dead-letter or transactional dead-letter" };
        }
    }
}
