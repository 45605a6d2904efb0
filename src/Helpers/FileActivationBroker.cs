using System.IO.Pipes;
using System.Text.Json;

namespace LanriRel.Helpers;

/// <summary>
/// Hands the paths of a second start to the running instance over a named pipe.
/// </summary>
internal static class FileActivationBroker
{
    private const int MaxMessageBytes = 1024 * 1024;

    internal static string PipeName { get; } = "MileDexDJHelper-" + Environment.UserName;

    /// <summary>Full paths, blanks dropped, each path once (ignoring case).</summary>
    internal static string[] NormalizePaths(string[] paths) => paths
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => Path.GetFullPath(path.Trim().Trim('"')))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>False when no running instance answers within the timeout.</summary>
    internal static bool TrySend(string[] paths, string? pipeName = null, int timeoutMilliseconds = 3000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName ?? PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMilliseconds);
            client.Write(JsonSerializer.SerializeToUtf8Bytes(NormalizePaths(paths)));
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts one sender at a time until the token is cancelled and hands each batch of paths to
    /// onPaths. A message that is not a list of paths is dropped.
    /// </summary>
    internal static async Task ListenAsync(Action<string[]> onPaths, CancellationToken token, string? pipeName = null)
    {
        while (!token.IsCancellationRequested)
        {
            await using var server = new NamedPipeServerStream(pipeName ?? PipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await server.WaitForConnectionAsync(token);
            using var message = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await server.ReadAsync(buffer, token)) > 0 && message.Length <= MaxMessageBytes)
                message.Write(buffer, 0, read);
            if (message.Length > MaxMessageBytes) continue;
            try
            {
                if (JsonSerializer.Deserialize<string[]>(message.ToArray()) is { } paths)
                    onPaths(NormalizePaths(paths));
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException) { }
        }
    }
}
