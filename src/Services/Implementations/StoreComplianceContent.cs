/*
 * Serves license notices and a relink materials archive from a package folder, resolving every
 * path through OwnPath, which rejects paths that land outside the root. Notices builds the allowed
 * list of notice files, and Read opens only entries that appear in a fresh copy of that list.
 * ArchiveHash takes the expected SHA-256 from a manifest. SaveMaterialsAsync checks the archive
 * against that hash, copies it to a temp file beside the destination, rechecks the copy and the
 * destination, then moves the copy into place.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanriRel.Helpers;
namespace LanriRel.Services.Implementations;
internal sealed record StoreNoticeFile(string Label, string RelativePath);
internal sealed class StoreComplianceContent
{
    private readonly string _root;
    internal StoreComplianceContent(string root) => _root = Path.GetFullPath(root);
    internal IReadOnlyList<StoreNoticeFile> Notices()
    {
        var notices = new List<StoreNoticeFile>();
        if (File.Exists(OwnPath("THIRD_PARTY_NOTICES.txt")))
            notices.Add(new("THIRD_PARTY_NOTICES.txt", "THIRD_PARTY_NOTICES.txt"));
        var folder = OwnPath("THIRD_PARTY_LICENSES");
        AppStoragePaths.EnsureNoRedirectingLinks(folder);
        if (Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder).Order(StringComparer.OrdinalIgnoreCase).Take(128))
            {
                // The 128 cap counts every enumerated file, so files that are not .txt or .md
                // still use up slots.
                var extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension is ".txt" or ".md")
                    notices.Add(new(Path.GetFileName(file), "THIRD_PARTY_LICENSES/" + Path.GetFileName(file)));
            }
        if (File.Exists(OwnPath("Compliance/component-inventory.json")))
            notices.Add(new("component-inventory.json", "Compliance/component-inventory.json"));
        return notices;
    }
    internal string Read(StoreNoticeFile file)
    {
        // Record equality compares both Label and RelativePath, so a caller-built record that
        // carries any other path is rejected.
        if (!Notices().Contains(file)) throw new IOException("Unknown notice.");
        var path = OwnPath(file.RelativePath);
        AppStoragePaths.EnsureNoRedirectingLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked before decoding, so files over 2 MiB are never read.
        if (stream.Length > 2 * 1024 * 1024) throw new IOException("Notice too large.");
        // The decoder throws on invalid UTF-8 bytes, and a byte order mark can still select the
        // encoding.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
        return reader.ReadToEnd();
    }
    internal string ArchivePath => OwnPath("Compliance/RelinkMaterials.zip");
    internal string ArchiveHash()
    {
        var manifest = OwnPath("Compliance/relink-manifest.json");
        AppStoragePaths.EnsureNoRedirectingLinks(manifest);
        using var stream = File.OpenRead(manifest);
        if (stream.Length > 1024 * 1024) throw new IOException("Invalid materials manifest.");
        using var json = JsonDocument.Parse(stream);
        // GetProperty throws if either property is missing.
        if (json.RootElement.GetProperty("schemaVersion").GetInt32() != 1) throw new IOException("Unknown materials format.");
        var hash = json.RootElement.GetProperty("archiveSHA256").GetString() ?? "";
        // The hash must be exactly 64 hex characters, and the archive must exist.
        if (!Regex.IsMatch(hash, "^[A-Fa-f0-9]{64}$") || !File.Exists(ArchivePath)) throw new IOException("Materials unavailable.");
        return hash;
    }
    /// <summary>
    /// Returns false instead of throwing on IO, argument or access errors, so callers get a simple
    /// yes or no.
    /// </summary>
    internal static bool IsSafeDestination(string path, params string[] protectedRoots)
    {
        try
        {
            // For example, a fully qualified path ending in .zip passes this check, while a bare
            // file name or a path with another extension fails.
            if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)) return false;
            var full = Path.GetFullPath(path);
            AppStoragePaths.EnsureNoRedirectingLinks(full);
            return !protectedRoots.Any(root =>
            {
                var normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Appending the separator makes a root named App match App itself and paths under
                // it, but not a sibling such as Apps.
                return full.Equals(normalized, StringComparison.OrdinalIgnoreCase) || full.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
    }
    internal async Task SaveMaterialsAsync(string destination, params string[] protectedRoots)
    {
        // The package root is always protected, so the copy can never overwrite package contents.
        var roots = protectedRoots.Concat([_root]).ToArray();
        if (!IsSafeDestination(destination, roots)) throw new IOException("Unsafe materials destination.");
        var expected = ArchiveHash();
        AppStoragePaths.EnsureNoRedirectingLinks(ArchivePath);
        var full = Path.GetFullPath(destination);
        var temp = full + ".tmp-" + Guid.NewGuid().ToString("N");
        // This is set only after CreateNew succeeds, so the finally block never deletes a file
        // this call did not create.
        var ownsTemp = false;
        try
        {
            await using (var source = new FileStream(ArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(source)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Materials integrity check failed.");
                // Hashing read the stream to its end, so it is rewound before copying.
                source.Position = 0;
                await using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
                ownsTemp = true;
                await source.CopyToAsync(target);
                await target.FlushAsync();
                // Flush(true) also asks the OS to write its buffers to disk.
                target.Flush(true);
            }
            await using (var written = File.OpenRead(temp))
            {
                if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(written)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Materials copy verification failed.");
            }
            // The destination is checked again just before the move, because its path may have
            // changed during the copy.
            if (!IsSafeDestination(full, roots)) throw new IOException("Destination changed.");
            File.Move(temp, full, true);
        }
        finally { if (ownsTemp && File.Exists(temp)) File.Delete(temp); }
    }
    private string OwnPath(string relative)
    {
        var candidate = Path.GetFullPath(Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Trimming avoids a doubled separator when the root ends with one.
        var root = _root.TrimEnd(Path.DirectorySeparatorChar);
        // A ".." segment is collapsed first, so a path like "../Other/a.txt" resolves outside the
        // root and throws.
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Notice path outside package.");
        return candidate;
    }
}
