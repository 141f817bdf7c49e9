/*
 * Runs a web host that listens only on the loopback address and takes GET requests carrying door,
 * ground-power and handler-status commands in the query string. Build binds and validates the
 * options, configures the listener and registers the services, then maps the routes onto the built
 * app. A middleware turns requests away while the app is stopping and rejects non-GET methods on
 * the known routes. Each command route validates its query strictly and publishes communication
 * events to the registered sink. Door and ground-power commands are then passed to
 * BridgeCommandService, and its TransportResult becomes the HTTP status and body.
 */
using System.Diagnostics;
using System.Globalization;
using ProSimGsxBridge.Core.Configuration;
using ProSimGsxBridge.Core.Diagnostics;
using ProSimGsxBridge.Core.Protocol;
using ProSimGsxBridge.Core.Transport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ProSimGsxBridge.Host;

public static class BridgeHost
{
    /// <summary>
    /// Returns a built but unstarted app, and the caller decides when to run it. configureServices
    /// is invoked after every default registration, so a service it registers again takes
    /// precedence when a single instance is resolved.
    /// </summary>
    public static WebApplication Build(
        string[] args,
        Action<IServiceCollection>? configureServices = null,
        ICommunicationEventSink? eventSink = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // Both option sets are bound and validated before Kestrel is configured, because the
        // listener needs bridgeOptions.Port.
        BridgeOptions bridgeOptions = BindBridgeOptions(builder.Configuration);
        ProSimOptions proSimOptions = BindProSimOptions(builder.Configuration);

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Binding to IPAddress.Loopback means only processes on the same machine can reach the
            // bridge.
            options.Listen(System.Net.IPAddress.Loopback, bridgeOptions.Port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
            });
        });

        builder.Services.AddSingleton(bridgeOptions);
        builder.Services.AddSingleton(proSimOptions);
        builder.Services.AddHttpClient<IProSimTransport, ProSimTransport>(client =>
        {
            // Turns off HttpClient's default 100-second timeout, so a ProSim call is bounded only
            // by what the transport or the request's cancellation token imposes.
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        // A sink passed by the caller is registered as that exact instance, and otherwise events
        // go to the logging sink.
        if (eventSink is null)
            builder.Services.AddSingleton<ICommunicationEventSink, LoggingCommunicationEventSink>();
        else
            builder.Services.AddSingleton<ICommunicationEventSink>(eventSink);
        builder.Services.AddSingleton<BridgeCommandService>();
        configureServices?.Invoke(builder.Services);

        WebApplication app = builder.Build();
        MapEndpoints(app);
        return app;
    }

    private static BridgeOptions BindBridgeOptions(IConfiguration configuration)
    {
        // A missing configuration section yields default-constructed options, which are still
        // validated.
        BridgeOptions options = configuration.GetSection(BridgeOptions.SectionName).Get<BridgeOptions>() ?? new BridgeOptions();
        options.Validate();
        return options;
    }

    private static ProSimOptions BindProSimOptions(IConfiguration configuration)
    {
        ProSimOptions options = configuration.GetSection(ProSimOptions.SectionName).Get<ProSimOptions>() ?? new ProSimOptions();
        options.Validate();
        return options;
    }

    private static void MapEndpoints(WebApplication app)
    {
        // This middleware is added before the endpoint mappings, so its checks run ahead of every
        // route, including the fallback.
        app.Use(async (context, next) =>
        {
            if (app.Lifetime.ApplicationStopping.IsCancellationRequested)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Bridge is stopping\n").ConfigureAwait(false);
                return;
            }

            // PathString comparison ignores case, so "/SetDoor" counts as known. Unknown paths
            // skip the method check and reach the 404 fallback whatever their method.
            bool isKnownRoute = context.Request.Path == "/health" ||
                                context.Request.Path == "/setdoor" ||
                                context.Request.Path == "/set-ground-power" ||
                                context.Request.Path == "/handler-status";
            // A POST to /setdoor gets 405 with an Allow: GET header instead of a misleading 404
            // from the fallback.
            if (isKnownRoute && !HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                context.Response.Headers.Allow = HttpMethods.Get;
                await context.Response.WriteAsync("GET only\n").ConfigureAwait(false);
                return;
            }

            await next().ConfigureAwait(false);
        });

        app.MapGet("/health", async (HttpContext context) =>
        {
            string requestId = GetRequestId(context);
            await context.RequestServices.GetRequiredService<ICommunicationEventSink>()
                .PublishAsync(
                    CreateEvent(requestId, BridgeCommandType.Health, CommunicationStage.Received, "bridge", "AVAILABLE", TimeSpan.Zero),
                    context.RequestAborted)
                .ConfigureAwait(false);
            return Results.Text("ProSimGsxBridge OK\n", "text/plain");
        });

        app.MapGet("/setdoor", async (HttpContext context, BridgeCommandService service) =>
        {
            string requestId = GetRequestId(context);
            var stopwatch = Stopwatch.StartNew();

            // The Received event is published before validation and uses the raw query, so
            // malformed requests are recorded too. A missing key gives an empty string here.
            CommunicationEvent receivedEvent = CreateEvent(
                requestId,
                BridgeCommandType.Door,
                CommunicationStage.Received,
                context.Request.Query["door"].ToString(),
                context.Request.Query["value"].ToString(),
                stopwatch.Elapsed);
            await PublishReceivedAsync(context, receivedEvent).ConfigureAwait(false);

            bool validDoor = TryGetSingleQueryValue(context, "door", out string door);
            bool validValue = TryGetSingleQueryValue(context, "value", out string valueText);

            // The query must have exactly the two keys, each given once and non-empty, a door
            // DoorRegistry knows, and a value of 0 or 1. For example, adding "&x=1" makes Count 3
            // and the request fails. "value=01" parses to 1 and passes.
            if (!validDoor ||
                !validValue ||
                context.Request.Query.Count != 2 ||
                !DoorRegistry.TryGetDescription(door, out _) ||
                !int.TryParse(valueText, out int value) ||
                value is not (0 or 1))
            {
                await PublishValidationFailureAsync(
                    context,
                    requestId,
                    BridgeCommandType.Door,
                    door,
                    valueText,
                    stopwatch.Elapsed).ConfigureAwait(false);
                return Results.Text("Invalid door command\n", statusCode: StatusCodes.Status400BadRequest);
            }

            // RequestAborted is passed on, so a client disconnect can cancel the ProSim call.
            TransportResult result = await service
                .SendDoorAsync(requestId, new DoorCommand(door, value), context.RequestAborted)
                .ConfigureAwait(false);
            return ToHttpResult(result, $"OK {door}={value}\n");
        });

        app.MapGet("/set-ground-power", async (HttpContext context, BridgeCommandService service) =>
        {
            string requestId = GetRequestId(context);
            var stopwatch = Stopwatch.StartNew();
            string receivedState = context.Request.Query["active"].ToString();
            CommunicationEvent receivedEvent = CreateEvent(
                requestId,
                BridgeCommandType.GroundPower,
                CommunicationStage.Received,
                "groundPower",
                receivedState,
                stopwatch.Elapsed);
            await PublishReceivedAsync(context, receivedEvent).ConfigureAwait(false);

            bool validActive = TryGetSingleQueryValue(context, "active", out string activeText);
            // bool.TryParse ignores case and surrounding whitespace, so "active=True" passes and
            // the reply reads "OK groundPower=true".
            if (!validActive ||
                context.Request.Query.Count != 1 ||
                !bool.TryParse(activeText, out bool active))
            {
                await PublishValidationFailureAsync(
                    context,
                    requestId,
                    BridgeCommandType.GroundPower,
                    "groundPower",
                    activeText,
                    stopwatch.Elapsed).ConfigureAwait(false);
                return Results.Text("Invalid ground-power command\n", statusCode: StatusCodes.Status400BadRequest);
            }

            TransportResult result = await service
                .SetGroundPowerAsync(requestId, new GroundPowerCommand(active), context.RequestAborted)
                .ConfigureAwait(false);
            return ToHttpResult(result, $"OK groundPower={active.ToString().ToLowerInvariant()}");
        });

        // This route only records the report and sends nothing to ProSim. Unlike the other command
        // routes, its Received event is published only after validation passes.
        app.MapGet("/handler-status", async (HttpContext context) =>
        {
            string requestId = GetRequestId(context);
            bool validState = TryGetSingleQueryValue(context, "state", out string state);
            bool validProgress = TryGetSingleQueryValue(context, "progress", out string progressText);
            if (!validState ||
                !validProgress ||
                context.Request.Query.Count != 2 ||
                !HandlerStatusProtocol.TryParseState(state, out HandlerReportedState handlerState) ||
                !long.TryParse(progressText, NumberStyles.None, CultureInfo.InvariantCulture, out long progress) ||
                progress < 0)
            {
                await PublishValidationFailureAsync(
                    context,
                    requestId,
                    BridgeCommandType.HandlerStatus,
                    state,
                    progressText,
                    TimeSpan.Zero).ConfigureAwait(false);
                return Results.Text("Invalid handler status\n", statusCode: StatusCodes.Status400BadRequest);
            }

            await context.RequestServices.GetRequiredService<ICommunicationEventSink>()
                .PublishAsync(
                    CreateEvent(requestId, BridgeCommandType.HandlerStatus, CommunicationStage.Received, HandlerStatusProtocol.ToProtocolValue(handlerState), progress.ToString(CultureInfo.InvariantCulture), TimeSpan.Zero),
                    context.RequestAborted)
                .ConfigureAwait(false);
            return Results.Text("OK handler-status", "text/plain");
        });

        app.MapFallback(() => Results.Text("Unknown route\n", statusCode: StatusCodes.Status404NotFound));
    }

    /// <summary>
    /// Returns false with an empty value when the key is absent, repeated ("door=a&amp;door=b"
    /// gives Count 2) or empty. Callers rely on the empty string to fill the failure event's
    /// fields.
    /// </summary>
    private static bool TryGetSingleQueryValue(HttpContext context, string key, out string value)
    {
        if (!context.Request.Query.TryGetValue(key, out var values) ||
            values.Count != 1 ||
            string.IsNullOrEmpty(values[0]))
        {
            value = string.Empty;
            return false;
        }

        value = values[0]!;
        return true;
    }

    private static IResult ToHttpResult(TransportResult result, string successBody)
    {
        if (result.Success)
            return Results.Text(successBody, "text/plain", statusCode: StatusCodes.Status200OK);

        // Timeout becomes 504 and Unavailable 503. Any other failure kind becomes 502.
        int statusCode = result.FailureKind switch
        {
            TransportFailureKind.Timeout => StatusCodes.Status504GatewayTimeout,
            TransportFailureKind.Unavailable => StatusCodes.Status503ServiceUnavailable,
            _ => StatusCodes.Status502BadGateway
        };
        return Results.Text($"ProSim command failed: {result.Detail}\n", statusCode: statusCode);
    }

    private static string GetRequestId(HttpContext context)
    {
        // A fresh id is generated for every request, and no client-supplied id is reused. It is
        // also echoed in the X-Bridge-Request-Id response header, so a caller can match its
        // request to the published events.
        string requestId = Guid.NewGuid().ToString("N");
        context.Response.Headers["X-Bridge-Request-Id"] = requestId;
        return requestId;
    }

    /// <summary>
    /// The four nulls sit in the positions that the validation-failure event fills with false, 400,
    /// "Validation" and a message, so a Received event carries no outcome.
    /// </summary>
    private static CommunicationEvent CreateEvent(
        string requestId,
        BridgeCommandType commandType,
        CommunicationStage stage,
        string target,
        string? valueText,
        TimeSpan duration) =>
        new(
            DateTimeOffset.UtcNow,
            requestId,
            commandType,
            CommunicationDirection.GsxToBridge,
            stage,
            target,
            valueText,
            null,
            null,
            null,
            null,
            duration);

    /// <summary>
    /// Uses the same request-aborted token as the routes, so publishing may be cancelled if the
    /// client disconnects.
    /// </summary>
    private static ValueTask PublishReceivedAsync(HttpContext context, CommunicationEvent communicationEvent) =>
        context.RequestServices.GetRequiredService<ICommunicationEventSink>()
            .PublishAsync(communicationEvent, context.RequestAborted);

    /// <summary>
    /// Records the 400 status and a fixed "Validation" failure kind before the route returns its
    /// own 400 text response.
    /// </summary>
    private static ValueTask PublishValidationFailureAsync(
        HttpContext context,
        string requestId,
        BridgeCommandType commandType,
        string target,
        string requestedState,
        TimeSpan duration) =>
        context.RequestServices.GetRequiredService<ICommunicationEventSink>()
            .PublishAsync(
                new CommunicationEvent(
                    DateTimeOffset.UtcNow,
                    requestId,
                    commandType,
                    CommunicationDirection.GsxToBridge,
                    CommunicationStage.Failed,
                    target,
                    requestedState,
                    false,
                    StatusCodes.Status400BadRequest,
                    "Validation",
                    "Command validation failed.",
                    duration),
                context.RequestAborted);
}
