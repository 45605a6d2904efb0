/*
 * Converts between the app's track model and Rekordbox collection XML, and keeps a managed "[Cues:
 * ...]" block in the audio tag comment. CreateTrackElement writes a TRACK element with tags, tempo
 * markers and imported cues, then adds the Intro, Drop, Breakdown and Outro cues taken from
 * GetCues. Going the other way, location URIs are turned into local paths, POSITION_MARK elements
 * become RekordboxCue values, and ApplyCues copies cues back onto the model by name. Every cue
 * time must pass the same range check, and all numbers are written and parsed with the invariant
 * culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanriRel.Models;

namespace LanriRel.Helpers;

/// <summary>
/// A cue as exchanged with Rekordbox: a free-text name and an offset in seconds.
/// </summary>
public sealed record RekordboxCue(string Name, double TimeSeconds);

public static class RekordboxXml
{
    private const int MaxXmlCharacters = 20_000_000;

    public static XElement CreateTrackElement(AudioFile file, int trackId)
    {
        ArgumentNullException.ThrowIfNull(file);
        // TotalTime truncates to whole seconds. Comments prefers the file's own comment over the
        // imported one.
        var track = new XElement("TRACK",
            new XAttribute("TrackID", trackId),
            new XAttribute("Name", file.Title ?? string.Empty),
            new XAttribute("Artist", file.Artist ?? string.Empty),
            new XAttribute("Album", file.Album ?? string.Empty),
            new XAttribute("Genre", file.Genre ?? string.Empty),
            new XAttribute("Kind", "Audio File"),
            new XAttribute("Size", Math.Max(0, file.SizeBytes)),
            new XAttribute("TotalTime", Math.Max(0, (int)file.Duration.TotalSeconds)),
            new XAttribute("Location", FormatLocation(file.FilePath)),
            new XAttribute("Comments", file.Comment ?? file.ImportedDjData?.Comments ?? string.Empty));
        if (file.Bpm.HasValue)
        {
            // The "0.##" format drops trailing zeros, so 128 is written as "128" and 128.456 as
            // "128.46".
            track.Add(new XAttribute("AverageBpm", file.Bpm.Value.ToString("0.##", CultureInfo.InvariantCulture)));
        }
        if (!string.IsNullOrWhiteSpace(file.Key))
        {
            track.Add(new XAttribute("Tonality", file.Key));
        }
        if (!string.IsNullOrWhiteSpace(file.Year))
        {
            track.Add(new XAttribute("Year", file.Year));
        }

        var data = file.ImportedDjData;
        if (data is not null)
        {
            if (data.Rating > 0) track.Add(new XAttribute("Rating", data.Rating));
            foreach (DjTempo tempo in data.Tempos)
            {
                track.Add(new XElement("TEMPO", new XAttribute("Inizio", tempo.StartSeconds.ToString("0.######", CultureInfo.InvariantCulture)), new XAttribute("Bpm", tempo.Bpm.ToString("0.######", CultureInfo.InvariantCulture)), new XAttribute("Metro", $"{tempo.Meter}/4"), new XAttribute("Battito", tempo.Beat)));
            }
            foreach (DjCue cue in data.Cues)
            {
                    // Loops use Type 4 and plain cues use Type 0. A cue in a separate loop bank
                    // gets Num -1 instead of its slot.
                    var mark = new XElement("POSITION_MARK", new XAttribute("Name", cue.Name), new XAttribute("Type", cue.IsLoop ? 4 : 0), new XAttribute("Start", cue.StartSeconds.ToString("0.######", CultureInfo.InvariantCulture)), new XAttribute("Num", cue.SeparateLoopBank ? -1 : cue.Slot));
                if (cue.IsLoop && cue.EndSeconds.HasValue) mark.Add(new XAttribute("End", cue.EndSeconds.Value.ToString("0.######", CultureInfo.InvariantCulture)));
                if (cue.Red.HasValue) mark.Add(new XAttribute("Red", cue.Red.Value));
                if (cue.Green.HasValue) mark.Add(new XAttribute("Green", cue.Green.Value));
                if (cue.Blue.HasValue) mark.Add(new XAttribute("Blue", cue.Blue.Value));
                track.Add(mark);
            }
        }

        // Structure cues already present among the imported cues are skipped. When
        // imported cues exist, the remaining ones are written as memory cues (Num -1).
        int autoIndex = 0;
        foreach (var cue in GetCues(file))
        {
            // A structure cue is skipped when an imported cue has the same name, ignoring case.
            if (data?.Cues.Any(c => c.Name.Equals(cue.Name, StringComparison.OrdinalIgnoreCase)) == true)
            {
                continue;
            }
            track.Add(new XElement("POSITION_MARK",
                new XAttribute("Name", cue.Name),
                new XAttribute("Type", "0"),
                new XAttribute("Start", cue.TimeSeconds.ToString("F2", CultureInfo.InvariantCulture)),
                new XAttribute("Num", file.ImportedDjData?.Cues.Count > 0 ? -1 : autoIndex++)));
        }
        return track;
    }

    /// <summary>
    /// Always in the order Intro, Drop, Breakdown, Outro, and only for values that are set and pass
    /// IsValidCueTime.
    /// </summary>
    public static IReadOnlyList<RekordboxCue> GetCues(AudioFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        List<RekordboxCue> cues = new(4);
        AddCue(cues, "Intro", file.IntroCue);
        AddCue(cues, "Drop", file.DropCue);
        AddCue(cues, "Breakdown", file.BreakdownCue);
        AddCue(cues, "Outro", file.OutroCue);
        return cues;
    }

    /// <summary>
    /// Names are trimmed and matched ignoring case, and any other name is ignored. When two cues
    /// share a name, the later one wins.
    /// </summary>
    public static void ApplyCues(AudioFile file, IEnumerable<RekordboxCue> cues)
    {
        ArgumentNullException.ThrowIfNull(file);
        foreach (RekordboxCue cue in cues)
        {
            if (!IsValidCueTime(cue.TimeSeconds)) continue;
            switch (cue.Name.Trim().ToUpperInvariant())
            {
                case "INTRO":
                    file.IntroCue = cue.TimeSeconds;
                    break;
                case "DROP":
                    file.DropCue = cue.TimeSeconds;
                    break;
                case "BREAKDOWN":
                    file.BreakdownCue = cue.TimeSeconds;
                    break;
                case "OUTRO":
                    file.OutroCue = cue.TimeSeconds;
                    break;
            }
        }
    }

    public static string BuildCueComment(IEnumerable<RekordboxCue> cues, string existingComment)
    {
        // Deterministic formatting makes export idempotent and avoids comparing
        // different formatting of the same cue time.
        List<RekordboxCue> valid = cues
            .Where(cue => !string.IsNullOrWhiteSpace(cue.Name) && IsValidCueTime(cue.TimeSeconds))
            .OrderBy(cue => cue.TimeSeconds)
            .ToList();
        // Removes every earlier managed block, together with the whitespace before it, so that
        // rebuilding never stacks blocks. For example, "Nice [Cues: Drop 60.0s]" becomes "Nice".
        string withoutManagedCues = CueBlockRegex.Replace(existingComment ?? string.Empty, string.Empty).Trim();
        if (valid.Count == 0) return withoutManagedCues;

        // Cues are sorted by time and shown to one decimal place. Intro at 0 and Drop at 64.5 give
        // "[Cues: Intro 0.0s | Drop 64.5s]".
        string generated = "[Cues: " +
            string.Join(" | ", valid.Select(cue => $"{cue.Name} {cue.TimeSeconds.ToString("F1", CultureInfo.InvariantCulture)}s")) +
            "]";
        return withoutManagedCues.Length == 0
            ? generated
            : $"{withoutManagedCues} {generated}";
    }

    public static void PersistCueComment(string filePath, IEnumerable<RekordboxCue> cues)
    {
        // Replaces only the tag comment, leaving the rest of the text intact and putting the new
        // cue block in place of the old one.
        AudioTagEditTransaction.Update(filePath, false, file =>
        {
            file.Tag.Comment = BuildCueComment(cues, file.Tag.Comment);
            return true;
        });
    }

    public static IReadOnlyList<RekordboxImportEntry> ReadImportEntries(string xmlPath)
    {
        // Cue starts are copied as they are, without the range check that ParseCueMarks applies.
        return DjCollectionReader.ReadRekordbox(xmlPath).Tracks
            .Select(track => new RekordboxImportEntry(
                track.FilePath,
                track.Title,
                track.Artist,
                track.Album,
                track.Genre,
                track.Year,
                track.Bpm,
                track.Key,
                track.Cues.Select(cue => new RekordboxCue(cue.Name, cue.StartSeconds)).ToList()))
            .ToList();
    }

    public static string FormatLocation(string filePath) =>
        string.IsNullOrWhiteSpace(filePath) ? string.Empty : new Uri(Path.GetFullPath(filePath)).AbsoluteUri;

    /// <summary>
    /// Only absolute, non-UNC file URIs are accepted, where a localhost host (as Rekordbox writes,
    /// file://localhost/C:/...) counts as no host; anything else gives an empty path.
    /// </summary>
    public static string ParseLocationToLocalPath(string location)
    {
        if (location.StartsWith("file://localhost/", StringComparison.OrdinalIgnoreCase)) location = "file:///" + location[17..];
        if (string.IsNullOrWhiteSpace(location) ||
            !Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) ||
            !uri.IsFile ||
            uri.IsUnc)
        {
            return string.Empty;
        }
        // LocalPath unescapes the URI, so %20 becomes a space again.
        return uri.LocalPath;
    }

    /// <summary>
    /// Returns null when Location gives no usable local path. BPM is read from AverageBpm, then
    /// from Bpm, and the key from Tonality, then from Key.
    /// </summary>
    private static RekordboxImportEntry? ParseImportEntry(XElement track)
    {
        string path = ParseLocationToLocalPath(AttributeValue(track, "Location"));
        if (string.IsNullOrWhiteSpace(path)) return null;
        return new RekordboxImportEntry(
            path,
            AttributeValue(track, "Name"),
            AttributeValue(track, "Artist"),
            AttributeValue(track, "Album"),
            AttributeValue(track, "Genre"),
            AttributeValue(track, "Year"),
            ParseOptionalDouble(AttributeValue(track, "AverageBpm"), AttributeValue(track, "Bpm")),
            FirstNonEmpty(AttributeValue(track, "Tonality"), AttributeValue(track, "Key")),
            ParseCueMarks(track));
    }

    /// <summary>
    /// Skips marks that have a blank name or a missing, unparsable or out-of-range start.
    /// </summary>
    private static IReadOnlyList<RekordboxCue> ParseCueMarks(XElement track)
    {
        List<RekordboxCue> cues = [];
        foreach (XElement element in track.Elements("POSITION_MARK"))
        {
            string name = AttributeValue(element, "Name").Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            double? start = ParseOptionalDouble(AttributeValue(element, "Start"));
            if (!start.HasValue || !IsValidCueTime(start.Value)) continue;
            cues.Add(new RekordboxCue(name, start.Value));
        }
        return cues;
    }

    private static double? ParseOptionalDouble(params string[] values)
    {
        foreach (string value in values)
        {
            // Treats a comma as the decimal point, so "128,5" gives 128.5. The first value that
            // parses to a finite number is returned.
            if (double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) &&
                !double.IsNaN(parsed) && !double.IsInfinity(parsed))
            {
                return parsed;
            }
        }
        return null;
    }

    /// <summary>
    /// A missing attribute reads as an empty string rather than null.
    /// </summary>
    private static string AttributeValue(XElement element, string name) => (string?)element.Attribute(name) ?? string.Empty;

    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static void AddCue(ICollection<RekordboxCue> target, string name, double? time)
    {
        if (time.HasValue && IsValidCueTime(time.Value)) target.Add(new RekordboxCue(name, time.Value));
    }

    /// <summary>
    /// A NaN value fails both comparisons and so is rejected, as are negative times.
    /// </summary>
    private static bool IsValidCueTime(double value) => value >= 0 && value <= TimeSpan.MaxValue.TotalSeconds;

    /// <summary>
    /// Matches optional leading whitespace and "[Cues:" in any case, up to the first closing
    /// bracket.
    /// </summary>
    private static readonly Regex CueBlockRegex = new(@"\s*\[Cues:\s*[^\]]*\]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
