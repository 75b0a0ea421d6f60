using MiteZo.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Org.BouncyCastle.Math.EC.Rfc8032;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiteZo.Services;

/// <summary>
/// Reads a licence file's signed part, and checks it.
/// </summary>
/// <remarks>
/// <para>
/// Checks the signature <i>before</i> it parses a payload, and verifies the bytes it was
/// actually signed as (UTF-8 of the payload text) rather than a re-serialisation of it —
/// so nobody can manufacture an input that parses the same but verifies differently.
/// </para>
/// <para>
/// The file's own name and timestamps are never read.
/// </para>
/// </remarks>
public sealed class LicenseFileValidator : ILicenseFileValidator
{
    internal const string Format = "mitezo-license-v3";

    /// <summary>
    /// A licence file is a little over a kilobyte of JSON. Anything meaningfully larger
    /// is not one, and is not parsed.
    /// </summary>
    internal const int MaxFileLength = 64 * 1024;

    /// <summary>The public key licence files are signed with.</summary>
    private readonly byte[]? _publicKey;
    private readonly ILogger _logger;

    public LicenseFileValidator(ILogger<LicenseFileValidator> logger)
        : this(logger, "1ab89c09ab8133bf83f9ef05ac223bd8d9c64b9218c285e85e38a2db15bd40e2")
    {
    }

    internal LicenseFileValidator(ILogger logger, string publicKeyHex)
    {
        _logger = logger;
        // Hex of the wrong length or with bad characters leaves the key null, and every Read then
        // fails with NoPublicKey instead of throwing.
        _publicKey = TryDecodeHex(publicKeyHex, Ed25519.PublicKeySize);
        if (_publicKey is null)
            _logger.LogWarning("No Ed25519 license public key is configured; license files cannot be checked.");
    }

    /// <summary>
    /// Checks a licence file, and says what is wrong with it when it is not one.
    /// </summary>
    public LicenseFileResult Read(string fileText)
    {
        try
        {
            return ReadCore(fileText);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error while checking a license file.");
            // Anything unexpected becomes NotALicenseFile, so Read does not throw.
            return Fail(LicenseFileProblem.NotALicenseFile);
        }
    }

    private LicenseFileResult ReadCore(string fileText)
    {
        if (_publicKey is null)
            return Fail(LicenseFileProblem.NoPublicKey);

        // Length is counted in characters here. Empty or whitespace-only text is NotALicenseFile.
        if (string.IsNullOrWhiteSpace(fileText) || fileText.Length > MaxFileLength)
            return Fail(LicenseFileProblem.NotALicenseFile);

        // Only the payload text and its signature are taken from the outer JSON; the payload
        // stays untrusted until the signature has been proven over exactly those bytes.
        string? payloadText;
        string? signatureHex;
        try
        {
            using var document = JsonDocument.Parse(fileText);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Fail(LicenseFileProblem.NotALicenseFile);
            // Both fields must be JSON strings; a number or object there counts as missing, while
            // an empty string counts as present.
            if (!TryGetString(document.RootElement, "payload", out payloadText)
                || !TryGetString(document.RootElement, "signature", out signatureHex))
            {
                return Fail(LicenseFileProblem.MissingFields);
            }
        }
        catch (JsonException)
        {
            return Fail(LicenseFileProblem.NotALicenseFile);
        }

        byte[]? signature = TryDecodeHex(signatureHex, Ed25519.SignatureSize);
        // The payload is a JSON string, so its escapes are decoded before these bytes are taken.
        byte[] signedBytes = Encoding.UTF8.GetBytes(payloadText);
        // A malformed signature and a failed check both report BadSignature.
        if (signature is null || !Ed25519.Verify(signature, 0, _publicKey, 0, signedBytes, 0, signedBytes.Length))
            return Fail(LicenseFileProblem.BadSignature);

        // Verified — now it can be trusted enough to read.
        try
        {
            using var payload = JsonDocument.Parse(payloadText);
            JsonElement p = payload.RootElement;
            if (p.ValueKind != JsonValueKind.Object)
                return Fail(LicenseFileProblem.BadPayload);

            // The format is checked first, so a file of another version reports WrongFormat rather
            // than a field error.
            if (!TryGetString(p, "format", out string? format) || format != Format)
                return Fail(LicenseFileProblem.WrongFormat);
            if (!TryGetString(p, "licenseKey", out string? key) || string.IsNullOrWhiteSpace(key))
                return Fail(LicenseFileProblem.BadPayload);
            // A timestamp with no offset is taken as UTC; one with an offset is converted, so
            // 02:00 at +02:00 becomes 00:00 UTC.
            if (!TryGetString(p, "issuedUtc", out string? issuedText)
                || !DateTimeOffset.TryParse(issuedText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset issuedUtc))
            {
                return Fail(LicenseFileProblem.BadPayload);
            }

            // Licensee and email are optional; absent or non-string values become empty strings.
            TryGetString(p, "licensee", out string? licensee);
            TryGetString(p, "email", out string? email);

            // The payload is kept as the exact verified text, so writing it back out keeps the
            // signature valid; lower-casing the hex does not change its bytes.
            var file = new LicenseFile(payloadText, signatureHex.ToLowerInvariant(), key.Trim(), (licensee ?? string.Empty).Trim(), (email ?? string.Empty).Trim(), issuedUtc);
            return new LicenseFileResult(file, LicenseFileProblem.None);
        }
        catch (JsonException)
        {
            return Fail(LicenseFileProblem.BadPayload);
        }
    }

    /// <summary>Assembles a licence file from its two parts.</summary>
    public static string ToFileText(LicenseFile file)
        => JsonSerializer.Serialize(new { payload = file.Payload, signature = file.Signature }, new JsonSerializerOptions { WriteIndented = true });

    private LicenseFileResult Fail(LicenseFileProblem problem)
    {
        _logger.LogWarning("License file refused: {Problem}.", problem);
        return new LicenseFileResult(null, problem);
    }

    private static bool TryGetString(JsonElement obj, string name, out string? value)
    {
        if (obj.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String)
        {
            value = el.GetString() ?? string.Empty;
            return true;
        }

        value = null;
        return false;
    }

    private static byte[]? TryDecodeHex(string? hex, int expectedBytes)
    {
        // The length is checked before decoding, so a key or signature of the wrong size never
        // reaches the hex decoder; both letter cases decode.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != expectedBytes * 2)
            return null;

        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
