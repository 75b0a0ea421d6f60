/*
 * Sends feedback through the real FeedbackService to the local server that Stub.StartAsync runs
 * over a temp folder. It then reads what the server stored there: one record per report, plus the
 * zipped logs. Each test gets its own folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using MiteZo.Services;
using Xunit;
using Stub = MiteZo.ServerStub.ServerStub;

namespace MiteZo.Tests;

public class FeedbackTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test has a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mitezo-feedback-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Logs => Path.Combine(_dir, "Logs");
    private string Temp => Path.Combine(_dir, "Tmp");

    // Joined as AppBootstrapper joins it: the client's base address is AppSettings.BaseUrl.
    private FeedbackService NewService(string baseUrl) =>
        new(new HttpClient { BaseAddress = new Uri(baseUrl) },
            new AppSettings { BaseUrl = baseUrl, MiteZoLogsPath = Logs, LocalUserTempPath = Directory.CreateDirectory(Temp).FullName },
            new SystemIOService(NullLogger<SystemIOService>.Instance), NullLogger<FeedbackService>.Instance);

    [Fact]
    public async Task SendFeedback_DeliversFieldsAndZippedLogs()
    {
        // Written before sending so that the attached zip has an entry to check.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Logs).FullName, "mitezo20250101.log"), "started");
        await using var app = await Stub.StartAsync(_dir);

        // app.Urls.Single() throws unless the server listens on exactly one address.
        var result = await NewService(app.Urls.Single() + "/api/").SendFeedback("Bug", "a@example.com", "It stops.", true, true);

        Assert.True(result.Success, result.ErrorMessage);
        // Single also proves that exactly one report was stored.
        var stored = Directory.GetDirectories(Path.Combine(_dir, "feedback")).Single();
        var record = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(stored, "record.json")))!;
        Assert.Equal(("Bug", "a@example.com", "It stops."), (record["category"], record["email"], record["comments"]));
        // log_files names the zip inside the record's folder; it is opened to check that the log
        // came through unchanged.
        using var zip = ZipFile.OpenRead(Path.Combine(stored, record["log_files"]));
        using var log = new StreamReader(zip.GetEntry("mitezo20250101.log")!.Open());
        Assert.Equal("started", log.ReadToEnd());
        // The zip made for sending is gone from the temp folder.
        Assert.Empty(Directory.GetFiles(Temp));
    }

    [Fact]
    public async Task SendFeedback_ServerError_IsFailure()
    {
        await using var app = await Stub.StartAsync(_dir);
        // A file where the stand-in keeps its records: it cannot store one and answers 500.
        Directory.Delete(Path.Combine(_dir, "feedback"));
        File.WriteAllText(Path.Combine(_dir, "feedback"), "");

        // Both flags are false, so no log zip is involved and the failure can only come from the
        // server.
        var result = await NewService(app.Urls.Single() + "/api/").SendFeedback("Bug", "", "It stops.", false, false);

        Assert.False(result.Success);
        // InternalServerError is the HttpStatusCode name for 500, so the message carries the
        // status.
        Assert.Contains("InternalServerError", result.ErrorMessage);
    }
}
