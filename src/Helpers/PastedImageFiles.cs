namespace MiteZo.Helpers;

/// <summary>
/// Saves images pasted from the clipboard as PNG files, so they can be added to the playlist like
/// any other image.
/// </summary>
public static class PastedImageFiles
{
    /// <summary>Documents\MiteZo\Pasted Images</summary>
    public static string DefaultFolder => MiteZoFolders.PastedImages;

    /// <summary>
    /// Creates the folder when needed and names the file after the time of the paste. A second
    /// paste within the same second gets " (2)", " (3)" and so on, so no earlier image is
    /// overwritten. Returns the full path of the saved file.
    /// </summary>
    public static string Save(byte[] png, string folder, DateTime now)
    {
        Directory.CreateDirectory(folder);

        string baseName = $"Pasted Image {now:yyyy-MM-dd HH.mm.ss}";
        string path = Path.Combine(folder, baseName + ".png");
        for (int copy = 2; File.Exists(path); copy++)
        {
            path = Path.Combine(folder, $"{baseName} ({copy}).png");
        }

        // CreateNew fails rather than overwrite a file that appeared in the meantime.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            stream.Write(png, 0, png.Length);
        }

        return path;
    }
}
