namespace ProSimGsxBridge.Tray;

/// <summary>
/// The single-instance claim for this session, and the named events through which a second start
/// asks the first to show its window and another process (the installer) asks it to shut down.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    internal const string InstanceName = @"Local\ProSimGsxBridge.Tray";
    internal const string ActivationEventName = @"Local\ProSimGsxBridge.Tray.Activate";
    /// <summary>Set by the installer to make a running instance stop the bridge and exit.</summary>
    public const string ShutdownEventName = @"Local\ProSimGsxBridge.Tray.Shutdown";

    private readonly Mutex claim;
    private readonly EventWaitHandle activation;
    private readonly EventWaitHandle shutdown;
    private readonly List<RegisteredWaitHandle> listeners = [];

    public SingleInstanceCoordinator()
    {
        // Only the existence of the named mutex marks the claim, so it is never owned and the
        // handle may be closed from any thread.
        claim = new Mutex(false, InstanceName, out var createdNew);
        IsFirstInstance = createdNew;
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        shutdown = new EventWaitHandle(false, EventResetMode.AutoReset, ShutdownEventName);
    }

    public bool IsFirstInstance { get; }

    public void RequestActivation() => activation.Set();

    /// <summary>The action runs on a pool thread each time the event is set.</summary>
    public void ListenForActivation(Action action) => Listen(activation, action);

    public void ListenForShutdown(Action action) => Listen(shutdown, action);

    private void Listen(WaitHandle handle, Action action)
    {
        lock (listeners)
            listeners.Add(ThreadPool.RegisterWaitForSingleObject(handle, (_, _) => action(), null, Timeout.Infinite, false));
    }

    public void Dispose()
    {
        lock (listeners)
        {
            foreach (var listener in listeners) listener.Unregister(null);
            listeners.Clear();
        }
        activation.Dispose();
        shutdown.Dispose();
        claim.Dispose();
    }
}
