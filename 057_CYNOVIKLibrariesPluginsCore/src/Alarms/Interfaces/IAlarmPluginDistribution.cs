using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces
{
    /// <summary>
    /// An alarm plugin that reports what it distributed, per monitor view, for the host to store.
    /// </summary>
    public interface IAlarmPluginDistribution : IAlarmPluginBase
    {
        AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }
}
