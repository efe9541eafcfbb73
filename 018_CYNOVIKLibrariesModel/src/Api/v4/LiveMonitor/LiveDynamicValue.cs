/*
 * Pairs a resource dynamic value id with its string value for the live monitor.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.LiveMonitor
{
    public class LiveDynamicValue
    {
        public int ResourceDynamicValueId { get; set; }
        public string Value { get; set; }
    }
}
