namespace MiteZo.Model;

/// <summary>Minimal probe used to read MediaListFileVersionNumber before full deserialization.</summary>
internal sealed class MediaListFileVersionProbe
{
    /// <summary>
    /// Every other property in the file is ignored. A file without a version leaves this empty.
    /// </summary>
    public string MediaListFileVersionNumber { get; set; } = string.Empty;
}
