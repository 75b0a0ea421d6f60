using LibVLCSharp.Shared;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace MiteZo.Services;

/// <summary>
/// Creates the VLC engine on a background thread, and looks after the plugin index
/// that sits in the bundled plugins folder.
/// </summary>
internal sealed class LibVlcLoader
{
    /// <summary>
    /// Command-line switch that asks for the plugin index to be rebuilt.
    /// </summary>
    internal const string BuildCacheSwitch = "--build-vlc-cache";

    /// <summary>
    /// Options every engine created by <see cref="Start"/> is given.
    /// </summary>
    internal static readonly string[] Options = { "--audio-resampler=speex", "--speex-resampler-quality=2" };

    private readonly Task<LibVLC> _task;

    private LibVlcLoader(Task<LibVLC> task) => _task = task;

    /// <summary>
    /// Starts creating the VLC engine on a background thread, so the window does not
    /// have to wait for it.
    /// </summary>
    internal static LibVlcLoader Start() => new(Task.Run(() =>
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var libVlc = new LibVLC(Options);
        // Whether the index exists is logged beside the time taken, so a slow start can be read
        // against it.
        Serilog.Log.Information("Startup: VLC engine ready in {Ms} ms (plugin index {Index}).",
            sw.ElapsedMilliseconds, File.Exists(PluginIndexPath) ? "found" : "missing");
        return libVlc;
    }));

    /// <summary>
    /// Blocks the caller until the background creation finishes; an exception thrown while creating
    /// the engine is rethrown here unwrapped.
    /// </summary>
    internal LibVLC Get() => _task.GetAwaiter().GetResult();

    /// <summary>The plugin index inside the bundled plugins folder.</summary>
    internal static string PluginIndexPath => Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "libvlc", "win-x64", "plugins", "plugins.dat");

    /// <summary>
    /// Deletes the plugin index and lets a throwaway engine write a new one.
    /// Returns 0 when the index was written, 2 when it was not, and 1 on an error.
    /// </summary>
    internal static int BuildPluginIndex()
    {
        try
        {
            if (File.Exists(PluginIndexPath))
                File.Delete(PluginIndexPath);

            // The engine is created only for what it writes while starting up, and is disposed at
            // once.
            using (new LibVLC("--reset-plugins-cache"))
            {
            }

            // 2 means the engine started without error, yet no index file appeared afterwards.
            return File.Exists(PluginIndexPath) ? 0 : 2;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Could not write the VLC plugin index.");
            return 1;
        }
    }
}
