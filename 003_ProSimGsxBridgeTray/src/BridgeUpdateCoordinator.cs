/*
 * Connects the tray window to a shared update library by implementing its host interface. It
 * supplies product identity, the metadata location, trusted signing keys and per-user
 * local-app-data paths, and when handed a verified installer it starts it and then calls the exit
 * callback. Checks run automatically after a startup delay or on demand; all of them share the
 * lifetime token, and only one may be in flight, tracked in active. Dispose cancels that token
 * and, while a check is still running, postpones releasing the keys and the token until the
 * check's task finishes.
 */
using Elrano.Update.Client;
using Elrano.Update.WinForms;
using System.Diagnostics;
using System.Security.Cryptography;

namespace ProSimGsxBridge.Tray;

internal sealed class BridgeUpdateCoordinator : IUpdateHost, IDisposable
{
    internal const string InstallerSwitch = "/HCTINAPPUPDATE";
    internal const string ActionText = "Check for updates";

    private readonly Form window;
    private readonly Func<Task> exitForUpdate;
    private readonly UpdateCoordinator coordinator;
    private bool disposed;
    /// <summary>
    /// Task of the most recent check; once it has completed, a new check may start.
    /// </summary>
    private Task<UpdateUiOutcome>? active;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keys load on first access to TrustedKeys, so an invalid embedded key surfaces then rather
    /// than at construction.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, ECDsa>> keys = new(LoadKeys);

    internal BridgeUpdateCoordinator(Form window, Func<Task> exitForUpdate,
        Func<IUpdateHost, UpdateCoordinator>? createCoordinator = null)
    {
        this.window = window;
        this.exitForUpdate = exitForUpdate;
        // An optional factory can supply a different UpdateCoordinator; otherwise the default one
        // is built with this object as its host.
        coordinator = createCoordinator?.Invoke(this) ?? new UpdateCoordinator(this);
    }

    public string ProductName => "ProSim GSX Bridge";
    public string ProductId => BridgeUpdatePolicy.ProductId;
    public string InstalledVersion => ProductVersion.Current;
    public string Language => "en";
    public Icon ApplicationIcon => BridgeIcon.Window;
    /// <summary>
    /// Update dialogs are parented to the window only while it is visible; a hidden tray window
    /// yields no owner.
    /// </summary>
    public IWin32Window? Owner => window.Visible ? window : null;
    public Uri MetadataBase => new(BridgeUpdatePolicy.StableMetadataBase);
    public IReadOnlyDictionary<string, ECDsa> TrustedKeys => keys.Value;
    public bool RequireExistingReplayState => false;
    public string ReplayStatePath => Path.Combine(UpdateRoot, "replay-state.json");
    public string PrivateStagingRoot => Path.Combine(UpdateRoot, "staging");

    private static string UpdateRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "ProSim GSX Bridge", "updates");

    internal async Task CheckAfterStartupAsync()
    {
        if (disposed)
        {
            return;
        }
        var token = lifetime.Token;
        try
        {
            // Cancelling lifetime during the delay or the check ends quietly; a cancellation that
            // does not come from this token still propagates.
            await Task.Delay(BridgeUpdatePolicy.StartupDelay, token);
            await CheckAsync(automatic: true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    internal Task<UpdateUiOutcome> CheckManuallyAsync() => CheckAsync(automatic: false);

    private Task<UpdateUiOutcome> CheckAsync(bool automatic)
    {
        // Once disposed or cancelled, every request returns Cancelled without reaching the
        // coordinator.
        if (disposed || lifetime.IsCancellationRequested)
        {
            return Task.FromResult(UpdateUiOutcome.Cancelled);
        }
        // At most one check runs at a time. A request made while one is pending returns
        // Busy instead of starting another.
        var current = active;
        if (current is not null && !current.IsCompleted)
        {
            return Task.FromResult(UpdateUiOutcome.Busy);
        }
        active = automatic
            ? coordinator.CheckAutomaticallyAsync(lifetime.Token)
            : coordinator.CheckManuallyAsync(lifetime.Token);
        return active;
    }

    public async Task LaunchInstallerAndExitAsync(VerifiedInstallerHandoff.Descriptor installer)
    {
        // No installer is started once cancellation or disposal has begun.
        lifetime.Token.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(installer.InstallerPath)
        {
            Arguments = InstallerSwitch,
            UseShellExecute = true
        };
        // Disposing the Process object only releases its handle; the started installer keeps
        // running while exitForUpdate closes this application.
        using var process = Process.Start(start)
                            ?? throw new InvalidOperationException("Installer did not start.");
        await exitForUpdate();
    }

    internal void Cancel() => lifetime.Cancel();

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        lifetime.Cancel();
        var current = active;
        if (current is not null && !current.IsCompleted)
        {
            // ContinueWith without options runs after success, fault or cancellation alike, so the
            // resources are released on the thread pool whatever the check's outcome.
            _ = current.ContinueWith(_ => DisposeResources(),
                TaskScheduler.Default);
            return;
        }
        DisposeResources();
    }

    private void DisposeResources()
    {
        if (keys.IsValueCreated)
        {
            foreach (var key in keys.Value.Values)
            {
                key.Dispose();
            }
        }
        lifetime.Dispose();
    }

    private static IReadOnlyDictionary<string, ECDsa> LoadKeys()
    {
        var values = new Dictionary<string, ECDsa>(StringComparer.Ordinal);
        // Without the embedded resource the dictionary stays empty and no signing key is trusted.
        if (BridgeProductionUpdateKey.IsConfigured)
        {
            try
            {
                values.Add(BridgeProductionUpdateKey.KeyId,
                    BridgeProductionUpdateKey.CreateVerifier());
            }
            catch (Exception exception) when (
                exception is ArgumentException or CryptographicException)
            {
                throw new InvalidOperationException(
                    "The embedded production trust anchor is invalid.", exception);
            }
        }
        return values;
    }
}
