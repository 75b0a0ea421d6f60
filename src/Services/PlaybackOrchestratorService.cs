using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MiteZo.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace MiteZo.Services;

/// <summary>
/// Owns the transactional playback cycle: play/pause branch order
/// (incl. image-play generation/cancellation), stop tasks,
/// the auto-advance + EndReached handler (with reentrancy guard + missing-media
/// guard), override (stop -> clear -> play/pause), and show slide (incl.
/// presentation-background restore). <c>ImageIsLive</c> is this
/// service's own observable field (the ViewModel observes it for the Image
/// menu item / dimension guard and the periodic refresh); the other playback
/// SURFACES (LiveImage, StatusText, MenuItemsEnabled, ReattachPresentationPlayer)
/// are mirrored by the ViewModel.
/// Implements <see cref="IDisposable"/>; the ViewModel MUST call
/// <see cref="Dispose"/> from its teardown so the media-player and
/// playlist-navigator subscriptions made here are released.
/// </summary>
public class PlaybackOrchestratorService : ObservableObject, IPlaybackOrchestratorService, IDisposable
{
    // Single definitive audio-only extension set. Playing an embedded
    // PowerPoint .wav/.mp3 is a composite op — it plays the tag-resolved
    // audio file but KEEPS the PowerPoint row's PlayerType/FilePath so the
    // audio continues to the next PowerPoint (slide-row) entry.
    private static readonly HashSet<string> AudioOnlyExtensions = MediaExtensions.Audio;
    private static readonly HashSet<string> VideoExtensions = MediaExtensions.Video;
    /// <summary>
    /// Brushes.Black is a frozen shared brush, so it can be sent in messages from any thread.
    /// </summary>
    private static readonly Brush Black = Brushes.Black;

    private readonly IMediaPlayerService _mediaPlayerService;
    private readonly IAutoPlayService _autoPlayService;
    private readonly IPlaylistNavigatorService _playlistNavigatorService;
    private readonly IWindowService _windowService;
    private readonly ISlideCreatorService _slideCreatorService;
    private readonly ISettingsService _settingsService;
    private readonly ISystemIOService _systemIOService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IMessenger _messenger;
    private readonly ILogger<PlaybackOrchestratorService> _logger;
    private readonly IPlaylistStateService _playlistStateService;
    private readonly IPlaylistOptionsService _playlistOptionsService;

    /// <summary>
    /// Kept as an int so Interlocked.Exchange can use it. 0 means no end/error handler is running
    /// and 1 means one is.
    /// </summary>
    private int _endReachedHandlerRunning;
    private CancellationTokenSource? _imagePlayCts;
    private bool _disposed;
    private bool _imageIsLive;
    private bool _playPauseButtonShowsPauseIcon;
    private bool _playPauseButtonIsPausedVisual;
    private bool _videoPositionSliderEnabled;
    private float? _pendingSeekPercent;           // resume-at-position
    private BitmapSource? _liveImage;
    private string _currentMediaFilePath = string.Empty;
    private string _statusText = string.Empty;
    private string _slideNotes = string.Empty;

    /// <inheritdoc />
    public event EventHandler? StopTasksCompleted;

    /// <inheritdoc />
    public event EventHandler<bool>? MenuItemsEnabledChanged;

    /// <inheritdoc />
    public event EventHandler? AutoPlayFinished;

    public PlaybackOrchestratorService(
        IMediaPlayerService mediaPlayerService,
        IAutoPlayService autoPlayService,
        IPlaylistNavigatorService playlistNavigatorService,
        IWindowService windowService,
        ISlideCreatorService slideCreatorService,
        ISettingsService settingsService,
        ISystemIOService systemIOService,
        IMessageBoxService messageBoxService,
        IMessenger messenger,
        ILogger<PlaybackOrchestratorService> logger,
        IPlaylistStateService playlistStateService,
        IPlaylistOptionsService playlistOptionsService)
    {
        _mediaPlayerService = mediaPlayerService;
        _autoPlayService = autoPlayService;
        _playlistNavigatorService = playlistNavigatorService;
        _windowService = windowService;
        _slideCreatorService = slideCreatorService;
        _settingsService = settingsService;
        _systemIOService = systemIOService;
        _messageBoxService = messageBoxService;
        _messenger = messenger;
        _logger = logger;
        _playlistStateService = playlistStateService;
        _playlistOptionsService = playlistOptionsService;

        // Both subscriptions are removed in Dispose, and it must be called to release them.
        _mediaPlayerService.PropertyChanged += OnMediaPlayerServicePropertyChanged;
        _playlistNavigatorService.PropertyChanged += OnPlaylistNavigatorServicePropertyChanged;
    }


    /// <summary>
    /// True while the presentation is showing a still image (slide
    /// thumbnail/presentation) rather than a video. Exposed to the ViewModel,
    /// which observes it to enable/disable the Image menu item and the
    /// dimension guard and to skip the position accumulation on a still.
    /// </summary>
    public bool ImageIsLive
    {
        get => _imageIsLive;
        private set => SetProperty(ref _imageIsLive, value);
    }

    /// <summary>
    /// True while VLC is playing (or opening/buffering). Drives the
    /// Play/Pause button icon — shows the "currently playing" icon (<c>Pause</c>
    /// <b>icon</b>, i.e. Playing state) instead of the play icon so the user
    /// sees media is playing.
    /// </summary>
    public bool PlayPauseButtonShowsPauseIcon
    {
        get => _playPauseButtonShowsPauseIcon;
        private set => SetProperty(ref _playPauseButtonShowsPauseIcon, value);
    }

    /// <summary>
    /// True once VLC has paused playback and the play/pause button should
    /// show the paused visual. False otherwise (neutral Play/Pause alternating
    /// state).
    /// </summary>
    public bool PlayPauseButtonIsPausedVisual
    {
        get => _playPauseButtonIsPausedVisual;
        private set => SetProperty(ref _playPauseButtonIsPausedVisual, value);
    }

    /// <summary>
    /// True while seeking is possible: media loaded into VLC.
    /// Drives the position slider's disabled state.
    /// </summary>
    public bool VideoPositionSliderEnabled
    {
        get => _videoPositionSliderEnabled;
        private set => SetProperty(ref _videoPositionSliderEnabled, value);
    }

    /// <summary>
    /// Image displayed in the presentation slide viewer.
    /// </summary>
    public BitmapSource? LiveImage
    {
        get => _liveImage;
        private set => SetProperty(ref _liveImage, value);
    }

    /// <inheritdoc />
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <inheritdoc />
    public string SlideNotes
    {
        get => _slideNotes;
        private set => SetProperty(ref _slideNotes, value);
    }

    /// <summary>
    /// Full path of the media last loaded into VLC.
    /// Empty string = nothing loaded.
    /// </summary>
    public string CurrentMediaFilePath => _currentMediaFilePath;

    /// <inheritdoc />
    public async Task PlayPauseAsync(MediaFile item, Slide? activeSlide, CancellationToken ct = default)
    {
        // Cleared at the start of every play. Only a successful image play sets it back to true.
        ImageIsLive = false;
        try
        {
            if (!_windowService.PresentationWindowIsLive)
                _messenger.Send(new PresentationToggleRequest());

            var currentPlayer = item.PlayerType;
            var playbackFilePath = item.FilePath;
            // An empty path returns silently. ImageIsLive has already been cleared and the
            // presentation toggle may already have been requested.
            if (string.IsNullOrEmpty(playbackFilePath)) return;

            // Embedded PowerPoint media plays through VLC from the slide's path, but item keeps
            // its own PlayerType and FilePath.
            var isEmbeddedPowerPointMedia =
                TryGetEmbeddedPowerPointMediaPath(item, activeSlide, out var embeddedMediaPath);
            if (isEmbeddedPowerPointMedia)
            {
                currentPlayer = MediaPlayerType.VLC;
                playbackFilePath = embeddedMediaPath;
            }

            if (currentPlayer == MediaPlayerType.VLC)
                await PlayVlcAsync(item, activeSlide, playbackFilePath, isEmbeddedPowerPointMedia, ct);
            else if (currentPlayer == MediaPlayerType.WindowsImage)
                await PlayImageAsync(item, activeSlide);
        }
        catch (OperationCanceledException)
        {
            // Routine when the user switches slides rapidly — no error dialog.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PlayPauseAsync: unexpected error.");
            _messageBoxService.Show(
                "An unexpected error occurred during playback. Please try again.",
                "MiteZo", MessageButtons.Ok, MessageIcon.Error);
        }
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        // Auto-play is stopped first so the loop cannot advance while the player is stopping.
        // DoStopTasks then resets the UI state.
        _autoPlayService.StopAutoPlay();
        await _mediaPlayerService.StopAsync();
        DoStopTasks();
    }

    /// <inheritdoc />
    public async Task PlayOverrideAsync(MediaFile item, Slide? activeSlide)
    {
        // Stops the player directly rather than through StopAsync, so the auto-play loop is not
        // stopped and DoStopTasks does not run before the new item plays.
        await _mediaPlayerService.StopAsync();
        _playlistNavigatorService.ClearPlaying();
        await PlayPauseAsync(item, activeSlide);
    }

    /// <inheritdoc />
    public async Task HandleEndReachedAsync()
    {
        // EndReached and playback-error handling share this one flag, so only one recovery runs at
        // a time. A second call that arrives while one is running returns at once; it is dropped,
        // not queued. The finally block always resets the flag to 0.
        if (Interlocked.Exchange(ref _endReachedHandlerRunning, 1) == 1) return;
        try
        {
            // Capture the ended file before stopping, so the missing-media
            // guard below checks the media that just finished.
            string endedFile = _currentMediaFilePath;
            // Auto-play is stopped before the player so the timed loop cannot start another item
            // during the stop.
            _autoPlayService.StopAutoPlay();
            await _mediaPlayerService.StopAsync();

            var dispatcher = Application.Current?.Dispatcher;
            // DoStopTasks sets observable properties, so it runs on the UI thread. With no
            // Application (no dispatcher) it runs inline on the calling thread.
            if (dispatcher == null || dispatcher.CheckAccess()) DoStopTasks();
            else await dispatcher.InvokeAsync(() => DoStopTasks());

            // This runs after the stop, using the path captured before it. The missing-media
            // dialog replaces any auto-advance.
            if (await IsMissingFileAsync(endedFile))
            {
                // Playback ended because the file disappeared.
                // Don't auto-advance; route into the missing-media recovery.
                await ShowMissingMediaAsync(endedFile);
                return;
            }

            // Advancing happens only when the playlist's AutoPlay option is on. Otherwise playback
            // just stays stopped.
            if (_playlistOptionsService.AutoPlay)
                await AdvanceAutoPlayAsync();
        }
        catch (OperationCanceledException) { /* nothing else to do */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandleEndReachedAsync: unhandled exception.");
        }
        finally
        {
            Interlocked.Exchange(ref _endReachedHandlerRunning, 0);
        }
    }

    /// <inheritdoc />
    public async Task HandlePlaybackErrorAsync()
    {
        if (Interlocked.Exchange(ref _endReachedHandlerRunning, 1) == 1) return;
        try
        {
            // Missing-media recovery, VLC flavour: when the file vanished
            // VLC stops with an Error state rather than reaching EndReached.
            // Skip the forward auto-advance; show the specific media dialog.
            string failedFile = _currentMediaFilePath;
            _logger.LogWarning("VLC reported an error while playing {Path}.", failedFile);
            _autoPlayService.StopAutoPlay();
            await _mediaPlayerService.StopAsync();

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) DoStopTasks();
            else await dispatcher.InvokeAsync(() => DoStopTasks());

            // A missing file gets the specific missing-media dialog. Every other VLC error falls
            // through to the generic one below.
            if (await IsMissingFileAsync(failedFile))
            {
                await ShowMissingMediaAsync(failedFile);
                return;
            }

            // Anything else went wrong (corrupt file, unsupported codec):
            // generic status + a clear "this item won't play" dialog so the
            // item can't fail silently.
            await ShowOnUiAsync(() =>
            {
                // The status line uses the service's filename extraction, while the dialog uses
                // Path.GetFileName.
                StatusText = "Presentation: " + _systemIOService.ExtractFilename(failedFile)
                             + " could not be played.";
                _messageBoxService.Show(
                    "\"" + Path.GetFileName(failedFile) + "\" stopped because it " +
                    "could not be played. The file may be damaged or in a " +
                    "format that cannot be played.",
                    "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandlePlaybackErrorAsync: unhandled exception.");
        }
        finally
        {
            Interlocked.Exchange(ref _endReachedHandlerRunning, 0);
        }
    }

    private Task ShowMissingMediaAsync(string filePath)
    {
        _logger.LogWarning("Cannot play {Path}: the file is no longer there.", filePath);
        return ShowOnUiAsync(() =>
        {
            StatusText = "Presentation: " + _systemIOService.ExtractFilename(filePath)
                         + " is not available.";
            // Modal, not advisory: playback has already stopped here, so a
            // balloon tip would leave the operator staring at a dead screen.
            _messageBoxService.Show(
                MissingMediaMessage(filePath),
                "MiteZo", MessageButtons.Ok, MessageIcon.Warning);
        });
    }

    private static async Task ShowOnUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else await dispatcher.InvokeAsync(action);
    }

    /// <inheritdoc />
    public async Task AdvanceAutoPlayAsync(bool fromLoop = false)
    {
        // The auto-play loop task / EndReached pump and live callers may run
        // off-thread. Re-dispatch the entire advance segment to the UI thread to
        // eliminate cross-thread CLR races on AutoAdvance/Play/MarkPlaying/
        // DoStopTasks. The re-dispatched call passes CheckAccess,
        // so it proceeds synchronously (no re-dispatch loop).
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // InvokeAsync with an async lambda yields a DispatcherOperation wrapping a Task. The
            // first await gets that inner Task and the second waits for the whole advance to
            // finish. With one await the caller would resume while the advance was still running.
            await await dispatcher.InvokeAsync(() => AdvanceAutoPlayAsync(fromLoop));
            return;
        }

        // If this advance comes from the auto-play loop but
        // auto-play has since been stopped, do nothing.
        if (fromLoop && !_autoPlayService.IsAutoPlaying) return;

        // AutoAdvance returning false means there is nothing left to advance to. Everything is
        // stopped and AutoPlayFinished is raised.
        if (!_playlistNavigatorService.AutoAdvance())
        {
            DoStopTasks();
            AutoPlayFinished?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Let the navigator's change notifications run before reading the
        // freshly queued target.
        await Task.Yield();
        var nextItem = _playlistNavigatorService.QueuedMediaFile;
        var nextSlide = _playlistNavigatorService.QueuedSlide;

        if (nextItem != null)
            await PlayPauseAsync(nextItem, nextSlide);

        // A media target advances through EndReached, so the timed loop is
        // only kept running for images.
        if (!ImageIsLive) _autoPlayService.StopAutoPlay();
    }

    /// <inheritdoc />
    public void SetPendingSeek(float percent)
    {
        // Zero or negative clears any pending seek. Other values are clamped: 42.5 stays 42.5 and
        // 150 becomes 100.
        if (percent <= 0f) { _pendingSeekPercent = null; return; }
        _pendingSeekPercent = Math.Clamp(percent, 0f, 100f);
    }

    /// <summary>Consumed (once) by the cycle that loads a VLC presentation.</summary>
    public float? PendingSeekPercent => _pendingSeekPercent;

    /// <inheritdoc />
    public void DoStopTasks(bool suppressBackgroundRestore = false)
    {
        _autoPlayService.StopAutoPlay();
        StatusText = "Presentation: Stopped.";
        // true re-enables the menu items. Every play path passes false.
        MenuItemsEnabledChanged?.Invoke(this, true);
        _playlistNavigatorService.ClearPlaying();
        PlayPauseButtonShowsPauseIcon = false;
        PlayPauseButtonIsPausedVisual = false;
        ImageIsLive = false;
        LiveImage = null;
        // Callers that are about to show new content pass true to keep the current background.
        if (!suppressBackgroundRestore)
            _windowService.RestorePresentationBackground();
        // Raised last, after all playback state has been reset.
        StopTasksCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void ReactivateVisualLayer(bool wasLive)
    {
        // Only re-present the playback layer when the presentation window has
        // just become live again.
        if (wasLive || !_windowService.PresentationWindowIsLive) return;
        // With no media player the state defaults to NothingSpecial, so only the Image or
        // Background layer can be chosen.
        switch (ChooseReactivatedLayer(_mediaPlayerService.MediaPlayer?.State ?? VLCState.NothingSpecial,
                                       ImageIsLive, LiveImage != null, IsVideoFile(_currentMediaFilePath)))
        {
            case ReactivatedLayer.Video:
                // Re-enter the VLC audio/video branch because MediaPlayer.State
                // still says we're in an active media session.
                SetMediaPlayerEnabled(true);
                break;
            case ReactivatedLayer.AudioImage:
                // The non-null assertion holds because AudioImage is chosen only when hasLiveImage
                // is true. The same applies to Image.
                ShowAudioPresentationImage(LiveImage!);
                break;
            case ReactivatedLayer.Image:
                SetMediaPlayerEnabled(false);
                _messenger.Send(new UpdateImageMessage(LiveImage!));
                break;
            default:
                _windowService.RestorePresentationBackground();
                break;
        }
    }

    /// <summary>
    /// Pure: the result depends only on the four arguments.
    /// </summary>
    internal static ReactivatedLayer ChooseReactivatedLayer(VLCState state, bool imageIsLive, bool hasLiveImage, bool mediaIsVideo)
    {
        // An active VLC session, including Paused, takes priority over a live still image. Audio
        // with a LiveImage shows the still, because VLC draws nothing for audio.
        if (state is VLCState.Playing or VLCState.Paused or VLCState.Opening or VLCState.Buffering)
        {
            if (!mediaIsVideo && hasLiveImage) return ReactivatedLayer.AudioImage;
            return ReactivatedLayer.Video;
        }
        if (imageIsLive && hasLiveImage) return ReactivatedLayer.Image;
        return ReactivatedLayer.Background;
    }

    // ---------- Private: playback branches ----------

    private async Task PlayVlcAsync(MediaFile item, Slide? activeSlide, string playbackFilePath, bool isEmbeddedPowerPointMedia,
                                     CancellationToken ct = default)
    {
        var currentState = _mediaPlayerService.MediaPlayer?.State ?? VLCState.NothingSpecial;

        // Cheap disk check BEFORE the stop/load/play work: if the
        // media file vanished, recover to the missing-media UI instead of
        // a black-screen restart. Gated on a fresh media load only — the
        // Pause/Resume branch keeps working exactly as before, even after
        // the backing file has since been removed.
        if ((!string.Equals(playbackFilePath, _currentMediaFilePath, StringComparison.OrdinalIgnoreCase)
             || currentState == VLCState.Stopped || currentState == VLCState.NothingSpecial)
            && await IsMissingFileAsync(playbackFilePath))
        {
            await ShowMissingMediaAsync(playbackFilePath);
            return;
        }

        // Only clear the notes for standalone media files.
        if (!isEmbeddedPowerPointMedia)
            SlideNotes = string.Empty;

        // The thumbnail becomes LiveImage first. For audio, ShowAudioPresentationImage may replace
        // it just below.
        if (activeSlide?.ThumbnailFilePath is { Length: > 0 })
            LiveImage = LoadBitmapFromPath(activeSlide.ThumbnailFilePath);

        if (IsVideoFile(playbackFilePath))
        {
            SetMediaPlayerEnabled(true);
        }
        else if (activeSlide != null)
        {
            // The full presentation image is preferred, and the thumbnail is the fallback. If
            // neither exists, audio plays with only a warning logged.
            var audioBitmap = LoadBitmapFromPath(activeSlide.PresentationFilePath)
                           ?? LoadBitmapFromPath(activeSlide.ThumbnailFilePath);
            if (audioBitmap != null)
                ShowAudioPresentationImage(audioBitmap);
            else
                _logger.LogWarning("PlayVlcAsync: no presentation or thumbnail image for {Path}", playbackFilePath);
        }

        // Menu items are disabled before playback starts. DoStopTasks enables them again.
        MenuItemsEnabledChanged?.Invoke(this, false);
        _windowService.ShowPresentationWindow();

        // State can change during awaits above — re-read to ensure we
        // still make the right decision before starting playback.
        var finalState = _mediaPlayerService.MediaPlayer?.State ?? VLCState.NothingSpecial;

        // A fresh load happens on a different path (compared case-insensitively) or when the
        // player is idle. On the same path the call toggles: Paused resumes and
        // Playing/Opening/Buffering pauses. Ended or Error on the same path matches none of the
        // branches and changes nothing.
        if (!string.Equals(playbackFilePath, _currentMediaFilePath, StringComparison.OrdinalIgnoreCase)
            || finalState == VLCState.Stopped || finalState == VLCState.NothingSpecial)
        {
            // The player is stopped only when it is not already idle, before the new source is
            // loaded.
            if (finalState != VLCState.Stopped && finalState != VLCState.NothingSpecial)
                await _mediaPlayerService.StopAsync();

            await SetMediaSourceAsync(playbackFilePath);

            // If cancelled during the await above, a newer Play was
            // requested — skip starting playback so the newest call wins.
            if (ct.IsCancellationRequested) return;

            // When no media ended up on the player, nothing plays, the item is not marked playing
            // and the status is left unchanged.
            if (_mediaPlayerService.MediaPlayer?.Media != null)
            {
                VideoPositionSliderEnabled = true;
                _windowService.ReattachPresentationPlayer();
                // Wait for the video host to have a window handle
                // before calling Play().
                await WaitForValidHwndAsync();
                // Play is called even if the handle wait timed out. The wait only delays the call
                // and never blocks it.
                _mediaPlayerService.Play();

                // Resume-at-position: a remembered position is
                // seeked once VLC reports Playing.
                if (_pendingSeekPercent is float resumePercent)
                {
                    // The pending seek is cleared before the wait, so it is used once even if the
                    // seek then times out or VLC fails.
                    _pendingSeekPercent = null;
                    await WaitThenSeekAsync(resumePercent);
                }

                // MarkPlaying and StatusText feed bound UI, so they run on the dispatcher thread
                // when one exists.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                    await dispatcher.InvokeAsync(() =>
                    {
                        _playlistNavigatorService.MarkPlaying(item, activeSlide);
                        var filename = _systemIOService.ExtractFilename(playbackFilePath);
                        StatusText = $"Presentation: Playing {filename}";
                    });
                else
                {
                    _playlistNavigatorService.MarkPlaying(item, activeSlide);
                    var filename = _systemIOService.ExtractFilename(playbackFilePath);
                    StatusText = $"Presentation: Playing {filename}";
                }
            }
        }
        else if (finalState == VLCState.Paused)
        {
            _windowService.ReattachPresentationPlayer();
            await WaitForValidHwndAsync();
            _mediaPlayerService.Play();
            var filename = _systemIOService.ExtractFilename(_currentMediaFilePath);
            StatusText = $"Presentation: Playing {filename}";
        }
        else if (finalState is VLCState.Playing or VLCState.Opening or VLCState.Buffering)
        {
            _mediaPlayerService.Pause();
            var filename = _systemIOService.ExtractFilename(_currentMediaFilePath);
            StatusText = $"Presentation: Paused {filename}";
        }
    }

    /// <summary>
    /// Image-play path: cancel the prior in-flight load, stop
    /// VLC unless an image is already live, then use the cached presentation
    /// image or — when neither the cache nor the on-disk artefact exists —
    /// create it, and load it. On success: MarkPlaying, ImageIsLive=true,
    /// refresh the button visual and, when AutoPlay and not already
    /// auto-playing, StartAutoPlayAsync.
    /// </summary>
    private async Task PlayImageAsync(MediaFile item, Slide? activeSlide)
    {
        // Cancel the prior image-play token, create a new one
        // whose ct is passed to every awaited helper below.
        var prior = _imagePlayCts;
        // The new source is stored before the prior one is cancelled, so anything that reads
        // _imagePlayCts sees the newest request. PlayImageAsync and ShowSlideAsync share this
        // field, so either one cancels the other's in-flight load.
        var imagePlayCts = new CancellationTokenSource();
        _imagePlayCts = imagePlayCts;
        prior?.Cancel();
        prior?.Dispose();
        var ct = imagePlayCts.Token;

        // An image shows no position — block VLC seek dragging.
        VideoPositionSliderEnabled = false;

        if (!ImageIsLive)
        {
            var stopped = await _mediaPlayerService.StopAsync();
            // If the player cannot be stopped, the image play is abandoned and nothing on screen
            // changes.
            if (!stopped) return;
        }

        if (ct.IsCancellationRequested) return;

        if (!_windowService.PresentationWindowIsLive)
        {
            _messenger.Send(new PresentationToggleRequest());
            _windowService.ShowPresentationWindow();
        }

        // With no slide the method returns after the presentation window has been shown, so
        // nothing is displayed on it.
        if (activeSlide == null) return;

        _windowService.ShowPresentationWindow();
        // A cached bitmap is used first. The image is created only when no presentation file
        // exists on disk, and loaded afterwards.
        var canvasBitmap = _slideCreatorService.GetCachedPresentationBitmap(activeSlide);
        if (canvasBitmap == null)
        {
            if (!(!string.IsNullOrEmpty(activeSlide.PresentationFilePath) && File.Exists(activeSlide.PresentationFilePath)))
                await _slideCreatorService.CreatePresentationImageForSlide(activeSlide, ct);

            // If the path is still empty after creation, there is nothing to load.
            if (ct.IsCancellationRequested || string.IsNullOrEmpty(activeSlide.PresentationFilePath)) return;

            // Load on a background thread to avoid stalling the UI thread.
            canvasBitmap = await Task.Run(
                () => ct.IsCancellationRequested ? null : LoadBitmapFromPath(activeSlide.PresentationFilePath), ct);
        }

        if (canvasBitmap == null || ct.IsCancellationRequested) return;

        LiveImage = canvasBitmap;
        SlideNotes = activeSlide.SlideNotes;
        SetMediaPlayerEnabled(false);
        _messenger.Send(new UpdateImageMessage(canvasBitmap));
        StatusText = $"Presentation: Displaying {_systemIOService.ExtractFilename(activeSlide.FilePath)}";
        MenuItemsEnabledChanged?.Invoke(this, false);

        _playlistNavigatorService.MarkPlaying(item, activeSlide);
        // ImageIsLive is set before the visual refresh so the button shows the neutral state for a
        // still.
        ImageIsLive = true;
        UpdatePlayPauseButtonVisualState();
        if (_playlistOptionsService.AutoPlay && !_autoPlayService.IsAutoPlaying)
            _ = _autoPlayService.StartAutoPlayAsync(() => AdvanceAutoPlayAsync(fromLoop: true));
    }

    /// <summary>
    /// Show a PowerPoint's audio with its presentation image
    /// — VLC draws no visual track for an audio file, so the still
    /// takes the full video area.
    /// </summary>
    private void ShowAudioPresentationImage(BitmapSource bitmap)
    {
        LiveImage = bitmap;
        _messenger.Send(new SetMediaPlayerVisibilityMessage(false));
        _messenger.Send(new SetSlideViewerVisibilityMessage(true));
        _messenger.Send(new SetBackgroundColourMessage(Brushes.Black));
        _messenger.Send(new UpdateImageMessage(bitmap));
    }

    /// <summary>Poll until the media player has a valid HWND, or give up after the timeout.</summary>
    private async Task WaitForValidHwndAsync()
    {
        // 2000 / 20 gives at most 100 polls, about 2 s. On timeout the method returns normally
        // with no error.
        const int timeoutMs = 2000;
        const int pollMs = 20;
        int elapsed = 0;
        while (elapsed < timeoutMs)
        {
            // Read on the dispatcher at Render priority so pending layout and rendering work runs
            // first. Application.Current must be non-null here.
            var hwnd = await Application.Current.Dispatcher.InvokeAsync(() =>
                ResolvePresentationHwnd(),
                System.Windows.Threading.DispatcherPriority.Render);
            if (hwnd != IntPtr.Zero) return;
            await Task.Delay(pollMs);
            elapsed += pollMs;
        }
    }

    /// <summary>
    /// Resume-at-position: wait for VLC to report Playing (bounded),
    /// then seek to the remembered percentage. Silently gives up on timeout —
    /// the file simply plays from the start.
    /// </summary>
    private async Task WaitThenSeekAsync(float percent)
    {
        const int timeoutMs = 2000;
        const int pollMs = 25;
        // 2000 / 25 gives at most 80 polls, about 2 s, before giving up on the Playing state.
        for (int elapsed = 0; elapsed < timeoutMs; elapsed += pollMs)
        {
            var state = _mediaPlayerService.MediaPlayer?.State ?? VLCState.NothingSpecial;
            if (state == VLCState.Playing) break;
            // Error or Ended means Playing will not come, so the wait stops early and no seek is
            // made.
            if (state is VLCState.Error or VLCState.Ended) return;
            // ConfigureAwait(false) means that after the first delay this loop, and the seek
            // below, may continue on a thread-pool thread.
            await Task.Delay(pollMs).ConfigureAwait(false);
        }
        // State is checked again because the loop can also end by timeout without ever seeing
        // Playing.
        if (_mediaPlayerService.MediaPlayer?.State == VLCState.Playing)
            await _mediaPlayerService.SeekAsync(percent);
    }

    private void SetMediaPlayerEnabled(bool setting)
    {
        // The slide viewer and the media player are always shown in opposite states, on a black
        // background.
        _messenger.Send(new SetSlideViewerVisibilityMessage(!setting));
        _messenger.Send(new SetBackgroundColourMessage(Black));
        _messenger.Send(new SetMediaPlayerVisibilityMessage(setting));
    }

    /// <summary>
    /// Is the media file gone? Uses the ISystemIOService wrapper
    /// FileExists; any failure status maps to Success==false which we
    /// treat as "not missing" so a transient IO hiccup never routes the
    /// loop into the missing-media recovery.
    /// </summary>
    private async Task<bool> IsMissingFileAsync(string filePath)
    {
        var r = await _systemIOService.FileExists(filePath);
        // Only a successful check that returns false counts as missing. A null result or a failed
        // check counts as present, so an IO error never triggers missing-media recovery.
        return r != null && r.Success && r.Data == false;
    }

    internal static string MissingMediaMessage(string filePath) =>
        $"\"{Path.GetFileName(filePath)}\" cannot be played because the file is no longer " +
        $"available at:\n\n{filePath}\n\n" +
        "Images keep working because MiteZo keeps its own copy, but video and audio are " +
        "played from the original file. If it is on a USB drive or a network folder, " +
        "reconnect it and try again.";

    private async Task SetMediaSourceAsync(string filePath)
    {
        // new Uri needs an absolute path. A relative one throws UriFormatException, which
        // PlayPauseAsync's catch reports as an unexpected error.
        var result = await _mediaPlayerService.SetMediaSource(new Uri(filePath));
        if (!result.Success)
            _messageBoxService.Show("Unable to play this file. The file may be corrupted or in an unsupported format.",
                "MiteZo", MessageButtons.Ok, MessageIcon.Error);
        // The path is recorded even when SetMediaSource reports failure. Later same-path calls
        // then compare against it, and the missing-media and error handlers report it.
        _currentMediaFilePath = filePath;
    }

    // ---------- Private: media-state-driven button visual + public embedded-media query ----------

    /// <summary>
    /// Recomputes the button-icon UI state from the live VLC state. Fires on
    /// every OnMediaPlayerServicePropertyChanged (MediaPlayerState) — and on any
    /// playlist-navigator move so the Pause-icon does not stay stale.
    /// </summary>
    private void UpdatePlayPauseButtonVisualState()
    {
        var state = _mediaPlayerService.MediaPlayer?.State ?? VLCState.NothingSpecial;

        if (IsVlcStatePlayingLike(state))
        {
            PlayPauseButtonShowsPauseIcon = true;
            PlayPauseButtonIsPausedVisual = false;
        }
        else if (state == VLCState.Paused)
        {
            PlayPauseButtonShowsPauseIcon = false;
            PlayPauseButtonIsPausedVisual = true;
        }
        else
        {
            // After image playback or when nothing is loaded — VLC sits in a
            // state that is neither Playing, Opening, Buffering, nor Paused.
            // Keep the icon neutral instead of leaving
            // it stuck on Playing from media that's already stopped.
            if (ImageIsLive)
            {
                PlayPauseButtonShowsPauseIcon = false;
                PlayPauseButtonIsPausedVisual = false;
                return;
            }

            // Keep the Paused visual for a VLC-based queued entry; for
            // an image-based queued entry default to the neutral alternating
            // state.
            var queued = _playlistNavigatorService.QueuedMediaFile;
            var queuedSlide = _playlistNavigatorService.QueuedSlide;
            // A queued entry counts as VLC when its player type is VLC or its queued slide is
            // embedded media. Only then does the idle button show the paused visual.
            bool isVlc = queued != null &&
                (queued.PlayerType == MediaPlayerType.VLC ||
                 (queuedSlide is not null && IsEmbeddedMediaSlide(queuedSlide)));
            PlayPauseButtonShowsPauseIcon = false;
            PlayPauseButtonIsPausedVisual = isVlc;
        }
    }

    private void OnMediaPlayerServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the MediaPlayerState change drives the visual. Other media-player properties are
        // ignored.
        if (e.PropertyName == nameof(IMediaPlayerService.MediaPlayerState))
            UpdatePlayPauseButtonVisualState();
    }

    private void OnPlaylistNavigatorServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change of queued item or slide refreshes the idle-state visual, which depends on the
        // queued entry.
        if (e.PropertyName == nameof(IPlaylistNavigatorService.QueuedMediaFile)
            || e.PropertyName == nameof(IPlaylistNavigatorService.QueuedSlide))
            UpdatePlayPauseButtonVisualState();
    }

    private static bool IsVlcStatePlayingLike(VLCState state) =>
        state is VLCState.Playing or VLCState.Opening or VLCState.Buffering;

    /// <summary>
    /// True for a video file extension.
    /// Parallel to <see cref="IsEmbeddedMediaSlide"/> — that one decides
    /// whether a slide is media to play inline via VLC;
    /// this one decides whether VLC's visual channel should be used (video) or
    /// whether we stay on the still-image path (audio-only).
    /// </summary>
    private static bool IsVideoFile(string filePath)
    {
        // Path.GetExtension includes the dot, for example ".mp4", and returns empty for no
        // extension, which matches no set entry.
        var ext = Path.GetExtension(filePath);
        return VideoExtensions.Contains(ext);
    }

    /// <summary>
    /// Pure check used by ShowSlideAsync and the button-visual update to
    /// determine if a Slide row is an embedded audio/video piece — a slide
    /// entry whose FilePath has an audio or video extension rather than
    /// being a slide image.
    /// </summary>
    public bool IsEmbeddedMediaSlide(Slide? slide)
    {
        // A null slide or an empty FilePath is never treated as media.
        if (slide == null || string.IsNullOrEmpty(slide.FilePath)) return false;
        var ext = Path.GetExtension(slide.FilePath);
        return AudioOnlyExtensions.Contains(ext) || VideoExtensions.Contains(ext);
    }

    /// <summary>
    /// Returns the media file path to play for an embedded PowerPoint media
    /// slide: the media object must be a PowerPoint and the selected slide's
    /// FilePath must have an audio or video extension.
    /// </summary>
    private static bool TryGetEmbeddedPowerPointMediaPath(MediaFile mediaFile, Slide? selectedSlide, out string mediaPath)
    {
        mediaPath = string.Empty;
        // Only PowerPoint items qualify, and only when the selected slide's own FilePath has an
        // audio or video extension.
        if (mediaFile.MediaType != MiteZoMediaType.Powerpoint) return false;
        if (selectedSlide == null) return false;
        var ext = Path.GetExtension(selectedSlide.FilePath);
        if (!AudioOnlyExtensions.Contains(ext) && !VideoExtensions.Contains(ext)) return false;
        mediaPath = selectedSlide.FilePath;
        return true;
    }

    /// <inheritdoc />
    public async Task ShowSlideAsync(MediaFile item, Slide? activeSlide)
    {
        // A newer navigation cancels the prior in-flight slide load.
        var prior = _imagePlayCts;
        // Same pattern as PlayImageAsync. A slide navigation also cancels an image play that is
        // still loading, and an image play cancels it in turn.
        var slideCts = new CancellationTokenSource();
        _imagePlayCts = slideCts;
        prior?.Cancel();
        prior?.Dispose();
        var ct = slideCts.Token;
        try
        {
            // The player is stopped only when media rather than a still is live.
            if (!ImageIsLive)
                await _mediaPlayerService.StopAsync();
            // The background restore is suppressed so the screen does not drop to the background
            // between slides. DoStopTasks still clears ImageIsLive, LiveImage and the playing
            // mark, which are rebuilt below.
            DoStopTasks(suppressBackgroundRestore: true);
            // Early-exit if a newer navigation request arrived during the stop-task
            // awaits — never update stale content.
            if (ct.IsCancellationRequested) return;

            // Restore the presentation window BEFORE updating slide content.
            if (!_windowService.PresentationWindowIsLive)
            {
                _messenger.Send(new PresentationToggleRequest());
                _windowService.ShowPresentationWindow();
            }

            if (activeSlide == null) return;

            _windowService.ShowPresentationWindow();
            VideoPositionSliderEnabled = false;

            var canvasBitmap = _slideCreatorService.GetCachedPresentationBitmap(activeSlide);
            if (canvasBitmap == null)
            {
                if (!(!string.IsNullOrEmpty(activeSlide.PresentationFilePath) && File.Exists(activeSlide.PresentationFilePath)))
                    await _slideCreatorService.CreatePresentationImageForSlide(activeSlide, ct);

                if (ct.IsCancellationRequested || string.IsNullOrEmpty(activeSlide.PresentationFilePath)) return;

                // Load on a background thread to avoid stalling the UI thread on
                // every slide navigation.
                canvasBitmap = await Task.Run(
                    () => ct.IsCancellationRequested ? null : LoadBitmapFromPath(activeSlide.PresentationFilePath), ct);
            }

            if (canvasBitmap == null || ct.IsCancellationRequested) return;

            LiveImage = canvasBitmap;
            SlideNotes = activeSlide.SlideNotes;
            // Force the media player off so the slide image is shown.
            SetMediaPlayerEnabled(false);
            _messenger.Send(new UpdateImageMessage(canvasBitmap));
            StatusText = $"Presentation: Displaying {_systemIOService.ExtractFilename(activeSlide.FilePath)}";
            MenuItemsEnabledChanged?.Invoke(this, false);

            // An image row marks itself playing; an embedded media slide
            // waits for its own play cycle.
            var embeddedSlide = activeSlide != null && IsEmbeddedMediaSlide(activeSlide);
            // Only an image row becomes live and marked playing here. An embedded media slide
            // shows its image but waits for its own play cycle.
            ImageIsLive = item.PlayerType == MediaPlayerType.WindowsImage && !embeddedSlide;
            UpdatePlayPauseButtonVisualState();
            if (item.PlayerType == MediaPlayerType.WindowsImage && !embeddedSlide)
                _playlistNavigatorService.MarkPlaying(item, activeSlide);
        }
        catch (OperationCanceledException)
        {
            // Normal on rapid slide changes.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ShowSlideAsync: unexpected error.");
            _messageBoxService.Show(
                "An unexpected error occurred while navigating slides. Please try again.",
                "MiteZo", MessageButtons.Ok, MessageIcon.Error);
        }
    }

    // ---------- IDisposable ----------

    public void Dispose()
    {
        // Idempotent, so a second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _mediaPlayerService.PropertyChanged -= OnMediaPlayerServicePropertyChanged;
        _playlistNavigatorService.PropertyChanged -= OnPlaylistNavigatorServicePropertyChanged;
        // Cancelling stops any in-flight image or slide load from writing state after teardown.
        _imagePlayCts?.Cancel();
        _imagePlayCts?.Dispose();
        _imagePlayCts = null;
        GC.SuppressFinalize(this);
    }

    // ---------- Private static helpers ----------

    /// <summary>
    /// Loads a WPF BitmapSource from a file on disk, freezes it, and returns it.
    /// Returns null on any I/O or decode error (caller handles null gracefully).
    /// </summary>
    private static BitmapSource? LoadBitmapFromPath(string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
            // FileShare.ReadWrite lets the file open while another process has it open for
            // writing. OnLoad reads the whole stream during EndInit, so disposing the stream
            // afterwards is fine.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bitmap.EndInit();
            // Freezing makes the bitmap usable from the UI thread even when it was loaded on a
            // thread-pool thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Returns the HWND set on the media player, or zero when there is none.</summary>
    private IntPtr ResolvePresentationHwnd()
    {
        var mediaPlayer = _mediaPlayerService.MediaPlayer;
        if (mediaPlayer == null) return IntPtr.Zero;
        return mediaPlayer.Hwnd;
    }

    /// <summary>
    /// The values are explicit so the mapping stays fixed if members are reordered.
    /// </summary>
    public enum ReactivatedLayer
    {
        Background = 0,
        Video = 1,
        AudioImage = 2,
        Image = 3,
    }
}
