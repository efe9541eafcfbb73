/*
 * Declares the logging calls that Log4NetLogger implements through log4net, one method per level,
 * each able to carry an exception with its message.
 */
using System;
using VALRITO.Models.Generic.Diagnostics;

namespace VALRITO.Libraries.Service.Loggers
{
    /// <summary>
    /// Writes entries to the service's diagnostic log.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Log4NetLogger sends All and Debug to LogDebug and any unlisted level to LogInformation.
        /// </summary>
        void Log(string message, LogLevel level = LogLevel.Information);

        /// <summary>
        /// Log4NetLogger drops these entries unless the settings have EnableDebugOutput set.
        /// </summary>
        void LogDebug(string message, Exception exception = null);

        void LogInformation(string message, Exception exception = null);

        void LogWarning(string message, Exception exception = null);

        void LogError(string message, Exception exception = null);

        void LogFatal(string message, Exception exception = null);
    }
}
