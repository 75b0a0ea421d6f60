/*
 * Tracks whether the current playlist has unsaved changes and asks the user whether to save them.
 * Callers report edits through MarkDirty and completed saves through MarkSaved. A disposable scope
 * from SuppressDirtyTracking makes MarkDirty a no-op while the scope is alive.
 * SyncFileAttributesBeforeSave rebuilds the filename and notes lists in the playlist's attributes
 * from its media items.
 */
using System.ComponentModel;

using MiteZo.Model;

namespace MiteZo.Services
{
    public sealed class PlaylistSessionService : BaseService<PlaylistSessionService>, IPlaylistSessionService, INotifyPropertyChanged
    {
        private readonly IMessageBoxService _messageBoxService;
        private readonly IMediaListService _mediaListService;
        private bool _isPlaylistDirty;
        /// <summary>
        /// Number of undisposed suppression scopes. Scopes nest, so MarkDirty stays suppressed
        /// until every one of them is disposed.
        /// </summary>
        private int _suppressDirtyDepth;

        public event PropertyChangedEventHandler? PropertyChanged;

        public PlaylistSessionService(
            IMessageBoxService messageBoxService,
            IMediaListService mediaListService,
            Microsoft.Extensions.Logging.ILogger<PlaylistSessionService> logger)
            : base(logger)
        {
            _messageBoxService = messageBoxService;
            _mediaListService = mediaListService;
        }

        public bool IsPlaylistDirty => _isPlaylistDirty;

        /// <summary>
        /// Raises PropertyChanged on every unsuppressed call, even when the playlist was already
        /// dirty.
        /// </summary>
        public void MarkDirty()
        {
            if (_suppressDirtyDepth > 0)
                return;

            _isPlaylistDirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaylistDirty)));
        }

        public void MarkSaved()
        {
            _isPlaylistDirty = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaylistDirty)));
        }

        public IDisposable SuppressDirtyTracking() => new SuppressScope(this);

        /// <summary>
        /// Returns true when the caller may continue: nothing is unsaved, the user answered No, or
        /// the save succeeded. It returns false on Cancel at the prompt, on a cancelled save, or on
        /// a failed save, the last after an error message. Any answer other than No or Cancel is
        /// treated as Yes.
        /// </summary>
        public async Task<bool> CanProceedWithUnsavedChangesAsync(MediaList playlist)
        {
            if (!_isPlaylistDirty)
                return true;

            var messageResult = _messageBoxService.Show(
                "Do you want to save changes to the Playlist?",
                "MiteZo",
                MessageButtons.YesNoCancel,
                MessageIcon.Question);

            if (messageResult == MessageResult.No)
                return true;

            if (messageResult == MessageResult.Cancel)
                return false;

            ResultWrapper<bool> saveResult;
            // A playlist with a null or empty file path goes through Save As, which can be
            // cancelled; otherwise it is saved in place.
            if (string.IsNullOrEmpty(playlist.MediaListFileAttributes.MediaListFilePath))
                saveResult = await _mediaListService.SaveMediaListAs(playlist, MediaListType.Playlist);
            else
                saveResult = await _mediaListService.SaveMediaList(playlist);

            if (saveResult.IsCancelled)
                return false;

            if (saveResult.Success)
            {
                MarkSaved();
                return true;
            }

            _messageBoxService.Show(
                "Unable to save your changes. Please check that you have permission to write to this location and try again.",
                "MiteZo",
                MessageButtons.Ok,
                MessageIcon.Error);

            return false;
        }

        /// <summary>
        /// Rebuilds the two lists in parallel, so entry i of each describes MediaFileList[i]. The
        /// notes list is created first if it is null.
        /// </summary>
        public void SyncFileAttributesBeforeSave(MediaList playlist)
        {
            playlist.MediaListFileAttributes.MediaFilenameList.Clear();
            playlist.MediaListFileAttributes.MediaNotesList ??= new List<string>();
            playlist.MediaListFileAttributes.MediaNotesList.Clear();

            foreach (var media in playlist.MediaFileList)
            {
                playlist.MediaListFileAttributes.MediaFilenameList.Add(media.FilePath);
                playlist.MediaListFileAttributes.MediaNotesList.Add(media.Notes);
            }
        }

        private sealed class SuppressScope : IDisposable
        {
            private readonly PlaylistSessionService _owner;
            private bool _disposed;

            /// <summary>
            /// Creation raises the depth by one. Dispose lowers it at most once, so disposing a
            /// scope twice can't unbalance the counter.
            /// </summary>
            internal SuppressScope(PlaylistSessionService owner)
            {
                _owner = owner;
                _owner._suppressDirtyDepth++;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                _disposed = true;
                _owner._suppressDirtyDepth--;
            }
        }
    }
}
