using System.Diagnostics;
using ProSimGsxBridge.Core.Diagnostics;
using ProSimGsxBridge.Core.Protocol;
using ProSimGsxBridge.Core.Transport;

namespace ProSimGsxBridge.Host;

/// <summary>
/// Sends validated commands to ProSim and publishes one BridgeToProSim event per command.
/// </summary>
public sealed class BridgeCommandService(IProSimTransport transport, ICommunicationEventSink eventSink)
{
    public async Task<TransportResult> SendDoorAsync(string requestId, DoorCommand command, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        TransportResult result = await transport.SendDoorAsync(command, cancellationToken).ConfigureAwait(false);
        await PublishAsync(requestId, BridgeCommandType.Door, command.Door, command.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), result, stopwatch.Elapsed).ConfigureAwait(false);
        return result;
    }

    public async Task<TransportResult> SetGroundPowerAsync(string requestId, GroundPowerCommand command, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        TransportResult result = await transport.SetGroundPowerAsync(command, cancellationToken).ConfigureAwait(false);
        await PublishAsync(requestId, BridgeCommandType.GroundPower, "groundPower", command.Active.ToString().ToLowerInvariant(), result, stopwatch.Elapsed).ConfigureAwait(false);
        return result;
    }

    private ValueTask PublishAsync(
        string requestId,
        BridgeCommandType commandType,
        string target,
        string requestedState,
        TransportResult result,
        TimeSpan duration) =>
        eventSink.PublishAsync(
            new CommunicationEvent(
                DateTimeOffset.UtcNow,
                requestId,
                commandType,
                CommunicationDirection.BridgeToProSim,
                result.Success ? CommunicationStage.Transmitted : CommunicationStage.Failed,
                target,
                requestedState,
                result.Success,
                null,
                result.Success ? null : result.FailureKind.ToString(),
                result.Detail,
                duration),
            // The outcome is recorded even when the caller went away meanwhile.
            CancellationToken.None);
}
