// Stand-in for the maker's update server, which can't be had here. It signs each record it serves
// with its own ECDSA P-256 key (made at start, never stored) under the key id it is given, each
// record with a higher sequence than the last, and serves the release's installer file:
//   GET /updates/v1/{product}/current.json
//   GET /updates/v1/{product}/releases/{version}/{filename}
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

public sealed class UpdateServerStandIn(
    string product,
    string version,
    IReadOnlyDictionary<string, string> notes,
    string filename,
    byte[] installer,
    string keyId)
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private long sequence;

    public bool Withdrawn { get; set; }

    /// <summary>The served file. Replacing it after a record was signed makes that record's hash wrong.</summary>
    public byte[] Installer { get; set; } = installer;

    /// <summary>When set, served instead of a new record, as an attacker replaying an old one would.</summary>
    public byte[]? Replayed { get; set; }

    public void WritePublicKeyPem(string path) => File.WriteAllText(path, key.ExportSubjectPublicKeyInfoPem());

    public ECDsa PublicKey()
    {
        var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(key.ExportSubjectPublicKeyInfo(), out _);
        return verifier;
    }

    public byte[] SignRecord()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema_version = 1,
            product,
            sequence = Interlocked.Increment(ref sequence),
            expires_at = DateTimeOffset.UtcNow.AddDays(1),
            state = Withdrawn ? "withdrawn" : "available",
            release = new
            {
                version,
                notes,
                installer = new
                {
                    filename,
                    size_bytes = Installer.LongLength,
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer))
                }
            }
        });
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            key_id = keyId,
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256))
        });
    }

    public WebApplication Build(X509Certificate2 certificate, int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapGet($"/updates/v1/{product}/current.json", () => Results.Bytes(Replayed ?? SignRecord(), "application/json"));
        app.MapGet($"/updates/v1/{product}/releases/{version}/{filename}", () => Results.Bytes(Installer, "application/octet-stream"));
        return app;
    }

    public static Uri MetadataBase(WebApplication app) =>
        new($"https://127.0.0.1:{new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port}/updates/v1/");

    /// <summary>
    /// A self-signed certificate for 127.0.0.1, localhost and updates.example, made now.
    /// </summary>
    public static void MakeCertificate(string directory)
    {
        using var certificateKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=Update server stand-in", certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        names.AddDnsName("updates.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, "update-server.pfx"), certificate.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(directory, "update-server.crt"), certificate.ExportCertificatePem());
    }
}
