/*
 * Guards two settings files during a data restore. Begin copies them into a new backup folder and
 * writes a pointer journal last. Complete removes the pointer once the restore has succeeded.
 * Recover rolls the files back whenever a pointer is still present. Begin calls Recover first, so
 * an interrupted earlier restore is undone before a new backup is taken, and every read of the
 * pointer goes through Validate.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanriRel.Helpers;
internal sealed class StoreRestoreJournal
{
    private const string Owner = "DJHelper-DataRestore-v1";
    /// <summary>
    /// These are the only files backed up and restored. Validate requires the journal to list each
    /// of them exactly once.
    /// </summary>
    private static readonly string[] Names = ["app_settings.json", "dj-imports.json"];
    private readonly string _root;
    private string Pointer => Path.Combine(_root, "restore-pending.json");
    private sealed class Journal { public string Owner { get; set; } = ""; public string BackupId { get; set; } = ""; public List<Entry> Files { get; set; } = []; }
    private sealed class Entry { public string Name { get; set; } = ""; public bool Existed { get; set; } public string? Sha256 { get; set; } }
    internal StoreRestoreJournal(string root) { _root = Path.GetFullPath(root); }
    internal string Begin(string beforeExport)
    {
        Recover();
        StoreDataMigration.EnsurePlainPath(_root);
        var id = Guid.NewGuid().ToString("N");
        var backup = Path.Combine(_root, "RestoreBackups", id);
        StoreDataMigration.EnsurePlainPath(backup); Directory.CreateDirectory(backup);
        var journal = new Journal { Owner = Owner, BackupId = id };
        // A file that did not exist gets Existed false and no hash, so Recover deletes it instead
        // of restoring it.
        foreach (var name in Names) { var file = Path.Combine(_root, name); StoreDataMigration.EnsurePlainPath(file); var exists = File.Exists(file); if (exists) File.Copy(file, Path.Combine(backup, name)); journal.Files.Add(new Entry { Name = name, Existed = exists, Sha256 = exists ? Hash(Path.Combine(backup, name)) : null }); }
        AtomicFileWriter.WriteAllText(Path.Combine(backup, "before-user-data.json"), beforeExport);
        // The pointer is written only after all copies exist. A crash before this point leaves no
        // journal, and Recover treats the store as untouched.
        AtomicFileWriter.WriteAllText(Pointer, JsonSerializer.Serialize(journal)); return backup;
    }
    /// <summary>
    /// Throws if no journal exists. A journal that fails Validate is left in place.
    /// </summary>
    internal void Complete() { if (!File.Exists(Pointer)) throw new IOException("RESTORE_JOURNAL_MISSING"); Validate(); File.Delete(Pointer); }
    /// <summary>
    /// Returns false when there is nothing to roll back. Every backup copy is checked against its
    /// recorded hash before any target is touched, so a damaged backup throws before any file is
    /// restored.
    /// </summary>
    internal bool Recover()
    {
        StoreDataMigration.EnsurePlainPath(_root); StoreDataMigration.EnsurePlainPath(Pointer);
        if (!File.Exists(Pointer)) return false;
        var journal = Validate(); var backup = Path.Combine(_root, "RestoreBackups", journal.BackupId);
        foreach (var entry in journal.Files)
        {
            var source = Path.Combine(backup, entry.Name);
            if (entry.Existed && (!File.Exists(source) || Hash(source) != entry.Sha256)) throw new IOException("RESTORE_BACKUP_DAMAGED");
        }
        foreach (var entry in journal.Files)
        {
            var target = Path.Combine(_root, entry.Name);
            StoreDataMigration.EnsurePlainPath(target);
            // Files that existed are rewritten from the backup. Files that did not exist before
            // the restore began are deleted.
            if (entry.Existed) AtomicFileWriter.WriteAllBytes(target, File.ReadAllBytes(Path.Combine(backup, entry.Name)));
            else if (File.Exists(target)) File.Delete(target);
        }
        // The pointer is removed only after every file is back, so a failure partway leaves it for
        // the next Recover.
        File.Delete(Pointer); return true;
    }
    private Journal Validate()
    {
        StoreDataMigration.EnsurePlainPath(Pointer);
        if (new FileInfo(Pointer).Length > 65536) throw new IOException("RESTORE_JOURNAL_INVALID");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(Pointer));
        // BackupId must be exactly 32 lowercase hex characters, which is the Guid "N" form that
        // Begin writes. Files must hold exactly the two known names, once each.
        if (journal is null || journal.Owner != Owner || !Regex.IsMatch(journal.BackupId ?? "", "^[a-f0-9]{32}$")
            || journal.Files == null || journal.Files.Count != 2 || !Names.All(n => journal.Files.Count(f => f.Name == n) == 1)) throw new IOException("RESTORE_JOURNAL_INVALID");
        var backup = Path.Combine(_root, "RestoreBackups", journal.BackupId);
        StoreDataMigration.EnsurePlainPath(backup);
        foreach (var entry in journal.Files) { StoreDataMigration.EnsurePlainPath(Path.Combine(backup, entry.Name));
            // Entries for existing files need a 64-character hash, the length of a hex SHA-256
            // digest.
            if (entry.Existed) { var hash = entry.Sha256; if (hash == null || hash.Length != 64) throw new IOException("RESTORE_JOURNAL_INVALID"); } }
        return journal;
    }
    /// <summary>
    /// Both recording and checking use this method, so the hex letter case always matches.
    /// </summary>
    private static string Hash(string path) { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
}
