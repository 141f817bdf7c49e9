/*
 * Defines the record for one step of a bridge command, with enums for its direction, command kind
 * and stage. It also defines the sink interface that receives these events asynchronously.
 */
using ProSimGsxBridge.Core.Protocol;

namespace ProSimGsxBridge.Core.Diagnostics;

public enum CommunicationDirection
{
    GsxToBridge,
    BridgeToProSim,
    BridgeInternal
}

public enum BridgeCommandType
{
    Door,
    GroundPower,
    Health,
    HandlerStatus,
    Integration
}

public enum CommunicationStage
{
    Received,
    Validated,
    Transmitted,
    Failed
}

public interface ICommunicationEventSink
{
    /// <summary>
    /// Returns a ValueTask, so a sink that finishes without awaiting anything need not allocate a
    /// Task.
    /// </summary>
    ValueTask PublishAsync(CommunicationEvent communicationEvent, CancellationToken cancellationToken);
}

/// <summary>
/// Inbound events leave TransmissionSucceeded, StatusCode, ErrorCode and Detail null.
/// </summary>
public sealed record CommunicationEvent(
    DateTimeOffset Timestamp,
    string RequestId,
    BridgeCommandType CommandType,
    CommunicationDirection Direction,
    CommunicationStage Stage,
    string Target,
    string? RequestedState,
    bool? TransmissionSucceeded,
    int? StatusCode,
    string? ErrorCode,
    string? Detail,
    TimeSpan Duration);
