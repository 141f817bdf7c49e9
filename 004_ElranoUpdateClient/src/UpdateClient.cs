/*
 * Downloads an artifact into a hidden, uniquely named .partial file in the target directory,
 * hashing each chunk as it is written. It moves that file over the target only when the byte count
 * equals sizeBytes and the SHA-256 matches. The path check runs before any file or network work.
 * The size limit is enforced twice: first against the Content-Length header, then on the running
 * count. The finally block deletes the partial file after any exception or cancellation; after a
 * successful move it is already gone.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Elrano.Update.Client;

/// <summary>
/// Downloads one product artifact into a temporary file beside its target, checks its size and
/// SHA-256, and only then moves it into place. A failure leaves no partial file.
/// </summary>
public sealed class UpdateClient(HttpClient client)
{
    public async Task<string> StageProductDownloadAsync(
        Uri artifactUri,
        string directory,
        string product,
        string version,
        string filename,
        long sizeBytes,
        string sha256,
        CancellationToken cancellationToken,
        IProgress<UpdateDownloadProgress>? progress = null,
        Action? beforePromote = null)
    {
        ArgumentNullException.ThrowIfNull(artifactUri);
        // The URI path must end in /{product}/releases/{version}/{filename}, and filename must
        // have no directory part, so Path.Combine cannot place the target outside directory; for
        // example "../x.exe" gives GetFileName "x.exe", which differs, so it is refused.
        if (!artifactUri.AbsolutePath.EndsWith($"/{product}/releases/{version}/{filename}", StringComparison.Ordinal)
            || Path.GetFileName(filename) != filename)
        {
            throw new InvalidDataException("Artifact does not belong to this product release");
        }

        // A string of odd length or with non-hex characters throws FormatException here, before
        // any directory or file is created.
        var expectedHash = Convert.FromHexString(sha256);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, filename);
        // The GUID keeps concurrent downloads into the same directory on separate partial files;
        // CreateNew below throws rather than reuse an existing one.
        var temporary = Path.Combine(directory, $".{filename}.{Guid.NewGuid():N}.partial");
        long received = 0;
        try
        {
            using (var response = await client.GetAsync(artifactUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A response without Content-Length gives null, and the lifted comparison is then
                // false, so only the running count inside the loop limits the size.
                if (response.Content.Headers.ContentLength > sizeBytes)
                {
                    throw new InvalidDataException("Installer is larger than the signed size");
                }

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[80 * 1024];
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                    {
                        received += read;
                        // Checked before writing, so the chunk that crosses the limit is never
                        // written and the partial file never holds more than sizeBytes bytes.
                        if (received > sizeBytes)
                        {
                            throw new InvalidDataException("Installer is larger than the signed size");
                        }

                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        progress?.Report(new UpdateDownloadProgress(UpdateDownloadPhase.Downloading, received, sizeBytes));
                    }
                }

                progress?.Report(new UpdateDownloadProgress(UpdateDownloadPhase.Verifying, received, sizeBytes));
                // A short body, such as 900 of 1000 bytes, fails here. FixedTimeEquals also
                // returns false when the lengths differ, as with a sha256 string that is not 64
                // hex characters.
                if (received != sizeBytes || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expectedHash))
                {
                    throw new InvalidDataException("Installer does not match the signed size and hash");
                }
            }

            // Runs after the file is closed and verified; if the callback throws, the finally
            // block deletes the verified file and the target is left as it was.
            beforePromote?.Invoke();
            progress?.Report(new UpdateDownloadProgress(UpdateDownloadPhase.Promoting, received, sizeBytes));
            // Overwrite is true, so an existing file at target is replaced.
            File.Move(temporary, target, true);
            return target;
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
