/*
 * Keeps an in-memory, newest-first log of door and ground-power command outcomes and handler state
 * changes, and tracks the latest ProSim transmission result and the handler's heartbeat and
 * progress. Events arrive through PublishAsync, are filtered by direction, stage and command type,
 * turned into display rows by CreateOperation, inserted at the front and trimmed to capacity.
 * Every write to the list and the state properties happens under one lock, and Changed is raised
 * after the lock is released, so subscribers never run while it is held.
 */
using ProSimGsxBridge.Core.Diagnostics;
using ProSimGsxBridge.Core.Protocol;

namespace ProSimGsxBridge.Tray;

public sealed class CommunicationLogStore : ICommunicationEventSink {
    private readonly object gate = new();
    /// <summary>
    /// Index 0 is the newest row, so trimming with RemoveRange from index capacity drops the oldest
    /// rows.
    /// </summary>
    private readonly List<CommunicationOperation> operations = [];
    private readonly int capacity;
    public CommunicationLogStore(int capacity = 500) {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
    }
    public event EventHandler? Changed;
    public TransmissionState ProSimState { get; private set; }
    public DateTimeOffset? LastHandlerCall { get; private set; }
    // Named handler states stay machine-readable; the user-facing row is
    // the state-change operation with a human label.
    public HandlerReportedState? HandlerState { get; private set; }
    public long? HandlerProgress { get; private set; }
    public DateTimeOffset? LastHandlerHeartbeat { get; private set; }
    public DateTimeOffset? LastHandlerProgress { get; private set; }
    /// <summary>
    /// The three handler fields are read together under the lock so the evaluation sees one
    /// consistent set; passing now lets a caller evaluate against a fixed time instead of the
    /// current UTC time.
    /// </summary>
    public HandlerStatusSnapshot GetHandlerStatus(DateTimeOffset? now = null) {
        lock (gate) {
            var state = HandlerState;
            var heartbeat = LastHandlerHeartbeat;
            var progress = LastHandlerProgress;
            return new HandlerStatusSnapshot(HandlerStatusProtocol.Evaluate(state, heartbeat, progress, now ?? DateTimeOffset.UtcNow), state, HandlerProgress, heartbeat, progress);
        }
    }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while new events keep changing the live list.
    /// </summary>
    public IReadOnlyList<CommunicationOperation> Snapshot() { lock (gate) return [.. operations]; }
    public CommunicationStatistics Statistics() {
        lock (gate) {
            // Success and failure counts cover only door and ground-power rows; integration
            // diagnostics are stored with Succeeded false and would otherwise count as failures,
            // and handler rows would count as successes.
            var handlerQueries = operations.Where(item => item.CommandType is BridgeCommandType.Door or BridgeCommandType.GroundPower).ToArray();
            return new(handlerQueries.Count(item => item.Succeeded), handlerQueries.Count(item => !item.Succeeded),
                operations.Count(item => item.CommandType == BridgeCommandType.Door),
                operations.Count(item => item.CommandType == BridgeCommandType.GroundPower));
        }
    }
    public void AddIntegrationDiagnostic(string message, bool error = false) {
        lock (gate) {
            // A fresh GUID stands in for the request id because a diagnostic has no request, and
            // the message fills both the summary and the detail.
            operations.Insert(0, new(DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"), BridgeCommandType.Integration,
                "GSX integration", message, false, error ? "Error" : "Warning", message));
            // Example: with capacity 500 and 501 rows, one row is removed at index 500.
            if (operations.Count > capacity) operations.RemoveRange(capacity, operations.Count - capacity);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Only the rows are cleared; ProSimState and the handler fields keep their values.
    /// </summary>
    public void Clear() { lock (gate) operations.Clear(); Changed?.Invoke(this, EventArgs.Empty); }
    public ValueTask PublishAsync(CommunicationEvent communicationEvent, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        var changed = false;
        lock (gate) {
            // The last handler call time comes only from door or ground-power requests received
            // from GSX, not from status reports.
            if (communicationEvent.Direction == CommunicationDirection.GsxToBridge && communicationEvent.Stage == CommunicationStage.Received && communicationEvent.CommandType is BridgeCommandType.Door or BridgeCommandType.GroundPower) {
                LastHandlerCall = communicationEvent.Timestamp; changed = true;
            }
            // A status report counts only if its target parses as a known state and RequestedState
            // is a non-negative integer; anything else is ignored and does not refresh the
            // heartbeat.
            if (communicationEvent.Direction == CommunicationDirection.GsxToBridge && communicationEvent.Stage == CommunicationStage.Received
                && communicationEvent.CommandType == BridgeCommandType.HandlerStatus
                && HandlerStatusProtocol.TryParseState(communicationEvent.Target, out var reportedState)
                && long.TryParse(communicationEvent.RequestedState, out var reportedProgress) && reportedProgress >= 0) {
                var previous = HandlerState;
                LastHandlerHeartbeat = communicationEvent.Timestamp;
                // LastHandlerProgress moves only when the number changes, so reports of 42 and
                // then 42 again refresh the heartbeat but keep the first progress time.
                if (HandlerProgress != reportedProgress) { HandlerProgress = reportedProgress; LastHandlerProgress = communicationEvent.Timestamp; }
                HandlerState = reportedState;
                // Only state transitions add a row, including the first report when the previous
                // state is null, so repeated heartbeats do not flood the log.
                if (previous != reportedState) {
                    operations.Insert(0, CreateOperation(communicationEvent, true));
                    if (operations.Count > capacity) operations.RemoveRange(capacity, operations.Count - capacity);
                }
                changed = true;
            }
            if ((communicationEvent.Direction == CommunicationDirection.BridgeToProSim
                    && communicationEvent.Stage is CommunicationStage.Transmitted or CommunicationStage.Failed)
                || (communicationEvent.Direction == CommunicationDirection.GsxToBridge && communicationEvent.Stage == CommunicationStage.Failed)) {
                if (communicationEvent.CommandType is BridgeCommandType.Door or BridgeCommandType.GroundPower) {
                    // Success needs both the Transmitted stage and an explicit true. A null
                    // result counts as a failure.
                    var succeeded = communicationEvent.Stage == CommunicationStage.Transmitted
                        && communicationEvent.TransmissionSucceeded == true;
                    // A GSX-side failure adds a failed row but leaves ProSimState untouched; only
                    // bridge-to-ProSim events update it.
                    if (communicationEvent.Direction == CommunicationDirection.BridgeToProSim)
                        ProSimState = succeeded ? TransmissionState.Succeeded : TransmissionState.Failed;
                    operations.Insert(0, CreateOperation(communicationEvent, succeeded));
                    if (operations.Count > capacity) operations.RemoveRange(capacity, operations.Count - capacity);
                    changed = true;
                }
            }
        }
        // A status report whose state did not change still raises Changed, because the heartbeat
        // moved.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
        return ValueTask.CompletedTask;
    }
    private static CommunicationOperation CreateOperation(CommunicationEvent item, bool succeeded) {
        if (item.CommandType == BridgeCommandType.Door) {
            // An unregistered door falls back to the raw target text as its label.
            var source = DoorRegistry.TryGetDescription(item.Target, out var aircraft) ? aircraft : item.Target;
            // Matching ignores case, so "open" and "1" both give OPEN, while an unrecognised value
            // such as "2" gives "UNKNOWN (2)".
            var requested = item.RequestedState.ToUpperInvariant() switch {
                "1" or "OPEN" => "OPEN", "0" or "CLOSED" => "CLOSED", _ => $"UNKNOWN ({item.RequestedState})"
            };
            return new(item.Timestamp, item.RequestId, item.CommandType, "Door", $"{source} → {requested}", succeeded,
                succeeded ? "OK" : item.ErrorCode ?? "Failed", item.Detail);
        }
        // Handler rows are always marked succeeded and carry no detail.
        if (item.CommandType == BridgeCommandType.HandlerStatus) {
            return new(item.Timestamp, item.RequestId, item.CommandType, "Handler", $"State → {item.Target}", true, "Status", null);
        }
        // Any other command type is labelled as ground power; failed rows show the event's
        // ErrorCode, or "Failed" when it is null.
        var requestedGroundPower = item.RequestedState.ToUpperInvariant() switch {
            "TRUE" or "ACTIVE" => "ACTIVE (ON)", "FALSE" or "INACTIVE" => "INACTIVE (OFF)",
            _ => $"UNKNOWN ({item.RequestedState})"
        };
        return new(item.Timestamp, item.RequestId, item.CommandType, "Ground Power", requestedGroundPower, succeeded,
            succeeded ? "OK" : item.ErrorCode ?? "Failed", item.Detail);
    }
}
