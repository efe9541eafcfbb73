namespace CYNOVIK.Libraries.MonitorAgents
{
    /// <summary>
    /// App.config keys the monitor agents read.
    /// </summary>
    public static class MonitorAgentSettingKeys
    {
        /// <summary>
        /// The appSetting naming the agent's JSON settings file (VerifyIfSettingsFileExists's default).
        /// </summary>
        public const string SettingsFileKeyName = "SettingsFile";
    }
}
