/*
 * Outcome of staging an installer: status, path, reuse flag and failure category.
 */
namespace Elrano.Update.Client;

public sealed record UpdateDownloadResult(
    UpdateDownloadStatus Status,
    string? InstallerPath = null,
    bool Reused = false,
    UpdateDownloadFailure? Failure = null);
