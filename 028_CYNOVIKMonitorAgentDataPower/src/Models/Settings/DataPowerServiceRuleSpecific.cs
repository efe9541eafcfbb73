using CYNOVIK.MonitorAgent.DataPower.Models.Data;
namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// The states a named service is expected to be in.
    /// </summary>
    public class DataPowerServiceRuleSpecific
    {
        public string Name { get; set; }
        public string EventCode { get; set; }
        public DpStatusObjectStatusOpState? OpState { get; set; }
        public DpStatusObjectStatusAdminState? AdminState { get; set; }
        public DpObjectStatusConfigState? ConfigState { get; set; }
    }
}
