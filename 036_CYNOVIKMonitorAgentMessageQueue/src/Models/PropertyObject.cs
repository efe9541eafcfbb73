/*
 * Plain data object with no behaviour that uses public fields instead of properties.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.Models {

    public class PropertyObject {

        public string Name;

        public string Value;

        public string Description;

        public string URL;

        public bool Visible;
    }
}
