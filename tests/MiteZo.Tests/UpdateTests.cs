/*
 * Runs UpdateService.CheckIfNeedsUpdate against a manifest that Stub's server serves from a temp
 * folder, and against a port nobody listens on. Both tests check the last-check date in the user
 * settings, which come from a SettingsService built without its constructor.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using Stub = MiteZo.ServerStub.ServerStub;
using MiteZo.Services;
using Xunit;

namespace MiteZo.Tests;

public class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets fresh settings and no check date
    /// carries over.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mitezo-update-").FullName;
    private readonly ISettingsService _settings = SettingsOnly();

    public void Dispose() => Directory.Delete(_dir, true);

    private UpdateService NewService(string manifestUrl) =>
        new(new HttpClient(), new SystemIOService(NullLogger<SystemIOService>.Instance),
            new AppSettings { UpdateManifestUrl = manifestUrl }, _settings,
            new InstallerSignatureVerifier(NullLogger<InstallerSignatureVerifier>.Instance), NullLogger<UpdateService>.Instance);

    [Theory]
    [InlineData("9999.0", true)]
    [InlineData("0.0.1", false)]
    public async Task CheckIfNeedsUpdate_ComparesManifestVersion(string serverVersion, bool needed)
    {
        // Laid out so that the server serves the manifest at
        // /download/currentrelease/version.manifest, the URL passed below.
        var release = Directory.CreateDirectory(Path.Combine(_dir, "download", "currentrelease")).FullName;
        // With $$ interpolation, {{serverVersion}} is the hole and the single braces stay as JSON.
        File.WriteAllText(Path.Combine(release, "version.manifest"), $$"""{"releaseVersion":"{{serverVersion}}"}""");
        await using var app = await Stub.StartAsync(_dir);

        var result = await NewService(app.Urls.Single() + "/download/currentrelease/version.manifest").CheckIfNeedsUpdate();

        Assert.True(result.Success, result.ErrorMessage);
        // 9999.0 ranks above the running version and 0.0.1 below it, giving true and false.
        Assert.Equal(needed, result.Data);
        // A successful check records today as the last check date.
        Assert.Equal(DateTime.Today, _settings.USettings.LastUpdateCheckDate);
    }

    [Fact]
    public async Task CheckIfNeedsUpdate_ServerUnreachable_FailsAndRetriesLater()
    {
        // Port 0 makes the OS pick a free port; stopping the listener leaves that port closed, so
        // the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await NewService($"http://127.0.0.1:{port}/download/currentrelease/version.manifest").CheckIfNeedsUpdate();

        Assert.False(result.Success);
        Assert.Contains("Internet down", result.ErrorMessage);
        // No check date is recorded, so the next call asks the server again.
        Assert.Equal(DateTime.MinValue, _settings.USettings.LastUpdateCheckDate);
    }

    // SettingsService's constructor needs WinForms (and ISettingsService names a WinForms type, so no
    // fake can implement it here); UpdateService reads only USettings, so the real class is used
    // without its constructor.
    private static ISettingsService SettingsOnly()
    {
        // GetUninitializedObject skips the constructor and every field initializer, so every
        // member but USettings holds its default value.
        var settings = (SettingsService)RuntimeHelpers.GetUninitializedObject(typeof(SettingsService));
        settings.USettings = new UserSettings();
        return settings;
    }
}
