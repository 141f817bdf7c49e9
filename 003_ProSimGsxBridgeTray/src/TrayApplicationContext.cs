/*
 * Runs the app from the notification area. It builds the main window, the update coordinator and
 * the tray icon, and routes single-instance activation and shutdown signals onto the window's
 * thread through BeginInvoke. ExitAsync is the single shutdown path and runs at most once; it
 * awaits integration and runtime teardown before ending the message loop.
 */
using System.Diagnostics;
using ProSimGsxBridge.Host;

namespace ProSimGsxBridge.Tray;

public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly BridgeRuntime runtime;
    private readonly SingleInstanceCoordinator instance;
    private readonly MainForm window;
    private readonly NotifyIcon trayIcon;
    /// <summary>
    /// Set once shutdown starts. It blocks re-entry into ExitAsync and suppresses activation and
    /// the FormClosed exit path while teardown runs.
    /// </summary>
    private bool exiting;
    private readonly BridgeUpdateCoordinator updates;

    public TrayApplicationContext(BridgeRuntime runtime, CommunicationLogStore store, UserSettingsStore settingsStore, SingleInstanceCoordinator instance, bool startInTray = false)
    {
        UiThreadGuard.VerifyStaThread();
        this.runtime = runtime; this.instance = instance;
        window = new MainForm(runtime, store, settingsStore);
        updates = new BridgeUpdateCoordinator(window, ExitAsync);
        window.UpdateCheckRequested += async (_, _) => await updates.CheckManuallyAsync();
        // Reading Handle creates the window handle now, so the BeginInvoke calls below and those
        // from the instance listeners can post to the window even while it stays hidden.
        _ = window.Handle;
        // In tray mode the window is not the context's MainForm, so closing it would not end the
        // loop by itself. This handler ends it unless ExitAsync is already doing so.
        if (startInTray) window.FormClosed += (_, _) => { if (!exiting) ExitThread(); };
        else MainForm = window;
        window.BeginInvoke(async () => await window.CheckIntegrationAsync());
        window.BeginInvoke(async () => await updates.CheckAfterStartupAsync());
        trayIcon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!,
            Text = runtime.IsActive ? "ProSim GSX Bridge — Running" : "ProSim GSX Bridge — Listener error",
            ContextMenuStrip = CreateMenu(window, updates.CheckManuallyAsync, ExitAsync),
            Visible = true
        };
        trayIcon.DoubleClick += (_, _) => window.ShowAndActivate();
        instance.ListenForShutdown(() => window.BeginInvoke(async () => await ExitAsync()));
        instance.ListenForActivation(() =>
        {
            if (window.IsHandleCreated) window.BeginInvoke(() => { if (!exiting) window.ShowAndActivate(); });
        });
        // If the listener failed to start, the window is shown first so the error box appears over
        // a visible owner.
        if (!runtime.IsActive)
        {
            window.ShowAndActivate();
            MessageBox.Show(window, runtime.StartError, "Bridge listener could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public MainForm Window => window;

    internal static ContextMenuStrip CreateMenu(MainForm window, Func<Task> check, Func<Task> exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => window.ShowAndActivate());
        menu.Items.Add("Settings", null, (_, _) => { window.ShowAndActivate(); window.ShowSettings(); });
        menu.Items.Add("Check for updates…", null, async (_, _) => await check()).Name = "CheckForUpdates";
        menu.Items.Add("Donate", null, (_, _) => Process.Start(new ProcessStartInfo("https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID") { UseShellExecute = true }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, async (_, _) => await exit());
        return menu;
    }

    private async Task ExitAsync()
    {
        if (exiting) return;
        exiting = true;
        updates.Cancel();
        trayIcon.Visible = false;
        // Integration finish and runtime stop run concurrently. A failure in either is logged and
        // sets exit code 1, but the finally block still releases the window and ends the loop.
        try { await Task.WhenAll(window.FinishIntegrationAsync(), runtime.StopAsync()); }
        catch (Exception exception) { Trace.WriteLine("Bridge shutdown failed: " + exception); Environment.ExitCode = 1; }
        finally { window.AllowExit(); trayIcon.ContextMenuStrip?.Dispose(); trayIcon.Dispose(); ExitThread(); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { updates.Dispose(); trayIcon.ContextMenuStrip?.Dispose(); trayIcon.Dispose(); window.Dispose(); }
        base.Dispose(disposing);
    }
}
