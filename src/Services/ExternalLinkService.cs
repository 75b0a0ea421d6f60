/*
 * Hands a URL to the operating system shell to open, returning false and logging instead of
 * throwing when that fails.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

public sealed class ExternalLinkService : IExternalLinkService
{
    private readonly ILogger<ExternalLinkService> _logger;

    public ExternalLinkService(ILogger<ExternalLinkService> logger)
    {
        _logger = logger;
    }

    public bool TryOpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            _logger.LogWarning("Cannot open URL because it was null or whitespace.");
            return false;
        }

        try
        {
            // UseShellExecute lets the shell choose the handler for the string, such as the
            // default browser for a web address.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open URL: {Url}", url);
            return false;
        }
    }
}
