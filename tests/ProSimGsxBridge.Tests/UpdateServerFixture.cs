/*
 * Starts the update server over HTTPS on a free loopback port, using the certificate file named by
 * UPDATE_SERVER_CERTIFICATE. It exposes what a client needs: the metadata base URI, the key map
 * that verifies the server's records, and replay and staging paths under one temporary root. The
 * constructor is private, so callers use StartAsync, which starts the app before the base URI is
 * read from it. Disposal stops the app and deletes the whole root.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;

namespace ProSimGsxBridge.Tests;

/// <summary>
/// The update-server stand-in on a free loopback port, with the certificate that
/// build-and-test.sh made and trusted (UPDATE_SERVER_CERTIFICATE).
/// </summary>
public sealed class UpdateServerFixture : IAsyncDisposable
{
    public const string Product = "prosim-gsx-bridge";
    public UpdateServerStandIn Server { get; }
    public WebApplication App { get; }
    public Uri MetadataBase { get; }
    public Dictionary<string, ECDsa> TrustedKeys { get; }
    /// <summary>
    /// Each fixture gets a new temporary directory, so the replay file starts absent and staging
    /// starts empty.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("update-test-").FullName;
    public string ReplayPath => Path.Combine(Root, "replay.json");
    public string Staging => Path.Combine(Root, "staging");

    private UpdateServerFixture(UpdateServerStandIn server, WebApplication app)
    {
        Server = server;
        App = app;
        MetadataBase = UpdateServerStandIn.MetadataBase(app);
        // The key id matches the one the server signs with, so its records verify against this
        // map.
        TrustedKeys = new() { ["lab-test-2026"] = server.PublicKey() };
    }

    public static async Task<UpdateServerFixture> StartAsync(string version = "1.2.3")
    {
        var certificatePath = Environment.GetEnvironmentVariable("UPDATE_SERVER_CERTIFICATE")
            ?? throw new InvalidOperationException("Run the tests through build-and-test.sh, which makes and trusts the certificate.");
        var server = new UpdateServerStandIn(Product, version,
            new Dictionary<string, string> { ["en"] = "# Fixes\n- faster doors", ["de"] = "# Korrekturen\n- schnellere Türen" },
            "ProSimGsxBridgeSetup.exe", RandomNumberGenerator.GetBytes(200_000), "lab-test-2026");
        // Loads the PKCS#12 file with a null password; port 0 picks a free port.
        var app = server.Build(X509CertificateLoader.LoadPkcs12FromFile(certificatePath, null), 0);
        await app.StartAsync();
        return new UpdateServerFixture(server, app);
    }

    /// <summary>
    /// Passing keys replaces only the key map; the base URI, replay path and 10 s timeout stay as
    /// the fixture sets them.
    /// </summary>
    public ApplicationUpdateChecker Checker(IReadOnlyDictionary<string, ECDsa>? keys = null) =>
        new(MetadataBase, Product, keys ?? TrustedKeys, ReplayPath, false, TimeSpan.FromSeconds(10));

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        Directory.Delete(Root, true);
    }
}
