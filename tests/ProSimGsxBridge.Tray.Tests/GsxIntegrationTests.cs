/*
 * Builds temporary simulator folder trees and checks three things: how GsxIntegrationService picks
 * aircraft and writes gsx.cfg and gsx_handler.py, how GsxIntegrationOwnership records those writes
 * and reverts them, and how the merge and the INI parser treat existing files. Check finds
 * packages through the InstalledPackagesPath line of each UserCfg.opt. Aircraft places each
 * aircraft under a Community package holding manifest.json and layout.json. Uninstall works only
 * from the record that an earlier Check or Apply left in LocalData.
 */
namespace ProSimGsxBridge.Tray.Tests;

public sealed class GsxIntegrationTests
{
    /// <summary>
    /// Meets every identity rule: B738 in [GENERAL] and one [FLTSIM.0] with both title and
    /// ui_createdby naming ProSim. The tests change one part at a time to trigger each refusal.
    /// </summary>
    private const string ProSimCfg = "[GENERAL]\nicao_type_designator = B738\n[FLTSIM.0]\ntitle = ProSim 737-800\nui_createdby = ProSim\n";

    /// <summary>
    /// MSFS's files as a run makes them: a roaming UserCfg.opt and a Store-style one, each naming a
    /// package folder with a Community folder.
    /// </summary>
    private sealed class Layout
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("gsx-test-").FullName;
        public string AppData => Path.Combine(Root, "Roaming");
        public string LocalAppData => Path.Combine(Root, "Local");
        public string LocalData => Path.Combine(Root, "BridgeData");
        public string RoamingPackages => Path.Combine(Root, "Packages2020");
        public string StorePackages => Path.Combine(LocalAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "Packages");
        /// <summary>
        /// Every UserCfg.opt written here; the list is handed to the service as the files to read
        /// package paths from.
        /// </summary>
        private readonly List<string> userCfgs = [];

        public Layout()
        {
            // One roaming file and one file beside the package-local Packages folder, each naming
            // its own packages root, so Check has to follow both.
            UserCfg(Path.Combine(AppData, "Microsoft Flight Simulator", "UserCfg.opt"), RoamingPackages);
            UserCfg(Path.Combine(Path.GetDirectoryName(StorePackages)!, "UserCfg.opt"), StorePackages);
        }

        private void UserCfg(string path, string packages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The path is written in quotes, so a temporary path with spaces still parses.
            File.WriteAllText(path, $"Version 1\nInstalledPackagesPath \"{packages}\"\n");
            userCfgs.Add(path);
        }

        /// <summary>
        /// Returns the aircraft folder, where Check writes its files; gsxCfg lets a test place an
        /// existing gsx.cfg there first.
        /// </summary>
        public string Aircraft(string packages, string package, string name, string aircraftCfg, string? gsxCfg = null)
        {
            var folder = Path.Combine(packages, "Community", package);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), "{}");
            File.WriteAllText(Path.Combine(folder, "layout.json"), "{}");
            var aircraft = Path.Combine(folder, "SimObjects", "Airplanes", name);
            Directory.CreateDirectory(aircraft);
            File.WriteAllText(Path.Combine(aircraft, "aircraft.cfg"), aircraftCfg);
            if (gsxCfg is not null) File.WriteAllText(Path.Combine(aircraft, "gsx.cfg"), gsxCfg);
            return aircraft;
        }

        /// <summary>
        /// One call both checks and repairs; the report carries counts, a user summary and
        /// diagnostics.
        /// </summary>
        public GsxIntegrationReport Check() => new GsxIntegrationService(AppData, userCfgs, null, null, LocalData, LocalAppData).CheckAndRepair();

        /// <summary>
        /// A new ownership object over the same LocalData, so Uninstall depends only on what was
        /// recorded on disk.
        /// </summary>
        public GsxUninstallReport Uninstall() => new GsxIntegrationOwnership(LocalData).Uninstall();
    }

    [Fact]
    public void CheckInstallsIntoVerifiedAircraftOnceAndLeavesOthersAlone()
    {
        var layout = new Layout();
        var installed = layout.Aircraft(layout.RoamingPackages, "prosim-b738", "ProSim_B738", ProSimCfg);
        var store = layout.Aircraft(layout.StorePackages, "prosim-b738-store", "ProSim_Store", ProSimCfg);
        // Already has a gsx.cfg for A320, so it is left alone although its aircraft.cfg qualifies.
        var otherType = layout.Aircraft(layout.RoamingPackages, "prosim-b738-a320", "ProSim_A320Profile", ProSimCfg, "[aircraft]\nicaotype = A320\n");
        // base_container marks a livery or inherited aircraft, which is refused.
        layout.Aircraft(layout.RoamingPackages, "prosim-livery", "ProSim_Livery", ProSimCfg + "[VARIATION]\nbase_container = ..\\ProSim_B738\n");
        layout.Aircraft(layout.RoamingPackages, "prosim-a320", "ProSim_A320", ProSimCfg.Replace("B738", "A320"));
        // Title and creator name another studio, so no [FLTSIM.N] section qualifies.
        layout.Aircraft(layout.RoamingPackages, "other-b738", "Other_B738", ProSimCfg.Replace("title = ProSim 737-800", "title = Other 737 for ProSim panels").Replace("ui_createdby = ProSim", "ui_createdby = Other Studio"));

        var report = layout.Check();
        // AircraftCount is 3 of the six folders, yet only the two B738 locations are changed.
        Assert.Equal((3, 2), (report.AircraftCount, report.ChangedLocations));
        Assert.Contains("• MSFS 2020 — ProSim_B738", report.UserSummary);
        Assert.Contains("• MSFS 2020 — ProSim_Store", report.UserSummary);
        foreach (var folder in new[] { installed, store })
        {
            Assert.Contains("icaotype = B738", File.ReadAllText(Path.Combine(folder, "gsx.cfg")));
            Assert.Contains("def toggle_door", File.ReadAllText(Path.Combine(folder, "gsx_handler.py")));
        }
        Assert.Equal("[aircraft]\nicaotype = A320\n", File.ReadAllText(Path.Combine(otherType, "gsx.cfg")));
        Assert.False(File.Exists(Path.Combine(otherType, "gsx_handler.py")));
        // Diagnostics end with the reason, so EndsWith matches whatever precedes it.
        foreach (var reason in new[] { "A GSX configuration for another aircraft type is present.", "Livery or inherited aircraft (base_container).",
                     "Expected icao_type_designator=B738 in [GENERAL].", "No [FLTSIM.N] section has both a ProSim title and a ProSim ui_createdby." })
            Assert.Contains(report.Diagnostics, message => message.EndsWith(reason, StringComparison.Ordinal));

        // A second Check changes nothing and leaves gsx.cfg untouched, as its unchanged write time
        // shows.
        var written = File.GetLastWriteTimeUtc(Path.Combine(installed, "gsx.cfg"));
        Assert.Equal(0, layout.Check().ChangedLocations);
        Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(installed, "gsx.cfg")));
    }

    [Fact]
    public void ExistingConfigurationIsMergedAndUninstallRestoresIt()
    {
        var layout = new Layout();
        // A CRLF file with a comment, an exit1 section the merge overrides, and a custom section
        // that must survive.
        const string original = "; owner's profile\r\n[aircraft]\r\nicaotype = B738\r\n[exit1]\r\nname = Main door\r\nremove = 1\r\n[custom]\r\nkeep = yes\r\n";
        var aircraft = layout.Aircraft(layout.RoamingPackages, "prosim-b738", "ProSim_B738", ProSimCfg, original);
        Assert.Equal(1, layout.Check().ChangedLocations);
        var merged = File.ReadAllText(Path.Combine(aircraft, "gsx.cfg"));
        // The merge keeps the comment, line endings and order, replaces name and remove in exit1,
        // adds a code line, and leaves [custom] intact.
        Assert.StartsWith("; owner's profile\r\n[aircraft]\r\nicaotype = B738\r\n[exit1]\r\nname = Forward left passenger door\r\nremove = 0\r\ncode = gsx_handler.toggle_door(\"exit1\")\r\n[custom]\r\nkeep = yes\r\n", merged);
        // Door sections missing from the original are appended after it.
        Assert.Contains("[cargo2]\r\nname = Aft cargo door\r\n", merged);

        // Two files are reverted: gsx.cfg goes back to the exact original text, and the created
        // gsx_handler.py is deleted.
        Assert.Equal("Reverted 2 GSX integration files.", layout.Uninstall().Summary);
        Assert.Equal(original, File.ReadAllText(Path.Combine(aircraft, "gsx.cfg")));
        Assert.False(File.Exists(Path.Combine(aircraft, "gsx_handler.py")));
    }

    [Fact]
    public void UninstallKeepsAndListsAFileTheUserEdited()
    {
        var layout = new Layout();
        var aircraft = layout.Aircraft(layout.RoamingPackages, "prosim-b738", "ProSim_B738", ProSimCfg);
        layout.Check();
        var handler = Path.Combine(aircraft, "gsx_handler.py");
        // The handler now differs from what Check wrote, so Uninstall keeps it and lists its full
        // path, while the unchanged gsx.cfg that Check created is deleted.
        File.AppendAllText(handler, "# mine\n");
        Assert.Equal($"Reverted 1 GSX integration files.\nUser-modified files preserved:\n{Path.GetFullPath(handler)}", layout.Uninstall().Summary);
        Assert.EndsWith("# mine\n", File.ReadAllText(handler));
        Assert.False(File.Exists(Path.Combine(aircraft, "gsx.cfg")));
    }

    [Fact]
    public void MergeKeepsCrlfRemovesDuplicatesAndAppendsMissingSections()
    {
        // An LF template with six door sections, each with name before code.
        var template = "[aircraft]\nicaotype = B738\n" + string.Concat(new[] { "exit1", "exit4", "service1", "service2", "cargo1", "cargo2" }.Select(door => $"\n[{door}]\nname = {door} door\ncode = open({door})\n"));
        // The existing file is CRLF, names A320, and has two code keys in exit1 that differ only
        // in case.
        var merged = GsxIntegrationService.MergeConfiguration("[aircraft]\r\nicaotype = A320\r\n[exit1]\r\ncode = old\r\nCODE = older\r\n", template);
        // Keys match case-insensitively: both old code lines become one line where the first
        // stood, and the missing name key follows it.
        Assert.StartsWith("[aircraft]\r\nicaotype = B738\r\n[exit1]\r\ncode = open(exit1)\r\nname = exit1 door\r\n\r\n[exit4]\r\n", merged);
        Assert.DoesNotContain("old", merged);
        // Every newline in the output belongs to a CRLF, including lines taken from the LF
        // template.
        Assert.DoesNotContain("\n", merged.Replace("\r\n", ""));
        Assert.EndsWith("[cargo2]\r\nname = cargo2 door\r\ncode = open(cargo2)\r\n\r\n", merged);
        // Splitting on [exit4] gives two parts, so the section appears exactly once.
        Assert.Equal(2, merged.Split("[exit4]").Length);
    }

    [Fact]
    public void ApplyRollsBackWhenATargetChangedAndBacksUpSameNamedFilesApart()
    {
        var root = Directory.CreateTempSubdirectory("gsx-apply-").FullName;
        var created = Path.Combine(root, "a", "gsx.cfg");
        var changed = Path.Combine(root, "b", "gsx.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(created)!);
        Directory.CreateDirectory(Path.GetDirectoryName(changed)!);
        File.WriteAllText(changed, "edited meanwhile");
        var ownership = new GsxIntegrationOwnership(Path.Combine(root, "data"));
        // The second target no longer holds its expected previous text "as read", so Apply throws
        // IOException. It leaves no trace of the first file and writes no ownership record.
        Assert.Throws<IOException>(() => ownership.Apply([new GsxFileMutation(created, null, "new"), new GsxFileMutation(changed, "as read", "new")]));
        Assert.False(File.Exists(created));
        Assert.Equal("edited meanwhile", File.ReadAllText(changed));
        Assert.False(File.Exists(Path.Combine(root, "data", "gsx-integration-ownership.json")));

        // Two existing gsx.cfg files in one change list keep separate backups.
        File.WriteAllText(created, "first");
        // Both targets are named gsx.cfg in different folders; Uninstall restores each one from
        // its own backup.
        ownership.Apply([new GsxFileMutation(created, "first", "new"), new GsxFileMutation(changed, "edited meanwhile", "new")]);
        Assert.Equal("new", File.ReadAllText(changed));
        Assert.Equal("Reverted 2 GSX integration files.", ownership.Uninstall().Summary);
        Assert.Equal(("first", "edited meanwhile"), (File.ReadAllText(created), File.ReadAllText(changed)));
    }

    [Fact]
    public void IniSectionsParseHeadersKeysAndComments()
    {
        // Lines before any header are dropped, and text after ] is ignored. Quotes are stripped
        // and keys are case-insensitive. A ; inside a value stays, " ;" starts a comment, and
        // full-line comments are skipped. A header repeated in other case merges into one section,
        // where the later key wins.
        var sections = IniSections.Parse("early = ignored\r\n[General] ; note\r\nA = \"quoted\"\r\nb=c;d\r\nc = e ;comment\r\n; x = y\r\n[general]\r\nA = again\r\n");
        var general = Assert.Single(sections).Value;
        Assert.Equal(("again", "c;d", "e"), (general["a"], general["B"], general["c"]));
        Assert.False(general.ContainsKey("x"));
        Assert.False(general.ContainsKey("early"));
    }
}
