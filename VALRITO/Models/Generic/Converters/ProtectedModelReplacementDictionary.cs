using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace VALRITO.Models.Generic.Converters
{
    /// <summary>
    /// The masked texts and their values taken from the "ProtectedValues" object of a settings
    /// model's JSON (see IProtectedModel); empty when the JSON has none.
    /// </summary>
    public class ProtectedModelReplacementDictionary : Dictionary<string, string>
    {
        public ProtectedModelReplacementDictionary(string json)
        {
            var protectedValues = JObject.Parse(json).GetValue("ProtectedValues", StringComparison.OrdinalIgnoreCase) as JObject;
            if (protectedValues == null)
                return;

            foreach (var protectedValue in protectedValues.Properties())
                this[protectedValue.Name] = (string)protectedValue.Value;
        }
    }
}
