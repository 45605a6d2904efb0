/*
 * Moves DJ collection data between external files and the shared library. Import reads a file with
 * the reader that matches its extension, keeps the result in the DjImportStore, and copies tags
 * and cues onto library rows with the same path. Export builds an XML collection from the current
 * rows plus the playlists of every stored import, then writes it to disk. The relay commands show
 * the dialogs and turn the results or caught errors into StatusText and Warnings.
 */
using System.Collections.ObjectModel;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Interfaces;
using Microsoft.Win32;

namespace LanriRel.ViewModels;

/// <summary>
/// Imports DJ collections (Rekordbox XML, M3U, Serato) into the library and exports the library
/// as a Rekordbox collection.
/// </summary>
public partial class LibraryConverterViewModel : ObservableObject
{
    private readonly LibraryViewModel _library;
    private readonly ILoggingService _logger;
    /// <summary>
    /// The store outlives a single import: Export reads every saved import from it to bring back
    /// their playlists.
    /// </summary>
    private readonly DjImportStore _store;

    public ObservableCollection<DjLibrarySource> DetectedSources { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();

    [ObservableProperty] private DjLibrarySource? _selectedSource;
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// The public constructor uses the shared default store; the internal one lets tests pass a
    /// store at a temporary path.
    /// </summary>
    public LibraryConverterViewModel(LibraryViewModel library, ILoggingService logger)
        : this(library, logger, DjImportStore.Default)
    {
    }

    internal LibraryConverterViewModel(LibraryViewModel library, ILoggingService logger, DjImportStore store)
    {
        _library = library;
        _logger = logger;
        _store = store;
    }

    /// <summary>Rekordbox for .xml, M3U for .m3u and .m3u8, Serato for "database V2" and crates.</summary>
    internal static DjLibraryImport Read(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xml" => DjCollectionReader.ReadRekordbox(path),
        ".m3u" or ".m3u8" => DjCollectionReader.ReadM3u(path),
        _ => SeratoLibraryReader.Read(path)
    };

    /// <summary>
    /// Reads and stores the collection, then puts its tags and cues on the library rows of the
    /// same path. Returns the import and how many rows it updated.
    /// </summary>
    internal async Task<(DjLibraryImport Import, int Applied)> ImportAsync(string path)
    {
        // Parsing is synchronous, so it runs on the thread pool. The await then resumes on the
        // caller's context before the library rows are touched.
        var import = await Task.Run(() => Read(path));
        // The import is saved before any row changes, and nothing is saved or applied if Read
        // throws.
        _store.Save(import);
        int applied = 0;
        foreach (var track in import.Tracks)
        {
            // Paths are matched without case, and the first matching row wins. Tracks with no
            // library row are skipped, but they stay in the saved import.
            var file = _library.AudioFiles.FirstOrDefault(f => string.Equals(f.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase));
            if (file is null) continue;
            DjImportStore.Apply(file, track);
            // The count is of updated rows, not of tracks read; the test collection has 2 tracks
            // and 1 matching row, which gives 1.
            applied++;
        }
        return (import, applied);
    }

    /// <summary>Writes the library with the playlists of the stored imports. Returns the track count.</summary>
    internal int Export(string path)
    {
        // The rows are copied into a list first, so the returned count matches exactly what was
        // handed to the writer.
        var files = _library.AudioFiles.ToList();
        // The playlists come from every stored import, including one saved moments earlier by
        // ImportAsync.
        var document = DjCollectionWriter.BuildRekordbox(files, _store.Read().SelectMany(import => import.Playlists));
        // The document is serialized to memory first, so the complete bytes exist before
        // AtomicFileWriter.WriteAllBytes touches the destination.
        using var buffer = new MemoryStream();
        document.Save(buffer);
        AtomicFileWriter.WriteAllBytes(path, buffer.ToArray());
        return files.Count;
    }

    [RelayCommand]
    private async Task ImportFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Rekordbox XML (*.xml)|*.xml|M3U (*.m3u;*.m3u8)|*.m3u;*.m3u8|Serato (database V2, *.crate)|database V2;*.crate|*.*|*.*"
        };
        // ShowDialog returns a nullable bool, and the import runs only when it is true, meaning
        // the user confirmed.
        if (dialog.ShowDialog() == true) await ImportAndReportAsync(dialog.FileName);
    }

    [RelayCommand]
    private void DetectSerato()
    {
        // The list is rebuilt from scratch on each detection, and the first source is preselected.
        // A status is written only when nothing is found, so an earlier status stays when sources
        // exist.
        DetectedSources.Clear();
        foreach (var source in SeratoLibraryReader.Detect()) DetectedSources.Add(source);
        SelectedSource = DetectedSources.FirstOrDefault();
        if (SelectedSource is null) StatusText = LocalizationHelper.GetString("Conv_NoneFound", "No se encontraron bibliotecas Serato.");
    }

    [RelayCommand]
    private async Task ImportDetected()
    {
        // This does nothing when no source is selected, for example after a detection that found
        // none.
        if (SelectedSource is not null) await ImportAndReportAsync(SelectedSource.Path);
    }

    [RelayCommand]
    private void ExportRekordbox()
    {
        var dialog = new SaveFileDialog
        {
            FileName = "rekordbox-collection.xml",
            DefaultExt = ".xml",
            Filter = "Rekordbox XML (*.xml)|*.xml"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            int count = Export(dialog.FileName);
            StatusText = string.Format(LocalizationHelper.GetString("Conv_ExportDone", "{0} pistas exportadas a {1}."), count, dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Rekordbox export failed.", ex);
            StatusText = ex.Message;
        }
    }

    /// <summary>A file that is not a collection shows the reader's message.</summary>
    private async Task ImportAndReportAsync(string path)
    {
        // Clearing first means the list shows only the latest attempt's warnings, and it stays
        // empty after a failed import.
        Warnings.Clear();
        try
        {
            var (import, applied) = await ImportAsync(path);
            foreach (var warning in import.Warnings) Warnings.Add(warning);
            StatusText = string.Format(LocalizationHelper.GetString("Conv_ImportResult", "{0} pistas y {1} playlists importadas; {2} pistas de la biblioteca actualizadas."),
                import.Tracks.Count, import.Playlists.Count, applied);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogWarning($"DJ collection import failed: {ex.Message}");
            StatusText = ex.Message;
        }
    }
}
