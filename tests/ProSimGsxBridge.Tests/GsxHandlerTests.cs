/*
 * Runs the Python handler against a live bridge. A python3 child process imports gsx_handler from
 * the test output directory, gets the bridge address from an environment variable, and calls
 * toggle_door, set_ground_power and set_state. The printed status codes, the ProSim state and the
 * sink show that each call reached the bridge.
 */
using System.Diagnostics;
using ProSimGsxBridge.Core.Diagnostics;

namespace ProSimGsxBridge.Tests;

public sealed class GsxHandlerTests
{
    [Fact]
    public async Task HandlerTellsTheBridgeOfDoorsGroundPowerAndItsHeartbeat()
    {
        await using var bridge = await BridgeFixture.StartAsync();
        var start = new ProcessStartInfo("python3", ["-c", "import gsx_handler as h; print(h.toggle_door('exit1'), h.set_ground_power(True), h.set_state('GROUND'))"])
        {
            RedirectStandardOutput = true,
            Environment = { ["PYTHONPATH"] = AppContext.BaseDirectory, ["PROSIM_GSX_BRIDGE"] = bridge.Client.BaseAddress!.ToString().TrimEnd('/') }
        };
        using var python = Process.Start(start)!;
        var output = await python.StandardOutput.ReadToEndAsync();
        await python.WaitForExitAsync();

        // Each call prints the HTTP status it got, so three 200s mean all three requests
        // succeeded.
        Assert.Equal("200 200 200", output.Trim());
        Assert.True(bridge.ProSim.IsDoorOpen("exit1"));
        Assert.True(bridge.ProSim.GroundPower);
        Assert.Contains(bridge.Sink.Events, e => e.CommandType == BridgeCommandType.HandlerStatus && e.Stage == CommunicationStage.Received && e.Target == "GROUND");
    }
}
