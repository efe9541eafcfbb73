/*
 * Describes one kind of event message by an integer id, a name and a URL, each held in a private
 * field behind a plain getter and setter.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
    /// <summary>
    /// describes a type of event message.
    /// </summary>
    public class EventMessageType
    {      
        // MessageTypeId
        private int _MessageTypeId;
        /// <summary>
        /// Defaults to 0 until set, and nothing here checks that ids are unique.
        /// </summary>
        public int MessageTypeId
        {
            get
            {
                return _MessageTypeId;
            }
            set
            {
                _MessageTypeId = value;
            }
        }

        // Name  
        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        // URL  
        private string _URL;
        /// <summary>
        /// Kept as a plain string and is neither validated nor parsed as a URI.
        /// </summary>
        public string URL
        {
            get
            {
                return _URL;
            }
            set
            {
                _URL = value;
            }
        }

    }
}
