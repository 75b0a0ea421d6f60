using MiteZo.Model;
using MiteZo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MiteZo.ViewModels
{
    /// <summary>
    /// State for the main window's license notice bar: the license status text and the
    /// message shown after a license is moved to another computer or revoked.
    /// </summary>
    public partial class LicenseNoticeVM : ObservableObject, IDisposable
    {
        private readonly ILicenseService _licenseService;
        private readonly IMessageBoxService _messageBoxService;

        [ObservableProperty]
        public partial string StatusText { get; set; } = "MiteZo: Unlicensed";

        [ObservableProperty]
        public partial string NoticeText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial Visibility NoticeVisibility { get; set; } = Visibility.Collapsed;

        public LicenseNoticeVM(ILicenseService licenseService, IMessageBoxService messageBoxService)
        {
            // Required, because the constructor subscribes to its LicenseChanged event straight
            // away.
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _messageBoxService = messageBoxService;
            // The service's event holds this view model until Dispose removes the handler.
            _licenseService.LicenseChanged += OnLicenseChanged;
        }

        public void Dispose()
        {
            _licenseService.LicenseChanged -= OnLicenseChanged;
            GC.SuppressFinalize(this);
        }

        private void OnLicenseChanged(object? sender, EventArgs e)
        {
            // LicenseChanged may be raised on any thread, but bound properties must change on the
            // UI thread. With no Application or dispatcher, Refresh runs inline.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Refresh();
            }
            else
            {
                // Queued, not waited on, so the handler returns before Refresh runs.
                dispatcher.BeginInvoke(new Action(Refresh));
            }
        }

        internal void Refresh()
        {
            // A license object with a display name takes precedence. IsLicensed without one gives
            // the generic licensed text.
            StatusText = _licenseService.CurrentLicense is { } license
                ? $"Licensed to {license.DisplayName}"
                : _licenseService.IsLicensed ? "MiteZo: Licensed" : "MiteZo: Unlicensed";

            // A revoked notice wins over a moved notice when both are pending.
            if (_licenseService.RevokedNoticePending)
            {
                NoticeText = "This MiteZo license has been revoked by PrilaNo, so MiteZo is now the free version. Please contact PrilaNo if you think this is a mistake.";
            }
            // A move-away notice only applies while unlicensed: re-opening a license on
            // this computer means MiteZo is no longer signed out.
            else if (!_licenseService.IsLicensed && _licenseService.MovedNoticePending)
            {
                NoticeText = LicenseWindowVM.MovedAwayText(_licenseService);
            }
            else
            {
                NoticeText = string.Empty;
            }
            // The notice bar shows only when some notice text was chosen above.
            NoticeVisibility = NoticeText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        [RelayCommand]
        private void Dismiss()
        {
            // One notice is acknowledged per click, checked in the same order as Refresh. A moved
            // notice pending behind a revoked one therefore appears after this refresh.
            if (_licenseService.RevokedNoticePending)
            {
                _licenseService.AcknowledgeRevokedNotice();
            }
            else if (_licenseService.MovedNoticePending)
            {
                _licenseService.AcknowledgeMovedNotice();
            }

            Refresh();
        }

        #region Opening license files

        /// <summary>
        /// True when the path names an .mitezo-license file.
        /// </summary>
        internal static bool IsLicenseFile(string path)
        {
            // Checks the name only, ignoring case. Null or empty returns false, and the file's
            // contents are not read.
            return !string.IsNullOrEmpty(path) &&
                   path.EndsWith(".mitezo-license",
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens a license file passed on the command line (for example by double-clicking
        /// an .mitezo-license file), asking first when MiteZo is already licensed.
        /// </summary>
        internal async Task OpenLicenseFromFileAsync(string path)
        {
            // Either a license object or the IsLicensed flag counts as already licensed and needs
            // confirmation.
            var confirmed = _licenseService.CurrentLicense is not null || _licenseService.IsLicensed;
            if (confirmed)
            {
                // Empty when IsLicensed is true but there is no license object to name.
                var existing = _licenseService.CurrentLicense is { } cur ? $" (licensed to {cur.DisplayName})" : "";
                if (!_messageBoxService.Confirm(
                        $"MiteZo already has a license on this computer{existing}.\n\n" +
                        "Use the license in this file instead?",
                        "Open License File", "Use This License", "Cancel", MessageIcon.Question))
                {
                    return;
                }
            }

            var result = await _licenseService.OpenLicenseFileAsync(path);
            // The first attempt runs without moveToThisComputer. ConfirmMoveAsync gets that result plus a
            // retry that repeats the open with moveToThisComputer: true.
            result = await LicenseWindowVM.ConfirmMoveAsync(_messageBoxService, result,
                () => _licenseService.OpenLicenseFileAsync(path, moveToThisComputer: true));
            // Runs before any message or early return, so the status and notice bar update even
            // when the move was cancelled.
            Refresh();

            if (result.IsCancelled)
            {
                // The user declined to move this license off its other computer.
                return;
            }

            if (result.Success)
            {
                _messageBoxService.Show(
                    $"License file opened. MiteZo is now licensed to {_licenseService.CurrentLicense?.DisplayName}.\n\n" +
                    "Unlimited files in the playlist and unlimited slides are now available.",
                    "MiteZo", MessageButtons.Ok, MessageIcon.Information);
            }
            else
            {
                // Falls back to a generic message when the service gives no error text.
                _messageBoxService.Show(result.ErrorMessage ?? "Could not use the selected license file.",
                    "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            }
        }

        /// <summary>
        /// Shows a message when the saved license file could not be read at startup,
        /// so the user knows why MiteZo is running as the free version.
        /// </summary>
        internal void NotifyIfStartupLicenseIsInvalid()
        {
            // The service decides whether the startup notice is due, so this can be called without
            // checking first.
            if (_licenseService.ShouldShowInvalidStartupNotice)
            {
                _messageBoxService.Show(
                    "Your saved license file could not be used: it has been changed or damaged. " +
                    "MiteZo will continue as the free version.\n\n" +
                    "To fix this, open your saved license file (Help > License Management > Open License File) " +
                    "or activate your license key again.",
                    "MiteZo", MessageButtons.Ok, MessageIcon.Warning);
            }
        }

        #endregion
    }
}
