using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using MiteZo.Model;

namespace MiteZo.Services;

/// <summary>
/// File and folder work for the other services. Every call goes through SafeExecuteAsync, so a
/// failure is logged and comes back as a Fail result, with IsFileInUse set when another program
/// holds the file and IsCancelled set when the operation was cancelled.
/// </summary>
public class SystemIOService : BaseService<SystemIOService>, ISystemIOService
{
    /// <summary>
    /// Playlists and user.config are written indented, with enums by name. Names and numbers are
    /// both read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public SystemIOService(ILogger<SystemIOService> logger) : base(logger)
    {
    }

    public string CombinePaths(string path1, string path2) => Path.Combine(path1, path2);

    public string ExtractFilename(string path) => Path.GetFileName(path);

    public string ExtractFilenameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// The extension keeps its dot (".mp4"), and is empty when the name has none.
    /// </summary>
    public string ExtractFileExtension(string path) => Path.GetExtension(path);

    /// <summary>
    /// Succeeds when the folder already exists.
    /// </summary>
    public async Task<ResultWrapper<bool>> CreateDirectory(string path)
    {
        return await SafeExecuteAsync(() => Task.FromResult(Directory.CreateDirectory(path).Exists), $"Could not create the folder {path}");
    }

    /// <summary>
    /// Data tells whether the file is there; Success is false only when the check itself failed.
    /// </summary>
    public async Task<ResultWrapper<bool>> FileExists(string path)
    {
        return await SafeExecuteAsync(() => Task.FromResult(File.Exists(path)), $"Could not check for the file {path}");
    }

    /// <summary>
    /// A file that is not there counts as deleted.
    /// </summary>
    public async Task<ResultWrapper<bool>> DeleteFile(string path)
    {
        return await SafeExecuteAsync(() =>
        {
            File.Delete(path);
            return Task.FromResult(true);
        }, $"Could not delete the file {path}");
    }

    /// <summary>
    /// Opens the file and hands the stream to the operation. An exception thrown by the opening or by
    /// the operation becomes a Fail result carrying that exception's message.
    /// </summary>
    public async Task<ResultWrapper<bool>> FileStreamOperation(string path, FileMode mode, FileAccess access, Func<Stream, Task> operation)
    {
        return await SafeExecuteAsync(async () =>
        {
            await using var stream = new FileStream(path, mode, access);
            await operation(stream);
            return true;
        }, $"File operation failed on {path}");
    }

    /// <summary>
    /// A missing or unreadable file fails. A file holding JSON null succeeds with null Data.
    /// </summary>
    public async Task<ResultWrapper<T>> StreamReadAsync<T>(string path, CancellationToken ct = default)
    {
        return await SafeExecuteAsync<T>(async () =>
        {
            await using var stream = File.OpenRead(path);
            return (await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, ct))!;
        }, $"Could not read {path}");
    }

    /// <summary>
    /// Replaces the whole file.
    /// </summary>
    public async Task<ResultWrapper<bool>> StreamWriteAsync<T>(T data, string path, CancellationToken ct = default)
    {
        return await SafeExecuteAsync(async () =>
        {
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, data, JsonOptions, ct);
            return true;
        }, $"Could not write {path}");
    }
}
