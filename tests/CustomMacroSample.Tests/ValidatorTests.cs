/*
 * Tests the runtime token validator with an Ed25519 key pair made once per test run. Tokens are
 * built here as a base64url JSON payload, a dot and a base64url signature over the payload bytes.
 * They are checked against hardware id hw-1, version 1.0.0 and the current time. Each failure maps
 * to one reason string, and a validator built with its embedded key refuses tokens signed with the
 * test's key.
 */
using CustomMacroSample.EasyAim;
using NSec.Cryptography;
using System;
using System.Text;
using Xunit;

namespace CustomMacroSample.Tests
{
    /// <summary>Tokens signed with the test's own key, for a validator built with that key.</summary>
    public class ValidatorTests
    {
        private static readonly Key ServerKey = Key.Create(SignatureAlgorithm.Ed25519);
        private static readonly ServerRuntimeTokenValidator Validator =
            new ServerRuntimeTokenValidator(ServerKey.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
        private static readonly long InTenMinutes = Now.AddMinutes(10).ToUnixTimeSeconds();

        /// <summary>
        /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' characters
        /// are dropped.
        /// </summary>
        private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Token(string hwid = "hw-1", string version = "1.0.0", long? exp = null, Key? signer = null)
        {
            // The signature covers these exact bytes, so any change to the payload text breaks it.
            var payload = Encoding.UTF8.GetBytes($"{{\"hwid\":\"{hwid}\",\"app_version\":\"{version}\",\"exp\":{exp ?? InTenMinutes}}}");
            return B64Url(payload) + "." + B64Url(SignatureAlgorithm.Ed25519.Sign(signer ?? ServerKey, payload));
        }

        private static string Reason(string token) => Validator.Validate(token, "hw-1", "1.0.0", Now).Reason;

        [Fact]
        public void SignedToken_ForThisDeviceAndVersion_IsAccepted_WithItsExpiry()
        {
            var result = Validator.Validate(Token(), "hw-1", "1.0.0", Now);
            Assert.True(result.Ok);
            Assert.Equal(InTenMinutes, result.ExpiresAtUtc.ToUnixTimeSeconds());
        }

        [Fact]
        public void Checks_Signature_HardwareId_Version_Expiry_AndShape()
        {
            Assert.Equal("token_bad_signature", Reason(Token(signer: Key.Create(SignatureAlgorithm.Ed25519))));
            var parts = Token().Split('.');
            // An hw-2 payload with the signature of an hw-1 token gives a signature failure, not a
            // hardware mismatch, so the signature is checked before the claims.
            Assert.Equal("token_bad_signature", Reason(Token(hwid: "hw-2").Split('.')[0] + "." + parts[1]));
            Assert.Equal("token_hwid_mismatch", Reason(Token(hwid: "hw-2")));
            Assert.Equal("token_version_mismatch", Reason(Token(version: "0.9.0")));
            // An expiry equal to the current time already counts as expired.
            Assert.Equal("token_expired", Reason(Token(exp: Now.ToUnixTimeSeconds())));
            // Text without a dot and text that is not base64 both end as malformed, not as a bad
            // signature.
            Assert.Equal("token_malformed", Reason("not-a-token"));
            Assert.Equal("token_malformed", Reason("%%%." + parts[1]));
        }

        [Fact]
        public void ProgramsEmbeddedServerKey_RefusesTheTestsToken()
        {
            Assert.Equal("token_bad_signature", new ServerRuntimeTokenValidator().Validate(Token(), "hw-1", "1.0.0", Now).Reason);
        }
    }
}
