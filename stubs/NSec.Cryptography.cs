// Stand-in for the members of NSec.Cryptography that the plug-in calls (the real package cannot run
// under Mono 6.8). Every operation is handed on to BouncyCastle.Cryptography's Ed25519.
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace NSec.Cryptography
{
    public enum KeyBlobFormat { RawPrivateKey, RawPublicKey }

    [Flags]
    public enum KeyExportPolicies { None = 0, AllowPlaintextExport = 1, AllowPlaintextArchiving = 2 }

    public struct KeyCreationParameters
    {
        public KeyExportPolicies ExportPolicy { get; set; }
    }

    /// <summary>Only Ed25519 is provided.</summary>
    public sealed class SignatureAlgorithm
    {
        public static SignatureAlgorithm Ed25519 { get; } = new SignatureAlgorithm();

        private SignatureAlgorithm() { }

        public byte[] Sign(Key key, byte[] data)
        {
            var signer = new Ed25519Signer();
            signer.Init(true, key.Parameters);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public bool Verify(PublicKey publicKey, byte[] data, byte[] signature)
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey.Parameters);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
    }

    public sealed class PublicKey
    {
        internal Ed25519PublicKeyParameters Parameters { get; }

        internal PublicKey(Ed25519PublicKeyParameters parameters) => Parameters = parameters;

        public static PublicKey Import(SignatureAlgorithm algorithm, byte[] blob, KeyBlobFormat format)
        {
            if (format != KeyBlobFormat.RawPublicKey || blob.Length != Ed25519PublicKeyParameters.KeySize)
                throw new FormatException("Expected a 32-byte raw Ed25519 public key.");
            return new PublicKey(new Ed25519PublicKeyParameters(blob, 0));
        }

        public byte[] Export(KeyBlobFormat format)
            => format == KeyBlobFormat.RawPublicKey ? Parameters.GetEncoded() : throw new FormatException("A public key exports only as RawPublicKey.");
    }

    public sealed class Key : IDisposable
    {
        private readonly KeyExportPolicies _exportPolicy;

        internal Ed25519PrivateKeyParameters Parameters { get; }

        public PublicKey PublicKey { get; }

        private Key(Ed25519PrivateKeyParameters parameters, KeyExportPolicies exportPolicy)
        {
            Parameters = parameters;
            _exportPolicy = exportPolicy;
            PublicKey = new PublicKey(parameters.GeneratePublicKey());
        }

        public static Key Create(SignatureAlgorithm algorithm, KeyCreationParameters creationParameters = default)
            => new Key(new Ed25519PrivateKeyParameters(new SecureRandom()), creationParameters.ExportPolicy);

        public static Key Import(SignatureAlgorithm algorithm, byte[] blob, KeyBlobFormat format, KeyCreationParameters creationParameters = default)
        {
            if (format != KeyBlobFormat.RawPrivateKey || blob.Length != Ed25519PrivateKeyParameters.KeySize)
                throw new FormatException("Expected a 32-byte raw Ed25519 private key.");
            return new Key(new Ed25519PrivateKeyParameters(blob, 0), creationParameters.ExportPolicy);
        }

        public byte[] Export(KeyBlobFormat format)
        {
            if (format == KeyBlobFormat.RawPublicKey) return PublicKey.Export(format);
            if ((_exportPolicy & (KeyExportPolicies.AllowPlaintextExport | KeyExportPolicies.AllowPlaintextArchiving)) == 0)
                throw new InvalidOperationException("The key's export policy does not allow exporting the private key.");
            return Parameters.GetEncoded();
        }

        /// <summary>
        /// This stub's Dispose does nothing, so the key stays usable after disposal, unlike NSec,
        /// where disposing frees the key and later use throws ObjectDisposedException.
        /// </summary>
        public void Dispose() { }
    }
}
