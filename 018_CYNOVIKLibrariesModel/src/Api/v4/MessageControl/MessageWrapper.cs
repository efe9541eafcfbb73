/*
 * Describes a message to resend and where it goes. MessageWrapper holds a list of
 * MessageDestination entries. Each entry carries the source EventId and LogDatabaseId, a
 * DestinationType, and one slot each for file, MSMQ and ActiveMQ settings. Every concrete target
 * derives from MessageToBase, so each one carries its own encoding and raw body bytes. Nothing
 * here enforces that only the slot matching DestinationType is filled.
 */
using CYNOVIK.Libraries.Model.Api.v4.MessageControl.Interfaces;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl
{
    public class MessageContext
    {
        public string Key { get; set; }
        /// <summary>
        /// Typed as object, so any value can be stored against the key.
        /// </summary>
        public object Value { get; set; }
    }

    public class MessageDestination
    {
        public Guid EventId { get; set; }
        public int LogDatabaseId { get; set; }
        /// <summary>
        /// Selects the kind of target. The File, Msmq and ActiveMq slots are separate properties
        /// and may all be set at once.
        /// </summary>
        public MessageDestinationType DestinationType { get; set; }
        public MessageToFile File { get; set; }
        public MessageToMsmq Msmq { get; set; }
        public MessageToActiveMq ActiveMq { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// ActiveMQ target that adds a connection string, destination name, correlation id, context
    /// entries and basic authentication settings.
    /// </summary>
    public class MessageToActiveMq : MessageToBase, IDestinationActiveMq, IBasicAuthentication
    {
        public List<MessageContext> Context { get; set; }
        
        public string ConnectionString { get; set; }
        public string Destination { get; set; }
        public string CorrelationId { get; set; }

        public ActiveMqDestinationType DestinationType { get; set; }

        /// <summary>
        /// Username and Password sit beside the flag; nothing here checks that they are present
        /// when the flag is true.
        /// </summary>
        public bool EnabledBasicAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Abstract, so only the file, MSMQ and ActiveMQ types can be created; each keeps its own copy
    /// of the body bytes.
    /// </summary>
    public abstract class MessageToBase : IDestinationBase
    {
        public MessageEncoding MessageEncoding { get; set; }
        public byte[] Body { get; set; }
    }

    public class MessageToFile : MessageToBase, IDestinationFile
    {
        public string Filename { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Tells the writer whether an existing file may be replaced.
        /// </summary>
        public bool Overwrite { get; set; }
    }

    public class MessageToMsmq : MessageToBase, IDestinationMsmq
    {
        public string Label { get; set; }
        public string Destination { get; set; }
        public bool Transactional { get; set; }
    }

    public class MessageWrapper
    {
        /// <summary>
        /// Stored beside the list; nothing in this class acts on it.
        /// </summary>
        public bool AllowAnyDestination { get; set; }
        public List<MessageDestination> Destinations { get; set; }
    }

}
