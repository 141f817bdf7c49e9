/*
 * Defines immutable records for one logged bridge command with its outcome, and for success,
 * failure, door and ground power counts.
 */
using ProSimGsxBridge.Core.Diagnostics;

namespace ProSimGsxBridge.Tray;

public sealed record CommunicationOperation(
    DateTimeOffset Timestamp,
    string RequestId,
    BridgeCommandType CommandType,
    string Command,
    string Details,
    bool Succeeded,
    string Result,
    string ErrorDetail);

public sealed record CommunicationStatistics(int Successful, int Failed, int Doors, int GroundPower);
