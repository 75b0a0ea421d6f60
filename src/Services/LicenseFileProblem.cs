/*
 * Reasons a licence file can fail to read, reported in LicenseFileResult.Problem.
 */
namespace MiteZo.Services;

public enum LicenseFileProblem
{
    None,
    NotALicenseFile,
    WrongFormat,
    MissingFields,
    BadPayload,
    BadSignature,
    NoPublicKey
}
