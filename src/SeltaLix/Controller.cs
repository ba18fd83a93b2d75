/*
 * Runs the launcher's inspect, install or update, play, setup, resolution, repair and restore
 * operations against a game client folder, and lets only one run at a time in the process. Each
 * operation first builds a Context: an admitted root, a verified release catalog, and paths to
 * that catalog's cached metadata. The catalog is fetched online or, failing that, picked offline
 * from stored authority bundles. It then sends a sequence of generation actions to an AlraLix
 * engine and checks each reply's code, name and hash count before taking the next step. Replies
 * are single pipe-separated lines parsed into EngineResult, and blocked stages become user-facing
 * exceptions. When a ReadySession is attached, a Play-ready inspection hands its context and host
 * session to it, so a later Play call can launch without repeating the preparation.
 */
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using LantaBex;
using static LantaBex.Core;

namespace SeltaLix;

/// <summary>
/// The fields actionHost and preparedPlay belong to the operation currently inside Single, which
/// resets both when it exits.
/// </summary>
public sealed class Controller
{
    /// <summary>
    /// Policy is passed to Core.ApprovalPolicy when a publication guard is checked; Patched is the
    /// hash that both the patch preview and the patch apply replies must report.
    /// </summary>
    const string Policy = "4366282c369ca8df559235e2544f6041423726894d095cb007ca5a5161e4cca5",
        Patched = "addf527c6664d2db4fb59cfcedaba9ce8bac14da071da5098834f3b0a94d2778";
    /// <summary>
    /// Sixty-four '0' characters. ParseEngineResult accepts it only in the first hash slot of
    /// PATCH_REQUIRED or ACTIVATION_PENDING replies, and Readiness uses it as the installed value
    /// when none is reported.
    /// </summary>
    static readonly string Zero = new('0', 64);
    /// <summary>
    /// Static, so it serialises operations across every Controller instance; Single uses Wait(0),
    /// which fails at once instead of queuing behind a running operation.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    readonly IProgress<LauncherProgress>? progress;
    readonly CancellationToken cancellation;
    /// <summary>
    /// Opened lazily by Run and reused by every action of the same operation; Single disposes it
    /// afterwards unless CompleteReadiness has handed it to ready.
    /// </summary>
    AlraLix.HostSession? actionHost;

    public Controller(IProgress<LauncherProgress>? progress = null, CancellationToken cancellation = default)
    {
        this.progress = progress;
        this.cancellation = cancellation;
    }

    /// <summary>
    /// Attaches a ReadySession, which turns on the prepared-play hand-off in CompleteReadiness and
    /// PlayCore.
    /// </summary>
    internal Controller(IProgress<LauncherProgress>? progress, CancellationToken cancellation,
        ReadySession ready) : this(progress, cancellation) => this.ready = ready;

    readonly ReadySession? ready;
    /// <summary>
    /// True only while Play runs on a controller with a ReadySession; Run then stops forwarding
    /// engine progress messages.
    /// </summary>
    bool preparedPlay;

    public LauncherState Inspect(string root) => Single(() => CompleteReadiness(InspectCore(root)));
    /// <summary>
    /// If inspection throws a StockProblem with at least one repairable issue, repairs from the
    /// default sources and inspects again; any other exception propagates unchanged.
    /// </summary>
    internal LauncherState InspectPlayerFolder(string root)
    {
        try { return Inspect(root); }
        catch (AlraLix.StockProblem problem) when (problem.Issues.Any(x => x.CanRepair))
        {
            // Inspect's Single has already released Gate in its finally block by the time this
            // catch runs, so RepairAndInspect can acquire it again.
            return RepairAndInspect(root, problem, null);
        }
    }

    internal LauncherState RepairAndInspect(string root, AlraLix.StockProblem problem, string? source)
    {
        return Single(() =>
        {
            // The admitted root must equal the problem's root, ignoring case, so a problem
            // reported for one folder cannot drive a repair of another.
            string caller = LaunchSafety.AdmitRoot(root);
            Require(string.Equals(caller, problem.Root, StringComparison.OrdinalIgnoreCase));
            // The client lock and the asset lease are held for the whole restore, and
            // EnsureStopped runs under them before any file is touched.
            using (var callerGuard = LaunchSafety.AcquireClientLock(caller, true))
            using (var assetGuard = LaunchSafety.LeaseAdmittedGame(caller, false, false, null))
            {
                LaunchSafety.EnsureStopped();
                // When this backup folder exists, or a file sits at that path, the repair is
                // allowed only if every issue names an asset listed in StockAssets.Game.
                string backup = Path.Combine(caller, ".elder-public-clean-v2");
                LaunchSafety.EnsureNoLinks(backup, true);
                Require(!(Directory.Exists(backup) || File.Exists(backup)) ||
                    problem.Issues.All(x => Array.IndexOf(AlraLix.StockAssets.Game, x.Asset) >= 0));
                StockRepair.Restore(caller, problem.Issues, StockRepair.Sources(caller, source), progress, cancellation);
            }
            // Re-inspection runs after both guards are released, because InspectCore and
            // CompleteReadiness take locks of their own through CacheContext.
            return CompleteReadiness(InspectCore(caller));
        });
    }

    public LauncherState InstallOrUpdate(string root) => Single(() => InstallCore(root));

    /// <summary>
    /// The play flag keeps an existing ReadySession alive; every other operation clears it first.
    /// </summary>
    public LauncherState Play(string root) => Single(() => PlayCore(root), play: true);

    /// <summary>
    /// Inspects the folder (possibly online), asks the engine to write the size and expects code 54
    /// RESOLUTION_SET with one hash. It then re-inspects so that readiness reflects the new
    /// settings, and replaces the message.
    /// </summary>
    internal LauncherState SetResolution(string root, Size size)
    {
        return Single(() =>
        {
            Context context = InspectCore(root);
            RequireResult(Run(context, AlraLix.GenerationAction.SetResolution, null, null, size),
                54, "RESOLUTION_SET", 1);
            LauncherState state = CompleteReadiness(InspectCore(context.Root));
            state.Message = "Game resolution saved: " + AlraLix.ResolutionConfig.Format(size) + ".";
            return state;
        });
    }

    public LauncherState Setup(string root) => Single(() => SetupCore(root));

    public LauncherState Restore(string root) => Single(() => RestoreCore(root));

    /// <summary>
    /// Runs one operation under Gate. Non-play operations clear any prepared session first, since
    /// they may change what that session verified, and any exception clears it too. The finally
    /// block disposes this operation's host unless ready now owns it. The inner finally resets the
    /// per-operation fields and releases Gate even if that Dispose throws.
    /// </summary>
    LauncherState Single(Func<LauncherState> action, bool play = false)
    {
        if (!Gate.Wait(0)) throw new InvalidOperationException("Another launcher operation is active.");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (!play) ready?.Clear();
            preparedPlay = play && ready is not null;
            return action();
        }
        catch
        {
            ready?.Clear();
            throw;
        }
        finally
        {
            // Reference comparison: after CompleteReadiness or PlayPrepared, actionHost is either
            // null or the same object as ready.Host, so the prepared host survives.
            try { if (actionHost is not null && actionHost != ready?.Host) actionHost.Dispose(); }
            finally
            {
                actionHost = null;
                preparedPlay = false;
                Gate.Release();
            }
        }
    }

    /// <summary>
    /// Sets the overall and the phase counters to the same done and total values.
    /// </summary>
    void Report(string message, long done = 0, long total = 0, LauncherPhase phase = LauncherPhase.Checking)
        => progress?.Report(new LauncherProgress(message, done, total)
            { Phase = phase, PhaseDone = done, PhaseTotal = total });

    /// <summary>
    /// Cross-checks the three channel documents. Sizes must be within 4096, 262144 and 4096 bytes.
    /// The manifest length and hash, and the guard hash, must match the pointer. The parsed release
    /// must carry the pointer's release id and the channel "alpha", and no archive name may contain
    /// "gunslinger" in any letter case. The guard's approval sequence must equal the pointer's. The
    /// byte arrays are cloned, so the caller's buffers stay independent of the catalog.
    /// </summary>
    internal static Catalog ValidateCatalog(byte[] pointer, byte[] manifest, byte[] guard)
    {
        Require(pointer.Length > 0 && pointer.Length <= 4096 && manifest.Length > 0 &&
            manifest.Length <= 262144 && guard.Length > 0 && guard.Length <= 4096);
        ApprovedChannel approved = Core.ParseApprovedChannel(pointer);
        Require(manifest.Length == approved.ManifestSize && Core.Hash(manifest) == approved.ManifestSha &&
            Core.Hash(guard) == approved.GuardSha);
        Release release = Core.Parse(manifest, approved.ManifestSha);
        Require(release.ReleaseId == approved.ReleaseId && release.Channel == "alpha" &&
            Core.Archives(release).All(file => !file.Name.Contains("gunslinger",
                StringComparison.OrdinalIgnoreCase)));
        ChannelApproval approval = Core.ParseChannelApproval(guard, release,
            Core.ApprovalPolicy(release, Policy));
        Require(approval.Sequence == approved.Sequence);
        return new()
        {
            Channel = approved,
            Release = release,
            Manifest = (byte[])manifest.Clone(),
            Guard = (byte[])guard.Clone()
        };
    }

    /// <summary>
    /// Checks the manifest against the pointer before requesting the guard, so a mismatched
    /// manifest fails without a third request. The guard key is built from the release id and the
    /// manifest hash, and ValidateCatalog then repeats every check with the guard included.
    /// </summary>
    Catalog ResolveOnline()
    {
        cancellation.ThrowIfCancellationRequested();
        byte[] pointer = Fetch("channels/alpha.json", 4096);
        ApprovedChannel approved = Core.ParseApprovedChannel(pointer);
        byte[] manifest = Fetch(approved.ManifestKey, 262144);
        Require(manifest.Length == approved.ManifestSize && Core.Hash(manifest) == approved.ManifestSha);
        Release release = Core.Parse(manifest, approved.ManifestSha);
        Require(release.ReleaseId == approved.ReleaseId && release.Channel == "alpha");
        byte[] guard = Fetch("releases/" + approved.ReleaseId + "/" + approved.ManifestSha +
            "/publication-guard.json", 4096);
        return ValidateCatalog(pointer, manifest, guard);
    }

    /// <summary>
    /// Checks cancellation on both sides of the fetch, so a request that completes after a cancel
    /// is still discarded.
    /// </summary>
    byte[] Fetch(string key, int limit)
    {
        cancellation.ThrowIfCancellationRequested();
        byte[] bytes = ChannelAuthority.Fetch(key, limit, cancellation);
        cancellation.ThrowIfCancellationRequested();
        return bytes;
    }

    /// <summary>
    /// Builds offline candidates from the bundles stored under the authority directory. The raw
    /// bytes of swgemu_live.cfg (up to 65536) are hashed to give the config hash the engine must
    /// report. Any malformed bundle, a plain file among the entries, or more than
    /// MaximumAuthorities entries throws and aborts the whole resolution rather than skipping that
    /// entry.
    /// </summary>
    Catalog ResolveOffline(string root, bool runningClients = false)
    {
        byte[] rawLive = ReadBounded(Path.Combine(root, "swgemu_live.cfg"), 65536);
        string config = Encoding.ASCII.GetString(rawLive);
        string liveConfigSha = Core.Hash(rawLive);
        string authority = Path.Combine(root, AuthorityLedger.DirectoryName);
        LaunchSafety.EnsureNoLinks(authority, false);
        Require(Directory.Exists(authority));
        List<Catalog> candidates = [];
        int entries = 0;
        foreach (string folder in Directory.EnumerateFileSystemEntries(authority))
        {
            cancellation.ThrowIfCancellationRequested();
            Require(++entries <= AuthorityLedger.MaximumAuthorities && Directory.Exists(folder));
            LaunchSafety.EnsureNoLinks(folder, false);
            Catalog bundle = ValidateCatalog(
                ReadBounded(Path.Combine(folder, "pointer.json"), 4096),
                ReadBounded(Path.Combine(folder, "manifest.json"), 262144),
                ReadBounded(Path.Combine(folder, "publication-guard.json"), 4096));
            // A valid bundle whose archive list does not match the live config is skipped silently
            // instead of failing.
            if (MatchesArchiveConfiguration(config, bundle.Release))
                candidates.Add(bundle);
        }
        // Each candidate gets its own CacheContext before verification. With running clients that
        // context is read-only, so the cached metadata must already match; otherwise metadata is
        // written for every candidate checked.
        return SelectOfflineCandidate(candidates, liveConfigSha, item => Run(
            CacheContext(root, item, runningClients),
            runningClients ? AlraLix.GenerationAction.VerifyRunning
                : AlraLix.GenerationAction.VerifyInstalled));
    }

    // Offline play is allowed only for the single release whose generation verifies ACTIVE.
    internal static Catalog SelectOfflineCandidate(IReadOnlyList<Catalog> candidates,
        string configSha, Func<Catalog, EngineResult> verify)
    {
        // Accepts 1 to 512 candidates, and the config hash must be well formed and not Zero.
        Require(candidates.Count >= 1 && candidates.Count <= 512 && IsSha(configSha) && configSha != Zero);
        Catalog? selected = null;
        string? expectedActive = null;
        // Two candidates with the same manifest hash fail here instead of both being verified.
        HashSet<string> releases = new(StringComparer.Ordinal);
        foreach (Catalog candidate in candidates)
        {
            string releaseSha = candidate.Channel.ManifestSha;
            Require(IsSha(releaseSha) && releaseSha != Zero && releases.Add(releaseSha));
            EngineResult result = verify(candidate);
            // Every reply must carry two hashes whose first entry is the same across all
            // candidates. Example: candidate A replies 53 NOT_INSTALLED with [B, A] and candidate
            // B replies 20 ACTIVE with [B, cfg]. The first hashes agree, A is skipped, and B is
            // selected.
            Require(result.Hashes.Length == 2 && IsSha(result.Hashes[0]) && result.Hashes[0] != Zero);
            if (expectedActive is null) expectedActive = result.Hashes[0];
            else Require(expectedActive == result.Hashes[0]);
            // A non-installed candidate must name itself in the second slot and must not be the
            // active hash.
            if (result.Code == 53 && result.Name == "NOT_INSTALLED")
            {
                Expected(result.Hashes[1], releaseSha);
                Require(result.Hashes[0] != releaseSha);
                continue;
            }
            // Any other reply must be 20 ACTIVE for this candidate with the live config hash; a
            // second ACTIVE candidate fails on the selected check.
            RequireResult(result, 20, "ACTIVE", 2);
            Expected(result.Hashes[0], releaseSha);
            Expected(result.Hashes[1], configSha);
            Require(selected is null);
            selected = candidate;
        }
        // Throws when no candidate verified ACTIVE, and marks the chosen Catalog instance itself
        // as offline.
        Require(selected is not null);
        selected!.Offline = true;
        return selected;
    }

    /// <summary>
    /// Returns a context whose metadata lives in a per-manifest folder under the update cache. It
    /// counts root entries other than player profile folders; the count plus four must still fit
    /// MaximumRootEntries, and the loop fails as soon as the limit is passed. Read-only mode only
    /// compares cached metadata with the bundle. Write mode creates and stores it, and wraps
    /// access-denied errors in ClientFolderWriteException.
    /// </summary>
    internal Context CacheContext(string root, Catalog bundle, bool readOnly = false)
    {
        cancellation.ThrowIfCancellationRequested();
        string cacheFolder = Path.Combine(root, "gartenix-update-cache", bundle.Channel.ManifestSha);
        int rootEntries = 0;
        foreach (string entry in Directory.EnumerateFileSystemEntries(root))
        {
            if (!PlayerProfiles.IsFolderName(Path.GetFileName(entry))) Require(++rootEntries <= MaximumRootEntries);
        }
        Require(rootEntries + 4 <= MaximumRootEntries);
        try
        {
            // The client lock covers only the metadata check or write and is released before the
            // context is returned.
            using var guard = LaunchSafety.AcquireClientLock(root, true);
            if (readOnly)
            {
                Require(Hash(ReadBounded(Path.Combine(cacheFolder, "manifest.json"), 262144)) == Hash(bundle.Manifest));
                Require(Hash(ReadBounded(Path.Combine(cacheFolder, "publication-guard.json"), 4096)) == Hash(bundle.Guard));
            }
            else
            {
                MakeDirectories(cacheFolder);
                StoreMetadata(cacheFolder, "manifest.json", bundle.Manifest);
                StoreMetadata(cacheFolder, "publication-guard.json", bundle.Guard);
            }
        }
        catch (Exception error) when (!readOnly && ClientFolderWriteException.IsDenied(error))
        {
            throw new ClientFolderWriteException(root, error);
        }
        return new()
        {
            Root = root, Bundle = bundle, ManifestPath = Path.Combine(cacheFolder, "manifest.json"),
            GuardPath = Path.Combine(cacheFolder, "publication-guard.json"),
            RunningClients = readOnly
        };
    }

    /// <summary>
    /// Checks swgemu_live.cfg line by line against the release's pinned archives. Blank, '#' and
    /// ';' lines are skipped. A malformed section header, any .include, or an unparsable
    /// searchTree_00_ line rejects the config. Indexes below 26 are accepted anywhere and ignored.
    /// Example: with pins a.tre and b.tre, [SharedFile] must appear once and hold
    /// maxSearchPriority=27, searchTree_00_26=a.tre and searchTree_00_27=b.tre.
    /// </summary>
    internal static bool MatchesArchiveConfiguration(string config, Release release)
    {
        ReleasePins pins = ReleasePins.Snapshot(release);
        Dictionary<int, string> indexed = [];
        string section = "";
        int shared = 0, priority = -1, priorityRows = 0;
        foreach (string rawLine in config.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) ||
                line.StartsWith(";", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                Match header = Regex.Match(line, @"\A\[([A-Za-z0-9_/]+)\]\z");
                if (!header.Success) return false;
                section = header.Groups[1].Value;
                // The count of SharedFile headers is kept because a second header makes the final
                // check fail.
                if (section.Equals("SharedFile", StringComparison.OrdinalIgnoreCase)) shared++;
                continue;
            }
            if (line.StartsWith(".include", StringComparison.OrdinalIgnoreCase)) return false;
            Match source = Regex.Match(line,
                @"\AsearchTree_00_([0-9]+)\s*=\s*([^\s]+)\s*\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (source.Success)
            {
                // A digit run too large for int fails TryParse, which rejects the config.
                if (!int.TryParse(source.Groups[1].Value, out int value)) return false;
                // Indexes of 26 and above must sit in SharedFile and appear only once; TryAdd
                // returns false on a duplicate.
                if (value >= 26 && (!section.Equals("SharedFile", StringComparison.OrdinalIgnoreCase) ||
                    !indexed.TryAdd(value, source.Groups[2].Value))) return false;
                continue;
            }
            if (Regex.IsMatch(line, @"\AsearchTree_00_",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return false;
            Match priorityMatch = Regex.Match(line,
                @"\AmaxSearchPriority\s*=\s*([0-9]+)\s*\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (priorityMatch.Success)
            {
                if (!section.Equals("SharedFile", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(priorityMatch.Groups[1].Value, out priority)) return false;
                priorityRows++;
            }
        }
        // Exactly one header and one priority row are required, the priority must equal 25 plus
        // the pin count, and no extra indexed entries may exist.
        if (shared != 1 || priorityRows != 1 || priority != 25 + pins.Files.Length ||
            indexed.Count != pins.Files.Length) return false;
        for (int index = 0; index < pins.Files.Length; index++)
        {
            // Compared ordinally, so the pinned names must match in exact case and in pin order
            // starting at index 26.
            if (!indexed.TryGetValue(26 + index, out string? uri) || uri != pins.Files[index].Name)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Admits the root and makes sure the stock game is present. If any client is running,
    /// resolution goes straight to the offline bundles in read-only mode. Otherwise it tries online
    /// and falls back to offline on network errors, or on a cancellation this controller's token
    /// did not request. The token is checked again before each fallback, so a user cancel is not
    /// turned into an offline run.
    /// </summary>
    Context ResolveContext(string input)
    {
        cancellation.ThrowIfCancellationRequested();
        Report("Checking for updates and verifying your client...", phase: LauncherPhase.Checking);
        string root = LaunchSafety.AdmitRoot(input);
        StockBootstrap.EnsureGame(root, progress, cancellation);
        if (ClientSessions.AnyRunning())
            return CacheContext(root, ResolveOffline(root, true), true);
        Catalog bundle;
        try { bundle = ResolveOnline(); }
        catch (HttpRequestException)
        {
            cancellation.ThrowIfCancellationRequested();
            bundle = ResolveOffline(root);
        }
        catch (WebException)
        {
            cancellation.ThrowIfCancellationRequested();
            bundle = ResolveOffline(root);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            bundle = ResolveOffline(root);
        }
        return CacheContext(root, bundle);
    }

    /// <summary>
    /// For an offline bundle, verifies the installation directly and requires ACTIVE for the
    /// bundle's manifest, which yields a Play state; an online bundle is inspected and mapped by
    /// Readiness. Both paths record whether the engine used the live config, which later decides
    /// whether settings are adopted.
    /// </summary>
    Context InspectCore(string input)
    {
        Context context = ResolveContext(input);
        if (context.Bundle.Offline)
        {
            var offline = Run(context,
                context.RunningClients ? AlraLix.GenerationAction.VerifyRunning
                    : AlraLix.GenerationAction.VerifyInstalled);
            RequireResult(offline, 20, "ACTIVE", 2);
            Expected(offline.Hashes[0], context.Bundle.Channel.ManifestSha);
            context.UsesLiveConfig = offline.UsesLiveConfig;
            context.State = new()
            {
                Kind = LauncherKind.Play, Offline = true, DesiredSha = offline.Hashes[0],
                InstalledSha = offline.Hashes[0],
                Message = "Client verified. Ready to play."
            };
        }
        else
        {
            var result = Run(context, AlraLix.GenerationAction.Inspect);
            context.UsesLiveConfig = result.UsesLiveConfig;
            context.State = Readiness(result, context.Bundle.Channel.ManifestSha, false);
        }
        Report(context.State.Message, phase: LauncherPhase.Checking);
        return context;
    }

    /// <summary>
    /// Maps an inspect reply to a state. 40 ELIGIBLE with one desired hash gives Install. 41 READY
    /// requires installed to equal desired and gives Play. 42 UPDATE requires installed to be
    /// neither Zero nor desired and gives Update. Example: 48 PATCH_REQUIRED with [Zero, D] gives
    /// Install with PatchRequired. Unknown replies throw.
    /// </summary>
    internal static LauncherState Readiness(EngineResult result, string desired, bool offline)
    {
        string installed = Zero; LauncherKind kind; bool patch = false, pending = false;
        if (result.Code == 40 && result.Name == "ELIGIBLE" && result.Hashes.Length == 1)
        { Expected(result.Hashes[0], desired); kind = LauncherKind.Install; }
        else if (((result.Code == 41 && result.Name == "READY") ||
            (result.Code == 42 && result.Name == "UPDATE") ||
            (result.Code == 48 && result.Name == "PATCH_REQUIRED") ||
            (result.Code == 52 && result.Name == "ACTIVATION_PENDING"))
            && result.Hashes.Length == 2)
        {
            installed = result.Hashes[0];
            Expected(result.Hashes[1], desired); patch = result.Code == 48; pending = result.Code == 52;
            // A pending activation cannot already be at the desired release.
            if (pending) Require(installed != desired);
            if (result.Code == 41) { Expected(installed, desired); kind = LauncherKind.Play; }
            else if (result.Code == 42)
            { Require(installed != Zero && installed != desired); kind = LauncherKind.Update; }
            else kind = installed == Zero ? LauncherKind.Install : LauncherKind.Update;
        }
        else throw new InvalidOperationException("Readiness response was not recognized.");
        // Offline states are allowed only when they are Play with no patch or pending activation,
        // at the desired release.
        Require(!offline || (kind == LauncherKind.Play && !patch && !pending && installed == desired));
        return new()
        {
            Kind = kind, Offline = offline, PatchRequired = patch, ActivationPending = pending,
            DesiredSha = desired, InstalledSha = installed,
            Message = pending ? "Verified interrupted activation. Resume to finish applying this release."
                : kind == LauncherKind.Play ? "Client verified. Ready to play."
                : kind == LauncherKind.Install ? "Client verified. Ready to install GarteNix files."
                : "Verified update available."
        };
    }

    /// <summary>
    /// Installs or updates from an online catalog. It patches first when required. Unless an
    /// activation is pending, it downloads the release and prepares it. It then previews and
    /// activates, and re-inspects to confirm Play at the manifest hash. A Play state at any point
    /// returns through CompleteReadiness.
    /// </summary>
    LauncherState InstallCore(string input)
    {
        Context context = InspectCore(input);
        Require(!context.State.Offline);
        if (context.State.Kind == LauncherKind.Play) return CompleteReadiness(context);
        Require(context.State.Kind is LauncherKind.Install or LauncherKind.Update);
        if (context.State.PatchRequired)
        {
            var patchPreview = Run(context, AlraLix.GenerationAction.PatchPreview);
            RequireResult(patchPreview, 45, "PATCH_PREVIEW", 2);
            // The preview's second hash must already be Patched before apply runs with both
            // preview hashes.
            Expected(patchPreview.Hashes[1], Patched);
            cancellation.ThrowIfCancellationRequested();
            var patchApplied = Run(context, AlraLix.GenerationAction.PatchApply, patchPreview.Hashes[0], patchPreview.Hashes[1]);
            RequireResult(patchApplied, 46, "PATCHED", 1); Expected(patchApplied.Hashes[0], Patched);
            Context patched = InspectCore(context.Root);
            Expected(patched.Bundle.Channel.ManifestSha, context.Bundle.Channel.ManifestSha);
            // The re-inspection must still target the same manifest and no longer need the patch.
            Require(!patched.State.PatchRequired && !patched.State.Offline);
            context = patched;
            if (context.State.Kind == LauncherKind.Play) return CompleteReadiness(context);
        }
        // A pending activation goes straight to preview and activate, which matches the resume
        // message that Readiness gives for code 52.
        if (!context.State.ActivationPending)
        {
            Report("Downloading the verified update...", phase: LauncherPhase.Checking);
            DownloadStore.Download(context.Root, context.Bundle.Release, progress, cancellation);
            cancellation.ThrowIfCancellationRequested();
            Report("Preparing update...", phase: LauncherPhase.Applying);
            var prepared = Run(context, AlraLix.GenerationAction.Prepare);
            RequireResult(prepared, 43, "PREPARED", 2);
            Expected(prepared.Hashes[0], context.Bundle.Channel.ManifestSha);
            // Prepared must report both the manifest hash and the archive-set hash computed from
            // the release.
            Expected(prepared.Hashes[1], Core.ArchiveSetSha(context.Bundle.Release));
        }
        var preview = Run(context, AlraLix.GenerationAction.Preview);
        RequireResult(preview, 10, "PREVIEW", 3);
        Expected(preview.Hashes[2], context.Bundle.Channel.ManifestSha);
        cancellation.ThrowIfCancellationRequested();
        Report("Applying update...", phase: LauncherPhase.Applying);
        // Activation receives the first two preview hashes, and its second reply hash must echo
        // the preview's second hash.
        var activated = Run(context, AlraLix.GenerationAction.Activate, preview.Hashes[0], preview.Hashes[1]);
        RequireResult(activated, 0, "ACTIVATED", 2);
        Expected(activated.Hashes[0], context.Bundle.Channel.ManifestSha);
        Expected(activated.Hashes[1], preview.Hashes[1]);
        Context update = InspectCore(context.Root);
        Expected(update.State.InstalledSha, context.Bundle.Channel.ManifestSha);
        Require(update.State.Kind == LauncherKind.Play);
        LauncherState state = CompleteReadiness(update);
        state.Message = "Update installed. Ready to play.";
        Report(state.Message, phase: LauncherPhase.Checking);
        return state;
    }

    /// <summary>
    /// Runs only with a ReadySession and a Play state; otherwise it returns the state unchanged. It
    /// repeats PlayCore's preparation: settings and FPS, executable update, connection policy and
    /// final verification. It then stores the context and the live host in ready. Nulling
    /// actionHost transfers ownership, so Single will not dispose that host.
    /// </summary>
    LauncherState CompleteReadiness(Context context)
    {
        if (ready is null || context.State.Kind != LauncherKind.Play) return context.State;
        cancellation.ThrowIfCancellationRequested();
        Report("Preparing game...", phase: LauncherPhase.Verifying);
        // Settings adoption and the 60 FPS default are skipped while clients run or when the
        // engine reported using the live config.
        if (!context.RunningClients && !context.UsesLiveConfig)
        {
            RequireResult(Run(context, AlraLix.GenerationAction.SettingsAdopt),
                49, "SETTINGS_READY", 1);
            var fps = Run(context, AlraLix.GenerationAction.SetDefaultFps);
            RequireResult(fps, 50, "FPS_SET", 1); Require(fps.Fps == 60);
        }
        // The executable update may go online only when the bundle was not resolved offline.
        ClientExecutableUpdate.Apply(context.Root, !context.Bundle.Offline,
            context.RunningClients, progress, cancellation);
        VpsConnectionPolicy.Apply(context.Root, cancellation);
        var final = Run(context, context.RunningClients ? AlraLix.GenerationAction.VerifyRunning : AlraLix.GenerationAction.VerifyActive);
        RequireResult(final, 20, "ACTIVE", 2);
        Expected(final.Hashes[0], context.Bundle.Channel.ManifestSha);
        VpsConnectionPolicy.RequireVps(context.Root);
        cancellation.ThrowIfCancellationRequested();
        Require(actionHost is not null); ready.Context = context; ready.Host = actionHost; actionHost = null;
        context.State.Message = "Client verified. Ready to play.";
        Report(context.State.Message, phase: LauncherPhase.Checking);
        return context.State;
    }

    /// <summary>
    /// Without a ReadySession, play performs the full inspection and preparation each time and then
    /// launches. A ClientLimitException becomes a state with ClientLimitReached set instead of an
    /// error.
    /// </summary>
    LauncherState PlayCore(string input)
    {
        if (ready is not null) return PlayPrepared(input);
        Context context = InspectCore(input);
        Require(context.State.Kind == LauncherKind.Play && !context.State.PatchRequired);
        if (!context.RunningClients && !context.UsesLiveConfig)
        {
            RequireResult(Run(context, AlraLix.GenerationAction.SettingsAdopt),
                49, "SETTINGS_READY", 1);
            var fps = Run(context, AlraLix.GenerationAction.SetDefaultFps);
            RequireResult(fps, 50, "FPS_SET", 1); Require(fps.Fps == 60);
        }
        ClientExecutableUpdate.Apply(context.Root, !context.Bundle.Offline,
            context.RunningClients, progress, cancellation);
        VpsConnectionPolicy.Apply(context.Root, cancellation);
        var final = Run(context, context.RunningClients
            ? AlraLix.GenerationAction.VerifyRunning : AlraLix.GenerationAction.VerifyActive);
        RequireResult(final, 20, "ACTIVE", 2);
        Expected(final.Hashes[0], context.Bundle.Channel.ManifestSha);
        cancellation.ThrowIfCancellationRequested(); Report("Starting game...", phase: LauncherPhase.Starting);
        try
        {
            // The grant is disposed as soon as LaunchGame returns, since the using declaration
            // ends with the try block.
            using var grant = LaunchSafety.LaunchGame(context.Root, final.Hashes[1],
                context.Bundle.Release, cancellation, null,
                final.UsesLiveConfig);
        }
        catch (ClientLimitException)
        {
            context.State.ClientLimitReached = true;
            context.State.Message = ClientSessions.LimitMessage;
            Report(context.State.Message, phase: LauncherPhase.Checking);
            return context.State;
        }
        context.State.Message = "Game started.";
        Report(context.State.Message, phase: LauncherPhase.Checking);
        return context.State;
    }

    /// <summary>
    /// Launches from the prepared context. The admitted root must still match and the state must
    /// still be clean Play. The stored host is reused after CheckAlive, and running clients are
    /// sampled again because they may have changed since preparation. Only the connection check and
    /// the final verification are repeated before launch.
    /// </summary>
    LauncherState PlayPrepared(string input)
    {
        Context context = ready!.Context!;
        Require(context is not null && ready.Host is not null);
        Require(string.Equals(LaunchSafety.AdmitRoot(input), context.Root, StringComparison.OrdinalIgnoreCase));
        Require(context.State.Kind == LauncherKind.Play && !context.State.PatchRequired && !context.State.ActivationPending);
        // Taking ready.Host as actionHost lets Run reuse it, and Single skips disposing it because
        // it is still the ready host.
        actionHost = ready.Host!; actionHost.CheckAlive();
        context.RunningClients = ClientSessions.AnyRunning();
        cancellation.ThrowIfCancellationRequested();
        Report("Starting game...", phase: LauncherPhase.Starting);
        VpsConnectionPolicy.RequireVps(context.Root);
        var final = Run(context, context.RunningClients
            ? AlraLix.GenerationAction.VerifyRunning : AlraLix.GenerationAction.VerifyActive);
        RequireResult(final, 20, "ACTIVE", 2);
        Expected(final.Hashes[0], context.Bundle.Channel.ManifestSha);
        try
        {
            using var grant = LaunchSafety.LaunchGame(context.Root, final.Hashes[1],
                context.Bundle.Release, cancellation, actionHost,
                final.UsesLiveConfig);
        }
        catch (ClientLimitException)
        {
            context.State.ClientLimitReached = true;
            context.State.Message = ClientSessions.LimitMessage;
            return context.State;
        }
        context.State.ClientLimitReached = false;
        context.State.Message = "Game started.";
        Report(context.State.Message, phase: LauncherPhase.Starting);
        return context.State;
    }

    /// <summary>
    /// Opens the external client setup tool and waits for it to close. A resolution that was
    /// readable beforehand and changed while the tool was open is written back. When no compatible
    /// tool exists, the method only completes readiness and explains why. It finishes by
    /// re-inspecting and completing readiness.
    /// </summary>
    LauncherState SetupCore(string input)
    {
        Context context = InspectCore(input);
        if (!LaunchSafety.SetupAvailable(Path.Combine(context.Root, LaunchSafety.SetupName)))
        {
            LauncherState state = CompleteReadiness(context);
            state.Message = "This installation has no compatible Client Setup tool. Use PLAY when your game is ready.";
            return state;
        }
        Require(!context.State.PatchRequired);
        // SetupBegin must answer 44 SETUP_READY before the tool is opened.
        RequireResult(Run(context, AlraLix.GenerationAction.SetupBegin),
            44, "SETUP_READY", 1);
        Size? before = AlraLix.ResolutionConfig.ReadFolder(context.Root);
        cancellation.ThrowIfCancellationRequested();
        Report("Opening the SWG settings tool...", phase: LauncherPhase.Starting);
        using (var process = LaunchSafety.LaunchSetup(context.Root, cancellation))
        {
            Report("Client setup is open. Close it to return to the launcher.", phase: LauncherPhase.Checking);
            process.WaitForExit();
        }
        cancellation.ThrowIfCancellationRequested();
        // When the resolution could not be read before launch, nothing is written back.
        if (before is Size original)
        {
            Size? current = AlraLix.ResolutionConfig.ReadFolder(context.Root);
            if (current != original) {
                RequireResult(Run(context, AlraLix.GenerationAction.SetResolution, null, null, original),
                    54, "RESOLUTION_SET", 1);
            }
        }
        // A Play-ready client re-adopts the settings the tool may have changed.
        if (context.State.Kind == LauncherKind.Play)
            RequireResult(Run(context, AlraLix.GenerationAction.SettingsAdopt),
                49, "SETTINGS_READY", 1);
        return CompleteReadiness(InspectCore(context.Root));
    }

    /// <summary>
    /// Restores the activation backup through ResolveContext without a readiness inspection,
    /// expecting 30 RESTORED. Listed failures after a successful restore return a Blocked state
    /// instead of throwing, because the files have already changed by then.
    /// </summary>
    LauncherState RestoreCore(string input)
    {
        Context context = ResolveContext(input);
        RequireResult(Run(context, AlraLix.GenerationAction.Restore), 30, "RESTORED", 1);
        try
        {
            cancellation.ThrowIfCancellationRequested();
            LauncherState state = CompleteReadiness(InspectCore(context.Root));
            state.Message = "Verified activation backup restored. No game was launched.";
            return state;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or WebException
            or HttpRequestException or OperationCanceledException)
        {
            return new LauncherState
            {
                Kind = LauncherKind.Blocked,
                Message = "Configuration restored. Current readiness could not be verified; RETRY before another action. No game was launched."
            };
        }
    }

    /// <summary>
    /// Runs one generation action. The first call of an operation opens the host, and later calls
    /// reuse it. Engine output is captured with invariant culture and engine progress is forwarded
    /// except during prepared play. A stock failure is rethrown as it is and an access failure
    /// becomes UnauthorizedAccessException; otherwise the output is parsed together with the exit
    /// code and any blocked entry.
    /// </summary>
    EngineResult Run(Context context, AlraLix.GenerationAction action,
        string? plan = null, string? candidate = null, Size? resolution = null)
    {
        cancellation.ThrowIfCancellationRequested();
        AlraLix.HostSession host = actionHost ??= AlraLix.HostSession.Open(
            (done, total) => Report("Verifying launcher...", done, total, LauncherPhase.Verifying));
        using StringWriter output = new(CultureInfo.InvariantCulture);
        using var engine = new AlraLix.EngineOperation(host, output, null,
            (message, done, total) =>
            {
                if (!preparedPlay) Report(message, done, total, LauncherPhase.Verifying);
            });
        int code = engine.Run(new AlraLix.GenerationRequest(action, context.Root,
            context.ManifestPath, context.GuardPath, context.Bundle.Channel.ManifestSha, plan,
            candidate, resolution));
        if (engine.StockFailure is AlraLix.StockProblem stock) throw stock;
        if (engine.AccessFailure is { } access)
            throw new UnauthorizedAccessException(access.Message, access);
        EngineResult result = ParseEngineResult(code, output.ToString(), engine.BlockedEntry);
        result.UsesLiveConfig = engine.UsesLiveConfig;
        return result;
    }

    /// <summary>
    /// Parses the engine's single reply line. It must be at most 4096 characters of printable ASCII
    /// ending in one newline, shaped "EHGEN1|NAME|hash…". Example: "EHGEN1|READY|h1|h2\n" with code
    /// 41 yields Name READY and Hashes [h1, h2], while "EHGEN1|FPS_SET|60|h\n" yields Fps 60 and
    /// one hash.
    /// </summary>
    internal static EngineResult ParseEngineResult(int code, string text,
        string? entry = null)
    {
        Require(text.Length > 0 && text.Length <= 4096 && text.EndsWith("\n", StringComparison.Ordinal));
        // Exactly one trailing "\n" or "\r\n" is removed; any newline left inside makes the split
        // produce more than one line.
        string[] lines = (text.EndsWith("\r\n", StringComparison.Ordinal) ? text[..^2] : text[..^1])
            .Split('\n');
        Require(lines.Length == 1);
        string line = lines[0];
        Require(line.Length > 0 && line.All(c => c is >= ' ' and <= '~'));
        string[] parts = line.Split('|');
        Require(parts.Length >= 3 && parts[0] == "EHGEN1");
        // A blocked reply has exactly three parts and a lowercase stage token. Stages with an
        // entry-specific message throw ClientBackupOrFolderException; all others throw
        // InvalidOperationException with the exit code and stage appended.
        if (parts[1] == "BLOCKED")
        {
            Require(parts.Length == 3 && Regex.IsMatch(parts[2], @"\A[a-z0-9_]{1,64}\z"));
            string? message = parts[2] switch
            {
                "reserved_client_directory" when entry is not null => "Unexpected GarteNix update folder: " + entry + ". Keep it for support.",
                "loose_resource_file" when entry is not null => "The following loose game files could override verified assets. Select a clean game folder or move the listed files outside the game copy and retry. Files: " + entry,
                "unrecognized_client_directory" when entry is not null => "Unrecognized folder in the selected client: " + entry,
                "fps_stage_layout" => "The temporary FPS backup contains an unexpected entry: " + entry,
                "settings_baseline_layout" => "Check the settings backup folder .elder-managed-settings-v2. Unexpected entry: " + entry,
                "settings_baseline_partial" => "The interrupted settings backup differs from the current settings. Keep the backup for support."
                    + (entry is null ? "" : " File: " + entry),
                "settings_baseline_receipt" => "The settings backup record could not be verified. Keep .elder-managed-settings-v2/receipt.txt for support.",
                "settings_baseline_binding" => "The settings backup belongs to a different client folder or game version. Keep .elder-managed-settings-v2 for support.",
                "settings_baseline_options" => "The saved options backup could not be verified. Keep .elder-managed-settings-v2/options.before.cfg for support.",
                "settings_baseline_user" => "The saved user settings backup could not be verified. Keep .elder-managed-settings-v2/user.before.cfg for support.",
                _ => null
            };
            if (message is not null) throw new ClientBackupOrFolderException(message);
            throw new InvalidOperationException((parts[2] == "generation_history_capacity"
                || parts[2] == "authority_history_capacity" || parts[2] == "generation_root_capacity"
                ? "Update history has reached its safe capacity. Existing files and recovery evidence were preserved. Maintenance is required before another update."
                : parts[2] == "rollback_recovery_required" ? "An interrupted configuration restore was verified. Use RESTORE CONFIG to finish recovery. Existing files were preserved." :
                parts[2] == "generation_staging_capacity" ? "Not enough staging capacity. Existing files were preserved. Free space or retained staging files need review before retrying." :
                parts[2] == "stock_directory_entry" || parts[2] == "stock_directory_hash" ? "An audio plugin in the miles folder could not be verified. Check your SWG installation." :
                parts[2] == "unrecognized_client_directory" ? "The client folder contains an extra directory that this launcher cannot verify." :
                parts[2].StartsWith("public_config_", StringComparison.Ordinal) ? PublicConfigDiagnostic(parts[2]) :
                parts[2] == "generation_journal" || parts[2] == "generation_anchor" ? "Recovery metadata could not be verified. Files were preserved; no automatic repair was attempted." :
                "Verification blocked. Recovery evidence was preserved.") + " [H=" + code + " stage=" + parts[2] + "].");
        }
        int offset = 2, fps = 0;
        // FPS_SET must carry the literal 60 before its hash, and the hashes then start at index 3.
        if (parts[1] == "FPS_SET") { Require(parts.Length == 4 && parts[2] == "60"); fps = 60; offset = 3; }
        string[] values = parts.Skip(offset).ToArray();
        // One to three lowercase hashes are required. Zero is allowed only in the first slot, and
        // only for PATCH_REQUIRED with code 48 or ACTIVATION_PENDING with code 52.
        Require(values.Length is >= 1 and <= 3 && values.Select((hash, index) => IsSha(hash) &&
            (hash != Zero || ((parts[1] == "PATCH_REQUIRED" && code == 48) || (parts[1] == "ACTIVATION_PENDING" && code == 52)) && index == 0)).All(value => value));
        return new() { Code = code, Name = parts[1], Hashes = values, Fps = fps };
    }

    /// <summary>
    /// Unknown public_config_ stages fall back to the generic backup message.
    /// </summary>
    static string PublicConfigDiagnostic(string stage) => stage switch
    {
        "public_config_main" => "swgemu.cfg is missing or has an unsupported include list.",
        "public_config_login" => "swgemu_login.cfg is missing or contains an unsupported login setting.",
        "public_config_live" => "swgemu_live.cfg is missing or its stock archive list or settings differ from the supported client.",
        "public_config_preload" => "swgemu_preload.cfg is missing or has different preload entries.",
        "public_config_options" => "options.cfg contains an unsupported setting or format.",
        "public_config_user" => "user.cfg contains an unsupported setting or format.",
        "public_config_login_override" => "A different configuration file also sets a login address or port. Use swgemu_login.cfg for the login settings.",
        _ => "The saved configuration backup could not be verified."
    };

    /// <summary>
    /// Only lowercase hex passes, so an uppercase digest fails every hash check.
    /// </summary>
    static bool IsSha(string s) { return Regex.IsMatch(s, @"\A[0-9a-f]{64}\z"); }
    /// <summary>
    /// Also checks the shape, so two equal but malformed strings still fail.
    /// </summary>
    static void Expected(string actual, string expected)
    { Require(actual == expected && IsSha(actual)); }
    static void RequireResult(EngineResult result, int code, string name, int count)
    { Require(result.Code == code && result.Name == name && result.Hashes.Length == count); }
    /// <summary>
    /// Reads a whole file of 1 to limit bytes and checks for links before and after the read. The
    /// final ReadByte must hit end of stream, so a file that grew after its length was read is
    /// rejected.
    /// </summary>
    internal static byte[] ReadBounded(string path, int limit)
    {
        LaunchSafety.EnsureNoLinks(path, false);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Require(stream.Length > 0 && stream.Length <= limit);
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        Require(stream.ReadByte() == -1);
        LaunchSafety.EnsureNoLinks(path, false);
        return bytes;
    }

    /// <summary>
    /// The first link check accepts a path that does not exist yet; the second runs on the created
    /// directory.
    /// </summary>
    static void MakeDirectories(string path)
    {
        LaunchSafety.EnsureNoLinks(path, true);
        Directory.CreateDirectory(path);
        LaunchSafety.EnsureNoLinks(path, false);
    }

    /// <summary>
    /// Writes metadata once. An existing file with identical content is accepted as it is, while a
    /// directory or different content fails. New content goes to a uniquely named temporary file in
    /// the same folder, is flushed to disk and verified. It is then moved in without overwrite, so
    /// a file that appeared meanwhile makes the move throw, and it is verified again.
    /// </summary>
    void StoreMetadata(string directory, string name, byte[] bytes)
    {
        cancellation.ThrowIfCancellationRequested();
        string path = Path.Combine(directory, name);
        LaunchSafety.EnsureNoLinks(path, true);
        if (File.Exists(path) || Directory.Exists(path))
        {
            Require(File.Exists(path) && Hash(ReadBounded(path, bytes.Length)) == Hash(bytes));
            return;
        }
        string temporary = Path.Combine(directory, "metadata-" + Environment.ProcessId + "-" +
            Guid.NewGuid().ToString("N") + ".partial");
        // Set only after CreateNew succeeds and cleared after the move, so the finally block
        // deletes only this call's own leftover file.
        bool deleteTemporary = false;
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                deleteTemporary = true;
                stream.Write(bytes); stream.Flush(true);
            }
            Require(Hash(ReadBounded(temporary, bytes.Length)) == Hash(bytes));
            cancellation.ThrowIfCancellationRequested();
            LaunchSafety.EnsureNoLinks(directory, false); LaunchSafety.EnsureNoLinks(path, true);
            File.Move(temporary, path, false); deleteTemporary = false;
            Require(Hash(ReadBounded(path, bytes.Length)) == Hash(bytes));
        }
        finally
        {
            if (deleteTemporary) { LaunchSafety.EnsureNoLinks(temporary, false); File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Holds a Play-ready context and its host between operations. Clear detaches the host before
    /// disposing it, so a throwing Dispose leaves no reference behind.
    /// </summary>
    internal sealed class ReadySession : IDisposable
    {
        internal Context? Context;
        internal AlraLix.HostSession? Host;
        internal void Clear()
        {
            Context = null;
            AlraLix.HostSession? host = Host;
            Host = null;
            host?.Dispose();
        }
        public void Dispose() => Clear();
    }

    /// <summary>
    /// Mutable working state for one operation; InspectCore replaces State, and PlayPrepared
    /// refreshes RunningClients.
    /// </summary>
    internal sealed class Context
    {
        internal string Root = "", ManifestPath = "", GuardPath = "";
        internal Catalog Bundle = null!;
        internal LauncherState State = null!;
        internal bool RunningClients;
        internal bool UsesLiveConfig;
    }
    /// <summary>
    /// A validated channel bundle; SelectOfflineCandidate sets Offline on the instance it picks.
    /// </summary>
    internal sealed class Catalog
    {
        internal ApprovedChannel Channel = null!;
        internal Release Release = null!;
        internal byte[] Manifest = [], Guard = [];
        internal bool Offline;
    }
    /// <summary>
    /// A parsed engine reply. Hashes hold one to three entries, Fps is set only by FPS_SET, and Run
    /// copies UsesLiveConfig from the engine.
    /// </summary>
    internal sealed class EngineResult
    {
        internal int Code;
        internal string Name = "";
        internal string[] Hashes = [];
        internal int Fps;
        internal bool UsesLiveConfig;
    }
}
