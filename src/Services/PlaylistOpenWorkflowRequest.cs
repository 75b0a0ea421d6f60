/*
 * Positional record that bundles the inputs for opening a playlist file: the path, title and
 * filter strings, default extension, cancellation token and progress sink.
 */
using MiteZo.Model;

namespace MiteZo.Services
{
    /// <summary>
    /// Appending is off by default, and the existing playlist, target playlist and insert index all
    /// default to null.
    /// </summary>
    public sealed record PlaylistOpenWorkflowRequest(
        string PlaylistFilePath,
        string OpenPlaylistTitle,
        string OpenPlaylistFilter,
        string DefaultExtension,
        CancellationToken CancellationToken,
        IProgress<ConversionProgress> Progress,
        bool AppendToExistingPlaylist = false,
        MediaList? ExistingPlaylist = null,
        MediaList? TargetPlaylist = null,
        int? InsertIndex = null);
}
