/*
 * Checks a remote JSON manifest for a newer release, then downloads, verifies and launches that
 * release's installer. CheckIfNeedsUpdate fetches the manifest, compares its ReleaseVersion with
 * the entry assembly's informational version, and caches the answer in needsUpdate along with the
 * check date. PerformUpdate reads Manifest.Url and Manifest.Sha256, so it relies on an earlier
 * check having filled Manifest. The download goes to a temp file that is deleted when the download
 * or verification fails. The file is then hashed and signature-checked on a background thread
 * while a read handle is held, and only then started with InstallerArguments before the
 * application shuts down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MiteZo.Helpers;
using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

public class UpdateService : BaseService<UpdateService>, IUpdateService
{
    public string AppVersion { get => appVersion; set => appVersion = value; }
    public UpdateManifest Manifest { get => manifest; set => manifest = value; }
    public bool CheckedForUpdatesToday { get => checkedForUpdatesToday; set => checkedForUpdatesToday = value; }
    public bool NeedsUpdate { get => needsUpdate; set => needsUpdate = value; }

    private UpdateManifest manifest = new();
    private string appVersion = string.Empty;
    private readonly HttpClient _httpClient;
    private bool checkedForUpdatesToday = false;
    private bool needsUpdate = false;
    private readonly ISystemIOService _systemIOService;
    private readonly AppSettings _appSettings;
    private readonly ISettingsService _settingsService;
    private readonly IInstallerSignatureVerifier _signatureVerifier;

    public UpdateService(HttpClient httpClient,
                         ISystemIOService systemIOService,
                         AppSettings appSettings,
                         ISettingsService settingsService,
                         IInstallerSignatureVerifier signatureVerifier,
                         ILogger<UpdateService> logger) : base(logger)
    {
        _httpClient = httpClient;
        _systemIOService = systemIOService;
        _appSettings = appSettings;
        _settingsService = settingsService;
        _signatureVerifier = signatureVerifier;
    }

    /// <summary>
    /// Passed unchanged as the command line of the started installer process.
    /// </summary>
    internal const string InstallerArguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1";

    /// <summary>
    /// Returns true only when both strings parse as absolute URIs, the installer uses https, and
    /// the two hosts match ignoring case. For example, http on the same host, or https on another
    /// host, both give false. Ports and paths are not compared.
    /// </summary>
    internal static bool IsAllowedInstallerUrl(string installerUrl, string manifestUrl)
    {
        if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out var installerUri) ||
            !Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri))
            return false;

        return installerUri.Scheme == Uri.UriSchemeHttps &&
               string.Equals(installerUri.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cleanup helper: the file is deleted only when FileExists reports Success.
    /// </summary>
    private async Task DeleteIfExistsAsync(string path)
    {
        var exists = await _systemIOService.FileExists(path);
        if (exists.Success)
            await _systemIOService.DeleteFile(path);
    }

    public async Task<ResultWrapper<bool>> CheckIfNeedsUpdate()
    {
        var today = DateTime.Today;

        // A fetch happens when the stored date is before today or this instance has not checked
        // yet. CheckedForUpdatesToday starts false, so the first call in each run always fetches.
        // Otherwise the cached needsUpdate is returned.
        if (_settingsService.USettings.LastUpdateCheckDate < today || !CheckedForUpdatesToday)
        {
            // The entry assembly's informational version, passed through VersionText.Short, is the
            // value compared below.
            AppVersion = VersionText.Short(Assembly.GetEntryAssembly()!
                                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
                                .InformationalVersion);

            return await this.SafeExecuteAsync(async () =>
            {
                try
                {
                    var manifestJson = await _httpClient.GetStringAsync(_appSettings.UpdateManifestUrl);

                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // A JSON null literal gives an empty manifest instead of a null one.
                    Manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, jsonOptions)
                               ?? new UpdateManifest();

                    // Version compares component by component, so 1.10.0 is greater than 1.9.3.
                    // Its constructor throws on a malformed string, which ends up in the general
                    // catch below.
                    var serverVersion = new Version(Manifest.ReleaseVersion);
                    var currentVersion = new Version(AppVersion);

                    if (serverVersion > currentVersion)
                    {
                        needsUpdate = true;
                    }
                    else
                    {
                        needsUpdate = false;
                    }

                    // The date and flag are set only after a successful comparison, so a failed
                    // fetch leaves the next call free to retry.
                    _settingsService.USettings.LastUpdateCheckDate = today;
                    CheckedForUpdatesToday = true;

                    return needsUpdate;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown as is, so it does not become the generic message.
                    throw;
                }
                catch (Exception)
                {
                    // Any other failure is replaced by one fixed message, and the original
                    // exception is not attached.
                    throw new Exception("Failed checking for updates. Internet down?");
                }
            }, "Failed to check for updates");
        }
        else
        {
            return ResultWrapper<bool>.Ok(needsUpdate);
        }
    }

    public async Task<ResultWrapper<bool>> CheckForUpdatesOnStartupAsync()
    {
        // Waits one second before the first check.
        await Task.Delay(1000);
        return await CheckIfNeedsUpdate();
    }

    public async Task<ResultWrapper<bool>> PerformUpdate(IProgress<double> progress, CancellationToken ct)
    {
        return await this.SafeExecuteAsync(async () =>
        {
            // The link is vetted before anything is written to disk.
            if (!IsAllowedInstallerUrl(Manifest.Url, _appSettings.UpdateManifestUrl))
            {
                _logger.LogWarning("Update refused: installer URL '{Url}' is not an HTTPS link on the update server.", Manifest.Url);
                return ResultWrapper<bool>.Fail("The update location is not trusted. Please download the update from downloads.example.");
            }

            // The destination is fixed, so every download reuses the same file name.
            var destinationPath = _systemIOService.CombinePaths(_appSettings.LocalUserTempPath, _appSettings.ProductInstallerName);

            // Clear any previous, possibly corrupt, download.
            var oldDownload = await _systemIOService.FileExists(destinationPath);
            if (oldDownload.Success)
                await _systemIOService.DeleteFile(destinationPath);

            try
            {
                // FileShare.None keeps any other handle from opening the file while it is being
                // written.
                await using var fileStream = new FileStream(destinationPath,
                                                            FileMode.Create,
                                                            FileAccess.Write,
                                                            FileShare.None,
                                                            bufferSize: 81920,
                                                            useAsync: true);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks instead of buffered whole.
                using var response = await _httpClient.GetAsync(Manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length, and in that case no progress is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                await using var contentStream = await response.Content.ReadAsStreamAsync(ct);

                var buffer = new byte[81920];
                var totalRead = 0L;
                int read;

                while ((read = await contentStream.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;

                    // For example, 40,960,000 of 81,920,000 bytes read reports 50.0.
                    if (totalBytes != -1)
                        progress?.Report((totalRead * 100.0) / totalBytes);
                }
            }
            catch (OperationCanceledException)
            {
                // The partial file is removed before the cancellation propagates.
                await DeleteIfExistsAsync(destinationPath);
                throw;
            }
            catch (Exception ex)
            {
                await DeleteIfExistsAsync(destinationPath);
                _logger.LogWarning(ex, "Update download from '{Url}' failed.", Manifest.Url);
                return ResultWrapper<bool>.Fail("The update could not be downloaded. Please check your internet connection and try again later.");
            }

            var expectedHash = Manifest.Sha256;
            // guard stays open from after the download until after the launch attempt. While it is
            // open, other readers may open the file but no handle may write to it, so the checked
            // bytes are the ones the installer starts from.
            FileStream? guard = null;
            try
            {
                guard = new FileStream(destinationPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var lockedFile = guard;

                // Hashing and the Authenticode check read the whole file, so
                // they run on a background thread; awaiting keeps the window
                // and its progress bar responsive in the meantime.
                var problem = await Task.Run<string?>(() =>
                {
                    // The signature is checked only after the hash matches.
                    if (!HashMatches(lockedFile, expectedHash))
                    {
                        return "Checksum mismatch! The installer may be corrupted.\n\n" +
                               "The update was not installed. Please download it from downloads.example.";
                    }

                    var signature = _signatureVerifier.Verify(destinationPath);
                    if (!signature.Success)
                    {
                        return (signature.ErrorMessage ?? "The downloaded update could not be verified.") +
                               "\n\nThe update was not installed. Please download it from downloads.example.";
                    }

                    return null;
                }, ct);

                if (problem is not null)
                {
                    // The guard is closed first because it was opened without FileShare.Delete,
                    // which would make the delete fail.
                    guard.Dispose();
                    guard = null;
                    await DeleteIfExistsAsync(destinationPath);
                    return ResultWrapper<bool>.Fail(problem);
                }

                var psi = new ProcessStartInfo
                {
                    FileName = destinationPath,
                    Arguments = InstallerArguments,
                    UseShellExecute = true
                };
                try
                {
                    // A Win32Exception, such as a declined permission prompt, returns a failure
                    // and skips shutdown.
                    Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    _logger.LogWarning(ex, "The update installer could not be started.");
                    return ResultWrapper<bool>.Fail("The update was downloaded but Windows did not start the installer. Please try again and choose Yes when Windows asks for permission.");
                }
            }
            finally
            {
                // Releases this process's handle on the installer file.
                guard?.Dispose();
            }

            // Shutdown runs through the dispatcher because this continuation may not be on the UI
            // thread. It is reached only after the installer started.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Application.Current.Shutdown();
            });

            return ResultWrapper<bool>.Ok(true);
        }, "Failed to download or launch update");
    }

    /// <summary>
    /// A null, empty or whitespace expected hash fails at once. Otherwise the stream is rewound to
    /// 0 and its uppercase hex digest is compared with the trimmed expected text, ignoring case.
    /// </summary>
    internal static bool HashMatches(Stream stream, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(expectedHash))
            return false;

        stream.Position = 0;
        var digest = SHA256.HashData(stream);
        return string.Equals(Convert.ToHexString(digest), expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
