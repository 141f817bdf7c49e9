/*
 * Reads a PEM public key from a resource embedded in this assembly and turns it into an ECDSA
 * verifier. IsConfigured lets callers test for the resource first, because CreateVerifier throws
 * InvalidOperationException when it is absent.
 */
using System.Security.Cryptography;

namespace ProSimGsxBridge.Tray;

internal static class BridgeProductionUpdateKey
{
    internal const string KeyId = "elrano-prod-2026";
    internal const string ResourceName = "ProSimGsxBridge.Tray.Update.ProductionPublicKey.pem";

    /// <summary>
    /// Looks only at resource metadata, so a present but malformed PEM still reports true and fails
    /// later in CreateVerifier.
    /// </summary>
    internal static bool IsConfigured =>
        typeof(BridgeProductionUpdateKey).Assembly.GetManifestResourceInfo(ResourceName) is not null;

    internal static ECDsa CreateVerifier()
    {
        using var stream = typeof(BridgeProductionUpdateKey).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException("Production update key is not embedded.");
        using var reader = new StreamReader(stream);
        var pem = reader.ReadToEnd();
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
            // A wrong key size is handled like a malformed PEM: the catch block disposes the
            // half-built key and rethrows.
            if (key.KeySize != 256)
            {
                throw new CryptographicException("Production update key must be ECDSA P-256.");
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
