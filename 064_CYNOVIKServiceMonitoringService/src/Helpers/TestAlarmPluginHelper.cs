/*
 * Runs one loaded alarm plugin against a test alarm so that its delivery can be checked.
 * TestAlarmPlugin finds the plugin whose id equals the caller's AlarmId and reloads the stored
 * alarm for that id. It builds an AlarmObject for the requested status from three system
 * parameters, then passes everything to DistributeAlarmHelper.TestAlarm with a stylesheet taken
 * from either the caller's alarm or the stored one. Every database manager it creates uses the
 * connection string from the constructor's settings and the constructor's user.
 */
namespace CYNOVIK.Service.MonitoringService.Helpers
{
    using CYNOVIK.Libraries.Core;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Plugins.Core.Alarms;
    using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
    using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
    using CYNOVIK.Service.MonitoringService.Models;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.Loggers;

    using System;
    using System.Linq;

    public class TestAlarmPluginHelper : Log4NetLogger
    {
        public TestAlarmPluginHelper(ref IServiceSettings settings, string _currentUser)
            : base(ref settings, "TestAlarmPluginHelper")
        {
            this._currentUser = _currentUser;
            // The explicit cast throws InvalidCastException when the settings are not an
            // ExtendedServiceSettings, so the helper cannot be built with plain settings.
            this._settings = (ExtendedServiceSettings)settings;
        }

        private string _currentUser;
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// The status chooses the alarm template, and the result is whatever the plugin test
        /// distribution returns; missing plugins or an unmatched id raise an exception instead.
        /// </summary>
        public AlarmDistribution TestAlarmPlugin(Alarm alarmIn, MonitorStatusCode status)
        {
            this.LogDebug("Entered TestAlarmPlugin", null);

            //Check for any AlarmPlugins.
            if (this._settings.AlarmPlugins == null)
            {
                this.LogError("No Alarm Plugins are loaded, can not execute Alarm Plugin test!", null);
                // Only a null list stops here; an empty list passes on and fails below as an
                // unmatched AlarmId.
                throw new Exception(string.Format("No Alarm Plugins are loaded, can not execute Alarm Plugin test!"));
            }

            // Create a Manager for get the correct settings for the ALARM attibutes.
            var alarmManager = new AlarmManager(this._settings.ConnectionString, _currentUser);
            // Both managers share the same connection string and user as the lookups that follow.
            var systemParameterManager = new SystemParameterManager(this._settings.ConnectionString, _currentUser);

            //Get the plugin from AlarmPlugins list based on the AlarmId (since it's the same).
            IAlarmPluginBase alarmPlugin = this._settings.AlarmPlugins.Where(ap => ap.AlarmPluginId == alarmIn.AlarmId.Value).FirstOrDefault();

            //Verify to see if a matching Alarm Plugin could be found!
            if (alarmPlugin == null)
            {
                // FirstOrDefault takes the first plugin with a matching id, so duplicate ids never
                // reach this branch; only a missing id does, and the message is both logged and
                // thrown.
                this.LogError(string.Format("The specified AlarmId '{0}' did not match with any of the existing Alarm Plugins", alarmIn.AlarmId.Value), null);

                throw new Exception(string.Format("The provided AlarmId '{0}' did not match with any of the existing Alarm Plugins", alarmIn.AlarmId.Value));
            }

            //Get the ALARM object for the PLUGIN (since it's the same).
            Alarm alarm = alarmManager.GetById(alarmPlugin.AlarmPluginId);

            // The alarm is reloaded from the database by id, so the caller's alarm contributes
            // only its id, stylesheet id and settings.
            this.LogInformation(string.Format("Alarm Plugin test AlarmId={0}, Name={1}, Description={2}.", alarm.AlarmId.Value, alarm.Name, alarm.Description), null);

            //Initialize a default AlarmObject.
            AlarmObject alarmObject;

            // The Value of each of these three parameters feeds whichever template is chosen
            // below.
            SystemParameter customerName = systemParameterManager.GetByKey(SystemParameterKeys.CustomerName);
            SystemParameter environmentName = systemParameterManager.GetByKey(SystemParameterKeys.EnvironmentName);
            SystemParameter version = systemParameterManager.GetByKey(SystemParameterKeys.Version);

            // The SystemParameter objects themselves are formatted, so this text depends on their
            // ToString.
            this.LogInformation(string.Format("Plugin test CustomerName={0}, EnvironmentName={1}, Version={2}", customerName, environmentName, version), null);
            
            // Initalize a new AlarmObject
            if (status == MonitorStatusCode.Error)
            {
                // Error, SourceError, SourceUnavailable and Warning each get their own template;
                // any other status value falls through to GetOkAlarm.
                alarmObject = AlarmObjectHelper.GetErrorAlarm(
                    environmentName.Value,
                    customerName.Value,
                    version.Value, _settings);
            }
            else if (status == MonitorStatusCode.SourceError)
            {
                alarmObject = AlarmObjectHelper.GetSourceErrorAlarm(
                    environmentName.Value,
                    customerName.Value,
                    version.Value, _settings);
            }
            else if (status == MonitorStatusCode.SourceUnavailable)
            {
                alarmObject = AlarmObjectHelper.GetUnavailableAlarm(
                    environmentName.Value,
                    customerName.Value,
                    version.Value, _settings);
            }
            else if (status == MonitorStatusCode.Warning)
            {
                alarmObject = AlarmObjectHelper.GetWarningAlarm(
                    environmentName.Value,
                    customerName.Value,
                    version.Value, _settings);
            }
            else
            {
                alarmObject = AlarmObjectHelper.GetOkAlarm(
                    environmentName.Value,
                    customerName.Value,
                    version.Value, _settings);
            }

            this.LogDebug(string.Format("Plugin test An alarm object has been initialized."), null);

            //Initialize the product status.
            var productStatus = new ProductStatus();
            // Test alarms report a product status that is never a trial.
            productStatus.IsTrial = false;
            
            //Update alarm object with product status.
            alarmObject.ProductStatus = productStatus;

            AlarmDistribution alarmDistribution = null;

            if(alarmPlugin != null)
            {
                //Determine the usage of the settings from the de-serialized Alarm ... or the settings from the database
                if ((alarmIn.Stylesheet == null && alarm.Stylesheet != null) || (alarmIn.Settings == null && alarm.Settings != null))
                {
                    // The stored alarm is used unchanged when the caller left out a stylesheet or
                    // settings that the database has. For example, if the caller sends settings
                    // but no stylesheet and a stored stylesheet exists, the stored settings are
                    // used too.
                    alarmDistribution = DistributeAlarmHelper.TestAlarm(alarmPlugin, alarm, alarmObject, DistributeAlarmHelper.CreateLightStylesheet(alarm.Stylesheet));
                    
                }
                else
                {
                    // Otherwise the caller's choice replaces both values: the stylesheet is
                    // reloaded by the caller's StylesheetId, the settings are copied, and a null
                    // from the caller clears the stored value.
                    if (alarmIn.Stylesheet != null) { alarm.Stylesheet = new StylesheetManager(this._settings.ConnectionString, _currentUser).GetById(alarmIn.Stylesheet.StylesheetId.Value); }
                    else { alarm.Stylesheet = null; };

                    if (alarmIn.Settings != null) { alarm.Settings = alarmIn.Settings; }
                    else { alarm.Settings = null; };

                    // Here alarm.Stylesheet may be null when the caller sent none.
                    alarmDistribution = DistributeAlarmHelper.TestAlarm(alarmPlugin, alarm, alarmObject, DistributeAlarmHelper.CreateLightStylesheet(alarm.Stylesheet));
                }
            }
            else
            {
                alarmDistribution = new AlarmDistribution() { Exception = new Exception("Could not find the alarm plugin") };
            }
            
            // This is the distribution built by TestAlarm for the chosen stylesheet and settings.
            return alarmDistribution;
        }
    }
}
