using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.Diagnostics;

namespace VALRITO.Libraries.Service.Loggers
{
    /// <summary>
    /// Logs through log4net into the service's diagnostic log: "diagnostic.log.json" in the
    /// program's folder, one JSON LogMessage per line, rolled at 10 MB into
    /// "diagnostic.log.json.1" to ".9". The file appender is set up by the first logger created,
    /// unless log4net was configured already. Debug entries are written only while the settings
    /// have EnableDebugOutput set.
    /// </summary>
    public class Log4NetLogger : ILog
    {
        public const string LogFileName = "diagnostic.log.json";

        private const int MaxSizeRollBackups = 9;

        private static readonly object configureLock = new object();

        private readonly IServiceSettings loggerSettings;

        private readonly log4net.ILog log;

        /// <summary>
        /// loggerName names the entries' source; by default it is the class's full name.
        /// </summary>
        public Log4NetLogger(ref IServiceSettings settings, string loggerName = null)
        {
            Configure();
            loggerSettings = settings;
            log = LogManager.GetLogger(typeof(Log4NetLogger).Assembly, loggerName ?? GetType().FullName);
        }

        private static string LogFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogFileName); }
        }

        private static void Configure()
        {
            lock (configureLock)
            {
                var repository = LogManager.GetRepository(typeof(Log4NetLogger).Assembly);
                if (repository.Configured)
                    return;

                var appender = new RollingFileAppender
                {
                    File = LogFilePath,
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaximumFileSize = "10MB",
                    MaxSizeRollBackups = MaxSizeRollBackups,
                    StaticLogFileName = true,
                    Layout = new LogMessageLayout()
                };
                appender.ActivateOptions();
                BasicConfigurator.Configure(repository, appender);
            }
        }

        public void Log(string message, LogLevel level = LogLevel.Information)
        {
            switch (level)
            {
                case LogLevel.All:
                case LogLevel.Debug:
                    LogDebug(message);
                    break;
                case LogLevel.Warning:
                    LogWarning(message);
                    break;
                case LogLevel.Error:
                    LogError(message);
                    break;
                case LogLevel.Fatal:
                    LogFatal(message);
                    break;
                default:
                    LogInformation(message);
                    break;
            }
        }

        public void LogDebug(string message, Exception exception = null)
        {
            if (loggerSettings != null && loggerSettings.EnableDebugOutput)
                log.Debug(message, exception);
        }

        public void LogInformation(string message, Exception exception = null)
        {
            log.Info(message, exception);
        }

        public void LogWarning(string message, Exception exception = null)
        {
            log.Warn(message, exception);
        }

        public void LogError(string message, Exception exception = null)
        {
            log.Error(message, exception);
        }

        public void LogFatal(string message, Exception exception = null)
        {
            log.Fatal(message, exception);
        }

        /// <summary>
        /// Searches the diagnostic log files, newest entry first. Entries are kept when their
        /// level is at least logLevel, their date lies within from and to (each bound optional)
        /// and, when filter is not empty, their message, exception or logger contains it (any
        /// letter case). page counts from 1 and holds numberOfItems entries.
        /// </summary>
        public List<LogMessage> GetLog(int page, int numberOfItems, LogLevel? logLevel, DateTime? from, DateTime? to, string filter)
        {
            var messages = new List<LogMessage>();
            // The oldest backup is read first, so the list ends with the newest entry.
            for (int backup = MaxSizeRollBackups; backup >= 0; backup--)
            {
                var path = backup == 0 ? LogFilePath : string.Format("{0}.{1}", LogFilePath, backup);
                if (File.Exists(path))
                    messages.AddRange(ReadLogFile(path));
            }

            IEnumerable<LogMessage> result = Enumerable.Reverse(messages);
            if (logLevel.HasValue)
                result = result.Where(m => m.Level >= logLevel.Value);
            if (from.HasValue)
                result = result.Where(m => m.Date >= from.Value);
            if (to.HasValue)
                result = result.Where(m => m.Date <= to.Value);
            if (!string.IsNullOrEmpty(filter))
                result = result.Where(m => Contains(m.Message, filter) || Contains(m.Exception, filter) || Contains(m.Logger, filter));

            return result.Skip((page - 1) * numberOfItems).Take(numberOfItems).ToList();
        }

        private static IEnumerable<LogMessage> ReadLogFile(string path)
        {
            var messages = new List<LogMessage>();
            // The file may be open for writing by the appender.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A line that is not a log entry (for example one still being written) is
                    // skipped.
                    try
                    {
                        var message = JsonConvert.DeserializeObject<LogMessage>(line);
                        if (message != null)
                            messages.Add(message);
                    }
                    catch (JsonException)
                    {
                    }
                }
            }

            return messages;
        }

        private static bool Contains(string text, string filter)
        {
            return text != null && text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
