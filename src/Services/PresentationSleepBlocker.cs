/*
 * Keeps system sleep and display shut-off held off while the presentation window is live, using
 * SetThreadExecutionState. Start subscribes to the window service's property changes and syncs
 * once. Each change of PresentationWindowIsLive then calls Update, which makes the native call
 * only when the live state differs from IsBlocking. Dispose unsubscribes and clears an active
 * request. The native call is held as a delegate so the internal constructor can replace it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services
{
    /// <summary>
    /// Keeps Windows awake — and the presentation screen lit — while the presentation window is live.
    /// Uses <c>SetThreadExecutionState</c>.
    /// </summary>
    public sealed class PresentationSleepBlocker : IDisposable
    {
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(ExecutionState flags);

        /// <summary>
        /// The flags passed to SetThreadExecutionState. With Continuous, the request lasts until it
        /// is changed, instead of only resetting the idle timers once.
        /// </summary>
        [Flags]
        internal enum ExecutionState : uint
        {
            SystemRequired = 0x1,
            DisplayRequired = 0x2,
            Continuous = 0x80000000
        }

        private readonly IWindowService _windows;
        private readonly ILogger<PresentationSleepBlocker> _logger;
        private readonly Func<ExecutionState, uint> _setState;
        /// <summary>
        /// Stops repeated Start calls from subscribing twice. It also makes Dispose do nothing if
        /// Start never ran.
        /// </summary>
        private bool _started;

        public bool IsBlocking { get; private set; }

        public PresentationSleepBlocker(IWindowService windows, ILogger<PresentationSleepBlocker> logger)
            : this(windows, logger, SetThreadExecutionState)
        {
        }

        /// <summary>Test seam: injects the execution-state call.</summary>
        internal PresentationSleepBlocker(
            IWindowService windows,
            ILogger<PresentationSleepBlocker> logger,
            Func<ExecutionState, uint> setState)
        {
            _windows = windows;
            _logger = logger;
            _setState = setState;
        }

        public void Start()
        {
            if (_started)
                return;

            _started = true;
            _windows.PropertyChanged += OnWindowPropertyChanged;
            // Syncs at once, so a window that is already live at Start is covered without waiting
            // for a change event.
            Update();
        }

        private void OnWindowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IWindowService.PresentationWindowIsLive))
                Update();
        }

        private void Update()
        {
            var live = _windows.PresentationWindowIsLive;
            // Skips calls that would change nothing. Two live notifications in a row set the state
            // only once.
            if (live == IsBlocking)
                return;

            try
            {
                // Calling with only Continuous clears the prior state.
                var result = live
                    ? _setState(ExecutionState.SystemRequired | ExecutionState.DisplayRequired | ExecutionState.Continuous)
                    : _setState(ExecutionState.Continuous);

                // SetThreadExecutionState returns zero when it fails, and the previous state
                // otherwise.
                if (result == 0)
                {
                    _logger.LogWarning(
                        "Windows did not accept the request to {Action} sleep and screen shut-off.",
                        live ? "prevent" : "allow");
                }
                else
                    _logger.LogInformation(live
                        ? "Presentation live: Windows sleep, screen shut-off and the screen saver are held off."
                        : "Presentation stopped: Windows sleep and screen shut-off allowed again.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not change the Windows sleep setting.");
            }

            // Set even when the call failed or threw. The same request is therefore not retried
            // until the live state flips.
            IsBlocking = live;
        }

        public void Dispose()
        {
            if (!_started)
                return;

            _windows.PropertyChanged -= OnWindowPropertyChanged;

            // Clears the request only if one is held. Errors are ignored because this runs on
            // shutdown.
            if (IsBlocking)
            {
                try { _setState(ExecutionState.Continuous); }
                catch { /* best effort on shutdown */ }
                IsBlocking = false;
            }
        }
    }
}
