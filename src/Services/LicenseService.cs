using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiteZo.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MiteZo.Services;

/// <summary>
/// Holds the licence state for one running app. IsLicensed is set only through SetLicense and
/// LoadLegacyLicenseAsync. Anything that changes what screens should show raises LicenseChanged.
/// </summary>
public class LicenseService : ILicenseService
{
    // Part of every machine hash sent to the license server; changing it changes every hash.
    internal const string MachineHashPrefix = "mitezo-machine-v3";

    // Shown when the license server could not be reached (no internet, server down, unreadable reply).
    // End users must never see raw network exception text or server-side configuration details.
    private const string ActivationUnreachableMessage =
        "Unable to activate the license key right now.\n\n" +
        "Possible reasons:\n" +
        "  • This computer has no internet access.\n" +
        "  • The SytevexTech license server may be down.\n\n" +
        "Please try again later.";

    private readonly ISettingsService _settingsService;
    private readonly AppSettings _appSettings;
    private readonly ILicenseFileValidator _validator;
    private readonly ILicenseFileStore _store;
    private readonly ILicenseTokenStorage _legacyTokens;
    private readonly ILicenseTokenValidator _legacyValidator;
    private readonly ILogger<LicenseService> _logger;
    private readonly HttpClient _httpClient;

    private string? _legacyKey;                  // key from an earlier MiteZo, pending exchange
    private LicenseFile? _revokedFile;           // a signed license we were told to stop using, kept so
                                                 //  we can check whether the server reverses that later

    public int FreePlaylistLimit => _appSettings.PlaylistLimit;
    public bool IsLicensed { get; private set; }
    public LicenseFile? CurrentLicense { get; private set; }
    public bool ShouldShowInvalidStartupNotice { get; private set; }

    /// <summary>Page where a license can be bought.</summary>
    public string PurchaseLicenseUrl => _appSettings.LicensePurchaseUrl;

    public bool RevocationPending { get; private set; }
    public bool RevokedNoticePending { get; private set; }
    public bool HasLegacyLicense => _legacyKey is not null;
    public bool HasPendingRelease { get; private set; }
    public bool LicenseRevoked => _revokedFile is not null;
    public bool MovePending { get; private set; }
    public bool MovedNoticePending { get; private set; }
    public DateTimeOffset? MovedAtUtc { get; private set; }

    public event EventHandler? LicenseChanged;

    internal string MachineId { get; }

    public IReadOnlyList<LicenseMachineInfo> InUseMachines { get; private set; } = Array.Empty<LicenseMachineInfo>();
    public string MovedTo { get; private set; } = string.Empty;

    public LicenseService(
        ISettingsService settingsService,
        AppSettings appSettings,
        ILicenseFileValidator validator,
        ILicenseFileStore store,
        ILicenseTokenStorage legacyTokens,
        ILicenseTokenValidator legacyValidator,
        ILogger<LicenseService> logger)
        : this(settingsService, appSettings, validator, store, legacyTokens, legacyValidator, logger, new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, null)
    {
    }

    /// <summary>
    /// Constructor that takes the HTTP client and an optional fixed machine ID; when no machine ID
    /// is given it is built from this computer.
    /// </summary>
    internal LicenseService(
        ISettingsService settingsService,
        AppSettings appSettings,
        ILicenseFileValidator validator,
        ILicenseFileStore store,
        ILicenseTokenStorage legacyTokens,
        ILicenseTokenValidator legacyValidator,
        ILogger<LicenseService> logger,
        HttpClient httpClient,
        string? machineId)
    {
        _settingsService = settingsService;
        _appSettings = appSettings;
        _validator = validator;
        _store = store;
        _legacyTokens = legacyTokens;
        _legacyValidator = legacyValidator;
        _logger = logger;
        _httpClient = httpClient;
        // A fixed machine ID skips the registry read entirely. The value is fixed for the object's
        // lifetime, so every hash it builds is stable.
        MachineId = machineId ?? BuildMachineId();
    }

    public async Task InitializeAsync()
    {
        // Reset first so a notice from an earlier call cannot survive a successful load.
        ShouldShowInvalidStartupNotice = false;

        try
        {
            // A failed state read only loses the pending-release and moved-notice flags. The
            // licence file is still loaded after it.
            try
            {
                var savedState = await _store.LoadStateAsync();
                HasPendingRelease = savedState.PendingReleaseKeys.Count > 0;
                if (savedState.MovedNoticeTo is not null)
                {
                    MovedNoticePending = true;
                    MovedTo = savedState.MovedNoticeTo;
                    MovedAtUtc = savedState.MovedNoticeAtUtc;
                }
            }
            catch (Exception stateEx)
            {
                _logger.LogWarning(stateEx, "Could not read the license state.");
            }

            var content = await _store.LoadLicenseTextAsync();
            // Only with no licence file on disk is an earlier MiteZo licence considered. A
            // present but invalid or revoked file never falls back to it.
            if (content is null)
            {
                SetLicense(null);
                await LoadLegacyLicenseAsync();
                return;
            }

            var result = _validator.Read(content);
            var state = await _store.LoadStateAsync();
            // A correctly signed file still stays unused when its key is in the saved revoked
            // list. The offline check alone cannot override a server revocation.
            if (result.IsValid && !IsRevoked(state, result.File!.LicenseKey))
            {
                SetLicense(result.File);
                _logger.LogInformation("License file verified offline.");
            }
            else
            {
                SetLicense(null);
                if (result.IsValid)
                {
                    // A genuine license, but the server at the last check-in said it was no
                    // longer in use. We remember the signed file: the next online check-in
                    // asks again, so a revocation undone on the server takes effect without
                    // the customer having to re-enter anything.
                    _revokedFile = result.File;
                    _logger.LogWarning("The saved license file is revoked; it will be checked again at the next online check-in.");
                }
                else
                {
                    // The file is damaged, tampered with, or not a licence at all: say so once
                    // and ask for a new one.
                    ShouldShowInvalidStartupNotice = true;
                    _logger.LogWarning("The saved license file is not usable ({Reason}).", result.Problem.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while loading leaves the app in the free version instead of stopping
            // startup.
            _logger.LogWarning(ex, "Could not load the license at startup; running unlicensed.");
            SetLicense(null);
        }
    }

    private async Task LoadLegacyLicenseAsync()
    {
        var state = await _store.LoadStateAsync();

        SignedLicenseToken? token = null;
        // An unreadable token is treated the same as no token. The settings key below is then the
        // only fallback.
        try { token = await _legacyTokens.LoadAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not read the old license token."); }

        // The token must verify against this computer's MachineId, so a token copied from another
        // computer does not license this one.
        if (token is not null && !string.IsNullOrWhiteSpace(token.LicenseKey) &&
            _legacyValidator.Verify(token, MachineId))
        {
            // Keys are compared and stored trimmed and upper-case, the same form
            // ActivateLicenseAsync sends to the server.
            var key = token.LicenseKey.Trim().ToUpperInvariant();
            if (IsRevoked(state, key)) return;

            _legacyKey = key;
            IsLicensed = true;
            LicenseChanged?.Invoke(this, EventArgs.Empty);
            _logger.LogInformation(
                "License from an earlier MiteZo (token v{Version}) verified offline; it will be exchanged for a license file at the next online check-in.",
                token.Version);
            return;
        }

        var settingsKey = _settingsService.USettings.LicenseKey?.Trim().ToUpperInvariant() ?? string.Empty;
        // A settings key without a valid token does not set IsLicensed. It is only queued for
        // exchange, and the server decides at the next check-in.
        if (settingsKey.Length > 0 && !IsRevoked(state, settingsKey))
        {
            _legacyKey = settingsKey;
            _logger.LogInformation("A license key from an earlier MiteZo is stored without a valid token; it will be checked with the license server at the next online check-in.");
        }
    }

    /// <summary>
    /// Exchanges a key from an earlier MiteZo for a license file at a check-in. A new file
    /// is saved and the earlier license is deleted; a key the server calls revoked is recorded
    /// as revoked (and the free version takes over if that earlier licence was the one in use).
    /// </summary>
    private async Task ConvertLegacyLicenseAsync(bool presentingLive)
    {
        var key = _legacyKey!;
        // Sent as a normal activation with move: false. The exchange never takes the key from
        // another computer.
        var outcome = await RequestLicenseFileAsync(key, move: false);

        if (outcome.Success)
        {
            await _store.SaveLicenseAsync(outcome.File!);
            await ClearLegacyLicenseAsync();
            SetLicense(outcome.File);
            _logger.LogInformation("License from an earlier MiteZo exchanged for a license file.");
            return;
        }

        if (outcome.Revoked)
        {
            var state = await _store.LoadStateAsync();
            // Saved even when the key was already listed, so the state file is written on every
            // revoked reply.
            if (!IsRevoked(state, key)) state.RevokedKeys.Add(key);
            await _store.SaveStateAsync(state);

            if (!IsLicensed)
            {
                // Not running licensed - the earlier token was already being refused locally.
                await ClearLegacyLicenseAsync();
                return;
            }

            // While presenting live, only raise the event and leave the switch to the free version
            // to ApplyPendingRevocation later.
            RevocationPending = true;
            if (presentingLive) LicenseChanged?.Invoke(this, EventArgs.Empty);
            else ApplyPendingRevocation();
            return;
        }

        // Any other refusal, including the key being in use elsewhere, keeps _legacyKey, so the
        // exchange is tried at every check-in.
        _logger.LogInformation("License from an earlier MiteZo not exchanged yet; will retry.");
    }

    private async Task ClearLegacyLicenseAsync()
    {
        _legacyKey = null;
        try { await _legacyTokens.DeleteAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete the old license token."); }

        var s = _settingsService.USettings;
        // Settings are written only when one of the three values is set, which avoids a save on
        // every call.
        if (!string.IsNullOrEmpty(s.LicenseKey) || s.LicenseServerSyncPending || s.LicenseInvalidNoticeShown)
        {
            s.LicenseKey = string.Empty;
            s.LicenseServerSyncPending = false;
            s.LicenseInvalidNoticeShown = false;
            await _settingsService.SaveSettings();
        }
    }

    /// <summary>Validates <paramref name="licenseKey"/> with the server and, on success, saves the
    /// license file. The key itself is never stored locally - it lives inside the signed file.</summary>
    public Task<ResultWrapper<bool>> ActivateLicenseAsync(string licenseKey) => ActivateLicenseAsync(licenseKey, move: false);

    /// <summary>
    /// Activates a key that may already be in use on another computer. <paramref name="move"/> is
    /// sent with the request - the server re-points the key at this computer, and the other
    /// returns to the free version.
    /// </summary>
    public async Task<ResultWrapper<bool>> ActivateLicenseAsync(string licenseKey, bool move)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return ResultWrapper<bool>.Fail("Please enter a license key.");

        // Normalised once here, so the request, the revoked-list lookup and the key check on the
        // reply all see the same string.
        var key = licenseKey.Trim().ToUpperInvariant();
        // Cleared before the request so the list only ever describes the latest in-use reply.
        InUseMachines = Array.Empty<LicenseMachineInfo>();

        var outcome = await RequestLicenseFileAsync(key, move);
        // Nothing local changes on failure. The saved file, the state and any earlier licence stay
        // as they were.
        if (!outcome.Success) return outcome.Result;

        // The file is saved before the state is touched. If a later step throws, the new licence
        // is still on disk for the next launch.
        await _store.SaveLicenseAsync(outcome.File!);

        // A key that was previously revoked and later undone (or re-added) on the server
        // must not stay blocked on this computer just because of an old saved refusal.
        var state = await _store.LoadStateAsync();
        // The single `|` makes both calls run even when RemoveAll already removed something. With
        // `||`, a pending release for this key would stay queued and later be sent for a licence
        // now in use here.
        if (state.RevokedKeys.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) > 0
            | DropPendingRelease(state, key))
        {
            await _store.SaveStateAsync(state);
        }

        // The new license file replaces any licence from an earlier MiteZo.
        if (_legacyKey is not null)
            await ClearLegacyLicenseAsync();

        // A successful activation overrides every earlier revoked or moved condition, pending or
        // already shown.
        RevokedNoticePending = false;
        RevocationPending = false;
        _revokedFile = null;
        ClearMovedState();

        SetLicense(outcome.File);
        ShouldShowInvalidStartupNotice = false;
        _logger.LogInformation(move
            ? "License moved to this computer and activated; license file saved."
            : "License activated; license file saved.");
        return ResultWrapper<bool>.Ok(true);
    }

    /// <summary>Sends the activation request and returns what the server said. <paramref name="move"/>
    /// tells the server to take the key off the other computer it is in use on.</summary>
    private async Task<ActivationOutcome> RequestLicenseFileAsync(string key, bool move)
    {
        // An empty activation URL means no request is ever made, and activation always fails with
        // this message.
        if (string.IsNullOrWhiteSpace(_appSettings.LicenseActivationUrl))
            return new ActivationOutcome(false, ResultWrapper<bool>.Fail("License endpoint is not configured."), null);

        string body;
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["licenseKey"] = key,
                ["machineHash"] = MachineHash(key),
                ["computerName"] = Environment.MachineName,
                ["appVersion"] = _appSettings.AppShortVersion,
                ["format"] = 3
            };
            if (move) payload["move"] = true;

            using var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            // A non-success HTTP status does not throw here. The body is still read and
            // ParseActivationReply decides what it means.
            using var response = await _httpClient.PostAsync(_appSettings.LicenseActivationUrl, content);
            body = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // No internet / DNS failure / server unreachable.
            _logger.LogWarning("License server unreachable during activation: {Reason}", Describe(ex));
            return new ActivationOutcome(false, ResultWrapper<bool>.Unreachable(ActivationUnreachableMessage), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License activation request failed.");
            // Other failures get Fail rather than Unreachable. The caller can then tell them apart
            // while showing the same text.
            return new ActivationOutcome(false, ResultWrapper<bool>.Fail(ActivationUnreachableMessage), null);
        }

        return ParseActivationReply(body, key);
    }

    /// <summary>Reads the server's activation reply. valid=true comes with the signed license
    /// file; the file is verified here as well, and only accepted when it checks out and names
    /// the key that was sent.</summary>
    private ActivationOutcome ParseActivationReply(string body, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // "valid" must be a JSON boolean. A string such as "true" or a missing field counts as
            // an unrecognised reply, not as a refusal.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("valid", out var validProp) ||
                validProp.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                _logger.LogWarning("Unrecognised reply from the license server during activation.");
                return Fail(ActivationUnreachableMessage);
            }

            // In use on another computer - saying so lets the caller offer to move the licence here.
            if (validProp.ValueKind == JsonValueKind.False &&
                root.TryGetProperty("inUse", out var inUseProp) && inUseProp.ValueKind == JsonValueKind.True)
            {
                InUseMachines = ReadMachines(root);
                _logger.LogInformation("License server: the key is in use on another computer ({Count}).", InUseMachines.Count);
                return new ActivationOutcome(false, ResultWrapper<bool>.InUse(InUseMessage(InUseMachines)), null);
            }

            if (validProp.ValueKind == JsonValueKind.False)
            {
                var message = root.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String
                    ? messageProp.GetString() ?? ""
                    : "";

                _logger.LogWarning("License server refused the activation: {Message}", message);

                // Revocation is recognised only from the word "revoked" in the server's message,
                // in any letter case.
                if (message.Contains("revoked", StringComparison.OrdinalIgnoreCase))
                    return Fail("This license key has been revoked.\n\nPlease contact SytevexTech if you think this is a mistake.") with { Revoked = true };

                return Fail("This license key is not valid. Please check that it was copied exactly from your purchase email.");
            }

            // valid=true.
            if (!root.TryGetProperty("license", out var licenseProp) || licenseProp.ValueKind != JsonValueKind.Object)
            {
                // Nothing to save; ask again later.
                _logger.LogWarning("License server accepted the key but sent no license file (is the server on licence v3?).");
                return Fail(ActivationUnreachableMessage);
            }

            // The server's file goes through the same offline validator as a file on disk. A reply
            // that fails that check is never saved, whatever "valid" said.
            var check = _validator.Read(licenseProp.GetRawText());
            if (!check.IsValid)
            {
                _logger.LogWarning("License file from the server failed to check here ({Problem}); not saved.", check.Problem);
                return Fail("The license server sent a license that could not be verified. Please try again later.");
            }

            // Case-insensitive because the key was sent upper-case, while the signed file may
            // carry it in another case.
            if (!string.Equals(check.File!.LicenseKey, key, StringComparison.OrdinalIgnoreCase))
            {
                // The signature does not name this key - refuse it rather than file it
                // under the wrong one.
                _logger.LogWarning("License server sent a license for a different key; not saved.");
                return Fail("The license server sent a license that could not be verified. Please try again later.");
            }

            return new ActivationOutcome(true, ResultWrapper<bool>.Ok(true), check.File);
        }
        catch (JsonException)
        {
            _logger.LogWarning("License server reply was not JSON during activation.");
            return Fail(ActivationUnreachableMessage);
        }
    }

    /// <summary>Removes the licence from this computer (and the token from an earlier install).</summary>
    public async Task<ResultWrapper<bool>> RemoveLicenseAsync()
    {
        var license = CurrentLicense;

        // A licence from an earlier MiteZo that has not been exchanged yet.
        if (license is null && _legacyKey is not null && IsLicensed)
        {
            var legacyKey = _legacyKey;
            await ClearLegacyLicenseAsync();
            SetLicense(null);
            _logger.LogInformation("Earlier license removed from this computer.");
            // Sent once, after the local removal; a failure here is logged and never retried. Only
            // removals of licence files are queued for retry.
            await TellServerLegacyRemovedAsync(legacyKey);
            return ResultWrapper<bool>.Ok(true);
        }

        if (license is null)
            return ResultWrapper<bool>.Fail("There is no license on this computer to remove.");

        // The file is deleted before the state is reset. A failure on the delete therefore leaves
        // the state as it was.
        await _store.DeleteLicenseAsync();

        // Start clean, except for what must survive the delete: revoked keys, keys still
        // waiting for their removal to be sent, and a pending move notice.
        var old = await _store.LoadStateAsync();
        // Keeping revoked keys means this computer cannot reuse a revoked file just by removing
        // and reopening it.
        await _store.SaveStateAsync(KeepAcrossReset(old));
        RevocationPending = false;

        SetLicense(null);
        ShouldShowInvalidStartupNotice = false;
        _logger.LogInformation("License removed from this computer.");

        // Sent after the local removal, so the licence is gone here even when the server cannot be
        // reached.
        await ReleaseOrRememberAsync(license.LicenseKey);
        return ResultWrapper<bool>.Ok(true);
    }

    /// <summary>
    /// Stops the license counting against this computer - at once if the server can be told,
    /// otherwise remembered and sent at the next check-in.
    /// </summary>
    private async Task ReleaseOrRememberAsync(string key)
    {
        if (await TellServerRemovedAsync(key)) return;

        var state = await _store.LoadStateAsync();
        // Case-insensitive de-duplication, so removing the same key twice while offline queues one
        // release.
        if (!state.PendingReleaseKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
            state.PendingReleaseKeys.Add(key);
        await _store.SaveStateAsync(state);
        HasPendingRelease = true;
        _logger.LogInformation("The removal will be sent to the license server when this computer is next online.");
    }

    /// <summary>
    /// Tells the server this computer is free of the key. True when it need not be asked again
    /// (no release endpoint, or the server answered with success); false otherwise, so the
    /// removal is remembered and sent later.
    /// </summary>
    private async Task<bool> TellServerRemovedAsync(string key)
    {
        try
        {
            // With no release URL nothing can be sent. Returning true keeps the key from being
            // queued and retried forever.
            if (string.IsNullOrWhiteSpace(_appSettings.LicenseReleaseUrl)) return true;

            // The key is sent as stored in the file. MachineHash normalises its own copy, so the
            // hash matches the one sent at activation.
            var payload = new { licenseKey = key, machineHash = MachineHash(key), format = 3 };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(_appSettings.LicenseReleaseUrl, content);
            _logger.LogInformation("License server told of the removal (HTTP {Status}).", (int)response.StatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogInformation("License server could not be told of the removal ({Reason}).", Describe(ex));
            return false;
        }
    }

    /// <summary>At a check-in: sends every remembered removal.</summary>
    private async Task SendPendingReleasesAsync()
    {
        // The flag is loaded at startup and kept in step with the saved list, which avoids a state
        // read on every check-in.
        if (!HasPendingRelease) return;

        var state = await _store.LoadStateAsync();
        var sent = new List<string>();

        // ToList takes a copy because the saved list is changed only after the loop.
        foreach (var key in state.PendingReleaseKeys.ToList())
        {
            // A key that is back in use here needs no removal sent.
            if (CurrentLicense is not null && string.Equals(CurrentLicense.LicenseKey, key, StringComparison.OrdinalIgnoreCase))
            {
                sent.Add(key);
                continue;
            }

            // Stops at the first failure: if one release fails, the server is probably
            // unreachable. Keys not yet reached stay queued in their current order.
            if (!await TellServerRemovedAsync(key)) break;
            sent.Add(key);
        }

        if (sent.Count == 0) return;

        // Only keys that were sent or are back in use are removed. A key added after the load
        // would be lost, since the state loaded here is saved back.
        state.PendingReleaseKeys.RemoveAll(k => sent.Contains(k, StringComparer.OrdinalIgnoreCase));
        await _store.SaveStateAsync(state);
        HasPendingRelease = state.PendingReleaseKeys.Count > 0;
        _logger.LogInformation("License removal made while offline sent to the license server.");
    }

    /// <summary>Forgets a removal that no longer needs reporting - the licence came back.</summary>
    private bool DropPendingRelease(LicenseState state, string key)
    {
        var removed = state.PendingReleaseKeys.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) > 0;
        // HasPendingRelease changes only when something was removed. The caller still has to save
        // the state.
        if (removed) HasPendingRelease = state.PendingReleaseKeys.Count > 0;
        return removed;
    }

    /// <summary>
    /// A fresh state that keeps only what must outlive deleting the license file: revoked keys,
    /// removals still to be sent, and a move notice still to be shown.
    /// </summary>
    private static LicenseState KeepAcrossReset(LicenseState old) => new()
    {
        RevokedKeys = old.RevokedKeys,
        PendingReleaseKeys = old.PendingReleaseKeys,
        MovedNoticeTo = old.MovedNoticeTo,
        MovedNoticeAtUtc = old.MovedNoticeAtUtc
    };

    /// <summary>Earlier licences are removed the old way; the server is told the seat is free.</summary>
    private async Task TellServerLegacyRemovedAsync(string key)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_appSettings.LicenseReleaseUrl)) return;

            // The earlier format sends MachineId directly, not the per-key MachineHash used for
            // licence files.
            var payload = new { licenseKey = key, machineId = MachineId };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(_appSettings.LicenseReleaseUrl, content);
            _logger.LogInformation("License server told of the removal (HTTP {Status}).", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("License server could not be told of the removal ({Reason}).", Describe(ex));
        }
    }

    /// <summary>
    /// Writes the current license file to a file the operator chooses. Nothing is checked in
    /// and nothing on this computer is removed.
    /// </summary>
    /// <returns>True when the file was written; false when there is nothing to save or the file could not be written.</returns>
    public async Task<bool> SaveLicenseFileAsync(string destinationPath)
    {
        var license = CurrentLicense;
        // With no licence in use there is nothing to write. An earlier MiteZo licence, which has
        // no file, also gives false.
        if (license is null || string.IsNullOrWhiteSpace(destinationPath)) return false;

        try
        {
            var directory = Path.GetDirectoryName(destinationPath);
            // A bare file name has an empty directory part and is written relative to the current
            // directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // The text comes from the in-memory licence, not a copy of the stored file. What is
            // written is what ToFileText produces.
            await File.WriteAllTextAsync(destinationPath, LicenseFileValidator.ToFileText(license));
            _logger.LogInformation("License file saved to a location chosen by the operator.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the license file.");
            return false;
        }
    }

    /// <summary>
    /// Reads a license file chosen by the operator and - when it checks out - makes it this
    /// computer's licence.
    /// </summary>
    public Task<ResultWrapper<bool>> OpenLicenseFileAsync(string filePath) => OpenLicenseFileAsync(filePath, move: false);

    /// <summary>Opens a license file, optionally asking the server to move the key off the computer
    /// it is currently in use on.</summary>
    public async Task<ResultWrapper<bool>> OpenLicenseFileAsync(string filePath, bool move)
    {
        // Captured before the new file replaces it, so the licence it displaces can be released
        // below.
        var previousKey = CurrentLicense?.LicenseKey;

        string content;
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists) return ResultWrapper<bool>.Fail("The selected file could not be found.");
            // Anything over 64 KiB is refused before reading. Example: a 70,000-byte file gets the
            // "not a license file" message without being opened.
            if (info.Length > 64 * 1024) return ResultWrapper<bool>.Fail("The selected file is not an MiteZo license file.");
            content = await File.ReadAllTextAsync(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the selected license file.");
            return ResultWrapper<bool>.Fail("The selected file could not be read.");
        }

        var result = _validator.Read(content);
        if (!result.IsValid)
        {
            // Tampering and "not a licence" get different messages.
            return ResultWrapper<bool>.Fail(result.Problem == LicenseFileProblem.BadSignature
                ? "This license file has been changed or damaged, so it cannot be used.\n\nUse the license file exactly as MiteZo saved it."
                : "The selected file is not an MiteZo license file.");
        }

        // The local refusal is looked up first. FirstUseCheckinAsync falls back on it whenever the
        // server gives no usable answer.
        var state = await _store.LoadStateAsync();
        var locallyRevoked = IsRevoked(state, result.File!.LicenseKey);
        InUseMachines = Array.Empty<LicenseMachineInfo>();

        // The check-in runs before the file is saved, so a revoked or in-use answer leaves nothing
        // on disk.
        var rejection = await FirstUseCheckinAsync(result.File!, move, locallyRevoked);
        if (rejection is not null) return rejection;

        await _store.SaveLicenseAsync(result.File!);

        // A removal still waiting to be sent for this key no longer applies.
        var lookOutState = await _store.LoadStateAsync();
        // The state is loaded again because FirstUseCheckinAsync may have changed the revoked
        // list.
        if (DropPendingRelease(lookOutState, result.File!.LicenseKey)) await _store.SaveStateAsync(lookOutState);

        if (_legacyKey is not null) await ClearLegacyLicenseAsync();

        RevokedNoticePending = false;
        _revokedFile = null;
        ClearMovedState();

        SetLicense(result.File);
        ShouldShowInvalidStartupNotice = false;
        _logger.LogInformation(move
            ? "License file opened and the license moved to this computer."
            : "License file opened and in use on this computer.");

        // Reopening the same key, in any letter case, sends no release.
        if (previousKey is not null &&
            !string.Equals(previousKey, result.File!.LicenseKey, StringComparison.OrdinalIgnoreCase))
        {
            // A different key was in use here; tell the server this computer is done with it.
            _logger.LogInformation("A different license was replaced; telling the server this computer no longer uses it.");
            await ReleaseOrRememberAsync(previousKey);
        }

        return ResultWrapper<bool>.Ok(true);
    }

    /// <summary>
    /// Tells the server that a license file has been opened here for the first time. A server
    /// that reports the key revoked refuses the file - and the key is recorded locally as revoked.
    /// </summary>
    /// <returns>null when the file may be kept; otherwise a message to show and nothing saved.</returns>
    private async Task<ResultWrapper<bool>?> FirstUseCheckinAsync(LicenseFile license, bool move, bool locallyRevoked)
    {
        // Without a usable server answer, a key already revoked here stays refused; any other file is kept.
        ResultWrapper<bool>? LocallyRevokedRejection() => locallyRevoked
            ? ResultWrapper<bool>.Fail("This license has been revoked.\n\nPlease contact SytevexTech if you think this is a mistake.")
            : null;

        // With no check-in URL a file can be opened offline. Only a key already revoked here is
        // refused.
        if (string.IsNullOrWhiteSpace(_appSettings.LicenseCheckinUrl))
            return LocallyRevokedRejection();

        string body;
        try { body = await PostCheckinAsync(license, firstUse: true, move: move); }
        catch (Exception ex)
        {
            _logger.LogInformation("License server not reached after opening the license file ({Reason}); {Then}.",
                Describe(ex), locallyRevoked ? "the license stays revoked" : "the file is used offline");
            return LocallyRevokedRejection();
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A reply without "ok": true is treated like no answer: the file is kept unless
            // already revoked here.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var okProp) || okProp.ValueKind != JsonValueKind.True)
            {
                return LocallyRevokedRejection();
            }

            // Revoked is checked before anything else in an ok reply, so a reply that is both
            // revoked and in use reports the revocation.
            if (root.TryGetProperty("revoked", out var revokedProp) && revokedProp.ValueKind == JsonValueKind.True)
            {
                var state = await _store.LoadStateAsync();
                if (!IsRevoked(state, license.LicenseKey))
                {
                    state.RevokedKeys.Add(license.LicenseKey);
                    await _store.SaveStateAsync(state);
                }
                return ResultWrapper<bool>.Fail("This license has been revoked.\n\nPlease contact SytevexTech if you think this is a mistake.");
            }

            // The server no longer reports the key revoked - clear the local refusal.
            if (locallyRevoked)
            {
                var state = await _store.LoadStateAsync();
                state.RevokedKeys.RemoveAll(k => string.Equals(k, license.LicenseKey, StringComparison.OrdinalIgnoreCase));
                await _store.SaveStateAsync(state);
                _logger.LogInformation("License server: the revocation was undone.");
            }

            // Only an ok reply is read for "inUse"; an in-use key with any other reply is kept.
            if (root.TryGetProperty("inUse", out var inUseProp) && inUseProp.ValueKind == JsonValueKind.True)
            {
                // In use on another computer - save nothing, and offer the move.
                InUseMachines = ReadMachines(root);
                _logger.LogInformation("License server: the opened license is in use on another computer ({Count}).", InUseMachines.Count);
                return ResultWrapper<bool>.InUse(InUseMessage(InUseMachines));
            }
        }
        catch (JsonException)
        {
            _logger.LogInformation("License check-in reply after opening the file was not JSON.");
            return LocallyRevokedRejection();
        }

        return null;
    }

    /// <summary>
    /// Checks the license in with the license server and - when the server answers - applies
    /// what it says back: a fresh license file when renewed, a revocation, or a move.
    /// </summary>
    public async Task CheckInAsync(bool presentingLive)
    {
        // Removals made while offline are sent first.
        try { await SendPendingReleasesAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not send a license removal made while offline."); }

        var license = CurrentLicense;

        // No license in use, but the last check-in said it was revoked: ask again - the
        // refusal may have been undone on the server.
        if (license is null && _revokedFile is not null)
        {
            try { await RecheckRevokedLicenseAsync(presentingLive); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not check the revoked license again."); }
            return;
        }

        // No license file, but an earlier MiteZo left a key that has not been
        // exchanged yet - this is the moment to do it.
        if (license is null)
        {
            if (_legacyKey is not null)
            {
                try { await ConvertLegacyLicenseAsync(presentingLive); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not exchange the earlier license."); }
            }
            return;
        }

        // With no check-in URL, an active licence file is never checked online and stays licensed
        // offline.
        if (string.IsNullOrWhiteSpace(_appSettings.LicenseCheckinUrl))
            return;

        // Contact with the server failed: skip silently - the check-in is retried later.
        string body;
        try { body = await PostCheckinAsync(license, firstUse: false, move: false); }
        catch (Exception ex)
        {
            _logger.LogInformation("License check-in skipped ({Reason}).", Describe(ex));
            return;
        }

        // A reply that cannot be applied changes nothing in memory, but part of the state may
        // already have been saved.
        try { await ApplyCheckinReplyAsync(license, body, presentingLive); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not apply the license check-in reply."); }
    }

    private async Task<string> PostCheckinAsync(LicenseFile license, bool firstUse, bool move)
    {
        var payload = new Dictionary<string, object?>
        {
            ["licenseKey"] = license.LicenseKey,
            ["machineHash"] = MachineHash(license.LicenseKey),
            ["computerName"] = Environment.MachineName,
            ["appVersion"] = _appSettings.AppShortVersion,
            ["issuedUtc"] = license.IssuedUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };

        if (firstUse)
            payload["firstUse"] = true;

        if (move)
            payload["move"] = true;

        using var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        // A non-success status does not throw; an error page body falls into the "not JSON" or
        // "unrecognised" branches of the callers.
        using var response = await _httpClient.PostAsync(_appSettings.LicenseCheckinUrl, content);
        return await response.Content.ReadAsStringAsync();
    }

    private async Task ApplyCheckinReplyAsync(LicenseFile license, string body, bool presentingLive)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Clone is needed because the document is disposed at the end of this block while root
            // is still used below.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A captive portal or proxy answered instead of the licence server. Never a
            // message - leave the licence alone and retry at the next check-in.
            _logger.LogInformation("License check-in reply was not JSON (captive portal or proxy?); ignored.");
            return;
        }

        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("ok", out var okProp))
        {
            _logger.LogInformation("Unrecognised license check-in reply; ignored.");
            return;
        }

        // Only a JSON true counts. "ok": false, a string or null all leave the licence in use.
        if (okProp.ValueKind != JsonValueKind.True)
        {
            // The server does not recognise the key this licence file is signed over - nothing changes.
            _logger.LogWarning("License server does not recognise this license at check-in; nothing changed.");
            return;
        }

        // This state is saved on every path below, so it must be loaded after the early returns
        // and before any branch changes it.
        var state = await _store.LoadStateAsync();

        if (root.TryGetProperty("revoked", out var revokedProp) && revokedProp.ValueKind == JsonValueKind.True)
        {
            if (!IsRevoked(state, license.LicenseKey)) state.RevokedKeys.Add(license.LicenseKey);
            await _store.SaveStateAsync(state);
            _logger.LogWarning("License server reports this license as revoked.");

            if (presentingLive)
            {
                // Someone is working: only tell the screens now; the revocation is applied later.
                RevocationPending = true;
                LicenseChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                RevocationPending = true;
                ApplyPendingRevocation();
            }
            return;
        }

        // The licence has gone to another computer, so this one returns to the free version.
        // Revoked wins over moved if the server sends both.
        if (root.TryGetProperty("moved", out var movedProp) && movedProp.ValueKind == JsonValueKind.True)
        {
            // The name is cut to 100 characters. Example: a 150-character name keeps its first 100
            // for the notice.
            MovedTo = root.TryGetProperty("movedTo", out var toProp) && toProp.ValueKind == JsonValueKind.String
                ? Truncate(toProp.GetString() ?? "", 100)
                : "";
            // A timestamp without an offset is read as UTC; an unparsable one leaves MovedAtUtc
            // null and the notice shows no time.
            MovedAtUtc = root.TryGetProperty("movedAtUtc", out var atProp) && atProp.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(atProp.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at) ? at : null;

            // The signed file is no longer licensed here - delete it, and keep the move notice
            // for the next launch.
            await _store.DeleteLicenseAsync();

            // Built from the state loaded above, so revoked keys and pending releases survive the
            // move, just as when a licence is removed.
            var afterMove = KeepAcrossReset(state);
            afterMove.MovedNoticeTo = MovedTo;
            afterMove.MovedNoticeAtUtc = MovedAtUtc;
            await _store.SaveStateAsync(afterMove);

            _logger.LogWarning("License server: this license was moved to another computer.");

            // Set before the event, so handlers reacting to LicenseChanged already see
            // MovePending.
            MovePending = true;
            if (presentingLive)
            {
                LicenseChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ApplyPendingMove();
            }
            return;
        }

        // Still licensed: apply anything the server sent alongside - e.g. a renewed license file.
        if (root.TryGetProperty("license", out var licenseProp) && licenseProp.ValueKind == JsonValueKind.Object)
        {
            var check = _validator.Read(licenseProp.GetRawText());
            // A renewed file must carry the same key. A valid file for another key is ignored
            // rather than swapping the licence silently.
            if (check.IsValid && string.Equals(check.File!.LicenseKey, license.LicenseKey, StringComparison.OrdinalIgnoreCase))
            {
                await _store.SaveLicenseAsync(check.File);
                SetLicense(check.File);
                _logger.LogInformation("Updated license file received at check-in.");
            }
            else
            {
                _logger.LogWarning("License file sent at check-in did not check out here; ignored.");
            }
        }

        // Written only on the still-licensed path; a revoked or moved reply returns before this,
        // leaving the last check-in time unchanged.
        state.LastCheckinUtc = DateTimeOffset.UtcNow;
        await _store.SaveStateAsync(state);
        _logger.LogInformation("License check-in done.");
    }

    /// <summary>
    /// Applies a pending server revocation: the license is cleared and MiteZo returns to the
    /// free version. The caller decides whether to show the notice.
    /// </summary>
    public void ApplyPendingRevocation()
    {
        // Calling this with nothing pending does nothing, so screens may call it whenever the
        // presentation ends.
        if (!RevocationPending) return;
        RevocationPending = false;
        RevokedNoticePending = true;

        _logger.LogWarning("License revoked: MiteZo returns to the free version.");
        var wasLicensed = IsLicensed;
        if (_legacyKey is not null) ClearLegacyLicenseAsync();

        // Remember the signed file so a later check-in can find the revocation undone and
        // use it again as-is.
        _revokedFile = CurrentLicense ?? _revokedFile;
        SetLicense(null);

        // SetLicense(null) raises the event only when something changed. When the app was already
        // free, it is raised here so the revoked notice still appears.
        if (!wasLicensed)
            LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-checks a saved revocation with the server. A reply that says "ok" and carries no
    /// revoked flag means the refusal has been lifted - the license is used again. Anything
    /// that still says revoked, or cannot be read, leaves things untouched.
    /// </summary>
    private async Task RecheckRevokedLicenseAsync(bool presentingLive)
    {
        var license = _revokedFile;
        if (license is null || string.IsNullOrWhiteSpace(_appSettings.LicenseCheckinUrl)) return;

        string body;
        try { body = await PostCheckinAsync(license, firstUse: false, move: false); }
        catch (Exception ex)
        {
            _logger.LogInformation("Revoked license not checked again ({Reason}).", Describe(ex));
            return;
        }

        // Anything but a readable ok reply without "revoked" returns early, leaving _revokedFile
        // for the next check-in.
        if (!ReplySaysStillUsable(body, out var revoked) || revoked) return;

        // The refusal has been lifted: clear it, restore the license, and apply this reply as
        // an ordinary check-in.
        var state = await _store.LoadStateAsync();
        state.RevokedKeys.RemoveAll(k => string.Equals(k, license.LicenseKey, StringComparison.OrdinalIgnoreCase));
        await _store.SaveStateAsync(state);

        _revokedFile = null;
        RevokedNoticePending = false;
        _logger.LogInformation("License server: the revocation was undone; the license is in use again.");

        // The licence is restored before the reply is applied. A "moved" flag in the same reply
        // then still finds a licence to take away.
        SetLicense(license);
        await ApplyCheckinReplyAsync(license, body, presentingLive);
    }

    /// <summary>True when the reply is a recognised "ok" reply; <paramref name="revoked"/> tells whether it still says revoked.</summary>
    private static bool ReplySaysStillUsable(string body, out bool revoked)
    {
        revoked = false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var okProp) || okProp.ValueKind != JsonValueKind.True) return false;
            revoked = root.TryGetProperty("revoked", out var rev) && rev.ValueKind == JsonValueKind.True;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Applies a pending move: the signed file is already gone - this makes the interface free
    /// as well and marks the move notice to be shown. Same shape as applying a revocation.
    /// </summary>
    public void ApplyPendingMove()
    {
        if (!MovePending) return;
        MovePending = false;
        MovedNoticePending = true;

        _logger.LogWarning("License moved to another computer: MiteZo returns to the free version here.");
        // Same rule as for a revocation: raise the event here only when SetLicense(null) had
        // nothing to change.
        var wasLicensed = IsLicensed;
        SetLicense(null);

        if (!wasLicensed)
            LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The move notice has been seen: forget it, also in the saved state, so it is not shown
    /// again on the next launch.
    /// </summary>
    public void AcknowledgeMovedNotice()
    {
        if (!MovedNoticePending) return;
        MovedNoticePending = false;
        // The flag is cleared at once; the saved state is cleared in the background, and that
        // method logs its own failures.
        ForgetMovedNoticeAsync();

        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Forgets any move notice once a licence is in use here again.</summary>
    private void ClearMovedState()
    {
        // MovedTo is also checked, since a move can be pending with the notice not yet marked, and
        // its saved copy must go too.
        var hadNotice = MovedNoticePending || MovedTo.Length > 0;
        MovePending = false;
        MovedNoticePending = false;
        MovedTo = string.Empty;
        MovedAtUtc = null;
        if (hadNotice) ForgetMovedNoticeAsync();
    }

    private async Task ForgetMovedNoticeAsync()
    {
        try
        {
            var state = await _store.LoadStateAsync();
            // Skips the write when the saved state has nothing to forget.
            if (state.MovedNoticeTo is null && state.MovedNoticeAtUtc is null) return;
            state.MovedNoticeTo = null;
            state.MovedNoticeAtUtc = null;
            await _store.SaveStateAsync(state);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clear the saved license-moved notice.");
        }
    }

    /// <summary>The revoked notice has been seen: forget it and tell the screens.</summary>
    public void AcknowledgeRevokedNotice()
    {
        if (!RevokedNoticePending) return;
        RevokedNoticePending = false;
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    public int GetAcceptedFileCount(int currentPlaylistCount, int requestedFileCount)
    {
        // Zero or a negative request accepts nothing, in both versions.
        if (requestedFileCount <= 0)
            return 0;

        if (IsLicensed)
            return requestedFileCount;

        // Math.Max keeps the count from going below zero when the playlist is already over the
        // limit. Example: limit 5, playlist 3, request 4 gives 2; playlist 7 gives 0.
        var remainingSlots = Math.Max(0, FreePlaylistLimit - currentPlaylistCount);
        return Math.Min(remainingSlots, requestedFileCount);
    }

    public FileCountEnforcementResult EnforceFileCountLimit(
        IReadOnlyList<string> files,
        int currentPlaylistCount)
    {
        if (files.Count == 0)
            return new FileCountEnforcementResult(files, false);

        var allowedCount = GetAcceptedFileCount(currentPlaylistCount, files.Count);

        if (allowedCount <= 0)
            return new FileCountEnforcementResult([], true);

        // Keeps the first files in the order given; the flag tells the caller that some were
        // dropped.
        if (allowedCount < files.Count)
            return new FileCountEnforcementResult(files.Take(allowedCount).ToList(), true);

        return new FileCountEnforcementResult(files, false);
    }

    private void SetLicense(LicenseFile? license)
    {
        var wasLicensed = IsLicensed;
        var previousLicense = CurrentLicense;
        CurrentLicense = license;
        IsLicensed = license is not null;

        // Fire only when the license actually changes.
        if (!Equals(previousLicense, license) || wasLicensed != IsLicensed)
            LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsRevoked(LicenseState state, string key) =>
        state.RevokedKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    private static List<LicenseMachineInfo> ReadMachines(JsonElement root)
    {
        var machines = new List<LicenseMachineInfo>();
        if (!root.TryGetProperty("machines", out var machinesProp) || machinesProp.ValueKind != JsonValueKind.Array)
            return machines;

        // At most 50 entries are read, so a huge reply cannot flood the in-use message.
        foreach (var item in machinesProp.EnumerateArray().Take(50))
        {
            // Non-object entries are skipped rather than failing the whole list.
            if (item.ValueKind != JsonValueKind.Object) continue;

            var computerName = item.TryGetProperty("computerName", out var nameProp) && nameProp.ValueKind == JsonValueKind.String
                ? nameProp.GetString() ?? ""
                : "";

            DateTimeOffset? lastSeen = item.TryGetProperty("lastSeenUtc", out var seenProp) && seenProp.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(seenProp.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var seen) ? seen : null;

            var thisMachine = item.TryGetProperty("thisMachine", out var thisProp) && thisProp.ValueKind == JsonValueKind.True;

            machines.Add(new LicenseMachineInfo(Truncate(computerName, 100), lastSeen, thisMachine));
        }

        return machines;
    }

    internal static string InUseMessage(IReadOnlyList<LicenseMachineInfo> machines)
    {
        string Who(LicenseMachineInfo machine)
        {
            var name = string.IsNullOrWhiteSpace(machine.ComputerName) ? "another computer" : machine.ComputerName;
            if (machine.LastSeenUtc is not { } lastSeen)
                return name;
            // Shown in local time as day, short month name and year, using the current culture's
            // month names.
            return $"{name} (last used {lastSeen.ToLocalTime():d MMM yyyy})";
        }

        // With no list from the server the message still reads "in use on another computer".
        var where = machines.Count == 0 ? "another computer" : string.Join(", ", machines.Select(Who));
        return "This license is in use on " + where + ".\n\nA license is for one computer at a time. You can move it to this computer: the other computer returns to the free version the next time it connects to the internet.";
    }

    internal static string Describe(Exception ex)
    {
        var inner = ex;
        while (inner.InnerException is not null)
            inner = inner.InnerException;

        // For wrapped exceptions the outer type is kept, but the innermost message is shown. That
        // message usually names the actual network cause.
        if (!ReferenceEquals(inner, ex))
            return ex.GetType().Name + ": " + inner.Message;

        return ex.GetType().Name + ": " + ex.Message;
    }

    /// <summary>
    /// Example input: "mitezo-machine-v3|KEY|" followed by MachineId, hashed with SHA-256 and sent
    /// as 64 lower-case hex characters. The key is trimmed and upper-cased first, so differences in
    /// case or spacing give the same hash.
    /// </summary>
    internal string MachineHash(string licenseKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{MachineHashPrefix}|{licenseKey.Trim().ToUpperInvariant()}|{MachineId}"))).ToLowerInvariant();

    private string BuildMachineId()
    {
        var machineGuid = TryReadMachineGuid();
        // Uppercase hex of SHA-256, always 64 characters, whichever source the GUID came from.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid)));
    }

    private string TryReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                return guid;

            _logger.LogWarning("MachineGuid registry value was empty; falling back to the machine name.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read MachineGuid from the registry; falling back to the machine name.");
        }

        // The fallback depends on the computer name, so renaming the computer changes MachineId
        // and every machine hash built from it.
        return "fallback|" + Environment.MachineName;
    }

    private static ActivationOutcome Fail(string message) =>
        new(false, ResultWrapper<bool>.Fail(message), null);

    /// <summary>
    /// Revoked is set only through the with-expression in ParseActivationReply; every other outcome
    /// leaves it false.
    /// </summary>
    private sealed record ActivationOutcome(bool Success, ResultWrapper<bool> Result, LicenseFile? File, bool Revoked = false);
}
