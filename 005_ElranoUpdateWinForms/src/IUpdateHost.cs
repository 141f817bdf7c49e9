/*
 * Defines the results an update dialog reports back, the dialog's internal display states, and the
 * contract through which the host application supplies everything product-specific, from identity
 * and owner window to trusted keys, storage paths and installer launch.
 */
using System.Security.Cryptography;
using Elrano.Update.Client;

namespace Elrano.Update.WinForms;

public enum UpdateUiOutcome { Busy, Current, Withdrawn, Unavailable, Deferred, Cancelled, Failed, HandedOff }

/// <summary>
/// Order matters: UpdateText.Heading uses each value's ordinal as an index into its States array.
/// </summary>
internal enum ViewState { Checking, Current, Available, Downloading, Verifying, Handoff, Cancelled, Failed, Unavailable, Withdrawn }

/// <summary>Host context passed by an application. The library supplies none of these product-specific values.</summary>
public interface IUpdateHost
{
    string ProductName { get; }
    string ProductId { get; }
    string InstalledVersion { get; }
    string Language { get; }
    System.Drawing.Icon ApplicationIcon { get; }
    System.Windows.Forms.IWin32Window Owner { get; }
    Uri MetadataBase { get; }
    IReadOnlyDictionary<string, ECDsa> TrustedKeys { get; }
    string ReplayStatePath { get; }
    bool RequireExistingReplayState { get; }
    string PrivateStagingRoot { get; }
    Task LaunchInstallerAndExitAsync(VerifiedInstallerHandoff.Descriptor installer);
}
