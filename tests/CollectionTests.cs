/*
 * Tests the DJ collection readers, the writer, the import store and the converter view model on
 * temporary files. An inline XML collection covers tracks, cues, tempos, URL entries and nested
 * playlists referenced by ID and by path. Helper methods build the tagged big-endian records that
 * the binary reader expects. The last tests write a collection back out and read it again, check
 * that saved imports merge and apply by path without case, and run the full import-then-export
 * path through the view model.
 */
using System.Buffers.Binary;
using System.Text;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.ViewModels;
using Xunit;

namespace LanriRel.Tests;

public class CollectionTests
{
    /// <summary>
    /// Track 1 has a comma decimal BPM and a loop mark without an End. Track 2 uses a localhost
    /// file URL, and track 3 uses an http location. "Peak" refers to tracks by ID, while "ByPath"
    /// refers to them by location.
    /// </summary>
    private const string Collection = """
        <DJ_PLAYLISTS Version="1.0.0">
          <COLLECTION Entries="3">
            <TRACK TrackID="1" Name="One" Artist="A1" Album="Al" Genre="House" Year="2020" AverageBpm="124,5" Tonality="8A"
                   Comments="c1" Rating="255" TotalTime="300" Location="file:///music/one.mp3">
              <TEMPO Inizio="0.1" Bpm="124.5" Metro="4/4" Battito="1" />
              <POSITION_MARK Name="Drop" Type="0" Start="64.0" Num="0" Red="255" Green="0" Blue="0" />
              <POSITION_MARK Name="Roll" Type="4" Start="10" End="18" Num="1" />
              <POSITION_MARK Name="Broken" Type="4" Start="10" />
            </TRACK>
            <TRACK TrackID="2" Name="Two" Location="file://localhost/music/two.mp3" />
            <TRACK TrackID="3" Name="Stream" Location="http://example.invalid/s.mp3" />
          </COLLECTION>
          <PLAYLISTS>
            <NODE Type="0" Name="ROOT">
              <NODE Type="0" Name="House">
                <NODE Type="1" Name="Peak" KeyType="0" Entries="2"><TRACK Key="2" /><TRACK Key="1" /></NODE>
              </NODE>
              <NODE Type="1" Name="ByPath" KeyType="1" Entries="1"><TRACK Key="file:///music/one.mp3" /></NODE>
            </NODE>
          </PLAYLISTS>
        </DJ_PLAYLISTS>
        """;

    /// <summary>
    /// Writes the inline collection into the temporary folder and returns its path, for the tests
    /// that read it.
    /// </summary>
    private static string WriteCollection(TempFolder folder) { var path = folder.File("collection.xml"); File.WriteAllText(path, Collection); return path; }

    [Fact]
    public void ReadRekordbox_ReadsTracksCuesTemposAndPlaylists()
    {
        using var folder = new TempFolder();
        var import = DjCollectionReader.ReadRekordbox(WriteCollection(folder));

        // The http track is dropped, and both file URL forms turn into the same plain path style,
        // "/music/…".
        Assert.Equal(["/music/one.mp3", "/music/two.mp3"], import.Tracks.Select(t => t.FilePath));
        var one = import.Tracks[0];
        // The AverageBpm of "124,5" reads as 124.5, so a comma decimal separator is accepted.
        Assert.Equal(("One", "A1", 124.5, "8A", 255, 300.0), (one.Title, one.Artist, one.Bpm!.Value, one.Key, one.Rating, one.DurationSeconds));
        Assert.Equal(new DjTempo(0.1, 124.5, 4, 1), Assert.Single(one.Tempos));
        // Only two of the three marks survive, because the loop without an End is dropped; the
        // warning that names "One" below comes from that mark.
        Assert.Equal(2, one.Cues.Count);
        Assert.Equal(new DjCue("Drop", 64, 0, null, 255, 0, 0, false, false), one.Cues[0]);
        Assert.True(one.Cues[1].IsLoop);
        Assert.Equal(18, one.Cues[1].EndSeconds);
        Assert.Contains(import.Warnings, w => w.Contains("One"));
        Assert.Contains(import.Warnings, w => w.Contains("Stream"));
        // Folder nodes add their names to the playlist name with " / ", and the root node is left
        // out. The order of entries in "Peak" is kept: track 2 comes before track 1.
        Assert.Equal(["House / Peak", "ByPath"], import.Playlists.Select(p => p.Name));
        Assert.Equal(["/music/two.mp3", "/music/one.mp3"], import.Playlists[0].FilePaths);
        Assert.Equal(["/music/one.mp3"], import.Playlists[1].FilePaths);

        var other = folder.File("other.xml");
        File.WriteAllText(other, "<root><COLLECTION /></root>");
        // A document whose root is not the expected collection root is rejected with
        // InvalidDataException, even though it contains a COLLECTION element.
        Assert.Throws<InvalidDataException>(() => DjCollectionReader.ReadRekordbox(other));
    }

    [Fact]
    public void ReadM3u_SkipsCommentsAndUrlsAndResolvesRelativeEntries()
    {
        using var folder = new TempFolder();
        var path = folder.File("set.m3u8");
        // The file has an extended header, an info line, one relative path, one absolute path and
        // one stream URL.
        File.WriteAllLines(path, ["#EXTM3U", "#EXTINF:123,Artist - Song", "songs/a.mp3", "/music/b.mp3", "https://radio.invalid/live"]);

        var import = DjCollectionReader.ReadM3u(path);

        // The relative entry is resolved against the playlist's folder, and the absolute path is
        // kept as written.
        Assert.Equal([Path.Combine(folder.Path, "songs", "a.mp3"), "/music/b.mp3"], import.Tracks.Select(t => t.FilePath));
        // The single playlist is named after the file without its extension.
        Assert.Equal("set", Assert.Single(import.Playlists).Name);
        Assert.Contains(import.Warnings, w => w.Contains("URL"));
    }

    /// <summary>
    /// Builds one record: a 4-byte ASCII tag, then the payload length as a big-endian 32-bit
    /// number, then the payload. For example, tag "pfil" with a 28-byte payload gives 36 bytes.
    /// </summary>
    private static byte[] Record(string tag, byte[] payload)
    {
        var bytes = new byte[8 + payload.Length];
        Encoding.ASCII.GetBytes(tag).CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)payload.Length);
        payload.CopyTo(bytes, 8);
        return bytes;
    }

    /// <summary>
    /// Text fields are stored as UTF-16 big-endian.
    /// </summary>
    private static byte[] Text(string tag, string value) => Record(tag, Encoding.BigEndianUnicode.GetBytes(value));

    [Fact]
    public void SeratoRead_ReadsDatabaseAndSubcrates()
    {
        using var folder = new TempFolder();
        var database = folder.File("database V2");
        // The database has a version record and one track record, and that track record nests the
        // path, title, artist and BPM text fields.
        File.WriteAllBytes(database, [.. Text("vrsn", "2.0/Serato Scratch LIVE Database"),
            .. Record("otrk", [.. Text("pfil", "/music/one.mp3"), .. Text("tsng", "One"), .. Text("tart", "A1"), .. Text("tbpm", "128")])]);
        Directory.CreateDirectory(folder.File("Subcrates"));
        // A "%%" in a crate file name separates nesting levels, and the crate stores its track
        // path without the leading slash.
        File.WriteAllBytes(folder.File("Subcrates/House%%Deep.crate"), [.. Text("vrsn", "1.0/Serato ScratchLive Crate"),
            .. Record("otrk", Text("ptrk", "music/one.mp3"))]);

        var import = SeratoLibraryReader.Read(database);

        var track = Assert.Single(import.Tracks);
        Assert.Equal(("/music/one.mp3", "One", "A1", 128.0), (track.FilePath, track.Title, track.Artist, track.Bpm!.Value));
        var crate = Assert.Single(import.Playlists);
        // The crate name comes from the file name, with "%%" turned into " / ".
        Assert.Equal("House / Deep", crate.Name);
        // The crate entry "music/one.mp3" is matched to the database path "/music/one.mp3".
        Assert.Equal(["/music/one.mp3"], crate.FilePaths);
    }

    [Fact]
    public void SeratoMarkers_ParseCueAndLoopAndKeepFilledSlots()
    {
        // Sets up the fields at the offsets the parser reads: byte 1 is the slot, the big-endian
        // start sits at offset 2, and the name begins at offset 12, with zero bytes after it.
        var cue = new byte[13 + 5];
        cue[1] = 0;
        BinaryPrimitives.WriteUInt32BigEndian(cue.AsSpan(2), 1000);
        cue[7] = 0xCC; cue[8] = 0x00; cue[9] = 0x11;
        Encoding.ASCII.GetBytes("Drop").CopyTo(cue, 12);
        var loop = new byte[21 + 5];
        // The loop puts slot 2 in byte 1, with start and end positions at offsets 2 and 6 and its
        // name at 20.
        loop[1] = 2;
        BinaryPrimitives.WriteUInt32BigEndian(loop.AsSpan(2), 4000);
        BinaryPrimitives.WriteUInt32BigEndian(loop.AsSpan(6), 8000);
        Encoding.ASCII.GetBytes("Roll").CopyTo(loop, 20);
        // Each entry is an ASCII name, a zero byte, a big-endian body length and then the body.
        byte[] Entry(string name, byte[] body)
        {
            var header = new byte[name.Length + 5];
            Encoding.ASCII.GetBytes(name).CopyTo(header, 0);
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(name.Length + 1), (uint)body.Length);
            return [.. header, .. body];
        }
        byte[] raw = [1, 1, .. Entry("CUE", cue), .. Entry("LOOP", loop), 0];
        // The entries sit between two leading bytes and a trailing zero. They are Base64 encoded
        // with the padding removed, behind two more leading bytes, so the parser must accept
        // unpadded Base64.
        byte[] payload = [1, 1, .. Encoding.ASCII.GetBytes(Convert.ToBase64String(raw).TrimEnd('='))];

        var cues = SeratoLibraryReader.ParseMarkers2(payload);

        // The start of 1000 becomes 1.0 second, and the three bytes at offsets 7 to 9 come back as
        // the cue's colour fields.
        Assert.Equal(new DjCue("Drop", 1.0, 0, null, 0xCC, 0x00, 0x11, false, false), cues[0]);
        // Loop positions 4000 and 8000 become 4.0 and 8.0 seconds, and byte 1 gives slot 2.
        Assert.Equal(("Roll", 4.0, 8.0, 2, true), (cues[1].Name, cues[1].StartSeconds, cues[1].EndSeconds!.Value, cues[1].Slot, cues[1].IsLoop));

        // Splits a value into four bytes of 7 bits each, with the high bit clear; 2000 becomes 0,
        // 0, 15, 80.
        static byte[] Syncsafe(uint v) => [(byte)(v >> 21 & 0x7f), (byte)(v >> 14 & 0x7f), (byte)(v >> 7 & 0x7f), (byte)(v & 0x7f)];
        // The older block holds two entries of 22 bytes after a 6-byte header, with each start one
        // byte into its entry.
        var legacy = new byte[6 + 2 * 22];
        legacy[0] = 2; legacy[1] = 5;
        BinaryPrimitives.WriteUInt32BigEndian(legacy.AsSpan(2), 2);
        Syncsafe(5000).CopyTo(legacy, 6 + 1);
        Syncsafe(2000).CopyTo(legacy, 6 + 22 + 1);

        var merged = SeratoLibraryReader.MergeLegacy(cues, legacy);

        // Slot 0 already had a cue, so it keeps 1.0 second instead of the older 5000 value. The
        // empty slot 1 is filled from the older block, 2000 becoming 2.0 seconds.
        Assert.Equal(1.0, merged.Single(c => c.Slot == 0 && !c.IsLoop).StartSeconds);
        Assert.Equal(2.0, merged.Single(c => c.Slot == 1 && !c.IsLoop).StartSeconds);
    }

    [Fact]
    public void BuildRekordbox_ReadsBackTheSameTracksCuesAndPlaylists()
    {
        using var folder = new TempFolder();
        var data = new DjTrackData { Cues = [new DjCue("Drop", 64, 0, null, 255, 0, 0, false, false), new DjCue("Roll", 10, 1, 18, null, null, null, true, false)] };
        var files = new List<AudioFile>
        {
            new() { FilePath = "/music/one.mp3", Title = "One", Artist = "A1", Bpm = 124.5, Key = "8A", Duration = TimeSpan.FromSeconds(300), ImportedDjData = data },
            new() { FilePath = "/music/two.mp3", Title = "Two" }
        };
        var path = folder.File("out.xml");
        // The playlist names one library track and one path that no row has.
        DjCollectionWriter.BuildRekordbox(files, [new DjPlaylist("Peak", ["/music/two.mp3", "/music/missing.mp3"])]).Save(path);

        var import = DjCollectionReader.ReadRekordbox(path);

        Assert.Equal(["One", "Two"], import.Tracks.Select(t => t.Title));
        Assert.Equal(124.5, import.Tracks[0].Bpm);
        // Cues survive the round trip exactly, including the loop's end and the absent colour.
        Assert.Equal(data.Cues, import.Tracks[0].Cues);
        // The path with no library row is dropped from the written playlist.
        Assert.Equal(["/music/two.mp3"], import.Playlists.Single(p => p.Name == "Peak").FilePaths);
        // The writer adds a playlist holding every written track, so it has 2 entries here.
        Assert.Equal(2, import.Playlists.Single(p => p.Name == "MileDex Colección").FilePaths.Count);
    }

    [Fact]
    public void DjImportStore_MergesSavesAndAppliesImports()
    {
        using var folder = new TempFolder();
        var store = new DjImportStore(folder.File("dj-imports.json"));
        store.Save(new DjLibraryImport("Rekordbox XML", "/x/c.xml", [new DjTrackData { FilePath = "/music/a.mp3", Title = "Old" }], [], []));
        // The source path differs from the first save only in case, so this import replaces the
        // first one instead of adding a second.
        store.Save(new DjLibraryImport("Rekordbox XML", "/X/C.XML", [new DjTrackData { FilePath = "/music/a.mp3", Title = "New", Bpm = 126,
            Cues = [new DjCue("Drop", 32, 0, null, null, null, null, false, false)] }, new DjTrackData { FilePath = "/music/b.mp3" }], [], []));

        var reopened = new DjImportStore(folder.File("dj-imports.json"));
        // The reopened store reads from disk and finds one import with the two tracks of the
        // second save, so the data was persisted.
        Assert.Equal(2, Assert.Single(reopened.Read()).Tracks.Count);
        var file = new AudioFile { FilePath = "/music/a.mp3", Title = "Tag title" };
        // Find matches paths without case.
        DjImportStore.Apply(file, reopened.Find("/MUSIC/A.MP3")!);
        // The imported title overwrites the file's own tag title, and the cue at 32 seconds
        // becomes DropCue.
        Assert.Equal(("New", 126.0, 32.0), (file.Title, file.Bpm!.Value, file.DropCue!.Value));
        Assert.NotNull(file.ImportedDjData);
    }

    [Fact]
    public async Task Converter_ImportsIntoTheLibraryAndExportsIt()
    {
        using var folder = new TempFolder();
        var library = TestLibrary.Create(TestLibrary.UnlockedGate());
        var row = new AudioFile { FilePath = "/music/one.mp3", FileName = "one.mp3" };
        library.AudioFiles.Add(row);
        var store = new DjImportStore(folder.File("dj-imports.json"));
        var converter = new LibraryConverterViewModel(library, new RecordingLog(), store);

        var (import, applied) = await converter.ImportAsync(WriteCollection(folder));
        // Two tracks are read, because the URL entry is dropped, and only one library row matches.
        Assert.Equal((2, 1), (import.Tracks.Count, applied));
        Assert.Equal(("One", 64.0), (row.Title, row.DropCue!.Value));
        Assert.Single(store.Read());

        // Only the one library row is written, although the stored import had two tracks.
        Assert.Equal(1, converter.Export(folder.File("export.xml")));
        var exported = DjCollectionReader.ReadRekordbox(folder.File("export.xml"));
        Assert.Equal("One", Assert.Single(exported.Tracks).Title);
        // "ByPath" comes back from the stored import, and its only entry is in the library.
        Assert.Contains(exported.Playlists, p => p.Name == "ByPath" && p.FilePaths.SequenceEqual(["/music/one.mp3"]));
        File.WriteAllText(folder.File("not-a-collection.xml"), "<root />");
        // The error comes out of ImportAsync itself; only the command wrapper turns it into a
        // status message.
        await Assert.ThrowsAsync<InvalidDataException>(() => converter.ImportAsync(folder.File("not-a-collection.xml")));
    }
}
