/*
 * Abstract base for alarm plugins that take options of their own per monitor view. It adds the
 * options, their schema and an update step to AlarmPluginBase, and its alarm and test calls take
 * the options beside the settings and return nothing.
 */
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// Base for alarm plugins with options per monitor view. Plugins derive from this
    /// class directly.
    /// </summary>
    public abstract class AlarmPluginSpecificOptions : AlarmPluginBase, IAlarmPluginSpecificOptions
    {
        public abstract string SpecificOptions { get; }
        public abstract string SpecificOptionsSchema { get; }
        public abstract bool UsingSpecificOptions { get; }
        /// <summary>
        /// Receives the stored options and returns them in this plugin's form; AlarmPluginSyncer
        /// saves whatever comes back.
        /// </summary>
        public abstract string UpdateSpecificOptions(string specificOptions);
        public abstract void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        public abstract void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }
}
