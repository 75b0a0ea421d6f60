/*
 * Builds the app's dependency-injection container from settings and a VLC loader that the caller
 * has already created, and returns the provider. Logging is routed to Serilog, and the services,
 * view models and windows are registered here. Most entries are singletons, so each is created on
 * its first request and then shared. The windows, the license and feedback view models and the
 * window-bounds saver are transient and are made anew on every request. The update and feedback
 * services come from factory lambdas, and each of those lambdas creates its own HttpClient.
 */
using MiteZo.Model;
using MiteZo.Services;
using MiteZo.View;
using MiteZo.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace MiteZo;

internal static class AppBootstrapper
{
    internal static IServiceProvider Build(AppSettings appSettings, LibVlcLoader vlcLoader)
    {
        var services = new ServiceCollection();
        // ClearProviders drops the default logging providers, so every ILogger<T> writes only to
        // Serilog. With dispose set to false, disposing the provider leaves the Serilog logger
        // open.
        services.AddLogging(loggingBuilder =>
        {
            loggingBuilder.ClearProviders();
            loggingBuilder.AddSerilog(dispose: false);
        });

        // Registered under the type that Get returns. Get is called only when that type is first
        // resolved, and the result is then cached for the rest of the provider's life.
        services.AddSingleton(_ => vlcLoader.Get());
        services.AddSingleton<ISystemIOService, SystemIOService>();
        services.AddSingleton<IDialogService, DialogService>();
        // The same AppSettings object the caller passed in is shared. The factories below fetch it
        // back from the container instead of capturing the parameter.
        services.AddSingleton(appSettings);
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IMessenger, WeakReferenceMessenger>();
        services.AddSingleton<IMediaPlayerService, MediaPlayerService>();
        services.AddSingleton<IMediaListService, MediaListService>();
        services.AddSingleton<ISlideCreatorService, SlideCreatorService>();
        services.AddSingleton<IImageViewerService, ImageViewerService>();
        services.AddSingleton<IMediaFileService, MediaFileService>();
        services.AddSingleton<IMediaConverterService, MediaConverter>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<IMessageBoxService, MessageBoxService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IOtherAppAudioMuter, OtherAppAudioMuter>();

        // Autoplay, playlist navigation and playlist state.
        services.AddSingleton<IAutoPlayService, AutoPlayService>();
        services.AddSingleton<IPlaylistNavigatorService, PlaylistNavigatorService>();
        services.AddSingleton<IPlaylistStateService, PlaylistStateService>();

        // Removes legacy URL-protocol entries written by older releases.
        services.AddSingleton<ILegacyUriSchemeCleanup, LegacyUriSchemeCleanup>();

        // Licensing.
        services.AddSingleton<ILicenseTokenStorage, LicenseTokenStorage>();
        services.AddSingleton<ILicenseTokenValidator, LicenseTokenValidator>();
        services.AddSingleton<ILicenseFileValidator, LicenseFileValidator>();
        services.AddSingleton<ILicenseFileStore, LicenseFileStore>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<LicenseCheckinScheduler>();

        // Keeps the display awake while a presentation is showing.
        services.AddSingleton<PresentationSleepBlocker>();

        services.AddSingleton<IPlaybackOrchestratorService, PlaybackOrchestratorService>();
        services.AddSingleton<IPlaylistSessionService, PlaylistSessionService>();
        services.AddSingleton<IPlaylistOptionsService, PlaylistOptionsService>();
        services.AddSingleton<IUiRefreshService, UiRefreshService>();
        services.AddSingleton<ICursorAutoHideService, CursorAutoHideService>();
        // Transient, unlike its neighbours, so each consumer gets its own instance.
        services.AddTransient<IWindowBoundsSaveService, WindowBoundsSaveService>();
        services.AddSingleton<ISettingsApplyService, SettingsApplyService>();
        services.AddSingleton<IExternalLinkService, ExternalLinkService>();
        services.AddSingleton<IClipboardService, ClipboardService>();

        services.AddSingleton<IPresentationBackgroundService, PresentationBackgroundService>();
        services.AddSingleton<IPlaylistProjectionService, PlaylistProjectionService>();
        services.AddSingleton<IPlaylistAddWorkflowService, PlaylistAddWorkflowService>();
        services.AddSingleton<IPlaylistOpenWorkflowService, PlaylistOpenWorkflowService>();
        // The update and feedback services are built manually because each
        // owns its own HttpClient.
        services.AddSingleton<MiteZo.Services.IInstallerSignatureVerifier,
                              MiteZo.Services.InstallerSignatureVerifier>();
        // The factory runs once, on first resolution. The HttpClient it creates belongs to this
        // single UpdateService instance.
        services.AddSingleton<MiteZo.Services.IUpdateService>(sp =>
        {
            var log = sp.GetRequiredService<ILogger<UpdateService>>();
            var systemIOService = sp.GetRequiredService<ISystemIOService>();
            var appSettings = sp.GetRequiredService<MiteZo.Model.AppSettings>();
            var settings = sp.GetRequiredService<ISettingsService>();
            // Ten minutes replaces HttpClient's default timeout of 100 seconds for every request
            // made by the updater.
            var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
            httpClient.DefaultRequestHeaders.Add("User-Agent", "MiteZo-Updater");
            var verifier = sp.GetRequiredService<MiteZo.Services.IInstallerSignatureVerifier>();
            return new UpdateService(httpClient, systemIOService, appSettings, settings, verifier, log);
        });
        services.AddSingleton<MiteZo.Services.IFeedbackService>(sp =>
        {
            var log = sp.GetRequiredService<ILogger<FeedbackService>>();
            var appSettings = sp.GetRequiredService<MiteZo.Model.AppSettings>();
            var systemIOService = sp.GetRequiredService<ISystemIOService>();
            // BaseAddress uses the fixed fallback URL only when BaseUrl is null. Relative request
            // URIs sent by the feedback service resolve against it.
            var httpClient = new HttpClient
            {
                BaseAddress = new Uri(appSettings.BaseUrl ?? "https://service.example/api/"),
                DefaultRequestHeaders =
                {
                    { "Accept", "application/json" }
                }
            };
            return new FeedbackService(httpClient, appSettings, systemIOService, log);
        });
        // Resolving these view models always returns one shared instance, while each window
        // resolved below is a new object.
        services.AddSingleton<MainWindowVM>();
        services.AddSingleton<PresentationWindowVM>();
        services.AddSingleton<SettingsWindowVM>();
        services.AddSingleton<UpdateWindowVM>();
        services.AddTransient<LicenseWindowVM>();
        services.AddTransient<FeedbackWindowVM>();
        services.AddTransient<MainWindowNew>();
        services.AddTransient<PresentationWindow>();
        services.AddTransient<AboutWindow>();
        services.AddTransient<FeedbackWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<UpdateWindow>();
        services.AddTransient<LicenseWindow>();
        services.AddTransient<LicenseLimitWindow>();

        // ValidateOnBuild false means a registration whose dependencies cannot be satisfied fails
        // only when it is first requested, not here. ValidateScopes false skips checks on scoped
        // lifetimes.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = false, ValidateScopes = false });
    }
}
