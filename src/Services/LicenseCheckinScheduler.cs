using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace MiteZo.Services;

/// <summary>
/// Runs the licence check-in on a schedule. Applies a move or a pending revocation the
/// moment the presentation window goes down.
/// </summary>
public sealed class LicenseCheckinScheduler : IDisposable
{
    /// <summary>
    /// Delay before the first check-in after <see cref="Start"/>.
    /// </summary>
    internal static readonly TimeSpan DefaultStartDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Counted after each check-in finishes, so the period grows by the time each check-in takes.
    /// </summary>
    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(24);

    private readonly ILicenseService _license;
    private readonly IWindowService _windows;
    private readonly ILogger<LicenseCheckinScheduler> _logger;
    private readonly TimeSpan _startDelay;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _stop = new();
    private string? _lastCheckedKey;
    private bool _started;
    private bool _checking;

    public LicenseCheckinScheduler(
        ILicenseService license,
        IWindowService windows,
        ILogger<LicenseCheckinScheduler> logger)
        : this(license, windows, logger, DefaultStartDelay, DefaultInterval)
    {
    }

    internal LicenseCheckinScheduler(
        ILicenseService license,
        IWindowService windows,
        ILogger<LicenseCheckinScheduler> logger,
        TimeSpan startDelay,
        TimeSpan interval)
    {
        _license = license;
        _windows = windows;
        _logger = logger;
        _startDelay = startDelay;
        _interval = interval;
    }

    public void Start()
    {
        // Start is one-shot: a second call would attach the handlers twice and run a second loop.
        if (_started)
            return;

        _started = true;
        _windows.PropertyChanged += OnWindowPropertyChanged;
        // A newly entered key is checked in right away, not on whatever is left of the interval.
        _license.LicenseChanged += OnLicenseChanged;
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            // Cancelling during either delay raises OperationCanceledException, which ends the
            // loop quietly.
            await Task.Delay(_startDelay, _stop.Token);
            while (!_stop.IsCancellationRequested)
            {
                // CheckInNowAsync catches its own failures, so one failed check-in does not end
                // the schedule.
                await CheckInNowAsync();
                await Task.Delay(_interval, _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License check-in schedule stopped unexpectedly.");
        }
    }

    internal async Task CheckInNowAsync()
    {
        // Nothing to report without a licence, a legacy licence, a pending release or a revocation.
        if (_checking || (_license.CurrentLicense is null && !_license.HasLegacyLicense && !_license.HasPendingRelease && !_license.LicenseRevoked))
            return;

        _checking = true;
        try
        {
            // Remember which key this result was for, so a change of key can be told apart
            // from a periodic check.
            _lastCheckedKey = _license.CurrentLicense?.LicenseKey;

            await _license.CheckInAsync(_windows.PresentationWindowIsLive);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License check-in failed.");
        }
        finally
        {
            _checking = false;
        }
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        string? key = _license.CurrentLicense?.LicenseKey;
        // A key equal to the last one checked, ignoring case, is skipped; a null key after removal
        // triggers nothing.
        if (key is not null && !string.Equals(key, _lastCheckedKey, StringComparison.OrdinalIgnoreCase))
            _ = CheckInNowAsync();
    }

    private void OnWindowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the window going down counts; the window coming up or any other property is
        // ignored.
        if (e.PropertyName != nameof(IWindowService.PresentationWindowIsLive) || _windows.PresentationWindowIsLive)
            return;

        // Revocation is applied before any pending move; each flag is read afresh, so either, both
        // or neither may run.
        if (_license.RevocationPending)
            _license.ApplyPendingRevocation();

        if (_license.MovePending)
            _license.ApplyPendingMove();
    }

    public void Dispose()
    {
        // Cancelling first ends any pending delay in RunAsync.
        _stop.Cancel();
        // The handlers were attached only by Start, so they are detached only if it ran.
        if (_started)
        {
            _windows.PropertyChanged -= OnWindowPropertyChanged;
            _license.LicenseChanged -= OnLicenseChanged;
        }
        _stop.Dispose();
    }
}
