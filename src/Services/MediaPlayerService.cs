/*
 * Drives two LibVLC players that share one LibVLC instance. The main player carries the audio, and
 * its events feed the observable state, position and duration properties. A second player gets the
 * same Media, is kept on a silent "dummy" output at volume zero, and is played, paused, stopped
 * and seeked alongside the main one. Loading goes through SetMediaSource under a semaphore: it
 * stops both players, swaps in parsed media and publishes the duration. Volume and audio-device
 * choices are stored here and pushed to VLC again whenever playback starts, the device changes or
 * media loads. Most VLC calls run on the thread pool and are not awaited.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using MiteZo.Model;
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace MiteZo.Services;

public class MediaPlayerService : ObservableObject, IMediaPlayerService, IDisposable
{
    /// <summary>
    /// Main player: only its events are observed, and only it receives the selected audio device
    /// and volume.
    /// </summary>
    private readonly MediaPlayer _mediaPlayer;
    /// <summary>
    /// Companion player: it is given the same Media as the main player, routed to "dummy" output at
    /// volume zero, and none of its events are subscribed.
    /// </summary>
    private readonly MediaPlayer _miniPlayer;
    private readonly LibVLC _libVLC;
    private readonly IMessenger _messenger;
    private readonly ILogger<MediaPlayerService> _logger;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Device passed most recently to SetAudioDevice; while it is null, ApplySelectedAudioDevice
    /// leaves VLC's output untouched.
    /// </summary>
    private AudioDeviceItem _selectedAudioDevice;

    /// <summary>
    /// Set at the end of Dispose; the background volume loop and PlayThenPauseAsync check it so
    /// they stop touching the players.
    /// </summary>
    private bool _disposed;

    private long mediaDuration;
    public VLCState MediaPlayerState
    {
        get => _mediaPlayerState;
        private set => SetProperty(ref _mediaPlayerState, value);
    }
    /// <summary>
    /// Percentage from 0 to 100, converted from VLC's 0–1 position in OnMediaPlayerPositionChanged.
    /// </summary>
    public float CurrentPosition
    {
        get => _currentPosition;
        private set => SetProperty(ref _currentPosition, value);
    }
    /// <summary>
    /// Target volume as a double, clamped to 0..MaxVolumeSliderValue when set through SetVolume;
    /// VLC receives it as an int.
    /// </summary>
    public double Volume
    {
        get => _volume;
        private set => SetProperty(ref _volume, value);
    }
    public bool IsMuted
    {
        get => _isMuted;
        private set => SetProperty(ref _isMuted, value);
    }
    public MediaPlayer MediaPlayer => _mediaPlayer;
    public MediaPlayer MiniPlayer => _miniPlayer;

    private VLCState _mediaPlayerState;
    private float _currentPosition;
    private bool _isMuted;
    private double _volume = 80;
    /// <summary>
    /// Volume restored by Unmute and UnmuteAfterScrubbing, captured before muting.
    /// </summary>
    private double _previousVolume = 80;
    /// <summary>
    /// Single-slot lock so that two SetMediaSource calls cannot interleave stopping, disposing and
    /// assigning Media.
    /// </summary>
    private readonly SemaphoreSlim _loadingLock = new(1, 1);

    public MediaPlayerService(IMessenger messenger, LibVLC libVLC, AppSettings appSettings, ILogger<MediaPlayerService> logger)
    {
        _messenger = messenger;
        _libVLC = libVLC;
        _appSettings = appSettings;
        _logger = logger;
        _mediaPlayer = new MediaPlayer(_libVLC);
        _miniPlayer = new MediaPlayer(_libVLC);
        // Silencing is repeated by EnforceMiniPlayerSilence after every Media assignment and
        // device restart.
        _miniPlayer.SetAudioOutput("dummy");
        _miniPlayer.Volume = 0;

        _mediaPlayer.Playing += OnMediaPlayerPlaying;
        _mediaPlayer.Paused += OnMediaPlayerPaused;
        _mediaPlayer.EncounteredError += OnMediaPlayerEncounteredError;
        _mediaPlayer.NothingSpecial += OnMediaPlayerNothingSpecial;
        _mediaPlayer.EndReached += OnMediaPlayerEndReached;
        _mediaPlayer.Stopped += OnMediaPlayerStopped;
        _mediaPlayer.Opening += OnMediaPlayerOpening;
        _mediaPlayer.PositionChanged += OnMediaPlayerPositionChanged;

        // The ResultWrapper returned by SetAudioDevice is discarded for messenger-driven changes.
        _messenger.Register<SetAudioDeviceMessage>(this, async (r, m) => await SetAudioDevice(m.Device));
    }

    /// <summary>
    /// VLC may not keep a volume set before playback starts, so the volume is written at once and
    /// then re-applied by a delayed loop.
    /// </summary>
    private void OnMediaPlayerPlaying(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.Playing;
        ApplyCurrentVolume();
        ScheduleVolumeReapply();
    }

    private void OnMediaPlayerPaused(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.Paused;
    }

    /// <summary>
    /// Error, end and stop all cancel any pending volume re-applies, because playback is no longer
    /// running.
    /// </summary>
    private void OnMediaPlayerEncounteredError(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.Error;
        CancelVolumeReapply();
    }

    private void OnMediaPlayerNothingSpecial(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.NothingSpecial;
    }

    private void OnMediaPlayerEndReached(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.Ended;
        CancelVolumeReapply();
    }

    private void OnMediaPlayerStopped(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.Stopped;
        CancelVolumeReapply();
    }

    private void OnMediaPlayerOpening(object sender, EventArgs e)
    {
        MediaPlayerState = VLCState.Opening;
    }

    private void OnMediaPlayerPositionChanged(object sender, MediaPlayerPositionChangedEventArgs e)
    {
        // For example, a VLC position of 0.25 becomes 25.
        CurrentPosition = e.Position * 100;
    }

    public long MediaDuration
    {
        get => mediaDuration;
        private set
        {
            // SetProperty returns true only when the value actually differs, so listeners are
            // messaged only on a real change.
            if (SetProperty(ref mediaDuration, value))
                _messenger.Send(new MediaDurationChangedMessage(value));
        }
    }

    /// <summary>
    /// The list starts with a default entry that has an empty module and id. When that entry is
    /// applied, SetAudioOutput is skipped and an empty device id is passed.
    /// </summary>
    public Collection<AudioDeviceItem> GetAudioDevices()
    {
        var audioDevices = new Collection<AudioDeviceItem>();
        audioDevices.Clear();

        audioDevices.Add(new AudioDeviceItem
        {
            Description = "Default System Device",
            Module = string.Empty,
            DeviceId = string.Empty
        });

        foreach (var device in MediaPlayer.AudioOutputDeviceEnum)
        {
            // Devices with empty identifiers, or identifiers of 30 characters or fewer, are
            // skipped.
            if (string.IsNullOrEmpty(device.DeviceIdentifier) || device.DeviceIdentifier.Length <= 30)
                continue;

            audioDevices.Add(new AudioDeviceItem
            {
                Description = device.Description ?? "Unknown Device",
                Module = "mmdevice",
                DeviceId = device.DeviceIdentifier
            });
        }

        // GroupBy keeps groups in order of first appearance, so the default entry and the first
        // device with each description survive and later duplicates by name are dropped.
        var uniqueDevices = audioDevices
            .GroupBy(d => d.Description)
            .Select(g => g.First())
            .ToList();

        audioDevices.Clear();
        foreach (var device in uniqueDevices)
        {
            audioDevices.Add(device);
        }

        return audioDevices;
    }

    /// <summary>
    /// A null device returns Ok(false) without any change. The device is stored before switching,
    /// so a later media load applies it even if this call fails.
    /// </summary>
    public async Task<ResultWrapper<bool>> SetAudioDevice(AudioDeviceItem value)
    {
        if (value == null!)
            return ResultWrapper<bool>.Ok(false);

        try
        {
            _selectedAudioDevice = value;
            // Playing state and position are captured before StopAsync so that both players can be
            // restarted at the same point. StopAsync's timeout result is ignored.
            var wasPlaying = MediaPlayer.IsPlaying;
            var position = _mediaPlayer.Position;

            if (wasPlaying)
            {
                await StopAsync();
            }

            ApplySelectedAudioDevice();

            // Playback restarts on the thread pool without being awaited, so the returned result
            // does not reflect whether playback resumed. Both players go back to where they were.
            if (wasPlaying)
            {
                _ = Task.Run(() => { _mediaPlayer.Play(); _mediaPlayer.Position = position; });
                _ = Task.Run(() => { _miniPlayer.Play(); _miniPlayer.Position = position; EnforceMiniPlayerSilence(); });
            }

            return ResultWrapper<bool>.Ok(true);
        }
        catch (Exception ex)
        {
            // Failures from stopping or applying the device become a Fail result with a
            // user-facing message instead of an exception.
            _logger.LogError(ex, "Could not switch audio device: {Device}", value.Description);
            return ResultWrapper<bool>.Fail("Unable to switch audio device. Please try selecting a different device.");
        }
    }

    /// <summary>
    /// The output module is changed only when the device names one; a null DeviceId is sent as an
    /// empty string.
    /// </summary>
    private void ApplySelectedAudioDevice()
    {
        if (_selectedAudioDevice == null) return;

        if (!string.IsNullOrWhiteSpace(_selectedAudioDevice.Module))
            _mediaPlayer.SetAudioOutput(_selectedAudioDevice.Module);

        _mediaPlayer.SetOutputDevice(_selectedAudioDevice.DeviceId ?? string.Empty);
    }

    private void EnforceMiniPlayerSilence()
    {
        _miniPlayer.SetAudioOutput("dummy");
        _miniPlayer.Volume = 0;
    }

    private CancellationTokenSource? _volumeReapplyCts;

    /// <summary>
    /// Cancels, disposes and clears the token source, so that a second call does nothing.
    /// </summary>
    private void CancelVolumeReapply()
    {
        _volumeReapplyCts?.Cancel();
        _volumeReapplyCts?.Dispose();
        _volumeReapplyCts = null;
    }

    /// <summary>
    /// Any earlier loop is cancelled first, so at most one re-apply loop runs at a time.
    /// </summary>
    private void ScheduleVolumeReapply()
    {
        CancelVolumeReapply();
        _volumeReapplyCts = new CancellationTokenSource();
        var ct = _volumeReapplyCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // The delays are cumulative targets: each wait is the difference from the previous
                // one (50, 50, 150, 250 ms), so checks land 50, 100, 250 and 500 ms after Playing.
                int[] delays = [50, 100, 250, 500];
                int previous = 0;
                foreach (var delayMs in delays)
                {
                    await Task.Delay(delayMs - previous, ct).ConfigureAwait(false);
                    previous = delayMs;
                    if (ct.IsCancellationRequested || _disposed)
                        return;
                    // Reads Volume fresh on each pass, so later SetVolume calls are honoured. For
                    // example, 79.6 rounds to 80, is clamped to MaxVolumeSliderValue, and is
                    // written only if VLC reports something else.
                    var targetVolume = (int)Math.Clamp(Math.Round(Volume), 0, _appSettings.MaxVolumeSliderValue);
                    if (_mediaPlayer.Volume != targetVolume)
                        _mediaPlayer.Volume = targetVolume;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }, ct);
    }

    /// <summary>
    /// The cast truncates, so a Volume of 79.6 is written as 79. Errors are logged rather than
    /// thrown because this runs from the Playing event.
    /// </summary>
    public void ApplyCurrentVolume()
    {
        try
        {
            _mediaPlayer.Volume = (int)Volume;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply the current VLC volume.");
        }
    }

    /// <summary>
    /// Does nothing when no Media is loaded. Both players are started on the thread pool and the
    /// call returns immediately.
    /// </summary>
    public void Play()
    {
        if (_mediaPlayer.Media != null)
        {
            _ = Task.Run(() =>
            {
                _mediaPlayer.Play();
                _miniPlayer.Play();
            });
        }
    }

    /// <summary>
    /// Queued even when nothing is loaded; the call returns before VLC has paused.
    /// </summary>
    public void Pause()
    {
        _ = Task.Run(() =>
        {
            _mediaPlayer.Pause();
            _miniPlayer.Pause();
        });
    }

    /// <summary>
    /// Returns true at once if the main player is already Stopped or NothingSpecial. Otherwise it
    /// waits for the main player's Stopped event and returns false if timeoutMs passes first. The
    /// companion player's stop is not waited on.
    /// </summary>
    public async Task<bool> StopAsync(int timeoutMs = 2000)
    {
        if (_mediaPlayer.State == VLCState.Stopped || _mediaPlayer.State == VLCState.NothingSpecial)
            return true;

        // Continuations run asynchronously so that the awaiting code does not resume inside the
        // VLC event callback that completes this source.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        EventHandler<EventArgs>? handler = null;
        handler = (_, _) =>
        {
            _mediaPlayer.Stopped -= handler;
            tcs.TrySetResult(true);
        };

        // The one-shot handler is attached before Stop is issued, so a fast Stopped event cannot
        // be missed.
        _mediaPlayer.Stopped += handler;

        _ = Task.Run(() => _mediaPlayer.Stop());
        _ = Task.Run(() => _miniPlayer.Stop());

        using var timeoutCts = new CancellationTokenSource();
        var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, timeoutCts.Token));

        // Cancels the delay task when the stop won the race.
        timeoutCts.Cancel();

        if (completedTask != tcs.Task)
        {
            // On timeout the handler is removed here, because it removes itself only when Stopped
            // fires.
            _mediaPlayer.Stopped -= handler;
        }

        return completedTask == tcs.Task;
    }

    public async Task<ResultWrapper<bool>> SetMediaSource(Uri source)
    {
        await _loadingLock.WaitAsync();

        try
        {
            // Stop calls are awaited here, unlike in StopAsync, so the old Media is no longer
            // playing when it is disposed.
            if (_mediaPlayer.IsPlaying)
            {
                await Task.Run(() => _mediaPlayer.Stop());
            }

            if (_miniPlayer.IsPlaying)
            {
                await Task.Run(() => _miniPlayer.Stop());
            }

            _mediaPlayer.Media?.Dispose();
            _miniPlayer.Media?.Dispose();

            return await Task.Run(async () =>
            {
                var media = new Media(_libVLC, source);
                media.AddOption(":hwdec=auto");
                // Both players are assigned the same Media instance, so they decode the same
                // source.
                _mediaPlayer.Media = media;

                _miniPlayer.Media = media;
                EnforceMiniPlayerSilence();

                // The selected device is re-applied on every load, so a device chosen earlier is
                // used for the new media.
                ApplySelectedAudioDevice();

                // VLC's own mouse and keyboard handling on the video surface is turned off.
                _mediaPlayer.EnableMouseInput = false;
                _mediaPlayer.EnableKeyInput = false;

                // File URIs use local parsing and other URIs use network parsing. FetchLocal is
                // added in both cases. A failed parse fails the load; the duration is read only
                // after parsing.
                var parseOptions = source.IsFile ? MediaParseOptions.ParseLocal : MediaParseOptions.ParseNetwork;
                if (await media.Parse(parseOptions | MediaParseOptions.FetchLocal) == MediaParsedStatus.Failed)
                    throw new InvalidOperationException("VLC could not parse the media.");

                // Set only after a successful parse. A change triggers MediaDurationChangedMessage
                // through the property setter.
                MediaDuration = GetMediaDuration();

                return ResultWrapper<bool>.Ok(true);
            });
        }
        catch (Exception ex)
        {
            // Any exception, including a parse failure, becomes a Fail result; the lock is
            // released in finally either way.
            _logger.LogError(ex, "Failed to set media source: {Source}", source);
            return ResultWrapper<bool>.Fail("Unable to load the media file. The file may be corrupted or in an unsupported format.");
        }
        finally
        {
            _loadingLock.Release();
        }
    }

    /// <summary>
    /// Returns 0 when no Media is loaded; otherwise it returns the value VLC reports for the
    /// current Media.
    /// </summary>
    public long GetMediaDuration()
    {
        var duration = 0L;
        if (_mediaPlayer.Media != null)
        {
            duration = _mediaPlayer.Media.Duration;
        }
        return duration;
    }

    /// <summary>
    /// Takes a percentage and coalesces rapid calls: while one seek runs, later calls only
    /// overwrite _pendingPosition and return at once. For example, calls with 10, 20 and 30 during
    /// a busy seek apply 10 and then only 30.
    /// </summary>
    public async Task SeekAsync(float position)
    {
        _pendingPosition = position / 100f;

        if (_isBusySeeking) return;

        _isBusySeeking = true;
        try
        {
            while (_pendingPosition.HasValue)
            {
                var targetPosition = _pendingPosition.Value;
                // Cleared before the seek so that any position arriving during it starts another
                // pass of the loop.
                _pendingPosition = null;

                await Task.Run(() =>
                {
                    _mediaPlayer.Position = targetPosition;
                    _miniPlayer.Position = targetPosition;
                });

                // A short gap between applied seeks before picking up the newest pending position.
                await Task.Delay(10);
            }
        }
        finally
        {
            _isBusySeeking = false;
        }
    }

    /// <summary>
    /// For example, 150 with a MaxVolumeSliderValue of 100 stores 100. IsMuted follows from the
    /// value, so setting 0 counts as muted. VLC receives the truncated int on the thread pool.
    /// </summary>
    public void SetVolume(double volume)
    {
        volume = Math.Clamp(volume, 0, _appSettings.MaxVolumeSliderValue);

        Volume = volume;
        IsMuted = volume == 0;

        _ = Task.Run(() => _mediaPlayer.Volume = (int)volume);
    }

    /// <summary>
    /// Does nothing when already muted, so _previousVolume is not overwritten with 0.
    /// </summary>
    public void Mute()
    {
        if (IsMuted) return;
        _previousVolume = Volume;
        SetVolume(0);
    }

    public void Unmute()
    {
        if (!IsMuted) return;
        SetVolume(_previousVolume);
    }

    private bool _scrubbingMuted;
    private bool _isBusySeeking;
    private float? _pendingPosition;

    /// <summary>
    /// If already muted, nothing is recorded, so UnmuteAfterScrubbing leaves the user's mute in
    /// place. Otherwise the flag marks that this mute belongs to scrubbing.
    /// </summary>
    public void MuteForScrubbing()
    {
        if (_isMuted) return;
        _scrubbingMuted = true;
        _previousVolume = Volume;
        IsMuted = true;
        SetVolume(0);
    }

    public void UnmuteAfterScrubbing()
    {
        if (!_scrubbingMuted) return;
        _scrubbingMuted = false;
        IsMuted = false;
        // Falls back to 80 when the saved volume was 0.
        SetVolume(_previousVolume > 0 ? _previousVolume : 80);
    }

    /// <summary>
    /// Cancels the volume loop before detaching handlers and disposing the players, so the loop
    /// sees a cancelled token. A second call returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        CancelVolumeReapply();

        _mediaPlayer.Playing -= OnMediaPlayerPlaying;
        _mediaPlayer.Paused -= OnMediaPlayerPaused;
        _mediaPlayer.EncounteredError -= OnMediaPlayerEncounteredError;
        _mediaPlayer.NothingSpecial -= OnMediaPlayerNothingSpecial;
        _mediaPlayer.EndReached -= OnMediaPlayerEndReached;
        _mediaPlayer.Stopped -= OnMediaPlayerStopped;
        _mediaPlayer.Opening -= OnMediaPlayerOpening;
        _mediaPlayer.PositionChanged -= OnMediaPlayerPositionChanged;

        _messenger.UnregisterAll(this);

        // Both players are stopped only when the main one reports it is playing.
        if (_mediaPlayer.IsPlaying)
        {
            _mediaPlayer.Stop();
            _miniPlayer.Stop();
        }

        _mediaPlayer.Media?.Dispose();
        _mediaPlayer.Dispose();
        _loadingLock.Dispose();
        _miniPlayer.Dispose();

        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Warms the VLC decoder: starts playback if needed and pauses it again,
    /// polling until VLC reports <see cref="VLCState.Paused"/> or the timeout expires.
    /// </summary>
    public async Task<bool> PlayThenPauseAsync(int timeoutMs = 2000, CancellationToken ct = default)
    {
        if (_mediaPlayer.Media == null)
            return false;

        var timeout = TimeSpan.FromMilliseconds(timeoutMs);
        var stopwatch = Stopwatch.StartNew();

        // Polls every 50 ms and acts on the observed state: Paused returns true, Error or Ended
        // returns false, idle states start both players, and active states pause both. For
        // example, Stopped leads to Play, the next poll sees Playing and issues Pause, and a later
        // poll sees Paused.
        while (stopwatch.Elapsed < timeout)
        {
            if (_disposed || ct.IsCancellationRequested)
                return false;

            VLCState state;
            // State reads are guarded because Dispose may run while this loop is waiting.
            try { state = _mediaPlayer.State; }
            catch (ObjectDisposedException) { return false; }

            if (state == VLCState.Paused)
            {
                return true;
            }

            if (state == VLCState.Error || state == VLCState.Ended)
            {
                return false;
            }

            if (state == VLCState.NothingSpecial || state == VLCState.Stopped)
            {
                _ = Task.Run(() => _mediaPlayer.Play(), CancellationToken.None);
                _ = Task.Run(() => _miniPlayer.Play(), CancellationToken.None);
            }
            else if (state == VLCState.Playing || state == VLCState.Buffering || state == VLCState.Opening)
            {
                _ = Task.Run(() => _mediaPlayer.Pause(), CancellationToken.None);
                _ = Task.Run(() => _miniPlayer.Pause(), CancellationToken.None);
            }

            try { await Task.Delay(50, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
        }

        // After the timeout the state is checked once more, so a pause that landed during the last
        // delay still counts.
        if (_disposed || ct.IsCancellationRequested)
            return false;

        try
        {
            return _mediaPlayer.State == VLCState.Paused;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
