/*
 * Checks a signed licence token against this machine's ID.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface ILicenseTokenValidator
{
    bool Verify(SignedLicenseToken token, string thisMachineId);
}
