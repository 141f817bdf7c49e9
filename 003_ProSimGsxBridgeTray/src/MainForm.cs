namespace ProSimGsxBridge.Tray;

/// <summary>
/// The main window: status cards for the bridge, ProSim and GSX, the communication log and the
/// settings. A user's close hides it to the tray until AllowExit has run.
/// </summary>
public sealed class MainForm : Form
{
    private readonly BridgeRuntime runtime;
    private readonly CommunicationLogStore store;
    private readonly UserSettingsStore settingsStore;
    private readonly Label bridgeStatus;
    private readonly Label proSimStatus;
    private readonly Label gsxStatus;
    private readonly Label statistics;
    private readonly Label settingsMessage;
    private readonly ListView log;
    private readonly TabControl tabs;
    private readonly TabPage settingsPage;
    private readonly TextBox host;
    private readonly TextBox port;
    private readonly TextBox doorTimeout;
    private readonly TextBox groundPowerTimeout;
    private readonly System.Windows.Forms.Timer refreshTimer;
    private Task integration = Task.CompletedTask;
    private string integrationSummary = "GSX integration not checked yet.";
    private bool exitAllowed;

    public event EventHandler? UpdateCheckRequested;

    public MainForm(BridgeRuntime runtime, CommunicationLogStore store, UserSettingsStore settingsStore)
    {
        this.runtime = runtime;
        this.store = store;
        this.settingsStore = settingsStore;
        Text = "ProSim GSX Bridge " + Tray.ProductVersion.Current;
        Icon = BridgeIcon.Window;
        BackColor = BridgeTheme.Window;
        ClientSize = new Size(900, 620);
        Padding = new Padding(10);

        var cards = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, Height = 170 };
        for (var column = 0; column < 3; column++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        cards.Controls.Add(Card(StatusCardIcon.Bridge, "Bridge", out bridgeStatus), 0, 0);
        cards.Controls.Add(Card(StatusCardIcon.ProSim, "ProSim", out proSimStatus), 1, 0);
        cards.Controls.Add(Card(StatusCardIcon.Gsx, "GSX", out gsxStatus), 2, 0);

        log = new ListView { Name = "CommunicationLog", View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        foreach (var (title, width) in new[] { ("Time", 80), ("Command", 100), ("Details", 300), ("Result", 90), ("Error", 280) })
            log.Columns.Add(title, width);
        statistics = new Label { Name = "Statistics", AutoSize = true, Margin = new Padding(3, 9, 12, 3) };
        var clear = new Button { Name = "ClearLog", Text = "Clear", AutoSize = true };
        clear.Click += (_, _) => store.Clear();
        var checkForUpdates = new Button { Name = "CheckForUpdates", Text = BridgeUpdateCoordinator.ActionText, AutoSize = true };
        checkForUpdates.Click += (_, _) => UpdateCheckRequested?.Invoke(this, EventArgs.Empty);
        var logActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        logActions.Controls.AddRange([statistics, clear, checkForUpdates]);
        var statusPage = new TabPage("Communication log");
        statusPage.Controls.Add(log);
        statusPage.Controls.Add(logActions);

        host = Field("ProSimHost");
        port = Field("ProSimPort");
        doorTimeout = Field("DoorTimeout");
        groundPowerTimeout = Field("GroundPowerTimeout");
        settingsMessage = new Label { Name = "SettingsMessage", AutoSize = true, ForeColor = Color.FromArgb(148, 43, 43) };
        var save = new Button { Name = "SaveSettings", Text = "Save", AutoSize = true };
        save.Click += async (_, _) => await SaveSettingsAsync();
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        foreach (var (label, field) in new[] { ("ProSim host", host), ("ProSim port", port), ("Door timeout (ms)", doorTimeout), ("Ground power timeout (ms)", groundPowerTimeout) })
        {
            form.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            form.Controls.Add(field);
        }
        form.Controls.Add(save);
        form.Controls.Add(settingsMessage);
        settingsPage = new TabPage("Settings");
        settingsPage.Controls.Add(form);

        tabs = new TabControl { Dock = DockStyle.Fill };
        // However the Settings tab is opened, its fields show the stored settings.
        tabs.Selected += (_, e) => { if (e.TabPage == settingsPage) ShowSettings(); };
        tabs.TabPages.AddRange([statusPage, settingsPage]);
        Controls.Add(tabs);
        Controls.Add(cards);

        store.Changed += OnStoreChanged;
        // The timer lets a silent handler turn stale without any new event.
        refreshTimer = new System.Windows.Forms.Timer { Interval = 5_000 };
        refreshTimer.Tick += (_, _) => RefreshView();
        refreshTimer.Start();
        RefreshView();
    }

    public void ShowAndActivate()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public void ShowSettings()
    {
        var settings = settingsStore.Load();
        host.Text = settings.ProSimHost;
        port.Text = settings.ProSimPort.ToString();
        doorTimeout.Text = settings.DoorTimeoutMilliseconds.ToString();
        groundPowerTimeout.Text = settings.GroundPowerTimeoutMilliseconds.ToString();
        settingsMessage.Text = "";
        tabs.SelectedTab = settingsPage;
    }

    /// <summary>Runs the GSX integration check and repair; its warnings go into the log.</summary>
    public Task CheckIntegrationAsync() => integration = RunIntegrationAsync();

    /// <summary>Waits for an integration check that is still running.</summary>
    public Task FinishIntegrationAsync() => integration;

    public void AllowExit() => exitAllowed = true;

    private async Task RunIntegrationAsync()
    {
        integrationSummary = "Checking GSX integration…";
        RefreshView();
        try
        {
            var report = await new GsxIntegrationService().CheckAndRepairAsync();
            foreach (var message in report.Diagnostics.Where(message => !message.StartsWith("INFO: ", StringComparison.Ordinal)))
                store.AddIntegrationDiagnostic(message);
            integrationSummary = report.UserSummary;
        }
        catch (Exception exception)
        {
            store.AddIntegrationDiagnostic(exception.Message, true);
            integrationSummary = "GSX integration check failed: " + exception.Message;
        }
        RefreshView();
    }

    private async Task SaveSettingsAsync()
    {
        if (!int.TryParse(port.Text, out var proSimPort) || !int.TryParse(doorTimeout.Text, out var door)
            || !int.TryParse(groundPowerTimeout.Text, out var groundPower))
        {
            settingsMessage.Text = "Port and timeouts must be whole numbers.";
            return;
        }
        var settings = new UserSettings(host.Text.Trim(), proSimPort, door, groundPower);
        try
        {
            settingsStore.Save(settings);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            settingsMessage.Text = exception.Message;
            return;
        }
        settingsMessage.Text = "Saved. Restarting the bridge…";
        await runtime.StopAsync();
        await runtime.StartAsync(settings, store);
        settingsMessage.Text = runtime.IsActive ? "Saved. The bridge runs with the new settings." : "Saved, but the bridge could not restart.";
        RefreshView();
    }

    private void OnStoreChanged(object? sender, EventArgs e)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(RefreshView);
    }

    private void RefreshView()
    {
        if (IsDisposed) return;
        bridgeStatus.Text = runtime.IsActive ? "Running on " + UserSettings.BridgeAddress : "Listener error\n" + runtime.StartError;
        proSimStatus.Text = store.ProSimState switch
        {
            TransmissionState.Succeeded => "Succeeded: the last command reached ProSim.",
            TransmissionState.Failed => "Failed: the last command did not reach ProSim.",
            _ => "Not checked: no command sent yet."
        };
        var handler = store.GetHandlerStatus();
        gsxStatus.Text = $"Handler: {handler.Health}" + (handler.State is null ? "" : $" ({handler.State})") +
            "\nLast handler call: " + (store.LastHandlerCall?.ToLocalTime().ToString("HH:mm:ss") ?? "none") +
            "\n\n" + integrationSummary;

        var rows = store.Snapshot();
        log.BeginUpdate();
        log.Items.Clear();
        foreach (var row in rows)
            log.Items.Add(new ListViewItem([row.Timestamp.ToLocalTime().ToString("HH:mm:ss"), row.Command, row.Details, row.Result, row.ErrorDetail ?? ""]));
        log.EndUpdate();
        var totals = store.Statistics();
        statistics.Text = $"Successful: {totals.Successful}   Failed: {totals.Failed}   Doors: {totals.Doors}   Ground power: {totals.GroundPower}";
    }

    private static RoundedSurface Card(StatusCardIcon icon, string title, out Label status)
    {
        var glyph = icon switch { StatusCardIcon.Bridge => "\u21C4", StatusCardIcon.ProSim => "\u2708", _ => "\u2699" };
        // The status grows with its text below the title, and a text taller than the card scrolls within it.
        var card = new RoundedSurface { Name = icon + "Card", Dock = DockStyle.Fill, Margin = new Padding(4), Padding = new Padding(12), AutoScroll = true };
        status = new Label { Name = icon + "Status", Dock = DockStyle.Top, AutoSize = true, BackColor = BridgeTheme.Surface };
        card.Controls.Add(status);
        card.Controls.Add(new Label
        {
            Text = glyph + "  " + title, Dock = DockStyle.Top, Height = 26, BackColor = BridgeTheme.Surface,
            Font = new Font(DefaultFont.FontFamily, 11f, FontStyle.Bold)
        });
        return card;
    }

    private static TextBox Field(string name) => new() { Name = name, Width = 220 };

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!exitAllowed && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            store.Changed -= OnStoreChanged;
            refreshTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
