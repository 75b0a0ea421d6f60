/*
 * Removes a legacy URI scheme registration when one is present.
 */
namespace MiteZo.Services;

public interface ILegacyUriSchemeCleanup
{
    void RemoveIfPresent();
}
