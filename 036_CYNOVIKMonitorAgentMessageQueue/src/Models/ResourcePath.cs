/*
 * Defines a resource-path model that pairs location settings with TimeSpan thresholds, error
 * details and a status code. Alongside it sit shared constants: a culture name, the two time
 * kinds, warning and error labels and numeric message-queue category ids.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models
{
    public class ResourcePath
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int CategoryId { get; set; }
        public int ApplicationId { get; set; }

        public string Folder { get; set; }

        public bool IncludeChildFolders { get; set; }

        /// <summary>
        /// The name is singular although it holds a list, unlike ExcludeChildFolders on the
        /// configuration models.
        /// </summary>
        public List<ExcludeChildFolder> ExcludeChildFolder { get; set; }

        public string ExceptionMessage { get; set; }

        public string[] ErrorFilenames { get; set; }

        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
        public bool ReturnAllFileNames { get; set; }

        public TimeEvaluationType TimeEvaluationType { get; set; }

        public string Filter { get; set; }

        public ResourceStatusCode StatusCode { get; set; }
    }

    public static class StaticCultureInfo
    {
        public static readonly string svSE = "sv-SE";
    }

    /// <summary>
    /// Members start at 1, so a default value of 0 matches neither Created nor Modified.
    /// </summary>
    public enum TimeEvaluationType
    {
        Created = 1,
        Modified = 2
    }
    public static class FileState
    {
        public const string Warning = "Warning";
        public const string Error = "Error";
    }
}

namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models
{
    /// <summary>
    /// Ids are grouped by provider: 1 to 3, 10 to 12 and 20 to 23. Being properties rather than
    /// constants, they cannot serve as switch case labels.
    /// </summary>
    public static class MessageQueueCategories
    {
        public static int ActiveMqBroker => 1;
        public static int ActiveMqQueue => 2;
        public static int ActiveMqTopic => 3;
        public static int ServiceBus => 10;
        public static int ServiceBusQueue => 11;
        public static int ServiceBusTopic => 12;
        public static int MSMQ => 20;
        public static int MSMQPrivateQueue => 21;
        public static int MSMQPublicQueue => 22;
        public static int MSMQSystemQueue => 23;
    }
}
