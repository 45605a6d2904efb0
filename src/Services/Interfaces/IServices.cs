/*
 * Declares the service contracts the view models and startup code use: settings, logging,
 * localization, updates, licensing, the workspace access gate, playback, folder scanning and audio
 * authenticity analysis. Implementations are supplied from elsewhere, so callers depend only on
 * these members. The two records carry the per-file and summary results of the authenticity file
 * operations.
 */
using System.Windows;
using LanriRel.Models;

namespace LanriRel.Services.Interfaces;

public interface ISettingsService
{
    AppConfig Config { get; }
}

public interface ILoggingService
{
    void LogInfo(string message);
    void LogWarning(string message);
    void LogError(string message, Exception exception);
}

public interface ILocalizationService
{
    void ChangeLanguage(string language);
}

public interface IUpdateService
{
    /// <summary>Returns true when startup must stop for an update.</summary>
    Task<bool> CheckForUpdatesOnStartupAsync(Window owner);
}

public interface ILicenseService
{
    LicenseState CurrentState { get; }
    bool CanUseApplication { get; }
    /// <summary>
    /// Raised with the new state, so subscribers do not need to read CurrentState again.
    /// </summary>
    event EventHandler<LicenseState> LicenseStateChanged;
    Task InitializeAsync();
    Task RefreshValidationAsync(bool force);
    /// <summary>Sends the key to the licence server and saves it only when the server accepts it.</summary>
    Task<LicenseState> ActivateAsync(string licenseKey);
    void OpenPurchasePage();
}

/// <summary>
/// Keeps the workspace locked until startup has completed and the licence allows use.
/// </summary>
public interface IApplicationAccessGate
{
    bool IsUnlocked { get; }
    event EventHandler<bool> AccessChanged;
    void Reset();
    void UpdateLicenseAccess(bool canUseApplication);
    /// <summary>
    /// Takes both startup facts in one call and returns whether the workspace ended up unlocked.
    /// </summary>
    bool CompleteStartup(bool hasTrackedFiles, bool canUseApplication);
}

public interface IAudioPlaybackService
{
    AudioFile? CurrentFile { get; }
    bool IsPlaying { get; }
    float Volume { get; set; }
    event EventHandler? PlaybackStateChanged;
    void Play(AudioFile file);
    /// <summary>Pauses a playing track or resumes a paused one.</summary>
    void TogglePause();
    void Stop();
    /// <summary>
    /// Stops playback only when the current file has the given path, so a file can be released
    /// before it is moved or deleted.
    /// </summary>
    void StopIfMatching(string path);
}

public interface IFileScannerService
{
    Task<IEnumerable<string>> ScanDirectoryAsync(string path, bool recursive, IProgress<string> progress, CancellationToken token);
    bool IsSupportedExtension(string path);
}

/// <summary>
/// Error is null when nothing went wrong. Destination names where the file went; the tests see
/// "Quarantine" both for moved files and for the failed one.
/// </summary>
public sealed record FileOperationResult(string FilePath, bool Success, string Destination, string? Error = null);

/// <summary>
/// In the tests a missing file counts as Skipped, and a file that already has the tag counts as
/// Unchanged.
/// </summary>
public sealed record TagOperationSummary(int Updated, int Unchanged, int Skipped, int Failed);

public interface ISpectralAuthenticityService
{
    /// <summary>
    /// The tests show the progress tuple reported once per file in input order, with a 1-based
    /// current index and the file name; a cancelled token throws OperationCanceledException.
    /// </summary>
    Task<IReadOnlyList<AudioAuthenticityResult>> AnalyzeBatchAsync(IReadOnlyList<string> filePaths,
        IProgress<(int current, int total, string fileName)> progress, CancellationToken token);
    string? FindDefaultFakinTheFunkDbPath();
    /// <summary>
    /// onTrack is called once for each row as it is read, so rows read before a failure have
    /// already been delivered when the task faults.
    /// </summary>
    Task ImportFakinTheFunkDbAsync(string dbPath, Action<AudioAuthenticityResult> onTrack, CancellationToken token);
    /// <summary>
    /// In the tests, on platforms other than Windows, a recycle-bin request falls back to moving
    /// the file into quarantineDir.
    /// </summary>
    Task<IReadOnlyList<FileOperationResult>> DeleteFilesAsync(IReadOnlyList<string> paths, bool preferRecycleBin, string quarantineDir);
    Task<IReadOnlyList<FileOperationResult>> QuarantineFilesAsync(IReadOnlyList<string> paths, string quarantineDir);
    Task<TagOperationSummary> TagFilesWithAuthenticityAsync(IReadOnlyList<AudioAuthenticityResult> results);
    Task ExportCsvReportAsync(string path, IEnumerable<AudioAuthenticityResult> results);
}
