/*
 * Runs the bridge's ASP.NET Core web host inside the tray process. StartAsync passes user settings
 * as command-line-style configuration bound to loopback, StopAsync shuts the host down, and
 * disposal simply calls StopAsync. A failed start is caught and recorded in StartError rather than
 * thrown, so callers must read IsActive and StartError afterwards. The application field is the
 * only shared state; it is non-null exactly while a started host exists.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ProSimGsxBridge.Core.Diagnostics;
using ProSimGsxBridge.Host;

namespace ProSimGsxBridge.Tray;

public sealed class BridgeRuntime(bool previewActive = false) : IAsyncDisposable
{
    private WebApplication? application;

    /// <summary>
    /// Starts from the constructor's previewActive flag, so it can read true before any host runs;
    /// StartAsync and StopAsync overwrite it.
    /// </summary>
    public bool IsActive { get; private set; } = previewActive;
    public string? StartError { get; private set; }

    public async Task StartAsync(UserSettings settings, CommunicationLogStore events, int bridgePort = 8765)
    {
        // Only a successfully started host blocks a new start, because a failed start resets
        // application to null.
        if (application is not null)
        {
            throw new InvalidOperationException("The bridge is already initialized.");
        }

        string[] options =
        [
            "--Bridge:Host=127.0.0.1",
            "--Bridge:Port=" + bridgePort,
            "--ProSim:Host=" + settings.ProSimHost,
            "--ProSim:Port=" + settings.ProSimPort,
            "--ProSim:DoorTimeoutMilliseconds=" + settings.DoorTimeoutMilliseconds,
            "--ProSim:GroundPowerTimeoutMilliseconds=" + settings.GroundPowerTimeoutMilliseconds
        ];

        try
        {
            application = BridgeHost.Build(options, null, events);
            await application.StartAsync().ConfigureAwait(false);
            IsActive = true;
            StartError = null;
        }
        catch (Exception exception)
        {
            // Every failure gets this port-conflict text, whatever its cause, with the exception
            // message appended.
            StartError =
                $"Port {bridgePort} could not be opened. Stop the legacy Lua bridge or other listener, then restart this application. {exception.Message}";
            if (application is not null)
            {
                await application.DisposeAsync().ConfigureAwait(false);
                application = null;
            }
            IsActive = false;
        }
    }

    public async Task StopAsync()
    {
        if (application is null)
        {
            return;
        }

        try
        {
            // Graceful shutdown gets five seconds; the finally block disposes the host and clears
            // state even if stopping throws or times out.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await application.StopAsync(timeout.Token).ConfigureAwait(false);
        }
        finally
        {
            await application.DisposeAsync().ConfigureAwait(false);
            application = null;
            IsActive = false;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
