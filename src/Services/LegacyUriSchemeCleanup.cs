using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MiteZo.Services;

/// <summary>
/// Removes the mitezo:// link handler that an earlier build registered for the current user.
/// Nothing is asked and nothing else is touched.
/// </summary>
public sealed class LegacyUriSchemeCleanup : ILegacyUriSchemeCleanup
{
    internal const string SchemeKey = @"Software\Classes\mitezo";

    private readonly ILogger<LegacyUriSchemeCleanup> _logger;

    public LegacyUriSchemeCleanup(ILogger<LegacyUriSchemeCleanup> logger)
        => _logger = logger;

    public void RemoveIfPresent()
    {
        try
        {
            // Opening first lets a machine that never had the handler return without deleting
            // anything or writing a log line.
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(SchemeKey))
            {
                if (key is null)
                    return;
            }

            Registry.CurrentUser.DeleteSubKeyTree(SchemeKey, throwOnMissingSubKey: false);
            _logger.LogInformation("Removed the mitezo:// link handler left by an earlier MiteZo.");
        }
        catch (Exception ex)
        {
            // Failure is only logged; startup carries on with the handler left in place.
            _logger.LogWarning(ex, "Could not remove the old mitezo:// link handler.");
        }
    }
}
