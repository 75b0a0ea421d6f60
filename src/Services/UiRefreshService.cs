/*
 * Drives periodic UI refresh from two dispatcher timers and re-raises each timer tick as a public
 * event, one for playback and one for update checks. Start enables whichever timer is not already
 * running and Stop halts both. After Dispose, both calls do nothing because the shared _disposed
 * flag gates them.
 */
using System;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

public sealed class UiRefreshService : IUiRefreshService, IDisposable
{
    private readonly ILogger<UiRefreshService> _logger;
    private readonly DispatcherTimer _playbackTimer;
    private readonly DispatcherTimer _updateCheckTimer;
    private bool _disposed;

    public event EventHandler<PlaybackTickEventArgs>? PlaybackTick;
    public event EventHandler? UpdateCheckTick;

    public UiRefreshService(ILogger<UiRefreshService> logger)
    {
        _logger = logger;
        // 50 ms gives about 20 playback ticks per second.
        _playbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _playbackTimer.Tick += OnPlaybackTick;

        // 3,600,000 ms is one hour between update-check ticks.
        _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3600000) };
        _updateCheckTimer.Tick += OnUpdateCheckTick;
    }
    public void Start()
    {
        if (_disposed)
        {
            return;
        }

        // Checking IsEnabled means a repeated Start leaves an already running timer as it is.
        if (!_playbackTimer.IsEnabled)
        {
            _playbackTimer.Start();
        }

        if (!_updateCheckTimer.IsEnabled)
        {
            _updateCheckTimer.Start();
        }
    }

    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        _playbackTimer.Stop();
        _updateCheckTimer.Stop();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _playbackTimer.Stop();
        // Detaching the handlers removes the timers' references to this service's methods.
        _playbackTimer.Tick -= OnPlaybackTick;
        _updateCheckTimer.Stop();
        _updateCheckTimer.Tick -= OnUpdateCheckTick;
        _logger.LogDebug("UiRefreshService: disposed.");
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        // A fresh, empty args object is created for every tick.
        PlaybackTick?.Invoke(this, new PlaybackTickEventArgs());
    }

    private void OnUpdateCheckTick(object? sender, EventArgs e)
    {
        UpdateCheckTick?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class PlaybackTickEventArgs : EventArgs
{
}
