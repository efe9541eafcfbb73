using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// The BizTalk static values.
    /// </summary>
    public class BizTalkStaticValues : IValues
    {
        /// <summary>
        /// The port type map.
        /// </summary>
        public Dictionary<int, string> PortType = new Dictionary<int, string>()
        {
            { 0, "Receive" },
            { 1, "Send" }
        };
    }
}
