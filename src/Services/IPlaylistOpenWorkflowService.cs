/*
 * Opens a playlist from a request object and returns a result.
 */
namespace MiteZo.Services;

public interface IPlaylistOpenWorkflowService
{
    Task<PlaylistOpenWorkflowResult> OpenPlaylistAsync(PlaylistOpenWorkflowRequest request);
}
