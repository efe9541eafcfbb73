/*
 * Describes service instances as trees of name/value property objects. An instance carries named
 * header properties, extra properties and its messages. Each message carries context properties,
 * other properties and its first body part text.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// Details, ServiceInstance and Message all derive from PropertyObject, so each also has its
    /// own Name, Value, Description and URL.
    /// </summary>
    public class Details : PropertyObject
    {
        public Details()
        {
            this.Properties = new List<PropertyObject>();
        }
        public List<PropertyObject> Properties;
    }

    public class ServiceInstance : PropertyObject
    {
        public PropertyObject ServiceName;
        public PropertyObject CreationTime;
        public PropertyObject ServiceInstanceId;
        public PropertyObject ErrorDescription;
        public int Index;
        public List<PropertyObject> Properties;
        public List<Message> Messages;

        /// <summary>
        /// The constructors create the lists but leave the single PropertyObject fields null.
        /// </summary>
        public ServiceInstance()
        {
            this.Messages = new List<Message>();
            this.Properties = new List<PropertyObject>();
        }
    }

    public class Message : PropertyObject
    {
        public List<PropertyObject> Context;
        public List<PropertyObject> Properties;
        public string FirstBodyPart;
        public Message()
        {
            this.Context = new List<PropertyObject>();
            this.Properties = new List<PropertyObject>();
        }
    }

    public class PropertyObject
    {
        public string Name;
        public string Value;
        public string Description;
        public string URL;
        public PropertyObject() { }
    }
}
