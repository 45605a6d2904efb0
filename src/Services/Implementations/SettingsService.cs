/*
 * Keeps one AppConfig in memory, loads it from a JSON file when constructed and writes it back
 * after the config raises PropertyChanged. Bursts of changes are merged by a one-shot timer that
 * fires after the debounce interval. Every file write runs through SaveCore or SaveRestoration
 * under a single-entry semaphore, using AtomicFileWriter. While the restoration flag set by
 * BeginRestoration is on, queued and timed saves are skipped and Dispose does nothing. Dispose
 * stops the timer, saves once more if a change is still pending, then frees the semaphore.
 */
using System.IO;
using System.Text.Json;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations;

public sealed class SettingsService : ISettingsService, IDisposable
{
    private readonly ILoggingService _logger;
    private readonly string _settingsPath;
    private readonly TimeSpan _saveDebounce;
    /// <summary>
    /// Allows one holder at a time and serializes every file write and every change to the
    /// restoration flag.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Guards timer creation, rescheduling and the disposing flags in QueueSave, CancelPendingSave
    /// and Dispose.
    /// </summary>
    private readonly object _timerGate = new();
    private Timer? _saveTimer;
    public AppConfig Config { get; private set; }

    /// <summary>
    /// Set to 1 by QueueSave and back to 0 after each successful write; Dispose reads it to decide
    /// whether a final save is needed.
    /// </summary>
    private int _savePending;
    private bool _disposing;
    private volatile bool _disposed;
    private volatile bool _restorationInProgress;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    public SettingsService(ILoggingService logger)
        : this(logger, null, null)
    {
    }

    internal SettingsService(
        ILoggingService logger,
        string? settingsPath,
        TimeSpan? saveDebounce)
    {
        _logger = logger;
        _settingsPath = settingsPath ?? GetDefaultSettingsPath();
        _saveDebounce = saveDebounce ?? TimeSpan.FromMilliseconds(500);
        // Config falls back to defaults when the file is missing or cannot be read or parsed.
        Load();
    }

    public void Load()
    {
        ThrowIfDisposed();

        AppConfig? loaded = null;
        bool shouldPersistMigration = false;
        bool preserveDamagedFile = false;
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                loaded = JsonSerializer.Deserialize<AppConfig>(json);
                if (loaded != null)
                {
                    // The version comes from the raw JSON, so a file without the property counts
                    // as version 1 whatever the deserialized object holds.
                    shouldPersistMigration = ApplyMigrations(loaded, GetStoredSchemaVersion(json));
                    if (shouldPersistMigration)
                        _logger.LogInfo("Configuration migrated: optional audio backups disabled; column preferences available.");
                }
                else
                {
                    // A file whose JSON is a literal null deserializes to null and is treated as
                    // damaged, so defaults are not written over it here.
                    preserveDamagedFile = true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            preserveDamagedFile = true;
            _logger.LogWarning($"Failed to load configuration. The existing file was left untouched: {ex.Message}");
        }

        ReplaceConfig(loaded ?? AppConfig.CreateDefault());
        // A damaged file is not replaced at this point, but the next property change queues a save
        // that overwrites it.
        if (shouldPersistMigration || (!File.Exists(_settingsPath) && !preserveDamagedFile))
            Save();
    }

    internal static bool ApplyMigrations(AppConfig config, int storedSchemaVersion)
    {
        // Example: stored version 2 sets EnableSafeSave to false and the version to 3, then
        // returns true; a stored version of 3 or higher is left unchanged and returns false.
        if (storedSchemaVersion >= 3)
            return false;

        // Schema v3 is a one-time migration for existing installations.
        config.EnableSafeSave = false;
        config.SettingsSchemaVersion = 3;
        return true;
    }

    public void Save()
    {
        ThrowIfDisposed();
        CancelPendingSave();
        SaveCore();
    }

    /// <summary>
    /// Saves a restore state while the monitored configuration events remain
    /// suppressed. Nested replacement and restoration under the write gate keep
    /// the observed preference set and the persisted set identical.
    /// </summary>
    internal void SaveRestoration(Action<AppConfig> change)
    {
        ThrowIfDisposed();
        CancelPendingSave();
        _writeGate.Wait();
        StoreRestorePreferences? before = null;
        // Unsubscribing first keeps the edits made by change from also queuing a timer-driven
        // save.
        Config.PropertyChanged -= Config_PropertyChanged;
        try
        {
            before = StoreRestorePreferences.Capture(Config);
            change(Config);
            var json = JsonSerializer.Serialize(Config, SerializerOptions);
            AtomicFileWriter.WriteAllText(_settingsPath, json);
            Interlocked.Exchange(ref _savePending, 0);
        }
        catch
        {
            // Puts the captured preferences back so that memory matches what the file still holds;
            // before is null only if Capture itself threw. Unlike SaveCore, this path lets
            // exceptions propagate and ignores the restoration flag.
            before?.Apply(Config, true);
            throw;
        }
        finally
        {
            Config.PropertyChanged += Config_PropertyChanged;
            _writeGate.Release();
        }
    }

    internal void BeginRestoration()
    {
        ThrowIfDisposed();
        CancelPendingSave();
        _writeGate.Wait();
        try
        {
            // The flag changes under the write gate, so a SaveCore that already holds the gate
            // finishes before a restoration starts.
            if (_restorationInProgress)
                throw new InvalidOperationException("RESTORE_BUSY");
            _restorationInProgress = true;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    internal void EndRestoration()
    {
        // Dispose returns early while the flag is set, so the semaphore is still usable here.
        _writeGate.Wait();
        try { _restorationInProgress = false; }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Restores the captured preferences in memory only: nothing is written and no save is queued.
    /// </summary>
    internal void ResetRestorationMemory(StoreRestorePreferences before)
    {
        CancelPendingSave();
        _writeGate.Wait();
        Config.PropertyChanged -= Config_PropertyChanged;
        try { before.Apply(Config, true); }
        finally
        {
            Config.PropertyChanged += Config_PropertyChanged;
            _writeGate.Release();
        }
    }

    internal string RestorationFilePath => _settingsPath;

    private void ReplaceConfig(AppConfig config)
    {
        // Config is null only during the first Load, which the constructor calls.
        if (Config != null)
            Config.PropertyChanged -= Config_PropertyChanged;

        Config = config;
        Config.PropertyChanged += Config_PropertyChanged;
    }

    private void Config_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => QueueSave();

    private void QueueSave()
    {
        lock (_timerGate)
        {
            if (_disposing || _disposed || _restorationInProgress)
                return;

            Interlocked.Exchange(ref _savePending, 1);
            // The timer is created dormant and rearmed on every call. With the 500 ms default,
            // changes 100 ms apart are written once, 500 ms after the last one.
            _saveTimer ??= new Timer(
                static state => ((SettingsService)state!).FlushScheduledSave(),
                this,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            _saveTimer.Change(_saveDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void FlushScheduledSave()
    {
        try
        {
            // Runs on a timer thread and waits on the same write gate as Save and Dispose.
            SaveCore();
        }
        catch (ObjectDisposedException)
        {
            // Dispose() performs one final deterministic save while no timer
            // callback can touch the freed semaphore.
        }
    }

    private void SaveCore()
    {
        _writeGate.Wait();
        try
        {
            // A skipped write leaves _savePending as it was.
            if (_disposed || _restorationInProgress)
                return;

            var json = JsonSerializer.Serialize(Config, SerializerOptions);
            AtomicFileWriter.WriteAllText(_settingsPath, json);
            Interlocked.Exchange(ref _savePending, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning($"Failed to save configuration atomically: {ex.Message}");
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private void CancelPendingSave()
    {
        lock (_timerGate)
        {
            // Stops a callback that has not yet fired; a callback already running is not stopped
            // and goes on to wait on the write gate.
            _saveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    private static int GetStoredSchemaVersion(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty(nameof(AppConfig.SettingsSchemaVersion), out var version) &&
               version.TryGetInt32(out int value)
            ? value
            : 1;
    }

    private static string GetDefaultSettingsPath() => Path.Combine(
        AppStoragePaths.DataRoot,
        "app_settings.json");

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SettingsService));
    }

    public void Dispose()
    {
        Timer? timer;
        lock (_timerGate)
        {
            // While a restoration runs, Dispose returns without saving or freeing anything, and
            // the service stays usable.
            if (_disposing || _disposed || _restorationInProgress)
                return;
            _disposing = true;
            _saveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            timer = _saveTimer;
            _saveTimer = null;
        }

        if (Config != null)
            Config.PropertyChanged -= Config_PropertyChanged;
        timer?.Dispose();

        // A timer callback still running either finds _disposed set and returns, or hits the
        // disposed semaphore and is caught in FlushScheduledSave.
        if (Volatile.Read(ref _savePending) != 0)
            SaveCore();

        _disposed = true;
        // Taking the gate once more lets a SaveCore or restoration call that still holds it finish
        // before the semaphore is disposed.
        _writeGate.Wait();
        _writeGate.Release();
        _writeGate.Dispose();
    }
}
