/*
 * Runs UpdateCoordinator against a TestHost and stubbed UpdateOperations, then reads the
 * UpdateDialog it opens and presses its buttons to steer each run to an outcome. The host records
 * the installer handoff instead of launching anything. The stubs return fixed check, download and
 * verification results, so every dialog state can be reached without a network.
 */
using System.Security.Cryptography;
using static ProSimGsxBridge.Tray.Tests.UiThread;

namespace ProSimGsxBridge.Tray.Tests;

public sealed class UpdateDialogTests
{
    private sealed class TestHost(Form owner, string language = "en") : IUpdateHost
    {
        public VerifiedInstallerHandoff.Descriptor? Launched { get; private set; }
        public string ProductName => "ProSim GSX Bridge";
        public string ProductId => UpdateProducts.ProSimGsxBridge;
        public string InstalledVersion => "1.0.0";
        public string Language => language;
        public Icon ApplicationIcon => SystemIcons.Application;
        public IWin32Window Owner => owner;
        public Uri MetadataBase => new("https://updates.example/updates/v1/");
        public IReadOnlyDictionary<string, ECDsa> TrustedKeys => new Dictionary<string, ECDsa>();
        public string ReplayStatePath => "unused";
        public bool RequireExistingReplayState => false;
        public string PrivateStagingRoot => "unused";
        /// <summary>
        /// Keeps the descriptor so a test can check what would have been started, and completes at
        /// once.
        /// </summary>
        public Task LaunchInstallerAndExitAsync(VerifiedInstallerHandoff.Descriptor installer)
        {
            Launched = installer;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// 3_145_728 bytes is exactly 3 MiB; the notes mix a heading, a dash item and a numbered item
    /// to exercise the notes rendering.
    /// </summary>
    private static readonly VerifiedUpdateOffer Offer = new(UpdateProducts.ProSimGsxBridge, "1.2.3",
        "## Fixes\n- faster doors\n3) ground power", "Setup.exe", 3_145_728, new string('a', 64),
        new Uri("https://updates.example/updates/v1/prosim-gsx-bridge/releases/1.2.3/Setup.exe"));

    /// <summary>
    /// Path, size and hash match the offer, and the stubbed verification step always returns this
    /// descriptor.
    /// </summary>
    private static readonly VerifiedInstallerHandoff.Descriptor Installer = new(@"C:\staged\Setup.exe", 3_145_728, new string('a', 64));

    private static ApplicationCheckResult Result(UpdateAvailability availability, VerifiedUpdateOffer? offer = null) =>
        new(ApplicationCheckStatus.Completed, new UpdateCheckResult(availability, "1.2.3", "", offer));

    private static UpdateOperations Operations(
        ApplicationCheckResult check,
        Func<IProgress<UpdateDownloadProgress>?, CancellationToken, Task<UpdateDownloadResult>>? stage = null) =>
        new(_ => Task.FromResult(check),
            (_, progress, token) => stage?.Invoke(progress, token) ?? Task.FromResult(new UpdateDownloadResult(UpdateDownloadStatus.Ready, "x")),
            (_, _) => Task.FromResult(Installer));

    /// <summary>
    /// SingleOrDefault throws if two update dialogs are open, so each test closes one before
    /// starting the next run.
    /// </summary>
    internal static UpdateDialog? Dialog() => Application.OpenForms.OfType<UpdateDialog>().SingleOrDefault();

    private static string Heading() => Find<Label>(Dialog()!, "StateHeading").Text;

    private static void Click(string button) => Find<Button>(Dialog()!, button).PerformClick();

    [Fact]
    public void ManualCheckWithNothingNewerShowsUpToDate() => Run(async owner =>
    {
        var run = new UpdateCoordinator(new TestHost(owner), Operations(Result(UpdateAvailability.UpToDate))).CheckManuallyAsync();
        await Until(() => Dialog()?.State == ViewState.Current);
        Assert.Equal("You're up to date", Heading());
        Click("SecondaryAction");
        Assert.Equal(UpdateUiOutcome.Current, await run);
    });

    [Fact]
    public void OfferDownloadsVerifiesAndHandsOff() => Run(async owner =>
    {
        var host = new TestHost(owner);
        var carryOn = new TaskCompletionSource();
        var run = new UpdateCoordinator(host, Operations(Result(UpdateAvailability.Available, Offer), async (progress, _) =>
        {
            // 1_572_864 of 3_145_728 bytes is half, which the dialog shows as 50%.
            progress!.Report(new UpdateDownloadProgress(UpdateDownloadPhase.Downloading, 1_572_864, 3_145_728));
            // The download pauses here so the test can read the 50% state before verifying begins.
            await carryOn.Task;
            progress.Report(new UpdateDownloadProgress(UpdateDownloadPhase.Verifying, 3_145_728, 3_145_728));
            // Returns only after the dialog has shown Verifying, so that state cannot be skipped
            // before the handoff.
            await Until(() => Dialog()!.State == ViewState.Verifying);
            return new UpdateDownloadResult(UpdateDownloadStatus.Ready, Installer.InstallerPath);
        })).CheckManuallyAsync();
        await Until(() => Dialog()?.State == ViewState.Available);
        Assert.Equal("Available version\r\n1.2.3", Find<Label>(Dialog()!, "AvailableVersion").Text);
        Assert.StartsWith("Download size  3 MiB", Find<Label>(Dialog()!, "DownloadSize").Text);
        var notes = Find<RichTextBox>(Dialog()!, "ReleaseNotes");
        // The heading loses its ## and turns bold, the dash item becomes a bullet, and 3) becomes
        // 3.
        Assert.Equal("Fixes\n\u2022 faster doors\n3. ground power\n", notes.Text);
        notes.Select(0, 1);
        Assert.True(notes.SelectionFont!.Bold);

        Click("UpdateNow");
        await Until(() => Dialog()!.DisplayedPercent == 50);
        Assert.EndsWith("50%", Find<Label>(Dialog()!, "StateDetail").Text);
        carryOn.SetResult();
        Assert.Equal(UpdateUiOutcome.HandedOff, await run);
        Assert.Equal(Installer, host.Launched);
    });

    [Fact]
    public void LaterCancelFailureAndWithdrawnEndTheRun() => Run(async owner =>
    {
        var later = new UpdateCoordinator(new TestHost(owner), Operations(Result(UpdateAvailability.Available, Offer))).CheckManuallyAsync();
        await Until(() => Dialog()?.State == ViewState.Available);
        // Pressing the secondary button while the offer is shown ends the run as Deferred with no
        // download.
        Click("SecondaryAction");
        Assert.Equal(UpdateUiOutcome.Deferred, await later);

        var cancelled = new UpdateCoordinator(new TestHost(owner), Operations(Result(UpdateAvailability.Available, Offer), async (_, token) =>
        {
            // ContinueWith absorbs the cancellation, so the stage returns a Cancelled result
            // instead of throwing.
            await Task.Delay(Timeout.Infinite, token).ContinueWith(_ => { });
            return new UpdateDownloadResult(UpdateDownloadStatus.Cancelled);
        })).CheckManuallyAsync();
        await Until(() => Dialog()?.State == ViewState.Available);
        Click("UpdateNow");
        await Until(() => Dialog()!.State == ViewState.Downloading);
        // During Downloading the secondary button cancels the download; in the Cancelled state it
        // closes the dialog.
        Click("SecondaryAction");
        await Until(() => Dialog()!.State == ViewState.Cancelled);
        Click("SecondaryAction");
        Assert.Equal(UpdateUiOutcome.Cancelled, await cancelled);

        var failed = new UpdateCoordinator(new TestHost(owner), Operations(Result(UpdateAvailability.Available, Offer),
            (_, _) => Task.FromResult(new UpdateDownloadResult(UpdateDownloadStatus.Failed, Failure: UpdateDownloadFailure.Integrity)))).CheckManuallyAsync();
        await Until(() => Dialog()?.State == ViewState.Available);
        Click("UpdateNow");
        await Until(() => Dialog()!.State == ViewState.Failed);
        // An Integrity failure shows the verification message in the state detail.
        Assert.Equal("The installer did not pass verification.", Find<Label>(Dialog()!, "StateDetail").Text);
        Click("SecondaryAction");
        Assert.Equal(UpdateUiOutcome.Failed, await failed);

        var withdrawn = new UpdateCoordinator(new TestHost(owner), Operations(Result(UpdateAvailability.Withdrawn))).CheckManuallyAsync();
        await Until(() => Dialog()?.State == ViewState.Withdrawn);
        Click("SecondaryAction");
        Assert.Equal(UpdateUiOutcome.Withdrawn, await withdrawn);
    });

    [Fact]
    public void AutomaticCheckStaysSilentAndASecondRunIsBusy() => Run(async owner =>
    {
        var pending = new TaskCompletionSource<ApplicationCheckResult>();
        // The with expression replaces only Check, so the automatic run stays pending until the
        // test completes the task.
        var coordinator = new UpdateCoordinator(new TestHost(owner), Operations(Result(UpdateAvailability.UpToDate)) with { Check = _ => pending.Task });
        var first = coordinator.CheckAutomaticallyAsync();
        // A manual check while the automatic one is pending returns Busy at once.
        Assert.Equal(UpdateUiOutcome.Busy, await coordinator.CheckManuallyAsync());
        pending.SetResult(Result(UpdateAvailability.UpToDate));
        Assert.Equal(UpdateUiOutcome.Current, await first);
        // An automatic check that finds nothing newer opens no dialog.
        Assert.Null(Dialog());
    });

    [Fact]
    public void HostLanguagePicksTheWording() => Run(async owner =>
    {
        // de-AT carries a region yet gets the German wording; each dialog is closed and its run
        // awaited before the next language.
        foreach (var (language, expected) in new[] { ("de-AT", "Sie sind auf dem neuesten Stand"), ("fr", "Vous êtes à jour"), ("en", "You're up to date") })
        {
            var run = new UpdateCoordinator(new TestHost(owner, language), Operations(Result(UpdateAvailability.UpToDate))).CheckManuallyAsync();
            await Until(() => Dialog()?.State == ViewState.Current);
            Assert.Equal(expected, Heading());
            Click("SecondaryAction");
            await run;
        }
    });
}
