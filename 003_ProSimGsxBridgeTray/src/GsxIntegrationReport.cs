/*
 * Records the result of a GSX integration pass: one record per detected aircraft installation and
 * an aggregate report. The report treats each diagnostic without an "INFO: " prefix as a warning,
 * and renders either a full technical summary or a shorter user-facing one.
 */
namespace ProSimGsxBridge.Tray;

public sealed record GsxAircraftInstallation(
    string Simulator,
    string Name,
    string Directory,
    bool HasGsxConfig,
    bool HasHandler,
    string? IntegrationProblem = null);

public sealed record GsxIntegrationReport(
    int AircraftCount,
    int UserProfileCount,
    int ChangedLocations,
    IReadOnlyList<string> Diagnostics,
    IReadOnlyList<GsxAircraftInstallation>? DetectedAircraft = null)
{
    /// <summary>
    /// The prefix check is exact and case-sensitive; an empty diagnostics list yields false.
    /// </summary>
    public bool HasProblems => Diagnostics.Any(message => !message.StartsWith("INFO: ", StringComparison.Ordinal));
    public string Summary => $"ProSim B738 aircraft: {AircraftCount}; GSX user profiles updated: {UserProfileCount}; updated locations: {ChangedLocations}." +
        (Diagnostics.Count == 0 ? "" : "\n\n" + string.Join("\n", Diagnostics));

    public string UserSummary
    {
        get
        {
            var warningCount = Diagnostics.Count(message => !message.StartsWith("INFO: ", StringComparison.Ordinal));
            // Uses the structured aircraft list when it has entries; otherwise it parses the
            // verified-aircraft INFO lines instead. It keeps only the last path segment after the
            // prefix and drops case-insensitive duplicates, so "INFO: verified ProSim B738
            // aircraft: /sim/ProSim738" lists as "ProSim738".
            var detectedAircraft = (DetectedAircraft is { Count: > 0 }
                    ? DetectedAircraft.Select(entry => $"{entry.Simulator} — {entry.Name}")
                    : Diagnostics
                        .Where(message => message.StartsWith("INFO: verified ProSim B738 aircraft: ", StringComparison.Ordinal))
                        .Select(message => Path.GetFileName(message["INFO: verified ProSim B738 aircraft: ".Length..]))
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                .ToArray();
            var summary = $"ProSim B738 aircraft found: {AircraftCount}\n" +
                          $"GSX aircraft packages updated: {ChangedLocations}\n" +
                          $"Warnings: {warningCount}";

            if (detectedAircraft.Length != 0)
            {
                summary += "\n\nDetected aircraft:\n" + string.Join("\n", detectedAircraft.Select(name => "• " + name));
            }

            // Warnings are left out of this summary, so the user is only pointed to the log when
            // there are any.
            if (warningCount > 0)
            {
                summary += "\n\nSee the Communication Log for warnings.";
            }

            return summary;
        }
    }
}
