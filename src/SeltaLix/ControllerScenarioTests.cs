/*
 * Exercises release pinning, archive-configuration matching, archive leasing, offline candidate
 * selection and a full online install-and-repair run through three static test classes. Each has a
 * Run entry point that throws on the first failed expectation. MultiTreControllerTests builds a
 * two-archive release in memory and checks that pins are detached snapshots, that configuration
 * matching demands exact membership and priority, and that leases block deletion and refuse
 * changed content. OfflineIdentityTests feeds SelectOfflineCandidate scripted engine results.
 * OnlineRepairTests needs Windows and an environment switch, installs a real client into a temp
 * folder, drives Setup saves, resolution changes and executable patching, and checks that player
 * files survive.
 */
using System.Text;

namespace SeltaLix;

static class MultiTreControllerTests
{
    /// <summary>
    /// Throws a plain Exception, which Reject does not catch, so a failed expectation inside a
    /// Reject lambda surfaces as a failure instead of being counted as a refusal.
    /// </summary>
    static void Need(bool good)
    {
        if (!good) throw new Exception("MULTI_TRE_CONTROLLER_TEST");
    }
    /// <summary>
    /// Passes only when the action throws InvalidOperationException, IOException or
    /// OperationCanceledException. IOException covers sharing violations from deleting a leased
    /// file, and OperationCanceledException covers a canceled token. Any other exception
    /// propagates, and a normal return throws MULTI_TRE_NOT_REFUSED.
    /// </summary>
    static void Reject(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is InvalidOperationException or System.IO.IOException or OperationCanceledException)
        {
            return;
        }
        throw new Exception("MULTI_TRE_NOT_REFUSED");
    }

    internal static void Run()
    {
        var baseFile = ArchiveFile("base", LantaBex.Core.Hash([1, 2, 3]), 3);
        var module = ArchiveFile("probe", LantaBex.Core.Hash([4, 5]), 2);
        // A local function rather than a shared instance, so each negative case below mutates its
        // own Release with fresh Files and LoadOrder arrays.
        LantaBex.Release release() => new()
        {
            IsSet = true,
            ManifestSha = new string('a', 64),
            Files = [baseFile, module],
            LoadOrder = [baseFile.Name, module.Name]
        };
        var release1 = release();
        var pins = ReleasePins.Snapshot(release1);
        Need(pins.Files.Length == 2 && pins.TotalSize == 5);
        // Editing the release after the snapshot must leave the pins unchanged: Files[0] still
        // names the base archive.
        release1.LoadOrder[0] = module.Name;
        Need(pins.Files[0].Name == baseFile.Name);
        // The mutated load order now names the module twice and omits the base, which Snapshot
        // must refuse.
        Reject(() => ReleasePins.Snapshot(release1));
        var duplicate = release();
        // The same entry listed twice in Files must be refused.
        duplicate.Files = [baseFile, baseFile];
        Reject(() => ReleasePins.Snapshot(duplicate));
        var incomplete = release();
        // A load order that leaves out a listed file must be refused.
        incomplete.LoadOrder = [baseFile.Name];
        Reject(() => ReleasePins.Snapshot(incomplete));
        var gunslinger = release();
        // A second file that reuses the module's hash under a different name must be refused.
        gunslinger.Files = [baseFile, ArchiveFile("gunslinger", module.Sha, 2)];
        Reject(() => ReleasePins.Snapshot(gunslinger));
        var malformed = release();
        malformed.Files = [baseFile, ArchiveFile("bad", new string('0', 64), 2)];
        Reject(() => ReleasePins.Snapshot(malformed));

        // The highest priority is 27 and the two archives sit at 26 and 27, base first. The
        // negative cases below each alter one aspect of this text.
        const string section = "[SharedFile]\nmaxSearchPriority=27\n";
        var configured = section +
            $"searchTree_00_26={baseFile.Name}\n" +
            $"searchTree_00_27={module.Name}\n";
        Need(Controller.MatchesArchiveConfiguration(configured, release()));
        // The replacement touches only the maxSearchPriority line, because the entry keys contain
        // "_27=" rather than "=27".
        Need(!Controller.MatchesArchiveConfiguration(
            configured.Replace("=27", "=26"), release()));
        // Any entry beyond the release's files fails the match, even above the declared maximum.
        Need(!Controller.MatchesArchiveConfiguration(
            configured + "searchTree_00_28=extra.tre\n", release()));
        // A repeated key for the same priority fails the match.
        Need(!Controller.MatchesArchiveConfiguration(
            configured + $"searchTree_00_27={module.Name}\n", release()));
        // Moving the module to 28 leaves 27 empty and exceeds the maximum of 27, so the match
        // fails.
        Need(!Controller.MatchesArchiveConfiguration(
            configured.Replace("searchTree_00_27", "searchTree_00_28"), release()));
        // The entries count only under the [SharedFile] section.
        Need(!Controller.MatchesArchiveConfiguration(
            configured.Replace("[SharedFile]", "[Other]"), release()));
        // Any .include directive makes the configuration a mismatch.
        Need(!Controller.MatchesArchiveConfiguration(
            configured + ".include other.cfg\n", release()));
        // A single-archive release described by its own Name, Sha, Key and Size instead of a Files
        // list. The two-archive text must not match it, while a lone entry at 26 with maximum 26
        // must.
        var baseOnly = new LantaBex.Release
        {
            ManifestSha = new string('b', 64),
            Name = baseFile.Name,
            Sha = LantaBex.Core.Hash([1, 2, 3]),
            Key = baseFile.Key,
            Size = 3
        };
        Need(!Controller.MatchesArchiveConfiguration(configured, baseOnly));
        Need(Controller.MatchesArchiveConfiguration(
            "[SharedFile]\nmaxSearchPriority=26\n" +
            $"searchTree_00_26={baseFile.Name}\n", baseOnly));

        // A unique folder per run, removed recursively in the finally block even when the
        // non-Windows branch returns early.
        var root = Path.Combine(Path.GetTempPath(),
            "GarteNix-MultiTre-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // The token is canceled before the call, so LeaseArchives must refuse at once. This
            // runs before the platform check and therefore on every OS.
            using var cancel = new CancellationTokenSource();
            cancel.Cancel();
            Reject(() =>
            {
                using var _ = LaunchSafety.LeaseArchives(root, pins, cancel.Token);
            });
            if (Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP multi-TRE controller: archive leases need a Windows drive path"); return; }
            // Files are written under the path returned by AdmitRoot, and that path is used for
            // every lease.
            var rootName = LaunchSafety.AdmitRoot(root);
            File.WriteAllBytes(Path.Combine(rootName, baseFile.Name), [1, 2, 3]);
            File.WriteAllBytes(Path.Combine(rootName, module.Name), [4, 5]);
            // While the leases are held, deleting any pinned file must fail for every file in the
            // pin set.
            using (var leases = LaunchSafety.LeaseArchives(rootName, pins))
                foreach (var pin in pins.Files)
                    Reject(() => File.Delete(Path.Combine(rootName, pin.Name)));
            // The module keeps its size of 2 but gets new bytes, so the next lease must detect the
            // hash mismatch and refuse.
            File.WriteAllBytes(Path.Combine(rootName, module.Name), [9, 9]);
            Reject(() =>
            {
                using var _ = LaunchSafety.LeaseArchives(rootName, pins);
            });
            // Opening the base archive with FileShare.None succeeds only if the failed lease
            // released the handle it took on the base before refusing the module. The length check
            // confirms the base was not altered.
            using (var stream = new FileStream(Path.Combine(rootName, baseFile.Name),
                FileMode.Open, FileAccess.Write, FileShare.None))
                Need(stream.Length == 3);
        }
        finally
        {
            Directory.Delete(root, true);
        }
        Console.WriteLine("PASS multi-TRE controller: full snapshots, exact offline membership/order, every-file launch leases and partial-failure cleanup");
    }
    /// <summary>
    /// Derives the name from the label and the first 12 hash characters, and places the key under
    /// objects/&lt;full hash&gt;/. For example, the label probe yields lab_custom_probe_&lt;12
    /// chars&gt;.tre.
    /// </summary>
    internal static LantaBex.ArchiveEntry ArchiveFile(string label, string sha,
        long size) => new()
    {
        Name = "lab_custom_" + label + "_" + sha[..12] + ".tre",
        Sha = sha,
        Key = "objects/" + sha + "/lab_custom_" + label + "_" + sha[..12] + ".tre",
        Size = size
    };
}

static class OfflineIdentityTests
{
    /// <summary>
    /// Four distinct 64-character identities: A, B and C act as manifest hashes, and Config acts as
    /// the configuration identity reported by an active engine.
    /// </summary>
    static readonly string A = new('a', 64), B = new('b', 64), C = new('c', 64),
        Config = new('d', 64);
    static Controller.Catalog Item(string hash) => new()
    {
        Channel = new LantaBex.ApprovedChannel { ManifestSha = hash }
    };
    static Controller.EngineResult Active(string installed, string config) =>
        Controller.ParseEngineResult(20,
            "EHGEN1|ACTIVE|" + installed + "|" + config + "\n");
    static Controller.EngineResult NotInstalled(string installed, string desired) =>
        Controller.ParseEngineResult(53,
            "EHGEN1|NOT_INSTALLED|" + installed + "|" + desired + "\n");
    static void Need(bool value)
    {
        if (!value) throw new Exception("OFFLINE_IDENTITY_TEST");
    }
    /// <summary>
    /// Accepts only InvalidOperationException. Any other exception type fails the test.
    /// </summary>
    static void Reject(Action action)
    {
        try { action(); }
        catch (InvalidOperationException) { return; }
        throw new Exception("OFFLINE_IDENTITY_ACCEPTED");
    }

    internal static void Run()
    {
        var old = Item(A);
        var current = Item(C);
        var calls = 0;
        // The old item reports C installed and A desired, and the current item reports C active
        // with Config. Selection must return the current item, mark it Offline, probe both items
        // (calls == 2) and leave old unflagged.
        Controller.Catalog? selected = Controller.SelectOfflineCandidate(
            [old, current], Config,
            item => { calls++; return item == old ? NotInstalled(C, A) : Active(C, Config); });
        Need(ReferenceEquals(selected, current) && selected.Offline && calls == 2 && !old.Offline);
        var newer = Item(B);
        // An item whose engine reports B only as desired is skipped, so a newer manifest does not
        // win over the active one.
        selected = Controller.SelectOfflineCandidate(
            [newer, current], Config,
            item => item == newer ? NotInstalled(C, B) : Active(C, Config));
        Need(ReferenceEquals(selected, current));
        // The result does not depend on candidate order.
        selected = Controller.SelectOfflineCandidate(
            [current, old], Config,
            item => item == old ? NotInstalled(C, A) : Active(C, Config));
        Need(ReferenceEquals(selected, current));

        // No candidate reports ACTIVE, so selection is refused.
        Reject(() => Controller.SelectOfflineCandidate([old], Config, _ => NotInstalled(C, A)));
        // Each item claims to be active with its own manifest, which gives two active identities,
        // so selection is refused.
        Reject(() => Controller.SelectOfflineCandidate([old, current], Config,
            item => Active(item.Channel.ManifestSha, Config)));
        // The same catalog item listed twice is refused even though both entries look active.
        Reject(() => Controller.SelectOfflineCandidate([current, current], Config,
            _ => Active(C, Config)));
        // The not-installed report names B as installed while the active report names C, so the
        // installed identity disagrees and selection is refused.
        Reject(() => Controller.SelectOfflineCandidate([old, current], Config,
            item => item == old ? NotInstalled(B, A) : Active(C, Config)));
        // An active report whose configuration differs from the expected Config is refused.
        Reject(() => Controller.SelectOfflineCandidate([current], Config,
            _ => Active(C, A)));
        // A not-installed report whose desired identity equals the installed one is refused.
        Reject(() => Controller.SelectOfflineCandidate([current], Config,
            _ => NotInstalled(C, C)));
        // The desired identity B does not match the item's manifest A, so selection is refused.
        Reject(() => Controller.SelectOfflineCandidate([old], Config,
            _ => NotInstalled(C, B)));
        // Each of these three cases pairs an exit code with the wrong or an unknown status and
        // must be refused.
        Reject(() => Controller.SelectOfflineCandidate([current], Config,
            _ => Controller.ParseEngineResult(53,
                "EHGEN1|ACTIVE|" + C + "|" + Config + "\n")));
        Reject(() => Controller.SelectOfflineCandidate([old], Config,
            _ => Controller.ParseEngineResult(20,
                "EHGEN1|NOT_INSTALLED|" + C + "|" + A + "\n")));
        Reject(() => Controller.SelectOfflineCandidate([current], Config,
            _ => Controller.ParseEngineResult(41,
                "EHGEN1|READY|" + C + "|" + C + "\n")));
        Reject(() => Controller.SelectOfflineCandidate([current], Config,
            _ => Controller.ParseEngineResult(53,
                "EHGEN1|NOT_INSTALLED|" + new string('0', 64) + "|" + C + "\n")));
        // A BLOCKED result at any of these stages from another candidate refuses the whole
        // selection, even though the current item is active.
        string[] blockers = ["generation_journal", "offline_installed_generation",
            "generation_tre", "public_clean_lineage"];
        foreach (var stage in blockers)
            Reject(() => Controller.SelectOfflineCandidate([current, old], Config,
                item => item == current ? Active(C, Config) :
                    Controller.ParseEngineResult(66,
                        "EHGEN1|BLOCKED|" + stage + "\n")));
        Console.WriteLine("PASS offline repeated-set identity: local typed authentication, never newest/config-only, mismatches skip narrowly, corrupt graph fails closed");
    }
}

static class OnlineRepairTests
{
    /// <summary>
    /// Writes the given options text, then runs two fresh sessions. Each session must reach Play,
    /// keep every non-blank saved line, consume no FPS history entry, leave the receipt bytes
    /// unchanged and report an FPS value of 60.
    /// </summary>
    static void CheckSetupSave(string root, CancellationToken token, string saved)
    {
        var options = Path.Combine(root, "options.cfg");
        var receipt = Path.Combine(root, ".elder-managed-settings-v2", "receipt.txt");
        var before = File.ReadAllBytes(receipt);
        var history = Path.Combine(root, ".elder-fps-v1", "changes");
        var historyCount = Directory.GetDirectories(history).Length;
        File.WriteAllText(options, saved, Encoding.ASCII);
        // A second pass checks that inspecting an already repaired folder stays stable.
        for (var pass = 0; pass < 2; pass++)
        {
            using var session = new Controller.ReadySession();
            var controller = new Controller(null, token, session);
            var state = controller.InspectPlayerFolder(root);
            if (state.Kind != LauncherKind.Play || session.Context == null)
                throw new InvalidOperationException("SETUP_SAVED_OPTIONS_BLOCKED: " +
                    state.Message);
            var repaired = File.ReadAllText(options);
            // Trimming strips the \r and tab characters left by splitting CRLF text on \n, so each
            // saved setting is then searched for as a substring.
            foreach (var line in saved.Split('\n').Select(s => s.Trim())
                .Where(s => s.Length > 0))
                if (!repaired.Contains(line, StringComparison.Ordinal))
                    throw new InvalidOperationException("SETUP_PREFERENCE_LOST: " + line);
            if (Directory.GetDirectories(history).Length != historyCount)
                throw new InvalidOperationException("SETUP_CONSUMED_FPS_HISTORY");
            if (!before.AsSpan().SequenceEqual(File.ReadAllBytes(receipt)))
                throw new InvalidOperationException("SETUP_CHANGED_RECEIPT");
            // Matches a line that contains only whitespace before .include "user.cfg". When that
            // line is present the FPS value is read from user.cfg, otherwise from options.cfg.
            var user = System.Text.RegularExpressions.Regex.IsMatch(
                File.ReadAllText(Path.Combine(root, "swgemu.cfg")),
                @"(?im)^\s*\.include\s+""user\.cfg""")
                ? Path.Combine(root, "user.cfg")
                : options;
            if (LantaBex.FpsConfig.Value(File.ReadAllBytes(user)) != "60")
                throw new InvalidOperationException("SETUP_FPS_NOT_RECOVERED");
        }
    }

    /// <summary>
    /// Builds a second client folder from the stock files present in source and disables the
    /// user.cfg include. It then installs to Play and reruns the display checks with the include
    /// absent.
    /// </summary>
    static void CheckOptionsOnlyInstall(string source, CancellationToken token)
    {
        var root = Directory.CreateTempSubdirectory("EH-options-only-").FullName;
        try
        {
            foreach (var asset in AlraLix.StockAssets.Game
                .Concat(AlraLix.StockAssets.DefaultConfigs)
                .Append(AlraLix.StockAssets.StockGame))
            {
                var file = Path.Combine(source, asset.Name);
                if (File.Exists(file)) File.Copy(file, Path.Combine(root, asset.Name));
            }
            var modern = Path.Combine(root, "swgemu.cfg");
            File.WriteAllText(modern,
                File.ReadAllText(modern).Replace(".include \"user.cfg\"",
                    "# .include \"user.cfg\""), Encoding.ASCII);
            using (var session = new Controller.ReadySession())
            {
                var controller = new Controller(null, token, session);
                var state = controller.InstallOrUpdate(root);
                if (state.Kind != LauncherKind.Play || session.Context == null)
                    throw new InvalidOperationException("EXPECTED_READY_WITHOUT_USER_INCLUDE: " +
                        state.Message);
            }
            CheckDisplayModes(root, token);
            UserIncludeOnlineTests.Check(root, false, token);
            Console.WriteLine("PASS native options-only installation: Setup drops the active FPS line, launcher restores it and retains each selected resolution");
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Saves a resolution and requires Play and the stored size. A separate, later session must
    /// then still see Play, the same size and a byte-identical receipt.
    /// </summary>
    static void CheckLauncherResolution(string root, CancellationToken token,
        System.Drawing.Size size)
    {
        var receipt = Path.Combine(root, ".elder-managed-settings-v2", "receipt.txt");
        var before = File.ReadAllBytes(receipt);
        {
            using var session = new Controller.ReadySession();
            if (new Controller(null, token, session).SetResolution(
                    root, size).Kind != LauncherKind.Play || session.Context == null ||
                AlraLix.ResolutionConfig.ReadFolder(root) != size)
            {
                throw new InvalidOperationException("RESOLUTION_SAVE_DID_NOT_REACH_PLAY");
            }
        }
        using var reopened = new Controller.ReadySession();
        if (new Controller(null, token, reopened).InspectPlayerFolder(root).Kind !=
                LauncherKind.Play || reopened.Context == null ||
            AlraLix.ResolutionConfig.ReadFolder(root) != size ||
            !before.AsSpan().SequenceEqual(File.ReadAllBytes(receipt)))
        {
            throw new InvalidOperationException("SAVED_RESOLUTION_DID_NOT_SURVIVE_REOPEN");
        }
    }

    /// <summary>
    /// Runs only when EH_SETUP_TEST_DIR is set. A Setup executable that fails the availability
    /// check stops the test instead of skipping it.
    /// </summary>
    static void CheckAdvancedSetup(string root, CancellationToken token)
    {
        var source = Environment.GetEnvironmentVariable("EH_SETUP_TEST_DIR") ?? "";
        if (source.Length == 0) return;
        var setup = Path.Combine(source, "SwgClientSetup_r.exe");
        if (!LaunchSafety.SetupAvailable(setup))
            throw new InvalidOperationException("INVALID_NATIVE_SETUP_FIXTURE");
        File.Copy(setup, Path.Combine(root, "SwgClientSetup_r.exe"));
        var size = new System.Drawing.Size(3440, 1440);
        using var session = new Controller.ReadySession();
        var controller = new Controller(null, token, session);
        if (controller.SetResolution(root, size).Kind != LauncherKind.Play)
            throw new InvalidOperationException("ADVANCED_NOT_READY");
        // Records the installed root in the source folder before Setup runs. After Setup returns,
        // the 3440x1440 size must still be stored with Play ready.
        File.WriteAllText(Path.Combine(source, "installed-root.txt"), root);
        if (controller.Setup(root).Kind != LauncherKind.Play || session.Context == null ||
            AlraLix.ResolutionConfig.ReadFolder(root) != size)
            throw new InvalidOperationException("ORIGINAL_SETUP_CLEARED_ULTRAWIDE");
        Console.WriteLine("PASS original Setup after ultrawide: normal Controller launches the pinned utility, saves its other options and retains 3440x1440 with PLAY ready");
    }

    static void CheckDisplayModes(string root, CancellationToken token)
    {
        // The captured Setup output is checked only when the file named by this variable exists.
        // The synthesized outputs below always run.
        var output = Environment.GetEnvironmentVariable("EH_NATIVE_SETUP_OPTIONS") ?? "";
        if (File.Exists(output))
        {
            CheckSetupSave(root, token, File.ReadAllText(output));
            Console.WriteLine("PASS native Client Setup output: recovered saved options and reopened to PLAY twice");
        }
        // Mimics Setup output with CRLF line ends and tab indentation across audio, game, graphics
        // and refresh-rate sections.
        const string setup1366 = "[ClientAudio]\r\n\tsoundProvider=\"Windows Speaker Configuration\"\r\n[ClientGame]\r\n\tallowCustomerContact=1\r\n\tanonymousCrashReports=0\r\n[ClientGraphics]\r\n\tscreenWidth=1366\r\n\tscreenHeight=768\r\n\twindowed=1\r\n[Direct3d9]\r\n\tfullscreenRefreshRate=60\r\n";
        CheckSetupSave(root, token, setup1366);
        // The second variant becomes 1920x1080 and switches windowed from 1 to 0.
        CheckSetupSave(root, token, setup1366.Replace("1366", "1920").Replace("768", "1080")
            .Replace("windowed=1", "windowed=0"));
        System.Drawing.Size[] sizes =
        [
            new(1366, 768), new(2560, 1440), new(3440, 1440),
            new(3840, 2160), new(2016, 1134)
        ];
        foreach (var size in sizes) CheckLauncherResolution(root, token, size);
        Console.WriteLine("PASS resolution save to PLAY: 1366x768, QHD, ultrawide, 4K and custom survive reopening with the original receipt");
        Console.WriteLine("PASS Client Setup resolution recovery: 1366x768 and 1920x1080, audio, privacy and frame cap, two fresh PLAY sessions each");
    }

    internal static void Run()
    {
        // Requires a Windows path and EH_STOCK_REPAIR_QA set to 1, and the whole run is canceled
        // after 20 minutes.
        if (Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP online stock repair: installing a client folder to PLAY needs a Windows drive path"); return; }
        if (Environment.GetEnvironmentVariable("EH_STOCK_REPAIR_QA") != "1") return;
        var root = Directory.CreateTempSubdirectory("EH-retail-install-").FullName;
        try
        {
            using var test = new CancellationTokenSource(TimeSpan.FromMinutes(20));
            var player = Directory.CreateDirectory(Path.Combine(
                root, "profiles", "FixtureAccount")).FullName;
            var macro = Path.Combine(player, "macros.txt");
            var input = Path.Combine(player, "Fixture.inp");
            File.WriteAllText(macro, "fixture macros");
            File.WriteAllText(input, "fixture keybinds");
            using (var locked = File.Open(macro, FileMode.Open, FileAccess.Read,
                FileShare.None))
            {
                // Only these two stock archives are downloaded. Everything else is left for
                // inspection to install.
                foreach (var asset in AlraLix.StockAssets.Game.Where(a =>
                    a.Name is "bottom.tre" or "data_sku1_07.tre"))
                    using (var file = new FileStream(Path.Combine(root, asset.Name),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        DownloadStore.DownloadStock(asset, file, null, test.Token);
                Directory.CreateDirectory(Path.Combine(root, "forcefeedback"));
                File.WriteAllText(Path.Combine(root, "Qt5Core.dll"),
                    "unrelated launchpad fixture");
                File.WriteAllBytes(Path.Combine(root, "s205_r.dll"), [1, 2, 3]);
                using (var session = new Controller.ReadySession())
                {
                    var controller = new Controller(null, test.Token, session);
                    // Inspection repairs the stock files but still stops at Install because the
                    // release is not yet installed.
                    var state = controller.InspectPlayerFolder(root);
                    if (state.Kind != LauncherKind.Install)
                        throw new InvalidOperationException("EXPECTED_INSTALL_AFTER_REPAIR: " +
                            state.Message);
                    Console.WriteLine("PASS online stock repair: official game EXE, renderer, base archives and missing configs installed automatically");
                    // Uses this partly repaired folder as the source for the separate options-only
                    // install.
                    CheckOptionsOnlyInstall(root, test.Token);
                    var display = new System.Drawing.Size(1366, 768);
                    // Before installation, saving a resolution keeps the Install state yet still
                    // writes the size.
                    var resolution = controller.SetResolution(root, display);
                    if (resolution.Kind != LauncherKind.Install ||
                        AlraLix.ResolutionConfig.ReadFolder(root) != display)
                    {
                        throw new InvalidOperationException("RESOLUTION_BEFORE_INSTALL_FAILED");
                    }
                    var installed = controller.InstallOrUpdate(root);
                    if (installed.Kind != LauncherKind.Play || session.Context == null)
                        throw new InvalidOperationException("EXPECTED_READY_AFTER_INSTALL: " +
                            installed.Message);
                }
                var exe = Path.Combine(root, "SWGEmu.exe");
                var fixedExe = File.ReadAllBytes(exe);
                // Derives the unpatched form and its cap, then raises the cap on that form.
                // Propose must return null for the installed executable and must turn the raised
                // one back into it. The executable proposed from the unpatched form must hash to
                // the pinned value.
                var canonicalExe = LantaBex.FpsExecutable.Canonical(fixedExe);
                var cap = LantaBex.FpsExecutable.Cap(fixedExe);
                var raisedExe = LantaBex.FpsExecutable.Set(canonicalExe, cap);
                if (LantaBex.CraftHopperExecutable.Propose(fixedExe) != null ||
                    !LantaBex.CraftHopperExecutable.Propose(raisedExe)!
                        .AsSpan().SequenceEqual(fixedExe) ||
                    LantaBex.CraftHopperExecutable.Hash(
                        LantaBex.CraftHopperExecutable.Propose(canonicalExe)!) !=
                        "4921184f151a90e85dd5f3789a751e71614339f122ac0c4ff306b7d593230c99")
                {
                    throw new InvalidOperationException("INPUT_HOPPER_IDENTITY_MISMATCH");
                }
                // Apply must turn the raised executable back into the installed one. A second
                // Apply must leave the write time unchanged, which shows it did not rewrite an
                // already patched file.
                File.WriteAllBytes(exe, raisedExe);
                CraftHopperPolicy.Apply(root, test.Token);
                if (!File.ReadAllBytes(exe).AsSpan().SequenceEqual(fixedExe))
                    throw new InvalidOperationException("INPUT_HOPPER_UPGRADE_MISMATCH");
                var repairedWrite = File.GetLastWriteTimeUtc(exe);
                CraftHopperPolicy.Apply(root, test.Token);
                if (File.GetLastWriteTimeUtc(exe) != repairedWrite)
                    throw new InvalidOperationException("INPUT_HOPPER_UPGRADE_REWROTE_PATCHED_GAME");
                Console.WriteLine("PASS crafting Input Hopper: clean install, in-place upgrade, unchanged FPS and repeat verification");
                ClientExecutableUpdateTests.Run(fixedExe);
                VpsConnectionPolicy.RequireVps(root);
                CheckDisplayModes(root, test.Token);
                UserIncludeOnlineTests.Check(root, true, test.Token);
                UserIncludeOnlineTests.CheckStaleBackup(root, test.Token);
                CheckAdvancedSetup(root, test.Token);
                // Deleting one archive after enrollment must be repaired by a plain inspection
                // that returns to Play.
                File.Delete(Path.Combine(root, "patch_sku1_14_00.tre"));
                using (var repaired = new Controller.ReadySession())
                    if (new Controller(null, test.Token,
                            repaired).InspectPlayerFolder(root).Kind !=
                            LauncherKind.Play || repaired.Context == null)
                        throw new InvalidOperationException(
                            "EXPECTED_READY_AFTER_ENROLLED_REPAIR");
                if (File.ReadAllText(Path.Combine(root, "Qt5Core.dll")) !=
                        "unrelated launchpad fixture")
                    throw new InvalidOperationException("AUXILIARY_CHANGED");
                // Releases the lock before reading. The profile must still hold exactly the two
                // fixture files with their original text.
                locked.Dispose();
                if (File.ReadAllText(macro) != "fixture macros" ||
                    File.ReadAllText(input) != "fixture keybinds" ||
                    Directory.GetFileSystemEntries(player).Length != 2)
                {
                    throw new InvalidOperationException(
                        "EXISTING_PLAYER_PROFILE_CHANGED");
                }
                Console.WriteLine("PASS installation and repair preserve existing local macros and keybinds byte for byte");
                Console.WriteLine("PASS real Windows installation to PLAY: retail data only, verified official downloads, current GarteNix release, VPS configuration and repair after enrollment");
            }
        }
        finally { Directory.Delete(root, true); }
    }
}
