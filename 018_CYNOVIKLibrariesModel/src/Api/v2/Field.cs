/*
 * Describes one named, typed input of an Action. It is a data contract in the default namespace,
 * unlike Action, which sets an empty namespace.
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
    public class Field
    {
        [DataMember]
        public String Name
        {
            get;
            set;
        }


        [DataMember]
        public String Description
        {
            get;
            set;
        }

        [DataMember]
        public String Type
        {
            get;
            set;
        }
    }
}
