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
    LocalFailure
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
    Downloading,
    Verifying,
    Verified,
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
