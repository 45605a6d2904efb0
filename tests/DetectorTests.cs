/*
 * Tests the authenticity service and its spectral analyzer. Batch analysis runs on generated WAV
 * files with known traits, and single-frame analysis uses synthetic spectra for each verdict
 * branch. Other tests cover importing rows from an SQLite database, quarantining and deleting
 * files, tagging, and the CSV report. Each test builds a new service over a recording log and
 * in-memory settings, so no state carries over between calls. A static field redirects one native
 * SQLite library name before the database test opens anything.
 */
using System.Runtime.InteropServices;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Implementations;
using LanriRel.Services.Interfaces;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LanriRel.Tests;

public class DetectorTests
{
    private static SpectralAuthenticityService Service(RecordingLog? log = null) => new(log ?? new RecordingLog(), new MemorySettings());

    [Fact]
    public async Task AnalyzeBatch_TellsRealFromUpscaledInflatedAndCorruptFiles()
    {
        using var folder = new TempFolder();
        // 132300 samples make 3 seconds at 44100 Hz. The low-pass copy puts a cutoff at 16 kHz
        // that the detector has to find.
        var noise = TestAudio.Noise(132300, 7);
        var lowPassed = TestAudio.LowPass(noise, 16000, 44100);
        string real = TestAudio.WriteWav(folder.File("real.wav"), noise.Length, i => noise[i]);
        string fake = TestAudio.WriteWav(folder.File("fake.wav"), noise.Length, i => lowPassed[i]);
        // The third file repeats the same noise in two channels, padded into 24-bit samples, so
        // its real depth is still 16 bits.
        string inflated = TestAudio.WriteWav(folder.File("inflated.wav"), noise.Length, i => noise[i], channels: 2, padTo24: true);
        string corrupt = folder.File("corrupt.wav");
        // Plain text with a .wav name checks how the batch handles an unreadable file.
        File.WriteAllText(corrupt, "this is only text");
        var reports = new List<(int, int, string)>();

        var results = await Service().AnalyzeBatchAsync([real, fake, inflated, corrupt],
            new SynchronousProgress<(int, int, string)>(reports.Add), CancellationToken.None);

        Assert.Equal(AuthenticityStatus.VerifiedReal, results[0].Status);
        Assert.Equal(AuthenticityStatus.FakeUpscaled, results[1].Status);
        Assert.InRange(results[1].SpectralCutoffHz, 15000, 17000);
        // Padded 16-bit audio is flagged as inflated and gets the upscaled status.
        Assert.Equal((AuthenticityStatus.FakeUpscaled, true, 16), (results[2].Status, results[2].IsBitDepthInflated, results[2].ActualBitDepth));
        Assert.StartsWith("24-BIT INFLADO", results[2].VerdictText);
        Assert.Equal(AuthenticityStatus.CorruptOrHeavyClipping, results[3].Status);
        Assert.Equal([(1, 4, "real.wav"), (2, 4, "fake.wav"), (3, 4, "inflated.wav"), (4, 4, "corrupt.wav")], reports);
        // An already cancelled token makes the batch throw before it analyzes anything.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Service().AnalyzeBatchAsync([real],
            new SynchronousProgress<(int, int, string)>(_ => { }), new CancellationToken(true)));
    }

    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// These are 2048 bin frequencies for a 4096-point spectrum at 44100 Hz. Each bin is about
    /// 10.77 Hz wide, and the top one is near 22,039 Hz.
    /// </summary>
    private static readonly float[] Frequencies = Enumerable.Range(0, 2048).Select(k => k * 44100f / 4096).ToArray();

    /// <summary>
    /// Runs the analyzer on a single frame whose level in each bin comes from levelDb, with the
    /// other inputs held fixed.
    /// </summary>
    private static SpectralAnalysisReport Analyze(Func<float, float> levelDb, string format, int declaredKbps) =>
        AuthenticitySpectralAnalyzer.Analyze([Frequencies.Select(levelDb).ToArray()], Frequencies, 44100, format,
            declaredKbps, 16, TimeSpan.FromMinutes(4), false, 0, -1);

    [Fact]
    public void Analyze_Branches()
    {
        // A sharp drop from -50 to -130 dB at 16 kHz, in a file declared at 320 kbps, gives an
        // estimate of 128 kbps and an upscaled verdict.
        var inflatedMp3 = Analyze(f => f < 16000 ? -50 : -130, "MP3", 320);
        Assert.Equal((AuthenticityStatus.FakeUpscaled, 128, 16000.0), (inflatedMp3.Status, inflatedMp3.EstimatedBitrateKbps, inflatedMp3.SpectralCutoffHz));
        Assert.StartsWith("MP3 INFLADO", inflatedMp3.VerdictText);

        // Above 17 kHz the level falls 1 dB per 100 Hz; for example, it is -60 dB at 18 kHz. That
        // gradual slope counts as a dark master, not a hard wall.
        var dark = Analyze(f => f < 17000 ? -50 : -50 - (f - 17000) / 100, "FLAC", 900);
        Assert.Equal(AuthenticityStatus.DarkMasterAnalog, dark.Status);

        // A 500 Hz dip to -90 dB inside an otherwise flat spectrum is marked as a hole and makes
        // the result inconclusive. The fully flat spectrum on the next line is verified real.
        var holes = Analyze(f => f is >= 15000 and <= 15500 ? -90 : -50, "WAV", 1411);
        Assert.Equal((AuthenticityStatus.SuspiciousOrInconclusive, true), (holes.Status, holes.HasSpectralHoles));
        Assert.Equal(AuthenticityStatus.VerifiedReal, Analyze(_ => -50, "WAV", 1411).Status);

        // No frames and no frequencies give the corrupt status instead of an exception.
        var empty = AuthenticitySpectralAnalyzer.Analyze([], [], 44100, "WAV", 1411, 16, TimeSpan.Zero, false, 0, 0);
        Assert.Equal((AuthenticityStatus.CorruptOrHeavyClipping, "Ilegible"), (empty.Status, empty.EstimatedCodecOrigin));
    }

    /// <summary>
    /// This is a static field, so the resolver is registered only once per run;
    /// SetDllImportResolver throws if it is called twice for the same assembly.
    /// </summary>
    private static readonly bool SqliteMapped = MapWindowsSqlite();

    /// <summary>Windows ships winsqlite3.dll; here the reader is pointed at the bundled e_sqlite3.</summary>
    private static bool MapWindowsSqlite()
    {
        NativeLibrary.SetDllImportResolver(typeof(SqliteNativeReader).Assembly, (name, assembly, path) =>
            name == "winsqlite3.dll" ? NativeLibrary.Load("e_sqlite3", typeof(SqliteConnection).Assembly, null) : IntPtr.Zero);
        return true;
    }

    [Fact]
    public async Task FakinTheFunkImport_ReadsRowsWithDefaultsForAbsentColumns()
    {
        // Reading the field forces its initializer to run before the service opens a database.
        Assert.True(SqliteMapped);
        using var folder = new TempFolder();
        string CreateDatabase(string name, string sql)
        {
            // With pooling off, disposing the connection really closes the file, so the test can
            // overwrite it afterwards.
            using var connection = new SqliteConnection("Data Source=" + folder.File(name) + ";Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
            return folder.File(name);
        }
        // The table has only four columns, so the remaining result fields fall back to their
        // defaults.
        var database = CreateDatabase("fakinthefunk.db3", "CREATE TABLE Tracks (FilePath TEXT, Bitrate INTEGER, CutoffHz REAL, Verdict TEXT);" +
            "INSERT INTO Tracks VALUES ('/music/a.mp3', 320, 16000, 'Fake (upscaled)'), ('/music/b.flac', 1411, 21500, 'OK');");
        var imported = new List<AudioAuthenticityResult>();

        await Service().ImportFakinTheFunkDbAsync(database, imported.Add, CancellationToken.None);

        Assert.Equal(2, imported.Count);
        // The file name and the upper-cased container come from the path. 16000 Hz becomes 16.0
        // kHz, and the sample rate defaults to 44100.
        Assert.Equal(("a.mp3", "MP3", 320, 16.0, AuthenticityStatus.FakeUpscaled, 44100),
            (imported[0].FileName, imported[0].ContainerFormat, imported[0].DeclaredBitrateKbps, imported[0].SpectralCutoffKhz, imported[0].Status, imported[0].SampleRate));
        Assert.Equal(AuthenticityStatus.VerifiedReal, imported[1].Status);
        // A bit depth that is absent stays null instead of taking a number as its default.
        Assert.Null(imported[1].DeclaredBitDepth);

        // A damaged page partway through the table fails the import instead of ending it early.
        var damaged = CreateDatabase("damaged.db3", "CREATE TABLE Tracks (FilePath TEXT); WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 200) " +
            "INSERT INTO Tracks SELECT '/music/' || i || hex(zeroblob(100)) || '.mp3' FROM n;");
        // The last 4096 bytes are overwritten with 0xFF.
        using (var file = File.OpenWrite(damaged)) { file.Seek(-4096, SeekOrigin.End); file.Write(Enumerable.Repeat((byte)0xFF, 4096).ToArray()); }
        imported.Clear();
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service().ImportFakinTheFunkDbAsync(damaged, imported.Add, CancellationToken.None));
        // Rows before the damaged page were already passed to the callback when the import failed.
        Assert.NotEmpty(imported);
    }

    [Fact]
    public async Task MovingFiles_QuarantinesWithNewNamesAndFallsBackFromTheRecycleBin()
    {
        using var folder = new TempFolder();
        var quarantine = Directory.CreateDirectory(folder.File("quarantine")).FullName;
        File.WriteAllText(Path.Combine(quarantine, "a.wav"), "already here");
        Directory.CreateDirectory(folder.File("x"));
        File.WriteAllText(folder.File("a.wav"), "first");
        File.WriteAllText(folder.File("x/a.wav"), "second");

        // Both sources are called "a.wav", and that name is already taken in quarantine; the third
        // path does not exist.
        var moved = await Service().QuarantineFilesAsync([folder.File("a.wav"), folder.File("x/a.wav"), folder.File("missing.wav")], quarantine);

        Assert.Equal([true, true, false], moved.Select(r => r.Success));
        // Every result reports "Quarantine" as its destination, including the failed one.
        Assert.All(moved, r => Assert.Equal("Quarantine", r.Destination));
        // Name clashes are resolved with an increasing suffix, "a (2).wav" and then "a (3).wav",
        // while the existing "a.wav" stays untouched.
        Assert.Equal(["first", "second"], new[] { "a (2).wav", "a (3).wav" }.Select(n => File.ReadAllText(Path.Combine(quarantine, n))));

        File.WriteAllText(folder.File("b.wav"), "recycle me");
        var deleted = Assert.Single(await Service().DeleteFilesAsync([folder.File("b.wav")], true, quarantine));
        // The outcome is checked only where the test expects the fallback; on Windows the file may
        // really go to the recycle bin.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal((true, "Quarantine"), (deleted.Success, deleted.Destination));
            // With no clash, the file keeps its original name in quarantine.
            Assert.Equal("recycle me", File.ReadAllText(Path.Combine(quarantine, "b.wav")));
        }
    }

    [Fact]
    public async Task TaggingAndCsvReport()
    {
        using var folder = new TempFolder();
        var result = new AudioAuthenticityResult
        {
            FilePath = TestAudio.WriteWav(folder.File("song.wav"), 4410, i => 0.1f), FileName = "song, live.wav",
            Status = AuthenticityStatus.FakeUpscaled, EstimatedBitrateKbps = 128, SpectralCutoffHz = 16000, VerdictText = "Muro \"16\" kHz"
        };
        var missing = new AudioAuthenticityResult { FilePath = folder.File("gone.wav"), FileName = "gone.wav" };

        // The first run writes one file and skips the missing one.
        Assert.Equal(new TagOperationSummary(1, 0, 1, 0), await Service().TagFilesWithAuthenticityAsync([result, missing]));
        // A second run on the same file changes nothing, so tagging does not repeat.
        Assert.Equal(new TagOperationSummary(0, 1, 0, 0), await Service().TagFilesWithAuthenticityAsync([result]));
        using (var file = TagLib.File.Create(result.FilePath)) Assert.Contains("FAKE / INFLADO", file.Tag.Comment);

        var csv = folder.File("report.csv");
        await Service().ExportCsvReportAsync(csv, [result, missing]);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(3, lines.Length);
        // A byte-order mark may come before the header, so it is trimmed before the header is
        // compared.
        Assert.StartsWith("Archivo,Ruta", lines[0].TrimStart('\uFEFF'));
        // The field with a comma is quoted, and the quotes inside the verdict are doubled.
        Assert.StartsWith("\"song, live.wav\",", lines[1]);
        Assert.Contains("\"Muro \"\"16\"\" kHz\"", lines[1]);
    }
}
