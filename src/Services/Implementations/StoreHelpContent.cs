/*
 * Reads the help page for one language from a JSON resource embedded in the assembly. Load picks
 * the language, reads the shared sections array, and reads the page's labels by key.
 */
namespace LanriRel.Services.Implementations;

using System.Reflection;
using System.Text.Json;

internal sealed record StoreHelpPage(
    string Title,
    string Intro,
    string PrivacyLabel,
    string CloseLabel,
    string UnavailableLabel,
    IReadOnlyList<StoreHelpSection> Sections);

/// <summary>Loads the localized help content from the embedded help resource.</summary>
internal static class StoreHelpContent
{
    internal const string SupportAddress = "support@helpdesk.example";

    internal static StoreHelpPage Load(string language)
    {
        var requested = language?.ToLowerInvariant();
        // Any other value falls back to es, including null, "fr" or an empty string; casing is
        // ignored, so "PT" becomes "pt".
        var normalized = requested is "en" or "pt" ? requested : "es";

        var resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Single(n => n.EndsWith("WebHelp.json", StringComparison.Ordinal));
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)!;
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement.GetProperty("languages");
        var page = root.GetProperty(normalized);
        // ToArray reads the sections before the JsonDocument is disposed when Load returns; a
        // deferred query would read a disposed document.
        var sections = page.GetProperty("sections").EnumerateArray()
            .Select(x => new StoreHelpSection(x.GetProperty("title").GetString()!,
                x.GetProperty("body").GetString()!))
            .ToArray();
        // A missing key makes GetProperty throw, so every label must exist in each language block.
        string Text(string key) => page.GetProperty(key).GetString()!;
        return new(Text("title"), Text("intro"), Text("privacyLabel"), Text("closeLabel"),
            Text("unavailableLabel"), sections);
    }
}
