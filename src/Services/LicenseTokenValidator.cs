/*
 * Decides whether a signed license token was issued for this machine and carries a valid
 * signature. Verify first compares machine IDs without regard to case. It then picks a check by
 * Version. Version 2 and above is checked with Ed25519 against the public key decoded once in the
 * constructor. Lower versions are checked with HMAC-SHA256 over the unprefixed payload, and only
 * while legacy acceptance is on. Every failure, including an unexpected exception, returns false
 * and writes a log entry instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using MiteZo.Model;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace MiteZo.Services
{
    /// <summary>
    /// Verifies <see cref="SignedLicenseToken"/> instances.
    /// </summary>
    /// <remarks>
    /// Two implementations are supported and selected by <c>SignedLicenseToken.Version</c>:
    /// <list type="bullet">
    ///   <item><description>v2 (current): Ed25519 asymmetric signature, checked against the
    ///   embedded public key.</description></item>
    ///   <item><description>v1 (legacy): HMAC-SHA256 with a shared secret, accepted only while
    ///   legacy tokens are enabled.</description></item>
    /// </list>
    /// Payload forms:
    ///   v1: <c>LicenseKey|MachineId</c>                          (HMAC over this string)
    ///   v2: <c>mitezo-license-v2|LicenseKey|MachineId</c>    (Ed25519 sig over this string)
    /// The v2 prefix is a domain separator so a v2 signature can never be replayed as a v1 signature.
    /// </remarks>
    public sealed class LicenseTokenValidator : ILicenseTokenValidator
    {
        // Ed25519 public key (32 bytes, hex).
        internal const string Ed25519PublicKeyHex =
            "1ab89c09ab8133bf83f9ef05ac223bd8d9c64b9218c285e85e38a2db15bd40e2";

        internal const string V2PayloadPrefix = "mitezo-license-v2";

        // Keeps v1 (HMAC) tokens valid alongside v2 tokens.
        internal const bool AcceptLegacyHmacTokens = true;

        // Legacy HMAC secret (v1 path only).
        private const string LegacyHmacSecret = "<LEGACY_HMAC_SECRET>";

        /// <summary>
        /// Null when the configured hex is missing, is not hex, or is not exactly 32 bytes. In that
        /// case every v2 token fails.
        /// </summary>
        private readonly byte[]? _publicKey;
        private readonly bool _acceptLegacy;
        private readonly ILogger _logger;
        /// <summary>
        /// Encoded once per instance and reused as the key for each HMAC computation.
        /// </summary>
        private readonly byte[] _legacyHmacKey = Encoding.UTF8.GetBytes(LegacyHmacSecret);

        public LicenseTokenValidator(ILogger<LicenseTokenValidator> logger)
            : this(logger, Ed25519PublicKeyHex, AcceptLegacyHmacTokens)
        {
        }

        /// <summary>Test seam: overrides the embedded key and legacy flag.</summary>
        internal LicenseTokenValidator(ILogger logger, string? publicKeyHex, bool acceptLegacyHmacTokens)
        {
            _logger = logger;
            _acceptLegacy = acceptLegacyHmacTokens;
            // TryDecodeHex requires exactly 64 hex characters here.
            _publicKey = TryDecodeHex(publicKeyHex, Ed25519.PublicKeySize);
            if (_publicKey is null)
                _logger.LogWarning("No Ed25519 license public key is configured; v2 tokens cannot be verified.");
        }

        public bool Verify(SignedLicenseToken token, string thisMachineId)
        {
            try
            {
                if (token is null)
                    return false;

                // Runs before any signature work, so a token for another machine is rejected
                // cheaply. The signed payload is built from the token's own MachineId, so changing
                // that field breaks the signature even when the case-insensitive match passes.
                if (!string.Equals(token.MachineId, thisMachineId, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "License token machine ID mismatch (token={TokenMachine}, this={ThisMachine}).",
                        token.MachineId, thisMachineId);
                    return false;
                }

                // Versions 1, 0 and negative values all take the legacy route.
                return token.Version >= 2 ? VerifyEd25519(token) : VerifyLegacyHmac(token);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unexpected error during license token verification.");
                return false;
            }
        }

        private bool VerifyEd25519(SignedLicenseToken token)
        {
            if (_publicKey is null)
                return false;

            // The signature must be exactly 128 hex characters (64 bytes), or it is rejected
            // before verification.
            var signature = TryDecodeHex(token.Signature, Ed25519.SignatureSize);
            if (signature is null)
            {
                _logger.LogWarning("License token v2 signature is not valid hex of the expected length.");
                return false;
            }

            // Key "K1" and machine "M1" give "mitezo-license-v2|K1|M1". A null field becomes empty
            // text between the separators.
            var payloadBytes = Encoding.UTF8.GetBytes(BuildV2Payload(token.LicenseKey, token.MachineId));

            var ok = Ed25519.Verify(signature, 0, _publicKey, 0, payloadBytes, 0, payloadBytes.Length);
            if (!ok)
                _logger.LogWarning("License token v2 signature verification failed.");

            return ok;
        }

        private bool VerifyLegacyHmac(SignedLicenseToken token)
        {
            if (!_acceptLegacy)
            {
                _logger.LogInformation("Legacy (v1) license token rejected: legacy tokens are no longer accepted.");
                return false;
            }

            var payloadBytes = Encoding.UTF8.GetBytes(BuildLegacyPayload(token));

            using var hmac = new HMACSHA256(_legacyHmacKey);
            // Both sides are lowercased, so a signature written in uppercase hex still matches the
            // 64-character lowercase digest.
            var expected = Convert.ToHexString(hmac.ComputeHash(payloadBytes)).ToLowerInvariant();
            var actual = token.Signature?.ToLowerInvariant() ?? string.Empty;

            // FixedTimeEquals returns false when the lengths differ, so a missing or truncated
            // signature fails without an exception. The comparison time does not depend on where
            // the first differing byte is.
            var valid = CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expected),
                Encoding.UTF8.GetBytes(actual));

            if (!valid)
                _logger.LogWarning("License token v1 HMAC signature verification failed.");

            return valid;
        }

        /// <summary>Canonical payload that is signed for a v2 token.</summary>
        internal static string BuildV2Payload(string? licenseKey, string? machineId)
            => $"{V2PayloadPrefix}|{licenseKey}|{machineId}";

        /// <summary>
        /// Key "K1" and machine "M1" give "K1|M1". There is no prefix, unlike the v2 form.
        /// </summary>
        internal static string BuildLegacyPayload(SignedLicenseToken token)
            => token.LicenseKey + "|" + token.MachineId;

        private static byte[]? TryDecodeHex(string? hex, int expectedBytes)
        {
            // The length is checked before parsing: expectedBytes 32 needs 64 characters. Non-hex
            // characters make FromHexString throw FormatException, which becomes null.
            if (string.IsNullOrWhiteSpace(hex) || hex.Length != expectedBytes * 2)
                return null;

            try
            {
                return Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
