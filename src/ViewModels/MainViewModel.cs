using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriRel.Models;
using LanriRel.Services.Interfaces;

namespace LanriRel.ViewModels;

/// <summary>
/// The main window: its screens and the player row.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IAudioPlaybackService _playback;
    private readonly ILoggingService _logger;
    private readonly IApplicationAccessGate _accessGate;

    public LibraryViewModel Library { get; }
    public FakeAudioDetectorViewModel FakeAudioDetector { get; }
    public LibraryConverterViewModel Converter { get; }

    /// <summary>The library row selected in the library screen; Play starts it.</summary>
    [ObservableProperty] private AudioFile? _selectedFile;

    public MainViewModel(IAudioPlaybackService playback, ILoggingService logger, IApplicationAccessGate accessGate,
        LibraryViewModel library, FakeAudioDetectorViewModel fakeAudioDetector, LibraryConverterViewModel converter)
    {
        _playback = playback;
        _logger = logger;
        _accessGate = accessGate;
        _accessGate.AccessChanged += (_, _) => PlayPauseCommand.NotifyCanExecuteChanged();
        Library = library;
        FakeAudioDetector = fakeAudioDetector;
        Converter = converter;
        _playback.PlaybackStateChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(NowPlayingTitle));
            OnPropertyChanged(nameof(IsPlaying));
        };
    }

    public string NowPlayingTitle => _playback.CurrentFile is { } file
        ? (string.IsNullOrWhiteSpace(file.Title) ? file.FileName : file.Title!)
        : string.Empty;

    public bool IsPlaying => _playback.IsPlaying;

    public double Volume
    {
        get => _playback.Volume;
        set
        {
            _playback.Volume = (float)Math.Clamp(value, 0, 1);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only while the access gate is unlocked. Pauses or resumes the current track when no row is
    /// selected or the selected row is the one loaded; otherwise it plays the selected row, else
    /// the first row of the library. A file that cannot be played is logged, as in the detector's
    /// preview.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPlayPause))]
    private void PlayPause()
    {
        if (_playback.CurrentFile is { } current && (SelectedFile is null || ReferenceEquals(SelectedFile, current)))
        {
            _playback.TogglePause();
            return;
        }
        if ((SelectedFile ?? Library.AudioFiles.FirstOrDefault()) is not { } file) return;
        try
        {
            _playback.Play(file);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error playing '{file.FilePath}'", ex);
        }
    }

    private bool CanPlayPause() => _accessGate.IsUnlocked;
}
