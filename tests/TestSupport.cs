/*
 * Fakes and file helpers that the tests share. They let tests build a library view model without
 * touching the real profile, and write small tagged WAV files whose content is known. The module
 * initializer redirects the data folder before any test runs, so helpers that create services can
 * be called in any order.
 */
using System.Runtime.CompilerServices;
using LanriRel.Models;
using LanriRel.Services.Implementations;
using LanriRel.Services.Interfaces;
using LanriRel.ViewModels;
using NAudio.Wave;

namespace LanriRel.Tests;

internal sealed class RecordingLog : ILoggingService
{
    public List<string> Warnings { get; } = [];
    public void LogInfo(string message) { }
    /// <summary>
    /// Locked because logging may come from several threads. Errors go into the same list, so one
    /// check sees both warnings and errors.
    /// </summary>
    public void LogWarning(string message) { lock (Warnings) Warnings.Add(message); }
    public void LogError(string message, Exception exception) { lock (Warnings) Warnings.Add(message); }
}

internal sealed class MemorySettings : ISettingsService
{
    /// <summary>
    /// Starts from the default config and keeps it only in memory.
    /// </summary>
    public AppConfig Config { get; } = AppConfig.CreateDefault();
}

/// <summary>
/// The program keeps its data under the user's local application data (XDG_DATA_HOME here): the
/// tests get a fresh one, so they never read or write the real profile.
/// </summary>
internal static class TestProfile
{
    /// <summary>
    /// Runs once, when the test assembly loads and before any test code.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("djhelper-profile-").FullName);
}

internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("djhelper-tests-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// A failed delete is ignored, so cleanup can't fail a test that passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

internal static class TestAudio
{
    /// <summary>Writes 16-bit PCM (or 24-bit with zero low bytes when padTo24) from a sample function.</summary>
    public static string WriteWav(string path, int frames, Func<int, float> sample, int rate = 44100, int channels = 1, bool padTo24 = false)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, padTo24 ? 24 : 16, channels));
        var frame = new byte[channels * (padTo24 ? 3 : 2)];
        for (int i = 0; i < frames; i++)
        {
            // Scales by 32767 and rounds half to even, so 0.5 becomes 16384 and is written as
            // bytes 0x00, 0x40.
            short value = (short)Math.Clamp(Math.Round(sample(i) * 32767), short.MinValue, short.MaxValue);
            for (int c = 0; c < channels; c++)
            {
                int at = c * (padTo24 ? 3 : 2);
                // In 24-bit mode a zero low byte goes first, so the 16-bit value fills the upper
                // two bytes.
                if (padTo24) frame[at++] = 0;
                frame[at] = (byte)(value & 0xff);
                frame[at + 1] = (byte)(value >> 8);
            }
            writer.Write(frame, 0, frame.Length);
        }
        return path;
    }

    public static float[] Noise(int count, int seed)
    {
        var random = new Random(seed);
        // Seeded, so the same seed always gives the same samples, uniform in [-0.4, 0.4).
        return Enumerable.Range(0, count).Select(_ => (float)(random.NextDouble() - 0.5) * 0.8f).ToArray();
    }

    /// <summary>Windowed-sinc low-pass (Blackman, 255 taps).</summary>
    public static float[] LowPass(float[] input, double cutoffHz, int rate)
    {
        const int taps = 255;
        // Cutoff as cycles per sample: 1000 Hz at 44100 gives about 0.0227.
        double fc = cutoffHz / rate;
        var h = new double[taps];
        for (int i = 0; i < taps; i++)
        {
            int m = i - taps / 2;
            double sinc = m == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * m) / (Math.PI * m);
            h[i] = sinc * (0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (taps - 1)));
        }
        var output = new float[input.Length];
        for (int n = 0; n < input.Length; n++)
        {
            double sum = 0;
            for (int k = 0; k < taps; k++)
            {
                // Centred on tap 127, so the output is not delayed. Samples past either end count
                // as zero, and the output length matches the input.
                int at = n - k + taps / 2;
                if (at >= 0 && at < input.Length) sum += h[k] * input[at];
            }
            output[n] = (float)sum;
        }
        return output;
    }

    public static void Tag(string path, string title, string? comment = null)
    {
        using var file = TagLib.File.Create(path);
        file.Tag.Title = title;
        // With no comment given, any existing comment is kept.
        if (comment is not null) file.Tag.Comment = comment;
        file.Save();
    }
}

internal static class TestLibrary
{
    public static LibraryViewModel Create(IApplicationAccessGate gate, ISettingsService? settings = null, RecordingLog? log = null) =>
        new(gate, log ?? new RecordingLog(), new FileScannerService(), settings ?? new MemorySettings());

    public static ApplicationAccessGate UnlockedGate()
    {
        var gate = new ApplicationAccessGate();
        // Both flags true, so the view model starts usable, with tracked files.
        gate.CompleteStartup(hasTrackedFiles: true, canUseApplication: true);
        return gate;
    }
}
