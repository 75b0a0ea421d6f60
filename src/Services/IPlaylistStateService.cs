using MiteZo.Model;

namespace MiteZo.Services;

/// <summary>Holds the playlist the program is working on.</summary>
public interface IPlaylistStateService
{
    MediaList CurrentPlaylist { get; }

    void SetPlaylist(MediaList playlist, MediaListType type);
}
