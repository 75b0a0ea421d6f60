/*
 * Checks a downloaded update installer in two stages: first Windows' WinVerifyTrust validates the
 * Authenticode signature and its certificate chain, including revocation, then the signer
 * certificate is read back and must carry both the code-signing EKU and one of the trusted
 * identity EKUs. Verify runs the stages in that order, so the certificate is read only from a file
 * whose signature Windows already accepted. A non-zero trust result, an EKU mismatch or a thrown
 * exception becomes a failed ResultWrapper with a user-facing message and a logged warning.
 * Success returns Ok(true). The nested WinTrust class owns the unmanaged memory for the native
 * call and frees it before returning.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services
{
    public sealed class InstallerSignatureVerifier : IInstallerSignatureVerifier
    {
        /// <summary>
        /// Standard code-signing extended key usage OID; the signer must list it in addition to a
        /// trusted identity EKU.
        /// </summary>
        private const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
        private readonly ILogger<InstallerSignatureVerifier> _logger;

        public InstallerSignatureVerifier(ILogger<InstallerSignatureVerifier> logger)
        {
            _logger = logger;
        }

        public ResultWrapper<bool> Verify(string filePath)
        {
            try
            {
                // Zero means the signature is trusted. Any other value rejects the file before the
                // certificate is read, and the code is logged in hex.
                int result = WinTrust.VerifyFile(filePath);
                if (result != 0)
                {
                    _logger.LogWarning("Update installer failed the Windows signature check (WinVerifyTrust 0x{Code:X8}).", result);
                    return ResultWrapper<bool>.Fail("The downloaded update does not have a valid digital signature.");
                }

                using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // Flattens every EKU extension into one list of OID strings. A certificate
                    // with no EKU extension yields an empty list and so fails the check below.
                    var ekus = certificate.Extensions
                        .OfType<X509EnhancedKeyUsageExtension>()
                        .SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>())
                        .Select(o => o.Value)
                        .Where(v => v != null)
                        .ToList();

                    // Both conditions must hold, so a code-signing EKU alone or an identity EKU
                    // alone is rejected. OIDs are compared ordinally as dotted strings.
                    if (!ekus!.Contains(CodeSigningEku) || !ekus.Intersect(TrustedIdentityEkus, StringComparer.Ordinal).Any())
                    {
                        _logger.LogWarning(
                            "Update installer is signed, but not by PrilaNo's signing identity. Subject: {Subject}; EKUs: {Ekus}",
                            certificate.Subject,
                            string.Join(", ", ekus));
                        return ResultWrapper<bool>.Fail("The downloaded update is not signed by PrilaNo.");
                    }

                    _logger.LogInformation("Update installer signature verified ({Subject}).", certificate.Subject);
                    return ResultWrapper<bool>.Ok(true);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not verify the update installer's signature.");
                return ResultWrapper<bool>.Fail("The downloaded update's digital signature could not be verified.");
            }
        }
        /// <summary>
        /// Identity EKUs accepted as proof of the expected signer. A match on any one of them is
        /// enough.
        /// </summary>
        internal static readonly string[] TrustedIdentityEkus =
        {
            "1.3.6.1.4.1.311.97.731459056.364833630.892902152.241304449"
        };

        private static class WinTrust
        {
            private const uint WTD_UI_NONE = 2;
            private const uint WTD_REVOKE_WHOLECHAIN = 1;
            private const uint WTD_CHOICE_FILE = 1;
            private const uint WTD_STATEACTION_IGNORE = 0;
            private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
            private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, [In] ref WINTRUST_DATA pWVTData);

            public static int VerifyFile(string filePath)
            {
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = filePath
                };

                // WINTRUST_DATA holds only a pointer to the file info, so the file info is
                // marshaled into unmanaged memory that stays valid for the whole WinVerifyTrust
                // call.
                IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                try
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                    // Sets no UI and checks revocation along the chain except the root.
                    // STATEACTION_IGNORE means no state handle is left to close afterwards.
                    var trustData = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = fileInfoPtr,
                        dwStateAction = WTD_STATEACTION_IGNORE,
                        dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                    };

                    Guid action = GenericVerifyV2;
                    return WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                }
                finally
                {
                    // DestroyStructure frees the unmanaged path string that StructureToPtr
                    // allocated. It must run before FreeHGlobal releases the block holding that
                    // pointer.
                    Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }

            /// <summary>
            /// Field order mirrors the native WINTRUST_DATA layout. Reordering or removing fields
            /// would hand WinVerifyTrust wrong values.
            /// </summary>
            private struct WINTRUST_DATA
            {
                public uint cbStruct;
                public IntPtr pPolicyCallbackData;
                public IntPtr pSIPClientData;
                public uint dwUIChoice;
                public uint fdwRevocationChecks;
                public uint dwUnionChoice;
                public IntPtr pFile;
                public uint dwStateAction;
                public IntPtr hWVTStateData;
                public IntPtr pwszURLReference;
                public uint dwProvFlags;
                public uint dwUIContext;
                public IntPtr pSignatureSettings;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WINTRUST_FILE_INFO
            {
                public uint cbStruct;
                [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
                public IntPtr hFile;
                public IntPtr pgKnownSubject;
            }
        }
    }
}
