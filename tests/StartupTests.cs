/*
 * Tests startup plumbing: handing file paths to a running instance over a named pipe, and choosing
 * the start language from store settings, web settings and the system. It also covers localized
 * startup messages, moving the web build's data folder into the store folder, and the settings
 * service's defaults, schema migration, broken-file handling and debounced saving. Anchors keeps
 * two dictionaries that the migration reads and writes through callbacks, so copying of anchor
 * values can be checked in memory.
 */
using System.Globalization;
using System.Text.Json;
using LanriRel.Helpers;
using LanriRel.Services.Implementations;
using Xunit;

namespace LanriRel.Tests;

public class StartupTests
{
    [Fact]
    public async Task FileActivation_NormalizesPathsAndReachesTheListeningInstance()
    {
        var expected = Path.GetFullPath("a.mp3");
        // Relative and ./ forms collapse to one full path and blanks are dropped. /x/B.mp3 and
        // /x/b.mp3 count as one path, and the first spelling is kept.
        Assert.Equal([expected, "/x/B.mp3"], FileActivationBroker.NormalizePaths(["a.mp3", "./a.mp3", " ", "/x/B.mp3", "/x/b.mp3"]));

        var pipe = "djhelper-test-" + Guid.NewGuid().ToString("N");
        // With no listener on the pipe yet, sending must fail within the 200 ms timeout.
        Assert.False(FileActivationBroker.TrySend(["/x/one.mp3"], pipe, 200));
        // Continuations run asynchronously, so completing the task from the listener callback does
        // not run the test's code inline on that thread.
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource();
        var listening = FileActivationBroker.ListenAsync(paths => received.TrySetResult(paths), stop.Token, pipe);

        // Duplicates are removed before the listener receives the paths.
        Assert.True(FileActivationBroker.TrySend(["/x/one.mp3", "/x/one.mp3"], pipe));
        Assert.Equal(["/x/one.mp3"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        stop.Cancel();
        // Cancelling the token ends listening with an OperationCanceledException and not with
        // normal completion.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listening);
    }

    [Fact]
    public void SelectLanguage_FollowsStoreWebSystemAndSpanishOrder()
    {
        using var folder = new TempFolder();
        string store = folder.File("store.json"), web = folder.File("web.json");
        File.WriteAllText(store, """{"Language":"PT"}""");
        File.WriteAllText(web, """{"Language":"en"}""");
        // The store file wins, and its value is lowercased.
        Assert.Equal("pt", StartupLocalization.SelectLanguage(store, web, "es"));

        File.WriteAllText(store, """{"Language":"fr"}""");
        // An unsupported store value falls through to the web file.
        Assert.Equal("en", StartupLocalization.SelectLanguage(store, web, "es"));

        File.WriteAllText(store, "{ broken");
        // The store file is broken and the web file is padded past nine megabytes. Both are
        // ignored, so the system language is used.
        File.WriteAllText(web, """{"Language":"en" """ + new string(' ', 9 * 1024 * 1024) + "}");
        Assert.Equal("pt", StartupLocalization.SelectLanguage(store, web, "pt"));
        // With no usable file and an unsupported system language, Spanish is used.
        Assert.Equal("es", StartupLocalization.SelectLanguage(store, folder.File("missing.json"), "fr"));
    }

    [Fact]
    public void StartupMessages_ComeInEachLanguage()
    {
        foreach (var issue in Enum.GetValues<StartupIssue>())
        {
            // Every issue needs three different texts, and an unsupported language must give the
            // Spanish one.
            var texts = new[] { "es", "en", "pt" }.Select(language => StartupLocalization.Message(issue, language)).ToArray();
            Assert.Equal(3, texts.Distinct().Count());
            Assert.Equal(texts[0], StartupLocalization.Message(issue, "fr"));
        }
        Assert.StartsWith("We could not contact", StartupLocalization.Message(StartupIssue.FileActivation, "en"));
    }

    private sealed class Anchors
    {
        /// <summary>
        /// Values the migration must copy into Destination.
        /// </summary>
        public Dictionary<string, string?> Source { get; } = new() { ["AppSecurityToken"] = "token", ["LastTrustedUtc"] = "2026-01-01" };
        public Dictionary<string, string?> Destination { get; } = [];

        /// <summary>
        /// Source reads go to Source, and destination reads and writes go to Destination. The
        /// checkpoint callback receives step names, so a test can fail or change files in the
        /// middle of a run.
        /// </summary>
        public StoreDataMigration Migration(string root, Action<string>? checkpoint = null) => new(root,
            name => Source.GetValueOrDefault(name), name => Destination.GetValueOrDefault(name),
            (name, value) => Destination[name] = value, checkpoint);
    }

    private static string WriteWebData(TempFolder folder)
    {
        // The web data sits in a LanriRel folder under the root; the migration target is
        // LanriRelStore beside it.
        var web = Directory.CreateDirectory(folder.File("LanriRel")).FullName;
        File.WriteAllText(Path.Combine(web, "app_settings.json"), """{"Language":"en"}""");
        File.WriteAllText(Path.Combine(web, "license_state.dat"), "licence");
        File.WriteAllText(Path.Combine(web, "dj-imports.json"), "[]");
        return web;
    }

    [Fact]
    public void Migration_CopiesTheWebDataAndWritesAnchors()
    {
        using var folder = new TempFolder();
        var web = WriteWebData(folder);
        var anchors = new Anchors();

        // The result strings name the path the migration took, and a second run must find the
        // migration already completed.
        Assert.Equal("migrated", anchors.Migration(folder.Path).Run(() => false));

        foreach (var name in new[] { "app_settings.json", "license_state.dat", "dj-imports.json" })
            Assert.Equal(File.ReadAllText(Path.Combine(web, name)), File.ReadAllText(folder.File("LanriRelStore/" + name)));
        Assert.Equal(anchors.Source, anchors.Destination);
        Assert.Equal("already-completed", anchors.Migration(folder.Path).Run(() => false));
    }

    [Fact]
    public void Migration_ResumesAReadyStagingAndRefusesChangesAndOtherData()
    {
        using var folder = new TempFolder();
        var web = WriteWebData(folder);
        var anchors = new Anchors();

        // Changing a source file after it has been copied must abort the run and leave no
        // destination folder.
        Assert.Throws<IOException>(() => anchors.Migration(folder.Path,
            step => { if (step == "copied-app_settings.json") File.AppendAllText(Path.Combine(web, "app_settings.json"), " "); }).Run(() => false));
        Assert.False(Directory.Exists(folder.File("LanriRelStore")));
        Assert.Throws<IOException>(() => anchors.Migration(folder.Path).Run(() => true));

        // Failing once the staged copy is ready leaves that copy in place, and the next run
        // resumes from it.
        Assert.Throws<InvalidOperationException>(() => anchors.Migration(folder.Path,
            step => { if (step == "snapshot-ready") throw new InvalidOperationException("stop"); }).Run(() => false));
        Assert.Equal("resumed-ready-snapshot", anchors.Migration(folder.Path).Run(() => false));
        Assert.True(File.Exists(folder.File("LanriRelStore/license_state.dat")));

        using var other = new TempFolder();
        WriteWebData(other);
        Directory.CreateDirectory(other.File("LanriRelStore"));
        File.WriteAllText(other.File("LanriRelStore/app_settings.json"), "mine");
        // A destination that already holds data is kept untouched and not overwritten.
        Assert.Equal("existing-destination-preserved", new Anchors().Migration(other.Path).Run(() => false));
        Assert.Equal("mine", File.ReadAllText(other.File("LanriRelStore/app_settings.json")));
    }

    [Fact]
    public void Settings_WritesDefaultsInTheStartLanguageMigratesOnceAndKeepsBrokenFiles()
    {
        using var folder = new TempFolder();
        var path = folder.File("app_settings.json");
        // The UI culture is changed in the loop, so it is saved here and restored in finally.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            // Without a file, the language comes from the UI culture: English is supported and
            // German falls back to Spanish. The new file is written at schema 3, and
            // SelectLanguage reads it back.
            foreach (var (system, expected) in new[] { ("en-US", "en"), ("de-DE", "es") })
            {
                File.Delete(path);
                CultureInfo.CurrentUICulture = new CultureInfo(system);
                using (var fresh = new SettingsService(new RecordingLog(), path, null))
                    Assert.Equal((expected, 3), (fresh.Config.Language, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("SettingsSchemaVersion").GetInt32()));
                Assert.Equal(expected, StartupLocalization.SelectLanguage(path, folder.File("web.json"), "pt"));
            }
            // A file without a schema version is migrated: safe save is turned off and the file is
            // rewritten at schema 3, keeping its language.
            File.WriteAllText(path, """{"Language":"pt","EnableSafeSave":true}""");
            using (var migrated = new SettingsService(new RecordingLog(), path, null))
            {
                Assert.False(migrated.Config.EnableSafeSave);
                var saved = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
                Assert.Equal((3, false, "pt"), (saved.GetProperty("SettingsSchemaVersion").GetInt32(), saved.GetProperty("EnableSafeSave").GetBoolean(), saved.GetProperty("Language").GetString()));
            }
            // The file is already at schema 3, so the migration does not run again and a safe save
            // set back to true is kept.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"EnableSafeSave\": false", "\"EnableSafeSave\": true"));
            using (var again = new SettingsService(new RecordingLog(), path, null))
                Assert.True(again.Config.EnableSafeSave);

            // A broken file gives Spanish defaults and one warning, and the file is left as it
            // was.
            File.WriteAllText(path, "{ broken");
            var log = new RecordingLog();
            using (var broken = new SettingsService(log, path, null))
            {
                Assert.Equal("es", broken.Config.Language);
                Assert.Single(log.Warnings);
            }
            Assert.Equal("{ broken", File.ReadAllText(path));
        }
        finally { CultureInfo.CurrentUICulture = culture; }
    }

    [Fact]
    public async Task Settings_DebouncesQuickChangesIntoOneSave()
    {
        using var folder = new TempFolder();
        var path = folder.File("app_settings.json");
        using var settings = new SettingsService(new RecordingLog(), path, TimeSpan.FromMilliseconds(300));
        var writes = 0;
        // Each save is counted as a rename onto app_settings.json.
        using var watcher = new FileSystemWatcher(folder.Path) { EnableRaisingEvents = true };
        watcher.Renamed += (_, e) => { if (e.Name == "app_settings.json") Interlocked.Increment(ref writes); };

        settings.Config.Language = "en";
        settings.Config.QuarantineFolder = "/q";
        // Changes are not written at once.
        Assert.DoesNotContain("/q", File.ReadAllText(path));

        await Task.Delay(1500);
        Assert.Contains("/q", File.ReadAllText(path));
        // Two quick changes within the 300 ms window must produce a single save.
        Assert.Equal(1, writes);
    }
}
