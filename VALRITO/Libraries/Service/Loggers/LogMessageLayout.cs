using System.IO;
using log4net.Core;
using log4net.Layout;
using Newtonsoft.Json;
using VALRITO.Models.Generic.Diagnostics;

namespace VALRITO.Libraries.Service.Loggers
{
    /// <summary>
    /// Writes each log4net event as one line of JSON holding a LogMessage, the form that
    /// Log4NetLogger.GetLog reads back.
    /// </summary>
    public class LogMessageLayout : LayoutSkeleton
    {
        public LogMessageLayout()
        {
            // The exception is part of the JSON line, so the appender must not add it again.
            IgnoresException = false;
        }

        public override void ActivateOptions()
        {
        }

        public override void Format(TextWriter writer, LoggingEvent loggingEvent)
        {
            var message = new LogMessage
            {
                Date = loggingEvent.TimeStamp,
                Level = ToLogLevel(loggingEvent.Level),
                Logger = loggingEvent.LoggerName,
                Message = loggingEvent.RenderedMessage,
                Exception = loggingEvent.ExceptionObject == null ? null : loggingEvent.ExceptionObject.ToString()
            };
            writer.WriteLine(JsonConvert.SerializeObject(message));
        }

        private static LogLevel ToLogLevel(Level level)
        {
            if (level >= Level.Fatal)
                return LogLevel.Fatal;
            if (level >= Level.Error)
                return LogLevel.Error;
            if (level >= Level.Warn)
                return LogLevel.Warning;
            if (level >= Level.Info)
                return LogLevel.Information;
            return LogLevel.Debug;
        }
    }
}
