/*
 * Holds the bridge listener's host and port, and rejects any host other than the exact IPv4
 * loopback string.
 */
namespace ProSimGsxBridge.Core.Configuration;

public sealed class BridgeOptions
{
    public const string SectionName = "Bridge";
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 8765;

    public void Validate()
    {
        if (!string.Equals(Host, "127.0.0.1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The bridge listener must be bound to 127.0.0.1.");
        }
        // Port 0 passes here, while ProSim's own port check starts at 1.
        if (Port is < 0 or > 65535)
        {
            throw new InvalidOperationException("Bridge port must be between 0 and 65535.");
        }
    }
}
