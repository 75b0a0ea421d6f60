/*
 * Drives the update window through its UpdateState values. CheckUpdate asks the update service
 * whether a newer release exists and sets the state to UpdateAvailable, UpToDate or Error, copying
 * version details for display. DoUpdate starts a download with a fresh cancellation source,
 * reports progress into DownloadPercentage, and drops back to UpdateAvailable on cancellation or
 * failure. CancelDownload and Dispose both cancel through the same downloadCts field, so the
 * source that DoUpdate created last is the one they reach.
 */
using MiteZo.Model;
using MiteZo.Services;
using System.Threading;

namespace MiteZo.ViewModels
{
    public partial class UpdateWindowVM : ObservableObject, IDisposable
    {
        private readonly IUpdateService _updateService;
        private readonly IMessageBoxService _messageBoxService;

        [ObservableProperty]
        private UpdateState currentState;

        [ObservableProperty]
        private string releaseVersion;
        [ObservableProperty]
        private string releaseNotes;
        [ObservableProperty]
        private string appVersion;
        [ObservableProperty]
        private double downloadPercentage;

        /// <summary>
        /// Null until the first DoUpdate; each DoUpdate replaces it with a new source.
        /// </summary>
        private CancellationTokenSource downloadCts;
        public enum UpdateState
        {
            Null, Checking, UpdateAvailable, Downloading, UpToDate, Error
        }
        /// <summary>
        /// Resets the state and progress at once instead of waiting for PerformUpdate to return its
        /// cancelled result.
        /// </summary>
        [RelayCommand]
        public void CancelDownload()
        {
            downloadCts?.Cancel();
            CurrentState = UpdateState.UpdateAvailable;
            DownloadPercentage = 0;
        }
        public UpdateWindowVM(IUpdateService updateService, IMessageBoxService messageBoxService)
        {
            _updateService = updateService;
            _messageBoxService = messageBoxService;
        }

        public async Task CheckUpdate()
        {
            // The previous state is cleared before the service is awaited.
            CurrentState = UpdateState.Null;

            ResultWrapper<bool> result = await _updateService.CheckIfNeedsUpdate();
            // The else further down pairs with this outer Success check; the manifest is read only
            // when an update is available.
            if (result.Success)
                if (result.Data)
                {
                    CurrentState = UpdateState.UpdateAvailable;
                    ReleaseVersion = _updateService.Manifest.ReleaseVersion;
                    ReleaseNotes = _updateService.Manifest.ReleaseNotes;
                    AppVersion = _updateService.AppVersion;
                }
                else
                {
                    AppVersion = _updateService.AppVersion;
                    CurrentState = UpdateState.UpToDate;
                }
            else
            {
                AppVersion = _updateService.AppVersion;
                CurrentState = UpdateState.Error;
            }
        }

        [RelayCommand]
        public async Task DoUpdate()
        {
            // The source from an earlier run is disposed before the new one replaces it.
            downloadCts?.Dispose();
            downloadCts = new CancellationTokenSource();
            CurrentState = UpdateState.Downloading;
            // Marshal downloadProgress callback to SyncContext for thread-safety
            System.Progress<double> downloadProgress =
                new System.Progress<double>(
                    p => DownloadPercentage = p);
            ResultWrapper<bool> result =
                await _updateService.PerformUpdate(
                    downloadProgress,
                    downloadCts.Token);
            // On success nothing here changes the state, so it stays Downloading.
            if (result.IsCancelled)
                CurrentState = UpdateState.UpdateAvailable;
            else if (!result.Success)
            {
                // A failure without a message still gets a generic text for the message box.
                string errorMsg = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "The update appears to have failed. Please try again later."
                    : result.ErrorMessage;

                // Pop the error message box right here on top of the update window
                _messageBoxService.Show(errorMsg, "MiteZo",
                  MessageButtons.Ok,
                  MessageIcon.Error);

                // Revert back to the update screen so they can hit Cancel or Retry
                CurrentState = UpdateState.UpdateAvailable;
            }
        }
        private bool _disposed = false;
        public void Dispose()
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (_disposed) return;

            _disposed = true;
            downloadCts?.Cancel();     // cancel FIRST, before clearing the reference
            downloadCts?.Dispose();
            downloadCts = null;
            GC.SuppressFinalize(this);
        }
    }
}
