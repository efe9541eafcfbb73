/*
 * Holds certificate settings: whether it is enabled, its source type, and a file path, a store or
 * an input value.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class Certificate
    {
        public Certificate()
        {
            Enabled = false;
            // A new instance starts disabled and gets its own Store object, so Store is not null
            // unless reassigned.
            Store = new global::CYNOVIK.MonitorAgent.WebServices.Models.Store();
        }

        public bool Enabled { get; set; }
        public SourceType SourceType { get; set; }
        public string File { get; set; }
        public Store Store { get; set; }
        public string Input { get; set; }
    }
}
