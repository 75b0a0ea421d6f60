/*
 * Persists the licence file text and a separate LicenseState, each with load, save or delete.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface ILicenseFileStore
{
    Task<string?> LoadLicenseTextAsync();
    Task SaveLicenseAsync(LicenseFile file);
    Task DeleteLicenseAsync();
    Task<LicenseState> LoadStateAsync();
    Task SaveStateAsync(LicenseState state);
}
