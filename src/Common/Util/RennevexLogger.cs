using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Rennevex.Common.Util
{
    /// <summary>
    /// Static logger over Serilog. Calls made before Init are dropped.
    /// </summary>
    public static class RennevexLogger
    {
        public enum RennevexLoggerLevel
        {
            VERBOSE = 0,
            DEBUG = 1,
            INFO = 2,
            WARNING = 3,
            ERROR = 4
        }

        private static Logger logger;

        /// <summary>
        /// Opens a daily rolling file; "logs/app-.log" becomes logs/app-YYYYMMDD.log. A relative
        /// path is taken from the application base directory.
        /// </summary>
        public static void Init(string path, RennevexLoggerLevel level)
        {
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            }

            Logger newLogger = new LoggerConfiguration()
                .MinimumLevel.Is(ToSerilogLevel(level))
                // Unbuffered, so each line reaches the file as soon as it is written.
                .WriteTo.File(path, rollingInterval: RollingInterval.Day, buffered: false)
                .CreateLogger();

            // A second Init replaces the first logger and releases its file.
            Logger oldLogger = logger;
            logger = newLogger;
            oldLogger?.Dispose();
        }

        public static void DebugLog(string msg, string tag = "")
        {
            Write(LogEventLevel.Debug, msg, tag);
        }

        public static void InfoLog(string msg, string tag = "")
        {
            Write(LogEventLevel.Information, msg, tag);
        }

        public static void WarningLog(string msg, string tag = "")
        {
            Write(LogEventLevel.Warning, msg, tag);
        }

        public static void ErrorLog(string msg, string tag = "")
        {
            Write(LogEventLevel.Error, msg, tag);
        }

        public static Task DebugLogAsyn(string msg)
        {
            return Task.Run(() => DebugLog(msg));
        }

        private static void Write(LogEventLevel level, string msg, string tag)
        {
            Logger current = logger;
            if (current == null)
            {
                return;
            }
            string text = string.IsNullOrEmpty(tag) ? msg : $"[{tag}] {msg}";
            // The text goes in as a property so braces in it are not read as a template.
            current.Write(level, "{Text:l}", text);
        }

        private static LogEventLevel ToSerilogLevel(RennevexLoggerLevel level)
        {
            switch (level)
            {
                case RennevexLoggerLevel.VERBOSE:
                    return LogEventLevel.Verbose;
                case RennevexLoggerLevel.DEBUG:
                    return LogEventLevel.Debug;
                case RennevexLoggerLevel.WARNING:
                    return LogEventLevel.Warning;
                case RennevexLoggerLevel.ERROR:
                    return LogEventLevel.Error;
                default:
                    return LogEventLevel.Information;
            }
        }
    }
}
