/*
 * Keeps one signed licence token as indented JSON in a license.token file in the roaming config
 * folder. Loading, saving, deleting and exporting all go through that one path, and LoadAsync and
 * ExportAsync both read it through LoadFromPathAsync. Errors are logged and swallowed rather than
 * thrown: reads give null, an export gives false, and a failed save or delete is only logged.
 */
using MiteZo.Model;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace MiteZo.Services;

public sealed class LicenseTokenStorage : ILicenseTokenStorage
{
    private const string TokenFileName = "license.token";

    /// <summary>
    /// One shared options instance, so saved and exported files share the same layout and are read
    /// back with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _primaryPath;
    private readonly ILogger<LicenseTokenStorage> _logger;

    public LicenseTokenStorage(AppSettings appSettings, ILogger<LicenseTokenStorage> logger)
    {
        _logger = logger;
        _primaryPath = Path.Combine(appSettings.RoamingConfigPath, TokenFileName);
    }

    public async Task<SignedLicenseToken?> LoadAsync()
    {
        return await LoadFromPathAsync(_primaryPath);
    }

    public async Task SaveAsync(SignedLicenseToken token)
    {
        try
        {
            // The folder may not exist yet on first save. Path.GetDirectoryName cannot be null
            // here because the path was built from a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_primaryPath)!);
            string json = JsonSerializer.Serialize(token, JsonOptions);
            // A failure here is only logged, so the caller cannot tell that the save did not
            // happen.
            await File.WriteAllTextAsync(_primaryPath, json);
            _logger.LogDebug("License token saved to primary path.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save license token to primary path.");
        }
    }

    public Task DeleteAsync()
    {
        try
        {
            if (File.Exists(_primaryPath))
            {
                File.Delete(_primaryPath);
                _logger.LogDebug("License token deleted from primary path.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete license token file.");
        }

        return Task.CompletedTask;
    }

    public async Task<bool> ExportAsync(string destinationPath)
    {
        try
        {
            // Load the token that is currently active and write it to the
            // chosen destination so it can be moved to another machine.
            SignedLicenseToken? token = await LoadAsync();
            // An absent or unreadable token gives false, and nothing is written to the
            // destination.
            if (token is null)
            {
                return false;
            }

            string? dir = Path.GetDirectoryName(destinationPath);
            // A bare file name has an empty directory part, so there is no folder to create and
            // the file lands in the current directory.
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string json = JsonSerializer.Serialize(token, JsonOptions);
            await File.WriteAllTextAsync(destinationPath, json);
            _logger.LogInformation("License token exported to {Path}.", destinationPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not export license token to {Path}.", destinationPath);
            return false;
        }
    }

    /// <summary>
    /// Gives null for a missing file, unreadable text, malformed JSON, or a file holding just the
    /// JSON literal null.
    /// </summary>
    public async Task<SignedLicenseToken?> LoadFromPathAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            string json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<SignedLicenseToken>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read license token from {Path}.", filePath);
            return null;
        }
    }
}
