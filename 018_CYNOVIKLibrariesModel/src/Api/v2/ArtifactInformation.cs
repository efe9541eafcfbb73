/*
 * Reports one artifact's name, its address, whether it responded as alive, and its Information
 * (kind, version and free-form properties). It is binary-serializable and listed as a known type
 * for Item.Data.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    [Serializable]
    public class ArtifactInformation
    {
        public string Name
        {
            get;
            set;
        }
        
        public string Uri
        {
            get;
            set;
        }
        
        public Boolean IsAlive
        {
            get;
            set;
        }

        public Information Information
        {
            get;
            set;
        }        
    }
}
