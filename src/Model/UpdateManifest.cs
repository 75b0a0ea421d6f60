/*
 * Holds a release manifest's version, download link, notes, mandatory flag and SHA-256 hash text.
 */
namespace MiteZo.Model;

public class UpdateManifest
{
    public string ReleaseVersion { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string ReleaseNotes { get; set; } = string.Empty;

    public bool Mandatory { get; set; }

    public string Sha256 { get; set; } = string.Empty;
}
