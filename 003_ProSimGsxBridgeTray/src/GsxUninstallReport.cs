/*
 * Records a count of reverted GSX files and the preserved files, for display.
 */
using System.Collections.Generic;

namespace ProSimGsxBridge.Tray;

public sealed record GsxUninstallReport(int RestoredOrRemoved, IReadOnlyList<string> PreservedFiles)
{
    /// <summary>
    /// Preserved paths are appended only when present, one per line.
    /// </summary>
    public string Summary => $"Reverted {RestoredOrRemoved} GSX integration files." + (PreservedFiles.Count == 0 ? string.Empty : "\nUser-modified files preserved:\n" + string.Join("\n", PreservedFiles));
}
