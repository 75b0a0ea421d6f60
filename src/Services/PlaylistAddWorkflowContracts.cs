using MiteZo.Model;

namespace MiteZo.Services
{
    /// <summary>
    /// Describes which files to add to a playlist, where to insert them, and how to report progress.
    /// </summary>
    public sealed record PlaylistAddWorkflowRequest(
        MediaList Playlist,
        IReadOnlyList<string> InputFiles,
        int InsertIndex,
        CancellationToken CancellationToken,
        IProgress<ConversionProgress>? Progress);

    /// <summary>
    /// Reports outcome without exposing service internals to callers.
    /// </summary>
    public sealed record PlaylistAddWorkflowResult(
        bool Success,
        bool IsCancelled,
        bool LimitReached,
        IReadOnlyList<string> AcceptedFiles,
        IReadOnlyList<(string FilePath, string Reason)> FailedFiles,
        IReadOnlyList<MediaFile> AddedMediaFiles);
}
