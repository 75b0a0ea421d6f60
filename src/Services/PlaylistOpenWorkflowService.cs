/*
 * Opens a playlist file, either into a new or given list or appended into the existing playlist.
 * If the open fails, it undoes any partial load. Before calling the media list service, it records
 * the target's current items by reference. On failure or an exception, RemoveAddedItems deletes
 * anything that is not in that record. The license service sets the item cap, and the result
 * reports whether the cap cut the load.
 */
using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services
{
    public sealed class PlaylistOpenWorkflowService : IPlaylistOpenWorkflowService
    {
        private readonly IMediaListService _mediaListService;
        private readonly ILicenseService _licenseService;
        private readonly ILogger<PlaylistOpenWorkflowService> _logger;

        public PlaylistOpenWorkflowService(
            IMediaListService mediaListService,
            ILicenseService licenseService,
            ILogger<PlaylistOpenWorkflowService> logger)
        {
            _mediaListService = mediaListService;
            _licenseService = licenseService;
            _logger = logger;
        }

        public async Task<PlaylistOpenWorkflowResult> OpenPlaylistAsync(PlaylistOpenWorkflowRequest request)
        {
            // Appends only when asked to and an existing playlist is present. Otherwise the target
            // is TargetPlaylist or a new MediaList, and InsertIndex is ignored.
            var appendToExistingPlaylist = request.AppendToExistingPlaylist &&
                                           request.ExistingPlaylist is not null;
            var targetList = !appendToExistingPlaylist
                ? request.TargetPlaylist ?? new MediaList()
                : request.ExistingPlaylist!;

            // Uses reference equality, so a newly opened item that compares equal to an existing
            // one is still treated as new and can be rolled back.
            var itemsBefore = new HashSet<MediaFile>(
                targetList.MediaFileList,
                ReferenceEqualityComparer.Instance);

            // The result later reads LimitReached from this same object, so it reports whatever
            // the open call set there.
            var openOptions = new MediaListOpenOptions
            {
                Append = appendToExistingPlaylist,
                InsertIndex = appendToExistingPlaylist ? request.InsertIndex : null,
                MaxItems = _licenseService.IsLicensed ? int.MaxValue : _licenseService.FreePlaylistLimit
            };

            ResultWrapper<MediaList> result;
            try
            {
                result = await _mediaListService.OpenMediaList(
                    request.PlaylistFilePath,
                    targetList,
                    request.OpenPlaylistTitle,
                    request.OpenPlaylistFilter,
                    request.DefaultExtension,
                    request.CancellationToken,
                    request.Progress,
                    openOptions);
            }
            catch
            {
                // Rolls back, then rethrows, so the caller still sees the exception, including
                // cancellation.
                RemoveAddedItems(targetList, itemsBefore);
                throw;
            }

            if (!result.Success)
            {
                RemoveAddedItems(targetList, itemsBefore);
                // A failed open never reports the limit as reached, whatever the options say.
                return new PlaylistOpenWorkflowResult(
                    false,
                    result.IsCancelled,
                    false,
                    targetList,
                    result.Warnings,
                    result.ErrorMessage);
            }

            // When not appending, the returned list is the service's Data, or targetList if Data
            // is null.
            return new PlaylistOpenWorkflowResult(
                true,
                false,
                openOptions.LimitReached,
                appendToExistingPlaylist ? targetList : result.Data ?? targetList,
                result.Warnings,
                null);
        }

        private void RemoveAddedItems(MediaList list, HashSet<MediaFile> itemsBefore)
        {
            try
            {
                // Walks backwards so RemoveAt does not shift indexes not yet visited. For [A,B,C]
                // with {A} recorded, i=2 removes C and i=1 removes B.
                for (var i = list.MediaFileList.Count - 1; i >= 0; i--)
                {
                    if (!itemsBefore.Contains(list.MediaFileList[i]))
                        list.MediaFileList.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the caller's failure path still returns or rethrows the
                // original outcome.
                _logger.LogError(ex, "Removing the partly opened playlist items failed.");
            }
        }
    }
}
