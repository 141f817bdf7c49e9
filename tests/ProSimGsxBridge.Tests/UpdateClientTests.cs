/*
 * Checks the update pipeline against UpdateServerFixture's HTTPS server. ApplicationUpdateChecker
 * fetches and verifies a signed record and yields an offer. VerifiedOfferDownloader stages the
 * installer in a folder keyed by product, version, hash and file name. The handoff then hashes the
 * staged file again before it is used. Each test starts its own server and temporary root, so
 * replay state and staging never carry over between tests; the URI, replay-guard and envelope
 * helpers are tested without a server.
 */
using System.Security.Cryptography;
using System.Text;

namespace ProSimGsxBridge.Tests;

public sealed class UpdateClientTests
{
    /// <summary>
    /// Keeps only the phase of each report, in arrival order, so the phase sequence can be
    /// compared.
    /// </summary>
    private sealed class Recorder : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadPhase> Phases { get; } = [];
        public void Report(UpdateDownloadProgress value) => Phases.Add(value.Phase);
    }

    /// <summary>
    /// Checks as version 1.0.0 so the server's newer release is offered; the null-forgiving
    /// dereferences throw if no offer came back.
    /// </summary>
    private static async Task<VerifiedUpdateOffer> OfferAsync(UpdateServerFixture server)
    {
        using var checker = server.Checker();
        var result = await checker.CheckAsync("1.0.0", "de");
        return result.Update!.Offer!;
    }

    [Fact]
    public async Task CheckerReportsAvailableCurrentWithdrawnAndRejects()
    {
        await using var server = await UpdateServerFixture.StartAsync();
        using var checker = server.Checker();
        // de-AT gets the German notes, so a regional tag falls back to its language, and NotesFor
        // reads another language from the same offer.
        var available = await checker.CheckAsync("1.0.0", "de-AT");
        Assert.Equal(ApplicationCheckStatus.Completed, available.Status);
        Assert.Equal(UpdateAvailability.Available, available.Update!.Status);
        var offer = available.Update.Offer!;
        Assert.Equal(("1.2.3", "# Korrekturen\n- schnellere Türen"), (offer.Version, offer.Notes));
        Assert.Equal("# Fixes\n- faster doors", offer.NotesFor("en"));
        // The same version is UpToDate, while a client newer than the record fails at the check
        // level with ManifestUpdateRequired.
        Assert.Equal(UpdateAvailability.UpToDate, (await checker.CheckAsync("1.2.3", "en")).Update!.Status);
        Assert.Equal(ApplicationCheckStatus.ManifestUpdateRequired, (await checker.CheckAsync("2.0.0", "en")).Status);

        server.Server.Withdrawn = true;
        Assert.Equal(UpdateAvailability.Withdrawn, (await checker.CheckAsync("1.0.0", "en")).Update!.Status);

        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A checker holding a different key under the same key id cannot verify the signature and
        // rejects the record.
        using var untrusting = server.Checker(new Dictionary<string, ECDsa> { ["lab-test-2026"] = otherKey });
        Assert.Equal(ApplicationCheckStatus.Rejected, (await untrusting.CheckAsync("1.0.0", "en")).Status);

        // A record is signed and kept, a fresh check then accepts a later record, and serving the
        // kept record afterwards is refused as older than what is stored.
        var old = server.Server.SignRecord();
        await checker.CheckAsync("1.0.0", "en");
        server.Server.Replayed = old;
        Assert.Equal(ApplicationCheckStatus.Rejected, (await checker.CheckAsync("1.0.0", "en")).Status);
    }

    [Fact]
    public async Task CheckerReportsUnreachableServerAndUnwritableState()
    {
        await using var server = await UpdateServerFixture.StartAsync();
        // Same host and port but a path the server does not serve, so the check reports
        // Unavailable rather than Rejected.
        var unreachable = new Uri($"https://127.0.0.1:{server.MetadataBase.Port}/missing/");
        using (var checker = new ApplicationUpdateChecker(unreachable, UpdateServerFixture.Product, server.TrustedKeys, server.ReplayPath, false, null))
            Assert.Equal(ApplicationCheckStatus.Unavailable, (await checker.CheckAsync("1.0.0", "en")).Status);
        // With the fifth constructor argument true, the same reachable server yields LocalFailure,
        // a status separate from Unavailable.
        using (var checker = new ApplicationUpdateChecker(server.MetadataBase, UpdateServerFixture.Product, server.TrustedKeys, server.ReplayPath, true, null))
            Assert.Equal(ApplicationCheckStatus.LocalFailure, (await checker.CheckAsync("1.0.0", "en")).Status);
    }

    [Fact]
    public async Task StageDownloadsVerifiesReusesAndRefusesChangedBytes()
    {
        await using var server = await UpdateServerFixture.StartAsync();
        var offer = await OfferAsync(server);
        using var http = new HttpClient();
        var downloader = new VerifiedOfferDownloader(new UpdateClient(http));
        var progress = new Recorder();
        // The first stage downloads; each phase may be reported several times, hence Distinct
        // before comparing the order.
        var ready = await downloader.StageAsync(offer, server.Staging, progress);
        Assert.Equal((UpdateDownloadStatus.Ready, false), (ready.Status, ready.Reused));
        Assert.Equal(server.Server.Installer, File.ReadAllBytes(ready.InstallerPath!));
        Assert.Equal([UpdateDownloadPhase.Downloading, UpdateDownloadPhase.Verifying, UpdateDownloadPhase.Promoting, UpdateDownloadPhase.Verified],
            progress.Phases.Distinct());
        // A second stage of the same offer finds the file already in place and reports Reused.
        Assert.True((await downloader.StageAsync(offer, server.Staging)).Reused);

        // The installer changes, an offer is taken for those bytes, and then the bytes change
        // again, so the download no longer matches the offer's hash.
        server.Server.Installer = RandomNumberGenerator.GetBytes(200_000);
        var changed = await OfferAsync(server);
        server.Server.Installer = RandomNumberGenerator.GetBytes(200_000);
        var failed = await downloader.StageAsync(changed, server.Staging);
        Assert.Equal((UpdateDownloadStatus.Failed, UpdateDownloadFailure.Integrity), (failed.Status, failed.Failure));
        // After the integrity failure the folder named after the offer's hash holds no files, not
        // even a partial download.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(AuthenticatedFolder(server, changed))!, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Staging path staging/product/version/sha256/fileName, so each distinct hash gets its own
    /// folder.
    /// </summary>
    private static string AuthenticatedFolder(UpdateServerFixture server, VerifiedUpdateOffer offer) =>
        Path.Combine(server.Staging, offer.Product, offer.Version, offer.Sha256, offer.FileName);

    [Fact]
    public async Task HandoffRechecksTheStagedFile()
    {
        await using var server = await UpdateServerFixture.StartAsync();
        var offer = await OfferAsync(server);
        using var http = new HttpClient();
        var downloader = new VerifiedOfferDownloader(new UpdateClient(http));
        var staged = (await downloader.StageAsync(offer, server.Staging)).InstallerPath!;
        // The downloader and the static Prepare give equal descriptors, carrying the staged path
        // and the offer's size and hash.
        var descriptor = await downloader.PrepareHandoffAsync(offer, server.Staging);
        Assert.Equal((staged, offer.SizeBytes, offer.Sha256), (descriptor.InstallerPath, descriptor.SizeBytes, descriptor.Sha256));
        Assert.Equal(descriptor, VerifiedInstallerHandoff.Prepare(staged, offer.SizeBytes, offer.Sha256));

        var bytes = File.ReadAllBytes(staged);
        // Flipping one bit of the staged file makes both handoff paths throw, so the hash is
        // checked again at handoff and not taken from staging.
        bytes[0] ^= 1;
        File.WriteAllBytes(staged, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.PrepareHandoffAsync(offer, server.Staging));
        Assert.Throws<InvalidDataException>(() => VerifiedInstallerHandoff.Prepare(staged, offer.SizeBytes, offer.Sha256));
    }

    [Fact]
    public async Task FlowStagesAnOfferAndReturnsNullForWithdrawn()
    {
        await using var server = await UpdateServerFixture.StartAsync();
        using var http = new HttpClient();
        var flow = new VerifiedUpdateFlow(new UpdateClient(http));
        // Takes the raw signed record and runs verification and staging in one call, returning the
        // installer path.
        var path = await flow.VerifyAndStageAsync(server.Server.SignRecord(), server.TrustedKeys, UpdateServerFixture.Product,
            server.MetadataBase, server.ReplayPath, server.Staging, DateTimeOffset.UtcNow);
        Assert.Equal(server.Server.Installer, File.ReadAllBytes(path!));

        // A withdrawn record gives null instead of an exception.
        server.Server.Withdrawn = true;
        Assert.Null(await flow.VerifyAndStageAsync(server.Server.SignRecord(), server.TrustedKeys, UpdateServerFixture.Product,
            server.MetadataBase, server.ReplayPath, server.Staging, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void ProductUrisRefuseBadVersionsNamesAndBases()
    {
        // The base must use https and end in a slash, and the product must be known; the version
        // is three numeric parts with no leading zeros and no oversized part such as 70000, and
        // the file name may not carry a path.
        var trusted = new Uri("https://updates.example/updates/v1/");
        Assert.Equal("https://updates.example/updates/v1/flightvault/releases/1.2.3/Setup.exe",
            UpdateProducts.InstallerUri(trusted, "flightvault", "1.2.3", "Setup.exe").ToString());
        Assert.Throws<ArgumentException>(() => UpdateProducts.InstallerUri(trusted, "flightvault", "1.02.3", "Setup.exe"));
        Assert.Throws<ArgumentException>(() => UpdateProducts.InstallerUri(trusted, "flightvault", "70000.0.0", "Setup.exe"));
        Assert.Throws<ArgumentException>(() => UpdateProducts.InstallerUri(trusted, "flightvault", "1.2.3", "../Setup.exe"));
        Assert.Throws<ArgumentException>(() => UpdateProducts.MetadataUri(new Uri("http://updates.example/updates/v1/"), "flightvault"));
        Assert.Throws<ArgumentException>(() => UpdateProducts.MetadataUri(new Uri("https://updates.example/updates/v1"), "flightvault"));
        Assert.Throws<ArgumentException>(() => UpdateProducts.MetadataUri(trusted, "other"));
    }

    [Fact]
    public void ReplayGuardKeepsTheHighestSequence()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "replay.json");
        // With the fourth argument true, a missing state file throws; with false, the first Accept
        // creates it.
        Assert.Throws<FileNotFoundException>(() => ReplayGuard.Accept(path, 1, [1], true));
        // Sequence 5 with content [1] is stored; the same pair passes again, while the same
        // sequence with other content, or any lower sequence, throws.
        ReplayGuard.Accept(path, 5, [1], false);
        ReplayGuard.Accept(path, 5, [1], true);
        Assert.Throws<InvalidDataException>(() => ReplayGuard.Accept(path, 5, [2], true));
        Assert.Throws<InvalidDataException>(() => ReplayGuard.Accept(path, 4, [1], true));
        // A higher sequence replaces the stored one, after which 5 is refused.
        ReplayGuard.Accept(path, 6, [2], true);
        Assert.Throws<InvalidDataException>(() => ReplayGuard.Accept(path, 5, [1], true));
    }

    [Fact]
    public void EnvelopeRefusesBadSignatureOtherProductAndExpiry()
    {
        // The record is signed under key id k, and the verifying map gives that id the matching
        // public key.
        var server = new UpdateServerStandIn("flightvault", "1.0.0", new Dictionary<string, string>(), "Setup.exe", [1, 2, 3], "k");
        var keys = new Dictionary<string, ECDsa> { ["k"] = server.PublicKey() };
        var envelope = server.SignRecord();
        // A fresh record verifies, and its payload carries sequence 1.
        using (var payload = SignedEnvelope.Verify(envelope, keys, "flightvault", DateTimeOffset.UtcNow))
            Assert.Equal(1, payload.RootElement.GetProperty("sequence").GetInt64());
        // It is refused for another product name, and also two days later, so the record expires
        // within two days.
        Assert.Throws<InvalidDataException>(() => SignedEnvelope.Verify(envelope, keys, "cockpit-audio-router", DateTimeOffset.UtcNow));
        Assert.Throws<InvalidDataException>(() => SignedEnvelope.Verify(envelope, keys, "flightvault", DateTimeOffset.UtcNow.AddDays(2)));
        // An empty key map raises CryptographicException, the same type as a bad signature and not
        // InvalidDataException.
        Assert.Throws<CryptographicException>(() => SignedEnvelope.Verify(envelope, new Dictionary<string, ECDsa>(), "flightvault", DateTimeOffset.UtcNow));
        var node = System.Text.Json.Nodes.JsonNode.Parse(envelope)!;
        var signature = Convert.FromBase64String(node["signature"]!.GetValue<string>());
        // One bit of the decoded signature is flipped and re-encoded, and the payload and key id
        // are left as they were.
        signature[5] ^= 1;
        node["signature"] = Convert.ToBase64String(signature);
        var forged = Encoding.UTF8.GetBytes(node.ToJsonString());
        Assert.Throws<CryptographicException>(() => SignedEnvelope.Verify(forged, keys, "flightvault", DateTimeOffset.UtcNow));
    }
}
