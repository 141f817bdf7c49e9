using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Elrano.Update.Client;

public enum ApplicationCheckStatus
{
    Completed,
    Unavailable,
    TimedOut,
    Rejected,
    LocalFailure,
    /// <summary>The signed record is older than the installed version, so its manifest must be updated.</summary>
    ManifestUpdateRequired,
    /// <summary>The signed record has a schema version that this client does not read.</summary>
    UnsupportedSchema
}

public enum UpdateAvailability
{
    UpToDate,
    Available,
    Withdrawn
}

public enum UpdateDownloadStatus
{
    Ready,
    Cancelled,
    Failed
}

public enum UpdateDownloadPhase
{
    /// <summary>Before the first byte.</summary>
    Queued,
    Downloading,
    Verifying,
    Verified,
    /// <summary>The verified file is moved into place.</summary>
    Promoting,
    Cancelled,
    Failed
}

/// <summary>
/// Transport covers network errors and timeouts. InvalidOffer versus Integrity depends on the step
/// reached, and LocalStorage covers file system errors.
/// </summary>
public enum UpdateDownloadFailure
{
    Transport,
    InvalidOffer,
    Integrity,
    LocalStorage
}
