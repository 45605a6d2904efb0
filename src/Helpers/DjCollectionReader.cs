using System.IO;
using System.Xml;
using System.Xml.Linq;
using LanriRel.Models;

namespace LanriRel.Helpers;

public static class DjCollectionReader
{
    const long MaxBytes = 256_000_000;

    internal static XDocument LoadXml(string path)
    {
        // A DTD makes loading throw, no external resources are resolved, and documents over
        // MaxBytes characters are rejected.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }
    internal static string S(XElement e, string name) => (string?)e.Attribute(name) ?? "";
    /// <summary>
    /// Commas become dots so "120,5" reads as 120.5; NaN and infinities give null, as unparseable
    /// text does.
    /// </summary>
    internal static double? D(string? value) => double.TryParse(value?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
    internal static int I(XElement e, string name, int fallback = 0) => int.TryParse(S(e, name), out var i) ? i : fallback;

    public static DjLibraryImport ReadRekordbox(string path)
    {
        var doc = LoadXml(path);
        if (doc.Root?.Name != "DJ_PLAYLISTS" || doc.Root.Element("COLLECTION") is null)
            throw new InvalidDataException("El archivo no es una colección XML de Rekordbox. Exportá la colección desde Rekordbox.");

        var tracks = new List<DjTrackData>();
        var ids = new Dictionary<string, string>();
        var warnings = new List<string>();

        foreach (var t in doc.Root.Element("COLLECTION")!.Elements("TRACK"))
        {
            var local = RekordboxXml.ParseLocationToLocalPath(S(t, "Location"));
            if (local.Length == 0) { warnings.Add($"Ruta no local o incompatible: {S(t, "Name")}"); continue; }
            var cues = new List<DjCue>();
            foreach (var m in t.Elements("POSITION_MARK"))
            {
                var start = D(S(m, "Start")); var end = D(S(m, "End")); var type = I(m, "Type");
                // Only type 0 (cue) and 4 (loop) are kept; a loop needs an end after its start,
                // and a missing or negative start drops the mark.
                if (start is not (>= 0) || type is not (0 or 4) || (type == 4 && (end is null || end <= start))) { warnings.Add($"Cue inválido omitido: {S(t, "Name")}"); continue; }
                cues.Add(new DjCue(S(m, "Name"), start!.Value, I(m, "Num", -1), type == 4 ? end : null, Color(m, "Red"), Color(m, "Green"), Color(m, "Blue"), type == 4, false));
            }
            // Only the part of Metro before the slash is used, so "4/4" gives 4, with 4 as
            // default; markers without a start or a positive Bpm are dropped.
            var grids = t.Elements("TEMPO").Select(p => new DjTempo(D(S(p, "Inizio")) ?? -1, D(S(p, "Bpm")) ?? 0, int.TryParse(S(p, "Metro").Split('/')[0], out var n) ? n : 4, I(p, "Battito", 1))).Where(p => p.StartSeconds >= 0 && p.Bpm > 0).ToList();
            tracks.Add(new DjTrackData { FilePath = local, Title = S(t, "Name"), Artist = S(t, "Artist"), Album = S(t, "Album"), Genre = S(t, "Genre"), Year = S(t, "Year"), Bpm = D(S(t, "AverageBpm")) ?? D(S(t, "Bpm")), Key = S(t, "Tonality") is { Length: > 0 } x ? x : S(t, "Key"), Comments = S(t, "Comments"), Rating = I(t, "Rating"), DurationSeconds = Math.Max(0, D(S(t, "TotalTime")) ?? 0), Cues = cues, Tempos = grids });
            // A repeated TrackID maps to the last track carrying it.
            if (S(t, "TrackID").Length > 0) ids[S(t, "TrackID")] = local;
        }

        var playlists = new List<DjPlaylist>();
        // Only Type "1" nodes become playlists; folder nodes only lend their names to the path.
        foreach (var node in doc.Root.Element("PLAYLISTS")?.Descendants("NODE").Where(n => S(n, "Type") == "1") ?? Enumerable.Empty<XElement>())
        {
            // Playlist "Peak" in folder "House" becomes "House / Peak"; ROOT is left out.
            var full = string.Join(" / ", node.AncestorsAndSelf("NODE").Reverse().Select(n => S(n, "Name")).Where(n => n != "ROOT"));
            var pathKeys = S(node, "KeyType") == "1";
            // KeyType "1" means keys are locations, otherwise TrackIDs; unknown IDs and non-local
            // locations are dropped without a warning.
            var paths = node.Elements("TRACK").Select(t => pathKeys ? RekordboxXml.ParseLocationToLocalPath(S(t, "Key")) : ids.GetValueOrDefault(S(t, "Key"), "")).Where(p => p.Length > 0).ToList();
            playlists.Add(new DjPlaylist(full, paths));
        }
        return new DjLibraryImport("Rekordbox XML", Path.GetFullPath(path), tracks, playlists, warnings);
    }
    static int? Color(XElement e, string name) => int.TryParse(S(e, name), out var n) && n is >= 0 and <= 255 ? n : null;

    public static DjLibraryImport ReadM3u(string path)
    {
        if (new FileInfo(path).Length > 32_000_000) throw new InvalidDataException("Playlist demasiado grande.");
        var tracks = new List<DjTrackData>(); var warnings = new List<string>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim(); if (line.Length == 0 || line.StartsWith('#')) continue;
            var value = line.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? RekordboxXml.ParseLocationToLocalPath(line) : line;
            // Tested on the raw line, so file: URIs go on to the path checks.
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && !uri.IsFile) { warnings.Add("URL de streaming omitida."); continue; }
            if (value.StartsWith(@"\\") || value.Length == 0) { warnings.Add("Ruta de red omitida."); continue; }
            // Relative entries resolve against the playlist's folder: "a.mp3" in C:\Lists\x.m3u
            // becomes C:\Lists\a.mp3.
            value = Path.GetFullPath(value, Path.GetDirectoryName(Path.GetFullPath(path))!);
            tracks.Add(new DjTrackData { FilePath = value });
        }
        return new DjLibraryImport("Playlist M3U", Path.GetFullPath(path), tracks, [new DjPlaylist(Path.GetFileNameWithoutExtension(path), tracks.Select(t => t.FilePath).ToList())], warnings);
    }
}
