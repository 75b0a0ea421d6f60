using System.Text;

namespace MiteZo.Helpers;

public static class PlaylistLoadReport
{
    /// <summary>
    /// At most this many paths are listed; a message box taller than the screen would hide its
    /// own OK button.
    /// </summary>
    private const int MaxListedFiles = 15;

    /// <summary>
    /// The headline, then the files that could not be added, one per line.
    /// </summary>
    public static string Build(string headline, IReadOnlyList<string> warnings)
    {
        var text = new StringBuilder(headline);
        text.AppendLine();
        text.AppendLine();
        text.AppendLine(warnings.Count == 1 ? "This file could not be added:" : $"These {warnings.Count} files could not be added:");

        foreach (var path in warnings.Take(MaxListedFiles))
        {
            text.AppendLine("- " + path);
        }

        if (warnings.Count > MaxListedFiles)
        {
            text.AppendLine($"...and {warnings.Count - MaxListedFiles} more.");
        }

        text.AppendLine();
        text.Append("Check that these files still exist at the same place and can be opened.");
        return text.ToString();
    }
}
