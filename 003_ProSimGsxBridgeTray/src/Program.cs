namespace ProSimGsxBridge.Tray;

internal static class Program
{
    /// <summary>
    /// One instance per session: a second start asks the first to show its window and ends.
    /// `--tray` starts with the window hidden.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        global::ApplicationConfiguration.Initialize();
        using var instance = new SingleInstanceCoordinator();
        if (!instance.IsFirstInstance)
        {
            instance.RequestActivation();
            return 0;
        }

        var settingsStore = new UserSettingsStore();
        var store = new CommunicationLogStore();
        var runtime = new BridgeRuntime();
        runtime.StartAsync(settingsStore.Load(), store).GetAwaiter().GetResult();
        try
        {
            using var context = new TrayApplicationContext(runtime, store, settingsStore, instance, args.Contains("--tray"));
            Application.Run(context);
        }
        finally
        {
            runtime.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        return Environment.ExitCode;
    }
}
