using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Finds the audio files the program handles in a folder, with or without its subfolders.
/// </summary>
public sealed class FileScannerService : IFileScannerService
{
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".aif", ".aiff", ".m4a", ".aac", ".ogg", ".opus", ".wma"
    };

    public bool IsSupportedExtension(string path) => AudioExtensions.Contains(Path.GetExtension(path));

    public Task<IEnumerable<string>> ScanDirectoryAsync(string path, bool recursive, IProgress<string> progress, CancellationToken token) =>
        Task.Run<IEnumerable<string>>(() =>
        {
            var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true };
            var files = new List<string>();
            foreach (var file in Directory.EnumerateFiles(path, "*", options))
            {
                token.ThrowIfCancellationRequested();
                if (!IsSupportedExtension(file)) continue;
                files.Add(file);
                // One report every 100 files keeps the progress text moving on large folders.
                if (files.Count % 100 == 0) progress.Report($"Buscando archivos de audio... {files.Count}");
            }
            return files;
        }, token);
}
