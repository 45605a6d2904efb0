/*
 * Tests the library scan and the audio helpers against files the tests write themselves: tagged
 * WAV files, a bundled Ogg Vorbis clip and a saved DJ import. The scan tests create a library with
 * TestLibrary.Create and an unlocked gate, await ProcessPathsAsync, and then read rows, progress
 * and status from the view model. The other tests cover opening streams, sample-exact Vorbis
 * seeking, band-split waveform points and rewriting the cue comment in the tag.
 */
using System.Collections.Specialized;
using LanriRel.Helpers;
using LanriRel.Models;
using NAudio.Wave;
using Xunit;

namespace LanriRel.Tests;

public class LibraryTests
{
    /// <summary>
    /// Bundled clip next to the test binaries.
    /// </summary>
    private static string Ogg => Path.Combine(AppContext.BaseDirectory, "Data", "chirp.ogg");

    /// <summary>
    /// Writes two tagged WAVs, one of them in a subfolder, plus a text file. Whether the subfolder
    /// file is imported shows whether the scan recursed, and the text file must never become a row.
    /// </summary>
    private static TempFolder WriteLibraryFolder()
    {
        var folder = new TempFolder();
        TestAudio.Tag(TestAudio.WriteWav(folder.File("one.wav"), 22050, i => MathF.Sin(i * 0.05f) * 0.3f), "First Song");
        Directory.CreateDirectory(folder.File("sub"));
        TestAudio.Tag(TestAudio.WriteWav(folder.File("sub/two.wav"), 44100, i => MathF.Sin(i * 0.02f) * 0.3f), "Second Song");
        File.WriteAllText(folder.File("notes.txt"), "not audio");
        return folder;
    }

    [Fact]
    public async Task ProcessPaths_ImportsTaggedFilesAndFollowsTheSubfolderSetting()
    {
        using var folder = WriteLibraryFolder();
        var settings = new MemorySettings();
        var library = TestLibrary.Create(TestLibrary.UnlockedGate(), settings);

        await library.ProcessPathsAsync([folder.Path]);

        Assert.Equal(["First Song", "Second Song"], library.AudioFiles.Select(f => f.Title).Order());
        Assert.All(library.AudioFiles, f => Assert.Equal("OK", f.Status));
        // 44100 frames at the default rate give one second, checked to two decimal places.
        Assert.Equal(1.0, library.AudioFiles.Single(f => f.Title == "Second Song").Duration.TotalSeconds, 2);
        // Progress reaches 100 with two files counted; the text file is not counted.
        Assert.Equal((100.0, 2, folder.Path), (library.ProgressValue, library.ProcessedFilesCount, library.CurrentLibraryPath));
        Assert.False(library.IsScanning);

        // The second library shares this settings object, so turning off recursion applies to it.
        // Passing notes.txt directly checks that an explicitly named non-audio path is still
        // skipped.
        settings.Config.RecursivelyScanFolders = false;
        var flat = TestLibrary.Create(TestLibrary.UnlockedGate(), settings);
        await flat.ProcessPathsAsync([folder.Path, folder.File("notes.txt")]);
        Assert.Equal("one.wav", Assert.Single(flat.AudioFiles).FileName);
    }

    [Fact]
    public async Task ProcessPaths_CancelledScanMarksUnfinishedRows()
    {
        using var folder = WriteLibraryFolder();
        var library = TestLibrary.Create(TestLibrary.UnlockedGate());
        // Cancelling on the first Add event stops the scan after rows exist. The test expects both
        // rows to be present but marked cancelled, with the Spanish status texts.
        library.AudioFiles.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add) library.CancelScanCommand.Execute(null);
        };

        await library.ProcessPathsAsync([folder.Path]);

        Assert.Equal(2, library.AudioFiles.Count);
        Assert.All(library.AudioFiles, f => Assert.Equal(("Advertencia", "Cancelado"), (f.Status, f.StatusMessage)));
        Assert.Equal("Escaneo cancelado por el usuario.", library.ProgressText);
    }

    [Fact]
    public async Task ProcessPaths_GivesARowItsSavedDjImport()
    {
        using var folder = new TempFolder();
        var path = TestAudio.WriteWav(folder.File("known.wav"), 4410, i => 0.1f);
        // Saves to the shared default store a track whose FilePath is the scanned file, so the
        // scan can attach BPM, key and the drop cue to that row.
        DjImportStore.Default.Save(new DjLibraryImport("Rekordbox XML", folder.File("c.xml"), [new DjTrackData { FilePath = path, Bpm = 126, Key = "8A",
            Cues = [new DjCue("Drop", 32, 0, null, null, null, null, false, false)] }], [], []));
        var library = TestLibrary.Create(TestLibrary.UnlockedGate());

        await library.ProcessPathsAsync([path]);

        var row = Assert.Single(library.AudioFiles);
        Assert.Equal((126.0, "8A", 32.0), (row.Bpm!.Value, row.Key, row.DropCue!.Value));
        Assert.NotNull(row.ImportedDjData);
    }

    [Fact]
    public void AudioStreamFactory_OpensWavAndOggVorbis()
    {
        using var folder = new TempFolder();
        // 8000 frames at 16000 Hz give 0.5 seconds.
        using (var wav = AudioStreamFactory.Open(TestAudio.WriteWav(folder.File("a.wav"), 8000, i => 0.1f, 16000)))
            Assert.Equal((16000, 0.5), (wav.WaveFormat.SampleRate, wav.TotalTime.TotalSeconds));
        using var ogg = AudioStreamFactory.Open(Ogg);
        Assert.IsType<VorbisWaveStream>(ogg);
        Assert.Equal(22050, ogg.WaveFormat.SampleRate);
    }

    [Fact]
    public void VorbisWaveStream_ReadsAllFramesSeeksToTheSameSamplesAndRefusesOtherFiles()
    {
        using var stream = new VorbisWaveStream(Ogg);
        Assert.True(stream.HasIndexedSeekRange);
        // The buffer is larger than the clip, so the loop ends on a zero-length read and not on a
        // full buffer.
        var all = new float[140000];
        int total = 0, read;
        while ((read = stream.Read(all, total, all.Length - total)) > 0) total += read;
        // Position is in bytes, four per frame of 32-bit float audio, so frame N matches index N
        // of all. For example, 132300 frames at 22050 Hz is six seconds.
        Assert.Equal(132300, total);
        Assert.Equal(stream.Length, stream.Position);

        float[] At(long frame)
        {
            stream.Position = frame * 4;
            var block = new float[64];
            Assert.Equal(64, stream.Read(block, 0, 64));
            return block;
        }
        var expected = all.AsSpan(90000, 64).ToArray();
        // Jumping to 100 and then back to 90000 must give the same samples as before, so a seek
        // cannot depend on the previous position.
        Assert.Equal(expected, At(90000));
        Assert.Equal(all.AsSpan(100, 64).ToArray(), At(100));
        Assert.Equal(expected, At(90000));
        Assert.Equal(all.AsSpan(90100, 64).ToArray(), At(90100));

        using var folder = new TempFolder();
        // A WAV file is not Vorbis, so construction must fail.
        Assert.ThrowsAny<Exception>(() => new VorbisWaveStream(TestAudio.WriteWav(folder.File("x.wav"), 1000, i => 0f)));
    }

    [Fact]
    public void BuildWaveform_FollowsBassThenTreble()
    {
        using var folder = new TempFolder();
        // 88200 frames at 44100 Hz give one second of a 60 Hz tone followed by one second of an
        // 8000 Hz tone.
        var path = TestAudio.WriteWav(folder.File("bands.wav"), 88200,
            i => 0.5f * MathF.Sin(2 * MathF.PI * (i < 44100 ? 60 : 8000) * i / 44100f));

        var points = RekordboxSpectralWaveformBuilder.BuildWaveform(path, 40);

        Assert.Equal(40, points.Count);
        // Forty points over two seconds cover 0.05 s each. Points 18 to 21 straddle the switch at
        // one second and are left unchecked.
        Assert.All(points.Take(18), p => Assert.True(p.Low > p.High));
        Assert.All(points.Skip(22), p => Assert.True(p.High > p.Low));
        // The loudest band of each point stays between 0 and 1.
        Assert.All(points, p => Assert.InRange(Math.Max(p.Low, Math.Max(p.Mid, p.High)), 0f, 1f));
    }

    [Fact]
    public void PersistCueComment_ReplacesTheCueBlockAndUnchangedEditsLeaveTheFile()
    {
        using var folder = new TempFolder();
        var path = TestAudio.WriteWav(folder.File("cues.wav"), 4410, i => 0.1f);
        TestAudio.Tag(path, "Song", "Nice [Cues: Drop 64.0s]");

        // The old bracketed cue block is replaced and the text before it is kept. 12.34 seconds is
        // written with one decimal, as 12.3s.
        RekordboxXml.PersistCueComment(path, [new RekordboxCue("Intro", 12.34)]);

        using (var file = TagLib.File.Create(path)) Assert.Equal("Nice [Cues: Intro 12.3s]", file.Tag.Comment);
        var before = File.ReadAllBytes(path);
        // The edit callback returns false, which must discard the change and leave the file's
        // bytes identical.
        Assert.False(AudioTagEditTransaction.Update(path, true, file => { file.Tag.Comment = "changed"; return false; }));
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.True(AudioTagEditTransaction.Update(path, true, file => { file.Tag.Comment = "safe"; return true; }));
        // No temporary or backup file may remain next to the edited file.
        Assert.Equal(["cues.wav"], Directory.GetFiles(folder.Path).Select(Path.GetFileName));
    }
}
