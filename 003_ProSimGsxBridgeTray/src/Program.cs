namespace ProSimGsxBridge.Tray;

internal static class Program
{
    /// <summary>
    /// One instance per session: a second start asks the first to show its window and ends.
    /// `--tray` starts with the window hidden. `--uninstall-gsx` (for the uninstaller) reverts the
    /// GSX integration files, shows the summary and ends without starting the bridge.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        global::ApplicationConfiguration.Initialize();
        if (args.Contains("--uninstall-gsx")) return UninstallGsx();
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

    private static int UninstallGsx()
    {
        var localDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProSim GSX Bridge");
        try
        {
            var report = new GsxIntegrationOwnership(localDataRoot).Uninstall();
            MessageBox.Show(report.Summary, "ProSim GSX Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            MessageBox.Show(exception.Message, "ProSim GSX Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
