/*
 * Drives the bridge end to end through BridgeFixture. Each test starts a fresh ProSim listener and
 * bridge, sends HTTP requests, and then checks the status code, the body, the listener's resulting
 * state and the events collected in the sink. Option validation and the handler-status rules are
 * also checked directly, with no host. Sink events are read in publication order, so checks on
 * Last() assume that the request being checked was the most recent one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProSimGsxBridge.Core.Configuration;
using ProSimGsxBridge.Core.Diagnostics;
using ProSimGsxBridge.Host;

namespace ProSimGsxBridge.Tests;

public sealed class BridgeTests
{
    [Fact]
    public async Task StartListensOnLoopbackAndInvalidOptionsStopStartup()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        // The address is read back from the running server, so this shows the listener bound the
        // loopback literal.
        Assert.Equal("127.0.0.1", bridge.Client.BaseAddress!.Host);

        // Build itself throws on invalid options, so no host is created that would need disposing.
        var host = Assert.Throws<InvalidOperationException>(() => BridgeHost.Build(["--Bridge:Host=localhost"]));
        Assert.Equal("The bridge listener must be bound to 127.0.0.1.", host.Message);
        var port = Assert.Throws<InvalidOperationException>(() => BridgeHost.Build(["--ProSim:Port=0"]));
        Assert.Equal("ProSim port must be between 1 and 65535.", port.Message);
    }

    [Fact]
    public async Task HealthAnswersOk()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        var response = await bridge.Client.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("ProSimGsxBridge OK\n", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SetDoorOpensTheDoorInProSimAndRejectsBadCommands()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        var response = await bridge.Client.GetAsync("/setdoor?door=exit1&value=1");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("OK exit1=1\n", await response.Content.ReadAsStringAsync());
        Assert.True(bridge.ProSim.IsDoorOpen("exit1"));
        // One accepted command yields exactly one bridge-to-ProSim event, and that event records a
        // successful transmission of exit1=1.
        var sent = Assert.Single(bridge.Sink.Events, e => e.Direction == CommunicationDirection.BridgeToProSim);
        Assert.Equal((CommunicationStage.Transmitted, true, "exit1", "1"), (sent.Stage, sent.TransmissionSucceeded, sent.Target, sent.RequestedState));

        // Three refusals: an unknown door, a value other than 0 or 1, and an extra query
        // parameter.
        Assert.Equal(HttpStatusCode.BadRequest, (await bridge.Client.GetAsync("/setdoor?door=nosuch&value=1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await bridge.Client.GetAsync("/setdoor?door=exit1&value=2")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await bridge.Client.GetAsync("/setdoor?door=exit1&value=1&x=1")).StatusCode);

        // With the ProSim app stopped, the forward cannot connect, and the bridge answers 503
        // rather than a gateway status.
        await bridge.ProSimApp.StopAsync();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await bridge.Client.GetAsync("/setdoor?door=exit1&value=0")).StatusCode);
    }

    [Fact]
    public async Task GroundPowerSwitchesProSimAndAcceptsOnlyBooleans()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        var response = await bridge.Client.GetAsync("/set-ground-power?active=true");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(bridge.ProSim.GroundPower);
        // 1 is refused because only a boolean literal is accepted; the second GroundPower check
        // shows the refused request never reached ProSim.
        Assert.Equal(HttpStatusCode.BadRequest, (await bridge.Client.GetAsync("/set-ground-power?active=1")).StatusCode);
        Assert.True(bridge.ProSim.GroundPower);
    }

    [Fact]
    public async Task HandlerStatusIsPublishedNotForwarded()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        var response = await bridge.Client.GetAsync("/handler-status?state=GROUND&progress=3");
        Assert.Equal("OK handler-status", await response.Content.ReadAsStringAsync());
        // Single over the whole sink shows that handler-status yields only a Received event and no
        // bridge-to-ProSim event.
        var status = Assert.Single(bridge.Sink.Events);
        Assert.Equal((BridgeCommandType.HandlerStatus, CommunicationStage.Received, "GROUND", "3"), (status.CommandType, status.Stage, status.Target, status.RequestedState));

        // The state is case-sensitive (ground is refused) and progress must not be negative; each
        // refusal is published as a Failed event.
        Assert.Equal(HttpStatusCode.BadRequest, (await bridge.Client.GetAsync("/handler-status?state=ground&progress=3")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await bridge.Client.GetAsync("/handler-status?state=GROUND&progress=-1")).StatusCode);
        Assert.Equal(CommunicationStage.Failed, bridge.Sink.Events.Last().Stage);
    }

    [Fact]
    public async Task UnknownRoutesAndMethodsAreRefusedAndEveryAnswerCarriesARequestId()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        var unknown = await bridge.Client.GetAsync("/nothing");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // A POST to a differently cased path gets 405 rather than 404, so the route still matches,
        // and the Allow header lists only GET.
        var post = await bridge.Client.PostAsync("/SetDoor", null);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, post.StatusCode);
        Assert.Equal("GET", Assert.Single(post.Content.Headers.Allow));
        var health = await bridge.Client.GetAsync("/health");
        // Only the length of the request id, 32 characters, is fixed here.
        Assert.Equal(32, Assert.Single(health.Headers.GetValues("X-Bridge-Request-Id")).Length);
    }

    [Fact]
    public async Task StoppingBridgeAnswers503()
    {
        var lifetimeBlocked = new TaskCompletionSource();
        await using var bridge = await BridgeFixture.StartAsync();
        var lifetime = bridge.Bridge.Lifetime;
        // Holds shutdown open while the request is made.
        lifetime.ApplicationStopping.Register(() => lifetimeBlocked.Task.Wait(TimeSpan.FromSeconds(5)));
        // StopApplication runs on another thread because the stopping callback blocks it for up to
        // five seconds.
        var stopping = Task.Run(() => lifetime.StopApplication());
        // Gives shutdown time to reach the blocking callback, so the request lands while the
        // bridge is stopping.
        await Task.Delay(200);
        var response = await bridge.Client.GetAsync("/health");
        // The callback is released only after the response has arrived; released earlier, shutdown
        // could finish and the request would fail to connect instead of getting 503.
        lifetimeBlocked.SetResult();
        await stopping;
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
    }

    [Fact]
    public async Task LoggingSinkWritesEachEventAsOneJsonEntry()
    {
        var logger = new CapturingLoggerProvider();
        // The capturing provider is added through configureServices, so the bridge's own logging
        // reaches it while the logging sink replaces the collecting one.
        await using var bridge = await BridgeFixture.StartAsync(services => services.AddLogging(b => b.AddProvider(logger)), useLoggingSink: true);
        await bridge.Client.GetAsync("/health");
        var entry = Assert.Single(logger.Messages, m => m.StartsWith("BridgeCommunication ", StringComparison.Ordinal));
        // Each entry is the prefix followed by a JSON object; cutting off the prefix leaves
        // parseable JSON, in which CommandType is an integer.
        using var json = JsonDocument.Parse(entry["BridgeCommunication ".Length..]);
        Assert.Equal((int)BridgeCommandType.Health, json.RootElement.GetProperty("CommandType").GetInt32());
    }

    [Fact]
    public async Task TransportFailuresMapToGatewayStatuses()
    {
        // A listener that accepts and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The later ProSim:Port points the bridge at the silent listener, and the 200 ms door
        // timeout keeps the wait short.
        await using (var bridge = await BridgeFixture.StartAsync(null, false, $"--ProSim:Port={((IPEndPoint)silent.LocalEndpoint).Port}", "--ProSim:DoorTimeoutMilliseconds=200"))
        {
            var timeout = await bridge.Client.GetAsync("/setdoor?door=exit1&value=1");
            // No reply within 200 ms maps to 504, and the published error code is Timeout.
            Assert.Equal(HttpStatusCode.GatewayTimeout, timeout.StatusCode);
            Assert.Equal("Timeout", bridge.Sink.Events.Last().ErrorCode);
        }
        await using (var bridge = await BridgeFixture.StartAsync())
        {
            // The fixture's stand-in does not know cargo2, so ProSim refuses it.
            var refused = await bridge.Client.GetAsync("/setdoor?door=cargo2&value=1");
            // A ProSim reply that refuses the command maps to 502, which is distinct from the 503
            // given when ProSim is unreachable.
            Assert.Equal(HttpStatusCode.BadGateway, refused.StatusCode);
            var failed = bridge.Sink.Events.Last();
            Assert.Equal((CommunicationStage.Failed, false, "Rejected"), (failed.Stage, failed.TransmissionSucceeded, failed.ErrorCode));
        }
    }

    [Fact]
    public void OptionValidationRejectsOutOfRangeValues()
    {
        // Port 0 is valid for the bridge, which is how the fixture gets a free port, while ProSim
        // port 0 is refused.
        new BridgeOptions { Port = 0 }.Validate();
        // Only the IPv4 loopback literal passes, so ::1 fails just as localhost does.
        Assert.Throws<InvalidOperationException>(() => new BridgeOptions { Host = "::1" }.Validate());
        Assert.Throws<InvalidOperationException>(() => new BridgeOptions { Port = 65536 }.Validate());
        Assert.Throws<InvalidOperationException>(() => new ProSimOptions { Host = "bad host" }.Validate());
        Assert.Throws<InvalidOperationException>(() => new ProSimOptions { DoorTimeoutMilliseconds = 0 }.Validate());
        Assert.Equal("http://127.0.0.1:8080/xml?query=groundPower&active=false", new ProSimOptions().GroundPowerUri(false).ToString());
    }

    [Fact]
    public void HandlerStatusRules()
    {
        // Protocol values are upper case with underscores and round-trip through ToProtocolValue;
        // null parses as false instead of throwing.
        Assert.True(HandlerStatusProtocol.TryParseState("AIRBORNE_CANDIDATE", out var airborne));
        Assert.Equal("AIRBORNE_CANDIDATE", HandlerStatusProtocol.ToProtocolValue(airborne));
        Assert.False(HandlerStatusProtocol.TryParseState(null, out _));

        var now = DateTimeOffset.UtcNow;
        // ago(n) is the instant n seconds before now; the second and third Evaluate arguments are
        // timestamps judged against now.
        var ago = (int seconds) => now.AddSeconds(-seconds);
        // With no reported state the result is Unknown, whatever the times.
        Assert.Equal(HandlerHealth.Unknown, HandlerStatusProtocol.Evaluate(null, now, now, now));
        // Disengaged holds however old the report is: 999 s, with no second timestamp.
        Assert.Equal(HandlerHealth.Disengaged, HandlerStatusProtocol.Evaluate(HandlerReportedState.Disengaged, ago(999), null, now));
        // Ground with a first timestamp 75 s old and a second 65 s old is still Active, so both
        // are within their limits.
        Assert.Equal(HandlerHealth.Active, HandlerStatusProtocol.Evaluate(HandlerReportedState.Ground, ago(75), ago(65), now));
        // At 76 s the first timestamp is too old, and the result is Stale even though the second
        // timestamp is current.
        Assert.Equal(HandlerHealth.Stale, HandlerStatusProtocol.Evaluate(HandlerReportedState.Ground, ago(76), now, now));
        // A fresh first timestamp with the second 70 s old gives MonitorStalled, so the second
        // limit lies between 65 and 70 s.
        Assert.Equal(HandlerHealth.MonitorStalled, HandlerStatusProtocol.Evaluate(HandlerReportedState.Ground, now, ago(70), now));
        // Dormant treats the same 70 s gap as ExpectedIdle, yet a missing second timestamp still
        // counts as stalled.
        Assert.Equal(HandlerHealth.ExpectedIdle, HandlerStatusProtocol.Evaluate(HandlerReportedState.Dormant, now, ago(70), now));
        Assert.Equal(HandlerHealth.MonitorStalled, HandlerStatusProtocol.Evaluate(HandlerReportedState.Dormant, now, null, now));
    }
}
