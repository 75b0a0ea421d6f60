/*
 * Opens a URL externally; the bool reports whether that worked.
 */
namespace MiteZo.Services;

public interface IExternalLinkService
{
    bool TryOpenUrl(string url);
}
