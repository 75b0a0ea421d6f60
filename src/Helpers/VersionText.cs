namespace MiteZo.Helpers;

public static class VersionText
{
    /// <summary>
    /// The numeric part of an informational version, which System.Version can parse. The build
    /// adds the source revision after a '+', and a pre-release carries a '-' suffix; both are cut
    /// off. Example: "1.4.2-beta+3f9c1e0" gives "1.4.2".
    /// </summary>
    public static string Short(string version)
    {
        var text = version.Trim();
        int cut = text.IndexOfAny(['+', '-']);
        return cut >= 0 ? text[..cut] : text;
    }
}
