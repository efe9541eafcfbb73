namespace CYNOVIK.MonitorAgent.WindowsServices.Models
{
    /// <summary>
    /// One monitored Windows server in the agent's settings; the names are the ones the schema's
    /// fields bind to (SchemaJsonHelper).
    /// </summary>
    public class Server
    {
        public string Name { get; set; }

        public string Address { get; set; }

        public bool IncludeDisabledServices { get; set; }

        public bool IncludeManualServices { get; set; }

        public bool Ping { get; set; }
    }
}
