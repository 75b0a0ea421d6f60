using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

/// <summary>
/// Drives automatic slideshow advancement through a <see cref="Task"/>-based loop
/// instead of <see cref="System.Windows.Threading.DispatcherTimer"/>. The Task loop with
/// <c>ConfigureAwait(false)</c> on its <c>Task.Delay</c> keeps continuations off the
/// dispatcher, so the cost is paid as ThreadPool work instead.
///
/// The service does not know what advancement means — callers pass an async delegate
/// via <see cref="StartAutoPlayAsync"/> and decide what happens on each tick.
/// </summary>
public class AutoPlayService : BaseService<AutoPlayService>, IAutoPlayService
{
    private readonly ISettingsService _settingsService;
    private readonly IPlaylistStateService _playlistStateService;

    private CancellationTokenSource? _cts;
    private Task _loopTask = Task.CompletedTask;
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>
    /// Backing field exposed via <see cref="IsAutoPlaying"/> (1 = playing). Accessed
    /// through <see cref="Volatile"/> so cross-thread reads never observe a stale value.
    /// </summary>
    private int _isAutoPlaying;

    public bool IsAutoPlaying => Volatile.Read(ref _isAutoPlaying) == 1;

    public AutoPlayService(
        ISettingsService settingsService,
        IPlaylistStateService playlistStateService,
        ILogger<AutoPlayService> logger) : base(logger)
    {
        _settingsService = settingsService;
        _playlistStateService = playlistStateService;
    }

    private void SetIsAutoPlaying(bool value)
    {
        Volatile.Write(ref _isAutoPlaying, value ? 1 : 0);
    }

    /// <summary>
    /// Starts the auto-play loop. If auto-play is already running, the call is
    /// ignored — toggle semantics (Start when stopped, Stop when running) belong
    /// to the caller, which reads <see cref="IsAutoPlaying"/> first.
    /// </summary>
    /// <param name="onAdvance">
    /// Async delegate invoked every <c>SlideDuration</c> seconds.
    /// </param>
    /// <param name="cancellationToken">Outer token — the loop also exits when it is cancelled.</param>
    public async Task StartAutoPlayAsync(
        Func<Task> onAdvance,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onAdvance);

        CancellationTokenSource newCts;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Already running — two loops racing on _isAutoPlaying would corrupt the
            // flag and double the advance rate.
            if (_cts is not null || IsAutoPlaying)
            {
                return;
            }

            newCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cts = newCts;
            SetIsAutoPlaying(true);
        }

        CancellationToken token = newCts.Token;

        // The loop and onAdvance both run on the thread pool. A callback that touches UI must
        // marshal to the dispatcher itself.
        _loopTask = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // ConfigureAwait(false) keeps this continuation off the UI dispatcher.
                    await Task.Delay(
                        (int)(Math.Clamp(_playlistStateService.CurrentPlaylist.MediaListFileAttributes.SlideDuration, 0.1, 99) * 1000),
                        token).ConfigureAwait(false);

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    // An exception from onAdvance ends the loop. It is logged below and not
                    // rethrown.
                    await onAdvance().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when StopAutoPlay() cancels the token mid-delay.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AutoPlayService: unexpected error.");
            }
            finally
            {
                lock (_lock)
                {
                    // Only clear _cts and the flag if it is still the same instance we spun up;
                    // a newer StartAutoPlayAsync may already have replaced it.
                    if (ReferenceEquals(_cts, newCts))
                    {
                        _cts = null;
                        SetIsAutoPlaying(false);
                        newCts.Dispose();
                    }
                }
            }
        });

        // The returned task completes when auto-play stops, not when it starts.
        await _loopTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels the in-flight loop. The running task observes the cancellation
    /// during its next <c>Task.Delay</c> and exits cleanly via the
    /// <see cref="OperationCanceledException"/> branch above.
    /// </summary>
    public void StopAutoPlay()
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            // The source is swapped out under the lock, so only one caller cancels and disposes
            // it. Concurrent or repeated stops see null.
            cts = _cts;
            _cts = null;
            SetIsAutoPlaying(false);
        }

        if (cts is null)
        {
            // Already stopped — safe to call repeatedly.
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            cts.Dispose();
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // _disposed is set before stopping, so StartAutoPlayAsync cannot begin a new loop
            // after Dispose.
            _disposed = true;
        }
        StopAutoPlay();
    }
}
