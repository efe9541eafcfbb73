/*
 * Name, base address and API key of one artifact. ArtifactExtensions keeps a JSON list of these in
 * a SystemParameter, and ApiConnection copies Uri and XApiKey from one.
 */
using System;
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Core
{
    public class Artifact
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

        public string XApiKey
        {
            get;
            set;
        }
    }
}
