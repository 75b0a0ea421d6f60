/*
 * Exercises LicenseService with its real validator, stores and token parts over a temp folder. It
 * covers activation against Stub's server or a fixed HTTP reply, the validator on a forged file
 * and on plain text, and the free file limit. Every activation test also checks that no licence
 * file was saved.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using Stub = MiteZo.ServerStub.ServerStub;
using MiteZo.Services;
using Xunit;

namespace MiteZo.Tests;

public class LicenseTests : IDisposable
{
    // A licence file in the program's format whose signature is made up, so it never verifies.
    private static readonly string Forged = JsonSerializer.Serialize(new
    {
        payload = """{"format":"mitezo-license-v3","licenseKey":"ABCD-1234","issuedUtc":"2024-01-01T00:00:00Z"}""",
        signature = new string('7', 128)
    });

    /// <summary>
    /// Serves as both RoamingConfigPath and the LicenseFileStore folder, so LicenseSaved looks
    /// here.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mitezo-license-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // No ISettingsService: the paths tested here never read the user settings.
    private LicenseService NewService(HttpClient http, string activationUrl)
    {
        var settings = new AppSettings { LicenseActivationUrl = activationUrl, RoamingConfigPath = _dir };
        return new LicenseService(null!, settings, new LicenseFileValidator(NullLogger<LicenseFileValidator>.Instance),
            new LicenseFileStore(_dir, NullLogger<LicenseFileStore>.Instance),
            new LicenseTokenStorage(settings, NullLogger<LicenseTokenStorage>.Instance),
            new LicenseTokenValidator(NullLogger<LicenseTokenValidator>.Instance),
            NullLogger<LicenseService>.Instance, http, "test-machine");
    }

    /// <summary>
    /// True once a licence file exists in the store's folder; every activation test expects false.
    /// </summary>
    private bool LicenseSaved => File.Exists(Path.Combine(_dir, LicenseFileStore.LicenseFileName));

    [Fact]
    public async Task Activate_RefusedByServer_StaysUnlicensedAndSaysSo()
    {
        await using var app = await Stub.StartAsync(_dir);
        // Refusing server; the URL is built from the only address it listens on.
        var license = NewService(new HttpClient(), app.Urls.Single() + "/api/license/activate");

        // The key carries spaces and lower case; the server is still reached, since the result is
        // not marked unreachable.
        var result = await license.ActivateLicenseAsync(" abcd-1234 ");

        Assert.False(result.Success);
        Assert.False(result.IsServerUnreachable);
        Assert.Contains("not valid", result.ErrorMessage);
        Assert.False(license.IsLicensed);
        Assert.False(LicenseSaved);
    }

    // Replies the refusing stand-in never gives: each is reported in its own words, and none
    // licenses - not even valid=true with a licence that does not verify.
    [Theory]
    [InlineData("""{"valid":false,"message":"Key REVOKED."}""", "has been revoked")]
    [InlineData("""{"valid":false,"inUse":true,"machines":[{"computerName":"PC-2"}]}""", "in use on PC-2")]
    [InlineData("""{"valid":true,"license":FORGED}""", "could not be verified")]
    public async Task Activate_ServerReplies_ReportedWithoutLicensing(string reply, string expected)
    {
        // FORGED is swapped for the forged licence JSON, so the third reply is valid=true with a
        // licence object.
        var license = NewService(new HttpClient(new Reply(reply.Replace("FORGED", Forged))), "http://127.0.0.1/api/license/activate");

        var result = await license.ActivateLicenseAsync("ABCD-1234");

        Assert.False(result.Success);
        Assert.Contains(expected, result.ErrorMessage);
        Assert.False(license.IsLicensed);
        Assert.False(LicenseSaved);
    }

    [Fact]
    public void Validator_WithProgramKey_RefusesForgedFileAndTellsNonLicenceApart()
    {
        // The validator with the key built into the program; no server is involved.
        var validator = new LicenseFileValidator(NullLogger<LicenseFileValidator>.Instance);

        // The forged file parses as a licence, so its failure is the signature; plain text fails
        // as not a licence at all.
        Assert.Equal(LicenseFileProblem.BadSignature, validator.Read(Forged).Problem);
        Assert.Equal(LicenseFileProblem.NotALicenseFile, validator.Read("Thank you for your purchase.").Problem);
    }

    [Fact]
    public void FreeVersion_AcceptsFiveFilesAndRefusesTheRest()
    {
        // clip1.mp4 through clip7.mp4, seven names in order.
        var files = Enumerable.Range(1, 7).Select(i => $"clip{i}.mp4").ToList();

        // Zero files are already in the playlist, so clip1 to clip5 go in, and clip6 and clip7 are
        // refused.
        var result = NewService(new HttpClient(), "").EnforceFileCountLimit(files, 0);

        Assert.Equal(files.Take(5), result.AcceptedFiles);
        Assert.True(result.LimitReached);
    }

    // Answers every request with the same body, without reaching any address.
    private sealed class Reply(string body) : HttpMessageHandler
    {
        /// <summary>
        /// The status defaults to 200 OK and the request is ignored, so the activation address is
        /// never contacted.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage { Content = new StringContent(body) });
    }
}
