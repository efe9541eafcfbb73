/*
 * Runs a configured alarm through its plugin, either for real or as a test, and records what the
 * plugin reports back. SendAlarm and TestAlarm pick the plugin's calling shape from its direct
 * base class and pass it the alarm's settings, plus its specific options where the shape takes
 * them. CreateLightStylesheet builds the stylesheet argument those calls receive. SaveHistory
 * takes the AlarmDistribution that the distribution-capable shapes return and turns its entries
 * for one monitor view into stored notifications and log lines.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
using log4net;
using System;
using System.Linq;

namespace CYNOVIK.Service.MonitoringService.Helpers {
    internal class DistributeAlarmHelper {
        private static ILog log = LogManager.GetLogger("DistributeAlarmHelper");

        /// <summary>
        /// Chooses one of four ExecuteAlarm overloads by comparing the plugin's direct base type
        /// with the four plugin base classes.
        /// </summary>
        internal static AlarmDistribution SendAlarm(IAlarmPluginBase alarmPlugin, Alarm alarm, AlarmObject alarmObject, LightStylesheet lightStylesheet) {
            Type type = alarmPlugin.GetType();
            Type alarmPluginBase = typeof(AlarmPlugin);
            Type alarmPluginBaseBaseSpecific = typeof(AlarmPluginSpecificOptions);

            Type alarmPluginBaseDistribution = typeof(AlarmPluginDistribution);
            Type alarmPluginBaseBaseSpecificDistribution = typeof(AlarmPluginSpecificOptionsDistribution);
            AlarmDistribution alarmDistribution = null;

            // Only the immediate base class is compared. A plugin that derives from one of these
            // bases through an intermediate class matches none of the branches and ends in the
            // ArgumentException below.
            if (type.BaseType == alarmPluginBase) {
                (alarmPlugin as IAlarmPlugin)
                    .ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (type.BaseType == alarmPluginBaseBaseSpecific) {
                (alarmPlugin as IAlarmPluginSpecificOptions)
                    .ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else if (type.BaseType == alarmPluginBaseDistribution) {
                // Only the two distribution bases produce a result; the first two branches run the
                // plugin and discard nothing because their ExecuteAlarm returns no distribution.
                alarmDistribution = (alarmPlugin as IAlarmPluginDistribution)
                    .ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (type.BaseType == alarmPluginBaseBaseSpecificDistribution) {
                alarmDistribution = (alarmPlugin as IAlarmPluginSpecificOptionsDistribution)
                    .ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else
                throw new ArgumentException(String.Format("Alarm plugin of type {0}, is not known and no alarm could be distributed", type.BaseType.FullName));

            // Null for the AlarmPlugin and AlarmPluginSpecificOptions shapes, so callers must
            // accept a null distribution; SaveHistory does.
            return alarmDistribution;
        }

        /// <summary>
        /// Same base-type dispatch as SendAlarm, but calls ExecuteTestAlarm and uses its own
        /// exception message for unknown plugin bases.
        /// </summary>
        internal static AlarmDistribution TestAlarm(IAlarmPluginBase alarmPlugin, Alarm alarm, AlarmObject alarmObject, LightStylesheet lightStylesheet) {
            Type type = alarmPlugin.GetType();

            Type alarmPluginBase = typeof(AlarmPlugin);
            Type alarmPluginBaseBaseSpecific = typeof(AlarmPluginSpecificOptions);
            Type alarmPluginBaseDistribution = typeof(AlarmPluginDistribution);
            Type alarmPluginBaseBaseSpecificDistribution = typeof(AlarmPluginSpecificOptionsDistribution);
            AlarmDistribution alarmDistribution = null;

            if (type.BaseType == alarmPluginBase) {
                (alarmPlugin as IAlarmPlugin)
                    .ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (type.BaseType == alarmPluginBaseBaseSpecific) {
                (alarmPlugin as IAlarmPluginSpecificOptions)
                    .ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else if (type.BaseType == alarmPluginBaseDistribution) {
                alarmDistribution = (alarmPlugin as IAlarmPluginDistribution)
                    .ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (type.BaseType == alarmPluginBaseBaseSpecificDistribution) {
                alarmDistribution = (alarmPlugin as IAlarmPluginSpecificOptionsDistribution)
                    .ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else
                throw new ArgumentException(String.Format("Alarm plugin of type {0}, is not known and no alarm could be distributed for testing", type.BaseType.FullName));

            return alarmDistribution;
        }

        /// <summary>
        /// A null stylesheet gives null. Otherwise the template text goes into exactly one of XSLT
        /// or Liquid, chosen by TemplateType.
        /// </summary>
        internal static LightStylesheet CreateLightStylesheet(Stylesheet stylesheet) {
            if (stylesheet != null) {
                if (stylesheet.TemplateType == StylesheetTemplateType.XSLT)
                    return new LightStylesheet {
                        Name = stylesheet.Name,
                        Description = stylesheet.Description,
                        XSLT = stylesheet.Template
                    };

                
                    // Any TemplateType other than XSLT is treated as Liquid, including values
                    // added to the enum later.
                    return new LightStylesheet {
                        Name = stylesheet.Name,
                        Description = stylesheet.Description,
                        Liquid = stylesheet.Template
                    };

            }
            return null;
        }

        /// <summary>
        /// Does nothing for a null distribution. For each history entry that names this monitor
        /// view, it stores a notification under the given correlation id and then writes the same
        /// entry to the log.
        /// </summary>
        internal static void SaveHistory(DistributedNotificationManager distributedNotificationManager, AlarmDistribution alarmDistribution, MonitorView monitorView, Alarm alarm, Guid correlationId) {
            if (alarmDistribution != null)
                foreach (var history in alarmDistribution.History.Where(h => h.MonitorViewIds.Any(monitorViewId => monitorViewId == monitorView.MonitorViewId.Value))) {
                    var text = $"MonitorViewId: {monitorView.MonitorViewId} [AlarmHistory] {history.LogDateTime} - {history.LogText}";

                    // StatusCode is converted by numeric value, so AlarmHistoryStatusCode and
                    // NotificationStatusCode must keep matching underlying numbers.
                    var distributedNotification = new DistributedNotification {
                        NotificationType = NotificationType.Alarm,
                        MonitorViewId = monitorView.MonitorViewId.Value,
                        AlarmId = alarm.AlarmId,
                        LogDateTime = history.LogDateTime,
                        LogText = history.LogText,
                        StatusCode = (NotificationStatusCode)history.StatusCode
                    };

                    // The insert happens before logging, so a failing insert stops the loop and
                    // leaves later entries neither stored nor logged.
                    distributedNotificationManager.Insert(distributedNotification, correlationId);


                    // Only INFORMATION, WARNING and ERROR are logged. Any other status code is
                    // still stored by the insert above but produces no log line.
                    switch (history.StatusCode) {
                        case AlarmHistoryStatusCode.INFORMATION:
                            log.Info(text);
                            break;
                        case AlarmHistoryStatusCode.WARNING:
                            log.Warn(text);
                            break;
                        case AlarmHistoryStatusCode.ERROR:
                            log.Error(text);
                            break;
                        default:
                            break;
                    }
                }
        }
    }
}
