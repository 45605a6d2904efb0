/*
 * Detects and strips download-site clutter from track text: URLs, bare domains, promo phrases, and
 * bitrate or rip tags in brackets. It also removes characters that file names may not contain.
 * CleanGarbageText applies the same patterns that HasGarbage tests, then tidies the leftover
 * brackets, separators and whitespace.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace LanriRel.Helpers;

public static class TextCleanupHelper
{
    /// <summary>
    /// Matches a whole bracketed group, brackets included, whose content is a URL, a domain with a
    /// listed ending, a promo phrase or a bitrate tag. The bitrate and mix-rip tags are recognised
    /// only inside brackets.
    /// </summary>
    private static readonly Regex BracketedGarbageRegex = new(
        @"[\[\(【\{]\s*(?:(?:https?:\/\/|www\.)[a-zA-Z0-9-._~:/?#\[\]@!$&'()*+,;=%]+|[a-zA-Z0-9-]+\.(?:com|net|org|io|ru|co|me|site|online|club|dj|top|vip|xyz|biz|info|app|pro|cc|to|tv|la|mobi|link|live|zone|download|space|tech|media|lat|es|ar|br|mx|cl|pe|uy|de|uk|it|nl|ua|fm|am|ai|ly)(?:\.[a-zA-Z]{2,3})?(?:\/[^\s\)\]\}【]*)?|Free\s+(?:Download|DL|Track)|Descarga\s+(?:Gratis|Gratuita)|YouTube\s+Rip|YT\s+Rip|SoundCloud\s+Rip|SC\s+Rip|WebRip|320\s*kbps|128\s*kbps|Original\s+Mix\s+Rip)\s*[\]\)】\}]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex UrlRegex = new(
        @"https?:\/\/[a-zA-Z0-9-._~:/?#\[\]@!$&'()*+,;=%]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex WwwRegex = new(
        @"\bwww\.[a-zA-Z0-9-]+\.[a-zA-Z0-9-._~:/?#\[\]@!$&'()*+,;=%]+\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex DomainRegex = new(
        @"\b[a-zA-Z0-9-]+\.(?:com|net|org|io|ru|co|me|site|online|club|dj|top|vip|xyz|biz|info|app|pro|cc|to|tv|la|mobi|link|live|zone|download|space|tech|media|lat|es|ar|br|mx|cl|pe|uy|de|uk|it|nl|ua|fm|am|ai|ly)(?:\.[a-zA-Z]{2,3})?(?:\/[^\s\)\]\}【]*)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PromoWordsRegex = new(
        @"\b(?:Free\s+(?:Download|DL|Track)|Descarga\s+(?:Gratis|Gratuita)|YouTube\s+Rip|YT\s+Rip|SoundCloud\s+Rip|SC\s+Rip|WebRip)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches bracket pairs that hold nothing, or only separators, dots and spaces, such as "( -
    /// )".
    /// </summary>
    private static readonly Regex EmptyEnclosuresRegex = new(
        @"\(\s*\)|\[\s*\]|\{\s*\}|【\s*】|\([-\s\._|:]*\)|\[[-\s\._|:]*\]|\{[-\s\._|:]*\}|【[-\s\._|:]*】",
        RegexOptions.Compiled);

    /// <summary>
    /// Two or more separators in a row, with any spacing, form one match. A single " - " is left
    /// alone.
    /// </summary>
    private static readonly Regex DuplicateSeparatorsRegex = new(
        @"(\s*[-_|:]\s*){2,}",
        RegexOptions.Compiled);

    private static readonly Regex WhitespaceRegex = new(
        @"\s+",
        RegexOptions.Compiled);

    /// <summary>
    /// Null or whitespace-only text counts as clean. Otherwise a match by any one pattern is
    /// enough.
    /// </summary>
    public static bool HasGarbage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return BracketedGarbageRegex.IsMatch(text)
            || UrlRegex.IsMatch(text)
            || WwwRegex.IsMatch(text)
            || DomainRegex.IsMatch(text)
            || PromoWordsRegex.IsMatch(text);
    }

    public static string CleanGarbageText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Bracketed groups are removed first, together with their brackets. For example, "Artist -
        // Title (Free Download) [320 kbps]" loses both groups in that step and ends as "Artist -
        // Title".
        string cleaned = text;

        // Remover estructuras con corchetes, paréntesis o llaves que contengan spam o URLs
        cleaned = BracketedGarbageRegex.Replace(cleaned, "");

        // Remover URLs directas
        cleaned = UrlRegex.Replace(cleaned, "");

        // Remover dominios y palabras comunes de spam
        cleaned = WwwRegex.Replace(cleaned, "");
        cleaned = DomainRegex.Replace(cleaned, "");
        cleaned = PromoWordsRegex.Replace(cleaned, "");

        // Remover paréntesis, corchetes o llaves vacíos
        cleaned = EmptyEnclosuresRegex.Replace(cleaned, "");

        // Unificar separadores repetidos (ej. Artista - - - Título) y quitar guiones al inicio/final
        cleaned = DuplicateSeparatorsRegex.Replace(cleaned, " - ");
        // Collapses the whitespace left by removals. It then strips leading and trailing runs of
        // spaces, dots, hyphens, underscores, pipes and colons, so "- Title ." becomes "Title".
        cleaned = WhitespaceRegex.Replace(cleaned, " ").Trim();
        cleaned = Regex.Replace(cleaned, @"^[\s\.\-_|:]+", "").Trim();
        cleaned = Regex.Replace(cleaned, @"[\s\.\-_|:]+$", "").Trim();
        // The enclosure and edge cleanup runs a second time, so anything still matching after the
        // first round's rewrites is removed too.
        cleaned = EmptyEnclosuresRegex.Replace(cleaned, "");
        cleaned = WhitespaceRegex.Replace(cleaned, " ").Trim();
        cleaned = Regex.Replace(cleaned, @"^[\s\.\-_|:]+", "").Trim();
        cleaned = Regex.Replace(cleaned, @"[\s\.\-_|:]+$", "").Trim();

        return cleaned;
    }

    /// <summary>
    /// Deletes every character that Path.GetInvalidFileNameChars reports, then trims. On Windows,
    /// "Mix: Part 1/2?" becomes "Mix Part 12". Null or empty input gives an empty string.
    /// </summary>
    public static string CleanInvalidFileChars(string? input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var invalidChars = Path.GetInvalidFileNameChars();
        var result = input;
        foreach (var c in invalidChars)
        {
            result = result.Replace(c.ToString(), "");
        }

        return result.Trim();
    }
}
