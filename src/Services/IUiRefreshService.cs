/*
 * Timer events for playback ticks and update checks, running between Start and Stop.
 */
namespace MiteZo.Services;

public interface IUiRefreshService
{
    event EventHandler<PlaybackTickEventArgs>? PlaybackTick;
    event EventHandler? UpdateCheckTick;

    void Start();
    void Stop();
}
