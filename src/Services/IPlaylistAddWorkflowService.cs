/*
 * Adds files to a playlist from a request object and returns a result.
 */
namespace MiteZo.Services;

public interface IPlaylistAddWorkflowService
{
    Task<PlaylistAddWorkflowResult> AddFilesAsync(PlaylistAddWorkflowRequest request);
}
