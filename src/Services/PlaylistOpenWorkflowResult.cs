/*
 * Positional record that reports the outcome of opening a playlist: success, cancellation and
 * limit flags, the resulting playlist, any warnings and an optional error message.
 */
using MiteZo.Model;

namespace MiteZo.Services
{
    public sealed record PlaylistOpenWorkflowResult(
        bool Success,
        bool IsCancelled,
        bool LimitReached,
        MediaList Playlist,
        IReadOnlyList<string> Warnings,
        string? ErrorMessage);
}
