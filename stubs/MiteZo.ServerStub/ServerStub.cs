// Stand-in for the vendor's server (it cannot be had), written from what MiteZo's LicenseService,
// UpdateService and FeedbackService send. It serves the same paths as the addresses in AppSettings:
//   POST /api/license/activate, /api/license/checkin, /api/license/release - the licence server
//        part always refuses: it knows no key and never issues a licence, token or key;
//   GET  /download/...  - files from <data>/download, e.g. currentrelease/version.manifest
//        (an UpdateManifest as JSON) and the installer it names;
//   POST /api/collections/feedback/records - each multipart record is stored in
//        <data>/feedback/<id>/record.json, with its attachment beside it.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace MiteZo.ServerStub;

public static class ServerStub
{
    /// <summary>
    /// Builds and starts the server on <paramref name="url"/>; with port 0 the system picks a
    /// free one, and app.Urls gives the bound address once this returns.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string dataFolder, string url = "http://127.0.0.1:0")
    {
        var downloadFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "download")).FullName;
        var feedbackFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "feedback")).FullName;

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        // UpdateService downloads an installer only over HTTPS; an https address gets a throwaway
        // self-signed certificate, which the client has to accept.
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate =
            new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1))));
        var app = builder.Build();

        // Activation is refused the way LicenseService reads a refused key: valid=false and a
        // message (one without the word "revoked").
        app.MapPost("/api/license/activate", () => Results.Json(new { valid = false, message = "Unknown license key." }));
        // A check-in without ok=true: the server does not recognise the licence.
        app.MapPost("/api/license/checkin", () => Results.Json(new { ok = false }));
        // Nothing is in use here that could be released.
        app.MapPost("/api/license/release", () => Results.Json(new { ok = false }, statusCode: StatusCodes.Status404NotFound));

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(downloadFolder),
            RequestPath = "/download",
            // The manifest and installer have extensions the server knows no content type for.
            ServeUnknownFileTypes = true
        });

        app.MapPost("/api/collections/feedback/records", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var id = Guid.NewGuid().ToString("N");
            var recordFolder = Directory.CreateDirectory(Path.Combine(feedbackFolder, id)).FullName;

            var record = form.ToDictionary(f => f.Key, f => f.Value.ToString());
            record["id"] = id;
            foreach (var file in form.Files)
            {
                // Only the file name is kept, so a sent path cannot leave the record's folder.
                var name = Path.GetFileName(file.FileName);
                await using (var stream = File.Create(Path.Combine(recordFolder, name)))
                    await file.CopyToAsync(stream);
                record[file.Name] = name;
            }

            await File.WriteAllTextAsync(Path.Combine(recordFolder, "record.json"), JsonSerializer.Serialize(record));
            return Results.Json(record);
        });

        await app.StartAsync();
        return app;
    }
}
