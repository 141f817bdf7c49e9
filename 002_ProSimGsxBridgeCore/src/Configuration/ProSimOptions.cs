/*
 * Holds where ProSim is reached and how long door and ground-power calls may take. It builds the
 * door WebSocket URI and the ground-power query URI from the same host and port. Validate checks
 * the host, the port and both timeouts.
 */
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
    /// UriBuilder puts an IPv6 host in brackets. Validate needs to have passed first.
    /// </summary>
    public Uri DoorWebSocketUri => new UriBuilder("ws", Host, Port, "data").Uri;

    public Uri GroundPowerUri(bool active)
        => new UriBuilder("http", Host, Port, "xml", $"?query=groundPower&active={active.ToString().ToLowerInvariant()}").Uri;

    public void Validate()
    {
        // CheckHostName accepts DNS names and IPv4 or IPv6 literals and returns Unknown for
        // anything else.
        if (string.IsNullOrWhiteSpace(Host) || Uri.CheckHostName(Host) == UriHostNameType.Unknown)
        {
            throw new InvalidOperationException("ProSim host is invalid.");
        }
        if (Port is < 1 or > 65535)
        {
            throw new InvalidOperationException("ProSim port must be between 1 and 65535.");
        }
        if (DoorTimeoutMilliseconds < 1 || GroundPowerTimeoutMilliseconds < 1)
        {
            throw new InvalidOperationException("ProSim timeouts must be positive.");
        }
    }
}
