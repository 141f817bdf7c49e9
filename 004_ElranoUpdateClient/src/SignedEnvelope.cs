using System.Security.Cryptography;
using System.Text.Json;

namespace Elrano.Update.Client;

/// <summary>
/// A signed update record: {"key_id": id, "payload": base64 payload bytes, "signature": base64
/// ECDSA P-256 SHA-256 signature (IEEE P1363) over those bytes}. The payload is JSON with
/// schema_version, product, sequence, expires_at, state ("available" or "withdrawn") and release
/// {version, notes {language: text}, installer {filename, size_bytes, sha256}}.
/// </summary>
public static class SignedEnvelope
{
    /// <summary>
    /// Returns the verified payload. The caller owns and disposes it.
    /// </summary>
    public static JsonDocument Verify(
        ReadOnlySpan<byte> envelope,
        IReadOnlyDictionary<string, ECDsa> trustedKeys,
        string expectedProduct,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        string keyId;
        byte[] payload;
        byte[] signature;
        try
        {
            var outer = new Utf8JsonReader(envelope);
            using var document = JsonDocument.ParseValue(ref outer);
            var root = document.RootElement;
            keyId = root.GetProperty("key_id").GetString() ?? "";
            payload = root.GetProperty("payload").GetBytesFromBase64();
            signature = root.GetProperty("signature").GetBytesFromBase64();
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Malformed update envelope", exception);
        }

        if (!trustedKeys.TryGetValue(keyId, out var key))
        {
            throw new CryptographicException("Update envelope is signed with an untrusted key");
        }

        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            throw new CryptographicException("Update envelope signature is invalid");
        }

        var result = JsonDocument.Parse(payload);
        try
        {
            var root = result.RootElement;
            if (root.GetProperty("product").GetString() != expectedProduct)
            {
                throw new InvalidDataException("Update record is for another product");
            }

            if (root.GetProperty("expires_at").GetDateTimeOffset() <= now)
            {
                throw new InvalidDataException("Update record has expired");
            }

            return result;
        }
        catch (Exception exception)
        {
            result.Dispose();
            if (exception is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new InvalidDataException("Malformed update record", exception);
            }

            throw;
        }
    }
}
