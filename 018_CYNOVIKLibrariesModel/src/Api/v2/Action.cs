/*
 * Describes one callable action: a GUID identity, a name, display name and description, a method
 * string and the Field entries it takes. All six properties are data members serialized under an
 * empty XML namespace.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    /// <summary>
    /// The KnownType entry lets a DataContractSerializer handle the List&lt;Field&gt; held in
    /// Fields.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    [KnownType(typeof(List<Field>))]
    public class Action
    {
        [DataMember]
        public Guid ActionId
        {
            get;
            set;
        }


        [DataMember]
        public String Name
        {
            get;
            set;
        }


        [DataMember]
        public String DisplayName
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
        public String Method
        {
            get;
            set;
        }


        [DataMember]
        public List<Field> Fields
        {
            get;
            set;
        }
    }
}
