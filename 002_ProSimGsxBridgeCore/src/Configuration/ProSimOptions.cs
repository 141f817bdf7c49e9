using ProSimGsxBridge.Core.Protocol;

namespace ProSimGsxBridge.Core.Configuration;

public sealed class ProSimOptions
{
    public const string SectionName = "ProSim";
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 8080;
    public int DoorTimeoutMilliseconds { get; init; } = 750;
    public int GroundPowerTimeoutMilliseconds { get; init; } = 2_000;

    /// <summary>
    /// Host and Port go into the URI unescaped, so Validate needs to have passed first.
    /// </summary>
    public Uri DoorWebSocketUri => new($"ws://{Host}:{Port}/data");

    public Uri GroundPowerUri(bool active)
        => new($"http://{Host}:{Port}/xml?query=groundPower&active={active.ToString().ToLowerInvariant()}");

    public void Validate()
    {
        // CheckHostName accepts DNS names, IPv4 and IPv6, and returns Unknown only for malformed
        // text.
        if (string.IsNullOrWhiteSpace(Host) || Uri.CheckHostName(Host) == UriHostNameType.Unknown)
        {
            throw new InvalidOperationException("ProSim host is invalid.");
        }
        if (Port is < 1 or > 65535)
        {
            throw new InvalidOperationException("ProSim port must be between 1 and 65535.");
        }
        // Both timeouts must be at least 1 ms.
        if (DoorTimeoutMilliseconds < 1 || GroundPowerTimeoutMilliseconds < 1)
        {
            throw new InvalidOperationException("ProSim timeouts must be positive.");
        }
    }
}
