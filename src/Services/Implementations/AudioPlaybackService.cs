/*
 * Plays one track at a time. _output, _reader and CurrentFile are either all set by a successful
 * Play or all cleared by Stop, and every change of state raises PlaybackStateChanged. The end of a
 * track or a device error arrives as PlaybackStopped and goes through Stop as well.
 */
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Plays one track at a time through the Windows sound device (NAudio WaveOutEvent).
/// </summary>
public sealed class AudioPlaybackService : IAudioPlaybackService, IDisposable
{
    private readonly ILoggingService _logger;
    private WaveOutEvent? _output;
    private WaveStream? _reader;
    /// <summary>
    /// Kept across tracks and applied to each new output.
    /// </summary>
    private float _volume = 0.8f;

    public AudioPlaybackService(ILoggingService logger) => _logger = logger;

    public AudioFile? CurrentFile { get; private set; }
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public event EventHandler? PlaybackStateChanged;

    public float Volume
    {
        get => _volume;
        set
        {
            // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
            _volume = Math.Clamp(value, 0f, 1f);
            if (_output is not null) _output.Volume = _volume;
        }
    }

    public void Play(AudioFile file)
    {
        // Stopping first releases the previous file and device, so only one output exists at a
        // time.
        Stop();
        var reader = AudioStreamFactory.Open(file.FilePath);
        var output = new WaveOutEvent();
        try
        {
            // SampleChannel with forceStereo true turns mono sources into stereo before output.
            output.Init(new SampleToWaveProvider(new SampleChannel(reader, true)));
            output.Volume = _volume;
            output.PlaybackStopped += Output_PlaybackStopped;
            output.Play();
        }
        catch
        {
            output.Dispose();
            reader.Dispose();
            throw;
        }
        // The fields are assigned only after playback has started.
        _reader = reader;
        _output = output;
        CurrentFile = file;
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void TogglePause()
    {
        if (_output is null) return;
        if (_output.PlaybackState == PlaybackState.Playing) _output.Pause();
        else _output.Play();
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        // With nothing open, Stop returns without raising the event.
        if (_output is null && _reader is null) return;
        if (_output is not null)
        {
            // The handler is removed before Stop because stopping raises PlaybackStopped, which
            // would call Stop again.
            _output.PlaybackStopped -= Output_PlaybackStopped;
            _output.Stop();
            _output.Dispose();
        }
        _reader?.Dispose();
        _output = null;
        _reader = null;
        CurrentFile = null;
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Releases the file before it is moved or deleted.</summary>
    public void StopIfMatching(string path)
    {
        // Paths are compared case-insensitively.
        if (CurrentFile is not null && string.Equals(CurrentFile.FilePath, path, StringComparison.OrdinalIgnoreCase)) Stop();
    }

    /// <summary>The end of the track, or a device error, frees the player.</summary>
    private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null) _logger.LogError("Playback stopped with an error.", e.Exception);
        Stop();
    }

    public void Dispose() => Stop();
}
