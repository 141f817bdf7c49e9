// Stand-in for the maker's update server, which can't be had here.
//   --make-certificate DIR   writes DIR/update-server.pfx and DIR/update-server.crt (made now) and ends.
//   otherwise it serves one release over HTTPS on 127.0.0.1:
//   --Certificate=DIR/update-server.pfx --Product=prosim-gsx-bridge --Version=1.2.3 --Installer=FILE
//   --KeyId=lab-test-2026 --PublicKey=OUT.pem [--Notes:en=… --Notes:de=…] [--Withdrawn=true] [--Port=443]
using System.Security.Cryptography.X509Certificates;

if (args is ["--make-certificate", var directory])
{
    UpdateServerStandIn.MakeCertificate(directory);
    return;
}

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
string Required(string key) => configuration[key] ?? throw new ArgumentException($"--{key} is required");
var installer = Required("Installer");
var server = new UpdateServerStandIn(
    Required("Product"),
    Required("Version"),
    configuration.GetSection("Notes").GetChildren().ToDictionary(note => note.Key, note => note.Value ?? ""),
    Path.GetFileName(installer),
    File.ReadAllBytes(installer),
    Required("KeyId"))
{
    Withdrawn = bool.TryParse(configuration["Withdrawn"], out var withdrawn) && withdrawn
};
server.WritePublicKeyPem(Required("PublicKey"));
using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Required("Certificate"), null);
var app = server.Build(certificate, int.Parse(configuration["Port"] ?? "443"));
await app.StartAsync();
Console.WriteLine($"Update server stand-in: {UpdateServerStandIn.MetadataBase(app)}{Required("Product")}/current.json");
await app.WaitForShutdownAsync();
