/*
 * Runs one update attempt on the WinForms UI thread. It checks for an update, asks for consent,
 * stages the download, prepares a verified installer and hands off to it. Each result or exception
 * maps to a dialog state and an UpdateUiOutcome. An automatic check opens no dialog until an offer
 * exists, so its terminal results return silently. Only one run may be active at a time. The
 * network, staging and handoff work goes through the UpdateOperations delegates.
 */
using Elrano.Update.Client;

namespace Elrano.Update.WinForms;

public sealed class UpdateCoordinator
{
    private readonly IUpdateHost host;
    private readonly UpdateOperations operations;
    /// <summary>
    /// Holds 1 while a run is active and 0 otherwise; it is taken by CompareExchange and released
    /// in the finally block.
    /// </summary>
    private int active;

    /// <summary>
    /// The host is null-checked before the default operations are built from it.
    /// </summary>
    public UpdateCoordinator(IUpdateHost host)
        : this(host, UpdateOperations.For(host ?? throw new ArgumentNullException(nameof(host))))
    { }

    internal UpdateCoordinator(IUpdateHost host, UpdateOperations operations)
    { this.host = host; this.operations = operations; }

    public Task<UpdateUiOutcome> CheckAutomaticallyAsync(CancellationToken cancellationToken = default) =>
        RunAsync(automatic: true, cancellationToken);
    public Task<UpdateUiOutcome> CheckManuallyAsync(CancellationToken cancellationToken = default) =>
        RunAsync(automatic: false, cancellationToken);

    private async Task<UpdateUiOutcome> RunAsync(bool automatic, CancellationToken shutdownToken)
    {
        // The UI context lets every await resume on the UI thread, where the dialog is created and
        // updated.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            throw new InvalidOperationException("Run the update coordinator on the WinForms UI thread.");
        // A second call made while a run is active returns Busy at once and does not wait.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return UpdateUiOutcome.Busy;
        UpdateDialog? dialog = null;
        // The dialog's Cancel button and window close cancel only this linked source. The separate
        // shutdownToken lets the handlers below tell a shutdown apart from a user cancel.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
        try
        {
        var token = cancellation.Token;
        var text = UpdateText.For(host.Language);
        // Creates and shows the dialog on first use only. Manual runs call it at once; automatic
        // runs call it only when an offer is shown.
        UpdateDialog EnsureDialog()
        {
            if (dialog is not null) return dialog;
            dialog = new UpdateDialog(host, text);
            dialog.CancelRequested += cancellation.Cancel;
            // Closing the window during checking, verifying, download or handoff counts as a
            // cancel. Closing in any other state does not.
            dialog.FormClosed += (_, _) =>
            {
                if (dialog.State is ViewState.Checking or ViewState.Verifying
                    or ViewState.Downloading or ViewState.Handoff)
                    cancellation.Cancel();
            };
            var owner = host.Owner;
            if (owner is not null) dialog.Show(owner);
            else dialog.Show();
            return dialog;
        }
        // With no dialog, the outcome is returned without showing anything. Otherwise the dialog
        // shows the final state and the run waits until the user closes it; only shutdown ends
        // that wait early.
        async Task<UpdateUiOutcome> ShowTerminal(
            ViewState state, UpdateUiOutcome outcome, string? detail = null)
        {
            if (dialog is not null && !dialog.IsDisposed)
            {
                dialog.SetState(state, detail);
                try { await dialog.WhenClosed.WaitAsync(shutdownToken); }
                catch (OperationCanceledException)
                    when (shutdownToken.IsCancellationRequested)
                { }
            }
            return outcome;
        }
        try
        {
            token.ThrowIfCancellationRequested();
            if (!automatic) EnsureDialog();

            var check = await operations.Check(token);
            token.ThrowIfCancellationRequested();
            switch (check.Status)
            {
                // Completed with no Update falls to the default branch and reports the storage
                // message.
                case ApplicationCheckStatus.Completed when check.Update is not null:
                    if (check.Update.Status == UpdateAvailability.UpToDate)
                        return await ShowTerminal(ViewState.Current, UpdateUiOutcome.Current);
                    if (check.Update.Status == UpdateAvailability.Withdrawn)
                        return await ShowTerminal(
                            ViewState.Withdrawn, UpdateUiOutcome.Withdrawn, text.KeepUsing);
                    var offer = check.Update.Offer;
                    if (offer is null)
                        return await ShowTerminal(ViewState.Failed, UpdateUiOutcome.Failed, text.Trust);
                    EnsureDialog().ShowOffer(offer, host.Language);
                    // Declining returns Deferred, and the finally block closes the dialog.
                    // Cancelling while waiting throws and is handled as a cancel.
                    if (!await dialog!.Consent.WaitAsync(token))
                        return UpdateUiOutcome.Deferred;
                    dialog.SetState(ViewState.Downloading);
                    // Shows a queued state with zero bytes of the offer's size before staging
                    // reports any real progress.
                    dialog.Report(new UpdateDownloadProgress(UpdateDownloadPhase.Queued, 0, offer.SizeBytes));
                    var download = await operations.Stage(offer, dialog, token);
                    if (download.Status == UpdateDownloadStatus.Cancelled)
                        return await ShowTerminal(
                            ViewState.Cancelled, UpdateUiOutcome.Cancelled, text.KeepUsing);
                    if (download.Status != UpdateDownloadStatus.Ready)
                        return await ShowTerminal(
                            ViewState.Failed, UpdateUiOutcome.Failed, text.Failure(download.Failure));
                    token.ThrowIfCancellationRequested();
                    dialog!.SetState(ViewState.Handoff);
                    VerifiedInstallerHandoff.Descriptor installer;
                    // Invalid data shows the integrity message, and I/O or access errors show the
                    // storage message. Any other exception reaches the outer handlers.
                    try { installer = await operations.Prepare(offer, token); }
                    catch (InvalidDataException)
                    { return await ShowTerminal(ViewState.Failed, UpdateUiOutcome.Failed, text.Integrity); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    { return await ShowTerminal(ViewState.Failed, UpdateUiOutcome.Failed, text.Storage); }
                    token.ThrowIfCancellationRequested();
                    // Any failure to launch shows the launch message. On success no terminal state
                    // is shown, because the host has taken over.
                    try { await host.LaunchInstallerAndExitAsync(installer); }
                    catch (Exception)
                    { return await ShowTerminal(ViewState.Failed, UpdateUiOutcome.Failed, text.Launch); }
                    return UpdateUiOutcome.HandedOff;
                case ApplicationCheckStatus.ManifestUpdateRequired
                    or ApplicationCheckStatus.UnsupportedSchema:
                    return await ShowTerminal(
                        ViewState.Unavailable, UpdateUiOutcome.Unavailable, text.KeepUsing);
                default:
                    return await ShowTerminal(
                        ViewState.Failed,
                        UpdateUiOutcome.Failed,
                        check.Status == ApplicationCheckStatus.Rejected
                            ? text.Trust
                            : text.Storage);
            }
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
            // During shutdown the run returns at once instead of waiting for the dialog. A user
            // cancel shows the cancelled state and waits for the window to close.
            return shutdownToken.IsCancellationRequested
                ? UpdateUiOutcome.Cancelled
                : await ShowTerminal(
                    ViewState.Cancelled, UpdateUiOutcome.Cancelled, text.KeepUsing);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Unexpected argument, state and data errors show the trust message; I/O and
            // access errors show the storage message.
            return await ShowTerminal(ViewState.Failed, UpdateUiOutcome.Failed,
                exception is IOException or UnauthorizedAccessException ? text.Storage : text.Trust);
        }
        }
        finally
        {
            // The dialog is finished and disposed before the flag is released, so a new run cannot
            // start while this dialog still exists.
            dialog?.Finish();
            dialog?.Dispose();
            Volatile.Write(ref active, 0);
        }
    }
}

/// <summary>
/// Groups the three async steps (check, stage and prepare handoff) so the coordinator can be built
/// with other implementations through its internal constructor.
/// </summary>
internal sealed record UpdateOperations(
    Func<CancellationToken, Task<ApplicationCheckResult>> Check,
    Func<VerifiedUpdateOffer, IProgress<UpdateDownloadProgress>?, CancellationToken, Task<UpdateDownloadResult>> Stage,
    Func<VerifiedUpdateOffer, CancellationToken, Task<VerifiedInstallerHandoff.Descriptor>> Prepare)
{
    /// <summary>
    /// One shared client serves every coordinator. It does not follow redirects and does not store
    /// cookies.
    /// </summary>
    private static readonly HttpClient ArtifactClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false,
    });

    public static UpdateOperations For(IUpdateHost host)
    {
        // The same downloader serves both staging and handoff preparation, and both use the host's
        // private staging root. A new checker is created and disposed for each check.
        var downloader = new VerifiedOfferDownloader(new UpdateClient(ArtifactClient));
        return new UpdateOperations(async token =>
        {
            using var checker = new ApplicationUpdateChecker(
                host.MetadataBase, host.ProductId, host.TrustedKeys, host.ReplayStatePath,
                host.RequireExistingReplayState, null);
            return await checker.CheckAsync(host.InstalledVersion, host.Language, token);
        }, (offer, progress, token) => downloader.StageAsync(
            offer, host.PrivateStagingRoot, progress, token), (offer, token) =>
            downloader.PrepareHandoffAsync(offer, host.PrivateStagingRoot, token));
    }
}
