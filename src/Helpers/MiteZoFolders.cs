using System.IO;

namespace MiteZo.Helpers;

/// <summary>
/// Locations under the user's Documents folder for MiteZo-managed files.
/// </summary>
public static class MiteZoFolders
{
    /// <summary>
    /// Re-read on every access, not cached. If Documents resolves to empty, LocalAppData\MiteZo is
    /// used, which can match AppSettings.LocalDataPath when ProductName is "MiteZo".
    /// </summary>
    public static string Root
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(documents))
                documents = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return Path.Combine(documents, "MiteZo");
        }
    }

    /// <summary>Documents\MiteZo\Pasted Images</summary>
    public static string PastedImages => Path.Combine(Root, "Pasted Images");
}
