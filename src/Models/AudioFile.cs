/*
 * Observable model of one library track. LoadMetadataAsync runs TagLib# on a thread-pool thread
 * and fills the tag fields, duration, bitrate and Status there, so PropertyChanged for those
 * fields is raised off the UI thread. The DJ cue, energy and authenticity fields are not touched
 * by this code and keep whatever values other code assigns.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanriRel.Models;

/// <summary>
/// One track of the library. Status is "Cargando" while its tags are read, then "OK", or
/// "Corrupto" when TagLib# finds the file damaged.
/// </summary>
public partial class AudioFile : ObservableObject
{
    [ObservableProperty] private string _filePath = string.Empty;
    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private string _extension = string.Empty;
    [ObservableProperty] private long _sizeBytes;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string? _title;
    [ObservableProperty] private string? _artist;
    [ObservableProperty] private string? _album;
    [ObservableProperty] private string? _genre;
    [ObservableProperty] private string? _year;
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private string? _key;
    [ObservableProperty] private double? _bpm;
    [ObservableProperty] private TimeSpan _duration;
    [ObservableProperty] private int _bitrate;
    [ObservableProperty] private int _energy;
    [ObservableProperty] private double? _introCue;
    [ObservableProperty] private double? _dropCue;
    [ObservableProperty] private double? _breakdownCue;
    [ObservableProperty] private double? _outroCue;
    [ObservableProperty] private DjTrackData? _importedDjData;
    [ObservableProperty] private bool _isFakeUpscaled;
    [ObservableProperty] private int _estimatedRealBitrate;
    [ObservableProperty] private double _spectralCutoffKhz;
    [ObservableProperty] private string _authenticityVerdict = string.Empty;

    /// <summary>
    /// Raises a change for ImportedDjData without assigning it, so bindings re-read the value they
    /// already hold.
    /// </summary>
    public void NotifyDjDataChanged() => OnPropertyChanged(nameof(ImportedDjData));

    /// <summary>
    /// Reads the tags and audio properties with TagLib#. A damaged file is marked "Corrupto";
    /// any other failure is left to the caller.
    /// </summary>
    public Task LoadMetadataAsync() => Task.Run(() =>
    {
        try
        {
            using var file = TagLib.File.Create(FilePath);
            var tag = file.Tag;
            // An empty or whitespace title falls back to the file name without its extension, so
            // "C:\Music\Intro.mp3" gives "Intro".
            Title = string.IsNullOrWhiteSpace(tag.Title) ? Path.GetFileNameWithoutExtension(FilePath) : tag.Title;
            Artist = tag.FirstPerformer;
            Album = tag.Album;
            Genre = tag.FirstGenre;
            // TagLib# reports a missing year as 0, which becomes null here rather than "0".
            Year = tag.Year > 0 ? tag.Year.ToString() : null;
            Comment = tag.Comment;
            Key = tag.InitialKey;
            // A BPM of 0 means the tag has no tempo, so it becomes null.
            Bpm = tag.BeatsPerMinute > 0 ? tag.BeatsPerMinute : null;
            Duration = file.Properties.Duration;
            Bitrate = file.Properties.AudioBitrate;
            Status = "OK";
            StatusMessage = string.Empty;
        }
        catch (TagLib.CorruptFileException ex)
        {
            Status = "Corrupto";
            StatusMessage = ex.Message;
        }
    });
}
