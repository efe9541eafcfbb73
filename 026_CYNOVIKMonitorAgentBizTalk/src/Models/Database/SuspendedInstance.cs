using CYNOVIK.MonitorAgent.BizTalk.Models.Actions;
using Microsoft.BizTalk.Operations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Database
{
    /// <summary>
    /// Snapshot of one suspended message-box service instance, with times in UTC and the owning
    /// service resolved to a category.
    /// </summary>
    public class SuspendedInstance
    {
        /// <summary>
        /// Parameterless constructor leaves every property at its default.
        /// </summary>
        public SuspendedInstance()
        {

        }

        /// <summary>
        /// Copies the instance fields; services is searched for the entry whose Id matches the
        /// instance's ServiceTypeID.
        /// </summary>
        public SuspendedInstance(MessageBoxServiceInstance msgBoxServiceInstance, List<BizTalkService> services)
        {
            SuspendedInstanceId = msgBoxServiceInstance.ID;
            SuspendedInstanceType = msgBoxServiceInstance.InstanceStatus;
            Class = msgBoxServiceInstance.Class;
            // Stored as UTC so instances from different servers compare on one clock.
            CreationTime = msgBoxServiceInstance.CreationTime.ToUniversalTime();
            SuspendTime = msgBoxServiceInstance.SuspendTime.ToUniversalTime();
            Application = msgBoxServiceInstance.Application;
            // Stays Unknown when no service matches the ServiceTypeID or the match is of another
            // category.
            ServiceType = SuspendedInstanceServiceType.Unknown;

            // FirstOrDefault takes the first match if several services share an Id, and null when
            // there is none.
            var service = services.FirstOrDefault(bs => bs.Id == msgBoxServiceInstance.ServiceTypeID);
            if (service != null)
            {
                if (service.Type == BizTalkCategories.Orchestration)
                {
                    ServiceType = SuspendedInstanceServiceType.Orchestration;
                }
                else if (service.Type == BizTalkCategories.ReceivePort)
                {
                    ServiceType = SuspendedInstanceServiceType.ReceivePort;
                }
                else if (service.Type == BizTalkCategories.SendPort)
                {
                    ServiceType = SuspendedInstanceServiceType.SendPort;
                }
            }

            // ServiceName holds the service type name, while ServiceType holds only the category.
            ServiceName = msgBoxServiceInstance.ServiceType;
            ServiceURI = msgBoxServiceInstance.URI;
            ErrorCode = msgBoxServiceInstance.ErrorCode;
            // A null description becomes an empty string, so consumers can read it without a null
            // check.
            ErrorDescription = msgBoxServiceInstance.ErrorDescription ?? "";
        }

        /// <summary>
        /// Gets the unique identifier of the service instance.
        /// </summary>
        /// <value>
        /// The unique identifier of the service instance.
        /// </value>
        public Guid SuspendedInstanceId { get; set; }

        /// <summary>
        /// Gets the instance status.
        /// </summary>
        /// <value>
        /// The instance status.
        /// </value>
        public InstanceStatus SuspendedInstanceType { get; set; }
        
        /// <summary>
        /// Gets the service class of the service instance.
        /// </summary>
        /// <value>
        /// The service class of the service instance.
        /// </value>
        public ServiceClass Class { get; set; }

        /// <summary>
        /// Gets the service instance creation time.
        /// </summary>
        /// <value>
        /// The service instance creation time.
        /// </value>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Gets the instance suspension time.
        /// </summary>
        /// <value>
        /// The instance suspension time.
        /// </value>
        public DateTime? SuspendTime { get; set; }

        /// <summary>
        /// Gets the instance end time.
        /// </summary>
        /// <value>
        /// The instance end time.
        /// </value>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Gets the orchestration application name.
        /// </summary>
        /// <value>
        /// The orchestration application name.
        /// </value>
        public string Application { get; set; }

        /// <summary>
        /// Gets Service Category
        /// </summary>
        /// <value>
        /// Orchestration, PORT-IN, PORT-OUT and Unknown types
        /// </value>
        public SuspendedInstanceServiceType ServiceType { get; set; }

        /// <summary>
        /// Gets the service type name.
        /// </summary>
        /// <value>
        /// The service type name.
        /// </value>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets the service instance Uri.
        /// </summary>
        /// <value>
        /// The service instance Uri.
        /// </value>
        public string ServiceURI { get; set; }

        /// <summary>
        /// Gets the service instance error code. This is an application-dependent error code.
        /// </summary>
        /// <value>
        /// The service instance error code.
        /// </value>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets the service instance error description. This is an application-dependent descriptive string.
        /// </summary>
        /// <value>
        /// The service instance error description.
        /// </value>
        public string ErrorDescription { get; set; }
    }
}
