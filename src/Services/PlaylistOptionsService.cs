/*
 * Holds the Loop, AutoPlay, Shuffle and AutoQueue playback toggles and keeps them consistent with
 * one another. Each public setter stores the value, mirrors it into the user settings, raises
 * PropertyChanged, runs an interlock that may flip other toggles, and then marks the playlist
 * session dirty. SyncFromPlaylist and SyncToPlaylist move the four flags between this service and
 * a MediaList's file attributes. Slide-duration visibility is derived from AutoPlay and from
 * whether the last refreshed playlist contains image items.
 */
using MiteZo.Model;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiteZo.Services
{
    /// <summary>
    /// Single source of truth for AutoPlay, Loop, Shuffle, AutoQueue.
    /// </summary>
    public sealed class PlaylistOptionsService : IPlaylistOptionsService, INotifyPropertyChanged
    {
        private readonly ISettingsService _settingsService;
        private readonly IPlaylistSessionService _playlistSessionService;
        private readonly ILogger<PlaylistOptionsService> _logger;

        private bool _loop;
        private bool _autoPlay;
        private bool _shuffle;
        private bool _autoQueue;
        private bool _shouldShowSlideDurationControl;
        /// <summary>
        /// Set only by RefreshSlideDurationVisibility, so it stays false until that method has run.
        /// </summary>
        private bool _hasImageItems;
        /// <summary>
        /// Re-entrancy guard shared by the four interlocks. While one interlock runs, any setter it
        /// calls still updates its field, settings and dirty state, but skips its own interlock. A
        /// change therefore cascades only one level deep.
        /// </summary>
        private bool _suppressToggleSync;

        public PlaylistOptionsService(
            ISettingsService settingsService,
            IPlaylistSessionService playlistSessionService,
            ILogger<PlaylistOptionsService> logger)
        {
            _settingsService = settingsService;
            _playlistSessionService = playlistSessionService;
            _logger = logger;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Assigns the value and notifies only when it differs; unlike the toggle setters, it
        /// touches neither the settings nor the dirty flag.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        public bool Loop
        {
            get => _loop;
            // The field, settings and notification come before the interlock, so toggles changed
            // by the interlock notify afterwards. Example: turning Loop on with the other three
            // off ends with Loop, AutoPlay and AutoQueue on, and MarkDirty called three times.
            set
            {
                if (_loop == value) return;
                _loop = value;
                _settingsService.USettings.Loop = value;
                OnPropertyChanged();
                ApplyLoopInterlock(value);
                _playlistSessionService.MarkDirty();
            }
        }

        public bool AutoPlay
        {
            get => _autoPlay;
            set
            {
                if (_autoPlay == value) return;
                _autoPlay = value;
                _settingsService.USettings.AutoPlay = value;
                OnPropertyChanged();
                ApplyAutoPlayInterlock(value);
                // This sits outside the suppressed interlock, so it runs on every AutoPlay change,
                // including changes made from another interlock.
                UpdateSlideDurationControl();
                _playlistSessionService.MarkDirty();
            }
        }

        public bool Shuffle
        {
            get => _shuffle;
            set
            {
                if (_shuffle == value) return;
                _shuffle = value;
                _settingsService.USettings.Shuffle = value;
                OnPropertyChanged();
                ApplyShuffleInterlock(value);
                _playlistSessionService.MarkDirty();
            }
        }

        public bool AutoQueue
        {
            get => _autoQueue;
            set
            {
                if (_autoQueue == value) return;
                _autoQueue = value;
                _settingsService.USettings.AutoQueue = value;
                OnPropertyChanged();
                ApplyAutoQueueInterlock(value);
                _playlistSessionService.MarkDirty();
            }
        }

        /// <summary>
        /// True only while AutoPlay is on and the last playlist passed to
        /// RefreshSlideDurationVisibility held a WindowsImage item.
        /// </summary>
        public bool ShouldShowSlideDurationControl
        {
            get => _shouldShowSlideDurationControl;
            private set => Set(ref _shouldShowSlideDurationControl, value);
        }

        /// <summary>
        /// Writes the backing fields directly, so no interlock runs and MarkDirty is never called.
        /// A loaded combination such as Loop on with AutoPlay off is therefore kept as it is.
        /// </summary>
        public void SyncFromPlaylist(MediaList playlist)
        {
            _suppressToggleSync = true;
            try
            {
                _loop = playlist.MediaListFileAttributes.Loop;
                _autoPlay = playlist.MediaListFileAttributes.AutoPlay;
                _shuffle = playlist.MediaListFileAttributes.Shuffle;
                _autoQueue = playlist.MediaListFileAttributes.AutoQueue;

                _settingsService.USettings.Loop = _loop;
                _settingsService.USettings.AutoPlay = _autoPlay;
                _settingsService.USettings.Shuffle = _shuffle;
                _settingsService.USettings.AutoQueue = _autoQueue;
            }
            finally
            {
                _suppressToggleSync = false;
            }

            // The loaded AutoPlay bypassed its setter, so the control is brought in line here.
            UpdateSlideDurationControl();

            // Raised for all four toggles unconditionally, once the fields and settings both hold
            // the loaded values.
            OnPropertyChanged(nameof(Loop));
            OnPropertyChanged(nameof(AutoPlay));
            OnPropertyChanged(nameof(Shuffle));
            OnPropertyChanged(nameof(AutoQueue));
        }

        /// <summary>
        /// Copies the flags without raising events or marking the session dirty.
        /// </summary>
        public void SyncToPlaylist(MediaList playlist)
        {
            playlist.MediaListFileAttributes.Loop = _loop;
            playlist.MediaListFileAttributes.AutoPlay = _autoPlay;
            playlist.MediaListFileAttributes.Shuffle = _shuffle;
            playlist.MediaListFileAttributes.AutoQueue = _autoQueue;
        }

        public void RefreshSlideDurationVisibility(MediaList playlist)
        {
            // An empty playlist gives false, which hides the control.
            _hasImageItems = playlist.MediaFileList.Any(m => m.PlayerType == MediaPlayerType.WindowsImage);
            UpdateSlideDurationControl();
        }

        private void UpdateSlideDurationControl()
        {
            ShouldShowSlideDurationControl = _autoPlay && _hasImageItems;
        }

        /// <summary>
        /// Loop On → must auto-play; also enforce queue policy.
        /// </summary>
        private void ApplyLoopInterlock(bool loopOn)
        {
            // Returns when called from inside another interlock, so that interlock's changes don't
            // cascade further.
            if (_suppressToggleSync)
                return;

            _suppressToggleSync = true;
            try
            {
                // Example: with Shuffle off and AutoQueue off, turning Loop on also switches
                // AutoQueue on. With Shuffle on, AutoQueue is left alone.
                if (loopOn)
                {
                    if (!_autoPlay)
                        AutoPlay = true;

                    // preserve your queue default
                    if (!_shuffle && !_autoQueue)
                        AutoQueue = true;
                }
                // Loop OFF → auto-play is optional, don't touch it
            }
            finally
            {
                // Cleared in finally, so an exception from a nested setter or its listeners can't
                // leave every later interlock skipped.
                _suppressToggleSync = false;
            }
        }

        /// <summary>
        /// AutoPlay OFF → loop OFF, autoqueue OFF, shuffle OFF.
        /// AutoPlay ON → ensure default queue policy unless shuffle owns order.
        /// </summary>
        private void ApplyAutoPlayInterlock(bool autoPlayOn)
        {
            if (_suppressToggleSync)
                return;

            _suppressToggleSync = true;
            try
            {
                // Turning AutoPlay off clears Loop, then AutoQueue, then Shuffle; the early return
                // still passes through finally.
                if (!autoPlayOn)
                {
                    if (_loop)
                        Loop = false;
                    if (_autoQueue)
                        AutoQueue = false;
                    if (_shuffle)
                    {
                        Shuffle = false;
                        return;
                    }
                }
                else if (!_shuffle && !_autoQueue)
                {
                    // AutoPlay turned on with neither ordering mode active defaults to AutoQueue;
                    // if Shuffle is already on, nothing changes.
                    AutoQueue = true;
                }
            }
            finally
            {
                _suppressToggleSync = false;
            }
        }

        /// <summary>
        /// Shuffle On → ensure AutoPlay; queue cannot coexist with shuffle.
        /// Shuffle Off → restore queue only if AutoPlay is active.
        /// </summary>
        private void ApplyShuffleInterlock(bool shuffleOn)
        {
            if (_suppressToggleSync)
                return;

            _suppressToggleSync = true;
            try
            {
                // Example: Shuffle on while AutoPlay is off and AutoQueue is on ends with AutoPlay
                // on and AutoQueue off.
                if (shuffleOn)
                {
                    if (!_autoPlay)
                        AutoPlay = true;
                    if (_autoQueue)
                    {
                        AutoQueue = false;
                        return;
                    }
                }
                else if (!_autoQueue && _autoPlay)
                {
                    // Example: turning Shuffle off while AutoPlay is on and AutoQueue is off
                    // switches AutoQueue on. If AutoPlay is off, nothing changes.
                    AutoQueue = true;
                }
            }
            finally
            {
                _suppressToggleSync = false;
            }
        }

        /// <summary>
        /// AutoQueue On → clear shuffle (queue and shuffle are mutually exclusive).
        /// AutoQueue Off → when neither queue nor shuffle is active, disable loop and auto-play.
        /// </summary>
        private void ApplyAutoQueueInterlock(bool autoQueueOn)
        {
            if (_suppressToggleSync)
                return;

            _suppressToggleSync = true;
            try
            {
                if (autoQueueOn)
                {
                    if (_shuffle)
                    {
                        Shuffle = false;
                        return;
                    }
                }
                else if (!_shuffle)
                {
                    // Reached only when AutoQueue goes off while Shuffle is also off. Loop is
                    // cleared before AutoPlay, and the nested AutoPlay setter still updates
                    // slide-duration visibility.
                    if (_loop)
                        Loop = false;
                    if (_autoPlay)
                        AutoPlay = false;
                }
            }
            finally
            {
                _suppressToggleSync = false;
            }
        }
    }
}
