using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

/// <summary>
/// Owns cursor auto-hide state and idle timer.
/// Splits into two driven inputs from the view — pointer activity (mouse moved) and
/// pointer presence (mouse left the area). The service combines both signals
/// internally to decide whether to show or hide.
/// </summary>
public sealed class CursorAutoHideService : ObservableObject, ICursorAutoHideService
{
    private readonly DispatcherTimer _timer;
    private readonly ILogger<CursorAutoHideService> _logger;

    private bool _isPointerActive = true;
    private Cursor _currentCursor = Cursors.Arrow;
    private bool _disposed;

    public CursorAutoHideService(ILogger<CursorAutoHideService> logger)
    {
        _logger = logger;
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += OnTimerTick;
        // Starting here hides the pointer after one second even if no mouse move ever arrives.
        _timer.Start();
    }

    public bool IsPointerActive
    {
        get => _isPointerActive;
        private set => SetProperty(ref _isPointerActive, value);
    }

    public Cursor CurrentCursor
    {
        get => _currentCursor;
        private set => SetProperty(ref _currentCursor, value);
    }

    public void OnMouseMove()
    {
        // The check avoids raising a property change on every mouse move while the arrow is
        // already showing.
        if (!ReferenceEquals(CurrentCursor, Cursors.Arrow))
        {
            CurrentCursor = Cursors.Arrow;
        }
        IsPointerActive = true;
        // Stop then Start restarts the one-second countdown, so the pointer hides only after a
        // full second with no movement.
        _timer.Stop();
        _timer.Start();
    }

    public void OnMouseLeave()
    {
        _timer.Stop();
        CurrentCursor = Cursors.None;
        IsPointerActive = false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        _logger.LogDebug("CursorAutoHideService disposed.");
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        CurrentCursor = Cursors.None;
        IsPointerActive = false;
        // The timer stops once the pointer is hidden and stays stopped until the next OnMouseMove
        // starts it again.
        _timer.Stop();
    }
}
