/*
 * Runs the generation store end to end in a fresh directory under the system temp path. It writes
 * a baseline config, builds release manifests, plans each change with Core.Plan, and drives
 * Store.Apply, Resume and Rollback, calling Store.Inspect again after every step. Each plan takes
 * the Tip from the latest inspection, so the steps must run in the order written. Interrupted
 * applies are simulated by deleting applied.txt and rewriting the config, and a tampered stored
 * manifest must make Inspect throw. Run also starts the repeated-configuration scenario and two
 * other test classes before returning a fixed value.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LantaBex;

internal static class GenerationSetStoreTests
{
    /// <summary>
    /// Three 64-character strings, each one digit repeated, passed where Inspect and Plan expect
    /// digests.
    /// </summary>
    private static readonly string Zero = new('0', 64), A = new('a', 64), B = new('b', 64);
    private static void Check(bool b) { Core.Require(b); }

    /// <summary>
    /// Builds an archive entry from the ASCII hash of the token, with the first 12 hash characters
    /// embedded in both name and key. Size is the token length, so "base" gives Size 4.
    /// </summary>
    private static ArchiveEntry File(string token)
    {
        string sha = Core.Hash(Encoding.ASCII.GetBytes(token));
        return new() { Name = "lab_custom_" + token + "_" + sha[..12] + ".tre", Sha = sha, Size = token.Length, Key = "objects/" + sha + "/lab_custom_" + token + "_" + sha[..12] + ".tre" };
    }
    /// <summary>
    /// Manifests are serialized from anonymous objects. The legacy form is the v1 format with no
    /// retire list, and the set form adds an explicit load_order and retire list.
    /// </summary>
    private static byte[] Manifest(ArchiveEntry[] files, bool legacy = false, string[] retired = null)
    {
        // The v1 form has no predecessor and no retire field. The v2 form always names A as
        // predecessor, and a null retired argument becomes an empty array. In both forms
        // load_order copies the order of files.
        return legacy
            ? JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "gartenix-tre-release-v1", release_id = "legacy", channel = "alpha",
                files = files.Select(f => new { name = f.Name, size = f.Size, sha256 = f.Sha, key = f.Key }),
                load_order = files.Select(f => f.Name)
            })
            : JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "gartenix-tre-release-v2", release_id = "set-store", channel = "alpha", predecessor_manifest_sha256 = A,
                files = files.Select(f => new { name = f.Name, size = f.Size, sha256 = f.Sha, key = f.Key }),
                load_order = files.Select(f => f.Name), retire = retired ?? Array.Empty<string>()
            });
    }
    /// <summary>
    /// Adds a module, then retires it. The resulting config must match the cold install's bytes
    /// while the active manifest differs, and resume and rollback must move correctly between those
    /// generations.
    /// </summary>
    private static void RepeatedConfiguration()
    {
        // The "N" Guid format gives 32 hex digits with no hyphens, so each run gets its own
        // directory name.
        string root = Path.Combine(Path.GetTempPath(), "elder-set-repeat-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string cfg = Path.Combine(root, "swgemu_live.cfg");
        try
        {
            byte[] baseline = Encoding.ASCII.GetBytes("[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_25=base.tre\n");
            System.IO.File.WriteAllBytes(cfg, baseline);
            var baseEntry = File("base"); var mod = File("probe");
            // The retired manifest has the same single archive as first, but naming probe in
            // retire changes its bytes, so r3's manifest digest differs from r1's.
            byte[] first = Manifest(new[] { baseEntry }), cumulative = Manifest(new[] { baseEntry, mod }), retired = Manifest(new[] { baseEntry }, false, new[] { mod.Name });
            Release r1 = Core.Parse(first, Core.Hash(first)); Release r2 = Core.Parse(cumulative, Core.Hash(cumulative)); Release r3 = Core.Parse(retired, Core.Hash(retired));
            byte[] guard = Encoding.ASCII.GetBytes("synthetic-repeat-guard");
            // The callback does nothing, and the guard digest hashes only the guard bytes,
            // ignoring the release.
            var store = new Store(root, "swgemu_live.cfg", () => { }, (g, r) => Core.Hash(g));
            // Inspect calls this to rebuild the candidate from the config bytes before the change
            // and the transition's two releases, and requires the result's hash to equal the
            // recorded CandidateSha.
            Action<byte[], Transition> validate = (before, t) => Check(Core.Hash(Core.ReplaceOwnedSet(before, before, t.PreviousRelease, t.Release)) == t.CandidateSha);
            Func<StoredState> inspect = () => store.Inspect(Zero, baseline, validate);
            // Reads the current state and config, moves the owned set from the active release to
            // r, and plans from state.Tip. Each call therefore chains onto whatever transition was
            // applied last.
            Func<byte[], Release, Transition> apply = (manifest, r) =>
            {
                StoredState state = inspect(); byte[] before = System.IO.File.ReadAllBytes(cfg);
                byte[] candidate = Core.ReplaceOwnedSet(before, before, state.ActiveRelease, r);
                Transition t = Core.Plan(before, candidate, r, state.Tip, A, B);
                store.Apply(t, manifest, guard, state); return t;
            };

            Transition cold = apply(first, r1); Check(inspect().ActiveRelease.ManifestSha == r1.ManifestSha);
            Transition add = apply(cumulative, r2); Check(inspect().ActiveRelease.ManifestSha == r2.ManifestSha);
            Transition remove = apply(retired, r3);
            // Retiring probe leaves only base, so the config bytes equal the cold install's even
            // though r3 and r1 are different manifests.
            Check(remove.CandidateSha == cold.CandidateSha && r3.ManifestSha != r1.ManifestSha && inspect().ActiveRelease.ManifestSha == r3.ManifestSha);
            // Removing the applied marker and putting back the add candidate mimics a crash
            // mid-apply. Inspect must then report not_applied, keep r2 active, and show a pending
            // transition from r2.
            System.IO.File.Delete(Path.Combine(root, ".elder-generations-v1", remove.Id, "applied.txt"));
            System.IO.File.WriteAllBytes(cfg, add.Candidate);
            StoredState consistent = inspect();
            Check(consistent.State == "not_applied" && consistent.ActiveRelease.ManifestSha == r2.ManifestSha);
            Check(consistent.Transition.PreviousRelease.ManifestSha == r2.ManifestSha);
            // Resume completes the pending retire so r3 becomes active, and Rollback then reverts
            // to r2.
            store.Resume(consistent); Check(inspect().ActiveRelease.ManifestSha == r3.ManifestSha);
            store.Rollback(inspect()); Check(inspect().ActiveRelease.ManifestSha == r2.ManifestSha);
            // Reapplying the same retire manifest after the rollback must again produce the
            // cold-install candidate.
            Check(apply(retired, r3).CandidateSha == cold.CandidateSha && inspect().ActiveRelease.ManifestSha == r3.ManifestSha);
            store.Rollback(inspect()); Check(inspect().ActiveRelease.ManifestSha == r2.ManifestSha);
            // Even a plan whose before and after bytes are identical records OriginalSha as the
            // hash of its input.
            Check(Core.Plan(add.Candidate, add.Candidate, r2, A, A, B).OriginalSha == Core.Hash(add.Candidate));
        }
        finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// Walks a legacy single-archive install through migration to a set, an interrupted apply, a
    /// replacement, a cleanup, a double rollback, a reinstall and a tamper check.
    /// </summary>
    internal static int Run()
    {
        string root = Path.Combine(Path.GetTempPath(), "elder-set-store-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string cfg = Path.Combine(root, "swgemu_live.cfg");
        try
        {
            var a = File("cumulative"); var b = File("module"); var c = File("replacement");
            byte[] baseline = Encoding.ASCII.GetBytes("[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_25=base.tre\n");
            System.IO.File.WriteAllBytes(cfg, baseline);
            // depot is a v1 manifest holding a. full adds b. The replace manifest swaps b for c
            // and retires b. The cleanup manifest keeps a and retires both b and c.
            byte[] rawDepot = Manifest(new[] { a }, true);
            byte[] rawFull = Manifest(new[] { a, b });
            byte[] rawReplace = Manifest(new[] { a, c }, false, new[] { b.Name });
            byte[] rawCleanup = Manifest(new[] { a }, false, new[] { b.Name, c.Name });
            Release depot = Core.Parse(rawDepot, Core.Hash(rawDepot));
            Release full = Core.Parse(rawFull, Core.Hash(rawFull));
            Release move = Core.Parse(rawReplace, Core.Hash(rawReplace));
            Release cleanup = Core.Parse(rawCleanup, Core.Hash(rawCleanup));
            // Appends a at priority 26 after the baseline's priority-25 entry, giving the config
            // the legacy release is expected to produce.
            byte[] legacyConfig = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(baseline) + "searchTree_00_26=" + depot.Name + "\n");
            Action<byte[], Transition> validate = (before, t) =>
            {
                Release previous = t.PreviousRelease;
                // For set releases the expected config is rebuilt from the owned set. For the
                // legacy release only legacyConfig passes.
                byte[] expected = t.Release.IsSet ? Core.ReplaceOwnedSet(before, before, previous, t.Release) : legacyConfig;
                Check(Core.Hash(expected) == t.CandidateSha);
            };
            var store = new Store(root, "swgemu_live.cfg", () => { }, (guard, r) => Core.Hash(guard));
            byte[] guard = Encoding.ASCII.GetBytes("synthetic-offline-test-guard");

            Func<StoredState> inspect = () => store.Inspect(Zero, baseline, validate);
            StoredState none = inspect();
            // The cold install plans from baseline to legacyConfig, starting from the tip of the
            // empty store.
            Transition cold = Core.Plan(baseline, legacyConfig, depot, none.Tip, A, B);
            store.Apply(cold, rawDepot, guard, none);
            Check(inspect().State == "applied");
            // A depot-only user migrates to the complete set through a normal journal transition.
            byte[] migrated = Core.ReplaceOwnedSet(legacyConfig, legacyConfig, depot, full);
            // Inspect is called again so the next plan chains onto the tip of the transition just
            // applied.
            none = inspect();
            Transition addFromDepot = Core.Plan(legacyConfig, migrated, full, none.Tip, A, B);
            store.Apply(addFromDepot, rawFull, guard, none);
            Check(inspect().Transition.Release.AllFiles.Length == 2);

            // Deleting the marker and restoring the pre-migration config leaves the migration
            // pending. Resume must then write the migrated bytes.
            System.IO.File.Delete(Path.Combine(Path.Combine(root, ".elder-generations-v1", addFromDepot.Id), "applied.txt"));
            System.IO.File.WriteAllBytes(cfg, legacyConfig);
            none = inspect();
            Check(none.State == "not_applied");
            store.Resume(none);
            Check(inspect().State == "applied" && Core.Hash(System.IO.File.ReadAllBytes(cfg)) == Core.Hash(migrated));

            byte[] replaced = Core.ReplaceOwnedSet(migrated, migrated, full, move);
            none = inspect();
            Transition replace = Core.Plan(migrated, replaced, move, none.Tip, A, B);
            store.Apply(replace, rawReplace, guard, none);
            Check(inspect().State == "applied");
            byte[] cleaned = Core.ReplaceOwnedSet(replaced, replaced, move, cleanup);
            none = inspect();
            Transition movedCleanup = Core.Plan(replaced, cleaned, cleanup, none.Tip, A, B);
            store.Apply(movedCleanup, rawCleanup, guard, none);
            Check(inspect().Transition.Release.AllFiles.Length == 1);
            // Rolling back the cleanup restores the replaced config. A second rollback is accepted
            // and leaves the state rolled_back.
            store.Rollback(inspect());
            StoredState afterRemoval = inspect();
            Check(afterRemoval.State == "rolled_back" && Core.Hash(System.IO.File.ReadAllBytes(cfg)) == Core.Hash(replaced));
            store.Rollback(afterRemoval); Check(inspect().State == "rolled_back");
            // The reinstall is planned from afterRemoval.Tip, the state captured between the two
            // rollbacks.
            Transition movedReinstall = Core.Plan(replaced, cleaned, cleanup, afterRemoval.Tip, A, B);
            store.Apply(movedReinstall, rawCleanup, guard, afterRemoval);
            Check(inspect().State == "applied");
            // The first transition's receipt is still on disk after all the later transitions.
            Check(System.IO.File.Exists(Path.Combine(root, ".elder-generations-v1", cold.Id, "receipt.txt")));
            string applied = Path.Combine(root, ".elder-generations-v1", movedReinstall.Id, "manifest.json");
            // Overwriting the applied manifest with different valid bytes must make Inspect throw
            // InvalidOperationException. Restoring the original bytes brings the state back to
            // applied.
            byte[] original = System.IO.File.ReadAllBytes(applied); System.IO.File.WriteAllBytes(applied, rawFull);
            bool incomplete = false;
            try { inspect(); } catch (InvalidOperationException) { incomplete = true; }
            Check(incomplete); System.IO.File.WriteAllBytes(applied, original); Check(inspect().State == "applied");
            RepeatedConfiguration();
            GenerationCapacityTests.Run();
            GenerationMetadataOnlyTests.Run();
            return 44;
        }
        finally { Directory.Delete(root, true); }
    }
}
