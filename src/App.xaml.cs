/*
 * Starts the WPF program in one of three ways. With --self-test it runs only the self-test and
 * exits with its code. If another instance already holds the per-user mutex, it forwards its
 * arguments to that instance and exits. Otherwise it prepares stored data, builds the dependency
 * container into the static Services, installs handlers for unhandled exceptions, applies the
 * startup language, shows the main window and listens for paths sent by later starts. OnExit
 * undoes this in reverse: it stops the listener, disposes the container and releases the mutex
 * last.
 */
using System.Windows;
using System.Windows.Threading;
using LanriRel.Helpers;
using LanriRel.Services.Implementations;
using LanriRel.Services.Interfaces;
using LanriRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace LanriRel;

public partial class App : Application
{
    /// <summary>
    /// Holds the mutex only in the first instance. It is null otherwise, so OnExit releases only a
    /// mutex this process owns.
    /// </summary>
    private Mutex? _instanceMutex;
    /// <summary>
    /// OnExit cancels this token, which ends the activation listener started at the end of
    /// OnStartup.
    /// </summary>
    private readonly CancellationTokenSource _activationListener = new();

    /// <summary>
    /// Assigned once in OnStartup before any window exists. In self-test mode or a second instance
    /// it is never set, so reading it there fails.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Order: self-test, single instance, data migration, services, language, main window.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // In self-test mode no services or windows are created, and the exit code is whatever
        // RuntimeSelfTest.Run returns.
        if (e.Args.Any(arg => arg.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(RuntimeSelfTest.Run(e.Args));
            return;
        }

        // A second start hands its paths to the running instance and ends.
        _instanceMutex = new Mutex(true, @"Local\MileDexDJHelper-Instance-" + Environment.UserName, out bool firstInstance);
        // A mutex this process does not own is disposed without ReleaseMutex, because releasing an
        // unowned mutex throws.
        if (!firstInstance)
        {
            _instanceMutex.Dispose();
            _instanceMutex = null;
            if (!FileActivationBroker.TrySend(e.Args))
                StartupLocalization.Show(StartupIssue.FileActivation);
            Shutdown();
            return;
        }

        try
        {
            // Any failure here ends the program with exit code 1 before a single service or window
            // exists.
            StoreMigrationBootstrap.Prepare();
        }
        catch (Exception)
        {
            StartupLocalization.Show(StartupIssue.DataPreparation, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        Services = ConfigureServices();
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        // Exceptions on other threads are only logged; the process still terminates after this
        // handler.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Services.GetRequiredService<ILoggingService>().LogError("Unhandled exception.", (Exception)args.ExceptionObject);
        Services.GetRequiredService<ILocalizationService>().ChangeLanguage(StartupLocalization.Language());

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // The listener's task is not awaited. Paths arrive off the UI thread, so they are
        // marshalled to the window through Dispatcher.BeginInvoke.
        _ = FileActivationBroker.ListenAsync(
            paths => Dispatcher.BeginInvoke(() => window.QueueFileActivation(paths)),
            _activationListener.Token);
    }

    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILoggingService, LoggingService>();
        services.AddSingleton<SettingsService>();
        // The interface resolves to the same SettingsService singleton as the concrete type, so
        // both share one instance and one pending save.
        services.AddSingleton<ISettingsService>(provider => provider.GetRequiredService<SettingsService>());
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IApplicationAccessGate, ApplicationAccessGate>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IFileScannerService, FileScannerService>();
        services.AddSingleton<IAudioPlaybackService, AudioPlaybackService>();
        services.AddSingleton<ISpectralAuthenticityService, SpectralAuthenticityService>();
        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<FakeAudioDetectorViewModel>();
        services.AddSingleton<LibraryConverterViewModel>();
        services.AddSingleton<MainViewModel>();
        DistributionServices.AddUpdateService(services);
        return services.BuildServiceProvider();
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps WPF from crashing at once, so it can be logged and
        // shown before a controlled shutdown with code 1.
        e.Handled = true;
        Services.GetRequiredService<ILoggingService>().LogError("Unhandled exception.", e.Exception);
        StartupLocalization.Show(StartupIssue.UnexpectedError, MessageBoxImage.Error);
        Shutdown(1);
    }

    /// <summary>Disposing SettingsService writes a pending debounced save.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // The listener is cancelled first. Disposing the provider then disposes the singletons,
        // including the settings save. The mutex is freed last so a new instance cannot start
        // before that save is written.
        _activationListener.Cancel();
        (Services as IDisposable)?.Dispose();
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
