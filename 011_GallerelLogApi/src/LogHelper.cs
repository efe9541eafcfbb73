/*
 * Converts incoming log events from two contract shapes into the common Event model and stores
 * them through ExternalLogManager. Each Log overload picks the processing user (the event's own,
 * or otherwise the identity given at construction), creates a manager for that user, turns an
 * empty context collection into null and maps the event. The REST overload also gathers the
 * message bodies and sums their sizes, while the older contract overload passes the message on
 * unchanged. Errors from the manager propagate to the calling service.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Core.Exceptions;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Contracts.RestApi.Log;
using System;
using System.Collections.Generic;
using Event = CYNOVIK.Libraries.Contracts.RestApi.Log.LogEvent;
using ContractApi = CYNOVIK.Libraries.Contracts.LogApi.Data;

namespace Gallerel.LogApi
{
    /// <summary>
    /// Primary logic doing all the work.
    /// </summary>
    internal class LogHelper
    {
        /// <summary>
        /// The log manager.
        /// </summary>
        private ExternalLogManager logManager;
        /// <summary>
        /// Fallback user for events that carry no ProcessingUser.
        /// </summary>
        private readonly string domainUser;
        private readonly string connectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogHelper"/> class.
        /// </summary>
        internal LogHelper(string connectionString, string domainUser)
        {
            this.domainUser = domainUser;
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Logs the specified e.
        /// </summary>
        /// <param name="e">The Event.</param>
        /// <param name="logAgentValueId">Id of the Log Agent</param>
        /// <returns>Event Id if logged ok.</returns>
        /// <exception cref="LogAPIException">LogAPIException</exception>
        public Guid? Log(ContractApi.Event e, int logAgentValueId)
        {
            string user = string.IsNullOrWhiteSpace(e.ProcessingUser) ? this.domainUser : e.ProcessingUser;

            // A new manager is built on each call because the user can differ from event to event;
            // it replaces the one left in the field by the previous call.
            this.logManager = new ExternalLogManager(this.connectionString, user);

            // Handle closed contexts. 
            if (e.KeyValues != null && e.KeyValues.Count == 0)
            {
                // An empty collection is passed on as null, so the manager receives no key values
                // rather than an empty set; this also changes the caller's event object.
                e.KeyValues = null;
            }

            // MessageBodies is introduced fresh in Api, so no need to handle message bodies.
            var logEvent = this.GetModelFromLogApiContract(e, logAgentValueId);

            // The message goes to the manager unchanged, and no body count or size is set on the
            // model for this contract.
            return this.logManager.Log(logEvent, e.Message, e.KeyValues);
        }

        /// <summary>
        /// Logs the specified e.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <returns>Event Id if logged ok.</returns>
        /// <exception cref="LogAPIException">LogAPIException</exception>
        public Guid? Log(Event e)
        {
            string user = string.IsNullOrWhiteSpace(e.ProcessingUser) ? this.domainUser : e.ProcessingUser;

            this.logManager = new ExternalLogManager(this.connectionString, user);

            // Handle closed contexts. 
            if (e.Context != null && e.Context.Count == 0)
            {
                e.Context = null;
            }

            // Running total of body bytes. It is kept nullable so it can be passed straight
            // through as the model's Size.
            var longint = (long?)0;

            var messageBodies = new List<byte[]>();
            // Body is added even when it is empty, whereas entries in Bodies are skipped when null
            // or empty. Example: a 10-byte Body plus Bodies holding 5 bytes, a null and an empty
            // array gives two bodies and a size of 15.
            if (e.Body != null)
            {
                messageBodies.Add(e.Body);
                longint += e.Body.Length;
            }

            if (e.Bodies != null)
            {
                foreach (var body in e.Bodies)
                {
                    if (body != null && body.Length > 0)
                    {
                        messageBodies.Add(body);

                        longint += body.Length;
                    }
                }
            }

            // With no bodies the size is null rather than 0, while the count is still 0.
            var logEvent = this.GetModelFromRestApiContract(e, messageBodies.Count, messageBodies.Count > 0 ? longint : null);
            
            return this.logManager.Log(logEvent, messageBodies, e.Context);
        }

        private CYNOVIK.Libraries.Model.Log.Event GetModelFromRestApiContract(Event e, int? numberOfMessageBodies, long? totalSize)
        {
            var eventDirection = GetEventDirection(e.EventDirection);

            // ServiceInstanceActivityId falls back to Guid.Empty when absent, whitespace-only
            // LogText becomes null, enum fields are stored as their numeric values, and every new
            // event starts in the New processing state.
            var model = new CYNOVIK.Libraries.Model.Log.Event()
            {
                LogDateTime = e.LogDateTime,
                AgentSourceId = e.LogAgentValueId,
                EndpointName = e.EndPointName,
                EndpointUri = e.EndPointUri,
                EndpointTypeId = (int)e.EndPointTypeId,
                EndpointDirection = (int)e.EndPointDirection,
                OriginalMessageTypeName = e.OriginalMessageTypeName,
                EventDirection = eventDirection,
                NumberOfMessageBodies = numberOfMessageBodies,
                EventNumber = e.EventNumber,
                LogText = GetIfNullOrWhiteSpace(e.LogText),
                LogStatusId = (long)e.LogStatus,
                ServiceInstanceActivityId = e.ServiceInstanceActivityId ?? Guid.Empty,
                SequenceNo = e.SequenceNo,
                ProcessingMachineName = e.ProcessingMachineName,
                ProcessName = e.ProcessName,
                ProcessingModuleName = e.ProcessingModuleName,
                ProcessingModuleType = e.ProcessingModuleType,
                ApplicationInterchangeId = e.ApplicationInterchangeId,
                LocalInterchangeId = e.LocalInterchangeId,
                ProcessingTime = e.ProcessingTime,
                ProcessingState = CYNOVIK.Libraries.Model.Log.ProcessingState.New,
                Size = totalSize
            };

            return model;
        }

        private EventDirection? GetEventDirection(LogEventEventDirection? inEventDirection)
        {
            var retVal = default(EventDirection?);

            if (inEventDirection != null)
            {
                // Converts by numeric value, so the two enums must keep matching underlying
                // values; a null input stays null.
                retVal = (EventDirection?)inEventDirection.Value;
            }

            return retVal;
        }

        private CYNOVIK.Libraries.Model.Log.Event GetModelFromLogApiContract(CYNOVIK.Libraries.Contracts.LogApi.Data.Event e, int logAgentSourceId)
        {
            // The agent id comes from the parameter rather than the event, the processing state is
            // set through its numeric value, and body count and size are left unset.
            var processModel = new CYNOVIK.Libraries.Model.Log.Event()
            {
                LogDateTime = e.LogDateTime,
                AgentSourceId = logAgentSourceId,
                EventNumber = e.EventNumber,
                LogText = GetIfNullOrWhiteSpace(e.LogText),
                LogStatusId = (long)e.LogStatusId,
                ServiceInstanceActivityId = e.ServiceInstanceActivityId,
                SequenceNo = e.SequenceNo,
                ProcessingMachineName = e.ProcessingMachineName,
                ProcessName = e.ProcessName,
                ProcessingModuleName = e.ProcessingModuleName,
                ProcessingModuleType = e.ProcessingModuleType,
                ApplicationInterchangeId = e.ApplicationInterchangeId,
                LocalInterchangeId = e.LocalInterchangeId,
                EndpointUri = e.EndPointUri,
                EndpointName = e.EndPointName,
                EndpointDirection = (int)e.EndPointDirection,
                ProcessingStateValue = (int)CYNOVIK.Libraries.Model.Log.ProcessingState.New,
                ProcessingTime = e.ProcessingTime,
                OriginalMessageTypeName = e.OriginalMessageTypeName,
                EndpointTypeId = (int)e.EndPointType
            };

            return processModel;
        }

        private static string GetIfNullOrWhiteSpace(string inText)
        {
            var retText = default(string);
            // Returns null for null, empty or whitespace-only text, and otherwise returns the
            // original string without trimming it.
            if (!string.IsNullOrWhiteSpace(inText))
            {
                retText = inText;
            }
            return retText;
        }
    }
}
