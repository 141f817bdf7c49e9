namespace ProSimGsxBridge.Core.Protocol;

/// <summary>
/// A door named by its GSX section (see DoorRegistry); Value is 1 for open and 0 for closed.
/// </summary>
public sealed record DoorCommand(string Door, int Value);

public sealed record GroundPowerCommand(bool Active);

public static class DoorRegistry
{
    /// <summary>
    /// Keys are the GSX door sections that the handler sends, matched exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Doors = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["exit1"] = "Forward left passenger door (L1)",
        ["exit4"] = "Aft left passenger door (L2)",
        ["service1"] = "Forward right service door (R1)",
        ["service2"] = "Aft right service door (R2)",
        ["cargo1"] = "Forward cargo door",
        ["cargo2"] = "Aft cargo door"
    };

    public static bool TryGetDescription(string? door, out string description)
    {
        if (door is not null && Doors.TryGetValue(door, out var found))
        {
            description = found;
            return true;
        }
        description = string.Empty;
        return false;
    }
}
