/*
 * Records which GSX files (only gsx.cfg and gsx_handler.py) the bridge has written, in a JSON
 * state file with SHA-256 hashes and backups of originals, so changes can be applied and later
 * undone without overwriting user edits. Apply writes a batch of mutations, backing up each
 * original the first time it is touched and keeping a rollback copy per write; any failure reverts
 * the writes in reverse order and restores the previous state-file bytes. Uninstall, serialised by
 * a named mutex, restores originals from backup or deletes files the bridge created, and keeps
 * entries whose current hash differs from the installed hash as user-modified. Target, backup and
 * state paths are refused when they or any parent is a reparse point.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace ProSimGsxBridge.Tray;

/// <summary>
/// A null Original means the caller expects the file not to exist; Desired is the complete text to
/// write.
/// </summary>
internal sealed record GsxFileMutation(string Path, string? Original, string Desired);

public sealed class GsxIntegrationOwnership {
    private readonly string stateFile;
    private readonly string backupFolder;
    public GsxIntegrationOwnership(string localDataRoot) {
        stateFile = Path.Combine(localDataRoot, "gsx-integration-ownership.json");
        backupFolder = Path.Combine(localDataRoot, "integration-backups");
    }
    /// <summary>
    /// Walks from the full path up to the root and throws if any existing component is a reparse
    /// point; missing components are skipped, so paths that are still to be created pass.
    /// </summary>
    internal static void CheckPath(string path) {
        var fullPath = Path.GetFullPath(path);
        for (var current = fullPath; current != null; current = Path.GetDirectoryName(current)) {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked GSX path requires manual review: " + current); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    internal void Apply(IReadOnlyList<GsxFileMutation> changes) {
        // An empty batch returns before any backup folder is created or state is read.
        if (changes.Count == 0) return;
        CheckPath(backupFolder);
        // The raw state-file bytes are kept so a failure can restore them exactly; null means
        // there was no file, and the restore then deletes it.
        var state = ReadState(); var previousState = File.Exists(stateFile) ? File.ReadAllBytes(stateFile) : null;
        var sessionBackup = Path.Combine(backupFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sessionBackup);
        var written = new List<(string Path, string? Rollback)>();
        try {
            foreach (var change in changes) {
                var path = Path.GetFullPath(change.Path); CheckPath(path);
                // The target must still match what the caller saw: same existence and same text.
                // If the user edited it after the caller read it, the batch aborts.
                if (File.Exists(path) != (change.Original != null)
                    || (change.Original != null && File.ReadAllText(path) != change.Original))
                    throw new IOException("GSX target changed during repair: " + path);
                var fileName = Path.GetFileName(path);
                if (fileName is not ("gsx.cfg" or "gsx_handler.py")) throw new InvalidDataException("Unexpected GSX integration file: " + path);
                var owned = state.Files.SingleOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                // An existing handler script with no record is not overwritten, while an existing
                // gsx.cfg with no record is adopted after a backup.
                if (owned == null && fileName == "gsx_handler.py" && change.Original != null)
                    throw new IOException("Existing handler has no Bridge ownership record: " + path);
                if (owned == null) {
                    string? backup = null; string? backupHash = null;
                    // The original is copied and then both files are hashed; a mismatch means the
                    // file changed during the copy.
                    if (change.Original != null) { backup = Path.Combine(sessionBackup, Guid.NewGuid().ToString("N") + "-" + fileName); File.Copy(path, backup, false); backupHash = Hash(backup); if (Hash(path) != backupHash) throw new IOException("Original changed during backup: " + path); }
                    // Created marks a file that did not exist before, so uninstall deletes it
                    // instead of restoring a backup.
                    owned = new() { Path = path, Created = change.Original == null, OriginalBackup = backup, OriginalHash = backupHash };
                    state.Files.Add(owned);
                } else {
                    // An owned file that is flagged, or whose hash no longer equals the last
                    // installed hash, is left alone; an owned file that has been deleted may be
                    // rewritten.
                    if (owned.UserModified || (File.Exists(path) && !Hash(path).Equals(owned.InstalledHash, StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("User-modified GSX file preserved: " + path);
                    // A replaced original must still have an intact backup, so that uninstall
                    // stays possible.
                    if (!owned.Created && (owned.OriginalBackup == null || !File.Exists(owned.OriginalBackup) || Hash(owned.OriginalBackup) != owned.OriginalHash))
                        throw new IOException("Original GSX backup missing or modified for " + path);
                }
                // A null rollback means the file did not exist, so undoing the write deletes it.
                var rollback = File.Exists(path) ? Path.Combine(sessionBackup, Guid.NewGuid().ToString("N") + "-" + fileName + ".rollback") : null;
                if (rollback != null) File.Copy(path, rollback, false);
                WriteAtomic(path, change.Desired); written.Add((path, rollback));
                // WriteAtomic writes UTF-8 without a BOM, so the file's hash equals the hash of
                // the Desired text's UTF-8 bytes; anything else means the write went wrong.
                if (Hash(path) != HashText(change.Desired)) throw new IOException("Installed GSX file hash mismatch: " + path);
                owned.InstalledHash = Hash(path);
            }
            // State is saved only after every file is written, so a failure never leaves records
            // for writes that were undone.
            SaveState(state);
        } catch {
            // Writes are undone in reverse order; entries added to the in-memory state need no
            // cleanup because the state file itself is restored.
            foreach (var item in written.AsEnumerable().Reverse()) {
                if (item.Rollback == null) { if (File.Exists(item.Path)) File.Delete(item.Path); } else WriteAtomic(item.Path, File.ReadAllBytes(item.Rollback));
            }
            RestoreStateFile(previousState);
            throw;
        }
    }
    public GsxUninstallReport Uninstall() {
        // The Local\ mutex name is shared by processes in the same session. An
        // AbandonedMutexException still grants ownership, so the ReleaseMutex in finally stays
        // valid.
        using var mutex = new Mutex(false, @"Local\ProSimGsxBridge.GsxIntegration");
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(20))) throw new IOException("GSX repair in progress."); }
        catch (AbandonedMutexException) { }
        try { return UninstallLocked(); } finally { mutex.ReleaseMutex(); }
    }
    private GsxUninstallReport UninstallLocked() {
        CheckPath(backupFolder); var state = ReadState();
        // With no owned files there is nothing to restore and no rollback folder is created.
        if (state.Files.Count == 0) return new(0, []);
        var kept = new List<OwnedFile>();
        var modified = new List<string>();
        var restore = new List<(OwnedFile File, bool FromBackup)>();
        // This loop only classifies and validates. No file is touched until every entry has
        // passed, so a bad entry aborts before any change.
        foreach (var item in state.Files) {
            var fileName = Path.GetFileName(item.Path);
            if (fileName is not ("gsx.cfg" or "gsx_handler.py")) throw new InvalidDataException("Unexpected GSX ownership path: " + item.Path);
            CheckPath(item.Path); if (Directory.Exists(item.Path)) throw new IOException("Expected GSX file: " + item.Path);
            if (!item.Created && (item.OriginalBackup == null || !File.Exists(item.OriginalBackup) || Hash(item.OriginalBackup) != item.OriginalHash))
                throw new IOException("Cannot verify original GSX backup: " + item.Path);
            // User-modified entries stay in the state with the flag set, so later Apply calls
            // refuse them and later uninstalls report them again.
            if (item.UserModified || (File.Exists(item.Path) && !Hash(item.Path).Equals(item.InstalledHash, StringComparison.OrdinalIgnoreCase))) {
                item.UserModified = true; modified.Add(item.Path); kept.Add(item);
            }
            else if (File.Exists(item.Path) || !item.Created) restore.Add((item, !item.Created));
        }
        var previousState = File.Exists(stateFile) ? File.ReadAllBytes(stateFile) : null;
        var rollbackFolder = Path.Combine(backupFolder, "uninstall-rollback-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(rollbackFolder);
        var written = new List<(string Path, string? Rollback)>();
        var completed = false;
        try {
            foreach (var entry in restore) {
                var file = entry.File; string? rollback = null;
                // The rollback copy is checked against InstalledHash, which catches edits made
                // between classification and this write.
                if (File.Exists(file.Path)) { rollback = Path.Combine(rollbackFolder, Guid.NewGuid().ToString("N")); File.Copy(file.Path, rollback); if (Hash(rollback) != file.InstalledHash) throw new IOException("GSX target changed during uninstall."); }
                if (entry.FromBackup) {
                    var original = File.ReadAllBytes(file.OriginalBackup!);
                    // The backup bytes are re-hashed after reading, so exactly what was recorded
                    // is written back.
                    if (Convert.ToHexString(SHA256.HashData(original)) != file.OriginalHash) throw new IOException("GSX original backup changed during uninstall.");
                    WriteAtomic(file.Path, original);
                } else File.Delete(file.Path);
                written.Add((file.Path, rollback));
            }
            // Only user-modified entries remain recorded.
            state.Files = kept; SaveState(state); completed = true;
        } catch {
            foreach (var item in written.AsEnumerable().Reverse()) {
                // A null rollback means the file did not exist before this step, so it is deleted
                // again.
                if (item.Rollback == null) File.Delete(item.Path); else WriteAtomic(item.Path, File.ReadAllBytes(item.Rollback));
            }
            RestoreStateFile(previousState); completed = true; throw;
        } finally {
            // completed is set on both success and a handled failure, so the rollback folder is
            // removed in either case.
            if (completed && Directory.Exists(rollbackFolder)) Directory.Delete(rollbackFolder, true);
        }
        return new(restore.Count, modified);
    }
    private OwnershipState ReadState() {
        // A missing state file means nothing is owned yet.
        CheckPath(stateFile); if (!File.Exists(stateFile)) return new();
        var state = JsonSerializer.Deserialize<OwnershipState>(File.ReadAllText(stateFile)) ?? throw new InvalidDataException("GSX ownership state is empty.");
        if (state.SchemaVersion != 1 || state.Files == null) throw new InvalidDataException("Unknown GSX ownership state schema.");
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in state.Files) {
            // Every entry needs a fully qualified path, unique regardless of case, one of the two
            // allowed file names, and a 64-digit hex installed hash.
            if (!Path.IsPathFullyQualified(item.Path) || !paths.Add(Path.GetFullPath(item.Path))
                || Path.GetFileName(item.Path) is not ("gsx.cfg" or "gsx_handler.py")
                || !IsSha256(item.InstalledHash))
                throw new InvalidDataException("Invalid GSX ownership entry.");
            if (!item.Created && (!IsSha256(item.OriginalHash) || item.OriginalBackup == null
                || !Path.IsPathFullyQualified(item.OriginalBackup)
                || !Path.GetFullPath(item.OriginalBackup).StartsWith(Path.GetFullPath(backupFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Invalid GSX backup location.");
            if (!item.Created) CheckPath(item.OriginalBackup!);
        }
        return state;
    }
    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    private void SaveState(OwnershipState state) { Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!); WriteAtomic(stateFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true })); }
    private void RestoreStateFile(byte[]? bytes) { if (bytes == null) { if (File.Exists(stateFile)) File.Delete(stateFile); } else WriteAtomic(stateFile, bytes); }
    private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    private static string HashText(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static void WriteAtomic(string path, string text) => WriteAtomic(path, new UTF8Encoding(false).GetBytes(text));
    /// <summary>
    /// Writes to a uniquely named temp file beside the target and then moves it over the target;
    /// the finally removes the temp file if the move did not happen.
    /// </summary>
    private static void WriteAtomic(string path, byte[] content) {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, content); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// JsonRequired makes deserialisation fail when either property is absent from the JSON.
    /// </summary>
    private sealed class OwnershipState { [JsonRequired] public int SchemaVersion { get; set; } = 1; [JsonRequired] public List<OwnedFile> Files { get; set; } = new(); }
    /// <summary>
    /// Path and InstalledHash are not JsonRequired, but ReadState rejects their empty defaults
    /// because an empty path is not fully qualified and an empty hash is not 64 digits long.
    /// </summary>
    private sealed class OwnedFile { public string Path { get; set; } = ""; [JsonRequired] public bool Created { get; set; } public string? OriginalBackup { get; set; } public string? OriginalHash { get; set; } public string InstalledHash { get; set; } = ""; public bool UserModified { get; set; } }
}
