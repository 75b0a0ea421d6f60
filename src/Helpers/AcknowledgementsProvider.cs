namespace MiteZo.Helpers;

/// <summary>
/// The third-party packages MiteZo uses and their licences, from Acknowledgements.txt, which is
/// built into the program.
/// </summary>
public static class AcknowledgementsProvider
{
    public static string Load()
    {
        using var stream = typeof(AcknowledgementsProvider).Assembly.GetManifestResourceStream("MiteZo.Acknowledgements.txt")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
