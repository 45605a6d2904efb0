/*
 * Tests exporting user data to JSON and restoring it into another profile. It covers merge,
 * overwrite and replace, full rollback on failure, refusal of files that are not exports, and the
 * rules for export destinations. Profile ties a settings service, an import store and a library
 * view model to one root folder. ExportAndRead builds the export from a separate source profile
 * and reads it back, so each restore goes into a target that shares only the document with the
 * source.
 */
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Implementations;
using LanriRel.ViewModels;
using Xunit;

namespace LanriRel.Tests;

public class RestoreTests
{
    private sealed class Profile : IDisposable
    {
        public Profile(string root)
        {
            Root = Directory.CreateDirectory(root).FullName;
            // The five-minute delay postpones debounced saves past the test, so the settings file
            // changes through explicit saves and the restore.
            Settings = new SettingsService(new RecordingLog(), Path.Combine(Root, "app_settings.json"), TimeSpan.FromMinutes(5));
            Imports = new DjImportStore(Path.Combine(Root, "dj-imports.json"));
            Library = TestLibrary.Create(TestLibrary.UnlockedGate(), Settings);
        }

        public string Root { get; }
        public SettingsService Settings { get; }
        public DjImportStore Imports { get; }
        public LibraryViewModel Library { get; }
        /// <summary>
        /// Disposing the settings service is the only cleanup here; the folder itself belongs to
        /// the caller's TempFolder.
        /// </summary>
        public void Dispose() => Settings.Dispose();
    }

    private static DjLibraryImport Import(string title) =>
        new("Rekordbox XML", "/x/c.xml", [new DjTrackData { FilePath = "/music/a.mp3", Title = title }], [], []);

    private static async Task<StoreRestoreDocument> ExportAndRead(TempFolder folder)
    {
        using var source = new Profile(folder.File("source"));
        source.Settings.Config.Language = "en";
        source.Settings.Config.QuarantineFolder = folder.File("quarantine");
        // The exported B has a different title from the target's local B, so the restore modes can
        // be told apart by title.
        var library = new[] { new AudioFile { FilePath = "/music/a.mp3", Title = "A" }, new AudioFile { FilePath = "/music/b.mp3", Title = "B exported" } };
        File.WriteAllText(folder.File("export.json"), StoreDataExport.CreateJson(source.Settings.Config, library, [Import("Exported")]));
        return await StoreUserDataRestore.ReadAsync(folder.File("export.json"));
    }

    [Fact]
    public async Task ExportThenRestore_MergesOverwritesAndReplaces()
    {
        using var folder = new TempFolder();
        var document = await ExportAndRead(folder);
        Assert.True(document.CanRestoreLocation);
        using var target = new Profile(folder.File("target"));
        target.Library.AudioFiles.Add(new AudioFile { FilePath = "/music/b.mp3", Title = "B local" });
        target.Library.AudioFiles.Add(new AudioFile { FilePath = "/music/c.mp3", Title = "C local" });

        // The default merge keeps existing rows with their local titles and appends the new track
        // A with the given status. It writes settings and imports, and returns a backup folder
        // holding the earlier data. OutputLocation also restores the quarantine folder path.
        var backup = StoreRestoreCoordinator.Apply(document, new StoreRestoreOptions(OutputLocation: true), target.Settings,
            target.Imports, target.Library, target.Root, "Restaurada")!;

        Assert.Equal(["B local", "C local", "A"], target.Library.AudioFiles.Select(f => f.Title));
        Assert.Equal("Restaurada", target.Library.AudioFiles[2].Status);
        Assert.Equal(("en", folder.File("quarantine")), (target.Settings.Config.Language, target.Settings.Config.QuarantineFolder));
        Assert.Contains("\"Language\": \"en\"", File.ReadAllText(Path.Combine(target.Root, "app_settings.json")));
        Assert.Equal("Exported", new DjImportStore(Path.Combine(target.Root, "dj-imports.json")).Read().Single().Tracks[0].Title);
        Assert.True(File.Exists(Path.Combine(backup, "before-user-data.json")));
        // The pending marker must be gone once the restore completes.
        Assert.False(File.Exists(Path.Combine(target.Root, "restore-pending.json")));

        // Overwrite updates matching paths in place, so B takes the exported title and keeps its
        // position, while C, absent from the export, stays.
        StoreRestoreCoordinator.Apply(document, new StoreRestoreOptions(OverwriteExisting: true), target.Settings, target.Imports, target.Library, target.Root, "R");
        Assert.Equal(["B exported", "C local", "A"], target.Library.AudioFiles.Select(f => f.Title));

        // Replace drops the local rows and leaves exactly the exported tracks, in export order.
        StoreRestoreCoordinator.Apply(document, new StoreRestoreOptions(Replace: true), target.Settings, target.Imports, target.Library, target.Root, "R");
        Assert.Equal(["A", "B exported"], target.Library.AudioFiles.Select(f => f.Title));
    }

    [Fact]
    public async Task FailedRestore_RollsEverythingBack()
    {
        using var folder = new TempFolder();
        var document = await ExportAndRead(folder);
        using var target = new Profile(folder.File("target"));
        target.Imports.Save(Import("Mine"));
        target.Settings.Config.Language = "pt";
        target.Settings.Save();
        target.Library.AudioFiles.Add(new AudioFile { FilePath = "/music/c.mp3", Title = "C local" });
        string settingsFile = Path.Combine(target.Root, "app_settings.json"), importsFile = Path.Combine(target.Root, "dj-imports.json");
        var (settingsBefore, importsBefore) = (File.ReadAllBytes(settingsFile), File.ReadAllBytes(importsFile));

        // The step callback fails after the imports are written. Both files, the in-memory
        // settings and imports, and the library rows must then all return to their earlier state.
        Assert.Throws<IOException>(() => StoreRestoreCoordinator.Apply(document, new StoreRestoreOptions(), target.Settings,
            target.Imports, target.Library, target.Root, "R", step => { if (step == "imports-written") throw new IOException("disk"); }));

        Assert.Equal(settingsBefore, File.ReadAllBytes(settingsFile));
        Assert.Equal(importsBefore, File.ReadAllBytes(importsFile));
        Assert.Equal("pt", target.Settings.Config.Language);
        Assert.Equal("Mine", target.Imports.Read().Single().Tracks[0].Title);
        Assert.Equal(["C local"], target.Library.AudioFiles.Select(f => f.Title));
        Assert.False(File.Exists(Path.Combine(target.Root, "restore-pending.json")));
    }

    [Fact]
    public async Task ReadAsync_RefusesFilesThatAreNotExports()
    {
        using var folder = new TempFolder();
        // One file is valid JSON with the wrong format name and the other is truncated JSON. Both
        // must surface as IOException.
        File.WriteAllText(folder.File("other.json"), """{"format":"Something-Else","schemaVersion":1}""");
        File.WriteAllText(folder.File("broken.json"), "{ \"format\": ");

        await Assert.ThrowsAsync<IOException>(() => StoreUserDataRestore.ReadAsync(folder.File("other.json")));
        await Assert.ThrowsAsync<IOException>(() => StoreUserDataRestore.ReadAsync(folder.File("broken.json")));
    }

    [Fact]
    public void ExportDestination_RefusesReservedNamesAndProtectedRoots()
    {
        using var folder = new TempFolder();
        string data = folder.File("data"), install = folder.File("app"), packages = folder.File("packages");
        // Destinations under the data, install, packages or web roots are refused, as are relative
        // paths, files not ending in .json and reserved names such as app_settings.json.
        bool Allowed(string path) => StoreDataExport.IsAllowedDestination(path, data, install, packages, folder.File("web"));

        Assert.True(Allowed(folder.File("docs/backup.json")));
        Assert.False(Allowed(folder.File("docs/app_settings.json")));
        Assert.False(Allowed(folder.File("docs/backup.txt")));
        Assert.False(Allowed("backup.json"));
        Assert.False(Allowed(folder.File("data/backup.json")));
        Assert.False(Allowed(folder.File("web/sub/backup.json")));
        // The folder database starts with the same letters as data but is a different folder, so
        // it must be allowed.
        Assert.True(Allowed(folder.File("database/backup.json")));
    }
}
