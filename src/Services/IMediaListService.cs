/*
 * Loading, saving and editing of playlists held in a MediaList. Saves and opens return
 * ResultWrapper results. The selection methods take the user's selected items, which may be null,
 * and reorder or remove them in the list.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IMediaListService
{
    void Initialize(MediaList mediaList, MediaListType type);
    Task<ResultWrapper<MediaList>> AddMediaToMediaList(MediaList mediaList, string mediaFilePath, int currentFileIndex, int totalFileCount, CancellationToken ct, IProgress<ConversionProgress> progress, int? insertIndex = null);
    Task<ResultWrapper<MediaList>> OpenMediaList(string mediaListFilePath, MediaList mediaList, string dialogTitle, string dialogFilter, string dialogDefaultExtension, CancellationToken ct, IProgress<ConversionProgress> progress, MediaListOpenOptions? options);
    /// <summary>
    /// Tests show it writing to the list's MediaListFilePath with no dialog, and failing with a
    /// message when that folder is missing.
    /// </summary>
    Task<ResultWrapper<bool>> SaveMediaList(MediaList mediaList);
    Task<ResultWrapper<bool>> SaveMediaListAs(MediaList mediaList, MediaListType type);
    List<MediaFile> GetOrderedPlaylistSelection(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems);
    void MoveSelectedPlaylistItemsUp(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems);
    void MoveSelectedPlaylistItemsDown(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems);
    int MoveSelectedPlaylistItemsToIndex(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems, int targetIndex);
    void DeleteSelectedPlaylistItems(MediaList mediaList, IReadOnlyList<MediaFile>? selectedItems);
}
