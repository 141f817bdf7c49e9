using ProSimGsxBridge.Core.Protocol;

namespace ProSimGsxBridge.Core.Transport;

public enum TransportFailureKind
{
    None,
    Unavailable,
    Timeout,
    Rejected,
    /// <summary>
    /// Cancelled is kept apart from Timeout, so a caller-requested stop is not reported as a slow
    /// response.
    /// </summary>
    Cancelled,
    Failed
}

public interface IProSimTransport
{
    Task<TransportResult> SendDoorAsync(DoorCommand command, CancellationToken cancellationToken);
    Task<TransportResult> SetGroundPowerAsync(GroundPowerCommand command, CancellationToken cancellationToken);
}

/// <summary>
/// FailureKind is None on success; Detail says what went wrong.
/// </summary>
public sealed record TransportResult(bool Success, TransportFailureKind FailureKind, string? Detail);
