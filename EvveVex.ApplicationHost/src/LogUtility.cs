/*
 * Configures log4net from a log4net.config file in the application base directory, writing that
 * file from an embedded default when it is absent. Before configuring, it publishes the log folder
 * and log file name as log4net global properties. These come from the hosted application's
 * additional parameters, with defaults when they are missing.
 */
using System;
using System.IO;
using EvveVex.ApplicationHost.Properties;
using EvveVex.Model;
using log4net;

namespace EvveVex.ApplicationHost
{
    internal static class LogUtility
    {
        private static bool _isInitialised;
        private const string LogFilesPathParameter = "LogPath";
        private const string LogFileNameParameter = "LogFile";
        private const string DefaultLogPath = "Logs";
        internal const string LogPathApplicationParameter = "logUtility.logPath";
        internal const string LogFileSuffixApplicationParameter = "logUtility.logFileSuffix";
        

        private static void InitialiseGlobalProperties (HostedApplicationParameters parameters)
        {
            // A missing path falls back to Logs and a missing suffix to an empty string. For
            // example, the name Server with suffix -2 gives Server-2.log, and with no suffix gives
            // Server.log.
            if (!parameters.AdditionalParameters.TryGetValue (LogPathApplicationParameter, out var logFilesPath))
                logFilesPath = DefaultLogPath;
            GlobalContext.Properties[LogFilesPathParameter] = logFilesPath;

            if (!parameters.AdditionalParameters.TryGetValue (LogFileSuffixApplicationParameter, out var logFileNameSuffix))
                logFileNameSuffix = "";
            GlobalContext.Properties[LogFileNameParameter] = $"{parameters.Name}{logFileNameSuffix}.log";
        }

        internal static void Init (HostedApplicationParameters parameters)
        {
            // Repeat calls are skipped only while the repository is still configured. If the
            // repository has been reset, configuration runs again.
            if (_isInitialised && LogManager.GetRepository ().Configured)
                return;

            InitialiseGlobalProperties (parameters);
            var logConfigFile = new FileInfo (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "log4net.config"));
            // An existing file is left untouched, so local edits to it are kept.
            if (!logConfigFile.Exists)
            {
                using (var streamWriter = new StreamWriter (logConfigFile.FullName))
                {
                    streamWriter.WriteLine (Resources.Log4NetConfig);
                }
            }
            // ConfigureAndWatch reloads the settings whenever the file changes.
            log4net.Config.XmlConfigurator.ConfigureAndWatch (logConfigFile);
            _isInitialised = true;
        }

        /// <summary>
        /// Configures log4net for the application host, writing its log to
        /// <paramref name="logFilesPath"/>.
        /// </summary>
        internal static void Init (string logFilesPath, string logFileSuffix)
        {
            // Wraps the values in parameters named after the host so both overloads share one
            // path. The other arguments are not read by the logging setup.
            var parameters = new HostedApplicationParameters (ApplicationHostUtility.ApplicationName, null, null, null, TimeSpan.Zero);
            parameters.AdditionalParameters[LogPathApplicationParameter] = logFilesPath;
            parameters.AdditionalParameters[LogFileSuffixApplicationParameter] = logFileSuffix;
            Init (parameters);
        }
    }
}
