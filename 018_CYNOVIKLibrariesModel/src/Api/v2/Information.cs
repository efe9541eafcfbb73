/*
 * Describes an artifact by its kind from TypeEnum, a version string, and a string-to-string
 * Properties dictionary that stays null until it is assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    [Serializable]
    public class Information
    {
        public TypeEnum Type
        {
            get;
            set;
        }

        public String Version
        {
            get;
            set;
        }

        public Dictionary<String, String> Properties
        {
            get;
            set;
        }
    }
}
