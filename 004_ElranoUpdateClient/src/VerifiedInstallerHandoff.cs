/*
 * Re-checks a staged installer on disk against an expected size and SHA-256 before its path is
 * handed on. The file is opened once for reading, its length is compared first, and then its
 * contents are hashed in chunks and compared. Any mismatch throws InvalidDataException, and
 * success returns a descriptor carrying the full path and the expected values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Elrano.Update.Client;

public static class VerifiedInstallerHandoff
{
    /// <summary>
    /// Holds the absolute path plus the size and lowercase hex hash that the file matched.
    /// </summary>
    public sealed record Descriptor(string InstallerPath, long SizeBytes, string Sha256);

    public static Descriptor Prepare(string stagedPath, long expectedBytes, string expectedSha256)
        => Prepare(stagedPath, expectedBytes, expectedSha256, CancellationToken.None);

    internal static Descriptor Prepare(
        string stagedPath,
        long expectedBytes,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagedPath);
        // Accepts 1 byte up to 4 GiB inclusive; zero or negative sizes throw.
        if (expectedBytes is < 1 or > 4L * 1024 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedBytes));
        }

        // Only lowercase hex is accepted, so an uppercase digest is rejected rather than
        // normalized.
        if (expectedSha256 is null || expectedSha256.Length != 64 ||
            !Regex.IsMatch(expectedSha256, @"^[0-9a-f]{64}$"))
        {
            throw new ArgumentException("Invalid SHA-256", nameof(expectedSha256));
        }

        var fullPath = Path.GetFullPath(stagedPath);
        // FileShare.Read admits other readers but refuses writers while this stream is open, so
        // the length and the hash come from one consistent view of the file.
        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A cheap length check runs before hashing, so a file of the wrong size fails without
        // being read.
        if (stream.Length != expectedBytes)
        {
            throw new InvalidDataException("Staged installer size changed");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[80 * 1024];
        int read;
        while ((read = stream.Read(buffer)) != 0)
        {
            // Cancellation is polled once per 80 KiB chunk and again after the last one.
            cancellationToken.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Compares the computed digest with the decoded expected bytes in fixed time.
        if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(expectedSha256)))
        {
            throw new InvalidDataException("Staged installer hash changed");
        }

        return new Descriptor(fullPath, expectedBytes, expectedSha256);
    }
}
