/*
 * Describes an action to run as four strings: name, method, query and body. It is marked for both
 * binary and data contract serialization.
 */
using System;
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class ExecuteAction
    {
        /// <summary>
        /// The data contract serializer writes only members marked DataMember, so a new property
        /// needs this attribute to travel.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Method { get; set; }

        [DataMember]
        public string Query { get; set; }

        [DataMember]
        public string Body { get; set; }
    }
}
