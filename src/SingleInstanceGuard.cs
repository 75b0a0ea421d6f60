using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

using MiteZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace MiteZo;

//
// Owns the app-lifetime single-instance gate: a named Mutex to detect
// duplicate launches and a named Pipe so a second launch can hand its
// file path to the running instance. The listener loop resolves the
// MainWindowVM from the captured service provider.
//
public sealed class SingleInstanceGuard : IDisposable
{
    internal const string DefaultMutexName = "MiteZo_SingleInstance_Mutex";
    private const string DefaultPipeName = "MiteZo_SingleInstance_Pipe";

    private readonly string _mutexName;
    private readonly string _pipeName;

    private Mutex? _mutex;
    private CancellationTokenSource? _pipeListenerCts;
    private bool _disposed;
    private bool _mutexOwned;

    public SingleInstanceGuard(string? mutexName = null, string? pipeName = null)
    {
        _mutexName = mutexName ?? DefaultMutexName;
        _pipeName = pipeName ?? DefaultPipeName;
    }

    /// <summary>
    /// Try to claim the single-instance mutex. Returns <c>true</c> when
    /// this is the first instance, <c>false</c> when another instance
    /// already owns the mutex (the caller should then forward its args
    /// via <see cref="ForwardArgsToRunningInstanceAsync"/>).
    /// </summary>
    public bool TryAcquire()
    {
        try
        {
            _mutex = new Mutex(false, _mutexName);
            // initiallyOwned false plus a zero timeout means this never blocks. WaitOne(0) returns
            // false at once when another process holds the mutex.
            _mutexOwned = _mutex.WaitOne(0);
            return _mutexOwned;
        }
        catch (AbandonedMutexException)
        {
            // The previous owner crashed while holding the mutex — we
            // get ownership despite the "Abandoned" signal.
            _mutexOwned = true;
            return true;
        }
    }

    /// <summary>
    /// Forward a file path argument to a running instance via the named
    /// pipe. Best-effort: a failure here is logged, not surfaced.
    /// </summary>
    public async Task ForwardArgsToRunningInstanceAsync(string[] args)
    {
        // Only args[0] is sent; further arguments are ignored.
        if (args.Length == 0)
        {
            return;
        }
        await SendFilePathToRunningInstanceAsync(_pipeName, args[0]).ConfigureAwait(false);
    }

    /// <summary>
    /// Start the long-running pipe listener on a background task. Must be
    /// called exactly once after a successful <see cref="TryAcquire"/>.
    /// </summary>
    public void StartPipeListener(IServiceProvider services)
    {
        _pipeListenerCts = new CancellationTokenSource();
        var ct = _pipeListenerCts.Token;
        var pipeName = _pipeName;

        // Fire and forget: the loop ends when the token is cancelled.
        _ = Task.Run(() => RunPipeListenerLoopAsync(pipeName, services, ct), ct);
    }

    private static async Task RunPipeListenerLoopAsync(string pipeName,
                                                       IServiceProvider services,
                                                       CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only one server instance exists at a time. Each pass creates a fresh pipe after
                // the last one is disposed, so forwarded paths are taken one by one, and a client
                // arriving between passes waits within its connect timeout.
                using var server = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                using var reader = new StreamReader(server);
                // Only the first line is read, so each connection carries one path.
                var filePath = await reader.ReadLineAsync(ct).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    await DispatchFileOpenAsync(services, filePath).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break; // app is shutting down
            }
            catch (Exception ex)
            {
                Log.Warning("Pipe listener error: {Msg}", ex.Message);
                // continue / re-try
            }
        }
    }

    private static async Task DispatchFileOpenAsync(IServiceProvider services, string filePath)
    {
        // Awaiting this waits only until the async lambda hands back its task. The listener then
        // accepts new connections while the open may still be running; errors thrown after the
        // lambda's first await do not reach the listener's catch and are logged on the open's task.
        var open = await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // The second exe invocation handed us a file path (e.g. a
            // .playlist that the user double-clicked in Explorer). Bring
            // the existing window to the front (and restore it from
            // minimised) BEFORE dispatching the open so the open's UI
            // updates land on a window that's actually focused.
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow is not null)
            {
                mainWindow.Activate();
                if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
                {
                    mainWindow.WindowState = System.Windows.WindowState.Normal;
                }
            }
            var vm = services.GetRequiredService<MainWindowVM>();
            await vm.Files.OpenFileFromArgsAsync(new List<string> { filePath });
        });
        _ = open.ContinueWith(t => Log.Warning("Opening the forwarded file failed: {Msg}", t.Exception!.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private static async Task SendFilePathToRunningInstanceAsync(string pipeName, string filePath)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", pipeName,
                PipeDirection.Out);

            // Waits up to 3000 ms for the listener. On timeout the exception is logged and the
            // path is dropped.
            await client.ConnectAsync(3000).ConfigureAwait(false);
            // AutoFlush pushes the line into the pipe before the writer and client are disposed.
            using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync(filePath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to send file path to running instance: {Msg}", ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling ends a pending WaitForConnectionAsync with OperationCanceledException, which
        // stops the loop.
        _pipeListenerCts?.Cancel();
        _pipeListenerCts?.Dispose();
        _pipeListenerCts = null;

        // A mutex can be released only by the thread that acquired it. Releasing from another
        // thread throws ApplicationException, so Dispose should run on the thread that called
        // TryAcquire.
        if (_mutexOwned)
        {
            try
            {
                _mutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Mutex was already released — fine.
            }
            _mutexOwned = false;
        }

        _mutex?.Dispose();
        _mutex = null;
    }
}
