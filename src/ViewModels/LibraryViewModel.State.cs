/*
 * Holds the library state that every screen shares: the observable rows, the scan progress fields
 * and the services a scan needs. GetProcessingTargets hands commands a copy of the rows.
 * ReplaceSessionForRestore swaps in a restored set, and CancelScan signals the token source of a
 * running scan.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriRel.Models;
using LanriRel.Services.Interfaces;

namespace LanriRel.ViewModels;

/// <summary>
/// The library shared by every screen: its rows, the scan state and progress.
/// </summary>
public partial class LibraryViewModel
{
    private readonly IApplicationAccessGate _applicationAccessGate;
    private readonly ILoggingService _logger;
    private readonly IFileScannerService _fileScanner;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// This is set while a scan runs; it is null before the first scan, which makes CancelScan a
    /// no-op.
    /// </summary>
    private CancellationTokenSource? _cts;
    private int _processedFilesCountBacking;

    public ObservableCollection<AudioFile> AudioFiles { get; } = new();

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string _currentLibraryPath = string.Empty;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private int _totalFilesCount;
    [ObservableProperty] private int _processedFilesCount;

    public LibraryViewModel(IApplicationAccessGate applicationAccessGate, ILoggingService logger,
        IFileScannerService fileScanner, ISettingsService settingsService)
    {
        _applicationAccessGate = applicationAccessGate;
        _logger = logger;
        _fileScanner = fileScanner;
        _settingsService = settingsService;
    }

    /// <summary>A snapshot of the rows that processing commands act on: the whole library.</summary>
    public IEnumerable<AudioFile> GetProcessingTargets() => AudioFiles.ToList();

    public void ReplaceSessionForRestore(IReadOnlyList<AudioFile> files)
    {
        // The rows are cleared and then added one at a time, on the same collection instance, so
        // bindings held on AudioFiles keep working. The caller's list is only read, never kept.
        AudioFiles.Clear();
        foreach (var file in files) AudioFiles.Add(file);
    }

    [RelayCommand]
    private void CancelScan() => _cts?.Cancel();
}
