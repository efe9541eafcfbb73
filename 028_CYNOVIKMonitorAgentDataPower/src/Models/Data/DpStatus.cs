namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// Where the appliance's status groups stand in its SNMP tree (the appliances' enterprise number,
    /// status branch). Every group's columns must print to OIDs of one length, as the work item cuts them so.
    /// </summary>
    public static class DpStatus
    {
        public const string Root = "1.3.6.1.4.1.14685.3.1";
    }
}
