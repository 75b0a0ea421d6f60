/*
 * Kinds of media list that Initialize and SaveMediaListAs take; tests save as Playlist.
 */
namespace MiteZo.Model;

public enum MediaListType
{
    None,
    Playlist
}
