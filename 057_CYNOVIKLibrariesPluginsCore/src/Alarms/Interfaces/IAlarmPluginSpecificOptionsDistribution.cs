/*
 * Has the same option members as IAlarmPluginSpecificOptions, but its alarm and test calls return
 * an AlarmDistribution. It derives only from IAlarmPluginBase, so a cast to
 * IAlarmPluginSpecificOptions fails for these plugins, and AlarmPluginSyncer tries both casts.
 */
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces
{
    /// <summary>
    /// An alarm plugin with per-view options that also reports what it distributed.
    /// </summary>
    public interface IAlarmPluginSpecificOptionsDistribution : IAlarmPluginBase
    {
        string SpecificOptions { get; }
        string SpecificOptionsSchema { get; }
        bool UsingSpecificOptions { get; }
        string UpdateSpecificOptions(string specificOptions);
        AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }
}
