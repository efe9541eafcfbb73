/*
 * Holds one Mule instance's identity and access fields together with the resource and application
 * lists gathered for it and its polling and update state. SourceManager.GetSource flattens the
 * lists into the shared Source, and it waits while Updating is true. The coordinator sets
 * applicationIdOffset and reads PollingInterval when it starts a worker. Every list and runtime
 * value carries [JsonIgnore], so Newtonsoft serializes only the plain fields from Name through
 * Protocol.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models
{
    using CYNOVIK.Libraries.Contracts.DataContracts;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class MuleObject
    {
        #region Fields

        private string name;
        private string address;
        private int port;
        private string description;
        private string user;
        private string password;

        /// <summary>
        /// Each list starts null, and GetSource skips a null list instead of adding it.
        /// </summary>
        private IList<Resource> _servers;
        private IList<Resource> _serverApplications;
        private IList<Resource> _flows;
        private IList<Resource> _endPoints;
        private IList<Application> _applications;
        private IList<Resource> _connectors;
        private Protocol protocol;

        /// <summary>
        /// GetSource checks this flag in a loop and sleeps 50 ms for as long as it stays true.
        /// </summary>
        private bool _updating;
        private int _pollingInterval;
        private int _applicationIdOffset;

        #endregion Fields

        #region Properties

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string User
        {
            get { return user; }
            set { user = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public Protocol Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        [JsonIgnore]
        public IList<Resource> Servers
        {
            get { return _servers; }
            set { _servers = value; }
        }

        [JsonIgnore]
        public IList<Resource> ResourceApplications
        {
            get { return _serverApplications; }
            set { _serverApplications = value; }
        }

        [JsonIgnore]
        public IList<Application> Applications
        {
            get { return _applications; }
            set { _applications = value; }
        }

        [JsonIgnore]
        public IList<Resource> Flows
        {
            get { return _flows; }
            set { _flows = value; }
        }

        [JsonIgnore]
        public IList<Resource> EndPoints
        {
            get { return _endPoints; }
            set { _endPoints = value; }
        }

        [JsonIgnore]
        public IList<Resource> Connectors
        {
            get { return _connectors; }
            set { _connectors = value; }
        }

        [JsonIgnore]
        public bool Updating
        {
            get { return _updating; }
            set { _updating = value; }
        }

        /// <summary>
        /// The coordinator converts this value with TimeHelper.SecondsToMilliseconds and uses the
        /// result as the worker's interval.
        /// </summary>
        [JsonIgnore]
        public int PollingInterval
        {
            get { return _pollingInterval; }
            set { _pollingInterval = value; }
        }

        /// <summary>
        /// The coordinator assigns applicationCount * 10000 here before it adds the mule. The first
        /// new mule gets 10000 and the second gets 20000.
        /// </summary>
        [JsonIgnore]
        public int applicationIdOffset
        {
            get { return _applicationIdOffset; }
            set { _applicationIdOffset = value; }
        }

        #endregion Properties
    }
}
