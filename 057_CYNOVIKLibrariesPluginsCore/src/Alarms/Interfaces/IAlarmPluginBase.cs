using System;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces
{
    /// <summary>
    /// What every kind of alarm plugin shares: the host loads, registers and finds plugins through
    /// these members, then runs them through the interface of their kind.
    /// </summary>
    public interface IAlarmPluginBase
    {
        Guid PluginGUID { get; }
        string Name { get; }
        string Description { get; }
        string Version { get; }
        int AlarmPluginId { get; set; }
        string Settings { get; }
        string SettingsSchema { get; }
        bool UsingStylesheet { get; }
        LightStylesheet Stylesheet { get; }
        string UpdateSettings(string settings);
    }
}
