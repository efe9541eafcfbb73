namespace CYNOVIK.MonitorAgent.Mule.Models.Settings
{
    /// <summary>
    /// Both values start null and are stored as given, without any validation.
    /// </summary>
    public class MuleConfig
    {
        /// <summary>
        /// User text description of the MULE system
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// URI for the MULE management API
        /// </summary>
        public string Address
        {
            get;
            set;
        }
    }
}
