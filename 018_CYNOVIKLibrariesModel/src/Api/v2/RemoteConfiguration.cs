/*
 * Pairs a schema with its settings, both held as strings, as data contract members in the default
 * namespace; it is listed as a known Item payload.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    [Serializable]
    [DataContract]
    public class RemoteConfiguration
    {
        [DataMember]
        public String Schema
        {
            get;
            set;
        }

        [DataMember]
        public String Settings
        {
            get;
            set;
        }
    }
}
