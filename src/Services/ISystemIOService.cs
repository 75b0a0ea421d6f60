/*
 * Path helpers are synchronous and file calls are async. FileStreamOperation opens a stream with
 * the given mode and access and hands it to the caller's function. StreamReadAsync and
 * StreamWriteAsync move a typed object to and from JSON, which is how the tests read back saved
 * playlists.
 */
using MiteZo.Model;

namespace MiteZo.Services;

/// <summary>File, folder and JSON work; failures come back as results rather than exceptions.</summary>
public interface ISystemIOService
{
    string CombinePaths(string path1, string path2);
    string ExtractFilename(string path);
    string ExtractFilenameWithoutExtension(string path);
    string ExtractFileExtension(string path);

    Task<ResultWrapper<bool>> CreateDirectory(string path);
    Task<ResultWrapper<bool>> FileExists(string path);
    Task<ResultWrapper<bool>> DeleteFile(string path);
    Task<ResultWrapper<bool>> FileStreamOperation(string path, FileMode mode, FileAccess access, Func<Stream, Task> operation);
    Task<ResultWrapper<T>> StreamReadAsync<T>(string path, CancellationToken ct = default);
    Task<ResultWrapper<bool>> StreamWriteAsync<T>(T data, string path, CancellationToken ct = default);
}
