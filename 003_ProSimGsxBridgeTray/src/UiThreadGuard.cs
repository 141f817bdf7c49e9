/*
 * Throws unless called on a single-threaded-apartment thread, which creating WinForms UI requires.
 */
namespace ProSimGsxBridge.Tray;

public static class UiThreadGuard
{
    public static void VerifyStaThread()
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("The ProSim GSX Bridge WinForms UI must be created on its STA entry thread.");
    }
}
