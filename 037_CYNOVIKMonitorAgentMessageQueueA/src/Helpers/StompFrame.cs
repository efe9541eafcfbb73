/*
 * Holds one frame as StompConnection.ReadFrame builds it: the command, the headers with the first
 * value of any repeated name, and the raw body bytes.
 */
using System.Collections.Generic;
using System.Text;

namespace CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Helpers
{
    /// <summary>
    /// One STOMP frame read from the broker.
    /// </summary>
    public class StompFrame
    {
        public string Command { get; set; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public byte[] Body { get; set; }

        /// <summary>
        /// Decodes the body as UTF-8; a frame without a body gives an empty string.
        /// </summary>
        public string BodyText => Encoding.UTF8.GetString(Body ?? new byte[0]);

        public string Header(string name)
        {
            // Returns null for a header the frame lacks.
            return Headers.TryGetValue(name, out var value) ? value : null;
        }
    }
}
