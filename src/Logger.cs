/*
 * Writes timestamped, tab-separated lines to a file whose name changes by day, falling back to one
 * fixed file when that write fails. A static accessor hands out a shared instance once settings
 * are configured. The level methods filter by the instance's threshold before a common writer
 * opens, appends and closes the file on every call.
 */
using System;
using System.IO;

namespace com.cydalix.authprovider
{
    public class Logger
    {
        /// <summary>
        /// Each line holds the local time in sortable form, the level name and the message,
        /// separated by tabs and ended with CRLF.
        /// </summary>
        private const string LOG_FORMAT = "{0:s}\t{1}\t{2}\r\n";

        /// <summary>
        /// Used as a format string: {0} is replaced by the date as year-month-day, so each day gets
        /// its own file.
        /// </summary>
        private readonly string logFile;

        private readonly string backupLogFile;

        private readonly LoggingLevel logLevel;

        private static Logger defaultLogger;

        public static Logger DefaultLogger
        {
            get
            {
                // Before configuration, a new Debug-level instance is returned on every call and
                // nothing is cached.
                if (!SwivelSettings.Configured)
                {
                    return new Logger(SwivelSettings.LogFile, LoggingLevel.Debug);
                }
                if (defaultLogger == null)
                {
                    SwivelSettings settings = SwivelSettings.SettingsFromConfiguration;
                    defaultLogger = new Logger(SwivelSettings.LogFile, settings.LogLevel);
                }
                return defaultLogger;
            }
        }

        public Logger(string location, LoggingLevel level)
        {
            this.logFile = location;
            this.logLevel = level;
            this.backupLogFile = "C:\\Users\\Public\\Documents\\SwivelAuthProvider.log";
        }

        public void LogDebug(string format, params object[] args)
        {
            if (logLevel == LoggingLevel.Debug)
            {
                Write(LoggingLevel.Debug, format, args);
            }
        }

        public void LogInfo(string format, params object[] args)
        {
            // Compares enum values numerically, so every level whose value is at least Info writes
            // here.
            if (logLevel >= LoggingLevel.Info)
            {
                Write(LoggingLevel.Info, format, args);
            }
        }

        public void LogError(string format, params object[] args)
        {
            if (logLevel != LoggingLevel.None)
            {
                Write(LoggingLevel.Error, format, args);
            }
        }

        private void Write(LoggingLevel level, string format, params object[] args)
        {
            DateTime now = DateTime.Now;
            string dateString = now.ToString("yyyy-MM-dd");
            string message = string.Format(format, args);

            try
            {
                using (StreamWriter sw = new StreamWriter(string.Format(this.logFile, dateString), true))
                {
                    sw.Write(LOG_FORMAT, now, level, message);
                }
            }
            catch
            {
                // Any failure on the daily file retries the same line on the backup path. If that
                // also fails, the line is dropped.
                try
                {
                    using (StreamWriter sw = new StreamWriter(string.Format(this.backupLogFile, dateString), true))
                    {
                        sw.Write(LOG_FORMAT, now, level, message);
                    }
                }
                catch
                {
                    // No support for logging
                }
            }
        }
    }
}
