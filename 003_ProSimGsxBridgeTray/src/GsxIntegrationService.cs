/*
 * Finds B738 aircraft packages installed in the simulator's Community folders and writes a merged
 * gsx.cfg and the embedded gsx_handler.py into each one. Discovery starts from UserCfg.opt files
 * in the Store, WpSystem and roaming locations. It reads InstalledPackagesPath from each, maps
 * Store aliases to reachable roots, then scans Community packages, keeping only aircraft whose
 * aircraft.cfg passes the identity checks. Each kept directory is compared with the payloads, and
 * only changed files are passed to GsxIntegrationOwnership as expected-and-replacement pairs. Runs
 * are serialised per instance by a semaphore and across processes in the session by a named mutex.
 * Every step writes to one shared message list that ends up in the report.
 */
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

namespace ProSimGsxBridge.Tray;

/// <summary>
/// Every constructor argument is optional; a null means "use the real environment": the user's
/// AppData folders, the discovered UserCfg.opt files, or the embedded resources for the two
/// payloads.
/// </summary>
public sealed class GsxIntegrationService(string? appDataRoot = null,
                                          IEnumerable<string>? userCfgPaths = null,
                                          string? handlerPayload = null,
                                          string? cfgPayload = null,
                                          string? localDataRoot = null,
                                          string? localAppDataPath = null)
{
    /// <summary>
    /// Door sections whose code and name keys MergeConfiguration rewrites and whose remove entries
    /// it forces to 0; the template must contain every one of them.
    /// </summary>
    private static readonly string[] DoorSections = ["exit1", "exit4", "service1", "service2", "cargo1", "cargo2"];
    private readonly string appDataRoot = appDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private readonly string localAppDataRoot = localAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// The root handed to GsxIntegrationOwnership on each write; without an override it is a
    /// "ProSim GSX Bridge" folder under the local application data path.
    /// </summary>
    private readonly string? localDataRoot = localDataRoot ?? Path.Combine(localAppDataPath
        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProSim GSX Bridge");
    /// <summary>Explicit UserCfg.opt files for deterministic tests.</summary>
    private readonly IReadOnlyList<string>? userCfgOverride = userCfgPaths?.ToArray();
    /// <summary>
    /// Reading the embedded resource here means a missing resource fails construction, not a later
    /// repair run.
    /// </summary>
    private readonly string handlerPayload = handlerPayload ?? ReadResource("gsx_handler.py");
    private readonly string cfgPayload = cfgPayload ?? ReadResource("gsx.cfg");
    /// <summary>
    /// Allows one CheckAndRepairAsync at a time on this instance; the named mutex in CheckAndRepair
    /// covers other instances and processes.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);

    /// <summary>
    /// Waits on the semaphore, then runs the blocking file scan on the thread pool. The gate is
    /// released even when the work throws or is cancelled.
    /// </summary>
    public async Task<GsxIntegrationReport> CheckAndRepairAsync(CancellationToken token = default)
    {
        await runGate.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run(() => CheckAndRepair(token), token).ConfigureAwait(false); }
        finally { runGate.Release(); }
    }

    /// <summary>
    /// Holds the lock only across synchronous code, because a Mutex must be released by the thread
    /// that acquired it. The "Local\" prefix scopes the mutex to the current session.
    /// </summary>
    public GsxIntegrationReport CheckAndRepair(CancellationToken token = default)
    {
        using var mutex = new Mutex(false, @"Local\ProSimGsxBridge.GsxIntegration");
        var owned = false;
        try
        {
            // An abandoned mutex still grants ownership to this thread, so the run goes ahead and
            // the mutex is released in finally. A 20-second timeout returns a report holding only
            // a retry message and zero counts.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(20)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
                return new GsxIntegrationReport(0, 0, 0, ["Another Bridge integration check is still running. Retry later."]);
            return CheckAndRepairLocked(token);
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Discovers aircraft, applies the payloads to each one, and builds the report. A failure on
    /// one aircraft is recorded against its directory and does not stop the others. Cancellation is
    /// checked outside the try, so OperationCanceledException escapes to the caller.
    /// </summary>
    private GsxIntegrationReport CheckAndRepairLocked(CancellationToken token)
    {
        var messages = new List<string>();
        var virtualiRoot = Path.Combine(appDataRoot, "Virtuali", "Airplanes");
        // The user profile tree is only reported and listed; nothing below it is written.
        messages.Add("INFO: GSX: user profile directory (read-only): " + virtualiRoot +
            (Directory.Exists(virtualiRoot) ? " [found]" : " [not found]"));
        var discovered = DiscoverAircraft(messages, token);
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive keys collapse directories that differ only in letter case; the first
        // entry wins.
        foreach (var target in discovered) targets.TryAdd(target.Directory, "Aircraft package");
        if (discovered.Count > 0)
        {
            if (Directory.Exists(virtualiRoot))
            {
                // Each GSX user profile folder is only listed for manual checking, and only when
                // at least one aircraft was found.
                foreach (var profile in SafeDirectories(virtualiRoot))
                {
                    messages.Add("INFO: GSX user profile present; active mapping requires verification: " + profile);
                }
            }
        }
        var repaired = 0;
        var blockedAircraft = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (directory, kind) in targets)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (ApplyTarget(directory, kind)) repaired++;
            }
            catch (Exception exception)
            {
                // Keeps the failure text so the matching installation entry in the report can
                // carry it as its blocking reason.
                blockedAircraft[directory] = exception.Message;
                messages.Add($"{kind}: {directory} — {exception.Message}");
            }
        }
        if (discovered.Count == 0) messages.Add("No verified ProSim B738 aircraft was found in the configured MSFS Community folders.");
        // The file-existence flags are read after the repair loop, so they describe the state left
        // on disk.
        return new(discovered.Count, 0, repaired, messages,
            discovered.Select(aircraft => new GsxAircraftInstallation(
                aircraft.Simulator, Path.GetFileName(aircraft.Directory),
                aircraft.Directory, File.Exists(Path.Combine(aircraft.Directory, "gsx.cfg")),
                File.Exists(Path.Combine(aircraft.Directory, "gsx_handler.py")),
                blockedAircraft.TryGetValue(aircraft.Directory, out var reason) ? reason : null)).ToArray());
    }

    /// <summary>
    /// One accepted aircraft: its directory, its aircraft.cfg path, and the label "MSFS 2020" or
    /// "MSFS 2024".
    /// </summary>
    private sealed record AircraftTarget(string Directory, string Config, string Simulator);

    /// <summary>
    /// Walks two sources of package roots: first the InstalledPackagesPath of each UserCfg.opt,
    /// then, when no override list was given, the standard Store LocalCache\Packages folders.
    /// Results are keyed by full directory path, so an aircraft reached through both sources is
    /// kept once. A failure on one configuration file is logged and the loop moves on.
    /// </summary>
    private List<AircraftTarget> DiscoverAircraft(ICollection<string> messages, CancellationToken token)
    {
        var result = new Dictionary<string, AircraftTarget>(StringComparer.OrdinalIgnoreCase);
        using var identity = WindowsIdentity.GetCurrent();
        // WpSystem profiles are found through the current user's SID; a null SID yields none.
        var storeProfiles = FindStoreProfiles(identity.User?.Value).ToArray();
        var cfgFiles = (userCfgOverride ?? FindUserCfgFiles(localAppDataRoot, appDataRoot, storeProfiles))
            .ToArray();
        messages.Add("INFO: MSFS 2020: searching supported UserCfg.opt locations.");
        messages.Add("INFO: MSFS 2024: searching supported UserCfg.opt locations.");
        if (cfgFiles.Length == 0)
            messages.Add("No MSFS UserCfg.opt found in the supported Store or roaming configuration locations.");
        var inspectedPackageRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cfg in cfgFiles)
        {
            token.ThrowIfCancellationRequested();
            // The simulator label depends only on the cfg path: "2024" or a "Microsoft.Limitless_"
            // package name anywhere in it means MSFS 2024, and anything else means MSFS 2020.
            var simulator = cfg.Contains("2024", StringComparison.OrdinalIgnoreCase)
                || cfg.Contains("Microsoft.Limitless_", StringComparison.OrdinalIgnoreCase)
                ? "MSFS 2024" : "MSFS 2020";
            messages.Add($"INFO: {simulator}: UserCfg.opt candidate: " + cfg);
            try
            {
                // File.Exists is tested first because IsLinked calls File.GetAttributes, which
                // throws on a missing path.
                if (!File.Exists(cfg) || IsLinked(cfg)) { messages.Add("Missing or linked simulator configuration: " + cfg); continue; }
                // Matches a whole line such as InstalledPackagesPath "D:\Sim\Packages"; the quoted
                // value must be non-empty, and in multiline mode the first such line wins.
                var match = Regex.Match(File.ReadAllText(cfg),
                    "^\\s*InstalledPackagesPath\\s+\"([^\"]+)\"\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                if (!match.Success) { messages.Add("Missing or invalid InstalledPackagesPath in: " + cfg); continue; }
                var packageBase = match.Groups[1].Value;
                var is2024 = cfg.Contains("2024", StringComparison.OrdinalIgnoreCase)
                    || cfg.Contains("Microsoft.Limitless_", StringComparison.OrdinalIgnoreCase);
                if (!Path.IsPathFullyQualified(packageBase)) { messages.Add("InstalledPackagesPath is not absolute: " + cfg); continue; }
                var configuredPackageBase = packageBase;
                messages.Add($"INFO: {simulator}: configured InstalledPackagesPath: " + configuredPackageBase);
                // The path is first mapped from a Store alias to its physical cache when needed,
                // and then possibly to its final accessible path.
                packageBase = ResolveStorePackageBase(cfg, configuredPackageBase, localAppDataRoot, storeProfiles);
                packageBase = SelectPackagePath(packageBase, simulator, messages);
                messages.Add($"INFO: {simulator}: inspecting package root: " + packageBase);
                // Roots are compared after full-path normalisation without a trailing separator,
                // so two cfg files pointing at one root cause a single scan.
                if (!inspectedPackageRoots.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageBase)))) continue;
                ScanPackageRoot(packageBase, is2024, result, messages, token);
            }
            catch (Exception exception) { messages.Add("Cannot inspect simulator configuration " + cfg + ": " + exception.Message); }
        }
        // The Store package sweep is skipped under a test override so that only the given cfg
        // files are used.
        if (userCfgOverride is null)
        {
            foreach (var package in SafeDirectories(Path.Combine(localAppDataRoot, "Packages")))
            {
                token.ThrowIfCancellationRequested();
                var packageName = Path.GetFileName(package);
                // Only the two simulator package families are considered; every other Store
                // package is skipped.
                var is2024Package = packageName.StartsWith("Microsoft.Limitless_", StringComparison.OrdinalIgnoreCase);
                var isMsfsPackage = packageName.StartsWith("Microsoft.FlightSimulator_", StringComparison.OrdinalIgnoreCase);
                if (!is2024Package && !isMsfsPackage) continue;
                var simulator = is2024Package ? "MSFS 2024" : "MSFS 2020";
                var packageBase = Path.Combine(package, "LocalCache", "Packages");
                messages.Add($"INFO: {simulator}: standard Store package root: " + packageBase);
                if (!Directory.Exists(packageBase)) { messages.Add($"INFO: {simulator}: standard Store root not accessible."); continue; }
                packageBase = SelectPackagePath(packageBase, simulator, messages);
                if (!inspectedPackageRoots.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageBase)))) continue;
                try { ScanPackageRoot(packageBase, is2024Package, result, messages, token); }
                catch (Exception exception) { messages.Add($"Cannot inspect {simulator} standard Store package root {packageBase}: " + exception.Message); }
            }
        }
        return [.. result.Values];
    }

    /// <summary>
    /// Scans Community, plus Community2024 for MSFS 2024, and looks at each package's
    /// SimObjects\Airplanes entries. Diagnostics for skipped entries are only written when the
    /// package, folder or aircraft.cfg mentions "ProSim", which keeps unrelated add-ons out of the
    /// log. I/O, access and JSON errors are handled per entry; any other exception leaves this
    /// method and ends the scan of the current root.
    /// </summary>
    private static void ScanPackageRoot(string packageBase, bool is2024,
        IDictionary<string, AircraftTarget> result, ICollection<string> messages, CancellationToken token)
    {
        var folders = (is2024 ? new[] { "Community", "Community2024" } : new[] { "Community" })
            .Select(name => Path.Combine(packageBase, name)).Where(Directory.Exists).ToArray();
        if (folders.Length == 0) messages.Add("INFO: No Community directory under InstalledPackagesPath: " + packageBase);
        foreach (var folder in folders)
        {
            messages.Add($"INFO: {(is2024 ? "MSFS 2024" : "MSFS 2020")}: inspecting Community directory: " + folder);
            var effectiveFolder = folder;
            // A linked Community folder is replaced by its final path and must pass the ownership
            // check before any of its packages is listed.
            if (IsLinked(folder))
            {
                try
                {
                    effectiveFolder = GetAccessibleDirectoryPath(folder);
                    GsxIntegrationOwnership.CheckPath(effectiveFolder);
                    messages.Add($"INFO: Resolved linked Community directory: " + folder + " -> " + effectiveFolder);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    messages.Add("Cannot inspect configured linked Community directory: " + folder + " — " + exception.Message);
                    continue;
                }
            }
            foreach (var package in Directory.EnumerateDirectories(effectiveFolder))
            {
                token.ThrowIfCancellationRequested();
                var packageIsProSim = Path.GetFileName(package).Contains("prosim", StringComparison.OrdinalIgnoreCase);
                string effectivePackage;
                try
                {
                    // Returns the package path unchanged unless it is a link; a link is replaced
                    // by its resolved target.
                    effectivePackage = ResolveAircraftPackagePath(package);
                    if (!effectivePackage.Equals(package, StringComparison.OrdinalIgnoreCase))
                        messages.Add($"INFO: Resolved linked package: {package} -> {effectivePackage}");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    if (packageIsProSim)
                        messages.Add($"Cannot inspect linked ProSim package: {package} — {exception.Message}");
                    else
                        messages.Add($"INFO: Unusable unrelated package link: {package}");
                    continue;
                }
                var airplanesDirectory = Path.Combine(effectivePackage, "SimObjects", "Airplanes");
                if (!Directory.Exists(airplanesDirectory))
                {
                    if (packageIsProSim) messages.Add($"INFO: Package has no aircraft SimObjects/Airplanes: {package}");
                    continue;
                }
                // A linked Airplanes folder is never followed, even inside a resolved package.
                if (IsLinked(airplanesDirectory))
                {
                    if (packageIsProSim) messages.Add($"Cannot safely inspect linked ProSim SimObjects/Airplanes: {package}");
                    continue;
                }
                foreach (var directory in SafeDirectories(airplanesDirectory))
                {
                    token.ThrowIfCancellationRequested();
                    var config = Path.Combine(directory, "aircraft.cfg");
                    var warnAboutSkippedProSim = packageIsProSim
                        || Path.GetFileName(directory).Contains("prosim", StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        if (IsLinked(directory) || (File.Exists(config) && IsLinked(config)))
                        {
                            if (warnAboutSkippedProSim) messages.Add("Linked aircraft or aircraft.cfg requires manual review: " + config);
                            continue;
                        }
                        if (!File.Exists(config))
                        {
                            if (warnAboutSkippedProSim) messages.Add("INFO: No aircraft.cfg in package entry: " + config);
                            continue;
                        }
                        var text = File.ReadAllText(config);
                        // Once the aircraft.cfg text mentions ProSim, later rejections are also
                        // logged, even when the folder names did not mention it.
                        warnAboutSkippedProSim = warnAboutSkippedProSim
                            || text.Contains("ProSim", StringComparison.OrdinalIgnoreCase);
                        var sections = IniSections.Parse(text);
                        var rejection = ProSimRejectionReason(sections);
                        if (rejection is not null)
                        {
                            if (warnAboutSkippedProSim) messages.Add($"INFO: Aircraft not selected: {config}: {rejection}");
                            continue;
                        }
                        // Manifest and layout checks run only after the aircraft passed the
                        // identity checks; a missing manifest.json raises FileNotFoundException,
                        // which the IOException filter catches.
                        ValidatePackage(effectivePackage);
                        GsxIntegrationOwnership.CheckPath(config);
                        // TryAdd keeps the first root that found this directory, together with its
                        // simulator label.
                        result.TryAdd(Path.GetFullPath(directory), new(directory, config, is2024 ? "MSFS 2024" : "MSFS 2020"));
                        messages.Add("INFO: verified ProSim B738 aircraft: " + directory);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                    {
                        if (warnAboutSkippedProSim) messages.Add($"Cannot inspect ProSim aircraft: {config} — {exception.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves a package link. A relative target is combined with the package's parent folder; for
    /// example, target "..\Store\Pkg" from "C:\Community\Pkg" becomes "C:\Store\Pkg". The result
    /// must be a drive-letter path that exists and passes the ownership check, or an IOException is
    /// thrown.
    /// </summary>
    private static string ResolveAircraftPackagePath(string package)
    {
        if (!IsLinked(package)) return package;
        var target = new DirectoryInfo(package).LinkTarget;
        if (string.IsNullOrWhiteSpace(target)) throw new IOException("Directory link has no readable target: " + package);
        var absolute = Path.GetFullPath(Path.IsPathFullyQualified(target)
            ? target : Path.Combine(Path.GetDirectoryName(package)!, target));
        if (!Regex.IsMatch(absolute, @"^[A-Za-z]:\\")) throw new IOException("Linked aircraft package must target a local drive: " + package);
        if (!Directory.Exists(absolute)) throw new IOException("Linked aircraft package target is unavailable: " + absolute);
        GsxIntegrationOwnership.CheckPath(absolute);
        return absolute;
    }

    /// <summary>
    /// Returns the configured path when it does not exist, when its final path is a WpSystem mount,
    /// or when resolution fails with an IOException. Otherwise it returns the final physical path,
    /// logging it when it differs.
    /// </summary>
    internal static string SelectPackagePath(string configured, string simulator, ICollection<string> messages)
    {
        if (!Directory.Exists(configured)) return configured;
        try
        {
            var physical = GetAccessibleDirectoryPath(configured);
            var preferred = PreferLogicalStorePath(configured, physical);
            if (preferred.Equals(configured, StringComparison.OrdinalIgnoreCase))
            {
                messages.Add($"INFO: {simulator}: physical Store mount not used: {physical}; retaining logical path: {configured}");
                return configured;
            }
            if (!physical.Equals(configured, StringComparison.OrdinalIgnoreCase))
                messages.Add($"INFO: {simulator}: resolved accessible path: " + physical);
            return physical;
        }
        catch (IOException exception)
        {
            messages.Add($"INFO: {simulator}: physical path resolution unavailable ({exception.Message}); retaining logical path: " + configured);
            return configured;
        }
    }

    /// <summary>
    /// For example, physical "D:\WpSystem\&lt;sid&gt;\AppData\Local\Packages\..." keeps the
    /// configured logical path, while any other physical path is preferred over it.
    /// </summary>
    internal static string PreferLogicalStorePath(string configured, string physical)
    {
        return Regex.IsMatch(physical, @"^[A-Za-z]:\\WpSystem\\", RegexOptions.IgnoreCase)
            ? configured : physical;
    }

    /// <summary>
    /// Yields &lt;drive&gt;\WpSystem\&lt;sid&gt;\AppData\Local for each fixed or removable drive
    /// whose Packages folder exists. Results are produced lazily, so drives are probed only as the
    /// caller enumerates.
    /// </summary>
    private static IEnumerable<string> FindStoreProfiles(string? sid)
    {
        if (sid is null) yield break;
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Removable or DriveType.Fixed)) continue;
            var profile = Path.Combine(drive.Name, "WpSystem", sid, "AppData", "Local");
            if (Directory.Exists(Path.Combine(profile, "Packages"))) yield return profile;
        }
    }

    /// <summary>
    /// Yields candidates in a fixed order: the local profile first, then each WpSystem profile,
    /// checking LocalCache before LocalState in each simulator package, and then the two roaming
    /// simulator folders. Only files that exist are yielded, and unreadable Packages folders are
    /// silently skipped.
    /// </summary>
    internal static IEnumerable<string> FindUserCfgFiles(string local, string roaming, IReadOnlyList<string>? storeProfiles = null)
    {
        foreach (var profile in (storeProfiles ?? Array.Empty<string>()).Prepend(local))
        {
            var packages = Path.Combine(profile, "Packages");
            foreach (var package in SafeDirectories(packages))
            {
                var name = Path.GetFileName(package);
                if (!name.StartsWith("Microsoft.FlightSimulator_", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("Microsoft.Limitless_", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var relative in new[] { @"LocalCache\UserCfg.opt", @"LocalState\UserCfg.opt" })
                {
                    var candidate = Path.Combine(package, relative);
                    if (File.Exists(candidate)) yield return candidate;
                }
            }
        }
        // Only include actual simulator profiles below Roaming, never unrelated installer/helper files.
        foreach (var profile in new[] { "Microsoft Flight Simulator", "Microsoft Flight Simulator 2024" })
        {
            var candidate = Path.Combine(roaming, profile, "UserCfg.opt");
            if (File.Exists(candidate)) yield return candidate;
        }
    }

    /// <summary>
    /// Maps a Store alias to a physical cache. Example: cfg
    /// "&lt;local&gt;\Packages\P\LocalCache\UserCfg.opt" with configured
    /// "&lt;local&gt;\Packages\P\LocalCache\Packages" gives cache "...\P\LocalCache" and package
    /// name P. A WpSystem cache counts only when it holds both UserCfg.opt and Packages. The
    /// configured path is kept unless the logical Packages folder is missing. When it is missing,
    /// the result is the single physical cache's Packages folder, provided the cfg was read from
    /// that cache; otherwise an IOException is thrown.
    /// </summary>
    internal static string ResolveStorePackageBase(string cfg, string configured, string local, IReadOnlyList<string> storeProfiles)
    {
        var cache = Path.GetDirectoryName(Path.GetFullPath(cfg));
        var logicalProfile = cache is null ? null : Path.GetDirectoryName(cache);
        if (logicalProfile is null) return configured;
        var packageName = Path.GetFileName(logicalProfile);
        if (!packageName.StartsWith("Microsoft.Limitless_", StringComparison.OrdinalIgnoreCase)
            && !packageName.StartsWith("Microsoft.FlightSimulator_", StringComparison.OrdinalIgnoreCase)) return configured;
        // Only a cfg stored directly in LocalCache is remapped; a LocalState cfg keeps its
        // configured path.
        if (!Path.GetFileName(cache).Equals("LocalCache", StringComparison.OrdinalIgnoreCase)) return configured;

        var logicalCache = Path.Combine(local, "Packages", packageName, "LocalCache");
        var logicalPackages = Path.Combine(logicalCache, "Packages");
        if (!Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured))
                .Equals(logicalPackages, StringComparison.OrdinalIgnoreCase)) return configured;
        var trustedPhysicalCaches = storeProfiles
            .Select(profile => Path.Combine(profile, "Packages", packageName, "LocalCache"))
            .Where(physicalCache => File.Exists(Path.Combine(physicalCache, "UserCfg.opt"))
                && Directory.Exists(Path.Combine(physicalCache, "Packages"))).ToArray();
        if (trustedPhysicalCaches.Length == 0) return configured;
        if (!cache.Equals(logicalCache, StringComparison.OrdinalIgnoreCase)
            && !trustedPhysicalCaches.Contains(cache, StringComparer.OrdinalIgnoreCase)) return configured;

        if (Directory.Exists(logicalPackages)) return configured;
        // Reached only when the logical Packages folder is missing. A cfg read from the logical
        // cache itself, or more than one physical cache, also throws here.
        if (trustedPhysicalCaches.Length != 1 || !cache.Equals(trustedPhysicalCaches[0], StringComparison.OrdinalIgnoreCase))
            throw new IOException("Ambiguous Store package alias: " + logicalPackages);
        return Path.Combine(trustedPhysicalCaches[0], "Packages");
    }

    /// <summary>
    /// Opens the directory with no access rights; FILE_FLAG_BACKUP_SEMANTICS is what lets
    /// CreateFile return a handle for a directory. GetFinalPathNameByHandle then follows junctions
    /// and mounts to the real path. With flags 0 the result carries a "\\?\" prefix, which is
    /// stripped: "\\?\D:\Games\Packages" becomes "D:\Games\Packages". UNC and volume-GUID results
    /// fail the pattern and throw.
    /// </summary>
    internal static string GetAccessibleDirectoryPath(string path)
    {
        using var directory = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, 0,
            FileMode.Open, FileFlagBackupSemantics, 0);
        if (directory.IsInvalid) throw DirectoryResolutionError(path);
        var finalPath = new StringBuilder(32_768);
        var length = GetFinalPathNameByHandle(directory, finalPath, (uint)finalPath.Capacity, 0);
        // A return value of zero means failure, and a value not below the capacity means the
        // buffer was too small; both become an IOException.
        if (length == 0 || length >= finalPath.Capacity) throw DirectoryResolutionError(path);
        var value = finalPath.ToString();
        if (!Regex.IsMatch(value, @"^\\\\\?\\[a-zA-Z]:\\")) throw new IOException("Expected a local Windows package directory: " + path);
        return value[4..];
    }

    /// <summary>
    /// GetLastWin32Error is meaningful here because both imports set SetLastError.
    /// </summary>
    private static IOException DirectoryResolutionError(string path) =>
        new("Cannot resolve configured directory " + path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

    private const uint FileFlagBackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, FileShare share,
        nint security, FileMode disposition, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

    /// <summary>
    /// The manifest must parse as a JSON object and layout.json must exist. Malformed JSON raises
    /// JsonException, and a missing manifest raises FileNotFoundException from ReadAllText.
    /// </summary>
    private static void ValidatePackage(string package)
    {
        var manifest = Path.Combine(package, "manifest.json");
        var layout = Path.Combine(package, "layout.json");
        GsxIntegrationOwnership.CheckPath(manifest);
        GsxIntegrationOwnership.CheckPath(layout);
        using var document = JsonDocument.Parse(File.ReadAllText(manifest));
        if (document.RootElement.ValueKind is not JsonValueKind.Object || !File.Exists(layout))
            throw new IOException("Invalid package manifest or missing layout.json: " + package);
    }

    /// <summary>
    /// Returns null when the aircraft is accepted, otherwise the first failing reason. Example: an
    /// [fltsim.0] with title "ProSim 737-800" and ui_createdby "ProSim-AR" passes. The title
    /// "ProSimulator" fails, because "ProSim" must be followed by a space, hyphen, underscore or
    /// the end of the text.
    /// </summary>
    private static string? ProSimRejectionReason(Dictionary<string, Dictionary<string, string>> sections)
    {
        // A livery or modified aircraft inherits GSX behaviour from a base_container. Such a livery must not
        // receive ProSim-specific GSX configuration merely because its base aircraft is ProSim.
        if (sections.Values.Any(section => section.TryGetValue("base_container", out var reference)
            && !string.IsNullOrWhiteSpace(reference)))
            return "Livery or inherited aircraft (base_container).";
        if (!sections.TryGetValue("general", out var gen)
            || !gen.TryGetValue("icao_type_designator", out var icao)
            || !icao.Equals("B738", StringComparison.OrdinalIgnoreCase))
            return "Expected icao_type_designator=B738 in [GENERAL].";
        if (!sections.Any(x => Regex.IsMatch(x.Key, @"^fltsim\.\d+$", RegexOptions.IgnoreCase)
            && x.Value.TryGetValue("title", out var title)
            && Regex.IsMatch(title, @"^ProSim(?:[-_ ]|$)", RegexOptions.IgnoreCase)
            && x.Value.TryGetValue("ui_createdby", out var createdBy)
            && Regex.IsMatch(createdBy, @"^ProSim(?:[-_ ]AR)?$", RegexOptions.IgnoreCase)))
            return "No [FLTSIM.N] section has both a ProSim title and a ProSim ui_createdby.";
        return null;
    }

    /// <summary>
    /// Returns true when gsx.cfg is absent, has no [aircraft] section or no icaotype, or has
    /// icaotype B738. Any read or parse failure returns false, so the directory is refused.
    /// </summary>
    private static bool IsB738Profile(string path)
    {
        var cfg = Path.Combine(path, "gsx.cfg");
        if (!File.Exists(cfg)) return true;
        try
        {
            var sections = IniSections.Parse(File.ReadAllText(cfg));
            return !sections.TryGetValue("aircraft", out var aircraft)
                || !aircraft.TryGetValue("icaotype", out var icao) || icao.Equals("B738", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true only when at least one file was written. Links and read-only files are refused
    /// before anything is read. Each mutation carries the content read here as its expected value,
    /// or null when the file is absent.
    /// </summary>
    private bool ApplyTarget(string directory, string kind)
    {
        GsxIntegrationOwnership.CheckPath(directory);
        if (IsLinked(directory)) throw new IOException("Directory is a symbolic link or junction.");
        var cfg = Path.Combine(directory, "gsx.cfg");
        var handler = Path.Combine(directory, "gsx_handler.py");
        CheckWritableFile(cfg);
        CheckWritableFile(handler);
        if (!IsB738Profile(directory)) throw new InvalidDataException("A GSX configuration for another aircraft type is present.");

        var currentCfg = File.Exists(cfg) ? ReadUtf8(cfg) : null;
        var currentHandler = File.Exists(handler) ? ReadUtf8(handler) : null;
        // An existing gsx.cfg is merged so the owner's other sections survive; a missing one
        // receives the whole template.
        var updatedCfg = currentCfg is null ? cfgPayload : MergeConfiguration(currentCfg, cfgPayload);
        var mutations = new List<(string Path, string? Expected, string Replacement)>();
        if (currentCfg != updatedCfg) mutations.Add((cfg, currentCfg, updatedCfg));
        if (currentHandler != handlerPayload) mutations.Add((handler, currentHandler, handlerPayload));

        // When both files already match the payloads nothing is written, and the aircraft is not
        // counted as repaired.
        if (mutations.Count == 0) return false;
        new GsxIntegrationOwnership(localDataRoot).Apply([.. mutations.Select(x =>
            new GsxFileMutation(x.Path, x.Expected, x.Replacement))]);
        return true;
    }

    private static void CheckWritableFile(string path)
    {
        if (!File.Exists(path)) return;
        // An absent file passes, since it will be created; a read-only flag or a reparse point
        // throws.
        if ((File.GetAttributes(path) & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Refusing to modify a linked or read-only file: " + path);
    }

    /// <summary>
    /// The decoder throws on invalid UTF-8, so a damaged file fails this aircraft instead of being
    /// compared with replaced characters. A byte-order mark, if present, selects the encoding.
    /// </summary>
    private static string ReadUtf8(string path)
    {
        using var reader = new StreamReader(path, new UTF8Encoding(false, true), true);
        return reader.ReadToEnd();
    }

    private static bool IsLinked(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Any failure, including a missing or inaccessible folder, yields an empty list, so callers
    /// treat an unreadable folder as empty.
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// The resource name is the fixed prefix plus the file name; a missing resource throws
    /// FileNotFoundException.
    /// </summary>
    private static string ReadResource(string filename)
    {
        using var stream = typeof(GsxIntegrationService).Assembly
            .GetManifestResourceStream("ProSimGsxBridge.Tray.Integration." + filename)
            ?? throw new FileNotFoundException("Missing embedded integration resource: " + filename);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Applies requested GSX.cfg overrides while retaining the owner's unrelated sections and comments.
    /// Known requested keys are replaced or inserted; missing requested sections are appended; every
    /// existing remove entry in a door section is set to 0.
    /// </summary>
    public static string MergeConfiguration(string current, string template)
    {
        // The line ending style and the final newline of the current text are kept. Example:
        // "a\r\nb\r\n" splits into ["a","b",""], the trailing empty item is dropped, and the
        // output is rejoined as "a\r\nb\r\n".
        var newline = current.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var finalNewline = current.EndsWith("\n", StringComparison.Ordinal);
        var lines = current.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        if (finalNewline) lines.RemoveAt(lines.Count - 1);
        // Every section named below must exist in the template, or the indexer throws
        // KeyNotFoundException.
        var requested = ParseSectionLines(template);

        foreach (var section in new[] { "aircraft" }.Concat(DoorSections))
        {
            var bounds = GetSectionBounds(lines, section);
            if (bounds is null)
            {
                // A missing section is appended whole, after one blank separator line if the text
                // does not already end with one.
                if (lines.Count > 0 && lines[^1].Length > 0) lines.Add("");
                lines.AddRange(requested[section]);
                continue;
            }
            var keys = section == "aircraft" ? new[] { "icaotype" } : new[] { "code", "name" };
            var parsedRequested = IniSections.Parse(string.Join("\n", requested[section]))[section];
            var (start, end) = bounds.Value;
            foreach (var key in keys)
            {
                var value = parsedRequested[key];
                // Indices are taken between the header and the next header; end is exclusive.
                var occurrences = Enumerable.Range(start + 1, end - start - 1)
                    .Where(i => Regex.IsMatch(lines[i], @"^\s*" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase)).ToArray();
                // Inserting at end places the key just before the next header, or at the end of
                // the text; end is then advanced so the section bounds stay valid.
                if (occurrences.Length == 0) lines.Insert(end++, key + " = " + value);
                else
                {
                    lines[occurrences[0]] = key + " = " + value;
                    // Later duplicates are removed from the back so earlier indices stay valid,
                    // and end shrinks by one for each removal.
                    foreach (var index in occurrences.Skip(1).Reverse()) { lines.RemoveAt(index); end--; }
                }
            }
            if (section != "aircraft")
            {
                // In door sections, every existing remove line becomes "remove = 0", including
                // ones that already held 0; no remove line is added where none exists.
                for (var i = start + 1; i < end; i++)
                    if (Regex.IsMatch(lines[i], @"^\s*remove\s*=", RegexOptions.IgnoreCase))
                        lines[i] = "remove = 0";
            }
        }
        return string.Join(newline, lines) + (finalNewline ? newline : "");
    }

    /// <summary>
    /// Groups template lines by section header, with each list starting with its header line. Lines
    /// before the first header are dropped. A repeated section name throws, because Dictionary.Add
    /// rejects duplicate keys.
    /// </summary>
    private static Dictionary<string, List<string>> ParseSectionLines(string text)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? active = null;
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var header = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*$");
            if (header.Success) { active = []; result.Add(header.Groups[1].Value.Trim(), active); }
            active?.Add(line);
        }
        return result;
    }

    /// <summary>
    /// Returns the first header matching the name, compared without letter case, and the index of
    /// the next header or the line count. Returns null when the section is absent.
    /// </summary>
    private static (int Start, int End)? GetSectionBounds(IReadOnlyList<string> lines, string section)
    {
        for (var start = 0; start < lines.Count; start++)
        {
            var header = Regex.Match(lines[start], @"^\s*\[([^\]]+)\]\s*$");
            if (!header.Success || !header.Groups[1].Value.Trim().Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
            var end = start + 1;
            while (end < lines.Count && !Regex.IsMatch(lines[end], @"^\s*\[[^\]]+\]\s*$")) end++;
            return (start, end);
        }
        return null;
    }
}
