/*
 * Turns two kinds of DJ library export into a `DjLibraryImport`. The first is a `DJ_PLAYLISTS` XML
 * collection with tracks, cue marks, tempo grids and playlists; the second is an M3U playlist of
 * file paths. For the XML, each `COLLECTION` `TRACK` is read first and its `TrackID` is mapped to
 * a local path, so playlist nodes that name tracks by ID can be resolved in a second pass. Tracks,
 * cues and lines that cannot be used are skipped and reported in the warnings list instead of
 * throwing.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using LanriRel.Models;

namespace LanriRel.Helpers;

public static class DjCollectionReader
{
    /// <summary>
    /// Passed as `MaxCharactersInDocument`, so it caps characters read, not bytes on disk.
    /// </summary>
    const long MaxBytes = 256_000_000;

    internal static XDocument LoadXml(string path)
    {
        // Prohibiting DTDs and clearing the resolver stops entity expansion and external fetches;
        // a document over the cap makes `Load` throw.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }
    internal static string AttributeValue(XElement e, string name) => (string?)e.Attribute(name) ?? "";
    /// <summary>
    /// Commas become dots so "120,5" parses as 120.5 under the invariant culture; NaN, infinities
    /// and unparsable text give null.
    /// </summary>
    internal static double? ParseDouble(string? value) => double.TryParse(value?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
    internal static int AttributeInt(XElement e, string name, int fallback = 0) => int.TryParse(AttributeValue(e, name), out var i) ? i : fallback;

    public static DjLibraryImport ReadRekordbox(string path)
    {
        var doc = LoadXml(path);
        // Both the root name and a `COLLECTION` child are required, otherwise the whole import
        // fails.
        if (doc.Root?.Name != "DJ_PLAYLISTS" || doc.Root.Element("COLLECTION") is null)
            throw new InvalidDataException("El archivo no es una colección XML de Rekordbox. Exportá la colección desde Rekordbox.");

        var tracks = new List<DjTrackData>();
        var ids = new Dictionary<string, string>();
        var warnings = new List<string>();

        foreach (var t in doc.Root.Element("COLLECTION")!.Elements("TRACK"))
        {
            var local = RekordboxXml.ParseLocationToLocalPath(AttributeValue(t, "Location"));
            // An empty result drops the track, and because its `TrackID` never enters `ids`,
            // ID-keyed playlist entries for it vanish too.
            if (local.Length == 0) { warnings.Add($"Ruta no local o incompatible: {AttributeValue(t, "Name")}"); continue; }
            var cues = new List<DjCue>();
            foreach (var m in t.Elements("POSITION_MARK"))
            {
                var start = ParseDouble(AttributeValue(m, "Start")); var end = ParseDouble(AttributeValue(m, "End")); var type = AttributeInt(m, "Type");
                // Only types 0 and 4 survive; type 4 is a loop and needs `End` strictly after
                // `Start`, so Start 10, End 10 is rejected, as is a missing or negative start.
                if (start is not (>= 0) || type is not (0 or 4) || (type == 4 && (end is null || end <= start))) { warnings.Add($"Cue inválido omitido: {AttributeValue(t, "Name")}"); continue; }
                // `Num` defaults to -1, `End` is kept only for loops, and any color channel
                // outside 0–255 becomes null.
                cues.Add(new DjCue(AttributeValue(m, "Name"), start!.Value, AttributeInt(m, "Num", -1), type == 4 ? end : null, Color(m, "Red"), Color(m, "Green"), Color(m, "Blue"), type == 4, false));
            }
            // A `Metro` of "3/4" gives 3 beats per bar (default 4); entries without a usable
            // `Inizio` (mapped to -1) or with a non-positive `Bpm` are dropped.
            var grids = t.Elements("TEMPO").Select(p => new DjTempo(ParseDouble(AttributeValue(p, "Inizio")) ?? -1, ParseDouble(AttributeValue(p, "Bpm")) ?? 0, int.TryParse(AttributeValue(p, "Metro").Split('/')[0], out var n) ? n : 4, AttributeInt(p, "Battito", 1))).Where(p => p.StartSeconds >= 0 && p.Bpm > 0).ToList();
            // `AverageBpm` wins over `Bpm` and `Tonality` over `Key`; a negative `TotalTime` is
            // clamped to 0.
            tracks.Add(new DjTrackData { FilePath = local, Title = AttributeValue(t, "Name"), Artist = AttributeValue(t, "Artist"), Album = AttributeValue(t, "Album"), Genre = AttributeValue(t, "Genre"), Year = AttributeValue(t, "Year"), Bpm = ParseDouble(AttributeValue(t, "AverageBpm")) ?? ParseDouble(AttributeValue(t, "Bpm")), Key = AttributeValue(t, "Tonality") is { Length: > 0 } x ? x : AttributeValue(t, "Key"), Comments = AttributeValue(t, "Comments"), Rating = AttributeInt(t, "Rating"), DurationSeconds = Math.Max(0, ParseDouble(AttributeValue(t, "TotalTime")) ?? 0), Cues = cues, Tempos = grids });
            // A repeated `TrackID` keeps the path of the last track that carried it.
            if (AttributeValue(t, "TrackID").Length > 0) ids[AttributeValue(t, "TrackID")] = local;
        }

        var playlists = new List<DjPlaylist>();
        // Only `Type` "1" nodes are playlists, found at any folder depth; without a `PLAYLISTS`
        // element the list stays empty.
        foreach (var node in doc.Root.Element("PLAYLISTS")?.Descendants("NODE").Where(n => AttributeValue(n, "Type") == "1") ?? Enumerable.Empty<XElement>())
        {
            // The chain ROOT > House > Peak becomes "House / Peak"; any node named ROOT is left
            // out.
            var full = string.Join(" / ", node.AncestorsAndSelf("NODE").Reverse().Select(n => AttributeValue(n, "Name")).Where(n => n != "ROOT"));
            var pathKeys = AttributeValue(node, "KeyType") == "1";
            // `KeyType` "1" entries hold locations, others hold `TrackID`s looked up in `ids`;
            // entries that resolve to nothing are dropped.
            var paths = node.Elements("TRACK").Select(t => pathKeys ? RekordboxXml.ParseLocationToLocalPath(AttributeValue(t, "Key")) : ids.GetValueOrDefault(AttributeValue(t, "Key"), "")).Where(p => p.Length > 0).ToList();
            playlists.Add(new DjPlaylist(full, paths));
        }
        return new DjLibraryImport("Rekordbox XML", Path.GetFullPath(path), tracks, playlists, warnings);
    }
    static int? Color(XElement e, string name) => int.TryParse(AttributeValue(e, name), out var n) && n is >= 0 and <= 255 ? n : null;

    public static DjLibraryImport ReadM3u(string path)
    {
        // Checked before reading; the limit is in bytes of the file on disk.
        if (new FileInfo(path).Length > 32_000_000) throw new InvalidDataException("Playlist demasiado grande.");
        var tracks = new List<DjTrackData>(); var warnings = new List<string>();
        foreach (var raw in File.ReadLines(path))
        {
            // Blank lines and `#` lines such as `#EXTINF` directives are skipped.
            var line = raw.Trim(); if (line.Length == 0 || line.StartsWith('#')) continue;
            var value = line.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? RekordboxXml.ParseLocationToLocalPath(line) : line;
            // Tested on the raw line, so absolute non-file URIs such as http streams are skipped.
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && !uri.IsFile) { warnings.Add("URL de streaming omitida."); continue; }
            if (value.StartsWith(@"\\") || value.Length == 0) { warnings.Add("Ruta de red omitida."); continue; }
            // Relative entries resolve against the playlist's folder, e.g. `music\a.mp3` in
            // `C:\lists\set.m3u` becomes `C:\lists\music\a.mp3`.
            value = Path.GetFullPath(value, Path.GetDirectoryName(Path.GetFullPath(path))!);
            tracks.Add(new DjTrackData { FilePath = value });
        }
        // The single playlist is named after the file and keeps line order, duplicates included.
        return new DjLibraryImport("Playlist M3U", Path.GetFullPath(path), tracks, [new DjPlaylist(Path.GetFileNameWithoutExtension(path), tracks.Select(t => t.FilePath).ToList())], warnings);
    }
}
