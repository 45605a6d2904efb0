/*
 * Three WPF windows for store builds. The restore window reads a user-data JSON file on a
 * background task, shows a preview of what it holds, and applies the chosen parts only after the
 * user ticks a confirmation box. The help window shows localized help text and opens the store and
 * public pages. The licenses window lists notice files and saves a ZIP of materials. Each window
 * caps its size to the screen work area before it is shown.
 */
using System.IO;
using System.Windows;
using LanriRel.Helpers;
using LanriRel.Services.Implementations;
using LanriRel.Services.Interfaces;
using LanriRel.ViewModels;

namespace LanriRel;

public partial class StoreDataRestoreWindow : Window
{
    private readonly SettingsService _settings;
    private readonly LibraryViewModel _library;
    private readonly DjImportStore _imports;
    private readonly ILocalizationService? _localization;
    private readonly string _root;
    /// <summary>
    /// Holds the document from the last successful read; it is null while a read runs or after a
    /// read fails, and that blocks Apply.
    /// </summary>
    private StoreRestoreDocument? _data;
    /// <summary>
    /// _closed stops UI writes once an awaited read finishes after the window has shut. _applied
    /// stops the same loaded document from being applied twice.
    /// </summary>
    private bool _closed, _applied;
    /// <summary>
    /// The library's track count, taken when the preview loads, so the summary shows the count from
    /// before the restore.
    /// </summary>
    private int _previewSessionCount;

    internal StoreDataRestoreWindow(SettingsService settings, LibraryViewModel library,
        DjImportStore imports, string root, ILocalizationService? localization = null)
    {
        _settings = settings;
        _library = library;
        _imports = imports;
        _root = root;
        _localization = localization;
        InitializeComponent();
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        // Height and Width come from the XAML, so the clamp runs after InitializeComponent has set
        // them.
        Height = Math.Min(Height, MaxHeight);
        Width = Math.Min(Width, MaxWidth);
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// Falls back to the key itself when the resource is missing or is not a string.
    /// </summary>
    private string Text(string key) => TryFindResource(key) as string ?? key;

    private async void Choose_Click(object sender, RoutedEventArgs e)
    {
        // A restore is refused while the library is scanning; the same check runs again in
        // Apply_Click.
        if (_library.IsScanning)
        {
            Feedback.Text = Text("Store_RestoreBusy");
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Title = Text("Store_RestoreChoose")
        };
        if (dialog.ShowDialog(this) != true) return;

        // Clears every control before the read so that a failed read leaves nothing that can be
        // applied. ChooseButton stays disabled so reads cannot overlap.
        _data = null;
        ApplyButton.IsEnabled = false;
        ConfirmCheck.IsChecked = false;
        ConfirmCheck.IsEnabled = false;
        OptionsPanel.IsEnabled = false;
        ChooseButton.IsEnabled = false;
        SelectedPath.Text = dialog.FileName;
        Feedback.Clear();
        try
        {
            // The read runs through Task.Run so parsing stays off the UI thread; awaiting it
            // unwraps the inner task.
            var data = await Task.Run(() => StoreUserDataRestore.ReadAsync(dialog.FileName));
            // The window may have closed while the read was still running.
            if (_closed) return;
            LoadPreview(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or System.Security.SecurityException)
        {
            if (!_closed) Feedback.Text = Text("Store_RestoreInvalid");
        }
        finally { if (!_closed) ChooseButton.IsEnabled = true; }
    }

    internal void LoadPreview(StoreRestoreDocument data)
    {
        _data = data;
        // A newly loaded document can be applied again even if an earlier one was.
        _applied = false;
        _previewSessionCount = _library.AudioFiles.Count;
        RefreshPreviewText();
        OptionsPanel.IsEnabled = true;
        ConfirmCheck.IsEnabled = true;
        ConfirmCheck.IsChecked = false;
        // LocationCheck is reset to unchecked and only enabled when the document says the location
        // can be restored.
        LocationCheck.IsChecked = false;
        LocationCheck.IsEnabled = data.CanRestoreLocation;
        RefreshApply();
    }

    private void RefreshPreviewText()
    {
        if (_data is null) return;
        var prefs = _data.Preferences;
        // The first format string takes five arguments in this order: library entries, imports,
        // current tracks, language and quarantine folder. The second takes seven, with booleans
        // shown as ✓ or —.
        Preview.Text = string.Format(Text("Store_RestoreSummary"), _data.Library.Count,
            _data.Imports.Count, _previewSessionCount, prefs.Language, prefs.QuarantineFolder)
            + Environment.NewLine + string.Format(Text("Store_RestorePreferenceSummary"),
                prefs.PreferredKeyNotation, prefs.LowBitrateThreshold,
                prefs.RecursivelyScanFolders ? "✓" : "—", prefs.EnableSafeSave ? "✓" : "—",
                prefs.SmartFolderStructure, prefs.LibraryColumns.Count,
                prefs.CustomMetadataTemplates.Count);
    }

    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        // This handler can fire while InitializeComponent is still building the checkboxes, before
        // ApplyButton exists.
        if (ApplyButton is not null) RefreshApply();
    }

    /// <summary>
    /// Apply is only possible with a loaded, not-yet-applied document, a ticked confirmation and at
    /// least one of preferences, library or imports chosen.
    /// </summary>
    private void RefreshApply()
        => ApplyButton.IsEnabled = _data is not null && !_applied && ConfirmCheck.IsChecked == true
            && (PreferencesCheck.IsChecked == true || LibraryCheck.IsChecked == true || ImportsCheck.IsChecked == true);

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_data is null || ConfirmCheck.IsChecked != true || _applied) return;
        if (_library.IsScanning)
        {
            Feedback.Text = Text("Store_RestoreBusy");
            return;
        }
        ApplyButton.IsEnabled = false;
        ChooseButton.IsEnabled = false;
        try
        {
            // Location restore only counts when preferences are also chosen, so a LocationCheck
            // left ticked on its own has no effect.
            var options = new StoreRestoreOptions(
                PreferencesCheck.IsChecked == true,
                LibraryCheck.IsChecked == true,
                ImportsCheck.IsChecked == true,
                ReplaceCheck.IsChecked == true,
                OverwriteCheck.IsChecked == true,
                PreferencesCheck.IsChecked == true && LocationCheck.IsChecked == true);
            // Apply returns a backup folder; the success message points to before-user-data.json
            // inside it.
            var backup = StoreRestoreCoordinator.Apply(_data, options, _settings, _imports,
                _library, _root, Text("Store_RestoredTrackStatus"));
            _applied = true;
            OptionsPanel.IsEnabled = false;
            ConfirmCheck.IsEnabled = false;
            if (options.Preferences)
            {
                // A failure to switch language is ignored, so restored data is still reported as a
                // success.
                try { _localization?.ChangeLanguage(_settings.Config.Language); }
                catch (Exception) { }
            }
            // The preview is redrawn after the restore, and _previewSessionCount still holds the
            // count from load time.
            RefreshPreviewText();
            Feedback.Text = string.Format(Text("Store_RestoreSuccess"),
                Path.Combine(backup, "before-user-data.json"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                  or ArgumentException or System.Text.Json.JsonException)
        {
            // If restore-pending.json remains under _root after a failure, the recovery message is
            // shown instead of the plain failure message.
            Feedback.Text = Text(File.Exists(Path.Combine(_root, "restore-pending.json"))
                ? "Store_RestoreRecovery" : "Store_RestoreFailed");
            ChooseButton.IsEnabled = true;
            // After a failure _applied is still false, so Apply can be enabled again if the
            // options still allow it.
            RefreshApply();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

public partial class StoreHelpWindow : Window
{
    private readonly string _language;
    private readonly StoreHelpPage _page;

    public StoreHelpWindow(string language)
    {
        // A null language falls back to "es", both for loading help content and for the public
        // links.
        _language = language ?? "es";
        _page = StoreHelpContent.Load(_language);
        InitializeComponent();
        DataContext = _page;
        BuildInfo.Text = AppInfo.FullDisplayVersion + " · " + StoreUpdateService.Source;
        // Updates and Product stay disabled when no store page is known.
        StoreUpdatesButton.IsEnabled = StoreUpdateService.UpdatesPage is not null;
        StoreProductButton.IsEnabled = StoreUpdateService.ProductPage is not null;
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        Height = Math.Min(Height, MaxHeight);
        Width = Math.Min(Width, MaxWidth);
        // Focuses the scroll area once loaded so the keyboard can scroll the help text straight
        // away.
        Loaded += (_, _) => HelpScroll.Focus();
    }

    private void Licenses_Click(object sender, RoutedEventArgs e)
        => new StoreLicensesWindow { Owner = this }.ShowDialog();

    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    private void Privacy_Click(object sender, RoutedEventArgs e)
        => OpenPublicPage(StorePublicPage.Privacy);

    private void Terms_Click(object sender, RoutedEventArgs e)
        => OpenPublicPage(StorePublicPage.Terms);

    private void Updates_Click(object sender, RoutedEventArgs e)
        => OpenStorePage(StoreUpdateService.UpdatesPage);

    private void Product_Click(object sender, RoutedEventArgs e)
        => OpenStorePage(StoreUpdateService.ProductPage);

    private void OpenStorePage(Uri? uri)
    {
        if (uri is null) return;
        // On success any earlier error text is cleared. On failure the message is bound by
        // resource reference, so it follows later resource changes.
        if (StoreExternalLinks.TryOpen(uri))
            StoreNavigationFeedback.Text = "";
        else
            StoreNavigationFeedback.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty,
                "Store_UpdatesError");
    }

    private void OpenPublicPage(StorePublicPage page)
        => Feedback.Text = StoreExternalLinks.TryOpen(page, _language) ? "" : _page.UnavailableLabel;
}

public partial class StoreLicensesWindow : Window
{
    private readonly StoreComplianceContent _content;

    /// <summary>
    /// With no root given, notices are read from the application's base directory.
    /// </summary>
    public StoreLicensesWindow() : this(AppContext.BaseDirectory) { }

    internal StoreLicensesWindow(string root)
    {
        _content = new StoreComplianceContent(root);
        InitializeComponent();
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        Height = Math.Min(Height, MaxHeight);
        Width = Math.Min(Width, MaxWidth);
        try
        {
            NoticeChoice.ItemsSource = _content.Notices();
            // Selecting index 0 raises Notice_Changed, which shows the first notice.
            NoticeChoice.SelectedIndex = 0;
            // The hash result is not used here; any file error it raises disables saving along
            // with the notice list.
            _content.ArchiveHash();
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            Feedback.Text = Text("Store_LicensesUnavailable");
            SaveMaterialsButton.IsEnabled = false;
        }
    }

    private string Text(string key) => TryFindResource(key) as string ?? key;

    private void Notice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores empty or unexpected selections, for example while ItemsSource is being replaced.
        if (NoticeChoice.SelectedItem is not StoreNoticeFile notice) return;
        try { NoticeText.Text = _content.Read(notice); NoticeText.ScrollToHome(); }
        catch (Exception ex) when (IsFileError(ex))
        {
            NoticeText.Clear();
            Feedback.Text = Text("Store_LicensesUnavailable");
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "DJHelper-TagLibSharp-materials.zip",
            DefaultExt = ".zip",
            Filter = "ZIP (*.zip)|*.zip",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Title = Text("Store_LicensesSave")
        };
        if (dialog.ShowDialog(this) != true) return;
        // The button stays disabled for the whole save and is enabled again in finally, whatever
        // the outcome.
        SaveMaterialsButton.IsEnabled = false;
        Feedback.Text = Text("Store_LicensesSaving");
        try
        {
            // Along with the target path, four storage folders are passed: the data root, the web
            // data root, and the LanriRelStore and Packages folders under the local root.
            await _content.SaveMaterialsAsync(dialog.FileName, new[]
            {
                AppStoragePaths.DataRoot, AppStoragePaths.WebDataRoot,
                Path.Combine(AppStoragePaths.LocalRoot, "LanriRelStore"),
                Path.Combine(AppStoragePaths.LocalRoot, "Packages")
            });
            Feedback.Text = Text("Store_LicensesSaved");
        }
        catch (Exception ex) when (IsFileError(ex)) { Feedback.Text = Text("Store_LicensesSaveFailed"); }
        finally { SaveMaterialsButton.IsEnabled = true; }
    }

    /// <summary>
    /// Sets which exceptions count as file or content errors here; any other exception type is not
    /// caught by these handlers.
    /// </summary>
    private static bool IsFileError(Exception ex) => ex is IOException or UnauthorizedAccessException
        or ArgumentException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException
        or System.Text.Json.JsonException or System.Security.SecurityException;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
