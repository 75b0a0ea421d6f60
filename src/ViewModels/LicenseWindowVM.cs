/*
 * Backs a license management window. It reads license state from the license service and turns it
 * into display text, enabled flags and visibilities, and it runs commands to activate a key, open
 * or save a license file, remove the license and open the purchase page. The key and file commands
 * pass the service result through ConfirmMoveAsync and stop silently on cancel. The key, file and
 * remove commands show an error box on failure, and on success call RefreshLicenseDisplay and then
 * BroadcastLicenseState, so this window and other messenger listeners see the new state.
 * ConfirmMoveAsync and MovedAwayText are static and get their dependencies as arguments.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using MiteZo.Services;
using MiteZo.Model;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
namespace MiteZo.ViewModels
{
    public partial class LicenseWindowVM : ObservableObject
    {
        // Services
        private readonly ILicenseService _licenseService;
        private readonly IMessageBoxService _messageBoxService;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        private readonly IMessenger _messenger;
        private readonly IExternalLinkService _externalLinkService;
        private readonly ILogger<LicenseWindowVM> _logger;

        /// <summary>
        /// Read from the service on each access; used both to open the browser and in the fallback
        /// message that shows the address when the browser can't be opened.
        /// </summary>
        public string PurchaseLicenseUrl => _licenseService.PurchaseLicenseUrl;

        // Observable properties
        [ObservableProperty]
        private bool removeLicenseEnabled;

        [ObservableProperty]
        private Visibility licenseKeyInputVisibility;

        [ObservableProperty]
        private Visibility licenseNoteVisibility;

        [ObservableProperty]
        private bool saveLicenseFileEnabled;

        [ObservableProperty]
        private Visibility purchaseLinkVisibility;

        /// <summary>
        /// These defaults match the unlicensed wording, but the constructor's call to
        /// RefreshLicenseDisplay sets every display property before the window can bind to it.
        /// </summary>
        [ObservableProperty]
        private string licensedToText = "Not licensed";

        [ObservableProperty]
        private string currentLicenseKeyText = "License Key: (none)";

        [ObservableProperty]
        private string currentLicenseStatusText = "Status: Not licensed";

        [ObservableProperty]
        private string licenseWarningText = string.Empty;

        [ObservableProperty]
        private Visibility licenseWarningVisibility = Visibility.Collapsed;

        /// <summary>
        /// Bound to the key input box; cleared after a successful activation or removal.
        /// </summary>
        [ObservableProperty]
        private string licenseKey = string.Empty;

        [ObservableProperty]
        private bool activateLicenseEnabled = true;

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseWindowVM(
            ILicenseService licenseService,
            IMessageBoxService messageBoxService,
            ISettingsService settingsService,
            IDialogService dialogService,
            IMessenger messenger,
            IExternalLinkService externalLinkService,
            ILogger<LicenseWindowVM> logger)
        {
            _licenseService = licenseService;
            _messageBoxService = messageBoxService;
            _settingsService = settingsService;
            _dialogService = dialogService;
            _messenger = messenger;
            _externalLinkService = externalLinkService;
            _logger = logger;

            // Runs before the view binds, so the window first appears with the current license
            // state rather than the field defaults.
            RefreshLicenseDisplay();
        }

        [RelayCommand]
        public async Task ActivateLicense()
        {
            // Copied into a local so that the retry lambda sends the same key even if LicenseKey
            // changes while the move prompt is open.
            string key = LicenseKey;
            ResultWrapper<bool> result = await _licenseService.ActivateLicenseAsync(key);
            // Unless the first result reports the license as in use elsewhere, ConfirmMoveAsync
            // hands it back unchanged; otherwise the result is either the retry with
            // moveToThisComputer or a cancelled result.
            ResultWrapper<bool> adopted = await ConfirmMoveAsync(_messageBoxService, result,
                () => _licenseService.ActivateLicenseAsync(key, moveToThisComputer: true));

            // A declined move prompt ends here with no error box, since the user already chose to
            // stop.
            if (adopted.IsCancelled)
            {
                return;
            }

            if (!adopted.Success)
            {
                // The service's own error text is preferred; the generic connectivity message is
                // shown only when it gives none.
                _messageBoxService.Show(
                    adopted.ErrorMessage ?? "Unable to activate the license key. Please check your internet connection and try again.",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Error);
                return;
            }

            // The key is cleared before the refresh, so the input box is empty if it becomes
            // visible again later.
            LicenseKey = string.Empty;
            RefreshLicenseDisplay();
            // Sent after the refresh, so the broadcast reflects the same service state the window
            // now shows.
            BroadcastLicenseState();

            _messageBoxService.Show(
                "License key accepted.\n\nMiteZo is now unlocked: unlimited files in the playlist and unlimited slides.\n\nTip: click 'Save License File' and keep the file somewhere safe, such as a USB stick or cloud storage. It is all you need to use MiteZo on another computer, even without internet.",
                "MiteZo",
                MessageButtons.Ok,
                MessageIcon.Information);
        }

        [RelayCommand]
        public async Task RemoveLicense()
        {
            // Confirm returns true only for the "Remove License" button; anything else leaves the
            // license untouched.
            bool confirmed = _messageBoxService.Confirm(
                "Remove the license from this computer?\n\nMiteZo will return to the free version on this computer. To use it on another computer, open your saved license file there, or activate your key.",
                "Remove License From This Computer",
                "Remove License",
                "Cancel",
                MessageIcon.Warning);

            if (!confirmed)
            {
                return;
            }

            ResultWrapper<bool> result = await _licenseService.RemoveLicenseAsync();
            if (!result.Success)
            {
                _messageBoxService.Show(
                    result.ErrorMessage ?? "Could not remove the license. Please try again.",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Error);
                return;
            }

            LicenseKey = string.Empty;
            RefreshLicenseDisplay();
            BroadcastLicenseState();

            _messageBoxService.Show(
                "The license has been removed from this computer. MiteZo will continue as the free version.\n\nYou can now use the license on a different computer.",
                "MiteZo",
                MessageButtons.Ok,
                MessageIcon.Information);
        }

        /// <summary>
        /// Picks where to save the current license file, then writes it there, so the same file can
        /// be opened on other computers later (useful without internet access).
        /// </summary>
        [RelayCommand]
        public async Task SaveLicenseFile()
        {
            // A cancelled dialog or a blank path returns without any message.
            ResultWrapper<string> saveResult = await _dialogService.SaveFileDialog(
                "Save License File",
                "MiteZo license file (*.mitezo-license)|*.mitezo-license",
                "MiteZo-license",
                "mitezo-license");

            if (!saveResult.Success || string.IsNullOrWhiteSpace(saveResult.Data))
            {
                return;
            }

            // SaveLicenseFileAsync reports only true or false, so the warning below guesses the
            // reason from HasLegacyLicense.
            if (await _licenseService.SaveLicenseFileAsync(saveResult.Data))
            {
                _messageBoxService.Show(
                    $"License file saved to:\n{saveResult.Data}\n\nKeep this file in a safe place. Open it on any computer to use MiteZo there, without internet, even if the SytevexTech license server is not available.",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Information);
            }
            else
            {
                // A legacy license exists but has no file yet, so the user is told to wait for a
                // connection rather than to activate a key.
                _messageBoxService.Show(
                    _licenseService.HasLegacyLicense
                        ? "Your license file is not ready yet. It is created the next time MiteZo connects to the internet."
                        : "There is no license on this computer to save. Activate a license key first.",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Warning);
            }
        }

        [RelayCommand]
        public async Task OpenLicenseFile()
        {
            // The filter also offers all files, so a license file renamed with another extension
            // can still be picked.
            ResultWrapper<string> openResult = await _dialogService.OpenSingleFileDialog(
                "Open License File",
                "MiteZo license file (*.mitezo-license)|*.mitezo-license|All files (*.*)|*.*",
                "mitezo-license");

            if (!openResult.Success || string.IsNullOrWhiteSpace(openResult.Data))
            {
                return;
            }

            // Kept in a local so the retry after a move confirmation opens the same file.
            string path = openResult.Data;
            ResultWrapper<bool> first = await _licenseService.OpenLicenseFileAsync(path);
            ResultWrapper<bool> adopted = await ConfirmMoveAsync(_messageBoxService, first,
                () => _licenseService.OpenLicenseFileAsync(path, moveToThisComputer: true));

            if (adopted.IsCancelled)
            {
                return;
            }

            // Unlike key activation, LicenseKey is not cleared here because this path never used
            // it.
            if (adopted.Success)
            {
                RefreshLicenseDisplay();
                BroadcastLicenseState();
                _messageBoxService.Show(
                    "License file opened.\n\nMiteZo is now unlocked: unlimited files in the playlist and unlimited slides.",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Information);
                return;
            }

            _messageBoxService.Show(
                adopted.ErrorMessage ?? "Could not use the selected license file.",
                "MiteZo",
                MessageButtons.Ok,
                MessageIcon.Error);
        }

        /// <summary>
        /// Handles the "this license is in use on another computer" case: asks the user to move the
        /// license here, and if they agree, retries the same call with moveToThisComputer set.
        /// Shared by the key-activation and license-file paths.
        /// </summary>
        internal static async Task<ResultWrapper<bool>> ConfirmMoveAsync(
            IMessageBoxService messageBox,
            ResultWrapper<bool> first,
            Func<Task<ResultWrapper<bool>>> retryWithMove)
        {
            // Only an in-use result triggers the prompt; successes and every other failure pass
            // straight through.
            if (!first.IsInUse)
            {
                return first;
            }

            // The service's error text, when present, becomes the prompt text, so the user sees
            // its details about the other computer.
            bool move = messageBox.Confirm(
                first.ErrorMessage ?? "This license is in use on another computer.",
                "License In Use on Another Computer",
                "Move License to This Computer",
                "Cancel",
                MessageIcon.Question);

            // The retry result is returned as is; if it again reports in use, there is no second
            // prompt. Declining returns a cancelled result, which both callers treat as a silent
            // stop.
            return move
                ? await retryWithMove()
                : ResultWrapper<bool>.Cancelled("User cancelled the operation.");
        }

        /// <summary>
        /// Wording that explains how to use MiteZo again on this computer after the license was handed off.
        /// </summary>
        internal static string MovedAwayText(ILicenseService license)
        {
            // A blank MovedTo falls back to the generic wording.
            string where = string.IsNullOrWhiteSpace(license.MovedTo) ? "another computer" : license.MovedTo;
            // Shown in local time as day, abbreviated month and year; when no time is known, the
            // date clause is omitted entirely.
            string when = license.MovedAtUtc is DateTimeOffset moved
                ? $" on {moved.ToLocalTime():d MMM yyyy}"
                : string.Empty;

            return $"This MiteZo license was moved to {where}{when}, so MiteZo is now the free version on this computer. "
                + "To use it here again, open License Management and activate your key or open your license file.";
        }

        [RelayCommand]
        public void OpenPurchasePage()
        {
            if (!_externalLinkService.TryOpenUrl(PurchaseLicenseUrl))
            {
                _messageBoxService.Show(
                    $"Unable to open the web browser. Please visit:\n{PurchaseLicenseUrl}",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Warning);
            }
        }

        /// <summary>
        /// Derives every display property from the service's current state, so it can be called
        /// after any change without tracking what changed.
        /// </summary>
        internal void RefreshLicenseDisplay()
        {
            LicenseFile? file = _licenseService.CurrentLicense;
            bool isLicensed = _licenseService.IsLicensed;
            // Licensed since before license files existed, still waiting for its first online
            // registration to be turned into a file.
            bool legacyLicense = file is null && isLicensed && _licenseService.HasLegacyLicense;
            // A license counts as present if there is a file or a legacy license, which controls
            // removal and key entry below.
            bool hasLicense = file is not null || legacyLicense;

            // Example: with no file, IsLicensed true and HasLegacyLicense true, this gives
            // "Licensed", the earlier-version key text, the waiting status, Remove enabled,
            // Activate and Save disabled, and the key input, note and purchase link hidden.
            LicensedToText = file is not null ? $"Licensed to {file.DisplayName}"
                : legacyLicense ? "Licensed" : "Not licensed";
            CurrentLicenseKeyText = file is not null ? $"License Key: {file.LicenseKey}"
                : legacyLicense ? "License Key: (from an earlier version of MiteZo)" : "License Key: (none)";
            // The legacy check comes first so its waiting message replaces "Status: Active" even
            // though the license is active.
            CurrentLicenseStatusText = legacyLicense ? "Your license file will be ready after MiteZo next connects to the internet."
                : isLicensed ? "Status: Active"
                : "Status: Not licensed";

            // A pending revoke notice shows even while licensed, a known revocation shows only
            // when not licensed, and the moved notice shows only when not licensed and no revoke
            // warning applies.
            if (_licenseService.RevokedNoticePending || (!isLicensed && _licenseService.LicenseRevoked))
            {
                LicenseWarningText = "This license has been revoked by SytevexTech. Please contact SytevexTech if you think this is a mistake.";
            }
            else if (!isLicensed && _licenseService.MovedNoticePending)
            {
                LicenseWarningText = MovedAwayText(_licenseService);
            }
            else
            {
                LicenseWarningText = string.Empty;
            }

            // Visibility follows the text, so an empty warning never leaves a blank banner.
            LicenseWarningVisibility = LicenseWarningText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Remove and Activate are always opposites, so exactly one of the two actions is
            // offered.
            RemoveLicenseEnabled = hasLicense;
            ActivateLicenseEnabled = !hasLicense;
            // Saving needs an actual file; a legacy license alone has nothing to write.
            SaveLicenseFileEnabled = file is not null;

            LicenseKeyInputVisibility = hasLicense ? Visibility.Collapsed : Visibility.Visible;
            LicenseNoteVisibility = hasLicense ? Visibility.Collapsed : Visibility.Visible;
            // Keyed on IsLicensed rather than hasLicense, so a file that is present but not
            // licensed still shows the purchase link.
            PurchaseLinkVisibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;

            _logger.LogDebug("LicenseWindowVM: display refreshed - licensed={Licensed} file={HasFile} legacy={Legacy}",
                isLicensed, file is not null, legacyLicense);
        }

        private void BroadcastLicenseState()
        {
            // Empty when there is no license file, including the legacy case, even if IsLicensed
            // is true.
            string key = _licenseService.CurrentLicense?.LicenseKey ?? string.Empty;
            // The payload is a tuple of the key and IsLicensed, read after the change has
            // completed.
            _messenger.Send(new LicenseStateChangedMessage((key, _licenseService.IsLicensed)));
        }
    }
}
