/*
 * Publishes each communication event by serializing it to JSON and logging it at Information
 * level, finishing synchronously without awaiting anything.
 */
using System.Text.Json;
using ProSimGsxBridge.Core.Diagnostics;

namespace ProSimGsxBridge.Host;

public sealed class LoggingCommunicationEventSink : ICommunicationEventSink
{
    private readonly ILogger<LoggingCommunicationEventSink> logger;

    public LoggingCommunicationEventSink(ILogger<LoggingCommunicationEventSink> logger)
    {
        this.logger = logger;
    }

    public ValueTask PublishAsync(CommunicationEvent communicationEvent, CancellationToken cancellationToken)
    {
        // The event is serialized up front, so the CommunicationEvent log field holds a JSON
        // string rather than the event object.
        logger.LogInformation("BridgeCommunication {CommunicationEvent}", JsonSerializer.Serialize(communicationEvent));
        return ValueTask.CompletedTask;
    }
}
