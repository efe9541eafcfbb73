/*
 * Wraps one filter text string read from the XML settings file.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    public class BizTalkFilter
    {
        public string Filter { get; set; }
    }
}
