/*
 * Keeps the current playlist, which is an empty MediaList until SetPlaylist replaces it.
 * SetPlaylist stores the given instance and sets its Type on that same object.
 */
using MiteZo.Model;
using System;

namespace MiteZo.Services;

public class PlaylistStateService : IPlaylistStateService
{
    private MediaList _currentPlaylist = new();

    /// <inheritdoc />
    public MediaList CurrentPlaylist => _currentPlaylist;

    /// <inheritdoc />
    public void SetPlaylist(MediaList playlist, MediaListType type)
    {
        _currentPlaylist = playlist;
        _currentPlaylist.Type = type;
    }
}
