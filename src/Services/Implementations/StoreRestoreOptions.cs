/*
 * Holds the restore dialog's choices and applies a restore from a StoreRestoreDocument. Apply
 * checks the choices and the profile paths, then captures the current preferences, imports and
 * library. It merges the incoming data through MergeLibrary and MergeImports and journals a JSON
 * snapshot of the prior state. It then writes imports, preferences and the session in that order,
 * calling checkpoint after each step. If a step throws after the journal has begun, Apply recovers
 * the files from the journal, resets in-memory state to the captured values and rethrows, and
 * EndRestoration always runs.
 */
namespace LanriRel.Services.Implementations;

using System.IO;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.ViewModels;

/// <summary>
/// Explicit selections in the optional restore dialog.
/// </summary>
internal sealed record StoreRestoreOptions(
    bool Preferences = true,
    bool Library = true,
    bool Imports = true,
    bool Replace = false,
    bool OverwriteExisting = false,
    bool OutputLocation = false);

/// <summary>
/// Merges and commits a restore. The previous state is journaled before any file changes,
/// and every failure rolls back the files, the preferences, the imports and the session.
/// </summary>
internal static class StoreRestoreCoordinator
{
    /// <summary>
    /// If Library is off, the current list comes back unchanged, and Replace returns only the
    /// incoming tracks. Otherwise the current order is kept and new paths are appended, with paths
    /// compared case-insensitively.
    /// </summary>
    internal static IReadOnlyList<AudioFile> MergeLibrary(IReadOnlyList<AudioFile> before,
        StoreRestoreDocument data, StoreRestoreOptions options, string status)
    {
        if (!options.Library) return before;
        var incoming = data.Library.Select(t => t.CreateAudioFile(status)).ToArray();
        if (options.Replace) return incoming;

        var merged = before.ToList();
        // Maps each path to its first position, so when two entries differ only in case, such as
        // "A" and "a", the key points to index 0.
        var index = merged.Select((f, i) => (f, i))
            .GroupBy(p => p.f.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
        foreach (var f in incoming)
            if (index.TryGetValue(f.FilePath, out var existing))
            {
                if (options.OverwriteExisting) merged[existing] = f;
            }
            else
            {
                // Recording the new position makes a later incoming duplicate count as existing.
                // With OverwriteExisting the later copy then wins; otherwise the first one stays.
                index[f.FilePath] = merged.Count;
                merged.Add(f);
            }
        return merged;
    }

    internal static IReadOnlyList<DjLibraryImport> MergeImports(IReadOnlyList<DjLibraryImport> before,
        StoreRestoreDocument data, StoreRestoreOptions options)
    {
        if (!options.Imports) return before;
        if (options.Replace) return data.Imports;
        // An import's identity is Source plus SourcePath, compared case-insensitively. The null
        // separator keeps "ab"+"c" apart from "a"+"bc".
        static string Key(DjLibraryImport x) => x.Source + "\0" + x.SourcePath;
        var result = before.ToList();
        foreach (var incoming in data.Imports)
        {
            var identity = result.FindIndex(x => string.Equals(Key(x), Key(incoming), StringComparison.OrdinalIgnoreCase));
            if (identity < 0) { result.Add(incoming); continue; }

            var current = result[identity];
            // Incoming tracks are added when their path is new and replace existing ones only when
            // OverwriteExisting is set.
            var tracks = current.Tracks.ToDictionary(x => x.FilePath, StringComparer.OrdinalIgnoreCase);
            foreach (var track in incoming.Tracks)
                if (options.OverwriteExisting || !tracks.ContainsKey(track.FilePath))
                    tracks[track.FilePath] = track;
            var playlists = current.Playlists.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            // Playlists that share a name are joined: existing paths first, then incoming, with
            // duplicates dropped case-insensitively. For example, [x, y] and [Y, z] give [x, y,
            // z].
            foreach (var playlist in incoming.Playlists)
                playlists[playlist.Name] = playlists.TryGetValue(playlist.Name, out var existing)
                    ? new DjPlaylist(playlist.Name, existing.FilePaths.Concat(playlist.FilePaths)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                    : playlist;
            // Source and SourcePath come from the incoming import, so their casing follows it.
            // Warnings from both are concatenated and duplicates are removed.
            result[identity] = new DjLibraryImport(incoming.Source, incoming.SourcePath, tracks.Values.ToList(),
                playlists.Values.ToList(), current.Warnings.Concat(incoming.Warnings).Distinct().ToList());
        }
        return result;
    }

    /// <summary>
    /// Returns the value from journal.Begin, and any failure is rethrown to the caller.
    /// </summary>
    internal static string? Apply(StoreRestoreDocument data, StoreRestoreOptions options,
        SettingsService settings, DjImportStore imports, LibraryViewModel library,
        string root, string status, Action<string>? checkpoint = null)
    {
        if (library.IsScanning) throw new InvalidOperationException("RESTORE_BUSY");
        if (!options.Preferences && !options.Library && !options.Imports)
            throw new InvalidOperationException("RESTORE_NOTHING_SELECTED");
        // Restoring the output location needs Preferences selected, a document that permits it,
        // and a quarantine folder that passes AllowedOutputFolder.
        if (options.OutputLocation &&
            (!options.Preferences || !data.CanRestoreLocation ||
             !StoreUserDataRestore.AllowedOutputFolder(data.Preferences.QuarantineFolder)))
            throw new InvalidDataException("RESTORE_UNSAFE_LOCATION");
        root = Path.GetFullPath(root);
        // Both stores must be the expected files directly under root, so the restore only writes
        // inside this profile.
        if (!Path.GetFullPath(settings.RestorationFilePath).Equals(
                Path.Combine(root, "app_settings.json"), StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFullPath(imports.RestorationFilePath).Equals(
                Path.Combine(root, "dj-imports.json"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("RESTORE_WRONG_PROFILE");

        StoreDataMigration.EnsurePlainPath(root);
        StoreDataMigration.EnsurePlainPath(settings.RestorationFilePath);
        StoreDataMigration.EnsurePlainPath(imports.RestorationFilePath);
        // These captures feed the merges, the journaled snapshot and the in-memory rollback.
        var beforePreferences = StoreRestorePreferences.Capture(settings.Config);
        var beforeImports = imports.Read().ToList();
        var beforeLibrary = library.AudioFiles.ToArray();
        var mergedLibrary = MergeLibrary(beforeLibrary, data, options, status);
        var mergedImports = MergeImports(beforeImports, data, options);

        // Snapshot of the current state, journaled before any primary file changes.
        var beforeBackup = StoreDataExport.CreateJson(settings.Config, beforeLibrary, beforeImports);

        var journal = new StoreRestoreJournal(root);
        string? backup = null;

        settings.BeginRestoration();
        try
        {
            settings.SaveRestoration(_ => { });
            backup = journal.Begin(beforeBackup);
            checkpoint?.Invoke("backed-up");
            if (options.Imports) imports.ReplaceForRestore(mergedImports);
            checkpoint?.Invoke("imports-written");
            if (options.Preferences) settings.SaveRestoration(c =>
            {
                data.Preferences.Apply(c, options.OutputLocation);
            });
            checkpoint?.Invoke("preferences-written");
            if (options.Library) library.ReplaceSessionForRestore(mergedLibrary);
            checkpoint?.Invoke("session-restored");
            journal.Complete();
            return backup;
        }
        catch
        {
            // If the failure happened before journal.Begin returned, there is nothing to recover
            // and the exception is simply rethrown.
            if (backup is not null)
            {
                // The finally block resets memory even if Recover throws. The session is put back
                // only when the library was part of the restore.
                try { journal.Recover(); }
                finally
                {
                    settings.ResetRestorationMemory(beforePreferences);
                    imports.ResetRestorationMemory(beforeImports);
                    if (options.Library) library.ReplaceSessionForRestore(beforeLibrary);
                }
            }
            throw;
        }
        finally { settings.EndRestoration(); }
    }
}
