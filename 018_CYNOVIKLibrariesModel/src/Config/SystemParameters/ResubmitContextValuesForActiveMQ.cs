using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.SystemParameters
{
    /// <summary>
    /// Defines the constants or parameters used for resubmitting a message for messages with specific context values extracted from the message body.
    /// </summary>
    public class ResubmitContextValuesForActiveMQ
    {
        /// <summary>
        /// The message type ids the resubmit rule applies to.
        /// </summary>
        public List<int> MessageTypeIds { get; set; }
        public string KeyRegEx { get; set; }
        /// <summary>
        /// The index of the capture group in KeyRegEx that holds the key; group 0 is the whole
        /// match.
        /// </summary>
        public int KeyGroup { get; set; }
    }
}
