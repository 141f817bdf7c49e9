using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace ProSimGsxBridge.Tray.Tests;

/// <summary>
/// The parts that Program joins: the ProSim stand-in, the bridge runtime with the communication
/// log, and a settings store in a folder of the test's own.
/// </summary>
public sealed class TrayFixture : IAsyncDisposable
{
    public ProSimStandIn ProSim { get; } = new();
    public WebApplication ProSimApp { get; private set; } = null!;
    public int ProSimPort { get; private set; }
    public BridgeRuntime Runtime { get; } = new();
    public CommunicationLogStore Store { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("tray-test-").FullName;
    public UserSettingsStore Settings { get; }
    public HttpClient Client { get; } = new();

    /// <summary>
    /// The settings file lives in this fixture's own temporary folder, so saves in one test never
    /// reach another.
    /// </summary>
    private TrayFixture() => Settings = new UserSettingsStore(Path.Combine(Folder, "settings.json"));

    public static async Task<TrayFixture> StartAsync(int bridgePort = 0, int? proSimPort = null)
    {
        var fixture = new TrayFixture();
        fixture.ProSimApp = ProSimStandIn.Build(["--urls=http://127.0.0.1:0"], fixture.ProSim);
        await fixture.ProSimApp.StartAsync();
        fixture.ProSimPort = new Uri(fixture.ProSimApp.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        bridgePort = bridgePort == 0 ? FreePort() : bridgePort;
        await fixture.Runtime.StartAsync(new UserSettings(ProSimPort: proSimPort ?? fixture.ProSimPort), fixture.Store, bridgePort);
        fixture.Client.BaseAddress = new Uri($"http://127.0.0.1:{bridgePort}");
        return fixture;
    }

    public static int FreePort()
    {
        // Binding port 0 makes the OS assign a free loopback port; the listener is disposed on
        // return, so the caller can bind that number.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public TrayApplicationContext Context(SingleInstanceCoordinator instance, bool startInTray = false) =>
        new(Runtime, Store, Settings, instance, startInTray);

    /// <summary>Presses OK on the first top-level window with this title, once it appears.</summary>
    public static Task PressOkWhenShown(string title) => Task.Run(async () =>
    {
        nint window;
        while ((window = FindWindow(null, title)) == 0) await Task.Delay(50);
        PostMessage(window, 0x0111, 1, 0);
    });

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    private static extern nint FindWindow(string? className, string title);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    internal static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Runtime.DisposeAsync();
        await ProSimApp.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
