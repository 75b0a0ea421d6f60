using MiteZo.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Org.BouncyCastle.Math.EC.Rfc8032;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MiteZo.Services;

/// <summary>
/// Where the license file lives, and this machine's own check-in record kept beside it.
/// </summary>
public sealed class LicenseFileStore : ILicenseFileStore
{
    /// <summary>
    /// Both files sit in the folder given to the constructor, which the public constructor takes
    /// from the roaming config path.
    /// </summary>
    internal const string LicenseFileName = "license.mitezo-license";
    internal const string StateFileName = "license-state.json";

    private readonly string _licensePath;
    private readonly string _statePath;
    private readonly ILogger<LicenseFileStore> _logger;

    public LicenseFileStore(AppSettings appSettings, ILogger<LicenseFileStore> logger)
        : this(appSettings.RoamingConfigPath, logger)
    {
    }

    internal LicenseFileStore(string folder, ILogger<LicenseFileStore> logger)
    {
        _licensePath = Path.Combine(folder, LicenseFileName);
        _statePath = Path.Combine(folder, StateFileName);
        _logger = logger;
    }

    public async Task<string?> LoadLicenseTextAsync()
    {
        try
        {
            if (!File.Exists(_licensePath))
                return null;

            // A licence file is a little over a kilobyte; refuse anything that is not one
            // before reading it.
            var info = new FileInfo(_licensePath);
            if (info.Length > LicenseFileValidator.MaxFileLength)
            {
                _logger.LogWarning("The saved license file is too large to be a license file; ignored.");
                return null;
            }

            return await File.ReadAllTextAsync(_licensePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the saved license file.");
            // Read failures return null, the same as no file, so callers cannot tell the two
            // apart.
            return null;
        }
    }

    /// <summary>
    /// Write failures reach the caller here, unlike delete and load.
    /// </summary>
    public async Task SaveLicenseAsync(LicenseFile file)
        => await WriteAtomicAsync(_licensePath, LicenseFileValidator.ToFileText(file));

    public Task DeleteLicenseAsync()
    {
        try
        {
            if (File.Exists(_licensePath))
                File.Delete(_licensePath);
        }
        catch (Exception ex)
        {
            // Delete failures are only logged; the file may remain.
            _logger.LogWarning(ex, "Could not delete the license file.");
        }

        return Task.CompletedTask;
    }

    public async Task<LicenseState> LoadStateAsync()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                string json = await File.ReadAllTextAsync(_statePath);
                // A file holding JSON null yields an empty state rather than null.
                return JsonSerializer.Deserialize<LicenseState>(json) ?? new LicenseState();
            }
        }
        catch (Exception ex)
        {
            // A corrupt state file counts as no state, so the last check-in, notices and revoked
            // keys are all forgotten.
            _logger.LogWarning(ex, "Could not read the license check-in state; starting from an empty one.");
        }

        return new LicenseState();
    }

    public async Task SaveStateAsync(LicenseState state)
        => await WriteAtomicAsync(_statePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));

    private static async Task WriteAtomicAsync(string path, string text)
    {
        // Creates the config folder on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, text);
        // The text goes to a .tmp file beside the target and is then moved over it, so a failed
        // write leaves the previous file whole.
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>
/// The result of checking a license file. <see cref="File"/> is set when everything
/// checked out, and otherwise <see cref="Problem"/> says what is wrong.
/// </summary>
public sealed record LicenseFileResult(LicenseFile? File, LicenseFileProblem Problem)
{
    /// <summary>
    /// Validity depends on File alone; Problem is not consulted.
    /// </summary>
    public bool IsValid => File is not null;
}

/// <summary>
/// The local, per-machine record — what this machine knows about having checked in.
/// </summary>
public sealed class LicenseState
{
    /// <summary>
    /// When this machine last had a confirmation from the server. Absent on a machine that
    /// has never had one.
    /// </summary>
    public DateTimeOffset? LastCheckinUtc { get; set; }

    /// <summary>Set when a move to another machine was shown to the operator.</summary>
    public string? MovedNoticeTo { get; set; }

    public DateTimeOffset? MovedNoticeAtUtc { get; set; }

    /// <summary>
    /// Keys this machine has learned no longer stand. Kept across restarts so a revocation
    /// learned once stays enforced while the machine is offline.
    /// </summary>
    public List<string> RevokedKeys { get; set; } = new();

    /// <summary>
    /// Keys revoked while their seat was running, whose seat is waiting for the window to
    /// come down.
    /// </summary>
    public List<string> PendingReleaseKeys { get; set; } = new();
}
