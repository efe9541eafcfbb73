using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// Base for alarm plugins with options per monitor view that report what they distributed. Plugins derive from this
    /// class directly.
    /// </summary>
    public abstract class AlarmPluginSpecificOptionsDistribution : AlarmPluginBase, IAlarmPluginSpecificOptionsDistribution
    {
        public abstract string SpecificOptions { get; }
        public abstract string SpecificOptionsSchema { get; }
        public abstract bool UsingSpecificOptions { get; }
        public abstract string UpdateSpecificOptions(string specificOptions);
        public abstract AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        public abstract AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }
}
