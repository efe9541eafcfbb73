/*
 * Carries one logged event through message processing: its identifiers, time, endpoint and message
 * type, target log database and content hints. It also holds the context and the list of bodies
 * read for the event, as ContextToProcess and BodyToProcess instances.
 */
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Log.MessageProcessing
{
    public class EventToProcess
    {
        /// <summary>
        /// Sets only EventId, to Guid.Empty; ContextToProcess and BodiesToProcess stay null until a
        /// caller assigns them.
        /// </summary>
        public EventToProcess()
        {
            EventId = Guid.Empty;
        }

        public Guid EventId { get; set; }

        public DateTimeOffset LogDateTime { get; set; }

        public Guid? MessageGUID { get; set; }
        public Guid? LocalInterchangeId { get; set; }
        public string ApplicationInterchangeId { get; set; }

        public long LogAgentValueId { get; set; }
        public string OriginalMessageTypeName { get; set; }

        public ProcessingState ProcessingState { get; set; }

        public LogDatabase LogDatabase { get; set; }

        /// <summary>
        /// Both content hints are plain flags set by the caller; nothing here inspects the body.
        /// </summary>
        public bool IsProbablyXML { get; set; }

        public bool IsProbablyJSON { get; set; }

        public long? TotalSize { get; set; }

        public int? EndPointId { get; set; }

        public int? MessageTypeId { get; set; }

        public Direction EndPointDirection { get; set; }

        public EventDirection? EventDirection { get; set; }

        public ContextToProcess ContextToProcess { get; set; }

        public List<BodyToProcess> BodiesToProcess { get; set; }
    }
}
