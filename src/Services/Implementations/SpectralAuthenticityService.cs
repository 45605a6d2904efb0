/*
 * Checks whether audio files are the quality they claim. AnalyzeBatchAsync analyses the files one
 * after another on the thread pool. For each file, AnalyzeFile reads the declared properties from
 * the tags, decodes the audio, measures chunk spectra with MeasureSpectrum, hands everything to
 * AuthenticitySpectralAnalyzer and copies its report into the result. The Fakin' The Funk import
 * reads that program's database and turns each row's verdict text into a status. The remaining
 * methods recycle or quarantine files, write a verdict block into comment tags (honouring the
 * EnableSafeSave setting) and export a CSV report.
 */
using System.Text;
using System.Text.RegularExpressions;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Interfaces;
using NAudio.Dsp;
using NAudio.Wave;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Decodes each file, takes power spectra of chunks spread across the track and lets
/// AuthenticitySpectralAnalyzer decide whether the file is the quality it claims. Also imports
/// Fakin' The Funk results and moves, tags and reports the files the user selects.
/// </summary>
public sealed class SpectralAuthenticityService : ISpectralAuthenticityService
{
    /// <summary>At most this many chunks, each the average of FramesPerChunk FFT frames.</summary>
    private const int MaxChunks = 32;
    /// <summary>
    /// The most FFT frames averaged per chunk. A short track uses fewer.
    /// </summary>
    private const int FramesPerChunk = 4;
    private const string FtfDatabaseName = "fakinthefunk.db3";
    /// <summary>
    /// Matches one "[Auditoría: …]" block, with any whitespace before it, up to its first closing
    /// bracket, so an old verdict can be removed before a new one is added.
    /// </summary>
    private static readonly Regex VerdictBlockRegex = new(@"\s*\[Auditoría:[^\]]*\]", RegexOptions.CultureInvariant);

    private readonly ILoggingService _logger;
    private readonly ISettingsService _settings;

    public SpectralAuthenticityService(ILoggingService logger, ISettingsService settings)
    {
        _logger = logger;
        _settings = settings;
    }

    public async Task<IReadOnlyList<AudioAuthenticityResult>> AnalyzeBatchAsync(IReadOnlyList<string> filePaths,
        IProgress<(int current, int total, string fileName)> progress, CancellationToken token)
    {
        // Files are processed one at a time. Cancellation is checked before each file and passed
        // into AnalyzeFile, and it throws instead of returning a partial list.
        var results = new List<AudioAuthenticityResult>(filePaths.Count);
        for (int i = 0; i < filePaths.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string path = filePaths[i];
            // Progress is reported before each file starts and counts from 1, so the third of ten
            // files reports (3, 10, name).
            progress.Report((i + 1, filePaths.Count, Path.GetFileName(path)));
            results.Add(await Task.Run(() => AnalyzeFile(path, token), token));
        }
        return results;
    }

    /// <summary>A file that cannot be read or decoded gives a CorruptOrHeavyClipping result.</summary>
    internal AudioAuthenticityResult AnalyzeFile(string path, CancellationToken token)
    {
        // FileInfo does not throw for a missing file. The size is then 0, and the decoding below
        // fails into the unreadable result.
        var info = new FileInfo(path);
        var result = new AudioAuthenticityResult
        {
            FilePath = path,
            FileName = info.Name,
            FileSizeBytes = info.Exists ? info.Length : 0,
            ContainerFormat = Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            PsdFrequencies = [],
            PsdMagnitudesDb = []
        };
        try
        {
            ReadDeclaredProperties(path, result);
            using var stream = AudioStreamFactory.Open(path);
            var (curves, freqs, clipped, peak) = MeasureSpectrum(stream, token);
            // A duration of zero from the tags, or tags that could not be read, falls back to the
            // decoded stream's length.
            if (result.Duration <= TimeSpan.Zero) result.Duration = stream.TotalTime;
            // Only WAV files are checked for 24-bit content padded from 16-bit.
            bool inflated = result.ContainerFormat == "WAV" && AuthenticitySpectralAnalyzer.CheckIs24BitInflatedFrom16Bit(path);
            // The peak is a linear sample magnitude from 0 to 1. A peak of 0.5 gives 20·log10(0.5)
            // ≈ -6.0 dBFS, and a silent read gives -120.
            double peakDbfs = peak > 0 ? Math.Round(20 * Math.Log10(peak), 1) : -120.0;
            var report = AuthenticitySpectralAnalyzer.Analyze(curves, freqs, stream.WaveFormat.SampleRate,
                result.ContainerFormat, result.DeclaredBitrateKbps, result.DeclaredBitDepth, result.Duration,
                inflated, clipped, peakDbfs);
            result.SampleRate = stream.WaveFormat.SampleRate;
            result.IsBitDepthInflated = inflated;
            // Padded 24-bit files are reported as 16-bit; otherwise the declared depth, possibly
            // null, is kept.
            result.ActualBitDepth = inflated ? 16 : result.DeclaredBitDepth;
            result.ClippedSamplesCount = clipped;
            result.TruePeakDbfs = peakDbfs;
            result.SpectralCutoffHz = report.SpectralCutoffHz;
            result.BrickwallSlopeDbPerKhz = report.BrickwallSlopeDbPerKhz;
            result.ShelfDropDb = report.ShelfDropDb;
            result.HighFrequencyEnergyRatioDb = report.HighFrequencyEnergyRatioDb;
            result.ChunkConsistencyScore = report.ChunkConsistencyScore;
            result.EstimatedBitrateKbps = report.EstimatedBitrateKbps;
            result.EstimatedCodecOrigin = report.EstimatedCodecOrigin;
            result.HasSpectralHoles = report.HasSpectralHoles;
            result.PsdFrequencies = report.PsdFrequencies;
            result.PsdMagnitudesDb = report.PsdMagnitudesDb;
            result.Confidence = report.Confidence;
            result.VerdictText = report.VerdictText;
            result.Status = report.Status;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning($"Spectral analysis could not decode '{path}': {ex.Message}");
            result.Status = AuthenticityStatus.CorruptOrHeavyClipping;
            result.EstimatedCodecOrigin = "Ilegible";
            result.VerdictText = "ILEGIBLE: el archivo no se pudo decodificar.";
            result.Details = ex.Message;
        }
        return result;
    }

    /// <summary>Declared bitrate, bit depth and duration from the tags; unreadable tags leave them empty.</summary>
    private static void ReadDeclaredProperties(string path, AudioAuthenticityResult result)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            // TagLib# gives the audio bitrate in kbps.
            result.DeclaredBitrateKbps = file.Properties.AudioBitrate;
            // Lossy formats report 0 bits per sample, which is stored as null.
            result.DeclaredBitDepth = file.Properties.BitsPerSample > 0 ? file.Properties.BitsPerSample : null;
            result.Duration = file.Properties.Duration;
            // ALAC sits in the same container as other codecs, so the codec description, not the
            // extension, decides the format.
            if (file.Properties.Codecs.Any(codec => codec?.Description?.Contains("ALAC", StringComparison.OrdinalIgnoreCase) == true))
                result.ContainerFormat = "ALAC";
        }
        catch (Exception ex) when (ex is TagLib.CorruptFileException or TagLib.UnsupportedFormatException or IOException) { }
    }

    /// <summary>
    /// Cuts the decoded track into up to MaxChunks chunks spread over its length and returns each
    /// chunk's mean power spectrum in dB (Hann window), the bin frequencies, and the clipped
    /// samples and peak of what was read.
    /// </summary>
    internal static (List<float[]> Curves, float[] Frequencies, long Clipped, double Peak) MeasureSpectrum(WaveStream stream, CancellationToken token)
    {
        // NAudio's FFT covers 2^FftExponent points, so n must equal 2 to the power FftExponent.
        int n = AuthenticitySpectralAnalyzer.DefaultFftSize;
        var samples = stream.ToSampleProvider();
        int channels = Math.Max(1, samples.WaveFormat.Channels);
        int rate = samples.WaveFormat.SampleRate;
        // Bin k lies at k·rate/n Hz. With a rate of 44100 and n = 4096, bin 1 is about 10.77 Hz
        // and the last bin sits just under 22050 Hz.
        var frequencies = Enumerable.Range(0, n / 2).Select(k => k * (float)rate / n).ToArray();
        // Counts sample frames, meaning one sample for every channel.
        long totalFrames = stream.Length / stream.WaveFormat.BlockAlign;
        // Up to FramesPerChunk transforms per chunk. A track shorter than n frames gives 0 and
        // returns empty curves with no clipping and a peak of 0.
        int framesPerChunk = (int)Math.Min(FramesPerChunk, totalFrames / n);
        var curves = new List<float[]>();
        if (framesPerChunk == 0) return (curves, frequencies, 0, 0);

        int span = n * framesPerChunk;
        // For example, with n = 4096, span is 16384. A three-minute 44.1 kHz track has about
        // 7,938,000 frames, which allows 484 chunks, clamped to 32. A very short track still gets
        // 1 chunk.
        int chunkCount = (int)Math.Clamp(totalFrames / span, 1, MaxChunks);
        // A Hann window over n points, 0 at both ends and 1 in the middle.
        var window = Enumerable.Range(0, n).Select(i => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)))).ToArray();
        // Holds the interleaved samples of one chunk.
        var buffer = new float[span * channels];
        var fft = new Complex[n];
        long clipped = 0;
        double peak = 0;
        for (int c = 0; c < chunkCount; c++)
        {
            token.ThrowIfCancellationRequested();
            // Each chunk starts at the centre of its slice of the range 0 to totalFrames - span.
            // With 4 chunks these are 1/8, 3/8, 5/8 and 7/8 of that range, so no chunk runs past
            // the end.
            long startFrame = (totalFrames - span) * (2 * c + 1) / (2 * chunkCount);
            // Seeking in whole BlockAlign units lands on a frame boundary, and the sample provider
            // then reads from there.
            stream.Position = startFrame * stream.WaveFormat.BlockAlign;
            int filled = 0, read;
            while (filled < buffer.Length && (read = samples.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
            for (int i = 0; i < filled; i++)
            {
                float magnitude = Math.Abs(buffer[i]);
                // Magnitudes at or above 0.999 of full scale count as clipped. Clipping and peak
                // cover only the chunks read, not the whole file, and each channel counts
                // separately.
                if (magnitude >= 0.999f) clipped++;
                if (magnitude > peak) peak = magnitude;
            }
            // Only whole transform frames are used; a partial tail of samples is ignored.
            int frames = filled / channels / n;
            if (frames == 0) continue;
            var power = new double[n / 2];
            for (int f = 0; f < frames; f++)
            {
                for (int i = 0; i < n; i++)
                {
                    int at = (f * n + i) * channels;
                    float mono = 0;
                    // Channels are averaged to mono before windowing, so stereo content that
                    // cancels out in the mix is not measured.
                    for (int ch = 0; ch < channels; ch++) mono += buffer[at + ch];
                    fft[i].X = mono / channels * window[i];
                    fft[i].Y = 0;
                }
                FastFourierTransform.FFT(true, AuthenticitySpectralAnalyzer.FftExponent, fft);
                // Power is summed over bins below the Nyquist frequency; the mirrored upper half
                // is skipped.
                for (int k = 0; k < n / 2; k++) power[k] += fft[k].X * fft[k].X + fft[k].Y * fft[k].Y;
            }
            // The average power across frames is turned into dB. The 1e-20 keeps a silent bin at
            // -200 dB instead of taking the log of zero.
            curves.Add(power.Select(p => (float)(10 * Math.Log10(p / frames + 1e-20))).ToArray());
        }
        return (curves, frequencies, clipped, peak);
    }

    /// <summary>Where Fakin' The Funk keeps its database, when it is installed for this user.</summary>
    public string? FindDefaultFakinTheFunkDbPath()
    {
        // Local application data is tried before roaming application data, and each with two
        // folder spellings. The first database file that exists wins; if none exists the result is
        // null.
        var roots = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData }
            .Select(Environment.GetFolderPath);
        return roots.SelectMany(root => new[] { "Fakin' The Funk", "FakinTheFunk" }
                .Select(folder => Path.Combine(root, folder, FtfDatabaseName)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Reads table Tracks read-only (columns FilePath, Format, Bitrate, SampleRate, BitsPerSample,
    /// DurationSeconds, CutoffHz, EstimatedBitrate, Verdict) and hands each row on as a result.
    /// </summary>
    public Task ImportFakinTheFunkDbAsync(string dbPath, Action<AudioAuthenticityResult> onTrack, CancellationToken token) =>
        Task.Run(() => SqliteNativeReader.ReadQuery(dbPath, "SELECT * FROM Tracks", row =>
        {
            // Runs once per row on the thread-pool thread, which is also where onTrack is called.
            // Cancellation is checked before each row.
            token.ThrowIfCancellationRequested();
            string path = row.GetString("FilePath");
            string verdict = row.GetString("Verdict");
            int bitDepth = row.GetInt32("BitsPerSample");
            string format = row.GetString("Format");
            onTrack(new AudioAuthenticityResult
            {
                FilePath = path,
                FileName = Path.GetFileName(path),
                ContainerFormat = format.Length > 0 ? format.ToUpperInvariant() : Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
                DeclaredBitrateKbps = row.GetInt32("Bitrate"),
                SampleRate = row.GetInt32("SampleRate", 44100),
                DeclaredBitDepth = bitDepth > 0 ? bitDepth : null,
                Duration = TimeSpan.FromSeconds(Math.Max(0, row.GetDouble("DurationSeconds"))),
                SpectralCutoffHz = row.GetDouble("CutoffHz"),
                EstimatedBitrateKbps = row.GetInt32("EstimatedBitrate"),
                EstimatedCodecOrigin = "Fakin' The Funk",
                VerdictText = verdict,
                Status = StatusFromVerdict(verdict),
                FileSizeBytes = File.Exists(path) ? new FileInfo(path).Length : 0,
                PsdFrequencies = [],
                PsdMagnitudesDb = []
            });
        }), token);

    internal static AuthenticityStatus StatusFromVerdict(string verdict)
    {
        var text = verdict.ToLowerInvariant();
        // The checks run in order and the first match wins. "Upscaled, OK quality" therefore gives
        // FakeUpscaled, "fake with clipping" gives CorruptOrHeavyClipping, and text matching
        // nothing gives SuspiciousOrInconclusive.
        if (text.Contains("corrupt") || text.Contains("error") || text.Contains("clip")) return AuthenticityStatus.CorruptOrHeavyClipping;
        if (text.Contains("fake") || text.Contains("upscal") || text.Contains("transcod")) return AuthenticityStatus.FakeUpscaled;
        if (text.Contains("dark")) return AuthenticityStatus.DarkMasterAnalog;
        if (text.Contains("ok") || text.Contains("real") || text.Contains("original") || text.Contains("lossless")) return AuthenticityStatus.VerifiedReal;
        return AuthenticityStatus.SuspiciousOrInconclusive;
    }

    /// <summary>
    /// Sends each file to the recycle bin; where that is not possible (or not preferred) it is
    /// moved to the quarantine folder instead.
    /// </summary>
    public Task<IReadOnlyList<FileOperationResult>> DeleteFilesAsync(IReadOnlyList<string> paths, bool preferRecycleBin, string quarantineDir) =>
        Task.Run<IReadOnlyList<FileOperationResult>>(() => paths.Select(path =>
        {
            // The recycle bin is tried only when preferred and the file exists. A missing file
            // goes straight to Quarantine, whose move fails and is reported as unsuccessful.
            if (preferRecycleBin && File.Exists(path))
            {
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    // If the file is still there after the call, it falls through to quarantine.
                    if (!File.Exists(path)) return new FileOperationResult(path, true, "RecycleBin");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.LogWarning($"Recycle Bin unavailable for '{path}', moving to quarantine: {ex.Message}");
                }
            }
            // One result per input path, in the same order.
            return Quarantine(path, quarantineDir);
        }).ToList());

    public Task<IReadOnlyList<FileOperationResult>> QuarantineFilesAsync(IReadOnlyList<string> paths, string quarantineDir) =>
        Task.Run<IReadOnlyList<FileOperationResult>>(() => paths.Select(path => Quarantine(path, quarantineDir)).ToList());

    /// <summary>A name already taken in the quarantine folder gets " (2)", " (3)", … before its extension.</summary>
    private FileOperationResult Quarantine(string path, string quarantineDir)
    {
        try
        {
            Directory.CreateDirectory(quarantineDir);
            string name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
            string destination = Path.Combine(quarantineDir, name + extension);
            // If "track.mp3" and "track (2).mp3" are both taken, the file becomes "track (3).mp3".
            for (int copy = 2; File.Exists(destination); copy++)
                destination = Path.Combine(quarantineDir, $"{name} ({copy}){extension}");
            File.Move(path, destination);
            return new FileOperationResult(path, true, "Quarantine");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning($"Could not quarantine '{path}': {ex.Message}");
            return new FileOperationResult(path, false, "Quarantine", ex.Message);
        }
    }

    /// <summary>
    /// Writes the verdict as an "[Auditoría: …]" block in the comment, replacing an earlier one.
    /// Missing or unsupported files are skipped; a comment that already carries the verdict is
    /// left unchanged.
    /// </summary>
    public Task<TagOperationSummary> TagFilesWithAuthenticityAsync(IReadOnlyList<AudioAuthenticityResult> results) => Task.Run(() =>
    {
        // Every result lands in exactly one of the four counts.
        int updated = 0, unchanged = 0, skipped = 0, failed = 0;
        foreach (var result in results)
        {
            if (!File.Exists(result.FilePath)) { skipped++; continue; }
            try
            {
                // For example, "[Auditoría: <badge> · 128 kbps · 16.0 kHz]", with the cutoff shown
                // to one decimal place.
                string block = $"[Auditoría: {result.StatusBadgeText} · {result.EstimatedBitrateKbps} kbps · {result.SpectralCutoffKhz:0.0} kHz]";
                // The callback returns whether the tag changed, and a false result is counted as
                // unchanged.
                bool saved = AudioTagEditTransaction.Update(result.FilePath, _settings.Config.EnableSafeSave, file =>
                {
                    string current = file.Tag.Comment ?? string.Empty;
                    // Old blocks are removed and the new one is added after a single space. "Great
                    // track [Auditoría: A]" becomes "Great track [Auditoría: B]", and an empty
                    // comment becomes just the block.
                    string comment = (VerdictBlockRegex.Replace(current, string.Empty).Trim() + " " + block).Trim();
                    // If the result equals the current comment, nothing is written.
                    if (comment == current) return false;
                    file.Tag.Comment = comment;
                    return true;
                });
                if (saved) updated++; else unchanged++;
            }
            catch (TagLib.UnsupportedFormatException) { skipped++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TagLib.CorruptFileException or NotSupportedException)
            {
                _logger.LogWarning($"Could not tag '{result.FilePath}': {ex.Message}");
                failed++;
            }
        }
        return new TagOperationSummary(updated, unchanged, skipped, failed);
    });

    /// <summary>A header row, then one row a result; values with a comma, quote or line break are quoted.</summary>
    public Task ExportCsvReportAsync(string path, IEnumerable<AudioAuthenticityResult> results)
    {
        static string Field(object? value)
        {
            // Invariant culture keeps numbers such as 16.5 from being written as "16,5", which
            // would split the field at the comma.
            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            // Embedded quotes are doubled inside the quoted field, so He said "hi" becomes "He
            // said ""hi""".
            return text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }
        var csv = new StringBuilder();
        // The header order must match the value order in each row below.
        csv.AppendLine("Archivo,Ruta,Formato,Estado,Veredicto,Kbps declarado,Kbps estimado,Corte kHz,Confianza,Origen estimado,Desperdicio MB");
        foreach (var r in results)
            csv.AppendLine(string.Join(",", new object?[] { r.FileName, r.FilePath, r.ContainerFormat, r.Status, r.VerdictText,
                r.DeclaredBitrateKbps, r.EstimatedBitrateKbps, r.SpectralCutoffKhz, r.ConfidencePercent, r.EstimatedCodecOrigin,
                r.WastedStorageMb }.Select(Field)));
        // UTF8Encoding(true) writes a byte-order mark before the text.
        return File.WriteAllTextAsync(path, csv.ToString(), new UTF8Encoding(true));
    }
}
