namespace LanriRel.Helpers;

/// <summary>
/// A single track as it appears in a rekordbox collection export, with its
/// metadata and cue points.
/// </summary>
public sealed record RekordboxImportEntry(
    string FilePath,
    string? Title,
    string? Artist,
    string? Album,
    string? Genre,
    string? Year,
    double? Bpm,
    // Raw key string as exported (e.g. "4A", "Am").
    string? Key,
    IReadOnlyList<RekordboxCue> Cues);
