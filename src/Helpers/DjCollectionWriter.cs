/*
 * Builds a `DJ_PLAYLISTS` XML document from a list of audio files and playlists. `COLLECTION`
 * holds one track element per file, numbered by 1-based position. The `PLAYLISTS` root holds an
 * all-files playlist first and then each supplied playlist. Playlist entries use `KeyType` 0, so
 * they refer to those numbers, which must match the `index + 1` used in the collection.
 */
using System.Xml.Linq;
using LanriRel.Models;

namespace LanriRel.Helpers;

public static class DjCollectionWriter
{
    public static XDocument BuildRekordbox(IReadOnlyList<AudioFile> files, IEnumerable<DjPlaylist> playlists)
    {
        // Paths compare ignoring case and the first position wins: for [A, B, a] playlists point
        // at 1 for both A and a, though the collection still lists a third track.
        var ids = files.Select((f, i) => (f.FilePath, Id: i + 1)).GroupBy(p => p.FilePath, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var root = new XElement("NODE", new XAttribute("Type", "0"), new XAttribute("Name", "ROOT"));
        root.Add(new XElement("NODE", new XAttribute("Type", "1"), new XAttribute("Name", "MileDex Colección"), new XAttribute("KeyType", "0"), new XAttribute("Entries", files.Count), files.Select((file, index) => new XElement("TRACK", new XAttribute("Key", index + 1)))));
        foreach (var playlist in playlists)
        {
            // Unknown paths are dropped and a playlist left empty is omitted, so `Entries` always
            // equals its `TRACK` count.
            var paths = playlist.FilePaths.Where(ids.ContainsKey).ToList();
            if (paths.Count > 0) root.Add(new XElement("NODE", new XAttribute("Type", "1"), new XAttribute("Name", playlist.Name), new XAttribute("KeyType", "0"), new XAttribute("Entries", paths.Count), paths.Select(path => new XElement("TRACK", new XAttribute("Key", ids[path])))));
        }
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("DJ_PLAYLISTS",
            new XAttribute("Version", "1.0.0"),
            new XElement("PRODUCT", new XAttribute("Name", "MileDex DJ Helper"), new XAttribute("Version", AppInfo.Version), new XAttribute("Company", "MileDex")),
            new XElement("COLLECTION", new XAttribute("Entries", files.Count), files.Select((file, index) => RekordboxXml.CreateTrackElement(file, index + 1))),
            new XElement("PLAYLISTS", root)));
    }
}
