using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces
{
    /// <summary>
    /// An alarm plugin with options of its own per monitor view, passed beside the settings.
    /// </summary>
    public interface IAlarmPluginSpecificOptions : IAlarmPluginBase
    {
        string SpecificOptions { get; }
        string SpecificOptionsSchema { get; }
        bool UsingSpecificOptions { get; }
        string UpdateSpecificOptions(string specificOptions);
        void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }
}
