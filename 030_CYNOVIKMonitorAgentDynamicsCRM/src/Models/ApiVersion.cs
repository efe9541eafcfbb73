namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// Versions of the CRM Web API a request is made against.
    /// </summary>
    public enum ApiVersion
    {
        v8_0,
        v8_1,
        v8_2,
        v9_0
    }
}
