/*
 * Appends one timestamped line for each entry to launcher.log; every level and both global
 * handlers end in Write, which shares one lock with Initialize. If the folder cannot be created,
 * the path stays null, each later write retries Initialize, and that line is dropped.
 */
using System.IO;
using GalmeLin.APP.Helpers;

namespace GalmeLin.APP.Services;

/// <summary>
/// The launcher's log: one line an entry, with its level and category, appended to
/// Logs\launcher.log under the local data folder. Safe from any thread; never throws.
/// </summary>
public static class AppLogger
{
    private static readonly object Sync = new();
    private static string? _logFile;
    private static bool _handlersRegistered;

    public static void Initialize()
    {
        lock (Sync)
        {
            if (_logFile != null)
            {
                return;
            }

            try
            {
                var directory = Path.Combine(PathHelper.DataDirectory, "Logs");
                // CreateDirectory does nothing when the folder already exists, so after a restart
                // the same file is reused and lines keep being appended.
                Directory.CreateDirectory(directory);
                _logFile = Path.Combine(directory, "launcher.log");
            }
            catch
            {
            }
        }
    }

    public static void RegisterGlobalHandlers()
    {
        lock (Sync)
        {
            if (_handlersRegistered)
            {
                return;
            }

            // The flag is set under the lock, but the handlers are attached after the lock is
            // released; the flag alone keeps a second call from attaching them again and logging
            // each crash twice.
            _handlersRegistered = true;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Error("Unhandled exception.", "GLOBAL", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Error("Unobserved task exception.", "GLOBAL", e.Exception);
    }

    public static void Debug(string message, string source = "APP") => Write("DEBUG", message, source, null);

    public static void Info(string message, string source = "APP") => Write("INFO", message, source, null);

    public static void Warning(string message, string source = "APP") => Write("WARN", message, source, null);

    public static void Error(string message, string source = "APP", Exception? exception = null)
        => Write("ERROR", message, source, exception);

    private static void Write(string level, string message, string source, Exception? exception)
    {
        try
        {
            Initialize();

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{source}] {message}";
            if (exception != null)
            {
                // The exception's ToString, stack trace included, follows on new lines, so one
                // entry can span several lines of the file.
                line += Environment.NewLine + exception;
            }

            // Appends from different threads go one at a time, so lines are not interleaved in the
            // file.
            lock (Sync)
            {
                if (_logFile != null)
                {
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                }
            }
        }
        catch
        {
        }
    }
}
