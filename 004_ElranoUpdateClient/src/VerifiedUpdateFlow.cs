/*
 * Turns a signed update envelope into a staged installer path. The envelope is verified against
 * trusted keys for the expected product, and its root record is passed to the replay guard. A
 * withdrawn state stops there and returns null. Otherwise the release's version and filename
 * become an installer URL under the trusted base, and UpdateClient downloads the file and checks
 * it against the signed size and hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Elrano.Update.Client;

public sealed class VerifiedUpdateFlow
{
    private readonly UpdateClient downloader;

    public VerifiedUpdateFlow(UpdateClient downloader)
    {
        this.downloader = downloader;
    }

    /// <summary>
    /// Returns the path of a hash-verified staged installer, or null for an authentic
    /// signed Withdrawn record. All signature, product, replay and artifact-origin checks
    /// happen before the installer transport is contacted.
    /// </summary>
    public async Task<string?> VerifyAndStageAsync(
        ReadOnlyMemory<byte> signedEnvelope,
        IReadOnlyDictionary<string, ECDsa> trustedKeys,
        string expectedProduct,
        Uri trustedArtifactBase,
        string replayStatePath,
        string stagingDirectory,
        DateTimeOffset now,
        bool requireExistingState = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(trustedArtifactBase);
        if (!trustedArtifactBase.IsAbsoluteUri || trustedArtifactBase.Scheme != Uri.UriSchemeHttps ||
            !trustedArtifactBase.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ||
            trustedArtifactBase.UserInfo.Length != 0 || trustedArtifactBase.Query.Length != 0 ||
            trustedArtifactBase.Fragment.Length != 0)
        {
            throw new ArgumentException("Trusted artifact base must be an HTTPS directory URL", nameof(trustedArtifactBase));
        }

        // The verified JSON document is disposed when the method returns, so every value needed
        // from it is read before then.
        using var payload = SignedEnvelope.Verify(signedEnvelope.Span, trustedKeys, expectedProduct, now);
        var root = payload.RootElement;
        var sequence = root.GetProperty("sequence").GetInt64();
        // The replay guard receives the record's raw JSON text, as UTF-8 bytes, alongside the
        // sequence number.
        var descriptorBytes = Encoding.UTF8.GetBytes(root.GetRawText());
        ReplayGuard.Accept(
            replayStatePath,
            sequence,
            descriptorBytes,
            requireExistingState);

        // The replay guard runs before this branch, so a withdrawn record goes through the same
        // replay check as an offer.
        if (root.GetProperty("state").GetString() == "withdrawn")
        {
            return null;
        }

        var release = root.GetProperty("release");
        var installer = release.GetProperty("installer");
        var filename = installer.GetProperty("filename").GetString()!;
        var artifactUri = UpdateProducts.InstallerUri(
            trustedArtifactBase,
            expectedProduct,
            release.GetProperty("version").GetString()!,
            filename);
        // A second guard after InstallerUri: the host, port and scheme of the built URL must equal
        // those of the trusted base.
        if (artifactUri.Host != trustedArtifactBase.Host || artifactUri.Port != trustedArtifactBase.Port ||
            artifactUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Installer escaped trusted origin");
        }

        return await downloader.StageProductDownloadAsync(
            artifactUri,
            stagingDirectory,
            expectedProduct,
            release.GetProperty("version").GetString()!,
            filename,
            installer.GetProperty("size_bytes").GetInt64(),
            installer.GetProperty("sha256").GetString()!,
            cancellationToken);
    }
}
