/*
 * Auto-play: start with an advance callback and token, then stop, query or dispose.
 */
namespace MiteZo.Services;

public interface IAutoPlayService : IDisposable
{
    bool IsAutoPlaying { get; }
    Task StartAutoPlayAsync(Func<Task> onAdvance, CancellationToken cancellationToken = default);
    void StopAutoPlay();
}
