/*
 * Drives the tray program end to end on a UI thread. Each test starts a TrayFixture, builds a
 * TrayApplicationContext or MainForm over its runtime, store and settings, sends HTTP commands to
 * the bridge, and waits for labels, the tray icon text and the menu to change.
 * SingleInstanceCoordinator objects represent separate program starts, so one must be disposed
 * before the next first instance is created. The last two tests check the communication log store
 * and the settings store directly, without a window.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using ProSimGsxBridge.Core.Diagnostics;
using static ProSimGsxBridge.Tray.Tests.UiThread;

namespace ProSimGsxBridge.Tray.Tests;

public sealed class TrayTests
{
    /// <summary>
    /// Reads the private trayIcon field by reflection; if that field is renamed, GetField returns
    /// null and the call fails with a NullReferenceException.
    /// </summary>
    private static NotifyIcon TrayIcon(TrayApplicationContext context) =>
        (NotifyIcon)typeof(TrayApplicationContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(context)!;

    /// <summary>
    /// Single fails the test when no item, or more than one item, carries this text.
    /// </summary>
    private static ToolStripItem MenuItem(TrayApplicationContext context, string text) =>
        TrayIcon(context).ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    [Fact]
    public async Task StartOpensTheWindowWithCardsAndTheTrayMenu()
    {
        await using var tray = await TrayFixture.StartAsync();
        using (var instance = new SingleInstanceCoordinator())
            RunContext(() => tray.Context(instance), async context =>
            {
                Assert.True(instance.IsFirstInstance);
                await Until(() => context.Window.Visible);
                foreach (var card in new[] { "BridgeCard", "ProSimCard", "GsxCard" }) Find<RoundedSurface>(context.Window, card);
                Assert.StartsWith("Running", Find<Label>(context.Window, "BridgeStatus").Text);
                Assert.Equal("ProSim GSX Bridge — Running", TrayIcon(context).Text);
                // OfType keeps only menu items, so separators take no part in the comparison while
                // the order of these five is checked.
                Assert.Equal(["Open", "Settings", "Check for updates…", "Donate", "Exit"],
                    TrayIcon(context).ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Select(item => item.Text));
            });
        // The first coordinator was disposed when its using block ended, so this one is again a
        // first instance.
        using (var instance = new SingleInstanceCoordinator())
            RunContext(() => tray.Context(instance, startInTray: true), async context =>
            {
                await Task.Delay(500);
                Assert.False(context.Window.Visible);
            });
    }

    [Fact]
    public async Task SecondStartShowsTheFirstInstancesWindow()
    {
        await using var tray = await TrayFixture.StartAsync();
        using var first = new SingleInstanceCoordinator();
        RunContext(() => tray.Context(first, startInTray: true), async context =>
        {
            using var second = new SingleInstanceCoordinator();
            // The first coordinator is still alive, so this start is second and asks the first to
            // show its hidden window.
            Assert.False(second.IsFirstInstance);
            second.RequestActivation();
            await Until(() => context.Window.Visible);
        });
    }

    [Fact]
    public async Task TakenPortShowsTheListenerError()
    {
        // Holding 8765 on loopback before the bridge starts makes its listener fail; StartAsync
        // still returns and records the reason in StartError.
        using var taken = new TcpListener(IPAddress.Loopback, 8765);
        taken.Start();
        await using var tray = await TrayFixture.StartAsync(bridgePort: 8765);
        Assert.StartsWith("Port 8765 could not be opened.", tray.Runtime.StartError);
        using var instance = new SingleInstanceCoordinator();
        // Polling starts before the context exists, so the error box that the context opens is
        // answered as soon as it appears.
        var pressed = TrayFixture.PressOkWhenShown("Bridge listener could not start");
        RunContext(() => tray.Context(instance), async context =>
        {
            await pressed;
            Assert.Equal("ProSim GSX Bridge — Listener error", TrayIcon(context).Text);
            Assert.StartsWith("Listener error", Find<Label>(context.Window, "BridgeStatus").Text);
        });
    }

    [Fact]
    public async Task BridgeTrafficFillsTheLogStatisticsAndCards()
    {
        await using var tray = await TrayFixture.StartAsync();
        Run(async _ =>
        {
            using var window = new MainForm(tray.Runtime, tray.Store, tray.Settings);
            window.Show();
            var log = Find<ListView>(window, "CommunicationLog");
            var proSim = Find<Label>(window, "ProSimStatus");
            await tray.Client.GetAsync("/setdoor?door=exit1&value=1");
            await tray.Client.GetAsync("/set-ground-power?active=true");
            // Each request adds one row, giving one door and one ground power command in the
            // statistics line.
            await Until(() => log.Items.Count == 2);
            Assert.Equal("Successful: 2   Failed: 0   Doors: 1   Ground power: 1", Find<Label>(window, "Statistics").Text);
            Assert.StartsWith("Succeeded", proSim.Text);

            await tray.ProSimApp.StopAsync();
            await tray.Client.GetAsync("/setdoor?door=exit1&value=0");
            await Until(() => log.Items.Count == 3);
            // Row 0 holds the newest command, the closing of exit1; Skip(1) passes over the first
            // column before three columns are compared.
            Assert.Equal(["Door", "Forward left passenger door (L1) → CLOSED", "Unavailable"], log.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Take(3).Select(item => item.Text));
            Assert.StartsWith("Failed", proSim.Text);

            await tray.Client.GetAsync("/handler-status?state=GROUND&progress=1");
            await Until(() => Find<Label>(window, "GsxStatus").Text.StartsWith("Handler: Active (Ground)"));
        });
    }

    [Fact]
    public async Task SavedSettingsAreStoredAndTheBridgeForwardsToTheNewPort()
    {
        // The runtime starts forwarding to a free port where nothing listens, so a later
        // successful door command shows that the saved port took effect.
        await using var tray = await TrayFixture.StartAsync(bridgePort: 8765, proSimPort: TrayFixture.FreePort());
        Run(async _ =>
        {
            var stored = new UserSettings(ProSimPort: 1, DoorTimeoutMilliseconds: 900);
            // Saved before the window is built, so the form must show these stored values rather
            // than the ones the runtime started with.
            tray.Settings.Save(stored);
            using var window = new MainForm(tray.Runtime, tray.Store, tray.Settings);
            window.Show();
            // The Settings tab is clicked as a user clicks it.
            var tabs = window.Controls.OfType<TabControl>().Single();
            var header = tabs.GetTabRect(1);
            // The point is the header's centre, with y in the high 16 bits and x in the low 16. A
            // header at X 2, Y 2, 60 wide and 20 high gives (12 << 16) | 32 = 786464.
            var point = (header.Y + header.Height / 2) << 16 | (header.X + header.Width / 2);
            TrayFixture.PostMessage(tabs.Handle, 0x0201, 1, point);
            TrayFixture.PostMessage(tabs.Handle, 0x0202, 0, point);
            var port = Find<TextBox>(window, "ProSimPort");
            // The posted messages are handled later by the message loop, so the test waits until
            // the port box has been filled.
            await Until(() => port.Text != "");
            Assert.Equal(["127.0.0.1", "1", "900", "2000"], new[] { "ProSimHost", "ProSimPort", "DoorTimeout", "GroundPowerTimeout" }.Select(name => Find<TextBox>(window, name).Text));
            var message = Find<Label>(window, "SettingsMessage");
            // Port 0 is below the allowed range of 1 to 65535, so the save is refused with a
            // message and the stored file stays as it was.
            port.Text = "0";
            Find<Button>(window, "SaveSettings").PerformClick();
            Assert.Equal("ProSim port must be between 1 and 65535.", message.Text);
            Assert.Equal(stored, tray.Settings.Load());

            port.Text = tray.ProSimPort.ToString();
            Find<Button>(window, "SaveSettings").PerformClick();
            // The success message arrives after the click returns, so the test waits for it before
            // checking the file and the forwarding.
            await Until(() => message.Text.Contains("new settings"));
            Assert.Equal(stored with { ProSimPort = tray.ProSimPort }, tray.Settings.Load());
            Assert.Equal(HttpStatusCode.OK, (await tray.Client.GetAsync("/setdoor?door=exit4&value=1")).StatusCode);
            Assert.True(tray.ProSim.IsDoorOpen("exit4"));
        });
    }

    [Fact]
    public async Task UpdateChecksRunFromTheWindowAndTheMenu()
    {
        await using var tray = await TrayFixture.StartAsync();
        using var instance = new SingleInstanceCoordinator();
        RunContext(() => tray.Context(instance), async context =>
        {
            // The real update coordinator: updates.example does not resolve here, so each run ends in Failed.
            await Until(() => context.Window.Visible);
            foreach (var start in new Action[] { () => Find<Button>(context.Window, "CheckForUpdates").PerformClick(), () => MenuItem(context, "Check for updates…").PerformClick() })
            {
                start();
                await Until(() => UpdateDialogTests.Dialog()?.State == ViewState.Failed, 60);
                Find<Button>(UpdateDialogTests.Dialog()!, "SecondaryAction").PerformClick();
                await Until(() => UpdateDialogTests.Dialog() is null);
                // The closed run ends on the next turn of the loop; until then a new check is Busy.
                await Task.Delay(200);
            }
        });
    }

    [Fact]
    public void UpdateAfterStartupHandsTheVerifiedInstallerOverAndExits() => Run(async owner =>
    {
        // hostname.exe from the system folder serves as the installer file; the descriptor carries
        // its real length and lowercase SHA-256 hex, so both agree with the file.
        var installer = Path.Combine(Environment.SystemDirectory, "hostname.exe");
        var bytes = File.ReadAllBytes(installer);
        var descriptor = new VerifiedInstallerHandoff.Descriptor(installer, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        var offer = new VerifiedUpdateOffer(UpdateProducts.ProSimGsxBridge, "9.0.0", "", "hostname.exe", bytes.Length, descriptor.Sha256,
            new Uri("https://updates.example/updates/v1/prosim-gsx-bridge/releases/9.0.0/hostname.exe"));
        // The check reports 9.0.0 as available, the download returns the installer path as Ready
        // and verification returns the descriptor, so no network is used.
        var operations = new UpdateOperations(
            _ => Task.FromResult(new ApplicationCheckResult(ApplicationCheckStatus.Completed, new UpdateCheckResult(UpdateAvailability.Available, "9.0.0", "", offer))),
            (_, _, _) => Task.FromResult(new UpdateDownloadResult(UpdateDownloadStatus.Ready, installer)),
            (_, _) => Task.FromResult(descriptor));
        var exited = new TaskCompletionSource();
        // The exit callback completes the TaskCompletionSource, which the test awaits to know the
        // handoff reached the exit step.
        using var updates = new BridgeUpdateCoordinator(owner, () => { exited.SetResult(); return Task.CompletedTask; }, host => new UpdateCoordinator(host, operations));
        var started = DateTime.UtcNow;
        var run = updates.CheckAfterStartupAsync();
        await Until(() => UpdateDialogTests.Dialog()?.State == ViewState.Available, 45);
        // The after-startup check waits before showing anything: the offer dialog must appear no
        // sooner than 29 seconds after the call.
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(29));
        Find<Button>(UpdateDialogTests.Dialog()!, "UpdateNow").PerformClick();
        await exited.Task;
        await run;
    });

    [Fact]
    public async Task ExitAndShutdownRequestStopTheBridgeAndEndTheProgram()
    {
        await using var tray = await TrayFixture.StartAsync();
        using (var instance = new SingleInstanceCoordinator())
            RunContext(() => tray.Context(instance), async context =>
            {
                MenuItem(context, "Exit").PerformClick();
                // The callback never completes on its own; RunContext returns when Exit ends the
                // context, and the runtime must then be inactive.
                await Task.Delay(Timeout.Infinite);
            });
        Assert.False(tray.Runtime.IsActive);

        await tray.Runtime.StartAsync(new UserSettings(ProSimPort: tray.ProSimPort), tray.Store, TrayFixture.FreePort());
        using (var instance = new SingleInstanceCoordinator())
            RunContext(() => tray.Context(instance), async _ =>
            {
                // Opening the event by its shared name and setting it acts as a shutdown request
                // from outside the program.
                using var shutdown = EventWaitHandle.OpenExisting(SingleInstanceCoordinator.ShutdownEventName);
                shutdown.Set();
                await Task.Delay(Timeout.Infinite);
            });
        Assert.False(tray.Runtime.IsActive);
    }

    [Fact]
    public async Task LogStoreAddsARowPerStateChangeCountsAndKeepsItsCapacity()
    {
        var store = new CommunicationLogStore(capacity: 3);
        CommunicationEvent Event(BridgeCommandType type, CommunicationDirection direction, CommunicationStage stage, string target, string state, bool? ok = null, string? error = null) =>
            new(DateTimeOffset.UtcNow, "id", type, direction, stage, target, state, ok, null, error, null, TimeSpan.Zero);
        await store.PublishAsync(Event(BridgeCommandType.HandlerStatus, CommunicationDirection.GsxToBridge, CommunicationStage.Received, "GROUND", "1"), default);
        await store.PublishAsync(Event(BridgeCommandType.HandlerStatus, CommunicationDirection.GsxToBridge, CommunicationStage.Received, "GROUND", "2"), default);
        // The second GROUND report repeats the state, so it adds no row and only raises progress
        // to 2; the bogus state adds no row and leaves progress at 2.
        await store.PublishAsync(Event(BridgeCommandType.HandlerStatus, CommunicationDirection.GsxToBridge, CommunicationStage.Received, "bogus", "3"), default);
        Assert.Equal(("State → GROUND", 2L), (Assert.Single(store.Snapshot()).Details, store.HandlerProgress));

        await store.PublishAsync(Event(BridgeCommandType.Door, CommunicationDirection.BridgeToProSim, CommunicationStage.Transmitted, "exit1", "1", true), default);
        // This ground power failure travels from GSX to the bridge, so it counts in the statistics
        // but leaves the ProSim state at Succeeded from the door.
        await store.PublishAsync(Event(BridgeCommandType.GroundPower, CommunicationDirection.GsxToBridge, CommunicationStage.Failed, "groundPower", "1", false, "Validation"), default);
        Assert.Equal(new CommunicationStatistics(1, 1, 1, 1), store.Statistics());
        Assert.Equal(TransmissionState.Succeeded, store.ProSimState);
        // Snapshot lists the newest row first; the failed ground power value 1 is shown as UNKNOWN
        // (1).
        Assert.Equal(["UNKNOWN (1)", "Forward left passenger door (L1) → OPEN", "State → GROUND"], store.Snapshot().Select(row => row.Details));

        // A fourth row exceeds capacity 3, so the oldest row, State → GROUND, drops out; a failure
        // toward ProSim sets the ProSim state to Failed.
        await store.PublishAsync(Event(BridgeCommandType.GroundPower, CommunicationDirection.BridgeToProSim, CommunicationStage.Failed, "groundPower", "true", false, "Timeout"), default);
        Assert.Equal(TransmissionState.Failed, store.ProSimState);
        Assert.Equal(["ACTIVE (ON)", "UNKNOWN (1)", "Forward left passenger door (L1) → OPEN"], store.Snapshot().Select(row => row.Details));
    }

    [Fact]
    public void SettingsStoreLoadsDefaultsSavesAndRefusesInvalidValues()
    {
        var settings = new UserSettingsStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        Assert.Equal(new UserSettings(), settings.Load());
        settings.Save(new UserSettings("prosim.local", 8081));
        Assert.Equal(new UserSettings("prosim.local", 8081), settings.Load());
        // A zero door timeout is refused on save, and the file keeps the earlier port.
        Assert.Throws<InvalidOperationException>(() => settings.Save(new UserSettings(DoorTimeoutMilliseconds: 0)));
        Assert.Equal(8081, settings.Load().ProSimPort);
        // A JSON null is reported as bad data, while a well-formed file with port 70000 fails the
        // range check on load.
        File.WriteAllText(settings.Path, "null");
        Assert.Throws<InvalidDataException>(() => settings.Load());
        File.WriteAllText(settings.Path, """{"ProSimHost":"127.0.0.1","ProSimPort":70000,"DoorTimeoutMilliseconds":750,"GroundPowerTimeoutMilliseconds":2000}""");
        Assert.Throws<InvalidOperationException>(() => settings.Load());
    }
}
