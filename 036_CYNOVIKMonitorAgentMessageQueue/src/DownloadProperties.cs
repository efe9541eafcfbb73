/*
 * Plain holder of three strings with no behaviour, and its property names are lowercase.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue
{
    public class DownloadProperties
    {
        public string identifier { get; set; }
        public string encoding { get; set; }

        public string formatterName { get; set; }
    }
}
