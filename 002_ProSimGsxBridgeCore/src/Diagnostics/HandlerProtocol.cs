/*
 * Maps a handler's reported state strings to and from an enum. It also turns the handler's latest
 * state, heartbeat time and progress time into a health verdict. Evaluate checks for missing data
 * first, then disengagement, then heartbeat age, and finally progress age against a limit that
 * depends on the state.
 */
namespace ProSimGsxBridge.Core.Diagnostics;

public enum HandlerReportedState
{
    Startup,
    Ground,
    AirborneCandidate,
    Dormant,
    LandingCandidate,
    Disengaged
}

public enum HandlerHealth
{
    Unknown,
    Active,
    ExpectedIdle,
    Disengaged,
    Stale,
    MonitorStalled
}

public sealed record HandlerStatusSnapshot(
    HandlerHealth Health,
    HandlerReportedState? State,
    long? Progress,
    DateTimeOffset? LastHeartbeat,
    DateTimeOffset? LastProgress);

public static class HandlerStatusProtocol
{
    /// <summary>
    /// A dormant handler gets a longer progress window (75 s) than a handler in any other state (65
    /// s).
    /// </summary>
    public static readonly TimeSpan HeartbeatStaleAfter = TimeSpan.FromSeconds(75);
    public static readonly TimeSpan ActiveProgressStaleAfter = TimeSpan.FromSeconds(65);
    public static readonly TimeSpan DormantProgressStaleAfter = TimeSpan.FromSeconds(75);

    public static bool TryParseState(string? value, out HandlerReportedState state)
    {
        // Null, unknown or lowercase strings map to -1, which is not a defined member.
        state = value switch
        {
            "STARTUP" => HandlerReportedState.Startup,
            "GROUND" => HandlerReportedState.Ground,
            "AIRBORNE_CANDIDATE" => HandlerReportedState.AirborneCandidate,
            "DORMANT" => HandlerReportedState.Dormant,
            "LANDING_CANDIDATE" => HandlerReportedState.LandingCandidate,
            "DISENGAGED" => HandlerReportedState.Disengaged,
            _ => (HandlerReportedState)(-1)
        };

        // The -1 fallback makes this return false, and state is left holding that undefined value.
        return Enum.IsDefined(state);
    }

    public static string ToProtocolValue(HandlerReportedState state) => state switch
    {
        HandlerReportedState.Startup => "STARTUP",
        HandlerReportedState.Ground => "GROUND",
        HandlerReportedState.AirborneCandidate => "AIRBORNE_CANDIDATE",
        HandlerReportedState.Dormant => "DORMANT",
        HandlerReportedState.LandingCandidate => "LANDING_CANDIDATE",
        HandlerReportedState.Disengaged => "DISENGAGED",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    public static HandlerHealth Evaluate(
        HandlerReportedState? state,
        DateTimeOffset? lastHeartbeat,
        DateTimeOffset? lastProgress,
        DateTimeOffset now)
    {
        if (state is null || lastHeartbeat is null)
        {
            return HandlerHealth.Unknown;
        }
        if (state == HandlerReportedState.Disengaged)
        {
            return HandlerHealth.Disengaged;
        }
        // Because the comparison is strict, a heartbeat exactly 75 s old still counts as fresh.
        if (now - lastHeartbeat.Value > HeartbeatStaleAfter)
        {
            return HandlerHealth.Stale;
        }
        var progressStale = state == HandlerReportedState.Dormant
            ? DormantProgressStaleAfter
            : ActiveProgressStaleAfter;
        // With a fresh heartbeat, a Dormant handler whose last progress was 70 s ago is within 75
        // s and yields ExpectedIdle. A Ground handler with the same progress age is past 65 s and
        // yields MonitorStalled.
        if (lastProgress is null || now - lastProgress.Value > progressStale)
        {
            return HandlerHealth.MonitorStalled;
        }
        return state == HandlerReportedState.Dormant
            ? HandlerHealth.ExpectedIdle
            : HandlerHealth.Active;
    }
}
