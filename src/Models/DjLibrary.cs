/*
 * Immutable records for what is imported from a DJ program's collection: tracks with their cues
 * and tempo markers, playlists that list file paths, and an import bundle carrying its source,
 * path and warnings. DjLibrarySource pairs a label with a path for a collection file offered for
 * import.
 */
namespace LanriRel.Models;

/// <summary>
/// One track as a DJ program's collection describes it.
/// </summary>
public sealed record class DjTrackData
{
    public string FilePath { get; init; } = "";
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    public string Genre { get; init; } = "";
    public string Year { get; init; } = "";
    public double? Bpm { get; init; }
    public string Key { get; init; } = "";
    public string Comments { get; init; } = "";
    public int Rating { get; init; }
    public double DurationSeconds { get; init; }
    /// <summary>
    /// Cues and Tempos default to empty lists, so readers need no null check unless a caller sets
    /// null explicitly.
    /// </summary>
    public IReadOnlyList<DjCue> Cues { get; init; } = [];
    public IReadOnlyList<DjTempo> Tempos { get; init; } = [];
}

/// <summary>
/// The colour parts are nullable, so a cue can carry no colour at all.
/// </summary>
public sealed record class DjCue(string Name, double StartSeconds, int Slot, double? EndSeconds,
    int? Red, int? Green, int? Blue, bool IsLoop, bool SeparateLoopBank);

public sealed record DjTempo(double StartSeconds, double Bpm, int Meter, int Beat);

/// <summary>
/// A playlist holds file paths, not track records.
/// </summary>
public sealed record DjPlaylist(string Name, IReadOnlyList<string> FilePaths);

public sealed record DjLibraryImport(string Source, string SourcePath, IReadOnlyList<DjTrackData> Tracks,
    IReadOnlyList<DjPlaylist> Playlists, IReadOnlyList<string> Warnings);

/// <summary>A collection file found on this machine, offered for import.</summary>
public sealed class DjLibrarySource(string label, string path)
{
    public string Label { get; } = label;
    public string Path { get; } = path;
    /// <summary>
    /// The label and the path joined by a dash are the text shown wherever the object is converted
    /// to a string.
    /// </summary>
    public override string ToString() => $"{Label} — {Path}";
}
