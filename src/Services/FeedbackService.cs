/*
 * Sends a feedback record as a multipart form POST through the injected HttpClient, optionally
 * with a zip of recent log files. SendFeedback builds the zip first through CreateLogsZip, adds
 * the text fields and the archive, and posts to a relative path, so the client's base address
 * decides the server. Failures inside the body, including a non-success status, go through
 * SafeExecuteAsync and come back as a ResultWrapper. The temporary zip is deleted afterwards
 * whether or not the post succeeds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

public class FeedbackService : BaseService<FeedbackService>, IFeedbackService
{
    private readonly HttpClient _httpClient;
    private readonly AppSettings _appSettings;
    private readonly ISystemIOService _systemIOService;

    public FeedbackService(HttpClient httpClient, AppSettings appSettings, ISystemIOService systemIOService, ILogger<FeedbackService> logger) : base(logger)
    {
        _httpClient = httpClient;
        _appSettings = appSettings;
        _systemIOService = systemIOService;
    }

    public async Task<ResultWrapper<bool>> SendFeedback(string category, string email, string comments, bool includeInfo, bool attachLogs)
    {
        return await SafeExecuteAsync(async () =>
        {
            // A null path means logs were not requested or zipping failed; CreateLogsZip logs its
            // own errors, so feedback is still sent without logs.
            string? zipPath = attachLogs ? await CreateLogsZip() : null;

            try
            {
                using var feedbackData = new MultipartFormDataContent();
                feedbackData.Add(new StringContent(category), "category");
                feedbackData.Add(new StringContent(email), "email");
                feedbackData.Add(new StringContent(comments), "comments");
                // With includeInfo false the app version becomes N/A, but the OS version on the
                // next line is sent either way.
                feedbackData.Add(new StringContent(includeInfo ? _appSettings.AppVersion : "N/A"), "app_version");
                feedbackData.Add(new StringContent(Environment.OSVersion.ToString()), "os_version");

                if (zipPath != null && File.Exists(zipPath))
                {
                    // The StreamContent owns this file stream and is disposed with feedbackData at
                    // the end of the try block, so the handle is closed before the finally block
                    // deletes the zip.
                    var fileContent = new StreamContent(File.OpenRead(zipPath));
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    feedbackData.Add(fileContent, "log_files", Path.GetFileName(zipPath));
                }

                HttpResponseMessage response = await _httpClient.PostAsync("collections/feedback/records", feedbackData);
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // A non-success status is thrown so it leaves through the same path as other
                    // failures, carrying the status code and response body.
                    throw new Exception($"PocketBase Error: {response.StatusCode} - {errorContent}");
                }

                return true;
            }
            finally
            {
                if (zipPath != null && File.Exists(zipPath))
                {
                    // Delete errors are swallowed so cleanup cannot replace the send result or
                    // exception.
                    try { File.Delete(zipPath); } catch (Exception) { }
                }
            }
        }, string.Empty);
    }

    private async Task<string?> CreateLogsZip()
    {
        try
        {
            var logDirectory = _appSettings.MiteZoLogsPath;
            if (!Directory.Exists(logDirectory)) return null;

            // The name carries the local time to the second; a leftover file with that name is
            // removed first because Create mode fails on an existing file.
            var zipPath = Path.Combine(_appSettings.LocalUserTempPath, $"logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            if (File.Exists(zipPath)) File.Delete(zipPath);

            await Task.Run(() =>
            {
                var dirInfo = new DirectoryInfo(logDirectory);
                // Take the most recent log files
                var files = dirInfo.GetFiles("*.log")
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(10)
                    .ToList();

                // With no *.log files no zip is written, yet the path is still returned;
                // SendFeedback's File.Exists check then skips the attachment.
                if (files.Count == 0) return;

                using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var file in files)
                    {
                        // Note: files might be locked by Serilog, so we use a shared read
                        using var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var entryStream = zip.CreateEntry(file.Name, System.IO.Compression.CompressionLevel.Optimal).Open();
                        stream.CopyTo(entryStream);
                    }
                }
            });

            return zipPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create logs zip");
            return null;
        }
    }
}
