/*
 * Holds the Loop, AutoPlay, Shuffle and AutoQueue flags for binding; the two sync calls copy them
 * in from a MediaList and write them back.
 */
using System.ComponentModel;
using MiteZo.Model;

namespace MiteZo.Services;

public interface IPlaylistOptionsService : INotifyPropertyChanged
{
    bool Loop { get; set; }
    bool AutoPlay { get; set; }
    bool Shuffle { get; set; }
    bool AutoQueue { get; set; }
    bool ShouldShowSlideDurationControl { get; }

    void SyncFromPlaylist(MediaList playlist);
    void SyncToPlaylist(MediaList playlist);
    void RefreshSlideDurationVisibility(MediaList playlist);
}
