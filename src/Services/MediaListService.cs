/*
 * Keeps a playlist-style MediaList in memory, loads it from a file, saves it back, and reorders or
 * deletes the items a user has selected. Loading reads the file twice. The first read is a small
 * probe for the version string; the second read either takes the current shape or goes through the
 * single legacy migration. Each entry is then turned into a MediaFile through IMediaFileService
 * and added on the application dispatcher. Saving rebuilds the filename and notes lists in step
 * with MediaFileList, so a later open can pair notes with files by position. Move and delete
 * operations work on the selection in list order, not in the order it was picked.
 */
using System.Collections.Generic;
using System.Windows;
using MiteZo.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MiteZo.Services
{
    public class MediaListService : BaseService<MediaListService>, IMediaListService
    {
        private readonly IMediaFileService _mediaFileService;
        private readonly ISystemIOService _systemIOService;
        private readonly IDialogService _dialogService;

        // media list file filter strings
        string saveMediaListFilter;
        string openMediaListFilter;

        MediaList _mediaList;

        public MediaListService(IMediaFileService mediaFileService, ISystemIOService systemIOService, IDialogService dialogService, Microsoft.Extensions.Logging.ILogger<MediaListService> logger)
            : base(logger)
        {
            _mediaFileService = mediaFileService;
            _systemIOService = systemIOService;
            _dialogService = dialogService;
        }

        public void Initialize(MediaList mediaList, MediaListType type)
        {
            // The list passed in is stored and reset to defaults. Type is assigned only after
            // ClearToDefaults, so the new type is not lost in the reset.
            _mediaList = mediaList;
            _mediaList.ClearToDefaults();

            mediaList.Type = type;

            // construct media save and open filter
            saveMediaListFilter = "(*." + type.ToString() + ") | *." + type.ToString();
            // For a type value X, the open filter reads "X (*.X)|*.X": a label, then the pattern
            // after the pipe.
            openMediaListFilter = type.ToString() + " (*." + type.ToString() + ")|*." + type.ToString();
        }

        #region Media List interactions

        // Add a pre-validated/sanitized file path to the MediaList
        // Will null reference exception if given a null media list
        public async Task<ResultWrapper<MediaList>> AddMediaToMediaList(MediaList mediaList, string mediaFilePath, int currentFileIndex, int totalFileCount, System.Threading.CancellationToken ct, IProgress<ConversionProgress> progress, int? insertIndex = null)
        {
            // Type is read outside the wrapped delegate because the error message argument is
            // built before SafeExecuteAsync runs.
            var type = mediaList.Type;
            return await this.SafeExecuteAsync(async () =>
            {
                var result = await _mediaFileService.CreateMediaFile(mediaFilePath, currentFileIndex, totalFileCount, progress, ct);
                // A cancelled or failed creation becomes an exception inside the delegate, so
                // nothing is added to the list in either case.
                if (result.IsCancelled)
                    throw new OperationCanceledException();
                if (!result.Success)
                    throw new Exception(result.ErrorMessage);

                // Invoke runs the change on the application's dispatcher and blocks until it is
                // done, so the list returned below already holds the new item.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Valid insert positions run from 0 to Count, and Count means the end. With 3
                    // items, an index of 3 inserts last, while an index of 5, -1 or null falls
                    // through to Add.
                    if (insertIndex.HasValue && insertIndex.Value >= 0 && insertIndex.Value <= mediaList.MediaFileList.Count)
                    {
                        mediaList.MediaFileList.Insert(insertIndex.Value, result.Data);
                        return;
                    }

                    mediaList.MediaFileList.Add(result.Data);
                });

                return mediaList;
            }, $"Error adding '{_systemIOService.ExtractFilename(mediaFilePath)}' to the {type}.");
        }

        public async Task<ResultWrapper<MediaList>> OpenMediaList(string mediaListFilePath, MediaList mediaList, string dialogTitle, string dialogFilter, string dialogDefaultExtension, System.Threading.CancellationToken ct, IProgress<ConversionProgress> progress, MediaListOpenOptions? options)
        {
            // A null options argument becomes a default instance, so the Append, InsertIndex and
            // MaxItems reads below need no null checks. LimitReached is written to this instance,
            // so a caller that passed null never sees it.
            options ??= new MediaListOpenOptions();

            return await this.SafeExecuteAsync(async () =>
            {
                // Only the version field matters here. It decides which full shape the file is
                // read as next.
                ResultWrapper<MediaListFileVersionProbe> versionResult = await _systemIOService.StreamReadAsync<MediaListFileVersionProbe>(mediaListFilePath, default);
                if (!versionResult.Success || versionResult.Data == null)
                    throw new Exception("The file at " + mediaListFilePath + " could not be read.");

                string fileVersion = versionResult.Data.MediaListFileVersionNumber;

                ResultWrapper<MediaListFile> fileVersionResult;
                // A missing version never equals the current number, so it takes the migration
                // branch and fails there.
                if (string.Equals(fileVersion, MediaListFile.ModelVersionNumber))
                {
                    // Current version: read the full file shape
                    ResultWrapper<MediaListFile> currentResult = await _systemIOService.StreamReadAsync<MediaListFile>(mediaListFilePath, default);
                    if (!currentResult.Success || currentResult.Data == null)
                        throw new Exception("The file at " + mediaListFilePath + " could not be read.");

                    fileVersionResult = ResultWrapper<MediaListFile>.Ok(currentResult.Data);
                }
                else
                {
                    // Legacy version: migrate into the current shape
                    fileVersionResult = await MigrateToCurrentVersionAsync(mediaListFilePath, fileVersion);
                    if (!fileVersionResult.Success || fileVersionResult.Data == null)
                        throw new Exception("Playlist version \"" + fileVersion + "\" could not be migrated and is incompatible with this version of the software.");
                }

                var warnings = new List<string>();
                MediaListFile fileAttributes = fileVersionResult.Data;
                // When not appending, the list is reset on the dispatcher while keeping its
                // current Type. The attributes read from disk then replace the old ones, and the
                // path is recorded so a later SaveMediaList writes back to the same file.
                if (!options.Append)
                {
                    var type = mediaList.Type;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Initialize(mediaList, type);
                    });
                    mediaList.MediaListFileAttributes = fileAttributes;
                    mediaList.MediaListFileAttributes.MediaListFilePath = mediaListFilePath;
                }

                if (fileAttributes.MediaFilenameList != null)
                {
                    int currentFileIndex = 0;
                    int totalFileCount = fileAttributes.MediaFilenameList.Count;
                    // An explicit position is used only when appending with an InsertIndex;
                    // otherwise -1 sends every item through Add.
                    int insertAt = options.Append && options.InsertIndex is int idx
                                    ? idx
                                    : -1; // -1 means "append to end"
                    foreach (string filePath in fileAttributes.MediaFilenameList)
                    {
                        // The counter is advanced before use, so progress reports are 1-based, and
                        // the matching notes entry is at currentFileIndex - 1.
                        currentFileIndex++;
                        ct.ThrowIfCancellationRequested();

                        // The limit counts items already in the list, including ones present
                        // before an append. If MaxItems is 10, the list holds 8 and the file lists
                        // 5, two items are added and then LimitReached is set.
                        if (mediaList.MediaFileList.Count >= options.MaxItems)
                        {
                            options.LimitReached = true;
                            break;
                        }

                        ResultWrapper<MediaFile> mediaFileResult = await _mediaFileService.CreateMediaFile(filePath, currentFileIndex, totalFileCount, progress, ct);
                        if (mediaFileResult.IsCancelled)
                            throw new OperationCanceledException();

                        // A failed file is skipped, but the counter has already moved on. This
                        // keeps the notes of later files paired with their own filenames.
                        if (mediaFileResult.Success && mediaFileResult.Data != null)
                        {
                            // The notes list may be missing or shorter than the filename list, so pair Notes defensively.
                            if (fileAttributes.MediaNotesList is { } notesList && currentFileIndex - 1 < notesList.Count)
                                mediaFileResult.Data.Notes = notesList[currentFileIndex - 1];

                            // The result is copied into a local so the dispatcher delegate
                            // captures this item, not a later loop value.
                            var dispatchData = mediaFileResult.Data;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // insertAt grows after each insert, so the files keep their file
                                // order. With insertAt 2, files A and B land at 2 and 3. If the
                                // list has shrunk below insertAt, the item is appended instead.
                                if (insertAt >= 0 && insertAt <= mediaList.MediaFileList.Count)
                                    mediaList.MediaFileList.Insert(insertAt++, dispatchData);
                                else
                                    mediaList.MediaFileList.Add(dispatchData);
                            });
                        }
                        else if (!mediaFileResult.IsCancelled)
                        {
                            // Cancellation has already thrown above, so this records the path of
                            // any file that could not be created.
                            warnings.Add(filePath);
                        }
                    }
                }

                // A partly loaded list still counts as a success; the warnings carry the skipped
                // paths.
                return ResultWrapper<MediaList>.Ok(mediaList, warnings);
            }, "Failed to load playlist");
        }

        // Dispatches to the version-specific converter once we know what's on disk.
        private async Task<ResultWrapper<MediaListFile>> MigrateToCurrentVersionAsync(string filePath, string fileVersion)
        {
            // Only the one legacy version has a converter. Any other unknown version fails here,
            // which makes OpenMediaList throw its incompatibility message.
            if (string.Equals(fileVersion, MediaListFile.LegacyV100VersionNumber))
            {
                ResultWrapper<MediaListFileV100> legacyResult = await _systemIOService.StreamReadAsync<MediaListFileV100>(filePath, default);
                if (!legacyResult.Success || legacyResult.Data == null)
                    return ResultWrapper<MediaListFile>.Fail("Failed to read legacy v" + fileVersion + " playlist file.");

                return ResultWrapper<MediaListFile>.Ok(legacyResult.Data.ToCurrentVersion());
            }

            return ResultWrapper<MediaListFile>.Fail("No migration path exists for playlist version \"" + fileVersion + "\".");
        }

        // Verifies the MediaList object
        // Returns either Ok(true) or Fail
        private ResultWrapper<bool> MediaFileValidationBeforeSave(MediaList mediaList)
        {
            // The checks run from most basic to most specific, and the first failure returns its
            // own message.
            if (mediaList == null)
                return ResultWrapper<bool>.Fail("Playlist data is missing.");

            if (mediaList.MediaFileList == null || mediaList.MediaFileList.Count == 0)
                return ResultWrapper<bool>.Fail("Cannot save an empty playlist. Please add at least one media file.");

            if (string.IsNullOrWhiteSpace(mediaList.MediaListFileAttributes.MediaListFilePath))
                return ResultWrapper<bool>.Fail("The save path is invalid. Please use 'Save As' to select a location.");

            return ResultWrapper<bool>.Ok(true);
        }

        // Saves an entire Media List to the selected filename given the required settings as sent by the Ui
        public async Task<ResultWrapper<bool>> SaveMediaList(MediaList mediaList)
        {
            return await this.SafeExecuteAsync(async () =>
            {
                // A validation failure is raised inside the wrapper, so its message takes the
                // wrapper's failure path and nothing is written.
                var validationResult = MediaFileValidationBeforeSave(mediaList);
                if (!validationResult.Success)
                    throw new Exception(validationResult.ErrorMessage);

                // build list of media filenames
                mediaList.MediaListFileAttributes.MediaFilenameList.Clear();   // clear out old list
                // The notes list may be absent in attributes loaded from an older file, so it is
                // created before clearing.
                mediaList.MediaListFileAttributes.MediaNotesList ??= new List<string>();
                mediaList.MediaListFileAttributes.MediaNotesList.Clear();      // lock-step with FilenameList so Notes can't drift on re-save
                foreach (MediaFile mediaFile in mediaList.MediaFileList)
                {
                    // Index i of the filename list and index i of the notes list describe the same
                    // item; OpenMediaList relies on that pairing.
                    mediaList.MediaListFileAttributes.MediaFilenameList.Add(mediaFile.FilePath);
                    mediaList.MediaListFileAttributes.MediaNotesList.Add(mediaFile.Notes);
                }

                // The whole attributes object, including both lists and the version number, is
                // written to the recorded path.
                return await _systemIOService.StreamWriteAsync(mediaList.MediaListFileAttributes, mediaList.MediaListFileAttributes.MediaListFilePath, default);
            }, string.Empty);
        }

        public async Task<ResultWrapper<bool>> SaveMediaListAs(MediaList mediaList, MediaListType type)
        {
            // construct media save filter
            string mediaSaveFilter = "(*." + type + ")" + "|*." + type;

            ResultWrapper<string> fileResult = await _dialogService.SaveFileDialog(mediaSaveFilter);
            // A failed or cancelled dialog is copied into a bool result and leaves the list
            // untouched.
            if (!fileResult.Success) return new ResultWrapper<bool> { Success = false, IsCancelled = fileResult.IsCancelled, ErrorMessage = fileResult.ErrorMessage };

            // null == cancel, empty string = inline edit single selected playlist item, not-empty is valid file path
            if (fileResult.Data != null)
            {
                mediaList.MediaListFileAttributes.MediaListFilePath = fileResult.Data;
            }
            else
            {
                // An empty path makes the save validation fail with the "use Save As" message
                // rather than writing anywhere.
                mediaList.MediaListFileAttributes.MediaListFilePath = string.Empty;
            }

            // The current version number is stamped on the file, so reopening it takes the direct
            // read path instead of migration.
            mediaList.MediaListFileAttributes.MediaListFileVersionNumber = MediaListFile.ModelVersionNumber;

            return await SaveMediaList(mediaList);
        }

        public List<MediaFile> GetOrderedPlaylistSelection(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems)
        {
            // The result follows list order, not selection order, and drops items that are not in
            // the list. With list [A,B,C] and selection [C,A, A], the result is [A,C].
            if (selectedItems is { Count: > 0 })
            {
                var selectedSet = new HashSet<MediaFile>(selectedItems);
                return mediaList.MediaFileList.Where(selectedSet.Contains).ToList();
            }

            return new List<MediaFile>();
        }

        public void MoveSelectedPlaylistItemsUp(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems)
        {
            List<MediaFile> orderedSelection = GetOrderedPlaylistSelection(mediaList, selectedItems);
            if (orderedSelection.Count == 0)
                return;

            // IndexOf finds the first matching position. Indexes are sorted so the edge check and
            // the move order below can rely on them.
            var selectedIndexes = orderedSelection
                .Select(item => mediaList.MediaFileList.IndexOf(item))
                .Where(index => index >= 0)
                .OrderBy(index => index)
                .ToList();

            // If the topmost selected item is already first, nothing moves, so the selection keeps
            // its spacing.
            if (selectedIndexes.Count == 0 || selectedIndexes[0] == 0)
                return;

            // Ascending order lets each item step over its upper neighbour. For [A,B,C,D] with B
            // and D selected (1 and 3), the result is [B,A,D,C].
            foreach (int index in selectedIndexes)
            {
                mediaList.MediaFileList.Move(index, index - 1);
            }
        }

        public void MoveSelectedPlaylistItemsDown(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems)
        {
            List<MediaFile> orderedSelection = GetOrderedPlaylistSelection(mediaList, selectedItems);
            if (orderedSelection.Count == 0)
                return;

            var selectedIndexes = orderedSelection
                .Select(item => mediaList.MediaFileList.IndexOf(item))
                .Where(index => index >= 0)
                .OrderBy(index => index)
                .ToList();

            // Mirrors the upward case: if the last selected item is already at the bottom, the
            // whole move is skipped.
            if (selectedIndexes.Count == 0 || selectedIndexes[^1] >= mediaList.MediaFileList.Count - 1)
                return;

            // Going from the highest index down keeps a moved item from being pushed a second time
            // by a neighbour that moves after it.
            for (int i = selectedIndexes.Count - 1; i >= 0; i--)
            {
                int index = selectedIndexes[i];
                mediaList.MediaFileList.Move(index, index + 1);
            }
        }

        // Move the selected items as one contiguous block to the insertion index.
        // Returns the new head index, or -1 if the selection is empty.
        public int MoveSelectedPlaylistItemsToIndex(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems, int targetIndex)
        {
            List<MediaFile> orderedSelection = GetOrderedPlaylistSelection(mediaList, selectedItems);
            if (orderedSelection.Count == 0)
                return -1;

            var selectedIndexes = orderedSelection
                .Select(item => mediaList.MediaFileList.IndexOf(item))
                .Where(index => index >= 0)
                .OrderBy(index => index)
                .ToList();

            if (selectedIndexes.Count == 0)
                return -1;

            // A negative target means drop at the end.
            int insertionIndex = targetIndex < 0 ? mediaList.MediaFileList.Count : targetIndex;
            int head = selectedIndexes[0];
            int tail = selectedIndexes[^1] + 1;

            // No-op when the drop lands inside the current selection range — avoids a selection jump.
            if (insertionIndex >= head && insertionIndex <= tail)
                return head;

            // Removals from higher indices first keep the lower ones stable.
            int removedBefore = selectedIndexes.Count(index => index < insertionIndex);
            // Each removed item that sat before the drop point shifts that point down by one. For
            // [A,B,C,D,E] with B and C selected and a target of 5, removedBefore is 2 and the
            // adjusted index is 3. The result is [A,D,E,B,C], and 3 is returned.
            int adjustedInsertionIndex = insertionIndex - removedBefore;

            for (int i = selectedIndexes.Count - 1; i >= 0; i--)
                mediaList.MediaFileList.RemoveAt(selectedIndexes[i]);

            // The block is reinserted in list order, one slot after another, starting at the
            // adjusted index.
            for (int i = 0; i < orderedSelection.Count; i++)
                mediaList.MediaFileList.Insert(adjustedInsertionIndex + i, orderedSelection[i]);

            return adjustedInsertionIndex;
        }

        public void DeleteSelectedPlaylistItems(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems)
        {
            // Descending order means each removal leaves the indexes still waiting to be deleted
            // unchanged.
            var indexesToDelete = GetOrderedPlaylistSelection(mediaList, selectedItems)
                .Select(item => mediaList.MediaFileList.IndexOf(item))
                .Where(index => index >= 0)
                .OrderByDescending(index => index)
                .ToList();

            if (indexesToDelete.Count == 0)
                return;

            // The slide associations are cleared before each removal, so no removed item keeps
            // links to slides.
            foreach (int indexToDelete in indexesToDelete)
            {
                // orphan the associated slides
                mediaList.MediaFileList[indexToDelete].AssociatedSlides.Clear();

                // delete the item from the media list
                RemoveFromMediaList(mediaList, indexToDelete);
            }
        }

        // Remove a single item from the media list given its index
        public void RemoveFromMediaList(MediaList mediaList, int indexToRemove)
        {
            // An index outside the list is ignored and nothing is removed.
            if (indexToRemove >= 0 && indexToRemove < mediaList.MediaFileList.Count)
                mediaList.MediaFileList.RemoveAt(indexToRemove);
        }
        #endregion
    }
}
