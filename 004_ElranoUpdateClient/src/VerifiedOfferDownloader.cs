/*
 * Stages the installer named by a VerifiedUpdateOffer into a cache folder under a caller-supplied
 * root, and prepares verified handoffs from it. StageAsync checks that the offer's authority still
 * treats it as current and validates the artifact URL. It then builds the path
 * root/product/version/sha256/filename, refusing links along it. An existing file at that path is
 * re-hashed; otherwise UpdateClient downloads the file. Errors become an UpdateDownloadResult with
 * a failure category instead of escaping, and progress goes through a wrapper that remembers the
 * last byte count.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Elrano.Update.Client;

public sealed class VerifiedOfferDownloader
{
    /// <summary>
    /// Wraps the caller's progress sink and records the last byte count, so terminal phases can be
    /// reported with it.
    /// </summary>
    private sealed class DownloadProgress(long expected, IProgress<UpdateDownloadProgress>? progress) : IProgress<UpdateDownloadProgress>
    {
        public long BytesReceived { get; private set; }

        public void Report(UpdateDownloadProgress value)
        {
            BytesReceived = value.BytesReceived;
            progress?.Report(value);
        }

        /// <summary>
        /// Reports a Cancelled or Failed phase carrying the last byte count seen and the expected
        /// total.
        /// </summary>
        public void Terminal(UpdateDownloadPhase phase)
            => Report(new UpdateDownloadProgress(phase, BytesReceived, expected));
    }

    private readonly UpdateClient downloader;

    public VerifiedOfferDownloader(UpdateClient downloader)
    {
        this.downloader = downloader;
    }

    /// <summary>
    /// Checks the product and URL shape, then delegates to UpdateClient. Unlike StageAsync, it
    /// consults no authority, reports no progress and uses the given directory directly.
    /// </summary>
    public Task<string> DownloadAndVerifyAsync(
        VerifiedUpdateOffer offer,
        string privateStagingDirectory,
        CancellationToken cancellationToken = default)
    {
        ValidateOfferPath(offer);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateStagingDirectory);
        return downloader.StageProductDownloadAsync(
            offer.ArtifactUri,
            privateStagingDirectory,
            offer.Product,
            offer.Version,
            offer.FileName,
            offer.SizeBytes,
            offer.Sha256,
            cancellationToken);
    }

    private static void ValidateOfferPath(VerifiedUpdateOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        if (!UpdateProducts.All.Contains(offer.Product, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Unknown update product");
        }

        if (!offer.ArtifactUri.IsAbsoluteUri || offer.ArtifactUri.Scheme != Uri.UriSchemeHttps ||
            offer.ArtifactUri.UserInfo.Length != 0 || offer.ArtifactUri.Query.Length != 0 ||
            offer.ArtifactUri.Fragment.Length != 0)
        {
            throw new InvalidDataException("Unsafe artifact URL");
        }

        // Only the end of the path is fixed: for flightvault, 1.2.3 and Setup.exe, any host path
        // ending in /flightvault/releases/1.2.3/Setup.exe passes.
        var expected = $"/{offer.Product}/releases/{offer.Version}/{offer.FileName}";
        if (!offer.ArtifactUri.AbsolutePath.EndsWith(expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Artifact path does not match offer");
        }
    }

    public Task<UpdateDownloadResult> StageAsync(
        VerifiedUpdateOffer offer,
        string privateStagingRoot,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateStagingRoot);

        // The token is not given to Task.Run, so the body always runs and can turn an early
        // cancellation into a Cancelled result.
        return Task.Run(async () =>
        {
            var updates = new DownloadProgress(offer.SizeBytes, progress);
            // Tracks which category a data or crypto error belongs to: InvalidOffer while the
            // offer itself is being checked, and Integrity once the file is being fetched or
            // hashed.
            var failure = UpdateDownloadFailure.InvalidOffer;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var authenticatedPath = AuthenticatedPath(offer, privateStagingRoot);
                failure = UpdateDownloadFailure.Integrity;
                // A file already at the hash-specific path is reused only after Prepare re-hashes
                // it; a mismatch throws and is reported as Integrity.
                var reused = File.Exists(authenticatedPath);
                string path;
                if (reused)
                {
                    updates.Report(new UpdateDownloadProgress(
                        UpdateDownloadPhase.Verifying, 0, offer.SizeBytes));
                    path = VerifiedInstallerHandoff.Prepare(
                        authenticatedPath, offer.SizeBytes, offer.Sha256, cancellationToken).InstallerPath;
                }
                else
                {
                    // The directory is root/product/version/sha256; UpdateClient receives it
                    // together with the expected name, size and hash.
                    var directory = Path.GetDirectoryName(authenticatedPath)!;
                    path = await downloader.StageProductDownloadAsync(
                        offer.ArtifactUri,
                        directory,
                        offer.Product,
                        offer.Version,
                        offer.FileName,
                        offer.SizeBytes,
                        offer.Sha256,
                        cancellationToken,
                        updates,
                        () =>
                        {
                            // Switches the category for the duration of the check, so a
                            // RequireCurrent failure raised through this callback is reported as
                            // InvalidOffer; Integrity is restored afterwards.
                            failure = UpdateDownloadFailure.InvalidOffer;
                            offer.Authority.RequireCurrent(offer);
                            failure = UpdateDownloadFailure.Integrity;
                        }).ConfigureAwait(false);
                }

                // In the reuse branch, BytesReceived is still 0 from the Verifying report, so
                // Verified reports 0 bytes.
                updates.Report(new UpdateDownloadProgress(
                    UpdateDownloadPhase.Verified,
                    updates.BytesReceived,
                    offer.SizeBytes));
                return new UpdateDownloadResult(UpdateDownloadStatus.Ready, path, reused);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation of the caller's own token counts as Cancelled; any other
                // OperationCanceledException falls to the next handler and becomes Transport.
                updates.Terminal(UpdateDownloadPhase.Cancelled);
                return new UpdateDownloadResult(UpdateDownloadStatus.Cancelled);
            }
            catch (Exception error) when (
                error is IOException or InvalidDataException or UnauthorizedAccessException
                    or InvalidOperationException or HttpRequestException or OperationCanceledException
                    or CryptographicException)
            {
                updates.Terminal(UpdateDownloadPhase.Failed);
                // HttpIOException derives from IOException, so it is caught by the filter above
                // but mapped to Transport here. Any remaining IOException or
                // UnauthorizedAccessException becomes LocalStorage.
                var itemFailure = error is HttpRequestException or HttpIOException or OperationCanceledException
                    ? UpdateDownloadFailure.Transport
                    : error is InvalidDataException or InvalidOperationException or CryptographicException
                        ? failure
                        : UpdateDownloadFailure.LocalStorage;
                return new UpdateDownloadResult(UpdateDownloadStatus.Failed, null, false, itemFailure);
            }
        });
    }

    /// <summary>
    /// Here the token is passed to Task.Run, so a token that is already cancelled yields a
    /// cancelled task without any re-hashing.
    /// </summary>
    public Task<VerifiedInstallerHandoff.Descriptor> PrepareHandoffAsync(
        VerifiedUpdateOffer offer,
        string privateStagingRoot,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var path = AuthenticatedPath(offer, privateStagingRoot);
            return VerifiedInstallerHandoff.Prepare(path, offer.SizeBytes, offer.Sha256, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Requires a current authority and a valid offer before any file system access. It then checks
    /// each ancestor of the root, and each segment it appends, for reparse points.
    /// </summary>
    private static string AuthenticatedPath(VerifiedUpdateOffer offer, string privateStagingRoot)
    {
        (offer.Authority ?? throw new InvalidDataException(
            "A current authenticated check is required")).RequireCurrent(offer);
        ValidateOfferPath(offer);
        var path = Path.GetFullPath(privateStagingRoot);
        for (var parent = new DirectoryInfo(path); parent != null; parent = parent.Parent)
        {
            RejectLink(parent.FullName);
        }

        // Using the hash as a folder keeps installers with the same name but different contents
        // apart.
        foreach (var segment in new[] { offer.Product, offer.Version, offer.Sha256, offer.FileName })
        {
            path = Path.Combine(path, segment);
            RejectLink(path);
        }
        return path;
    }

    /// <summary>
    /// Throws if the path exists and is a reparse point such as a symbolic link or junction. A
    /// missing file or directory is allowed, since later segments may not exist yet.
    /// </summary>
    private static void RejectLink(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Links are not allowed in the installer cache path");
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    public VerifiedInstallerHandoff.Descriptor PrepareInstallerHandoff(
        VerifiedUpdateOffer offer,
        string stagedPath)
    {
        ArgumentNullException.ThrowIfNull(offer);
        // Only the file name is compared with the offer here; Prepare then checks the size and
        // hash.
        if (!string.Equals(Path.GetFileName(stagedPath), offer.FileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unexpected staged installer filename");
        }

        return VerifiedInstallerHandoff.Prepare(stagedPath, offer.SizeBytes, offer.Sha256);
    }
}
