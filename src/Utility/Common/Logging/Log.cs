/*
 * Appends lines to a log file beside the program, filtered by the LoggingConfiguration last passed
 * to Initialize. Info and Debug check their flag before formatting with the invariant culture,
 * Error skips any level check, and all of them go through Write, which does nothing unless file
 * logging is on and lets one thread at a time append under a single lock.
 */
namespace BrariVan.Utility.Common.Logging
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Writes the program's log file, one line a message with its time and level.
    /// </summary>
    public static class Log
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Until Initialize is called every flag is false, so nothing is written, not even errors.
        /// </summary>
        private static LoggingConfiguration configuration = new LoggingConfiguration();

        public static void Initialize(LoggingConfiguration loggingConfiguration)
        {
            configuration = loggingConfiguration;
        }

        public static void Info(string format, params object[] args)
        {
            if (configuration.EnableInfoLogging)
            {
                Write("INFO", string.Format(CultureInfo.InvariantCulture, format, args));
            }
        }

        public static void Debug(string format, params object[] args)
        {
            if (configuration.EnableDebugLogging)
            {
                Write("DEBUG", string.Format(CultureInfo.InvariantCulture, format, args));
            }
        }

        /// <summary>
        /// Errors are written whatever the level flags say.
        /// </summary>
        public static void Error(Exception exception, string message)
        {
            Write("ERROR", message + Environment.NewLine + exception);
        }

        private static void Write(string level, string message)
        {
            if (!configuration.EnableFileLogging)
            {
                return;
            }

            // The name is rebuilt on each write, so a configuration passed to Initialize later
            // applies from the next line on.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configuration.LogFileRootName + ".log");
            lock (SyncRoot)
            {
                // The level is padded to five characters, so INFO is followed by two spaces before
                // the message; the time is local and carries milliseconds.
                File.AppendAllText(fileName, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
