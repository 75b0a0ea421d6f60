/*
 * Drives playback of a playlist item and its active slide. It exposes the play/pause visuals,
 * slider state, live image, status text and slide notes for binding. Events report finished stop
 * tasks, menu enablement and the end of auto-play. Calls take the item and the slide in focus,
 * which may be null.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;
using MiteZo.Model;

namespace MiteZo.Services;

public interface IPlaybackOrchestratorService : INotifyPropertyChanged
{
    event EventHandler? StopTasksCompleted;
    event EventHandler<bool>? MenuItemsEnabledChanged;
    event EventHandler? AutoPlayFinished;

    bool PlayPauseButtonShowsPauseIcon { get; }
    bool PlayPauseButtonIsPausedVisual { get; }
    bool VideoPositionSliderEnabled { get; }
    BitmapSource? LiveImage { get; }
    string StatusText { get; }
    string SlideNotes { get; }

    Task PlayPauseAsync(MediaFile item, Slide? activeSlide, CancellationToken ct = default);
    Task StopAsync();
    Task PlayOverrideAsync(MediaFile item, Slide? activeSlide);
    Task HandleEndReachedAsync();
    Task HandlePlaybackErrorAsync();
    void SetPendingSeek(float percent);
    void DoStopTasks(bool suppressBackgroundRestore = false);
    void ReactivateVisualLayer(bool wasLive);
    bool IsEmbeddedMediaSlide(Slide? slide);
    Task ShowSlideAsync(MediaFile item, Slide? activeSlide);
}
