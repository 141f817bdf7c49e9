/*
 * Enums naming the status-card icons and a transmission check's outcome.
 */
namespace ProSimGsxBridge.Tray;

internal enum StatusCardIcon
{
    Bridge,
    ProSim,
    Gsx
}

public enum TransmissionState
{
    NotChecked,
    Succeeded,
    Failed
}
