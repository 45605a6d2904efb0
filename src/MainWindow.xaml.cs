/*
 * Runs the main shell window. Its workspace stays disabled until startup completes and an access
 * gate reports unlocked, and a store access panel is shown over it while access is locked. File
 * and folder paths from the command line or from later activations are queued and imported one
 * batch at a time through the shared library view model. Imports run only once startup is done,
 * access is unlocked and no scan is running, and unlocking, the end of a scan and each new
 * activation all retry the queue. License changes, gate changes and the panel's activate request
 * all lead to one presentation update, which stops playback and cancels scans when access is lost.
 * The window also narrows its columns below a width threshold and maps Space to play/pause.
 */
using LanriRel.Helpers;
using LanriRel.Services.Implementations;
using LanriRel.Services.Interfaces;
using LanriRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace LanriRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Caps the queue: once 32 requests are waiting, a 33rd is logged as a warning and dropped.
        /// </summary>
        private const int MaxPendingFileActivations = 32;

        private readonly IApplicationAccessGate _applicationAccessGate;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Set in the Loaded handler only after license initialization. Until then drains return at
        /// once, and the access panel stays hidden even while locked.
        /// </summary>
        private bool _startupCompleted;
        /// <summary>
        /// Guards PromptForLicense against re-entry, so a second activate request while the dialog
        /// is open returns false without opening another dialog.
        /// </summary>
        private bool _licensePromptOpen;
        /// <summary>
        /// Keeps a single drain loop running, because DrainFileActivationsAsync is started without
        /// awaiting from several places.
        /// </summary>
        private bool _processingFileActivations;
        /// <summary>
        /// The same library view model that the access panel lists. Its IsScanning flag blocks
        /// draining, and its change back to false triggers a retry.
        /// </summary>
        private LibraryViewModel? _activationLibrary;
        /// <summary>
        /// Each entry is one activation's normalized path array, and entries are processed in
        /// arrival order.
        /// </summary>
        private readonly Queue<string[]> _pendingFileActivations = new();

        public static readonly DependencyProperty IsCompactNavigationProperty =
            DependencyProperty.Register(
                nameof(IsCompactNavigation),
                typeof(bool),
                typeof(MainWindow),
                new PropertyMetadata(false));

        /// <summary>
        /// Only the window sets this. It is true while the laid-out width is below 1080, as decided
        /// by UpdateAdaptiveLayout.
        /// </summary>
        public bool IsCompactNavigation
        {
            get => (bool)GetValue(IsCompactNavigationProperty);
            private set => SetValue(IsCompactNavigationProperty, value);
        }

        public MainWindow()
        {
            _applicationAccessGate = App.Services.GetRequiredService<IApplicationAccessGate>();
            _licenseService = App.Services.GetRequiredService<ILicenseService>();
            _applicationAccessGate.Reset();

            InitializeComponent();
            // The workspace is enabled only by UpdateAccessPresentation, once an unlocked state is
            // reported.
            MainWorkspaceGrid.IsEnabled = false;

            DataContext = App.Services.GetRequiredService<MainViewModel>();

            // XAML hyperlinks require a valid navigation target. The help viewer is internal,
            // so the link is rebuilt with a safe no-op target and localized text when languages change.
            ManualLink.NavigateUri = null;
            ManualLink.Inlines.Clear();
            var manualText = new System.Windows.Documents.Run();
            // Uses a resource reference rather than a fixed string, so the link text follows
            // resource dictionary changes.
            manualText.SetResourceReference(System.Windows.Documents.Run.TextProperty, "Store_Help");
            ManualLink.Inlines.Add(manualText);
            ManualLink.Click += (_, _) =>
            {
                var settings = App.Services.GetRequiredService<ISettingsService>();
                // The language is read at click time, so the help window follows the current
                // setting.
                new StoreHelpWindow(settings.Config.Language) { Owner = this }.ShowDialog();
            };

            _activationLibrary = App.Services.GetRequiredService<LibraryViewModel>();
            // Detached in MainWindow_Closed.
            _activationLibrary.PropertyChanged += ActivationLibrary_PropertyChanged;

            var accessPanel = new StoreAccessPanel(
                _licenseService,
                App.Services.GetRequiredService<ISettingsService>(),
                _activationLibrary);
            accessPanel.ActivateRequested += (_, _) => PromptForLicense();
            StoreAccessHost.Content = accessPanel;
            _applicationAccessGate.AccessChanged += ApplicationAccessGate_AccessChanged;
            _licenseService.LicenseStateChanged += LicenseService_LicenseStateChanged;
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Requests over the cap are dropped. Accepted requests are normalized, the window is
        /// restored if minimized and activated, and a drain is started. If the window isn't ready
        /// yet, the batch waits in the queue for the next trigger.
        /// </summary>
        internal void QueueFileActivation(string[] paths)
        {
            if (_pendingFileActivations.Count >= MaxPendingFileActivations)
            {
                App.Services.GetRequiredService<ILoggingService>()
                    .LogWarning("Too many pending file activation requests; request ignored.");
                return;
            }

            _pendingFileActivations.Enqueue(FileActivationBroker.NormalizePaths(paths));
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            // The task is discarded on purpose, since the drain catches and logs its own
            // exceptions.
            _ = DrainFileActivationsAsync();
        }

        /// <summary>
        /// Returns at once unless startup is complete, access is unlocked, no other drain is
        /// running and no scan is active. Otherwise it imports batches in order until the queue is
        /// empty or access is lost. An exception ends the loop after logging, and any batches still
        /// queued wait for a later drain.
        /// </summary>
        private async Task DrainFileActivationsAsync()
        {
            if (!_startupCompleted
                || !_applicationAccessGate.IsUnlocked
                || _processingFileActivations
                || _activationLibrary?.IsScanning == true)
            {
                return;
            }

            _processingFileActivations = true;
            try
            {
                // IsUnlocked is rechecked on every pass, so importing stops once access is revoked
                // during an await and the rest stay queued.
                while (_pendingFileActivations.Count > 0 && _applicationAccessGate.IsUnlocked)
                {
                    var paths = _pendingFileActivations.Dequeue();
                    // Empty batches are dequeued without calling the library.
                    if (paths.Length > 0)
                    {
                        await App.Services.GetRequiredService<LibraryViewModel>().ProcessPathsAsync(paths);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Services.GetRequiredService<ILoggingService>().LogError("File activation import failed.", ex);
            }
            finally
            {
                // Cleared in finally, so a failed import doesn't block later drains.
                _processingFileActivations = false;
            }
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateAdaptiveLayout();
            // When the update check returns true, startup ends here. _startupCompleted stays
            // false, so the workspace stays disabled and nothing drains.
            if (await App.Services.GetRequiredService<IUpdateService>().CheckForUpdatesOnStartupAsync(this))
            {
                return;
            }

            await _licenseService.InitializeAsync();
            // The gate gets the license result before _startupCompleted is set and before startup
            // access is computed.
            _applicationAccessGate.UpdateLicenseAccess(_licenseService.CanUseApplication);
            _startupCompleted = true;
            bool startupAccess = _applicationAccessGate.CompleteStartup(
                hasTrackedFiles: true,
                _licenseService.CanUseApplication);
            UpdateAccessPresentation(startupAccess);
            // Skip(1) drops the executable path that GetCommandLineArgs lists first, and arguments
            // that are neither an existing file nor a directory are ignored. For example, with
            // arguments exe, song.mp3 and --flag, where song.mp3 exists, only song.mp3 is kept.
            var startupPaths = Environment.GetCommandLineArgs()
                .Skip(1)
                .Where(path => File.Exists(path) || Directory.Exists(path))
                .ToArray();
            if (startupPaths.Length > 0)
            {
                // Goes behind anything already queued, and skips the cap check in
                // QueueFileActivation.
                _pendingFileActivations.Enqueue(FileActivationBroker.NormalizePaths(startupPaths));
            }

            await DrainFileActivationsAsync();
        }

        /// <summary>
        /// Returns true only when the dialog reports success and the license service then allows
        /// use. The gate is updated whatever the dialog's outcome.
        /// </summary>
        private bool PromptForLicense()
        {
            if (_licensePromptOpen)
            {
                return false;
            }

            _licensePromptOpen = true;
            try
            {
                var dialog = new LicenseActivationWindow(_licenseService) { Owner = this };
                bool activated = dialog.ShowDialog() == true && _licenseService.CanUseApplication;
                _applicationAccessGate.UpdateLicenseAccess(_licenseService.CanUseApplication);
                return activated;
            }
            finally
            {
                _licensePromptOpen = false;
            }
        }

        private void LicenseService_LicenseStateChanged(object? sender, Models.LicenseState e)
        {
            _applicationAccessGate.UpdateLicenseAccess(_licenseService.CanUseApplication);
            // The gate is updated on the raising thread, but the UI refresh is always queued to
            // the dispatcher, and it reads IsUnlocked when it runs, not when the event fired.
            _ = Dispatcher.BeginInvoke(() => UpdateAccessPresentation(_applicationAccessGate.IsUnlocked));
        }

        private void ApplicationAccessGate_AccessChanged(object? sender, bool isUnlocked)
        {
            // Marshals to the UI thread only when needed; on the UI thread the update runs
            // synchronously.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(() => UpdateAccessPresentation(isUnlocked));
                return;
            }

            UpdateAccessPresentation(isUnlocked);
        }

        /// <summary>
        /// The access panel is visible only after startup while locked, and its text is refreshed
        /// on every call. Locking stops playback and cancels an active scan. Unlocking starts a
        /// drain of queued activations.
        /// </summary>
        private void UpdateAccessPresentation(bool isUnlocked)
        {
            MainWorkspaceGrid.IsEnabled = isUnlocked;
            StoreAccessHost.Visibility = _startupCompleted && !isUnlocked
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (StoreAccessHost.Content is StoreAccessPanel accessPanel)
            {
                accessPanel.RefreshState();
            }

            if (!isUnlocked)
            {
                App.Services.GetRequiredService<IAudioPlaybackService>().Stop();
                if (_activationLibrary?.IsScanning == true)
                {
                    _activationLibrary.CancelScanCommand.Execute(null);
                }
            }
            else
            {
                _ = DrainFileActivationsAsync();
            }
        }
        /// <summary>
        /// Detaches from the shared view model and the services so they stop calling into a closed
        /// window.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            if (_activationLibrary != null)
            {
                _activationLibrary.PropertyChanged -= ActivationLibrary_PropertyChanged;
            }

            _applicationAccessGate.AccessChanged -= ApplicationAccessGate_AccessChanged;
            _licenseService.LicenseStateChanged -= LicenseService_LicenseStateChanged;
        }

        private void ActivationLibrary_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to IsScanning that leaves it false matters here; other property
            // changes are ignored.
            if (e.PropertyName == nameof(LibraryViewModel.IsScanning) && _activationLibrary?.IsScanning == false)
            {
                // Let WPF finish clearing the busy flag before reusing the same shared view model.
                _ = Dispatcher.BeginInvoke((Func<Task>)DrainFileActivationsAsync);
            }
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAdaptiveLayout();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // A focused text box, password box or editable combo box keeps Space for typing.
            // Marking the key handled keeps it from reaching other focused controls. When the
            // command can't run, the key falls through to the base handler.
            if (e.Key == Key.Space && Keyboard.FocusedElement is not (TextBoxBase or PasswordBox) and not ComboBox { IsEditable: true }
                && DataContext is MainViewModel vm && vm.PlayPauseCommand.CanExecute(null))
            {
                vm.PlayPauseCommand.Execute(null);
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        private void UpdateAdaptiveLayout()
        {
            // The ActualWidth > 0 check stops the unmeasured zero width from selecting compact
            // mode. At width 1000 the columns become 68, 160 and 100; at 1280 they become 230, 260
            // and 140.
            IsCompactNavigation = ActualWidth > 0 && ActualWidth < 1080;

            NavigationColumn.Width = new GridLength(IsCompactNavigation ? 68 : 230);
            PlayerTrackInfoColumn.Width = new GridLength(IsCompactNavigation ? 160 : 260);
            PlayerVolumeColumn.Width = new GridLength(IsCompactNavigation ? 100 : 140);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Shell execute opens the URI with the system's default handler. A failure is
                // shown as an error dialog, using localized text where it exists.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppDialog.Show(
                    $"{GetResourceString("Shell_OpenPageError", "Could not open the page")}: {ex.Message}",
                    GetResourceString("App_Title", "MileDex DJ Helper"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private string GetResourceString(string key, string fallback)
        {
            // Looks in the window's resource scope, then in application resources, then uses the
            // fallback. A resource that isn't a string counts as missing.
            return TryFindResource(key) as string ?? Application.Current.TryFindResource(key) as string ?? fallback;
        }
    }
}
