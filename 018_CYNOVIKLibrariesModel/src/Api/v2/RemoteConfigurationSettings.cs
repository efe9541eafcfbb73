/*
 * Carries only the settings string of a RemoteConfiguration, as a data contract member with the
 * same name.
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
    public class RemoteConfigurationSettings
    {
        [DataMember]
        public String Settings
        {
            get;
            set;
        }
    }
}
