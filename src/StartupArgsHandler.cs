using System.Collections.Generic;
using System.IO;

using MiteZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace MiteZo;

/// <summary>
/// Handles file-path arguments passed to the app at launch (e.g. the user ran
/// <c>MiteZo.exe file.pptx</c>). The first argument, if it is an existing
/// file, is opened through <c>MainWindowVM.Files.OpenFileFromArgsAsync</c>.
/// </summary>
public sealed class StartupArgsHandler
{
    private readonly IServiceProvider _services;

    public StartupArgsHandler(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public async Task HandleAsync(string[] args)
    {
        // No arguments, or a null array, means a normal launch with nothing to open.
        if (args == null || args.Length <= 0)
        {
            return;
        }

        // Only args[0] is opened, the same argument a second launch forwards.
        var filePath = args[0];
        // File.Exists is also false for a directory, so a folder path is logged and skipped.
        if (!File.Exists(filePath))
        {
            Log.Warning("StartupArgsHandler: argument is not a file that exists - '{Arg}'", filePath);
            return;
        }

        try
        {
            var vm = _services.GetRequiredService<MainWindowVM>();
            await vm.Files.OpenFileFromArgsAsync(new List<string> { filePath });
        }
        catch (Exception ex)
        {
            // A failed open at startup should not stop the rest of the
            // app from loading — log and continue.
            Log.Error(ex, "StartupArgsHandler: failed to open file from args.");
        }
    }
}
