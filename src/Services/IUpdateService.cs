/*
 * Compares AppVersion with a server manifest and performs the update, reporting progress as a
 * double.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IUpdateService
{
    string AppVersion { get; }
    UpdateManifest Manifest { get; }

    Task<ResultWrapper<bool>> CheckIfNeedsUpdate();
    Task<ResultWrapper<bool>> CheckForUpdatesOnStartupAsync();
    Task<ResultWrapper<bool>> PerformUpdate(IProgress<double> progress, CancellationToken ct);
}
