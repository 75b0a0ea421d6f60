using System.Windows;
using MiteZo.Model;
using MiteZo.Services;
using MiteZo.View;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace MiteZo;

/// <summary>
/// Starts the program: logging, the single-instance gate, the VLC engine, the services, the splash
/// and the main window, in that order. On exit it disposes the services and the gate and flushes
/// the log.
/// </summary>
public partial class App : Application
{
    private SingleInstanceGuard? _guard;
    private IServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var appSettings = new AppSettings();
        // Views read the volume maximum and the free limits from this one instance.
        Resources["AppSettings"] = appSettings;
        // One file a day in the logs folder; FeedbackService zips the *.log files found there.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(appSettings.MiteZoLogsPath, "MiteZo-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        // The installer asks for the VLC plugin index this way: no window, the result is the exit code.
        if (e.Args.Contains(LibVlcLoader.BuildCacheSwitch))
        {
            Shutdown(LibVlcLoader.BuildPluginIndex());
            return;
        }

        // A second launch hands its file to the running instance and ends. The guard is kept for
        // the program's life, so the mutex stays held.
        _guard = new SingleInstanceGuard();
        if (!_guard.TryAcquire())
        {
            await _guard.ForwardArgsToRunningInstanceAsync(e.Args);
            Shutdown();
            return;
        }

        // The engine is created in the background while the rest starts.
        var loader = LibVlcLoader.Start();
        var services = AppBootstrapper.Build(appSettings, loader);
        _services = services;

        var splash = new SplashWindow();
        splash.Show();

        splash.StatusLabel.Text = "Loading settings...";
        await services.GetRequiredService<ISettingsService>().InitializeAsync();
        services.GetRequiredService<ILegacyUriSchemeCleanup>().RemoveIfPresent();

        splash.StatusLabel.Text = "Checking license...";
        await services.GetRequiredService<ILicenseService>().InitializeAsync();

        splash.StatusLabel.Text = "Opening MiteZo...";
        var mainWindow = services.GetRequiredService<MainWindowNew>();
        // WPF makes the first window created (the splash) the MainWindow. Dialogs take their Owner
        // from it, so it is set to the main window here.
        MainWindow = mainWindow;
        mainWindow.Show();
        splash.Close();

        services.GetRequiredService<PresentationSleepBlocker>().Start();
        services.GetRequiredService<LicenseCheckinScheduler>().Start();
        services.GetRequiredService<IOtherAppAudioMuter>().Start();
        _guard.StartPipeListener(services);

        await new StartupArgsHandler(services).HandleAsync(e.Args);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider disposes the singletons it built: settings, window service,
        // scheduler, sleep blocker, muter, player and the rest.
        (_services as IDisposable)?.Dispose();
        _guard?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
