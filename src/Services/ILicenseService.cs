/*
 * Licensing: InitializeAsync loads what is stored, a key or a licence file activates it with an
 * option to move it to this computer, CheckInAsync reports in, and LicenseChanged tells listeners.
 * The pending and notice flags have matching Apply and Acknowledge calls. EnforceFileCountLimit
 * trims a batch of files against the free playlist limit, given how many the playlist already
 * holds; the tests expect seven new files against an empty playlist to yield the first five.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface ILicenseService
{
    int FreePlaylistLimit { get; }
    bool IsLicensed { get; }
    LicenseFile? CurrentLicense { get; }
    bool ShouldShowInvalidStartupNotice { get; }
    string PurchaseLicenseUrl { get; }
    bool RevocationPending { get; }
    bool RevokedNoticePending { get; }
    bool HasLegacyLicense { get; }
    bool HasPendingRelease { get; }
    bool LicenseRevoked { get; }
    bool MovePending { get; }
    bool MovedNoticePending { get; }
    DateTimeOffset? MovedAtUtc { get; }
    string MovedTo { get; }

    event EventHandler? LicenseChanged;

    Task InitializeAsync();
    Task<ResultWrapper<bool>> ActivateLicenseAsync(string licenseKey);
    Task<ResultWrapper<bool>> ActivateLicenseAsync(string licenseKey, bool moveToThisComputer);
    Task<ResultWrapper<bool>> RemoveLicenseAsync();
    Task<bool> SaveLicenseFileAsync(string destinationPath);
    Task<ResultWrapper<bool>> OpenLicenseFileAsync(string filePath);
    Task<ResultWrapper<bool>> OpenLicenseFileAsync(string filePath, bool moveToThisComputer);
    Task CheckInAsync(bool presentingLive);
    void ApplyPendingRevocation();
    void ApplyPendingMove();
    void AcknowledgeMovedNotice();
    void AcknowledgeRevokedNotice();
    FileCountEnforcementResult EnforceFileCountLimit(IReadOnlyList<string> files, int currentPlaylistCount);
}
