/*
 * Builds a MediaFile from a path, with batch position, progress and cancellation.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IMediaFileService
{
    Task<ResultWrapper<MediaFile>> CreateMediaFile(string filePath, int currentFileIndex, int totalFileCount, IProgress<ConversionProgress>? progress, CancellationToken ct);
}
