using System.Windows;

namespace LanriRel.Helpers;

public static class LocalizationHelper
{
    /// <summary>The application's string resource for the key, else the fallback.</summary>
    public static string GetString(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;
}
