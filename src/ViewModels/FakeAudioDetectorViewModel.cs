/*
 * Runs a WPF screen that checks audio files for authenticity and lets the user act on the results.
 * The scan commands collect file paths from the library, a chosen folder or chosen files and send
 * them to the authenticity service. Each result is merged into Results by file path and copied
 * onto the matching library track. A default collection view over Results filters rows by
 * FilterMode and SearchText; the selection and move commands use that filtered view, while the
 * counters are always recomputed from the whole collection. IsScanning and IsUpdatingFiles
 * together block the scan, import, move, tag and export commands through CanExecuteActions, and
 * _scanCts only exists while a scan or import is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LanriRel.Models;
using LanriRel.Helpers;
using LanriRel.Services.Interfaces;

namespace LanriRel.ViewModels;

public partial class FakeAudioDetectorViewModel : ObservableObject
{
    /// <summary>
    /// Does the analysis, the database import, file moves, tagging and CSV export; this view model
    /// only handles the UI state around those calls.
    /// </summary>
    private readonly ISpectralAuthenticityService _authenticityService;
    /// <summary>
    /// Shared library view model. Its AudioFiles are searched to copy results onto tracks and to
    /// find tracks for playback, and moved tracks are removed from it.
    /// </summary>
    private readonly LibraryViewModel _libraryVM;
    private readonly ILoggingService _logger;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Used to stop playback of files before they are moved, and to play previews.
    /// </summary>
    private readonly IAudioPlaybackService _playbackService;
    /// <summary>
    /// Created at the start of a scan or import, then disposed and set to null in that operation's
    /// finally block, so CancelScan does nothing when no operation is running.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    // ==========================================
    // SOURCE OF TRUTH
    // ==========================================
    [ObservableProperty]
    private ObservableCollection<AudioAuthenticityResult> _results = new ObservableCollection<AudioAuthenticityResult>();

    // Default/fallback single-focus result for playback
    [ObservableProperty]
    private AudioAuthenticityResult? _selectedResult;

    // ==========================================
    // UI STATES
    // ==========================================
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanLibraryCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportFakinTheFunkCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuarantineSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(TagSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCsvReportCommand))]
    [NotifyPropertyChangedFor(nameof(IsNotScanning))]
    [NotifyPropertyChangedFor(nameof(CanExecuteActions))]
    private bool _isScanning;
    /// <summary>
    /// Inverse of IsScanning for bindings; it is refreshed through the NotifyPropertyChangedFor
    /// attribute on _isScanning.
    /// </summary>
    public bool IsNotScanning => !IsScanning;

    /// <summary>
    /// True while files are being moved or tagged. Like IsScanning, each change makes every gated
    /// command re-check CanExecute, so their buttons turn off during file operations.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanLibraryCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportFakinTheFunkCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuarantineSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(TagSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCsvReportCommand))]
    [NotifyPropertyChangedFor(nameof(CanExecuteActions))]
    private bool _isUpdatingFiles;

    /// <summary>
    /// Number of selected rows in the whole Results collection, including rows the filter hides.
    /// </summary>
    [ObservableProperty]
    private int _selectedCount;

    /// <summary>
    /// Percentage from 0 to 100, worked out from the progress reports in RunScanInternal.
    /// </summary>
    [ObservableProperty]
    private double _progressValue;

    // KPIs / Counters
    [ObservableProperty]
    private int _totalScannedCount;

    [ObservableProperty]
    private int _fakeCount;

    [ObservableProperty]
    private int _verifiedCount;

    [ObservableProperty]
    private int _darkMasterCount;

    [ObservableProperty]
    private int _corruptCount;

    [ObservableProperty]
    private int _inconclusiveCount;

    /// <summary>
    /// Sum of WastedStorageMb over all results, rounded to one decimal in RecalculateCounters.
    /// </summary>
    [ObservableProperty]
    private double _totalWastedStorageMb;

    // Current Filter State
    [ObservableProperty]
    private string _filterMode = "All"; // All, FakeOnly, DarkOnly, VerifiedOnly, InconclusiveOnly

    /// <summary>
    /// Case-insensitive substring matched against four result fields; empty or whitespace-only text
    /// turns the search filter off.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The view must be refreshed by hand, because the filter predicate reads FilterMode and the
    /// collection view does not watch that property.
    /// </summary>
    partial void OnFilterModeChanged(string value)
    {
        _filteredView?.Refresh();
        UpdateSelectedCount();
    }

    /// <summary>
    /// Same reason as for FilterMode: each change of the search text runs the predicate again over
    /// every row.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _filteredView?.Refresh();
        UpdateSelectedCount();
    }

    [ObservableProperty]
    private string _selectedCountText = "0 seleccionadas";

    [ObservableProperty]
    private string _progressText = "Listo para escanear. Haz clic en 'Escanear Biblioteca' o 'Importar Fakin\\' The Funk'.";

    // Filtered view for UI binding
    private ICollectionView? _filteredView;
    /// <summary>
    /// Views should bind here rather than to Results so the filter applies. It is the default view
    /// of Results, so rows added to or removed from Results appear here.
    /// </summary>
    public ICollectionView? FilteredResults => _filteredView;

    public LibraryViewModel LibraryVM => _libraryVM;
    /// <summary>
    /// Shared gate for every command that scans, imports, moves, tags or exports; both flags must
    /// be false.
    /// </summary>
    public bool CanExecuteActions => !IsScanning && !IsUpdatingFiles;

    public FakeAudioDetectorViewModel(
        ISpectralAuthenticityService authenticityService,
        LibraryViewModel libraryVM,
        ILoggingService logger,
        ISettingsService settingsService,
        IAudioPlaybackService playbackService)
    {
        _authenticityService = authenticityService;
        _libraryVM = libraryVM;
        _logger = logger;
        _settingsService = settingsService;
        _playbackService = playbackService;

        // Initialize collection view for real-time filtering
        _filteredView = System.Windows.Data.CollectionViewSource.GetDefaultView(Results);
        // From here on the view runs the predicate for each item; later changes to the mode or the
        // search text reach it through the Refresh calls in the change handlers.
        _filteredView.Filter = FilterPredicate;
    }

    private bool FilterPredicate(object obj)
    {
        // Any object that is not a result is hidden.
        if (obj is not AudioAuthenticityResult item) return false;

        // 1. Filter by selection/status type
        bool matchesMode = FilterMode switch
        {
            "FakeOnly" => item.Status == AuthenticityStatus.FakeUpscaled,
            "DarkOnly" => item.Status == AuthenticityStatus.DarkMasterAnalog,
            "VerifiedOnly" => item.Status == AuthenticityStatus.VerifiedReal,
            "InconclusiveOnly" => item.Status == AuthenticityStatus.SuspiciousOrInconclusive,
            _ => true
        };

        // The mode is checked first, and any FilterMode not listed in the switch, such as "All",
        // matches every status. Example: with "FakeOnly", a VerifiedReal row is rejected here
        // before the search text is looked at.
        if (!matchesMode) return false;

        // 2. Filter by search text
        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        // A match in any one of the four fields keeps the row. Example: the search "mp3" keeps a
        // row whose container format contains "MP3", even if its file name does not.
        return item.FileName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
               item.VerdictText.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
               item.ContainerFormat.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
               item.EstimatedCodecOrigin.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    // ==========================================
    // COMANDOS DE ESCANEO
    // ==========================================

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private async Task ScanLibrary()
    {
        // Uses the library's processing targets, skipping those whose status is "Corrupto" and any
        // whose file no longer exists on disk.
        var filePaths = _libraryVM.GetProcessingTargets()
            .Where(f => f.Status != "Corrupto" && File.Exists(f.FilePath))
            .Select(f => f.FilePath)
            .ToList();

        // With nothing to scan, the user sees a message and no scan state is touched.
        if (filePaths.Count == 0)
        {
            AppDialog.Show("La biblioteca está vacía o no tiene archivos legibles. Carga música primero.", "Detector de Audio Inflado", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunScanInternal(filePaths);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private async Task ScanFolder()
    {
        // The folder scan runs through every subfolder, so picking a top-level folder checks its
        // whole tree.
        var dialog = new OpenFolderDialog
        {
            Title = "Seleccionar carpeta para auditar espectro y bitrates reales"
        };

        if (dialog.ShowDialog() == true)
        {
            string folder = dialog.FolderName;
            // The set ignores case, so ".MP3" and ".Mp3" count as audio extensions.
            var audioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".mp3", ".wav", ".flac", ".aif", ".aiff", ".m4a", ".aac", ".ogg", ".opus", ".wma"
            };

            // Gather files in background thread
            var paths = await Task.Run(() =>
            {
                // With IgnoreInaccessible, folders that cannot be read are skipped instead of
                // throwing in the middle of the enumeration.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, ReturnSpecialDirectories = false };
                // Runs on a thread-pool thread so a large folder tree does not freeze the UI; the
                // await then resumes on the UI thread before the scan starts.
                return Directory.EnumerateFiles(folder, "*.*", options)
                                .Where(p => audioExts.Contains(Path.GetExtension(p)))
                                .ToList();
            });

            // An empty result ends the command with a message, before IsScanning is set.
            if (paths.Count == 0)
            {
                AppDialog.Show("No se encontraron archivos de audio en la carpeta seleccionada.", "Detector de Audio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await RunScanInternal(paths);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private async Task ScanFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar pistas para auditar",
            Multiselect = true,
            Filter = "Archivos de Audio|*.mp3;*.wav;*.flac;*.aif;*.aiff;*.m4a;*.ogg;*.opus;*.wma|Todos los archivos|*.*"
        };

        // Cancelling the dialog or choosing nothing leaves everything unchanged.
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            await RunScanInternal(dialog.FileNames.ToList());
        }
    }

    /// <summary>
    /// Shared scan pipeline. It sets IsScanning, which disables the gated commands, creates the
    /// cancellation source, waits for the batch analysis and then merges the results. Every caller
    /// passes a non-empty list.
    /// </summary>
    private async Task RunScanInternal(List<string> filePaths)
    {
        IsScanning = true;
        _scanCts = new CancellationTokenSource();
        ProgressValue = 0;
        ProgressText = $"Iniciando análisis espectral forense de {filePaths.Count} archivos...";

        try
        {
            // A Progress<T> created on the UI thread sends each report back to that thread, so the
            // handler can set bound properties directly. Example: the report (25, 200, name) sets
            // ProgressValue to 12.5.
            var progress = new Progress<(int current, int total, string fileName)>(report =>
            {
                ProgressValue = (double)report.current / report.total * 100.0;
                ProgressText = $"Analizando espectro ({report.current}/{report.total}): {report.fileName}";
            });

            // Results are merged only after the whole batch returns, so a cancelled scan adds
            // nothing and the earlier rows stay as they were.
            var batchResults = await _authenticityService.AnalyzeBatchAsync(filePaths, progress, _scanCts.Token);

            // Populate / update in-place without clearing earlier results
            foreach (var res in batchResults)
            {
                // Attaches the selection handler so ticking this row updates SelectedCount.
                RegisterItemEvents(res);

                // Update logic with smart merging: if FilePath exists, replace or add
                var existing = Results.FirstOrDefault(r => r.FilePath.Equals(res.FilePath, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    int index = Results.IndexOf(existing);
                    // Setting by index replaces the row at its current position instead of moving
                    // it to the end.
                    Results[index] = res;
                }
                else
                {
                    Results.Add(res);
                }

                // Sync with LibraryVM so the global library preserves authenticity status
                var matchingFile = _libraryVM.AudioFiles.FirstOrDefault(f => f.FilePath.Equals(res.FilePath, StringComparison.OrdinalIgnoreCase));
                if (matchingFile != null)
                {
                    matchingFile.IsFakeUpscaled = res.Status == AuthenticityStatus.FakeUpscaled;
                    matchingFile.EstimatedRealBitrate = res.EstimatedBitrateKbps;
                    // Set new analysis properties
                    matchingFile.SpectralCutoffKhz = res.SpectralCutoffKhz;
                    matchingFile.AuthenticityVerdict = res.VerdictText;
                }
            }

            // Counters and the selected count are recomputed once after the whole batch, not once
            // per item.
            RecalculateCounters();
            UpdateSelectedCount();
            ProgressText = $"Análisis completado: {batchResults.Count} pistas procesadas. ({FakeCount} falsos detectados)";
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan only changes the status text; rows from earlier scans are kept.
            ProgressText = "Análisis detenido por el usuario.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Error durante el escaneo espectral", ex);
            ProgressText = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation or error, so the gated commands turn back on and
            // CancelScan has nothing left to cancel.
            IsScanning = false;
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>
    /// This command has no CanExecute gate, so it stays available while a scan or import runs.
    /// </summary>
    [RelayCommand]
    private void CancelScan()
    {
        _scanCts?.Cancel();
    }

    // ==========================================
    // COMANDOS DE IMPORTACIÓN (FAKIN' THE FUNK)
    // ==========================================

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private async Task ImportFakinTheFunk()
    {
        // Looks first for the database at a default location; the user is asked to pick a file
        // only when none is found or the file is missing.
        string? dbPath = _authenticityService.FindDefaultFakinTheFunkDbPath();
        if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
        {
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar base de datos de Fakin' The Funk (fakinthefunk.db3)",
                Filter = "Base SQLite Fakin' The Funk (*.db3;*.sqlite;*.db)|*.db3;*.sqlite;*.db|Todos los archivos|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                dbPath = dialog.FileName;
            }
            else
            {
                // Closing the dialog ends the command before any state changes.
                return;
            }
        }

        // Uses IsScanning and _scanCts the same way a scan does, so the same commands are disabled
        // and CancelScan acts on the import.
        IsScanning = true;
        _scanCts = new CancellationTokenSource();
        ProgressValue = 0;
        ProgressText = "Importando base de datos de Fakin' The Funk...";

        try
        {
            int count = 0;
            var importedList = new List<AudioAuthenticityResult>();

            // The callback runs once for each imported track. Tracks are gathered in importedList
            // instead of being added to Results straight away.
            await _authenticityService.ImportFakinTheFunkDbAsync(dbPath, track =>
            {
                RegisterItemEvents(track);
                importedList.Add(track);
                count++;
            }, _scanCts.Token);

            // Clear and fill once the import is complete
            Results.Clear();
            // Results was cleared just above, so an import replaces every earlier result instead
            // of merging by path as a scan does. Rows are only added after the whole import has
            // returned.
            foreach (var track in importedList)
            {
                Results.Add(track);

                // Copies the result onto the matching library track, as a scan does.
                var matchingFile = _libraryVM.AudioFiles.FirstOrDefault(f => f.FilePath.Equals(track.FilePath, StringComparison.OrdinalIgnoreCase));
                if (matchingFile != null)
                {
                    matchingFile.IsFakeUpscaled = track.Status == AuthenticityStatus.FakeUpscaled;
                    matchingFile.EstimatedRealBitrate = track.EstimatedBitrateKbps;
                    matchingFile.SpectralCutoffKhz = track.SpectralCutoffKhz;
                    matchingFile.AuthenticityVerdict = track.VerdictText;
                }
            }

            RecalculateCounters();
            UpdateSelectedCount();
            // count equals the number of callbacks; the N0 format adds thousands separators.
            ProgressText = $"¡Éxito! Se importaron {count:N0} pistas desde Fakin' The Funk ({FakeCount:N0} fakes detectados).";
        }
        catch (Exception ex)
        {
            _logger.LogError("Error importando base de Fakin' The Funk", ex);
            ProgressText = "Error importando Fakin' The Funk: " + ex.Message;
        }
        finally
        {
            // Turns the commands back on and releases the cancellation source, whatever the
            // outcome.
            IsScanning = false;
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    // ==========================================
    // COMANDOS DE SELECCIÓN
    // ==========================================

    private void RegisterItemEvents(AudioAuthenticityResult item)
    {
        // Removing the handler first means calling this again for the same item still leaves only
        // one handler.
        item.PropertyChanged -= OnItemPropertyChanged;
        item.PropertyChanged += OnItemPropertyChanged;
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes matter here; other property changes on a row are ignored.
        if (e.PropertyName == nameof(AudioAuthenticityResult.IsSelected))
        {
            UpdateSelectedCount();
        }
    }

    /// <summary>
    /// Counts every selected row in Results, whatever the filter shows. The singular text is used
    /// only when exactly one row is selected, so zero uses the plural form.
    /// </summary>
    public void UpdateSelectedCount()
    {
        SelectedCount = Results.Count(r => r.IsSelected);
        SelectedCountText = SelectedCount == 1 ? "1 seleccionada" : $"{SelectedCount} seleccionadas";
    }

    [RelayCommand]
    public void SelectVisible()
    {
        // ToList takes a copy of the visible rows before the loop changes them. Rows hidden by the
        // filter keep their current selection.
        foreach (var item in FilteredResults!.Cast<AudioAuthenticityResult>().ToList())
        {
            item.IsSelected = true;
        }
        UpdateSelectedCount();
    }

    [RelayCommand]
    public void SelectAllFakes()
    {
        // Visible fakes become selected and every other visible row is deselected; rows hidden by
        // the filter are left as they are.
        foreach (var item in FilteredResults!.Cast<AudioAuthenticityResult>().ToList())
        {
            item.IsSelected = (item.Status == AuthenticityStatus.FakeUpscaled);
        }
        UpdateSelectedCount();
    }

    [RelayCommand]
    public void DeselectAll()
    {
        // Unlike the other selection commands, this clears every row, including rows the filter
        // hides.
        foreach (var item in Results)
        {
            item.IsSelected = false;
        }
        UpdateSelectedCount();
    }

    [RelayCommand]
    public void InvertSelection()
    {
        // Flips only the visible rows. Example: if 3 of 10 visible rows are selected, 7 are
        // selected afterwards.
        foreach (var item in FilteredResults!.Cast<AudioAuthenticityResult>().ToList())
        {
            item.IsSelected = !item.IsSelected;
        }
        UpdateSelectedCount();
    }

    /// <summary>
    /// With true this matches SelectVisible; with false it clears only the visible rows.
    /// </summary>
    public void ToggleSelectAllVisible(bool select)
    {
        foreach (var item in FilteredResults!.Cast<AudioAuthenticityResult>().ToList())
        {
            item.IsSelected = select;
        }
        UpdateSelectedCount();
    }

    // ==========================================
    // ACCIONES SOBRE ARCHIVOS
    // ==========================================

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private Task DeleteSelected()
    {
        // Asks for the recycle bin; the confirmation text tells the user that the quarantine
        // folder is the fallback if recycling fails.
        return ConfirmMoveSelectedAsync(preferRecycleBin: true);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private Task QuarantineSelected()
    {
        // Moves straight into the quarantine folder without trying the recycle bin.
        return ConfirmMoveSelectedAsync(preferRecycleBin: false);
    }

    /// <summary>
    /// Collects the selected visible rows, builds a confirmation message, and moves the files only
    /// after the user answers Yes.
    /// </summary>
    private async Task ConfirmMoveSelectedAsync(bool preferRecycleBin)
    {
        // Re-checks the gate for calls that do not go through the command's CanExecute.
        if (!CanExecuteActions) return;

        // Only selected rows that pass the current filter are moved; selected rows hidden by the
        // filter are counted below and stay where they are.
        var checkedItems = FilteredResults!.Cast<AudioAuthenticityResult>().Where(row => row.IsSelected).ToList();
        string title = preferRecycleBin
            ? LocalizationHelper.GetString("Fake_Recycle", "Enviar a Papelera")
            : LocalizationHelper.GetString("Fake_Quarantine", "Mover a cuarentena");

        if (checkedItems.Count == 0)
        {
            AppDialog.Show(
                LocalizationHelper.GetString("Fake_MoveSelect", "Marcá las pistas visibles que querés mover."),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Paths that differ only in case are merged, so each file is moved once.
        string[] filePaths = checkedItems.Select(row => row.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string quarantineDir = _settingsService.Config.QuarantineFolder;
        if (string.IsNullOrWhiteSpace(quarantineDir))
        {
            // An empty setting falls back to a folder on the user's desktop.
            quarantineDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MileDex_Quarantine");
        }
        string confirmMessage = preferRecycleBin
            ? LocalizationHelper.GetString("Fake_RecycleConfirm", "Enviar a la Papelera las pistas visibles seleccionadas. Si Windows no puede reciclarlas, se intentará moverlas a esta carpeta de cuarentena:") + $"\n{quarantineDir}"
            : LocalizationHelper.GetString("Fake_QuarantineConfirm", "Mover las pistas visibles seleccionadas a esta carpeta de cuarentena:") + $"\n{quarantineDir}";

        // At most six paths are listed. Example: with 10 files, six are shown and one more line
        // reports 4 additional files.
        string filesList = string.Join("\n", filePaths.Take(6).Select(path => "• " + path));
        if (filePaths.Length > 6)
        {
            filesList += "\n" + string.Format(LocalizationHelper.GetString("Fake_MoveMore", "Archivos adicionales: {0}."), filePaths.Length - 6);
        }

        // Example: 5 rows selected in total, of which 3 are visible, gives 2 hidden rows, which
        // the message says will stay in place.
        int hiddenSelectedCount = Results.Count(row => row.IsSelected) - checkedItems.Count;
        if (hiddenSelectedCount > 0)
        {
            confirmMessage += "\n\n" + string.Format(LocalizationHelper.GetString("Fake_MoveHidden", "Las pistas seleccionadas que el filtro oculta quedan en su lugar: {0}."), hiddenSelectedCount);
        }

        var confirm = AppDialog.Show(
            confirmMessage + "\n\n" + filesList,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the dialog, cancels the move.
        if (confirm != MessageBoxResult.Yes)
            return;

        // Disables the gated commands while the files are moved.
        IsUpdatingFiles = true;
        ProgressText = LocalizationHelper.GetString("Fake_MoveRunning", "Moviendo archivos seleccionados…");
        try
        {
            var (recycled, quarantined, notMoved) = await MoveSelectedFilesAsync(filePaths, quarantineDir, preferRecycleBin);
            ProgressText = string.Format(
                LocalizationHelper.GetString("Fake_MoveResult", "Papelera: {0}. Cuarentena: {1}. Sin mover: {2}."),
                recycled,
                quarantined,
                notMoved);
            // Shows a warning icon when at least one file was not moved.
            AppDialog.Show(ProgressText, title, MessageBoxButton.OK, notMoved > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error moving selected audio files", ex);
            ProgressText = LocalizationHelper.GetString("Fake_MoveError", "No se pudo confirmar el resultado del movimiento. Revisá los archivos en sus ubicaciones.");
            AppDialog.Show(ProgressText, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsUpdatingFiles = false;
        }
    }

    /// <summary>
    /// Stops playback, asks the service to move the files, then drops the moved files from Results
    /// and from the library and returns counts by destination.
    /// </summary>
    internal async Task<(int RecycledCount, int QuarantinedCount, int NotMovedCount)> MoveSelectedFilesAsync(
        IReadOnlyList<string> paths,
        string quarantineDir,
        bool preferRecycleBin)
    {
        foreach (string path in paths)
        {
            // Playback of any path that is about to move is stopped before the service touches the
            // file.
            _playbackService.StopIfMatching(path);
        }

        // Only results with Success set and a destination of exactly "RecycleBin" or "Quarantine"
        // count as moved.
        var operationResults = preferRecycleBin
            ? await _authenticityService.DeleteFilesAsync(paths, true, quarantineDir)
            : await _authenticityService.QuarantineFilesAsync(paths, quarantineDir);
        var recycled = operationResults
            .Where(result => result.Success && result.Destination == "RecycleBin")
            .Select(result => result.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var quarantined = operationResults
            .Where(result => result.Success && result.Destination == "Quarantine")
            .Select(result => result.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // moved is built from the input paths, so a result for any other path is ignored. Example:
        // 4 paths, 2 recycled and 1 quarantined give 3 moved and 1 not moved.
        var moved = paths
            .Where(path => recycled.Contains(path) || quarantined.Contains(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Remove from both collections
        foreach (var row in Results.Where(row => moved.Contains(row.FilePath)).ToArray())
            Results.Remove(row);

        // Library tracks with a moved path are removed; ToArray copies the matches first so the
        // removal does not disturb the enumeration.
        foreach (var track in _libraryVM.AudioFiles.Where(track => moved.Contains(track.FilePath)).ToArray())
            _libraryVM.AudioFiles.Remove(track);

        // Counters shrink to match the rows that were just removed.
        RecalculateCounters();
        UpdateSelectedCount();

        // Only paths that are also in moved are counted, so the three numbers add up to the number
        // of input paths.
        return (
            recycled.Count(path => moved.Contains(path)),
            quarantined.Count(path => moved.Contains(path)),
            paths.Count - moved.Count);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private async Task TagSelected()
    {
        // Re-checks the gate for calls that do not go through CanExecute.
        if (!CanExecuteActions) return;

        // Only selected visible rows are tagged, and DistinctBy keeps the first row for each path
        // without regard to case.
        var checkedItems = FilteredResults!.Cast<AudioAuthenticityResult>()
            .Where(row => row.IsSelected)
            .DistinctBy(row => row.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        string title = LocalizationHelper.GetString("Fake_Tag", "Etiquetar");
        if (checkedItems.Count == 0)
        {
            AppDialog.Show(
                LocalizationHelper.GetString("Fake_TagSelect", "Marcá las pistas visibles que querés etiquetar."),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        IsUpdatingFiles = true;
        try
        {
            // The service reports updated, unchanged, skipped and failed counts, which are shown
            // as they are.
            var result = await _authenticityService.TagFilesWithAuthenticityAsync(checkedItems);
            ProgressText = string.Format(
                LocalizationHelper.GetString("Fake_TagResult", "Actualizados: {0}. Ya etiquetados: {1}. Omitidos: {2}. Con error: {3}."),
                result.Updated,
                result.Unchanged,
                result.Skipped,
                result.Failed);
            // A warning icon is shown when any file was skipped or failed.
            AppDialog.Show(
                ProgressText,
                title,
                MessageBoxButton.OK,
                result.Skipped + result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error tagging selected audio files", ex);
            ProgressText = LocalizationHelper.GetString("Fake_TagError", "No se pudo confirmar el resultado del etiquetado.");
            AppDialog.Show(ProgressText, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsUpdatingFiles = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteActions))]
    private async Task ExportCsvReport()
    {
        // The export covers the whole Results collection, not only the rows the filter shows.
        if (Results.Count == 0)
        {
            AppDialog.Show("No hay datos para exportar.", "Exportar Reporte", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested file name carries the current local date and time to the minute.
        var dialog = new SaveFileDialog
        {
            Title = "Exportar Reporte Forense CSV",
            FileName = $"Reporte_Bitrates_Falsos_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            Filter = "Reporte CSV (*.csv)|*.csv"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                await _authenticityService.ExportCsvReportAsync(dialog.FileName, Results);
                AppDialog.Show("Reporte forense exportado con éxito.", "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error exportando el reporte CSV", ex);
                AppDialog.Show("No se pudo exportar el reporte: " + ex.Message, "Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // ==========================================
    // PLAYBACK
    // ==========================================

    [RelayCommand]
    private void PlayPreview(AudioAuthenticityResult? item)
    {
        // With no argument, the focused SelectedResult is used; if there is no item or the file is
        // missing, nothing happens.
        if (item == null) item = SelectedResult;
        if (item == null || !File.Exists(item.FilePath)) return;

        var audio = _libraryVM.AudioFiles.FirstOrDefault(f => f.FilePath.Equals(item.FilePath, StringComparison.OrdinalIgnoreCase));
        // Files from folder or file scans may not be in the library, so a temporary AudioFile is
        // built from the result's fields for playback.
        if (audio == null)
        {
            audio = new AudioFile
            {
                FilePath = item.FilePath,
                FileName = item.FileName,
                Duration = item.Duration,
                Bitrate = item.DeclaredBitrateKbps
            };
        }

        try
        {
            // Playback errors are logged and not shown to the user.
            _playbackService.Play(audio);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error in PlayPreview for '{item.FilePath}'", ex);
        }
    }

    /// <summary>
    /// Recomputes every counter from the full Results collection after scans, imports and moves.
    /// CorruptCount has no filter mode of its own.
    /// </summary>
    private void RecalculateCounters()
    {
        TotalScannedCount = Results.Count;
        FakeCount = Results.Count(r => r.Status == AuthenticityStatus.FakeUpscaled);
        VerifiedCount = Results.Count(r => r.Status == AuthenticityStatus.VerifiedReal);
        DarkMasterCount = Results.Count(r => r.Status == AuthenticityStatus.DarkMasterAnalog);
        CorruptCount = Results.Count(r => r.Status == AuthenticityStatus.CorruptOrHeavyClipping);
        InconclusiveCount = Results.Count(r => r.Status == AuthenticityStatus.SuspiciousOrInconclusive);
        TotalWastedStorageMb = Math.Round(Results.Sum(r => r.WastedStorageMb), 1);
    }
}
