/*
 * Builds the HTTPS URLs for a product's signed metadata record and its installer from a trusted
 * base directory, accepting only the three product identifiers listed here. InstallerUri validates
 * the version and filename, then resolves relative to MetadataUri's result, so both URLs go
 * through the same base and product checks.
 */
using System.Text.RegularExpressions;

namespace Elrano.Update.Client;

public static class UpdateProducts
{
    public const string CockpitAudioRouter = "cockpit-audio-router";
    public const string FlightVault = "flightvault";
    public const string ProSimGsxBridge = "prosim-gsx-bridge";

    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[]
    {
        CockpitAudioRouter,
        FlightVault,
        ProSimGsxBridge
    });

    public static Uri InstallerUri(Uri trustedBase, string product, string version, string filename)
    {
        // Requires three dot-separated numbers without leading zeros, each at most 65534: "1.2.3"
        // passes, "01.2.3" fails the pattern, and "70000.0.0" matches the pattern but fails the
        // parse check.
        if (version is null || !Regex.IsMatch(version, @"^(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}$") || version.Split('.').Any(x => int.Parse(x) > ushort.MaxValue - 1))
        {
            throw new ArgumentException("Invalid stable version", nameof(version));
        }

        if (filename is null || filename.Length > 255 || !Regex.IsMatch(filename, @"^[A-Za-z0-9][A-Za-z0-9._-]*\.exe$"))
        {
            throw new ArgumentException("Unsafe installer filename", nameof(filename));
        }

        return new Uri(MetadataUri(trustedBase, product), $"releases/{version}/{filename}");
    }

    public static Uri MetadataUri(Uri trustedBase, string product)
    {
        ArgumentNullException.ThrowIfNull(trustedBase);
        if (!All.Contains(product, StringComparer.Ordinal))
        {
            throw new ArgumentException("Unknown ELRANO update product", nameof(product));
        }

        // The trailing slash matters: without it, relative resolution would drop the base's last
        // path segment.
        if (!trustedBase.IsAbsoluteUri || trustedBase.Scheme != Uri.UriSchemeHttps ||
            trustedBase.UserInfo.Length != 0 || trustedBase.Query.Length != 0 ||
            trustedBase.Fragment.Length != 0 ||
            !trustedBase.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("Trusted update base must be an HTTPS directory URL", nameof(trustedBase));
        }

        return new Uri(trustedBase, $"{product}/current.json");
    }
}
