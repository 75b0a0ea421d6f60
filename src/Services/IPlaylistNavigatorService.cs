/*
 * Keeps the queued file and slide apart from the playing ones: selection sets the queue,
 * MarkPlaying and ClearPlaying set what plays, and Step and AutoAdvance return a bool.
 */
using System.ComponentModel;
using MiteZo.Model;

namespace MiteZo.Services;

public interface IPlaylistNavigatorService : INotifyPropertyChanged
{
    Slide? QueuedSlide { get; }
    MediaFile? QueuedMediaFile { get; }
    Slide? PlayingSlide { get; }
    MediaFile? PlayingMediaFile { get; }

    void SelectSlide(Slide slide);
    void SelectFile(MediaFile mediaFile);
    bool Step(PlaylistNavigationDirection direction);
    bool AutoAdvance();
    void MarkPlaying(MediaFile? mediaFile, Slide? slide);
    void ClearPlaying();
    void OnPlaylistChanged();
}
