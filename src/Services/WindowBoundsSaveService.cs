/*
 * Debounces saving of a window's bounds: each QueueSave stores the latest rectangle and restarts a
 * 500 ms timer. When the timer fires, only the last rectangle of a burst is copied into the user
 * settings. FlushNow and Dispose write any pending rectangle at once.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

public sealed class WindowBoundsSaveService : IWindowBoundsSaveService, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<WindowBoundsSaveService> _logger;
    private readonly DispatcherTimer _timer;
    private Rect? _pendingBounds;
    private bool _disposed;

    public WindowBoundsSaveService(ISettingsService settingsService, ILogger<WindowBoundsSaveService> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += OnTimerTick;
    }

    public void QueueSave(Rect bounds)
    {
        if (_disposed)
        {
            return;
        }

        _pendingBounds = bounds;
        // Stopping then starting resets the countdown, so calls 200 ms apart keep postponing the
        // write until 500 ms pass with no new call.
        _timer.Stop();
        _timer.Start();
    }

    public void FlushNow()
    {
        if (_disposed)
        {
            return;
        }

        _timer.Stop();
        PersistPending();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        // Writing after stopping the timer keeps a change queued within the last 500 ms from being
        // lost.
        PersistPending();
        _logger.LogDebug("WindowBoundsSaveService disposed.");
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        _timer.Stop();
        PersistPending();
    }

    private void PersistPending()
    {
        // A null value means nothing was queued since the last write.
        if (_pendingBounds is not { } bounds)
        {
            return;
        }

        // Clearing the value before copying means each queued rectangle is written at most once.
        _pendingBounds = null;
        _settingsService.USettings.PresentationWindowParameters.Left = bounds.Left;
        _settingsService.USettings.PresentationWindowParameters.Top = bounds.Top;
        _settingsService.USettings.PresentationWindowParameters.Width = bounds.Width;
        _settingsService.USettings.PresentationWindowParameters.Height = bounds.Height;
    }
}
