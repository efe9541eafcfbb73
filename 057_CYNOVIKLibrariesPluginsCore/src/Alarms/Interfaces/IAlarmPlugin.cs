/*
 * Contract an alarm plugin exposes: identity and version text, a settings string with its schema,
 * an optional stylesheet, and entry points that send a real or test alarm for an AlarmObject.
 */
using System;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces
{
    public interface IAlarmPlugin : IAlarmPluginBase
    {
        Guid PluginGUID { get; }
        string Name { get; }
        string Description { get; }
        string Version { get; }
        /// <summary>
        /// The only member here with a setter.
        /// </summary>
        int AlarmPluginId { get; set; }
        string Settings { get; }
        string SettingsSchema { get; }
        bool UsingStylesheet { get; }
        LightStylesheet Stylesheet { get; }
        string UpdateSettings(string settings);
        void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }
}
