/*
 * Starts a ProSim listener and the bridge in one process on free loopback ports, and points the
 * bridge's ProSim:Port at the listener. It gives tests an HttpClient aimed at the bridge and a
 * queue of every event the bridge publishes. StartAsync must start the ProSim app before it builds
 * the bridge, because the bridge's port argument is read back from that app's bound address.
 * Disposal runs the other way round: client, bridge, then ProSim app. CapturingLoggerProvider is
 * the other observer and keeps formatted log lines when the bridge uses its logging sink.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProSimGsxBridge.Core.Diagnostics;
using ProSimGsxBridge.Host;

namespace ProSimGsxBridge.Tests;

/// <summary>Collects every event the bridge publishes.</summary>
public sealed class CollectingSink : ICommunicationEventSink
{
    /// <summary>
    /// A concurrent queue because events are enqueued from request handling and read later by the
    /// test; enqueue order is kept, so Last() is the latest event.
    /// </summary>
    public ConcurrentQueue<CommunicationEvent> Events { get; } = new();
    public ValueTask PublishAsync(CommunicationEvent communicationEvent, CancellationToken cancellationToken)
    {
        Events.Enqueue(communicationEvent);
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// The ProSim stand-in and the bridge, both on free loopback ports, joined as Program.cs joins the
/// bridge.
/// </summary>
public sealed class BridgeFixture : IAsyncDisposable
{
    /// <summary>
    /// The ProSim listener is built with exactly these five door names, and requests for any other
    /// door reach it as unknown.
    /// </summary>
    public ProSimStandIn ProSim { get; } = new(["exit1", "exit4", "service1", "service2", "cargo1"]);
    public WebApplication ProSimApp { get; private set; } = null!;
    public WebApplication Bridge { get; private set; } = null!;
    public CollectingSink Sink { get; } = new();
    public HttpClient Client { get; } = new();

    public static async Task<BridgeFixture> StartAsync(Action<IServiceCollection>? configureServices = null, bool useLoggingSink = false, params string[] extraArgs)
    {
        var fixture = new BridgeFixture();
        // Port 0 lets the OS pick a free port; the real port is read back by Port once the app has
        // started.
        fixture.ProSimApp = ProSimStandIn.Build(["--urls=http://127.0.0.1:0"], fixture.ProSim);
        await fixture.ProSimApp.StartAsync();
        int proSimPort = Port(fixture.ProSimApp);
        // extraArgs come after the fixture's ProSim:Port, so a later --ProSim:Port in extraArgs
        // replaces it. When useLoggingSink is true, null is passed instead of the collecting sink,
        // so Sink then stays empty.
        fixture.Bridge = BridgeHost.Build(["--Bridge:Port=0", $"--ProSim:Port={proSimPort}", .. extraArgs], configureServices, useLoggingSink ? null : fixture.Sink);
        await fixture.Bridge.StartAsync();
        fixture.Client.BaseAddress = new Uri($"http://127.0.0.1:{Port(fixture.Bridge)}");
        return fixture;
    }

    /// <summary>
    /// Takes the first bound address from the server; with port 0 this is how the assigned port is
    /// learned.
    /// </summary>
    public static int Port(WebApplication app) =>
        new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Bridge.DisposeAsync();
        await ProSimApp.DisposeAsync();
    }
}

/// <summary>Keeps every formatted log message.</summary>
public sealed class CapturingLoggerProvider : ILoggerProvider, ILogger
{
    public ConcurrentQueue<string> Messages { get; } = new();
    /// <summary>
    /// Returns itself for every category, so every logger writes into the one Messages queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Every level is enabled, so no message is filtered out before capture.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Messages.Enqueue(formatter(state, exception));
    public void Dispose() { }
}
