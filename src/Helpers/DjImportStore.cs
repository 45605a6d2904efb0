/*
 * Persists `DjLibraryImport` records as one JSON list at `path` and caches them together with a
 * case-insensitive index from file path to track data. The list is loaded on the first `Read`, and
 * every member that touches the cache takes `_sync`. `Save` merges an import into one with the
 * same source, writes through a temp file, and updates memory only after the write succeeds.
 * `Apply` copies an imported track onto an `AudioFile`.
 */
using System.Text.Json;
using LanriRel.Models;

namespace LanriRel.Helpers;

public sealed class DjImportStore(string path)
{
    public static DjImportStore Default { get; } = new(Path.Combine(AppStoragePaths.DataRoot, "dj-imports.json"));
    private readonly object _sync = new();
    private List<DjLibraryImport>? _imports;
    private Dictionary<string, DjTrackData> _tracks = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<DjLibraryImport> Read()
    {
        lock (_sync)
        {
            // Returns a copy so callers cannot change the cached list.
            if (_imports is not null) return [.. _imports];
            // A missing file or JSON `null` gives an empty list; malformed JSON throws before
            // `_imports` is set, so the next call tries again.
            _imports = File.Exists(path) ? JsonSerializer.Deserialize<List<DjLibraryImport>>(File.ReadAllText(path)) ?? [] : [];
            Reindex(); return [.. _imports];
        }
    }
    /// <summary>
    /// Calling `Read` inside the lock is fine because `lock` is reentrant for the same thread.
    /// </summary>
    public DjTrackData? Find(string path) { lock (_sync) { Read(); return _tracks.GetValueOrDefault(path); } }
    public void Save(DjLibraryImport import)
    {
        lock (_sync)
        {
            var values = Read().ToList();
            // `Source` must match exactly, while `SourcePath` ignores case.
            var index = values.FindIndex(i => i.Source == import.Source && string.Equals(i.SourcePath, import.SourcePath, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                // Incoming tracks replace stored ones with the same path, tracks absent from the
                // new import are kept, and the other fields come from the new import.
                var tracks = values[index].Tracks.ToDictionary(t => t.FilePath, StringComparer.OrdinalIgnoreCase);
                foreach (var track in import.Tracks) tracks[track.FilePath] = track;
                values[index] = import with { Tracks = [.. tracks.Values] };
            }
            else values.Add(import);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(values));
                // An existing file is swapped in with its previous contents kept as `.bak`; the
                // `finally` removes a temp file left by a failure.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Reached only after a successful write, so a failed save leaves the cache unchanged.
            _imports = values; Reindex();
        }
    }
    /// <summary>
    /// When several imports hold the same path, the later one wins.
    /// </summary>
    private void Reindex() { _tracks = new(StringComparer.OrdinalIgnoreCase); foreach (var import in _imports!) foreach (var track in import.Tracks) _tracks[track.FilePath] = track; }

    internal string RestorationFilePath => path;

    internal void ReplaceForRestore(IReadOnlyList<DjLibraryImport> imports)
    {
        lock (_sync)
        {
            var values = imports.ToList();
            // Replaces the whole list with no merging, unlike `Save`.
            AtomicFileWriter.WriteAllText(path, JsonSerializer.Serialize(values));
            _imports = values;
            Reindex();
        }
    }

    internal void ResetRestorationMemory(IReadOnlyList<DjLibraryImport> before)
    {
        lock (_sync)
        {
            // Resets only memory; the file on disk is left as it is.
            _imports = before.ToList();
            Reindex();
        }
    }
    public static void Apply(AudioFile file, DjTrackData track)
    {
        file.ImportedDjData = track;
        // Only non-empty fields overwrite the file's tags, and a duration is filled in only if the
        // file has none.
        if (track.Comments.Length > 0) file.Comment = track.Comments; if (track.Title.Length > 0) file.Title = track.Title; if (track.Artist.Length > 0) file.Artist = track.Artist; if (track.Album.Length > 0) file.Album = track.Album; if (track.Genre.Length > 0) file.Genre = track.Genre; if (track.Year.Length > 0) file.Year = track.Year; if (track.Bpm is > 0) file.Bpm = track.Bpm; if (track.Key.Length > 0) file.Key = track.Key; if (track.DurationSeconds > 0 && file.Duration == TimeSpan.Zero) file.Duration = TimeSpan.FromSeconds(track.DurationSeconds);
        // Loops are excluded and each cue passes on only its name and start.
        RekordboxXml.ApplyCues(file, track.Cues.Where(c => !c.IsLoop).Select(c => new RekordboxCue(c.Name, c.StartSeconds)));
        file.NotifyDjDataChanged();
    }
}
