/*
 * Checks the signature of an installer file at a path and returns a ResultWrapper.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IInstallerSignatureVerifier
{
    ResultWrapper<bool> Verify(string filePath);
}
