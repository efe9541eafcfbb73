using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    /// <summary>
    /// Base for alarm plugins that report what they distributed. Plugins derive from this
    /// class directly.
    /// </summary>
    public abstract class AlarmPluginDistribution : AlarmPluginBase, IAlarmPluginDistribution
    {
        public abstract AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        public abstract AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }
}
