/*
 * Starts the language loader by setting up file logging with info, debug and warning output,
 * logging the process id and command line, and then running the loader form until it closes.
 */
namespace BrariVan.Application.LanguageLoader
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    using BrariVan.Utility.Common.Logging;

    /// <summary>
    /// The application's main class.
    /// </summary>
    internal static class LanguageLoader
    {
        private const string LogFileName = "LanguageLoader";
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [System.STAThread]
        private static void Main()
        {
            // Logging is set up before anything else, so the startup line and everything the form
            // later logs go to the log file rooted at LogFileName.
            var loggingInitialization = new LoggingConfiguration();
            loggingInitialization.LogFileRootName = LogFileName;
            loggingInitialization.EnableFileLogging = true;
            loggingInitialization.EnableInfoLogging = true;
            loggingInitialization.EnableDebugLogging = true;
            loggingInitialization.EnableWarnLogging = true;
            Log.Initialize(loggingInitialization);
            Log.Info("Starting LanguageLoader (PID: {0}), Command line: {1}", Process.GetCurrentProcess().Id, Environment.CommandLine);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LanguageLoaderForm());
        }
    }
}
