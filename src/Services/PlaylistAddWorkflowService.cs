/*
 * Adds a batch of files to a playlist one at a time, after the license service has trimmed the
 * batch to what the file-count limit allows. Each accepted file goes to the media list service
 * with its 1-based position and the batch total for progress. It is inserted at a moving index or
 * appended. A failed file is recorded and the loop moves on. Cancellation removes every item this
 * call added. Any other exception is logged and returns the items added so far.
 */
using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services
{
    public sealed class PlaylistAddWorkflowService : IPlaylistAddWorkflowService
    {
        private readonly IMediaListService _mediaListService;
        private readonly ILicenseService _licenseService;
        private readonly ILogger<PlaylistAddWorkflowService> _logger;

        public PlaylistAddWorkflowService(
            IMediaListService mediaListService,
            ILicenseService licenseService,
            ILogger<PlaylistAddWorkflowService> logger)
        {
            _mediaListService = mediaListService;
            _licenseService = licenseService;
            _logger = logger;
        }

        public async Task<PlaylistAddWorkflowResult> AddFilesAsync(PlaylistAddWorkflowRequest request)
        {
            // Passes the playlist's current count so the limit also counts items that are already
            // there.
            var enforcement = _licenseService.EnforceFileCountLimit(
                request.InputFiles, request.Playlist.MediaFileList.Count);
            var acceptedFiles = enforcement.AcceptedFiles;

            // Nothing to import, for example because the limit is already reached. The result is
            // success with empty failure and added lists.
            if (acceptedFiles.Count == 0)
            {
                return new PlaylistAddWorkflowResult(
                    true, false, enforcement.LimitReached,
                    acceptedFiles, Array.Empty<(string, string)>(), Array.Empty<MediaFile>());
            }

            var totalFiles = acceptedFiles.Count;
            var failedFiles = new List<(string FilePath, string Message)>();
            var addedMediaFiles = new List<MediaFile>();

            try
            {
                for (var i = 0; i < totalFiles; i++)
                {
                    request.CancellationToken.ThrowIfCancellationRequested();
                    // A negative InsertIndex means append. Otherwise the index moves on by the
                    // number already added, so the files keep their input order: with InsertIndex
                    // 2, the third file goes to 4 once two have been added. Failed files do not
                    // move it.
                    var currentInsertIndex = request.InsertIndex >= 0
                        ? (int?)(request.InsertIndex + addedMediaFiles.Count)
                        : null;

                    var result = await _mediaListService.AddMediaToMediaList(
                        request.Playlist,
                        acceptedFiles[i],
                        i + 1,
                        totalFiles,
                        request.CancellationToken,
                        request.Progress ?? new NullProgress(),
                        currentInsertIndex);

                    if (result.Success)
                    {
                        // When appending, the new item is taken to be the last one. The bounds
                        // check skips recording it if the list did not grow as expected.
                        var insertedIndex = currentInsertIndex
                            ?? request.Playlist.MediaFileList.Count - 1;

                        if (insertedIndex >= 0 && insertedIndex < request.Playlist.MediaFileList.Count)
                            addedMediaFiles.Add(request.Playlist.MediaFileList[insertedIndex]);

                        continue;
                    }

                    // A cancellation reported in the result is turned into an exception. This
                    // sends it through the same rollback as a token cancellation.
                    if (result.IsCancelled)
                        throw new OperationCanceledException(request.CancellationToken);

                    var message = result.ErrorMessage ?? "The file could not be imported.";
                    failedFiles.Add((acceptedFiles[i], message));
                }

                return new PlaylistAddWorkflowResult(
                    failedFiles.Count == 0,
                    false,
                    enforcement.LimitReached,
                    acceptedFiles,
                    failedFiles,
                    addedMediaFiles);
            }
            catch (OperationCanceledException)
            {
                // Only items recorded in addedMediaFiles are removed. Failed files were never
                // inserted.
                foreach (var item in addedMediaFiles)
                    request.Playlist.MediaFileList.Remove(item);

                return new PlaylistAddWorkflowResult(
                    false, true, enforcement.LimitReached,
                    acceptedFiles, failedFiles, Array.Empty<MediaFile>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Playlist add workflow failed unexpectedly.");
                // Unlike cancellation, partial additions stay in the playlist and are reported as
                // added.
                return new PlaylistAddWorkflowResult(
                    false, false, enforcement.LimitReached,
                    acceptedFiles, failedFiles, addedMediaFiles);
            }
        }

        /// <summary>
        /// Used when the request has no progress reporter, so the media list service always gets a
        /// non-null one.
        /// </summary>
        private sealed class NullProgress : IProgress<ConversionProgress>
        {
            public void Report(ConversionProgress value)
            {
            }
        }
    }
}
