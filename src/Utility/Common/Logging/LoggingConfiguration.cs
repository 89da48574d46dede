namespace BrariVan.Utility.Common.Logging
{
    /// <summary>
    /// What <see cref="Log"/> writes and where.
    /// </summary>
    public class LoggingConfiguration
    {
        /// <summary>
        /// Start of the log file's name; the file is written beside the program.
        /// </summary>
        public string LogFileRootName { get; set; }

        public bool EnableFileLogging { get; set; }

        public bool EnableInfoLogging { get; set; }

        public bool EnableDebugLogging { get; set; }

        public bool EnableWarnLogging { get; set; }
    }
}
