/*
 * Binds the program pane's transport buttons, position and volume sliders, playlist option toggles
 * and live preview to the playback, navigation, window, settings and messenger services. Service
 * PropertyChanged events and messenger messages flow into handlers that copy values into
 * observable properties. User commands usually move the navigator's cursor first and then ask the
 * playback orchestrator to show, play, pause or stop the queued or live item. Scrub state is
 * shared between the slider methods and the playback tick, a suppression flag keeps the option
 * toggles and the options service from echoing writes back, and an autoplay session flag drives
 * the Play button's blink. The constructor subscribes to all these sources and Dispose removes
 * every subscription.
 */
using MiteZo.Model;
using MiteZo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MiteZo.ViewModels
{
    public partial class ProgramPaneVM : ObservableObject, IDisposable
    {
        private readonly IWindowService _windowService;
        private readonly IMessenger _messenger;
        private readonly ISettingsService _settingsService;
        private readonly IMessageBoxService _messageBoxService;
        private readonly ISlideCreatorService _slideCreatorService;
        private readonly IMediaPlayerService _mediaPlayerService;
        private readonly IAutoPlayService _autoPlayService;
        private readonly IPlaylistNavigatorService _playlistNavigatorService;
        private readonly IPlaybackOrchestratorService _playbackOrchestrator;
        private readonly IPlaylistSessionService _playlistSessionService;
        private readonly IPlaylistOptionsService _playlistOptionsService;
        private readonly IUiRefreshService _uiRefreshService;
        private readonly IPresentationBackgroundService _presentationBackgroundService;
        private readonly ILogger _logger;
        /// <summary>
        /// Message of the last exception logged by OnPlaybackTick, so a failure that repeats on
        /// every tick is logged once rather than on each tick.
        /// </summary>
        private string? _lastTickError;
        private readonly PlaylistPaneVM Playlist;
        private readonly StatusBarVM StatusBar;
        private readonly SlidePreviewVM SlidePreview;
        /// <summary>
        /// Read each time it is needed; while it returns true, a background change is only
        /// preloaded and not applied to the live output.
        /// </summary>
        private readonly Func<bool> _isMenuLocked;
        /// <summary>
        /// Called at each prefetch rather than stored once, so every buffer request gets whichever
        /// loading token is current at that moment.
        /// </summary>
        private readonly Func<CancellationToken> _loadingToken;

        private bool _disposed;

        public event Action<bool>? MenuItemsEnabledChanged;

        public ProgramPaneVM(
            IWindowService windowService,
            IMessenger messenger,
            ISettingsService settingsService,
            IMessageBoxService messageBoxService,
            ISlideCreatorService slideCreatorService,
            IMediaPlayerService mediaPlayerService,
            IAutoPlayService autoPlayService,
            IPlaylistNavigatorService playlistNavigatorService,
            IPlaybackOrchestratorService playbackOrchestrator,
            IPlaylistSessionService playlistSessionService,
            IPlaylistOptionsService playlistOptionsService,
            IUiRefreshService uiRefreshService,
            IPresentationBackgroundService presentationBackgroundService,
            PlaylistPaneVM playlist,
            StatusBarVM statusBar,
            SlidePreviewVM slidePreview,
            Func<bool> isMenuLocked,
            Func<CancellationToken> loadingToken,
            ILogger logger)
        {
            _logger = logger;
            _windowService = windowService;
            _messenger = messenger;
            _settingsService = settingsService;
            _messageBoxService = messageBoxService;
            _slideCreatorService = slideCreatorService;
            _mediaPlayerService = mediaPlayerService;
            _autoPlayService = autoPlayService;
            _playlistNavigatorService = playlistNavigatorService;
            _playbackOrchestrator = playbackOrchestrator;
            _playlistSessionService = playlistSessionService;
            _playlistOptionsService = playlistOptionsService;
            _uiRefreshService = uiRefreshService;
            _presentationBackgroundService = presentationBackgroundService;
            Playlist = playlist;
            StatusBar = statusBar;
            SlidePreview = slidePreview;
            _isMenuLocked = isMenuLocked;
            _loadingToken = loadingToken;

            // Both subscriptions come before the option seeding below, so each seeded option write
            // already fires OnOptionsPropertyChanged.
            _uiRefreshService.PlaybackTick += OnPlaybackTick;
            _playlistOptionsService.PropertyChanged += OnOptionsPropertyChanged;

            // Each registration keys on this instance, so the single UnregisterAll call in Dispose
            // removes all of them.
            _messenger.Register<SetMediaPlayerVisibilityMessage>(this, (r, m) =>
            {
                SetMediaPlayerVisibility(m.Visibility);
            });

            _messenger.Register<SetSlideViewerVisibilityMessage>(this, (r, m) =>
            {
                SetSlideViewerVisibility(m.Visibility);
            });

            // The messenger handler returns void, so this async lambda runs as async void; the
            // try/catch keeps a failed toggle from escaping as an unhandled exception.
            _messenger.Register<PresentationToggleRequest>(this, async (r, m) =>
            {
                try
                {
                    await PresentationPressed();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not toggle the presentation.");
                }
            });

            _messenger.Register<PresentationSizeRequest>(this, (r, m) =>
            {
                PresentationSizePressed();
            });

            _messenger.Register<SetPresentationBackground>(this, async (r, m) =>
            {
                try
                {
                    // While the menu lock reports true, the new background is preloaded and the
                    // status bar says it will appear once the presentation stops, instead of
                    // replacing what is live.
                    if (_isMenuLocked())
                    {
                        StatusBar.PreviewText = "Background updated. It will be shown when the presentation stops.";
                        await _windowService.PreloadPresentationBackgroundAsync();
                        return;
                    }

                    await ApplyPresentationBackgroundFromSettingsAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not apply the presentation background.");
                }
            });

            _messenger.Register<MediaDurationChangedMessage>(this, (r, m) =>
            {
                // The duration is kept in milliseconds so later slider moves can turn a 0–100
                // position into elapsed and remaining times.
                _mediaDuration = m.Value;
                // For example, a value of 95000 gives a countdown label of 00:01:35.
                var count = TimeSpan.FromMilliseconds(_mediaDuration);
                MediaTimeCountdownText = count.ToString(@"hh\:mm\:ss");
            });

            // This is not awaited, since a constructor cannot await. SelectedBackgroundItem and
            // the Live* properties are filled in when the resolve completes; a failure is logged.
            _ = ApplyPresentationBackgroundFromSettingsAsync().ContinueWith(
                t => _logger.LogWarning(t.Exception, "Could not apply the presentation background."),
                TaskContinuationOptions.OnlyOnFaulted);

            // The four option writes and the sync happen inside the scope returned by
            // SuppressDirtyTracking, which is disposed when the block ends, so these startup
            // values do not count as user edits.
            using (_playlistSessionService.SuppressDirtyTracking())
            {
                _playlistOptionsService.AutoPlay = _settingsService.USettings.AutoPlay;
                _playlistOptionsService.AutoQueue = _settingsService.USettings.AutoQueue;
                _playlistOptionsService.Loop = _settingsService.USettings.Loop;
                _playlistOptionsService.Shuffle = _settingsService.USettings.Shuffle;
                // The flag that blocks write-back is false here, so the toggle change callbacks
                // write the same values back to the options service; that changes nothing because
                // they already match.
                SyncOptionsFromService();
            }

            // Assigning the slider on the next line also calls SetVolume through
            // OnVolumePositionSliderValueChanged, so the player and the slider both start at 80.
            _mediaPlayerService.SetVolume(MediaDefaultVolume);
            VolumePositionSliderValue = MediaDefaultVolume;
            MediaTimeCountdownText = "00:00:00";
            MediaElapsedTimeText = "00:00:00";
            // The slider stays disabled until the orchestrator or a cursor refresh reports a VLC
            // item.
            VideoPositionSliderEnabled = false;

            // These subscriptions come after the initial state is set, so the startup assignments
            // above do not reach these handlers.
            _windowService.PropertyChanged += OnWindowServicePropertyChanged;
            _windowService.PresentationWindowClosedByUser += OnPresentationWindowClosedByUser;
            _mediaPlayerService.PropertyChanged += OnMediaPlayerServicePropertyChanged;
            _settingsService.PropertyChanged += OnSettingsServicePropertyChanged;
            _playlistNavigatorService.PropertyChanged += OnPlaylistNavigatorServicePropertyChanged;
            _playbackOrchestrator.PropertyChanged += OnOrchestratorPropertyChanged;
            _playbackOrchestrator.StopTasksCompleted += OnOrchestratorStopTasksCompleted;
            _playbackOrchestrator.AutoPlayFinished += OnOrchestratorAutoPlayFinished;
            _playbackOrchestrator.MenuItemsEnabledChanged += OnOrchestratorMenuItemsEnabledChanged;

            // Applies the current screen mode once; later changes arrive through
            // OnSettingsServicePropertyChanged.
            SetDisplayMode();
        }

        public void Dispose()
        {
            // The flag makes a second Dispose call return without unsubscribing again.
            GC.SuppressFinalize(this);
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _uiRefreshService.PlaybackTick -= OnPlaybackTick;
            _playlistOptionsService.PropertyChanged -= OnOptionsPropertyChanged;
            _mediaPlayerService.PropertyChanged -= OnMediaPlayerServicePropertyChanged;
            _settingsService.PropertyChanged -= OnSettingsServicePropertyChanged;
            _windowService.PropertyChanged -= OnWindowServicePropertyChanged;
            _windowService.PresentationWindowClosedByUser -= OnPresentationWindowClosedByUser;
            _playlistNavigatorService.PropertyChanged -= OnPlaylistNavigatorServicePropertyChanged;
            _playbackOrchestrator.PropertyChanged -= OnOrchestratorPropertyChanged;
            _playbackOrchestrator.StopTasksCompleted -= OnOrchestratorStopTasksCompleted;
            _playbackOrchestrator.AutoPlayFinished -= OnOrchestratorAutoPlayFinished;
            _playbackOrchestrator.MenuItemsEnabledChanged -= OnOrchestratorMenuItemsEnabledChanged;
            // Removes every messenger registration made in the constructor for this instance.
            _messenger.UnregisterAll(this);
        }

        public LibVLCSharp.Shared.MediaPlayer MiniPlayer => _mediaPlayerService.MiniPlayer;

        private void OnOrchestratorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Mirrors orchestrator state into this view model; only the property names listed are
            // handled and any other name is ignored.
            switch (e.PropertyName)
            {
                case nameof(IPlaybackOrchestratorService.PlayPauseButtonShowsPauseIcon):
                    PlayPauseButtonShowsPauseIcon = _playbackOrchestrator.PlayPauseButtonShowsPauseIcon;
                    // The ready-blink depends on both play/pause visuals, so it is recomputed
                    // whenever either one changes.
                    RefreshAutoPlayReadyBlink();
                    break;
                case nameof(IPlaybackOrchestratorService.PlayPauseButtonIsPausedVisual):
                    PlayPauseButtonIsPausedVisual = _playbackOrchestrator.PlayPauseButtonIsPausedVisual;
                    RefreshAutoPlayReadyBlink();
                    break;
                case nameof(IPlaybackOrchestratorService.VideoPositionSliderEnabled):
                    VideoPositionSliderEnabled = _playbackOrchestrator.VideoPositionSliderEnabled;
                    // The media-time row is shown exactly when the position slider is enabled.
                    IsVideoOrAudio = _playbackOrchestrator.VideoPositionSliderEnabled
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                case nameof(IPlaybackOrchestratorService.StatusText):
                    StatusBar.ControlText = _playbackOrchestrator.StatusText;
                    break;
                case nameof(IPlaybackOrchestratorService.SlideNotes):
                    SlidePreview.SlideNotes = _playbackOrchestrator.SlideNotes;
                    break;
                case nameof(IPlaybackOrchestratorService.LiveImage):
                    LiveImage = _playbackOrchestrator.LiveImage;
                    break;
            }
        }

        private void OnPlaylistNavigatorServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A new queued slide triggers an image prefetch around it, and a new queued file
                // resets the slider and time labels for that file.
                case nameof(IPlaylistNavigatorService.QueuedSlide):
                    PrefetchAroundCursor();
                    break;
                case nameof(IPlaylistNavigatorService.QueuedMediaFile):
                    RefreshTimersForCursor();
                    break;
            }
        }

        private void OnWindowServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each branch copies one window-service property and returns, so one event updates at
            // most one Live* property.
            if (e.PropertyName == nameof(IWindowService.ProgramSlideViewerVisibility))
            {
                LiveSlideViewerVisibility = _windowService.ProgramSlideViewerVisibility;
                return;
            }

            if (e.PropertyName == nameof(IWindowService.ProgramVideoPlayerVisibility))
            {
                // When program-view video is turned off for the current screen mode, a visible
                // player is reported as Hidden; any other player state passes through unchanged.
                var video = IsProgramViewVideoEnabled;
                var player = _windowService.ProgramVideoPlayerVisibility;
                LiveVideoPlayerVisibility = !video && player == Visibility.Visible
                    ? Visibility.Hidden
                    : player;
                return;
            }

            if (e.PropertyName == nameof(IWindowService.ProgramLiveImage))
            {
                LiveImage = _windowService.ProgramLiveImage;
                return;
            }

            if (e.PropertyName == nameof(IWindowService.ProgramBackgroundBrush))
            {
                LiveBackgroundBrush = _windowService.ProgramBackgroundBrush;
            }
        }

        private async void OnPresentationWindowClosedByUser(object? sender, EventArgs e)
        {
            try
            {
                // Closing the presentation window stops playback only in Single screen mode; in
                // Multi mode playback continues.
                if (_settingsService.ScreenMode == DisplayType.Single)
                {
                    await _playbackOrchestrator.StopAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not stop playback after the presentation window was closed.");
            }
        }

        private void OnSettingsServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ISettingsService.ScreenMode))
            {
                SetDisplayMode();
            }
        }

        private void OnMediaPlayerServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IMediaPlayerService.CurrentPosition))
            {
                // Positions are ignored while the user drags the thumb, so player updates cannot
                // move the slider against the drag.
                if (!userIsMovingPositionSlider)
                {
                    var pos = _mediaPlayerService.CurrentPosition;
                    mediaPosition = pos;
                    // Position changes may be raised off the UI thread; the slider is set directly
                    // when already on the dispatcher or when no application exists, and otherwise
                    // queued with BeginInvoke.
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher is null || dispatcher.CheckAccess())
                    {
                        VideoPositionSliderValue = pos;
                    }
                    else
                    {
                        dispatcher.BeginInvoke(() => VideoPositionSliderValue = pos);
                    }
                }
            }
            else if (e.PropertyName == nameof(IMediaPlayerService.Volume))
            {
                VolumePositionSliderValue = _mediaPlayerService.Volume;
            }
            else if (e.PropertyName == nameof(IMediaPlayerService.IsMuted))
            {
                IsMute = _mediaPlayerService.IsMuted;
            }
            else if (e.PropertyName == nameof(IMediaPlayerService.MediaPlayerState))
            {
                // Reaching the end of the media and a player error are both handed to the
                // orchestrator; other player states are not acted on here.
                if (_mediaPlayerService.MediaPlayerState == LibVLCSharp.Shared.VLCState.Ended)
                {
                    _playbackOrchestrator.HandleEndReachedAsync();
                }
                else if (_mediaPlayerService.MediaPlayerState == LibVLCSharp.Shared.VLCState.Error)
                {
                    _playbackOrchestrator.HandlePlaybackErrorAsync();
                }
            }
        }

        private void SetDisplayMode()
        {
            // A ScreenMode that is neither Multi nor Single leaves the three display properties as
            // they were.
            if (_settingsService.ScreenMode == DisplayType.Multi)
            {
                MultiDisplayMode = true;
                MultiVisibility = Visibility.Hidden;
                DisplayModeDescription = "Presenter";
            }
            else if (_settingsService.ScreenMode == DisplayType.Single)
            {
                MultiDisplayMode = false;
                MultiVisibility = Visibility.Visible;
                DisplayModeDescription = "Movable Window";
            }

            // The player layout is chosen as video when the live player is visible or the slide
            // viewer is collapsed, and as slides otherwise.
            SetMediaPlayerVisibility(LiveVideoPlayerVisibility == Visibility.Visible ||
                                     LiveSlideViewerVisibility == Visibility.Collapsed);
        }

        private async Task ApplyPresentationBackgroundFromSettingsAsync()
        {
            // The image width comes from settings and the resolve runs with
            // CancellationToken.None, so it cannot be cancelled.
            int width = _settingsService.GetPresentationImageWidth();
            var payload = await _presentationBackgroundService.ResolveFromSettingsAsync(width, CancellationToken.None);
            SelectedBackgroundItem = payload.SelectedBackgroundItem;
            _windowService.SetPresentationBackground(
                payload.SelectedBackgroundItem,
                payload.BackgroundBrush,
                payload.BackgroundImage);
            // After the window service receives the new background, the three Live* properties are
            // copied back from it so the program pane matches the presentation window.
            LiveSlideViewerVisibility = _windowService.ProgramSlideViewerVisibility;
            LiveImage = _windowService.ProgramLiveImage;
            LiveBackgroundBrush = _windowService.ProgramBackgroundBrush;
        }

        private void RefreshTimersForCursor()
        {
            // Recomputes the slider and time labels for the queued item whenever the queued file
            // changes.
            var queuedFile = _playlistNavigatorService.QueuedMediaFile;
            var queuedSlide = _playlistNavigatorService.QueuedSlide;
            var playingFile = _playlistNavigatorService.PlayingMediaFile;
            // While a VLC file is live, the slider and labels follow that file, so moving the
            // cursor elsewhere must not reset them.
            if (playingFile is not null && playingFile.PlayerType == MediaPlayerType.VLC)
            {
                return;
            }

            bool vlcFile = queuedFile?.PlayerType == MediaPlayerType.VLC;
            // A queued slide counts as embedded media only when the queued file is not itself a
            // VLC file.
            bool vlcSlide = !vlcFile && queuedSlide is not null &&
                            _playbackOrchestrator.IsEmbeddedMediaSlide(queuedSlide);
            var hasMedia = vlcFile || vlcSlide;
            VideoPositionSliderEnabled = hasMedia;
            IsVideoOrAudio = hasMedia ? Visibility.Visible : Visibility.Collapsed;

            if (vlcFile)
            {
                // A VLC file takes its duration from its first associated slide; with no slides or
                // no duration the value is 0, which makes both labels read 00:00:00.
                _mediaDuration = queuedFile?.AssociatedSlides?.FirstOrDefault()?.DurationMs ?? 0;
            }
            else if (vlcSlide)
            {
                _mediaDuration = queuedSlide?.DurationMs ?? 0;
            }
            else
            {
                _mediaDuration = 0;
            }

            // Setting the slider to 0 also runs OnVideoPositionSliderValueChanged, which
            // recomputes both labels from the new duration.
            VideoPositionSliderValue = 0.0;
            MediaTimeCountdownText = "00:00:00";
            MediaElapsedTimeText = "00:00:00";
        }

        private void PrefetchAroundCursor()
        {
            var queuedSlide = _playlistNavigatorService.QueuedSlide;
            if (queuedSlide is null)
            {
                return;
            }

            // The index is looked up by the list's IndexOf; a slide not in AllSlidesList gets -1
            // and no prefetch is requested.
            int index = Playlist.CurrentList.AllSlidesList.IndexOf(queuedSlide);
            if (index < 0)
            {
                return;
            }

            // The slide creator receives the full list and the cursor index, plus the current
            // loading token for cancelling.
            _slideCreatorService.ManageImageBuffer(Playlist.CurrentList.AllSlidesList, index, _loadingToken());
        }

        #region Slider

        public void UserIsMovingPositionSlider(bool flag)
        {
            // Read by OnPlaybackTick and the player position handler, which seek on every tick and
            // ignore player positions while this is true.
            userIsMovingPositionSlider = flag;

            if (userIsMovingPositionSlider)
            {
                // Silence the audio while scrubbing and remember whether the stream was playing,
                // so playback can resume after the thumb is released.
                _wasPlayingBeforeScrub = _mediaPlayerService.MediaPlayer.State == LibVLCSharp.Shared.VLCState.Playing;
                // The volume slider is set to 0 for the drag and restored from the service's
                // volume on release.
                _mediaPlayerService.MuteForScrubbing();
                VolumePositionSliderValue = 0.0;
            }
            else
            {
                _mediaPlayerService.UnmuteAfterScrubbing();
                VolumePositionSliderValue = _mediaPlayerService.Volume;
            }
        }

        public void UserIsMovingVolumeSlider()
        {
            // The slider's 0–125 range is shown as a percentage: a value of 100 reads 80%, and the
            // default of 80 reads 64%.
            var volumePercent = Math.Round((VolumePositionSliderValue / 125) * 100);
            StatusBar.PreviewText = $"Volume set to: {volumePercent}%";
        }

        // A slide is the "presented" row when it matches the live slide cursor and is NOT
        // the embedded media slide for a VLC file (that one shows the player, not an image).
        // Matching by slide, not file, so only one of the file row + inner slide row
        // reports active after AutoQueue or manual Next/Prev.
        private bool IsPlayingVlcSlide(Slide slide)
        {
            // Any player type other than WindowsImage counts as VLC here, and the slide must be
            // the same object as the live slide.
            var playing = _playlistNavigatorService.PlayingMediaFile;
            return playing is not null
                   && playing.PlayerType != MediaPlayerType.WindowsImage
                   && ReferenceEquals(slide, _playlistNavigatorService.PlayingSlide);
        }

        private bool IsPresentedImageSlide(Slide slide)
        {
            // True only for the slide of a live image file that is currently on screen and is not
            // an embedded media slide; CanPlayOrPauseSlide uses it to disable that row's button.
            var playing = _playlistNavigatorService.PlayingMediaFile;
            return slide is not null
                   && playing is not null
                   && playing.PlayerType == MediaPlayerType.WindowsImage
                   && ReferenceEquals(slide, _playlistNavigatorService.PlayingSlide)
                   && !_playbackOrchestrator.IsEmbeddedMediaSlide(slide);
        }

        public bool CanPlayOrPauseSlide(Slide slide) => slide is not null && !IsPresentedImageSlide(slide);

        private bool IsPlayingVlcFile(MediaFile file)
        {
            // Compares by reference to the live file, so a different MediaFile object with equal
            // data does not count as playing.
            var playing = _playlistNavigatorService.PlayingMediaFile;
            return ReferenceEquals(file, playing)
                   && playing.PlayerType != MediaPlayerType.WindowsImage;
        }

        private bool IsPresentedImageFile(MediaFile file)
        {
            var playing = _playlistNavigatorService.PlayingMediaFile;
            var playingSlide = _playlistNavigatorService.PlayingSlide;
            // An image file counts as presented unless its live slide is an embedded media slide,
            // in which case the row stays usable.
            return ReferenceEquals(file, playing)
                   && playing.PlayerType == MediaPlayerType.WindowsImage
                   && (playingSlide is null || !_playbackOrchestrator.IsEmbeddedMediaSlide(playingSlide));
        }

        /// <summary>Project-table media file row; one live MediaFile per row when its slides are open.</summary>
        public string GetFilePlayPauseText(MediaFile file)
        {
            // Shows Pause only for the live VLC file while the orchestrator reports the pause
            // icon; every other row shows Play.
            return IsPlayingVlcFile(file) && PlayPauseButtonShowsPauseIcon ? "Pause" : "Play";
        }

        public bool CanPlayOrPauseFile(MediaFile file) => file is not null && !IsPresentedImageFile(file);

        public async Task PlayOrPauseFile(MediaFile file)
        {
            if (IsPlayingVlcFile(file))
            {
                // Second click while VLC is live pauses, matching the master transport button.
                await PlayPauseMedia();
                return;
            }

            // Moves the cursor to this file first, because PlayOverRide reads the queued file and
            // slide from the navigator.
            _playlistNavigatorService.SelectFile(file);
            await PlayOverRide();
        }

        public bool CanUseProgramPlayPause()
        {
            // A live non-image item can always be toggled; otherwise both a queued file and a
            // queued slide are needed, and the queued slide must not be the image already on
            // screen.
            var playing = _playlistNavigatorService.PlayingMediaFile;
            if (playing is not null && playing.PlayerType != MediaPlayerType.WindowsImage)
            {
                return true;
            }

            var queuedFile = _playlistNavigatorService.QueuedMediaFile;
            var queuedSlide = _playlistNavigatorService.QueuedSlide;
            return queuedFile is not null && queuedSlide is not null && !IsPresentedImageSlide(queuedSlide);
        }

        public string GetSlidePlayPauseText(Slide slide)
        {
            return IsPlayingVlcSlide(slide) && PlayPauseButtonShowsPauseIcon ? "Pause" : "Play";
        }

        public async Task PlayOrPauseSlide(Slide slide)
        {
            if (IsPlayingVlcSlide(slide))
            {
                // Second click while VLC is live pauses, matching the master transport button.
                await PlayPauseMedia();
                return;
            }

            // Moves the cursor to this slide first, because PlayOverRide reads the queued file and
            // slide from the navigator.
            _playlistNavigatorService.SelectSlide(slide);
            await PlayOverRide();
        }

        /// <summary>True when a project table selection is ready to present (VLC or image).</summary>
        public bool HasPlayingItem => _playlistNavigatorService.PlayingMediaFile is not null;


        public void PositionSliderClickReleased(double position)
        {
            // Ends scrubbing first so the audio is unmuted and the tick stops seeking to the thumb
            // on every pass.
            UserIsMovingPositionSlider(false);

            // Before Play: playback is stopped or NothingSpecial — LibVLC may ignore
            // SetPosition. Hold the thumb and apply the seek when playback starts.
            var state = _mediaPlayerService.MediaPlayer.State;
            if (state == LibVLCSharp.Shared.VLCState.Stopped ||
                state == LibVLCSharp.Shared.VLCState.NothingSpecial)
            {
                // The seek is left with the orchestrator as a pending 0–100 position, and the
                // release flags below are not set, so the tick does not seek now.
                _playbackOrchestrator.SetPendingSeek((float)position);
                return;
            }

            // Resume playback if the stream was playing before the drag, so the video continues
            // from the new scrubbed frame as soon as the thumb is released.
            if (_wasPlayingBeforeScrub && state != LibVLCSharp.Shared.VLCState.Playing)
            {
                _mediaPlayerService.Play();
            }

            // The next playback tick reads these two values and seeks to endPosition if it differs
            // from the last scrubbed position.
            clickReleased = true;
            endPosition = position;
        }


        #endregion

        #region EventHandler

        /// <summary>
        /// Runs as async void, so every exception is caught here; an uncaught one would escape the
        /// event handler.
        /// </summary>
        private async void OnPlaybackTick(object? sender, PlaybackTickEventArgs e)
        {
            try
            {
                if (userIsMovingPositionSlider)
                {
                    // While scrubbing, call SeekTo on every tick so the visible video frame
                    // tracks the thumb position.
                    newPosition = VideoPositionSliderValue;
                    await SeekTo((float)newPosition);
                }
                else if (clickReleased)
                {
                    // Skips the final seek when the thumb was released at the same spot the last
                    // scrub tick already reached.
                    if (newPosition != endPosition)
                    {
                        await SeekTo((float)endPosition);
                        // The flag is cleared after this check, so the release seek runs on one
                        // tick only.
                        mediaPosition = endPosition;
                    }
                    clickReleased = false;
                }
            }
            catch (Exception ex)
            {
                // Only a message different from the last logged one is logged, so a fault
                // repeating every tick produces one warning.
                if (ex.Message != _lastTickError)
                {
                    _lastTickError = ex.Message;
                    _logger.LogWarning(ex, "Playback tick failed.");
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Asks the user settings whether video is shown in the program view for the current mode,
        /// passing true for Multi and false for Single.
        /// </summary>
        private bool IsProgramViewVideoEnabled =>
            _settingsService.USettings.IsProgramViewVideoEnabled(
                _settingsService.ScreenMode == DisplayType.Multi);

        private void SetMediaPlayerVisibility(bool visibility)
        {
            // Showing the player puts either the video or the slide viewer on the pane according
            // to the program-view setting, and always shows the media-time row.
            if (visibility)
            {
                bool pv = IsProgramViewVideoEnabled;
                LiveVideoPlayerVisibility = pv ? Visibility.Visible : Visibility.Collapsed;
                LiveSlideViewerVisibility = pv ? Visibility.Collapsed : Visibility.Visible;
                IsVideoOrAudio = Visibility.Visible;
            }
            else
            {
                // Hiding the player keeps the media-time row when the queued file is VLC or the
                // queued slide holds embedded media, so the slider stays available for the cued
                // item.
                LiveVideoPlayerVisibility = Visibility.Hidden;
                LiveSlideViewerVisibility = Visibility.Visible;
                var queuedFile = _playlistNavigatorService.QueuedMediaFile;
                var queuedSlide = _playlistNavigatorService.QueuedSlide;
                bool vlcFile = queuedFile?.PlayerType == MediaPlayerType.VLC;
                bool vlcSlide = queuedSlide is not null && _playbackOrchestrator.IsEmbeddedMediaSlide(queuedSlide);
                if (!vlcFile && !vlcSlide)
                    IsVideoOrAudio = Visibility.Collapsed;
            }
        }

        private void SetSlideViewerVisibility(bool visibility)
        {
            if (visibility)
            {
                LiveSlideViewerVisibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the viewer's layout space, unlike Collapsed.
                LiveSlideViewerVisibility = Visibility.Hidden;
            }
        }

        private void OnOptionsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IPlaylistOptionsService.Loop):
                case nameof(IPlaylistOptionsService.AutoPlay):
                case nameof(IPlaylistOptionsService.Shuffle):
                case nameof(IPlaylistOptionsService.AutoQueue):
                    // The flag stops the toggle change callbacks from writing the synced values
                    // back to the options service; the finally clears it even if the sync throws.
                    _suppressPropertySync = true;
                    try
                    {
                        SyncOptionsFromService();
                    }
                    finally
                    {
                        _suppressPropertySync = false;
                    }

                    // Turning AutoPlay off ends the session and stops an auto play already
                    // running, so the next stop does not blink as ready.
                    if (e.PropertyName == nameof(IPlaylistOptionsService.AutoPlay) && !_playlistOptionsService.AutoPlay)
                    {
                        _autoPlaySessionActive = false;
                        if (_autoPlayService.IsAutoPlaying)
                        {
                            _autoPlayService.StopAutoPlay();
                        }
                    }
                    RefreshAutoPlayReadyBlink();
                    break;
                case nameof(IPlaylistOptionsService.ShouldShowSlideDurationControl):
                    SlidePreview.RefreshSpinnerVisibility();
                    break;
                // Property names that match the media player's Volume and IsMuted re-read those
                // values from the media player service.
                case nameof(IMediaPlayerService.Volume):
                    VolumePositionSliderValue = _mediaPlayerService.Volume;
                    break;
                case nameof(IMediaPlayerService.IsMuted):
                    IsMute = _mediaPlayerService.IsMuted;
                    break;
            }
        }

        private void SyncOptionsFromService()
        {
            // Copies the options both into the toggle properties and into the current list's file
            // attributes, so the list saved with the playlist holds the same values.
            Loop = _playlistOptionsService.Loop;
            AutoPlay = _playlistOptionsService.AutoPlay;
            Shuffle = _playlistOptionsService.Shuffle;
            AutoQueue = _playlistOptionsService.AutoQueue;
            Playlist.CurrentList.MediaListFileAttributes.Loop = _playlistOptionsService.Loop;
            Playlist.CurrentList.MediaListFileAttributes.AutoPlay = _playlistOptionsService.AutoPlay;
            Playlist.CurrentList.MediaListFileAttributes.Shuffle = _playlistOptionsService.Shuffle;
            Playlist.CurrentList.MediaListFileAttributes.AutoQueue = _playlistOptionsService.AutoQueue;
            SlidePreview.RefreshSpinnerVisibility();
        }

        private void OnOrchestratorStopTasksCompleted(object? sender, EventArgs e)
        {
            // With AutoPlay still on, the session flag stays set after a stop, so the ready-blink
            // stays off until the session is cleared elsewhere.
            if (!AutoPlay)
            {
                _autoPlaySessionActive = false;
            }
            // Clearing the slider, labels, live image and visibility happens after every completed
            // stop reported by the orchestrator.
            ResetPlaybackState();
            RefreshAutoPlayReadyBlink();
        }

        private void OnOrchestratorAutoPlayFinished(object? sender, EventArgs e)
        {
            _autoPlaySessionActive = false;
            RefreshAutoPlayReadyBlink();
        }

        private void OnOrchestratorMenuItemsEnabledChanged(object? sender, bool enabled)
        {
            MenuItemsEnabledChanged?.Invoke(enabled);
        }

        private void ResetPlaybackState()
        {
            userIsMovingPositionSlider = false;
            mediaPosition = 0.0;
            MediaTimeCountdownText = "00:00:00";
            MediaElapsedTimeText = "00:00:00";
            VideoPositionSliderValue = 0.0;
            // A pending seek of 0 replaces any seek left from a scrub done before playback
            // started.
            _playbackOrchestrator.SetPendingSeek(0f);
            LiveImage = null;
            LiveSlideViewerVisibility = Visibility.Hidden;
            LiveVideoPlayerVisibility = Visibility.Hidden;
            LiveBorderColor = Brushes.Transparent;
        }

        internal void RefreshAutoPlayReadyBlink()
        {
            // The Play button blinks as ready only when AutoPlay is on, the playlist has files, no
            // session is active and the button shows neither pause nor paused state.
            PlayPauseButtonIsAutoPlayReady =
                AutoPlay &&
                Playlist.PlaylistMediaFiles.Count > 0 &&
                !_autoPlaySessionActive &&
                !PlayPauseButtonShowsPauseIcon &&
                !PlayPauseButtonIsPausedVisual;
        }

        /// <summary>
        /// Its change is raised by the two partial change handlers below, since this property has
        /// no backing field of its own.
        /// </summary>
        public bool PlayPauseButtonShouldBlink => PlayPauseButtonIsPausedVisual || PlayPauseButtonIsAutoPlayReady;
        #endregion

        #region BindingProps

        [ObservableProperty]
        private Visibility liveVideoPlayerVisibility = Visibility.Hidden;

        [ObservableProperty]
        private Visibility liveSlideViewerVisibility = Visibility.Hidden;

        [ObservableProperty]
        private Visibility isVideoOrAudio = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility isImage = Visibility.Hidden;

        [ObservableProperty]
        private double videoPositionSliderValue;

        [ObservableProperty]
        private bool videoPositionSliderEnabled;

        /// <summary>Countdown label under the position slider (remaining time).</summary>
        [ObservableProperty]
        private string mediaTimeCountdownText = string.Empty;

        /// <summary>Elapsed label under the position slider (time played).</summary>
        [ObservableProperty]
        private string mediaElapsedTimeText = string.Empty;

        [ObservableProperty]
        private bool loop;

        [ObservableProperty]
        private bool shuffle;

        [ObservableProperty]
        private bool autoPlay;

        [ObservableProperty]
        private bool autoQueue;

        /// <summary>
        /// Set only during SyncOptionsFromService; while true, the four toggle change callbacks
        /// skip writing to the options service.
        /// </summary>
        private bool _suppressPropertySync;

        [ObservableProperty]
        private double volumePositionSliderValue;

        [ObservableProperty]
        private bool isMute;

        [ObservableProperty]
        private string selectedBackgroundItem = string.Empty;

        [ObservableProperty]
        private System.Windows.Media.Brush liveBorderColor = Brushes.Transparent;

        /// <summary>Nav button shows Pause glyph while VLC is actually playing.</summary>
        [ObservableProperty]
        private bool playPauseButtonShowsPauseIcon;

        /// <summary>Paused transport uses a blinking Play↔Pause button.</summary>
        [ObservableProperty]
        private bool playPauseButtonIsPausedVisual;

        /// <summary>Autoplay blink on Play↔Pause when the button is idle (not playing or paused visual).</summary>
        [ObservableProperty]
        private bool playPauseButtonIsAutoPlayReady;

        /// <summary>
        /// Set when Play starts with AutoPlay on and cleared on stop, on AutoPlay finishing or on
        /// AutoPlay being turned off; it blocks the ready-blink.
        /// </summary>
        private bool _autoPlaySessionActive;

        partial void OnPlayPauseButtonIsPausedVisualChanged(bool value) =>
            OnPropertyChanged(nameof(PlayPauseButtonShouldBlink));

        partial void OnPlayPauseButtonIsAutoPlayReadyChanged(bool value) =>
            OnPropertyChanged(nameof(PlayPauseButtonShouldBlink));

        [ObservableProperty]
        private System.Windows.Media.Imaging.BitmapSource? liveImage;

        [ObservableProperty]
        private System.Windows.Media.Brush? liveBackgroundBrush;

        /// <summary>
        /// Scrub state shared with OnPlaybackTick: while the first flag is set, each tick seeks to
        /// the thumb position stored in newPosition.
        /// </summary>
        private bool userIsMovingPositionSlider;
        private bool _wasPlayingBeforeScrub;
        private long _mediaDuration;
        private double mediaPosition;
        /// <summary>
        /// Guards ConfirmNavigationDuringPlayback against opening a second dialog while one is
        /// already showing.
        /// </summary>
        private bool _isConfirmingNavigation;

        /// <summary>
        /// Set on thumb release and cleared by the next tick after it performs the final seek to
        /// endPosition.
        /// </summary>
        private bool clickReleased;
        private double newPosition;
        private double endPosition;

        [ObservableProperty]
        private bool multiDisplayMode = true;

        [ObservableProperty]
        private string displayModeDescription = string.Empty;

        [ObservableProperty]
        private Visibility multiVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private DisplayType displayReading = DisplayType.Multi;

        /// <summary>
        /// On the slider's 0–125 scale, so 80 is shown as 64%.
        /// </summary>
        private readonly double MediaDefaultVolume = 80.0;
        /// <summary>
        /// Restored by MuteMedia on unmute; only positive slider values are stored here.
        /// </summary>
        private double _previousVolumeBeforeMute = 80.0;
        #endregion

        #region Events

        partial void OnVideoPositionSliderValueChanged(double value)
        {
            // The position is treated as a percent of the duration: with 120000 ms at 25, elapsed
            // is 30000 ms (00:00:30) and the countdown is 90000 ms (00:01:30).
            var position = Math.Clamp((float)value, 0f, 100f);
            var count = TimeSpan.FromMilliseconds(_mediaDuration - (position / 100f) * _mediaDuration);
            MediaTimeCountdownText = count.ToString(@"hh\:mm\:ss");
            var elapsed = TimeSpan.FromMilliseconds((position / 100f) * _mediaDuration);
            MediaElapsedTimeText = elapsed.ToString(@"hh\:mm\:ss");
        }

        partial void OnLoopChanged(bool value)
        {
            if (_suppressPropertySync)
                return;
            // Each toggle forwards user changes to the options service, which then raises
            // PropertyChanged and runs OnOptionsPropertyChanged.
            _playlistOptionsService.Loop = value;
        }

        partial void OnShuffleChanged(bool value)
        {
            if (_suppressPropertySync)
                return;
            _playlistOptionsService.Shuffle = value;
        }

        partial void OnAutoPlayChanged(bool value)
        {
            if (_suppressPropertySync)
                return;
            _playlistOptionsService.AutoPlay = value;
        }

        partial void OnAutoQueueChanged(bool value)
        {
            if (_suppressPropertySync)
                return;
            _playlistOptionsService.AutoQueue = value;
        }

        partial void OnVolumePositionSliderValueChanged(double value)
        {
            // Every slider change, including those made in code by mute, scrub and restore, is
            // sent to the player as the new volume.
            _mediaPlayerService.SetVolume(value);
        }


        #endregion Events

        #region CommandExecute

        [RelayCommand]
        public async Task PresentationPressed()
        {
            // Captured before any window change so the orchestrator learns whether the window was
            // live at the start of the toggle.
            var wasLive = _windowService.PresentationWindowIsLive;
            if (_windowService.PresentationWindowIsLive)
            {
                // Going dark pauses playing media and stops a running auto play before the window
                // is hidden.
                if (_mediaPlayerService.MediaPlayer.State == LibVLCSharp.Shared.VLCState.Playing)
                {
                    _mediaPlayerService.Pause();
                    StatusBar.ControlText = "Presentation: Paused.";
                }
                if (_autoPlayService.IsAutoPlaying)
                {
                    await _playbackOrchestrator.StopAsync();
                }

                _windowService.HidePresentationWindow();
            }
            else
            {
                if (_settingsService.ScreenMode == DisplayType.Single)
                {
                    // In Single mode the window reopens in whichever size it last had; Multi mode
                    // always opens full screen.
                    if (_windowService.PresentationWindowIsFullScreen)
                    {
                        _windowService.SetPresentationWindowFullScreen();
                    }
                    else
                    {
                        _windowService.SetPresentationWindowNormal();
                    }
                }
                else if (_settingsService.ScreenMode == DisplayType.Multi)
                {
                    _windowService.SetPresentationWindowFullScreen();
                }

                // In this branch wasLive is false, since the window was not live when the toggle
                // began.
                _playbackOrchestrator.ReactivateVisualLayer(wasLive);
            }
        }

        [RelayCommand]
        public void PresentationSizePressed()
        {
            var wasLive = _windowService.PresentationWindowIsLive;
            // Flips the presentation window between full screen and normal size, then lets the
            // orchestrator restore its visual layer.
            if (!_windowService.PresentationWindowIsFullScreen)
            {
                _windowService.SetPresentationWindowFullScreen();
            }
            else
            {
                _windowService.SetPresentationWindowNormal();
            }

            _playbackOrchestrator.ReactivateVisualLayer(wasLive);
        }

        [RelayCommand]
        public async Task PlayOverRide()
        {
            var file = _playlistNavigatorService.QueuedMediaFile;
            var slide = _playlistNavigatorService.QueuedSlide;
            // Nothing happens without a queued file; a queued slide may be null and is passed as
            // is.
            if (file is null)
            {
                return;
            }

            await _playbackOrchestrator.PlayOverrideAsync(file, slide);
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        public async Task Next()
        {
            // While auto play is running, navigation skips the lockout dialog and plays the new
            // item at once.
            bool keepPlaying = AutoPlayIsRunning;
            if (!keepPlaying && !ConfirmNavigationDuringPlayback())
                return;
            // Because the command allows concurrent runs, a second press can start while this
            // await is pending; the confirmation guard keeps it to one dialog.
            await AdvanceViaNextOrPrevious(PlaylistNavigationDirection.Forward, keepPlaying);
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        public async Task Previous()
        {
            bool keepPlaying = AutoPlayIsRunning;
            if (!keepPlaying && !ConfirmNavigationDuringPlayback())
                return;
            await AdvanceViaNextOrPrevious(PlaylistNavigationDirection.Reverse, keepPlaying);
        }

        private bool AutoPlayIsRunning
        {
            get
            {
                // Counts as running when AutoPlay is on and either the auto play service is active
                // or the player is playing, opening or buffering.
                if (!_playlistOptionsService.AutoPlay)
                {
                    return false;
                }

                if (_autoPlayService.IsAutoPlaying)
                {
                    return true;
                }

                var state = _mediaPlayerService.MediaPlayerState;
                return state is LibVLCSharp.Shared.VLCState.Playing
                    or LibVLCSharp.Shared.VLCState.Opening
                    or LibVLCSharp.Shared.VLCState.Buffering;
            }
        }

        private bool ConfirmNavigationDuringPlayback()
        {
            // With the lockout setting off, navigation is always allowed.
            if (!_settingsService.USettings.LockNextPreviousDuringPlayback)
                return true;

            var state = _mediaPlayerService.MediaPlayerState;
            // Paused counts as live here, unlike in AutoPlayIsRunning, so a paused video still
            // asks for confirmation.
            bool liveVideoPlaying = state is
                LibVLCSharp.Shared.VLCState.Playing or
                LibVLCSharp.Shared.VLCState.Paused or
                LibVLCSharp.Shared.VLCState.Opening or
                LibVLCSharp.Shared.VLCState.Buffering;

            if (!liveVideoPlaying)
                return true;

            // A repeated press while the dialog is open is refused rather than opening another
            // dialog.
            if (_isConfirmingNavigation)
                return false;

            _isConfirmingNavigation = true;
            try
            {
                // The same variable now holds the user's answer, which becomes the return value.
                liveVideoPlaying = _messageBoxService.Confirm(
                    "Live audio/video playback currently in progress.\n\nDo you really want to advance the media?",
                    "Next/Previous Lockout",
                    "Advance The Media",
                    "Cancel",
                    MessageIcon.Warning);
            }
            finally
            {
                _isConfirmingNavigation = false;
            }

            return liveVideoPlaying;
        }

        private async Task AdvanceViaNextOrPrevious(PlaylistNavigationDirection direction, bool keepPlaying = false)
        {
            // When Step reports no move, nothing is shown or played.
            if (!_playlistNavigatorService.Step(direction))
            {
                return;
            }

            var file = _playlistNavigatorService.QueuedMediaFile;
            if (file is null)
            {
                return;
            }

            if (keepPlaying)
            {
                // Auto play controls autoplay. Interrupt what's live and play now; never re-arm
                // the timer or turn on AutoPlay.
                _autoPlayService.StopAutoPlay();
                // Stopping the auto play timer before the override keeps it from advancing again
                // on top of the manual step.
                await _playbackOrchestrator.PlayOverrideAsync(file, _playlistNavigatorService.QueuedSlide);
                return;
            }

            // Without auto play running, the stepped item is only shown, not played.
            await _playbackOrchestrator.ShowSlideAsync(file, _playlistNavigatorService.QueuedSlide);
        }

        [RelayCommand]
        public async Task PlayPauseMedia()
        {
            // While a file is live, Play/Pause targets what is actually on the wall.
            var playing = _playlistNavigatorService.PlayingMediaFile;
            var playingSlide = _playlistNavigatorService.PlayingSlide;
            // A live non-image item takes priority over the cursor, so the button pauses or
            // resumes what is on screen.
            if (playing is not null && playing.PlayerType != MediaPlayerType.WindowsImage)
            {
                await _playbackOrchestrator.PlayPauseAsync(playing, playingSlide);
                return;
            }

            var file = _playlistNavigatorService.QueuedMediaFile;
            var slide = _playlistNavigatorService.QueuedSlide;
            if (file is null)
            {
                return;
            }

            if (AutoPlay)
            {
                // Marked before the await so the ready-blink turns off at once rather than after
                // playback starts.
                _autoPlaySessionActive = true;
            }
            RefreshAutoPlayReadyBlink();
            await _playbackOrchestrator.PlayPauseAsync(file, slide);
        }

        [RelayCommand]
        public async Task StopMedia()
        {
            await _playbackOrchestrator.StopAsync();
            // The session is cleared after the stop completes, which lets the ready-blink return
            // if AutoPlay is still on.
            _autoPlaySessionActive = false;
            RefreshAutoPlayReadyBlink();
        }

        [RelayCommand]
        public async Task SeekTo(float position)
        {
            // Positions are percentages; 150 becomes 100 and -5 becomes 0 before the seek.
            position = Math.Clamp(position, 0f, 100f);
            await _mediaPlayerService.SeekAsync(position);
        }

        [RelayCommand]
        public void MuteMedia()
        {
            // Muting goes through the slider, so setting it to 0 also sends volume 0 to the player
            // through the slider change callback.
            if (!_mediaPlayerService.IsMuted)
            {
                // A slider already at 0 is not remembered, so an earlier positive volume stays
                // available for restore.
                if (VolumePositionSliderValue > 0)
                {
                    _previousVolumeBeforeMute = VolumePositionSliderValue;
                }

                VolumePositionSliderValue = 0;
                StatusBar.PreviewText = "Volume muted.";
                return;
            }

            // If no positive volume was stored, the default of 80 is used; restoring a stored 100
            // shows "Volume set to: 80%".
            var restoredVolume = _previousVolumeBeforeMute > 0 ? _previousVolumeBeforeMute : MediaDefaultVolume;
            VolumePositionSliderValue = restoredVolume;
            var volumePercent = Math.Round((VolumePositionSliderValue / 125) * 100);
            StatusBar.PreviewText = $"Volume set to: {volumePercent}%";
        }

        #endregion
    }

}
