using System.Text.Json.Serialization;

namespace MiteZo.Model;

/// <summary>
/// Signed licence token.
/// </summary>
public sealed class SignedLicenseToken
{
    /// <summary>Schema version so future formats can be migrated.</summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    /// <summary>
    /// Current token schema revision.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// A token without "version" reads as 1, which is below CurrentVersion of 2.
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; init; } = string.Empty;

    /// <summary>
    /// Identifier for this computer.
    /// </summary>
    [JsonPropertyName("machineId")]
    public string MachineId { get; init; } = string.Empty;

    [JsonPropertyName("issuedUtc")]
    public string IssuedUtcRaw { get; init; } = string.Empty;

    /// <summary>
    /// Not serialised; it is derived from IssuedUtcRaw. Empty or unparseable text gives
    /// DateTime.MinValue. RoundtripKind keeps the Kind given in the text, e.g. a trailing Z gives
    /// Utc.
    /// </summary>
    [JsonIgnore]
    public System.DateTime IssuedUtc =>
        System.DateTime.TryParse(IssuedUtcRaw, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : System.DateTime.MinValue;

    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;
}
