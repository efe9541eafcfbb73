/*
 * Flat record of one logged event, used inside EventMessage. Guid, DateTime and numeric members
 * cannot be null: when they are not set they hold Guid.Empty, DateTime.MinValue or 0, so readers
 * must test against those defaults to detect a missing value.
 */
using System;
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models
{
    public class Event
    {
        #region // Properties

        public Guid EventId { get; set; }
        public DateTime LogDateTime { get; set; }
        public long SequenceNo { get; set; }

        public int AgentSourceId { get; set; }
        public int AgentCategoryId { get; set; }

        public long EventNumber { get; set; }
        public Guid MessageGuid { get; set; }
        public int MessageTypeId { get; set; }

        public string OriginalMessageTypeName { get; set; }
        public int Size { get; set; }
        public string LogText { get; set; }

        /// <summary>
        /// One of Unprocessed (0), Processed (1), CompletedWithWarnings (2) or Failed (3).
        /// </summary>
        public ProcessingState ProcessingState { get; set; }

        public long LogStatusId { get; set; }

        public int ReceiptStatusId { get; set; }
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool IsDeleted { get; set; }

        public Guid ServiceInstanceActivityId { get; set; }
        public long ServiceInstanceSequenceNo { get; set; }
        public string ProcessingMachineName { get; set; }
        public string ProcessName { get; set; }
        public string ProcessingModuleName { get; set; }
        public string ProcessingModuleType { get; set; }
        public int ProcessingTime { get; set; }

        /// <summary>
        /// Text identifier, while LocalInterchangeId below is a Guid.
        /// </summary>
        public string ApplicationInterchangeId { get; set; }
        public Guid LocalInterchangeId { get; set; }
        public string EndpointUri { get; set; }
        public string EndpointName { get; set; }
        public int EndpointDirection { get; set; }
        public int EndpointId { get; set; }

        #endregion
    }
}
