/*
 * Observable settings model, so bindings see each change through the generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanriRel.Helpers;

namespace LanriRel.Models;

/// <summary>
/// User preferences, saved by SettingsService as app_settings.json.
/// </summary>
public partial class AppConfig : ObservableObject
{
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// Stays 0 when built with new(); only CreateDefault stamps CurrentSchemaVersion.
    /// </summary>
    [ObservableProperty] private int _settingsSchemaVersion;
    [ObservableProperty] private string _language = "es";
    [ObservableProperty] private bool _enableSafeSave;
    [ObservableProperty] private string _quarantineFolder = string.Empty;
    [ObservableProperty] private bool _recursivelyScanFolders = true;
    [ObservableProperty] private string _preferredKeyNotation = "Camelot";
    [ObservableProperty] private int _lowBitrateThreshold = 192;
    /// <summary>
    /// A path template with placeholders in braces, separated by "/".
    /// </summary>
    [ObservableProperty] private string _smartFolderStructure = "{Genre}/{Artist}";
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    [ObservableProperty] private List<string> _libraryColumns = [];
    [ObservableProperty] private List<string> _customMetadataTemplates = [];

    /// <summary>The language is the one the start chose (StartupLocalization.Language).</summary>
    public static AppConfig CreateDefault() => new() { SettingsSchemaVersion = CurrentSchemaVersion, Language = StartupLocalization.Language() };
}
