/*
 * Sets up log4net file logging in code and returns a logger for the caller to pass on, or null if
 * setup fails. The path is chosen and its folder created. A size-rolling file appender is then
 * attached to the root of the executing assembly's repository. Any exception is caught, noted in a
 * fallback file beside the executable, and turned into a null result.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace EndpointBridgeClient.Logging;

public static class LoggingConfiguration
{
    public static ILog? Configure(string? logPath)
    {
        try
        {
            // Determine log file path
            string logFilePath;

            // Null and empty both fall through to the default file in the application's base
            // directory.
            if (!string.IsNullOrEmpty(logPath))
            {
                // log4net resolves a relative path against the exe folder; the user means the
                // working directory.
                logFilePath = Path.GetFullPath(logPath);
            }
            else
            {
                // Default to application directory
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                logFilePath = Path.Combine(appDirectory, "endpoint_bridge_client.txt");
            }

            // Ensure the directory exists
            string? logDirectory = Path.GetDirectoryName(logFilePath);
            if (!string.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            var repository = LogManager.GetRepository(System.Reflection.Assembly.GetExecutingAssembly());
            var hierarchy = (Hierarchy)repository;

            var patternLayout = new PatternLayout
            {
                ConversionPattern = "%date{yyyy-MM-dd@HH:mm:ss.fff} %-5level %message%n"
            };
            // log4net components apply their properties only after ActivateOptions, so this call
            // and the appender's call must follow the initializers.
            patternLayout.ActivateOptions();

            // With size rolling at 10MB and two backups, at most three files exist: the fixed base
            // name plus two rolled copies.
            var fileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = logFilePath,
                Layout = patternLayout,
                MaxSizeRollBackups = 2, // Keep 2 rollback files
                MaximumFileSize = "10MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true, // Keep base file name constant
                LockingModel = new FileAppender.MinimalLock() // Allow concurrent access
            };

            fileAppender.ActivateOptions();

            hierarchy.Root.AddAppender(fileAppender);
            // All levels reach the file, and verbosity filtering happens in ConsoleLogger before
            // anything is logged.
            hierarchy.Root.Level = log4net.Core.Level.All;
            hierarchy.Configured = true;

            // Get a logger for this class
            var log = LogManager.GetLogger(repository.Name, typeof(LoggingConfiguration));
            log.Info($"Logging initialized. Log file: {logFilePath}");

            return log;
        }
        catch (Exception ex)
        {
            // Write to fallback location if possible
            try
            {
                string fallbackLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoint_bridge_client_error.txt");
                File.AppendAllText(fallbackLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ConfigureLogging failed: {ex.Message}\n{ex.StackTrace}\n\n");
            }
            catch { }
            // The empty catch keeps the fallback write from throwing, so Configure returns null
            // rather than failing.
            return null;
        }
    }
}
