/*
 * Shown while access is locked. It explains the license state and offers activation, purchase,
 * validation, help, privacy and recovery information, plus data restore and export, alongside the
 * library's audio files. Status text and validate-button visibility are recomputed from the
 * license service's current state each time RefreshState runs, which the owning window does on
 * every access update. Activation is raised as ActivateRequested for the owner to handle. Results
 * of the other actions appear in the Feedback text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LanriRel.Services.Implementations;
using LanriRel.Services.Interfaces;
using LanriRel.ViewModels;

namespace LanriRel
{
    public partial class StoreAccessPanel : UserControl
    {
        private readonly ILicenseService _license;
        private readonly ISettingsService _settings;
        private readonly LibraryViewModel _library;

        /// <summary>
        /// Raised by the activate button; the panel opens no dialog itself.
        /// </summary>
        public event EventHandler? ActivateRequested;

        public StoreAccessPanel(ILicenseService license, ISettingsService settings, LibraryViewModel library)
        {
            _license = license;
            _settings = settings;
            _library = library;
            InitializeComponent();
            // Bound to the shared view model's collection, so the list follows library changes.
            OwnLibrary.ItemsSource = library.AudioFiles;
            RefreshState();
        }

        /// <summary>
        /// A missing or non-string resource shows the key itself; for example, an absent
        /// Store_TrialEnded displays "Store_TrialEnded".
        /// </summary>
        private string Text(string key) => TryFindResource(key) as string ?? key;

        public void RefreshState()
        {
            // Both offline statuses get the saved-license message; every other status shows the
            // trial-ended text.
            StateText.Text = _license.CurrentState.Status is Models.LicenseStatus.SavedLicenseOffline
                or Models.LicenseStatus.GraceOffline ? Text("Store_SavedLicenseOffline") : Text("Store_TrialEnded");
            // A rejection code replaces the status text only when a Store_Error_ resource exists
            // for it. For example, code X looks up Store_Error_X, and an unknown code keeps the
            // status text.
            if (_license.CurrentState.RejectionCode is string code &&
                TryFindResource($"Store_Error_{code}") is string message)
            {
                StateText.Text = message;
            }
            // The validate button is hidden when no license key is stored.
            ValidateButton.Visibility = string.IsNullOrWhiteSpace(_license.CurrentState.LicenseKey)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Activate_Click(object sender, RoutedEventArgs e) => ActivateRequested?.Invoke(this, EventArgs.Empty);
        private void Buy_Click(object sender, RoutedEventArgs e) => _license.OpenPurchasePage();
        private void Privacy_Click(object sender, RoutedEventArgs e) => Open(StorePublicPage.Privacy);
        private void Help_Click(object sender, RoutedEventArgs e)
            => new StoreHelpWindow(_settings.Config.Language) { Owner = Window.GetWindow(this) }.ShowDialog();
        private void Recovery_Click(object sender, RoutedEventArgs e) => Feedback.Text = Text("Store_RecoveryHelp");

        /// <summary>
        /// The button is disabled during the forced revalidation so it can't be clicked again while
        /// the request runs. A thrown error and a result that still forbids use show the same
        /// message.
        /// </summary>
        private async void Validate_Click(object sender, RoutedEventArgs e)
        {
            ValidateButton.IsEnabled = false;
            try
            {
                await _license.RefreshValidationAsync(force: true);
                RefreshState();
                if (!_license.CanUseApplication)
                {
                    Feedback.Text = Text("Store_ValidationUnavailable");
                }
            }
            catch (Exception)
            {
                Feedback.Text = Text("Store_ValidationUnavailable");
            }
            finally
            {
                ValidateButton.IsEnabled = true;
            }
        }

        private void Open(StorePublicPage page)
        {
            // A false result means the page couldn't be opened, and the panel shows a
            // browser-unavailable message.
            if (!StoreExternalLinks.TryOpen(page, _settings.Config.Language))
            {
                Feedback.Text = Text("Store_BrowserUnavailable");
            }
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            StoreDataDialogs.Restore(
                Window.GetWindow(this),
                _settings,
                _library,
                App.Services?.GetService(typeof(ILocalizationService)) as ILocalizationService);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            ExportButton.IsEnabled = false;
            try
            {
                var outcome = await StoreDataDialogs.ExportAsync(
                    Window.GetWindow(this),
                    _settings,
                    _library,
                    Text("Store_ExportData"));
                // Cancelling shows nothing. Saved and Unsafe have their own messages, and any
                // other outcome shows the failure text.
                if (outcome != StoreExportOutcome.Cancelled)
                {
                    Feedback.Text = Text(outcome switch
                    {
                        StoreExportOutcome.Saved => "Store_ExportDone",
                        StoreExportOutcome.Unsafe => "Store_UnsafeExportPath",
                        _ => "Store_ExportFailed"
                    });
                }
            }
            finally
            {
                ExportButton.IsEnabled = true;
            }
        }
    }
}
