using System;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// The members the plugin kinds with options or distribution share. Plugins derive from one of
    /// those kinds, never from this class: the host tells the kinds apart by a plugin's direct base
    /// class.
    /// </summary>
    public abstract class AlarmPluginBase : IAlarmPluginBase
    {
        public abstract Guid PluginGUID { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string Version { get; }
        public abstract int AlarmPluginId { get; set; }
        public abstract string Settings { get; }
        public abstract string SettingsSchema { get; }
        public abstract bool UsingStylesheet { get; }
        public abstract LightStylesheet Stylesheet { get; }
        public abstract string UpdateSettings(string settings);
    }
}
