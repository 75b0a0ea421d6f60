/*
 * Resolves the presentation background payload from settings at a given image width.
 */
namespace MiteZo.Services;

public interface IPresentationBackgroundService
{
    Task<PresentationBackgroundPayload> ResolveFromSettingsAsync(int imageWidth, CancellationToken cancellationToken);
}
