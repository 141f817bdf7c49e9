/*
 * Builds an ECDSA verifier from a public key held inline as PEM text.
 */
using System.Security.Cryptography;

namespace ProSimGsxBridge.Tray;

internal static class BridgeLabUpdateKey
{
    internal const string KeyId = "lab-test-2026";
    internal const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEutETkEG9b+kzQAOfopTEfo3g9TIX
        cS5Cj9SId5wNjG8LsWdxcABBPB6ieKJrOjnbQPRkcM4aWSv/ugE8rTM0dQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The new key is disposed before any import or size exception is rethrown, so a caller only
    /// ever receives a key that passed both checks and owns disposing it.
    /// </summary>
    internal static ECDsa CreateVerifier()
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(PublicKeyPem);
            if (key.KeySize != 256)
            {
                throw new CryptographicException("Lab key is not ECDSA P-256.");
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }
}
