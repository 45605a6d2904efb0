/*
 * Turns an audio file into a fixed number of three-band loudness points for a waveform display,
 * and turns a track's imported and structure cue times into lettered, colored hot-cue markers.
 * BuildWaveform decodes the file once, seeks to the start of each equal time segment, filters a
 * short mono mix into low, mid and high bands, and stores each band's RMS. It then scales every
 * point by the loudest weighted band so that the peak sits at 0.95. ExtractHotCues merges imported
 * cues with the four structure cues, sorts them by time and renumbers their slots, and the
 * remaining methods supply its letters, time text, colors and labels.
 */
using System.Windows.Media;
using LanriRel.Models;
using NAudio.Wave;

namespace LanriRel.Helpers;

public static class RekordboxSpectralWaveformBuilder
{
    public const int DefaultResolutionPoints = 300;

    /// <summary>
    /// Returns an empty list for a missing file, a non-positive resolution, or a track of 0.1 s or
    /// less. Because every error is swallowed, a failure partway through returns the points built
    /// so far.
    /// </summary>
    public static List<SpectralWaveformPoint> BuildWaveform(string filePath, int resolutionPoints = DefaultResolutionPoints)
    {
        var points = new List<SpectralWaveformPoint>(resolutionPoints);
        if (!File.Exists(filePath) || resolutionPoints <= 0) return points;

        try
        {
            using var decoded = AudioStreamFactory.Open(filePath);
            var reader = decoded.ToSampleProvider();
            int sampleRate = reader.WaveFormat.SampleRate;
            int channels = Math.Max(1, reader.WaveFormat.Channels);
            double totalSeconds = decoded.TotalTime.TotalSeconds;

            if (totalSeconds <= 0.1 || sampleRate <= 0) return points;

            // Low-pass ~250 Hz (kicks/bass), high-pass ~4 kHz (hats/cymbals).
            const float lowCut = 250f;
            const float highCut = 4000f;
            float dt = 1f / sampleRate;
            // These are RC coefficients for one-pole filters. At 44100 Hz, dt is about 2.27e-5, so
            // lowAlpha is about 0.034 and highAlpha is about 0.637.
            float lowAlpha = dt / ((1f / (2f * MathF.PI * lowCut)) + dt);
            float highAlpha = (1f / (2f * MathF.PI * highCut)) / ((1f / (2f * MathF.PI * highCut)) + dt);

            // One buffer covers a tenth of a second, kept between 1024 and 4096 frames. At 44100
            // Hz, 4410 frames is capped to 4096, and at 8000 Hz, 800 frames is raised to 1024.
            int bufferFrames = Math.Min(4096, Math.Max(1024, sampleRate / 10));

            float[] buffer = new float[bufferFrames * channels];
            // Each point samples only one buffer taken at the start of its segment, not the whole
            // segment. For example, 300 points over 180 s places a point every 0.6 s.
            double segmentLength = totalSeconds / resolutionPoints;
            // Starting above zero keeps a near-silent track from being scaled up by more than 0.95
            // / 0.001, which is 950 times.
            float globalMaxEnergy = 0.001f;

            for (int i = 0; i < resolutionPoints; i++)
            {
                double time = i * segmentLength;
                long offset = (long)(time * decoded.WaveFormat.AverageBytesPerSecond);
                // Rounds the offset down to a whole frame so that the reader never starts
                // mid-sample. For example, with a BlockAlign of 4, an offset of 1001 becomes 1000.
                offset -= offset % decoded.WaveFormat.BlockAlign;
                // Clamped so that a late segment still seeks to within the last frame of the
                // stream.
                decoded.Position = Math.Clamp(offset, 0, Math.Max(0, decoded.Length - decoded.WaveFormat.BlockAlign));
                int read = reader.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    // A point with zeroed bands keeps the list at one entry per segment, so point
                    // i still matches time i × segmentLength.
                    points.Add(new SpectralWaveformPoint { TimeSeconds = time });
                    continue;
                }

                // Filter state restarts for every segment because each read is a separate,
                // non-contiguous slice of the track.
                float yl = 0, zl = 0, yh = 0;
                double lowEnergy = 0, midEnergy = 0, highEnergy = 0;
                int sampleCount = 0;

                // Read counts interleaved floats, so the loop steps one frame at a time. Only the
                // first two channels are averaged, and any further channels are ignored.
                for (int s = 0; s < read; s += channels)
                {
                    float sample = buffer[s];
                    if (channels > 1 && s + 1 < read) sample = (sample + buffer[s + 1]) * 0.5f;
                    yl = yl + lowAlpha * (sample - yl);
                    float rawLow = yl;
                    // This is the standard one-pole high-pass: it uses the previous output (yh)
                    // and the previous input (zl), which are updated on the next two lines.
                    float rawHigh = highAlpha * (yh + sample - zl);
                    zl = sample;
                    yh = rawHigh;
                    // Mid is whatever remains after removing the low-pass and high-pass parts, so
                    // the three bands add back up to the input sample.
                    float mid = sample - rawLow - rawHigh;
                    lowEnergy += rawLow * rawLow;
                    midEnergy += mid * mid;
                    highEnergy += rawHigh * rawHigh;
                    sampleCount++;
                }

                float lowRms = sampleCount > 0 ? (float)Math.Sqrt(lowEnergy / sampleCount) : 0;
                float midRms = sampleCount > 0 ? (float)Math.Sqrt(midEnergy / sampleCount) : 0;
                float highRms = sampleCount > 0 ? (float)Math.Sqrt(highEnergy / sampleCount) : 0;
                // The fixed gains lift the mid band and especially the high band, which are
                // usually quieter, before the shared normalization.
                lowRms *= 1.10f; midRms *= 1.40f; highRms *= 2.20f;
                float current = Math.Max(lowRms, Math.Max(midRms, highRms));
                if (current > globalMaxEnergy) globalMaxEnergy = current;
                points.Add(new SpectralWaveformPoint { TimeSeconds = time, Low = lowRms, Mid = midRms, High = highRms });
            }

            if (globalMaxEnergy > 0.0001f)
            {
                // A single factor shared by all points and bands keeps their relative sizes. The
                // clamp only guards against values rounding past 1.
                float normalization = 0.95f / globalMaxEnergy;
                foreach (var point in points)
                {
                    point.Low = Math.Clamp(point.Low * normalization, 0, 1f);
                    point.Mid = Math.Clamp(point.Mid * normalization, 0, 1f);
                    point.High = Math.Clamp(point.High * normalization, 0, 1f);
                }
            }
        }
        catch { }
        return points;
    }

    /// <summary>
    /// Imported cues keep their own colors when red, green and blue are all present. Structure cues
    /// are added only when their time is above zero, within the duration, and more than 0.5 s from
    /// any cue already added.
    /// </summary>
    public static List<VisualHotCue> ExtractHotCues(AudioFile? track)
    {
        var cues = new List<VisualHotCue>();
        if (track == null) return cues;

        double totalSeconds = track.Duration.TotalSeconds;
        void AddIfPresent(string name, double? time, string label, Color color, int defaultSlot)
        {
            // totalSeconds is a captured variable, so the 1-second fallback set below also applies
            // here, and on such a track only structure cues up to 1 s survive.
            if (time is not > 0 || time.Value > totalSeconds) return;
            if (cues.Any(c => Math.Abs(c.TimeSeconds - time.Value) < 0.5)) return;
            int slot = cues.Count;
            cues.Add(new VisualHotCue
            {
                Slot = slot, SlotLetter = GetSlotLetter(slot), Name = name, TimeSeconds = time.Value,
                TimeFormatted = FormatTime(time.Value), PositionRatio = Math.Clamp(time.Value / totalSeconds, 0, 1),
                Color = color, ColorBrush = new SolidColorBrush(color), TypeLabel = label
            });
        }

        // Guards the PositionRatio divisions against a zero or tiny duration.
        if (totalSeconds <= 0.1) totalSeconds = 1;
        if (track.ImportedDjData?.Cues is { Count: > 0 })
        {
            // fallback is the cue's position in time order. It serves as the slot when the
            // imported slot is negative, as the default color index, and as the number in the
            // generated name.
            int fallback = 0;
            foreach (var cue in track.ImportedDjData.Cues.OrderBy(c => c.StartSeconds))
            {
                Color cueColor = cue.Red.HasValue && cue.Green.HasValue && cue.Blue.HasValue
                    ? Color.FromRgb((byte)cue.Red.Value, (byte)cue.Green.Value, (byte)cue.Blue.Value)
                    : GetRekordboxCategoryColor(cue.Name, fallback);
                string typeLabel = GetCueTypeLabel(cue.Name);
                cues.Add(new VisualHotCue
                {
                    Slot = cue.Slot >= 0 ? cue.Slot : fallback, SlotLetter = GetSlotLetter(cue.Slot >= 0 ? cue.Slot : fallback), Name = string.IsNullOrWhiteSpace(cue.Name) ? $"Cue {fallback + 1}" : cue.Name,
                    TimeSeconds = cue.StartSeconds, TimeFormatted = FormatTime(cue.StartSeconds), PositionRatio = Math.Clamp(cue.StartSeconds / totalSeconds, 0, 1),
                    Color = cueColor, ColorBrush = new SolidColorBrush(cueColor), TypeLabel = typeLabel
                });
                fallback++;
            }
        }
        AddIfPresent("Intro", track.IntroCue, "Estructura (Intro)", Color.FromRgb(99, 102, 241), 0);
        AddIfPresent("Drop", track.DropCue, "Golpe / Drop", Color.FromRgb(239, 68, 68), 1);
        AddIfPresent("Breakdown", track.BreakdownCue, "Melodía / Break", Color.FromRgb(16, 185, 129), 2);
        AddIfPresent("Outro", track.OutroCue, "Estructura (Outro)", Color.FromRgb(139, 92, 246), 3);
        // The final sort and renumbering replace any imported slot numbers. For example, cues at
        // 30 s and 10 s end up as A at 10 s and B at 30 s.
        cues = cues.OrderBy(c => c.TimeSeconds).ToList();
        for (int i = 0; i < cues.Count; i++) { cues[i].Slot = i; cues[i].SlotLetter = GetSlotLetter(i); }
        return cues;
    }

    /// <summary>
    /// Slots 0 to 25 map to A to Z. Any other slot is shown as a 1-based number, so 26 becomes "27"
    /// and -1 becomes "0".
    /// </summary>
    public static string GetSlotLetter(int slot) => slot >= 0 && slot < 26 ? ((char)('A' + slot)).ToString() : (slot + 1).ToString();

    public static string FormatTime(double seconds)
    {
        // Shows minutes, seconds and tenths, and clamps negative input to zero. For example,
        // 125.37 s becomes "02:05.3". Minutes are not capped, so 100 or more print with three
        // digits.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds)); return $"{(int)t.TotalMinutes:D2}:{t.Seconds:D2}.{(t.Milliseconds / 100):D1}";
    }

    /// <summary>
    /// Matches substrings in upper case, and the first matching group wins. "INSTRUMENTAL" matches
    /// INST, and "DROP BREAK" is red.
    /// </summary>
    public static Color GetRekordboxCategoryColor(string? name, int index)
    {
        if (string.IsNullOrWhiteSpace(name)) return GetDefaultSlotColor(index);
        var upper = name.ToUpperInvariant();
        if (upper.Contains("DROP") || upper.Contains("GOLPE") || upper.Contains("KICK") || upper.Contains("CLIMAX")) return Color.FromRgb(239, 68, 68);
        if (upper.Contains("VOCAL") || upper.Contains("VOZ") || upper.Contains("CORO") || upper.Contains("VERSE") || upper.Contains("HOOK")) return Color.FromRgb(236, 72, 153);
        if (upper.Contains("BREAK") || upper.Contains("INST") || upper.Contains("MELOD") || upper.Contains("SOLO") || upper.Contains("SYNTH")) return Color.FromRgb(16, 185, 129);
        if (upper.Contains("INTRO")) return Color.FromRgb(99, 102, 241);
        if (upper.Contains("OUTRO")) return Color.FromRgb(139, 92, 246);
        return GetDefaultSlotColor(index);
    }

    /// <summary>
    /// A negative slot gives a negative remainder and so falls through to the last color.
    /// </summary>
    public static Color GetDefaultSlotColor(int slot) => (slot % 8) switch
    { 0 => Color.FromRgb(239, 68, 68), 1 => Color.FromRgb(249, 115, 22), 2 => Color.FromRgb(234, 179, 8), 3 => Color.FromRgb(16, 185, 129), 4 => Color.FromRgb(6, 182, 212), 5 => Color.FromRgb(59, 130, 246), 6 => Color.FromRgb(139, 92, 246), _ => Color.FromRgb(236, 72, 153) };

    /// <summary>
    /// Uses fewer keywords than the color lookup, so a name such as "CLIMAX" is colored red but
    /// labeled "Punto de Mezcla".
    /// </summary>
    public static string GetCueTypeLabel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Cue Point";
        var upper = name.ToUpperInvariant();
        if (upper.Contains("DROP") || upper.Contains("GOLPE") || upper.Contains("KICK")) return "Golpe / Drop";
        if (upper.Contains("VOCAL") || upper.Contains("VOZ") || upper.Contains("CORO")) return "Voz / Lírica";
        if (upper.Contains("BREAK") || upper.Contains("INST") || upper.Contains("MELOD")) return "Instrumento / Break";
        if (upper.Contains("INTRO")) return "Estructura (Intro)";
        if (upper.Contains("OUTRO")) return "Estructura (Outro)";
        return "Punto de Mezcla";
    }
}
