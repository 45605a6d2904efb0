using System.Windows;
using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Swaps the merged Themes/Languages/StringResources.{language}.xaml dictionary, so every
/// DynamicResource text follows. Languages other than es, en and pt fall back to es.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    private const string LanguageFolder = "Themes/Languages/StringResources.";

    public void ChangeLanguage(string language)
    {
        var code = language?.ToLowerInvariant() is "en" or "pt" ? language.ToLowerInvariant() : "es";
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var replacement = new ResourceDictionary
        {
            Source = new Uri($"/MileDex DJ Helper;component/{LanguageFolder}{code}.xaml", UriKind.Relative)
        };
        foreach (var old in dictionaries.Where(d => d.Source?.OriginalString.Contains(LanguageFolder) == true).ToList())
            dictionaries.Remove(old);
        dictionaries.Add(replacement);
    }
}
