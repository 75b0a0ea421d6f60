namespace MiteZo.Model;

public sealed record LicenseFile(
    string Payload,      // The Licence
    string Signature,    // The Signature
    string LicenseKey,   // The Licence key
    string Licensee,     // Company or Name
    string Email,        // Email Address
    DateTimeOffset IssuedUtc)    // Issued
{
    public const string FileExtension = ".mitezo-license";

    /// <summary>
    /// Prefers Licensee and falls back to Email when Licensee is blank. Email itself is not
    /// checked.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Licensee) ? Licensee : Email;
}
