/*
 * Writes each entry as one timestamped line. The lock keeps concurrent calls in this process from
 * interleaving, and each call creates the folder if needed before appending.
 */
using LanriRel.Helpers;
using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Appends timestamped lines to logs/djhelper.log under the data root. A log that cannot be
/// written never stops the program.
/// </summary>
public sealed class LoggingService : ILoggingService
{
    private readonly object _sync = new();
    private readonly string _logPath;

    /// <summary>
    /// The public constructor logs under AppStoragePaths.DataRoot; the internal one accepts any
    /// path.
    /// </summary>
    public LoggingService() : this(Path.Combine(AppStoragePaths.DataRoot, "logs", "djhelper.log")) { }

    internal LoggingService(string logPath) => _logPath = logPath;

    public void LogInfo(string message) => Write("INFO", message);
    public void LogWarning(string message) => Write("WARN", message);
    /// <summary>
    /// The exception's ToString, with its type, message and stack trace, follows the message on new
    /// lines.
    /// </summary>
    public void LogError(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                // The timestamp is local time in year-month-day hours:minutes:seconds.milliseconds
                // form.
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
