/*
 * Routes messages from the rest of the client to the console, to a log4net logger, or to both,
 * filtered by a process-wide verbosity level. Initialize sets shared static state that every Write
 * method reads. The level check decides whether a call does anything at all. ShouldOutputToLog and
 * ShouldOutputToConsole then pick the targets independently. Console lines get a colored tag and
 * an optional local-time prefix, while the log4net entry gets the bare message because its own
 * layout stamps the date.
 */
using System;
using EndpointBridgeClient.Configuration;
using log4net;

namespace EndpointBridgeClient.Logging;

/// <summary>
/// Console logger with color support
/// </summary>
public static class ConsoleLogger
{
    /// <summary>
    /// Until Initialize runs, these defaults send Error and Essential messages to the console only,
    /// because logging starts disabled and no logger is set.
    /// </summary>
    private static ILog? _log;
    private static LogLevel _logLevel = LogLevel.Normal;
    private static OutputType _outputType = OutputType.Console;
    private static bool _logEnabled;
    private static bool _showTimestamps;

    /// <summary>
    /// Initializes console logging.
    /// </summary>
    public static void Initialize(bool logEnabled, ILog? log, LogLevel logLevel = LogLevel.Normal, OutputType outputType = OutputType.Console, bool showTimestamps = false)
    {
        _logEnabled = logEnabled;
        _log = log;
        _logLevel = logLevel;
        _outputType = outputType;
        _showTimestamps = showTimestamps;
    }

    /// <summary>
    /// Gets timestamp prefix if enabled.
    /// </summary>
    private static string GetTimestamp()
    {
        return _showTimestamps ? $"[{DateTime.Now:HH:mm:ss.fff}] " : "";
    }

    /// <summary>
    /// Set logger to use for all messages.
    /// </summary>
    public static void SetLogger(ILog log)
    {
        // Swaps the logger without touching the enabled flag, so entries reach it only if
        // Initialize was called with logEnabled true and an output type of Log or Both.
        _log = log;
    }

    private static bool ShouldOutputToConsole() => _outputType is OutputType.Console or OutputType.Both;
    /// <summary>
    /// The pattern binds first, so this reads as (Log or Both) and enabled and logger present; the
    /// null check is what makes the _log! dereferences below hold.
    /// </summary>
    private static bool ShouldOutputToLog() => _outputType is OutputType.Log or OutputType.Both && _logEnabled && _log != null;

    /// <summary>
    /// Prints error message in red.
    /// </summary>
    public static void WriteError(string message)
    {
        // Silent drops errors too, and this level check runs before either target is considered.
        if (_logLevel == LogLevel.Silent)
        {
            return;
        }

        if (ShouldOutputToLog())
        {
            _log!.Error(message);
        }

        if (ShouldOutputToConsole())
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(GetTimestamp() + "[ERROR] " + message);
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Prints essential message in gray/normal color (visible in all levels except Silent).
    /// </summary>
    public static void WriteEssential(string message)
    {
        if (_logLevel == LogLevel.Silent)
        {
            return;
        }

        if (ShouldOutputToLog())
        {
            _log!.Info(message);
        }

        if (ShouldOutputToConsole())
        {
            Console.WriteLine(GetTimestamp() + message);
        }
    }

    /// <summary>
    /// Prints warning message in yellow.
    /// </summary>
    public static void WriteWarning(string message)
    {
        // Warnings, like Info and Success messages, appear only at levels other than Silent and
        // Normal; at Normal, only errors and essential messages get through.
        if (_logLevel is LogLevel.Silent or LogLevel.Normal)
        {
            return;
        }

        if (ShouldOutputToLog())
        {
            _log!.Warn(message);
        }

        if (ShouldOutputToConsole())
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(GetTimestamp() + "[WARN] " + message);
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Prints informational message in cyan.
    /// </summary>
    public static void WriteInfo(string message)
    {
        if (_logLevel is LogLevel.Silent or LogLevel.Normal)
        {
            return;
        }

        if (ShouldOutputToLog())
        {
            _log!.Info(message);
        }

        if (ShouldOutputToConsole())
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(GetTimestamp() + "[INFO] " + message);
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Prints success message in green.
    /// </summary>
    public static void WriteSuccess(string message)
    {
        if (_logLevel is LogLevel.Silent or LogLevel.Normal)
        {
            return;
        }

        if (ShouldOutputToLog())
        {
            _log!.Info(message);
        }

        if (ShouldOutputToConsole())
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(GetTimestamp() + "[OK] " + message);
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Prints verbose message (only in verbose mode).
    /// </summary>
    public static void WriteVerbose(string message)
    {
        // This is the highest bar: only Verbose passes, and these messages go to log4net at Debug
        // level.
        if (_logLevel != LogLevel.Verbose)
        {
            return;
        }

        if (ShouldOutputToLog())
        {
            _log!.Debug(message);
        }

        if (ShouldOutputToConsole())
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine(GetTimestamp() + "[VERBOSE] " + message);
            Console.ResetColor();
        }
    }
}
