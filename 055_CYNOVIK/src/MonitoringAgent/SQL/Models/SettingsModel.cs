/*
 * Plain settings data: an environment, a settings string and a list of named connection strings
 * with provider names.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitoringAgent.SQL.Models
{
    public class SettingsModel
    {
        #region Public Members
        public string Environment { get; set; }
        public string Settings { get; set; }
        /// <summary>
        /// No initializer, so this stays null until assigned.
        /// </summary>
        public List<ConnectionString> ConnectionStrings { get; set; }
        #endregion
    }

    public class ConnectionString
    {
        #region Public Members
        public string Name { get; set; }
        public string Value { get; set; }
        public string ProviderName { get; set; }
        #endregion
    }
}
