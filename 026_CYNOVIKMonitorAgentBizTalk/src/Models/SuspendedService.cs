/*
 * Models suspended service instances for display. ServiceInstance holds its fields as
 * PropertyObject name/value pairs, along with its messages and their message types.
 * ServiceInstanceHistory adds an end time and the total suspended time. Message carries an id,
 * context properties and its first body part as text. The computed getters shape values for the
 * view: an error excerpt, a merged message-type string, the messages that have a body, an icon
 * class and a name with its URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class ServiceInstanceHistory : ServiceInstance
    {
        public PropertyObject EndTime;
        public PropertyObject TotalSuspendedTime;
    }

    public class ServiceInstance : PropertyObject
    {
        public PropertyObject ServiceName;
        public PropertyObject ServiceURI;
        public PropertyObject CreationTime;
        public PropertyObject ServiceInstanceId;
        public PropertyObject ServiceClass;
        public PropertyObject ErrorDescription;

        public List<string> MessageTypes;
        public int Index;
        public List<PropertyObject> Properties;
        public List<Message> Messages;

        public ServiceInstance()
        {
            Properties = new List<PropertyObject>();
            Messages = new List<Message>();
            MessageTypes = new List<string>();
        }

        public PropertyObject ErrorDescriptionExcerpt
        {
            get
            {
                // Keeps at most the first 40 characters and always appends "...". A 25-character
                // error gives those 25 characters plus "...". ErrorDescription and its Value must
                // both be non-null, because both are dereferenced.
                return new PropertyObject()
                {
                    Name = $"ErrorDescriptionExcerpt",
                    Value = $"{(ErrorDescription.Value.Length >= 40 ? ErrorDescription.Value.Substring(0, 40) : ErrorDescription.Value)}..."
                };
            }
        }

        public string MessageType
        {
            get
            {
                // Duplicates are dropped before joining, so ["A","B","A"] gives "A,B". An empty
                // list gives an empty string.
                return (MessageTypes.Count > 0
                    ? string.Join(",", MessageTypes.Distinct())
                    : string.Empty);
            }
        }
                
        public List<Message> MessagesWithBody
        {
            get
            {
                // Keeps only the messages whose HasBodyPart is true. A new list is built on each
                // call.
                var messages = Messages.Where(msg => msg.HasBodyPart);
                return messages == null ? null : messages.ToList();
            }
        }

        public string ServiceClassIcon
        {
            get
            {
                if (ServiceClass != null)
                {
                    // Lower-casing makes the match case-insensitive, so "MSMQT" and "Messaging"
                    // both map to the envelope icon. When ServiceClass is set, its Value must not
                    // be null.
                    var value = ServiceClass.Value.ToLower();
                    if (value == "messaging" || value == "msmqt")
                    {
                        return "fa-envelope-o";
                    }
                    else if (value == "orchestration")
                    {
                        return "fa-sitemap";
                    }
                    else if (value == "routing failure")
                    {
                        return "fa-code-fork fa-code-branch";
                    }
                    else if (value == "isolated adapter")
                    {
                        return "fa-globe";
                    }
                }
                // Used when ServiceClass is null or its value matches none of the cases above.
                return "fa-question";
            }
        }

        public string CustomServiceName
        {
            get
            {
                // The URI is added in parentheses only if it has non-whitespace text. For example,
                // name "Orders" with URI "  " gives just "Orders". ServiceURI itself must be
                // non-null.
                return (ServiceURI.Value != null && ServiceURI.Value.Trim().Length > 0
                    ? $"{ServiceName.Value} ({ServiceURI.Value})"
                    : ServiceName.Value);
            }
        }
    }

    public class Message : PropertyObject
    {
        public Message()
        {
            Context = new List<ContextProperty>();
            Properties = new List<PropertyObject>();
        }

        public int MessageIndex { get; set; }
        public Guid MessageId { get; set; }
        public List<ContextProperty> Context { get; set; }
        public List<PropertyObject> Properties { get; set; }
        public string FirstBodyPart { get; set; }

        public string GetBodyPart
        {
            // Returns an empty string for a null body and the trimmed text otherwise.
            get { return FirstBodyPart == null ? "" : FirstBodyPart.Trim(); }
        }

        /// <summary>
        /// A whitespace-only body still counts as a body, even though GetBodyPart then returns an
        /// empty string.
        /// </summary>
        public bool HasBodyPart { get { return !string.IsNullOrEmpty(FirstBodyPart); } }
    }

    /// <summary>
    /// The name/value shape shared by ServiceInstance, Message, Details, Pipeline and Tracking,
    /// with a description, link and visibility flag held in public fields.
    /// </summary>
    public class PropertyObject
    {
        public string Name;
        public string Value;
        public string Description;
        public string URL;
        public bool Visible;
    }

    public class ContextProperty
    {
        public string Namespace { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
    }
}
