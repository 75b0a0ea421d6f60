/*
 * Reads licence file text into a LicenseFileResult whose Problem names what failed.
 */
namespace MiteZo.Services;

public interface ILicenseFileValidator
{
    LicenseFileResult Read(string fileText);
}
