namespace MiteZo.Helpers;

/// <summary>
/// Opening media files so that a file held open by another program can be told apart from one
/// that is damaged or unreadable.
/// </summary>
public static class FileOpenErrors
{
    private const int ERROR_SHARING_VIOLATION = 32;
    private const int ERROR_LOCK_VIOLATION = 33;

    /// <summary>
    /// True for the IOException Windows raises when another program holds the file open without
    /// sharing it, or has part of it locked.
    /// </summary>
    public static bool IsFileInUse(Exception ex)
    {
        if (ex is not IOException)
        {
            return false;
        }

        // The low word of the HRESULT is the Win32 error code.
        int code = ex.HResult & 0xFFFF;
        return code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION;
    }

    /// <summary>
    /// Read-only, and letting others only read meanwhile: a file another program is writing to,
    /// such as a deck open in PowerPoint, fails here as in use.
    /// </summary>
    public static FileStream OpenForReading(string path)
    {
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public static string CouldNotOpenMessage(string fileName, bool inUse)
    {
        return inUse
            ? $"{fileName} could not be opened because another program is using it. Close it there and try again."
            : $"{fileName} could not be opened. The file may be damaged, or in a format that is not supported.";
    }
}
