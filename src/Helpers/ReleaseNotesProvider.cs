namespace MiteZo.Helpers;

/// <summary>
/// The release notes of this version, from ReleaseNotes.txt, which is built into the program.
/// </summary>
public static class ReleaseNotesProvider
{
    public static string Load()
    {
        using var stream = typeof(ReleaseNotesProvider).Assembly.GetManifestResourceStream("MiteZo.ReleaseNotes.txt")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
