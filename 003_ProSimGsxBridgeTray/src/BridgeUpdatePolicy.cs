/*
 * Holds the update product identifier, the stable metadata base address, and the thirty-second
 * wait before the automatic check.
 */
namespace ProSimGsxBridge.Tray;

internal static class BridgeUpdatePolicy
{
    internal const string ProductId = "prosim-gsx-bridge";
    internal const string StableMetadataBase = "https://updates.example/updates/v1/";
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
}
