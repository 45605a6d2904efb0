/*
 * Reads back a user-data export file, checks that it is one, and gives back the preferences and
 * library rows it holds. StoreRestorePreferences.Capture copies settings out of an AppConfig, and
 * Apply writes them back into one. Apply changes the quarantine folder only when the caller asks
 * it to, and CanRestoreLocation tells whether the saved folder passes AllowedOutputFolder.
 * StoreRestoreTrack turns each saved row back into an AudioFile with a status the caller picks.
 * ReadAsync rejects a wrong file with an IOException before any of these objects reach a caller.
 */
namespace LanriRel.Services.Implementations;

using System.Text.Json;
using LanriRel.Helpers;
using LanriRel.Models;

/// <summary>
/// The preferences that an export carries and a restore puts back.
/// </summary>
internal sealed class StoreRestorePreferences
{
    /// <summary>
    /// If a property is absent from the JSON, the deserializer leaves the initializer value in
    /// place, so an export without a language restores "es".
    /// </summary>
    public string Language { get; set; } = "es";
    public string PreferredKeyNotation { get; set; } = "";
    public int LowBitrateThreshold { get; set; }
    public bool RecursivelyScanFolders { get; set; }
    public bool EnableSafeSave { get; set; }
    public string QuarantineFolder { get; set; } = "";
    public string SmartFolderStructure { get; set; } = "";
    /// <summary>
    /// Both list properties are copied with a spread in Capture and Apply, so the snapshot and the
    /// config never share a list instance and a later edit to one does not show in the other.
    /// </summary>
    public List<string> LibraryColumns { get; set; } = [];
    public List<string> CustomMetadataTemplates { get; set; } = [];

    /// <summary>
    /// Takes a snapshot of the current settings, including the quarantine folder, which Apply may
    /// later leave out.
    /// </summary>
    internal static StoreRestorePreferences Capture(AppConfig config) => new()
    {
        Language = config.Language,
        PreferredKeyNotation = config.PreferredKeyNotation,
        LowBitrateThreshold = config.LowBitrateThreshold,
        RecursivelyScanFolders = config.RecursivelyScanFolders,
        EnableSafeSave = config.EnableSafeSave,
        QuarantineFolder = config.QuarantineFolder,
        SmartFolderStructure = config.SmartFolderStructure,
        LibraryColumns = [.. config.LibraryColumns],
        CustomMetadataTemplates = [.. config.CustomMetadataTemplates]
    };

    /// <summary>The quarantine folder is applied only with includeOutputLocation.</summary>
    internal void Apply(AppConfig config, bool includeOutputLocation)
    {
        // Every setting except the quarantine folder is overwritten unconditionally, so a restore
        // always replaces these values, even with empty strings.
        config.Language = Language;
        config.PreferredKeyNotation = PreferredKeyNotation;
        config.LowBitrateThreshold = LowBitrateThreshold;
        config.RecursivelyScanFolders = RecursivelyScanFolders;
        config.EnableSafeSave = EnableSafeSave;
        config.SmartFolderStructure = SmartFolderStructure;
        config.LibraryColumns = [.. LibraryColumns];
        config.CustomMetadataTemplates = [.. CustomMetadataTemplates];
        // Without includeOutputLocation the config keeps its current quarantine folder, and the
        // one in the export is ignored.
        if (includeOutputLocation) config.QuarantineFolder = QuarantineFolder;
    }
}

/// <summary>One library row of an export.</summary>
internal sealed class StoreRestoreTrack
{
    public string FilePath { get; set; } = "";
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public string? Genre { get; set; }
    public string? Year { get; set; }
    public string? Comment { get; set; }
    public double? Bpm { get; set; }
    public string? Key { get; set; }
    public double DurationSeconds { get; set; }
    public int Bitrate { get; set; }
    public int Energy { get; set; }
    public double? IntroCue { get; set; }
    public double? DropCue { get; set; }
    public double? BreakdownCue { get; set; }
    public double? OutroCue { get; set; }
    public DjTrackData? ImportedDjData { get; set; }

    /// <summary>
    /// FileName and Extension come from the stored path; for example, "/music/One.MP3" gives
    /// "One.MP3" and ".mp3". A negative duration such as -5 becomes TimeSpan.Zero through Math.Max.
    /// </summary>
    internal AudioFile CreateAudioFile(string status) => new()
    {
        FilePath = FilePath,
        FileName = Path.GetFileName(FilePath),
        Extension = Path.GetExtension(FilePath).ToLowerInvariant(),
        Title = Title, Artist = Artist, Album = Album, Genre = Genre, Year = Year, Comment = Comment,
        Bpm = Bpm, Key = Key, Duration = TimeSpan.FromSeconds(Math.Max(0, DurationSeconds)), Bitrate = Bitrate,
        Energy = Energy, IntroCue = IntroCue, DropCue = DropCue, BreakdownCue = BreakdownCue, OutroCue = OutroCue,
        ImportedDjData = ImportedDjData, Status = status
    };
}

/// <summary>What StoreDataExport.CreateJson wrote, read back.</summary>
internal sealed class StoreRestoreDocument
{
    /// <summary>
    /// ReadAsync compares Format exactly, with case, against the export marker, so the empty
    /// default fails validation when the JSON has no format.
    /// </summary>
    public string Format { get; set; } = "";
    public int SchemaVersion { get; set; }
    /// <summary>
    /// An explicit JSON null replaces these defaults with null, which is why ReadAsync checks the
    /// three collections and Preferences for null.
    /// </summary>
    public StoreRestorePreferences Preferences { get; set; } = new();
    public List<StoreRestoreTrack> Library { get; set; } = [];
    public List<DjLibraryImport> DjImports { get; set; } = [];
    /// <summary>
    /// Imports is the same list as DjImports, exposed read-only, not a copy.
    /// </summary>
    public IReadOnlyList<DjLibraryImport> Imports => DjImports;
    /// <summary>The quarantine folder can be restored only when it is an allowed output folder.</summary>
    public bool CanRestoreLocation => StoreUserDataRestore.AllowedOutputFolder(Preferences.QuarantineFolder);
}

internal static class StoreUserDataRestore
{
    /// <summary>
    /// This is 256 MiB, or 268,435,456 bytes; a file of exactly that size is still accepted.
    /// </summary>
    private const long MaxBytes = 256L * 1024 * 1024;

    /// <summary>
    /// A file that is too large, is not JSON, or is not a DJHelper-UserData export of schema 1
    /// fails with an IOException.
    /// </summary>
    internal static async Task<StoreRestoreDocument> ReadAsync(string path)
    {
        AppStoragePaths.EnsureNoRedirectingLinks(path);
        // The file is opened for asynchronous reads with a 64 KiB buffer. FileShare.Read lets
        // other readers in, but blocks writers while the document is parsed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        // The size check uses the stream length before any parsing, so an oversized file is
        // rejected without being read.
        if (stream.Length > MaxBytes) throw new IOException("The export is too large.");
        StoreRestoreDocument? document;
        try
        {
            // Case-insensitive matching lets "format" and "Format" bind to the same property.
            document = await JsonSerializer.DeserializeAsync<StoreRestoreDocument>(stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException ex)
        {
            // A JsonException is rewrapped so that callers only need to handle IOException, and
            // the parser error stays available as the inner exception.
            throw new IOException("The export is not valid JSON.", ex);
        }
        // Any one failure gives the same message. The check fails on a wrong marker, a schema
        // other than 1, a null collection, or a library entry that is null or has a blank path,
        // because track?.FilePath turns a null entry into a null path.
        if (document is null || document.Format != "DJHelper-UserData" || document.SchemaVersion != 1
            || document.Preferences is null || document.Library is null || document.DjImports is null
            || document.Library.Any(track => string.IsNullOrWhiteSpace(track?.FilePath)))
            throw new IOException("The file is not a DJHelper user data export.");
        return document;
    }

    /// <summary>
    /// A fully qualified folder without links, outside the program's own data and installation
    /// folders: the places an export may not be written to either.
    /// </summary>
    internal static bool AllowedOutputFolder(string folder) =>
        !string.IsNullOrWhiteSpace(folder) && StoreDataExport.IsAllowedDestination(Path.Combine(folder, "quarantine.json"),
            AppStoragePaths.DataRoot, AppContext.BaseDirectory, Path.Combine(AppStoragePaths.LocalRoot, "Packages"),
            AppStoragePaths.WebDataRoot);
}
