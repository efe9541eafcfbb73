/*
 * Abstract base for alarm plugins. Subclasses supply the identity, settings and execution members
 * that IAlarmPlugin declares, while the base holds a settable AlarmPluginId and a helper that
 * finds a Settings folder next to a plugin assembly. GetSettingsPath<T> is generic, so a subclass
 * can pass its own type and have the folder resolved beside its own assembly file rather than
 * beside this library.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    public abstract class AlarmPlugin : IAlarmPlugin
    {
        #region protected fields

        protected Guid pluginGUID;

        #endregion

        #region Properties

        public abstract Guid PluginGUID { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string Version { get; }
        public abstract string Settings { get; }
        public abstract string SettingsSchema { get; }
        public abstract bool UsingStylesheet { get; }
        public abstract CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models.LightStylesheet Stylesheet { get; }
        /// <summary>
        /// Receives the alarm together with the stylesheet and settings to use; ExecuteTestAlarm
        /// below takes the same three arguments.
        /// </summary>
        public abstract void ExecuteAlarm(AlarmObject alarm, CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models.LightStylesheet stylesheet, string settings);
        public abstract void ExecuteTestAlarm(AlarmObject alarm, CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models.LightStylesheet stylesheet, string settings);
        public abstract string UpdateSettings(string settings);

        #endregion

        #region Public methods

        /// <summary>
        /// The one member with a concrete implementation here, and the only one callers can set, as
        /// the interface requires.
        /// </summary>
        public int AlarmPluginId { get; set; }

        #region protected virtual string GetSettingsPath()
        /// <summary>
        /// Returns the "Settings" directory beside the assembly that defines T, or throws if that
        /// directory is not there.
        /// </summary>
        protected virtual string GetSettingsPath<T>()
        {
            // CodeBase is a file URI, so UriBuilder is used to take its path part; that path is
            // URI-escaped (a space appears as %20), which is why it is unescaped after the file
            // name is stripped.
            UriBuilder uri = new UriBuilder(Assembly.GetAssembly(typeof(T)).CodeBase);
            string path = Uri.UnescapeDataString(Path.GetDirectoryName(uri.Path));
            path = Path.Combine(path, "Settings");

            try
            {
                // The FileNotFoundException thrown here is caught at once by the handler below, so
                // callers never see it directly.
                if (Directory.Exists(path) == false)
                    throw new FileNotFoundException(string.Format("Directory '{0}' does not exist or is not accessible. Tried path '{1}'.", "Settings", path));
            }
            catch (Exception msg)
            {
                // Every failure, including the missing folder, is traced and rethrown as a plain
                // Exception whose message carries the path and the original message; only the
                // inner text survives, not the original exception object.
                string error = string.Format("Failed to retreive directory '{0}'. Exception: {1}", path, msg.Message);
                Trace.WriteLine(error);
                throw new Exception(error);
            }

            return path;
        }
        #endregion

        #endregion
    }
}
