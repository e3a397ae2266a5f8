using NSec.Cryptography;
using System;
using System.Text;
using System.Text.Json;

namespace CustomMacroSample.EasyAim
{
    /// <summary>
    /// Checks a runtime token from the licence server. A token is
    /// base64url(payload) "." base64url(Ed25519 signature of the payload bytes), and the payload is
    /// JSON: {"hwid": "...", "app_version": "...", "exp": unix seconds}.
    /// </summary>
    public sealed class ServerRuntimeTokenValidator
    {
        /// <summary>The licence server's Ed25519 public key, raw and base64.</summary>
        private const string EmbeddedServerPublicKey = "c3jqpRzb860fparClG09UFYRZK9A5YQB4xx915bamxw=";

        private readonly PublicKey _serverKey;

        public ServerRuntimeTokenValidator() : this(Convert.FromBase64String(EmbeddedServerPublicKey)) { }

        public ServerRuntimeTokenValidator(byte[] serverPublicKeyRaw)
            => _serverKey = PublicKey.Import(SignatureAlgorithm.Ed25519, serverPublicKeyRaw, KeyBlobFormat.RawPublicKey);

        /// <summary>
        /// The signature is checked first, then the hardware id, the version and the expiry; the
        /// first failing check gives the reason.
        /// </summary>
        public (bool Ok, string Reason, DateTimeOffset ExpiresAtUtc) Validate(string token, string hardwareId, string appVersion, DateTimeOffset now)
        {
            try
            {
                var parts = token.Split('.');
                if (parts.Length != 2) return (false, "token_malformed", DateTimeOffset.MinValue);
                var payload = FromBase64Url(parts[0]);
                if (!SignatureAlgorithm.Ed25519.Verify(_serverKey, payload, FromBase64Url(parts[1])))
                    return (false, "token_bad_signature", DateTimeOffset.MinValue);

                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                var expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
                if (root.GetProperty("hwid").GetString() != hardwareId) return (false, "token_hwid_mismatch", expires);
                if (root.GetProperty("app_version").GetString() != appVersion) return (false, "token_version_mismatch", expires);
                if (expires <= now) return (false, "token_expired", expires);
                return (true, "", expires);
            }
            catch (Exception)
            {
                return (false, "token_malformed", DateTimeOffset.MinValue);
            }
        }

        private static byte[] FromBase64Url(string text)
        {
            var b64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
    }
}
