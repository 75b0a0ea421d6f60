using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Windows.Media;
using MiteZo.Model;
using MiteZo.Services;
using MiteZo.Helpers;
using FFMpegCore;
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;

namespace MiteZo.ViewModels;

public partial class MainWindowVM : ObservableObject, IDisposable
{
    private bool _disposed;
    private readonly IWindowService _windowService;
    private readonly IMessenger _messenger;
    private readonly ISystemIOService _systemIOService;
    private readonly IDialogService _dialogService;
    private readonly IMediaListService _playlistService;
    private readonly ISettingsService _settingsService;
    private readonly AppSettings _appSettings;
    private readonly IMessageBoxService _messageBoxService;
    private readonly ISlideCreatorService _slideCreatorService;
    private readonly IMediaPlayerService _mediaPlayerService;
    private readonly IUpdateService _updateService;
    private readonly ILicenseService _licenseService;
    private readonly IAutoPlayService _autoPlayService;
    private readonly IPlaylistNavigatorService _playlistNavigatorService;
    private readonly IPlaybackOrchestratorService _playbackOrchestrator;
    private readonly IPlaylistSessionService _playlistSessionService;
    private readonly IPlaylistOptionsService _playlistOptionsService;
    private readonly IUiRefreshService _uiRefreshService;
    private readonly IPlaylistStateService _playlistStateService;
    private readonly IExternalLinkService _externalLinkService;
    private readonly IPresentationBackgroundService _presentationBackgroundService;
    private readonly IPlaylistProjectionService _playlistProjectionService;
    private readonly IPlaylistAddWorkflowService _playlistAddWorkflowService;
    private readonly IPlaylistOpenWorkflowService _playlistOpenWorkflowService;
    private readonly IClipboardService _clipboardService;
    private readonly ILogger<MainWindowVM> _logger;

    public PlaylistPaneVM Playlist { get; }

    // Files holds the playlist file commands and the license guards.
    // It is constructed after Playlist (which it takes as a dependency).
    public PlaylistFilesVM Files { get; }

    // SlidePreview owns the selection-driven preview panel. Constructed after the playlist
    // is bound.
    public SlidePreviewVM SlidePreview { get; }

    public LicenseNoticeVM License { get; }

    public AppMenuVM AppMenu { get; }

    public ProgramPaneVM Program { get; }

    // Observable facade over the window service, so the bindings in XAML can
    // react when the presentation window goes live or fullscreen. The service
    // raises PropertyChanged for these; we simply re-raise the VM property change.
    public bool PresentationWindowIsLive => _windowService.PresentationWindowIsLive;

    public bool PresentationWindowIsFullScreen => _windowService.PresentationWindowIsFullScreen;

    // StatusBar VM: owns the two status-line strings.
    public StatusBarVM StatusBar { get; } = new StatusBarVM();

    public HelpPaneVM Help { get; } = new HelpPaneVM();

    // Shared black brush.
    private readonly Brush Black = Brushes.Black;

    [ObservableProperty]
    private bool newPlaylistIsEnabled;

    [ObservableProperty]
    private bool isMenuLockedByLive;

    [ObservableProperty]
    private bool newPlaylistMenuIsEnabled;

    [ObservableProperty]
    private bool openPlaylistIsEnabled;

    [ObservableProperty]
    private bool savePlaylistIsEnabled;

    [ObservableProperty]
    private bool savePlaylistAsIsEnabled = true;

    [ObservableProperty]
    private bool configureMiteZoIsEnabled;

    [ObservableProperty]
    private bool openLicenseWindowIsEnabled;

    [ObservableProperty]
    private bool checkForUpdatesIsEnabled;

    [ObservableProperty]
    private bool createSlideshowIsEnabled;

    [ObservableProperty]
    private string playlistContextActionText = "Play";

    [ObservableProperty]
    private double windowLeft;

    [ObservableProperty]
    private double windowTop;

    [ObservableProperty]
    private double windowWidth = 1000;

    [ObservableProperty]
    private double windowHeight = 700;

    public MainWindowVM(
        ISlideCreatorService slideCreatorService,
        IWindowService windowService,
        IMessenger messenger,
        ISystemIOService systemIOService,
        IDialogService dialogService,
        IMediaListService playlistService,
        ISettingsService settingsService,
        AppSettings settings,
        IMessageBoxService messageBoxService,
        IMediaPlayerService mediaPlayerService,
        IUpdateService updateService,
        IAutoPlayService autoPlayService,
        IPlaylistNavigatorService playlistNavigatorService,
        IPlaybackOrchestratorService playbackOrchestrator,
        IPlaylistSessionService playlistSessionService,
        IPlaylistOptionsService playlistOptionsService,
        IUiRefreshService uiRefreshService,
        IPlaylistStateService playlistStateService,
        ILicenseService licenseService,
        IExternalLinkService externalLinkService,
        IPresentationBackgroundService presentationBackgroundService,
        IPlaylistProjectionService playlistProjectionService,
        IPlaylistAddWorkflowService playlistAddWorkflowService,
        IPlaylistOpenWorkflowService playlistOpenWorkflowService,
        IClipboardService clipboardService,
        ILogger<MainWindowVM> logger)
    {
        _slideCreatorService = slideCreatorService;
        _windowService = windowService;
        _messenger = messenger;
        _systemIOService = systemIOService;
        _dialogService = dialogService;
        _playlistService = playlistService;
        _settingsService = settingsService;
        _appSettings = settings;
        _messageBoxService = messageBoxService;
        _mediaPlayerService = mediaPlayerService;
        _updateService = updateService;
        _autoPlayService = autoPlayService;
        _playlistNavigatorService = playlistNavigatorService;
        _externalLinkService = externalLinkService;
        // License is built right after this check, so LicenseNoticeVM never receives a null
        // service.
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        License = new LicenseNoticeVM(_licenseService, _messageBoxService);
        _presentationBackgroundService = presentationBackgroundService;
        _playlistProjectionService = playlistProjectionService;
        _playlistAddWorkflowService = playlistAddWorkflowService;
        _clipboardService = clipboardService;
        _logger = logger;
        _playlistOpenWorkflowService = playlistOpenWorkflowService;
        // The help/license/update/configure/create-slideshow menu commands live on their own
        // AppMenuVM. BlockedByLivePresentation is the one gate for "you're mid-presentation".
        AppMenu = new AppMenuVM(_windowService, _messageBoxService, _externalLinkService, _appSettings,
            StatusBar, BlockedByLivePresentation);
        _playbackOrchestrator = playbackOrchestrator;
        _playlistSessionService = playlistSessionService;
        _playlistOptionsService = playlistOptionsService;
        _playlistStateService = playlistStateService;
        _uiRefreshService = uiRefreshService;
        // The handler is attached before Start runs below, so no tick can arrive unhandled.
        _uiRefreshService.UpdateCheckTick += OnUpdateCheckTick;
        // Playlist's events are wired before Files and SlidePreview are built, because both take
        // Playlist as a dependency.
        Playlist = new PlaylistPaneVM(_playlistNavigatorService, _playlistSessionService,
            _playlistOptionsService, _playlistProjectionService, _licenseService,
            _appSettings, _playlistStateService, _logger);
        // Route Playlist command failures through the same user-message path the
        // window's own work uses, without the Playlist knowing how messages are shown.
        Playlist.ErrorReported += ReportPlaylistError;
        // Surface the free-trial limit through the limit window rather than going silent.
        Playlist.PreviewLimitReached += _windowService.ShowLicenseLimitWindow;
        // Keep the menu state in step with the playlist's contents.
        Playlist.ItemsChanged += OnPlaylistItemsChanged;

        // Build the file-command VM, bound to the Playlist pane just constructed.
        Files = new PlaylistFilesVM(Playlist, StatusBar, License,
            _dialogService, _messageBoxService, _playlistService, _systemIOService,
            _playlistSessionService, _playbackOrchestrator, _playlistAddWorkflowService,
            _playlistOpenWorkflowService, _clipboardService, BlockedByLivePresentation, logger);
        // Surface the free-trial limit message (window).
        Files.LicenseLimitReached += _windowService.ShowLicenseLimitWindow;
        // Apply the opened playlist's saved options to the UI.
        Files.PlaylistOpened += OnPlaylistOpened;
        // A fresh blank playlist re-seeds the per-playlist slide-duration default.
        Files.NewPlaylistCreated += OnNewPlaylistCreated;

        // Build the preview (Slide) pane. It watches the Playlist pane, so it
        // is constructed after the Playlist is bound.
        SlidePreview = new SlidePreviewVM(
            _settingsService, _playlistStateService, _playlistOptionsService,
            _playlistNavigatorService, Playlist, PlaySelectedSlideAsync);

        // Order matters here. The state service gets the list first, then the pane's file list is
        // bound and preview slides are rebuilt, and only then does the initial load run through
        // ChangePlaylist.
        _playlistStateService.SetPlaylist(Playlist.CurrentList, MediaListType.Playlist);
        Playlist.PlaylistMediaFiles = Playlist.CurrentList.MediaFileList;
        Playlist.RebuildPreviewSlideViewModels();
        Playlist.ChangePlaylist("starting up", () => _playlistService.Initialize(Playlist.CurrentList, MediaListType.Playlist), false);
        // Build Program. Everything its constructor needs (Playlist, StatusBar,
        // Files.LoadingToken, SlidePreview) now exists.
        Program = new ProgramPaneVM(_windowService, _messenger, _settingsService, _messageBoxService,
            _slideCreatorService, _mediaPlayerService, _autoPlayService, _playlistNavigatorService,
            _playbackOrchestrator, _playlistSessionService, _playlistOptionsService,
            _uiRefreshService, _presentationBackgroundService,
            Playlist, StatusBar, SlidePreview,
            () => IsMenuLockedByLive, () => Files.LoadingToken, logger);
        // Drive the menu state from Program's MenuItemsEnabledChanged.
        Program.MenuItemsEnabledChanged += enabled => SetStateOfMenuItems(enabled ? State.On : State.Off);

        // Handle keyboard shortcuts sent via Messenger
        _messenger.Register<KeyStrokeMessage>(this, async (r, m) =>
        {
            await HandleKeyboardCommandAsync(m.Value);
        });

        _messenger.Register<LicenseStateChangedMessage>(this, (r, m) =>
        {
            License.Refresh();
        });

        // The preview starts from the user-level default slide duration.
        SlidePreview.SlideDurationSeconds = _settingsService.USettings.SlideDurationSeconds;

        // This must run after Program exists, because it sets Program.LiveBorderColor.
        SetStateOfMenuItems(State.On);

        _windowService.PropertyChanged += OnWindowServicePropertyChanged;
        _playlistSessionService.PropertyChanged += OnPlaylistSessionServicePropertyChanged;

        // Start the UI refresh/update-check service.
        _uiRefreshService.Start();

        StatusBar.PreviewText = "Please add items to the Playlist.";
        StatusBar.ControlText = "Presentation: Stopped.";

        License.Refresh();
        License.NotifyIfStartupLicenseIsInvalid();
        // This is fire-and-forget, so the constructor does not wait for the network.
        // CheckForUpdatesOnStartupAsync catches its own failures.
        _ = CheckForUpdatesOnStartupAsync();
    }

    // The preview panel's "play this slide" path.
    private Task PlaySelectedSlideAsync() => Program.PlayOverRideCommand.ExecuteAsync(null);

    // Re-raise the presentation-window state through the VM so bound
    // converters get change notifications, and XAML binds against the VM
    // rather than the service.
    private void OnWindowServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property names from the service are ignored.
        if (e.PropertyName == nameof(IWindowService.PresentationWindowIsLive))
        {
            OnPropertyChanged(nameof(PresentationWindowIsLive));
        }
        else if (e.PropertyName == nameof(IWindowService.PresentationWindowIsFullScreen))
        {
            OnPropertyChanged(nameof(PresentationWindowIsFullScreen));
        }
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        try
        {
            var result = await _updateService.CheckForUpdatesOnStartupAsync();
            // A null result counts as "no update".
            if (result?.Success == true && result.Data)
            {
                _windowService.ShowUpdateWindow();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The update check at startup failed.");
        }
    }

    private void OnPlaylistSessionServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IPlaylistSessionService.IsPlaylistDirty))
        {
            // Save is available only while there are unsaved changes.
            SavePlaylistIsEnabled = _playlistSessionService.IsPlaylistDirty;
            RefreshNewPlaylistEnabled();
        }
    }

    public void UpdatePlaylistContextActionText(MediaFile? targetMedia)
    {
        if (targetMedia == null)
        {
            PlaylistContextActionText = "Play";
            return;
        }

        // This compares by reference, so a second entry for the same file elsewhere in the list
        // still shows "Play".
        bool isPlayingThisFile = ReferenceEquals(_playlistNavigatorService.PlayingMediaFile, targetMedia);
        // "Pause" needs both this exact item playing and the player in VLCState.Playing. A paused
        // or buffering item shows "Play".
        bool currentlyPlaying = _mediaPlayerService.MediaPlayer.State == VLCState.Playing;
        PlaylistContextActionText = (isPlayingThisFile && currentlyPlaying) ? "Pause" : "Play";
    }

    public void PlaylistItemSelected(MediaFile mediaFile)
    {
        // A null selection is ignored, even though the parameter is not marked nullable.
        if (mediaFile == null)
        {
            return;
        }

        _playlistNavigatorService.SelectFile(mediaFile);
    }

    public ContextMenuState GetPlaylistItemMenuState(MediaFile? file, IReadOnlyList<MediaFile> selectedItems)
    {
        // This is called for its side effect on PlaylistContextActionText. The returned text comes
        // from Program instead.
        UpdatePlaylistContextActionText(file);

        return new ContextMenuState(
            file == null ? "Play" : Program.GetFilePlayPauseText(file),
            Program.CanPlayOrPauseFile(file),
            Program.HasPlayingItem,
            CanDeletePlaylistItems(selectedItems));
    }

    public ContextMenuState GetSlideMenuState(Slide slide)
    {
        return new ContextMenuState(
            slide == null ? "Play" : Program.GetSlidePlayPauseText(slide),
            Program.CanPlayOrPauseSlide(slide),
            Program.HasPlayingItem,
            true);
    }

    public ContextMenuState GetProgramMenuState()
    {
        // DeleteEnabled is left at its default of true.
        return new ContextMenuState(
            Program.PlayPauseButtonShowsPauseIcon ? "Pause" : "Play",
            Program.CanUseProgramPlayPause(),
            Program.HasPlayingItem);
    }

    public void ShowFileProperties(MediaFile? file)
    {
        if (file == null)
        {
            return;
        }

        _messageBoxService.Show(
            MediaFileInfoFormatter.BuildText(file),
            file.FileName,
            MessageButtons.Ok,
            MessageIcon.Information);
    }

    public void StoreControlWindowBounds(double left, double top, double width, double height)
    {
        // This relies on WindowParameters being a reference type, so the assignments change the
        // object held by USettings. Nothing is written to disk here; that happens when
        // SaveSettings runs.
        WindowParameters mediaControlWindowParameters = _settingsService.USettings.MediaControlWindowParameters;
        mediaControlWindowParameters.Left = left;
        mediaControlWindowParameters.Top = top;
        mediaControlWindowParameters.Width = width;
        mediaControlWindowParameters.Height = height;
    }

    public bool CanDeletePlaylistItems(IReadOnlyList<MediaFile> items)
    {
        // A null or empty selection gives false.
        if (items == null || items.Count == 0)
        {
            return false;
        }

        MediaFile? playingMediaFile = _playlistNavigatorService.PlayingMediaFile;
        if (playingMediaFile == null)
        {
            return true;
        }

        // Deleting is refused whenever the selection includes the item now playing, so the playing
        // entry cannot be removed out from under the player.
        return !items.Contains(playingMediaFile);
    }

    public void RefreshSlidesAfterReorder()
    {
        // With an empty action, this call is used only for ChangePlaylist's refresh of the view.
        Playlist.ChangePlaylist("refreshing the playlist", () => { }, false);
    }

    private void ReportPlaylistError(string action, Exception ex)
    {
        // The error is logged before the message box, so it is recorded even if showing the box
        // throws.
        _logger.LogError(ex, "Playlist error while {Action}.", action);

        try
        {
            // Constructive tone: say what happened and that the state is still valid.
            _messageBoxService.Show(
                $"Something went wrong while {action}:\n\n{ex.Message}\n\n" +
                $"The playlist has been refreshed. Please check that it looks right before continuing.",
                "MiteZo",
                MessageButtons.Ok,
                MessageIcon.Warning);
        }
        catch (Exception showEx)
        {
            _logger.LogError(showEx, "Could not show the playlist error message.");
        }
    }

    /// <summary>
    /// This is an async void event handler, so an exception escaping it would not reach any caller.
    /// The try/catch keeps a failed scheduled check logged instead of unhandled.
    /// </summary>
    private async void OnUpdateCheckTick(object? sender, EventArgs e)
    {
        try
        {
            var result = await _updateService.CheckIfNeedsUpdate();
            if (result.Success && result.Data)
            {
                _windowService.ShowUpdateWindow();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The scheduled update check failed.");
        }
    }

    private AsyncResultCommand<bool>? _closeCommand;

    /// <summary>
    /// Run by the main window's Closing handler. The result says whether the window may close.
    /// </summary>
    public AsyncResultCommand<bool> CloseCommand => _closeCommand ??= new AsyncResultCommand<bool>(CloseAsync);

    private async Task<bool> CloseAsync()
    {
        // The window can be kept open only until this first really awaits, so the unsaved-changes
        // answer comes first. A save still writing keeps the window open for now and closes it
        // again once the save has gone through.
        Task<bool> canProceed = Files.CanProceedWithUnsavedChanges();
        if (!canProceed.IsCompleted)
        {
            _ = CloseWhenSavedAsync(canProceed);
            return false;
        }
        if (!await canProceed)
        {
            return false;
        }

        // As for the presentation window, only normal (not maximised or minimised) bounds are kept.
        if (Application.Current?.MainWindow is Window window && window.WindowState == WindowState.Normal)
        {
            StoreControlWindowBounds(window.Left, window.Top, window.Width, window.Height);
        }

        try
        {
            await ShutdownTasks();
        }
        catch (Exception ex)
        {
            // The program still ends; the window shuts it down once this returns.
            _logger.LogError(ex, "The shutdown tasks failed.");
        }
        return true;
    }

    private static async Task CloseWhenSavedAsync(Task<bool> canProceed)
    {
        // A saved playlist is no longer dirty, so the second close passes the prompt at once.
        if (await canProceed)
        {
            Application.Current?.MainWindow?.Close();
        }
    }

    public async Task ShutdownTasks()
    {
        // Settings are saved before playback is stopped, so a slow or failing stop cannot lose
        // them.
        await _settingsService.SaveSettings();

        if (_mediaPlayerService.MediaPlayerState != VLCState.Stopped)
        {
            await _mediaPlayerService.StopAsync(2000);
        }

        _uiRefreshService.Stop();

        Dispose();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before any cleanup, so a second call, including the one from
        // ShutdownTasks, returns at once.
        _disposed = true;
        Playlist.Dispose();
        Program.Dispose();
        License.Dispose();
        Files.Dispose();

        Playlist.Dispose();

        _uiRefreshService.Stop();
        // Unhooking from the longer-lived services stops them from holding this VM and calling
        // into disposed panes.
        _uiRefreshService.UpdateCheckTick -= OnUpdateCheckTick;
        _windowService.PropertyChanged -= OnWindowServicePropertyChanged;
        _playlistSessionService.PropertyChanged -= OnPlaylistSessionServicePropertyChanged;

        // This drops the keystroke and licence-change registrations made in the constructor.
        _messenger.UnregisterAll(this);
        Files.Dispose();

        GC.SuppressFinalize(this);
    }

    private void OnPlaylistOpened()
    {
        // Mirror the opened playlist's saved options into the Program and preview panes.
        // Wrapped in SuppressDirtyTracking so loading a playlist doesn't leave it dirty.
        using (_playlistSessionService.SuppressDirtyTracking())
        {
            // The options service takes the saved combination as is and raises the changes that
            // Program mirrors.
            _playlistOptionsService.SyncFromPlaylist(Playlist.CurrentList);

            SlidePreview.ShowSavedSlideDuration(Playlist.CurrentList.MediaListFileAttributes.SlideDuration);
        }
    }

    private void OnNewPlaylistCreated()
    {
        // A new playlist starts from the user-level default duration, not the last playlist's
        // saved one.
        SlidePreview.ApplyDefaultSlideDuration(_settingsService.USettings.SlideDurationSeconds);
        // The cleared list takes the options in force, so saving it keeps what the toggles show.
        _playlistOptionsService.SyncToPlaylist(Playlist.CurrentList);
        SlidePreview.SlideNotes = string.Empty;
    }

    private void OnPlaylistItemsChanged()
    {
        RefreshNewPlaylistEnabled();

        // Playlist.ItemsChanged is subscribed before Program is built, and the startup
        // ChangePlaylist can raise it while Program is still null. This guard keeps that first
        // call from failing, and the New Playlist state is still refreshed.
        if (Program == null)
        {
            return;
        }

        Program.RefreshAutoPlayReadyBlink();
    }

    // Locks/unlocks the menu-command enabled flags, sets Program's live border
    // colour and refreshes the New Playlist logic.
    private void SetStateOfMenuItems(State state)
    {
        // Any state other than Off counts as on.
        bool stateIsOn = state != State.Off;

        OpenPlaylistIsEnabled = stateIsOn;
        OpenLicenseWindowIsEnabled = stateIsOn;
        // Configure stays enabled even while the menu is locked by a live show.
        ConfigureMiteZoIsEnabled = true;
        CheckForUpdatesIsEnabled = stateIsOn;
        CreateSlideshowIsEnabled = stateIsOn;
        // BlockedByLivePresentation and Program's lock lambda both read this flag.
        IsMenuLockedByLive = !stateIsOn;
        // This falls back to red when there is no Application or the resource is missing.
        Program.LiveBorderColor = stateIsOn
            ? Brushes.Transparent
            : Application.Current?.TryFindResource("MiteZo.Brush.Playing") as Brush ?? Brushes.Red;
        // This must run after OpenPlaylistIsEnabled is set above, because it reads that flag.
        RefreshNewPlaylistEnabled();
    }

    private void RefreshNewPlaylistEnabled()
    {
        // Enabled when the open/save state allows a new playlist AND there is something
        // to clear (non-empty list, a pending session, or a playlist name).
        // For example, an empty list with a clean session and no name gives false, so both New
        // Playlist flags turn off.
        bool hasContent = Playlist.CurrentList.MediaFileList.Count > 0 || _playlistSessionService.IsPlaylistDirty || !string.IsNullOrEmpty(Playlist.PlaylistName);
        NewPlaylistIsEnabled = OpenPlaylistIsEnabled && hasContent;
        // This ignores OpenPlaylistIsEnabled, so while the menu is locked by a live show the menu
        // entry can stay enabled when the button is not.
        NewPlaylistMenuIsEnabled = hasContent;
    }

    // True (and shows the standard "finish the presentation first" popup) when a
    // presentation is live and lockout is on — the single gate used by every menu
    // command whose work is refused mid-presentation.
    private bool BlockedByLivePresentation(string functionName)
    {
        // A true return means the caller must abort its work. The popup has already been shown.
        if (!IsMenuLockedByLive) return false;
        _messageBoxService.Show(
            "\"" + functionName + "\" isn't available while a presentation is live.\n\n" +
            "To use it, stop the presentation first (press the Stop button), then try again.",
            "MiteZo", MessageButtons.Ok, MessageIcon.Information);
        return true;
    }

    public void MoveSelectedPlaylistItemsUp(IReadOnlyList<MediaFile> selectedItems)
    {
        // The ordered selection is taken before the move, so the status text names the first item
        // in playlist order, not click order.
        IReadOnlyList<MediaFile> orderedSelectedItems = _playlistService.GetOrderedPlaylistSelection(Playlist.CurrentList, selectedItems);
        if (!Playlist.ChangePlaylist("moving items up", () =>
               _playlistService.MoveSelectedPlaylistItemsUp(Playlist.CurrentList, selectedItems), true))
        {
            // The move couldn't be done (e.g. the selection is already at the top) - don't
            // announce it. ChangePlaylist has already rebuilt the view so it looks unchanged.
            return;
        }

        // For example, moving three items gives "Moved 3 items up in Playlist."
        StatusBar.PreviewText = orderedSelectedItems.Count == 1
            ? "Moved " + _systemIOService.ExtractFilename(orderedSelectedItems[0].FilePath) + " up in Playlist."
            : "Moved " + orderedSelectedItems.Count + " items up in Playlist.";
    }

    public void MoveSelectedPlaylistItemsDown(IReadOnlyList<MediaFile> selectedItems)
    {
        IReadOnlyList<MediaFile> orderedSelectedItems = _playlistService.GetOrderedPlaylistSelection(Playlist.CurrentList, selectedItems);
        if (!Playlist.ChangePlaylist("moving items down", () =>
               _playlistService.MoveSelectedPlaylistItemsDown(Playlist.CurrentList, selectedItems), true))
        {
            // The move couldn't be done (e.g. the selection is already at the bottom) - don't
            // announce it; ChangePlaylist has rebuilt the view so it looks unchanged.
            return;
        }

        StatusBar.PreviewText = orderedSelectedItems.Count == 1
            ? "Moved " + _systemIOService.ExtractFilename(orderedSelectedItems[0].FilePath) + " down in Playlist."
            : "Moved " + orderedSelectedItems.Count + " items down in Playlist.";
    }

    public void DeleteSelectedPlaylistItems(IReadOnlyList<MediaFile> selectedItems)
    {
        IReadOnlyList<MediaFile> orderedSelectedItems = _playlistService.GetOrderedPlaylistSelection(Playlist.CurrentList, selectedItems);

        bool deleted = Playlist.ChangePlaylist("deleting items", () =>
            _playlistService.DeleteSelectedPlaylistItems(Playlist.CurrentList, selectedItems), true);
        // This runs even when the delete failed, because ChangePlaylist rebuilds the list either
        // way.
        _playlistOptionsService.RefreshSlideDurationVisibility(Playlist.CurrentList);

        if (!deleted)
        {
            return;
        }

        StatusBar.PreviewText = orderedSelectedItems.Count == 1
            ? "Removed " + _systemIOService.ExtractFilename(orderedSelectedItems[0].FilePath) + " from Playlist."
            : "Removed " + orderedSelectedItems.Count + " items from Playlist.";
    }

    // The window forwards key presses here so playback controls (space / enter / P,
    // arrows, page up / down, S, M, Escape) work regardless of focus.
    public void SendKeyStroke(Key key)
    {
        // Keys go through the messenger to the handler registered in the constructor rather than
        // being handled directly.
        _messenger.Send(new KeyStrokeMessage(key));
    }

    private async Task HandleKeyboardCommandAsync(Key inputKey)
    {
        try
        {
            // Keys not listed here are ignored.
            switch (inputKey)
            {
                case Key.Space:
                case Key.Return:
                case Key.P:
                    await Program.PlayPauseMedia();
                    break;

                case Key.Left:
                case Key.Up:
                case Key.PageUp:
                    await Program.Previous();
                    break;

                case Key.Right:
                case Key.Down:
                case Key.PageDown:
                    await Program.Next();
                    break;

                case Key.Escape:
                    // Escape does not act on the window itself; it only asks for a presentation
                    // toggle through the messenger.
                    _messenger.Send(new PresentationToggleRequest());
                    break;

                case Key.S:
                    await Program.StopMedia();
                    break;

                case Key.M:
                    Program.MuteMedia();
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // A keyboard command cancelled mid-flight (for example when playback moves on quickly).
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A keyboard command failed.");
        }
    }

    // Inserts the selection at a specific playlist index (drag-to-position).
    // Returns the adjusted insertion index after any removed items above it
    // shift that position up.
    public int MoveSelectedPlaylistItemsToIndex(IReadOnlyList<MediaFile> selectedItems, int targetIndex)
    {
        IReadOnlyList<MediaFile> orderedSelectedItems =
            _playlistService.GetOrderedPlaylistSelection(Playlist.CurrentList, selectedItems);

        // -1 is returned when the move fails, so callers must check for it before using the index.
        int adjustedInsertionIndex = -1;
        if (!Playlist.ChangePlaylist("moving items", () =>
               adjustedInsertionIndex = _playlistService.MoveSelectedPlaylistItemsToIndex(Playlist.CurrentList, selectedItems, targetIndex), true))
        {
            // The move couldn't be done - don't announce it; ChangePlaylist has rebuilt
            // the view so it looks unchanged.
            return -1;
        }

        StatusBar.PreviewText = orderedSelectedItems.Count == 1
            ? "Moved " + _systemIOService.ExtractFilename(orderedSelectedItems[0].FilePath) + " in Playlist."
            : "Moved " + orderedSelectedItems.Count + " items in Playlist.";

        return adjustedInsertionIndex;
    }

    /// <summary>
    /// DeleteEnabled defaults to true for menus that have no delete rule of their own.
    /// </summary>
    public sealed record ContextMenuState(
        string PlayPauseText,
        bool PlayPauseEnabled,
        bool StopEnabled,
        bool DeleteEnabled = true);

    /// <summary>
    /// Off locks the menu for a live show, and On unlocks it.
    /// </summary>
    private enum State
    {
        On,
        Off
    }
}
