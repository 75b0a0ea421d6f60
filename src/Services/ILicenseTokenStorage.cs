/*
 * Loads or deletes a stored SignedLicenseToken; a load may yield null.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface ILicenseTokenStorage
{
    Task<SignedLicenseToken?> LoadAsync();
    Task DeleteAsync();
}
