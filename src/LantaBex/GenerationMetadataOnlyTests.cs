/*
 * Exercises the generation store on synthetic manifests. Run builds a temp root with a baseline
 * config. It applies releases through a helper that always plans from the live file and the
 * freshly inspected tip. It then edits marker and temp files inside generation directories to
 * check recovery, resume, rollback and drift refusal. LegacyToSet repeats the scenario for a
 * migration from a v1 single-archive release to a v2 set, in its own temp root.
 */
using System.Text.Json;
using LantaBex;
using static LantaBex.SetCore;

namespace LantaBex;

// Synthetic-only metadata-only proof. These byte vectors are not approved manifests.
internal static class GenerationMetadataOnlyTests
{
    /// <summary>
    /// Strings of one repeated hex digit, 64 characters long, used wherever a well-formed sha256
    /// value is needed.
    /// </summary>
    private static readonly string Zero = new string('0', 64), A = new string('a', 64), B = new string('b', 64), C = new string('c', 64);
    /// <summary>
    /// Builds one archive whose name ends in A's first 12 characters and whose key is
    /// objects/A/name, the shape SetCore.Parse demands; callers vary only the retire list.
    /// </summary>
    private static byte[] Manifest(string[] retired) => JsonSerializer.SerializeToUtf8Bytes(new { schema = "gartenix-tre-release-v2", release_id = "metadata-only", channel = "alpha", predecessor_manifest_sha256 = B, files = new[] { new { name = "lab_custom_base_" + A[..12] + ".tre", size = 1L, sha256 = A, key = "objects/" + A + "/lab_custom_base_" + A[..12] + ".tre" } }, load_order = new[] { "lab_custom_base_" + A[..12] + ".tre" }, retire = retired });
    /// <summary>
    /// Passes only if the action throws InvalidOperationException; other exceptions propagate, and
    /// a normal return hands false to Core.Require.
    /// </summary>
    private static void Refuse(Action action) { var refused = false; try { action(); } catch (InvalidOperationException) { refused = true; } Core.Require(refused); }
    private static void LegacyToSet()
    {
        var root = Path.Combine(Path.GetTempPath(), "elder-metadata-migration-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        try
        {
            var measuredV2Manifest = Manifest(Array.Empty<string>()); var guard = System.Text.Encoding.ASCII.GetBytes("synthetic-migration-guard");
            var v2 = Core.Parse(measuredV2Manifest, Core.Hash(measuredV2Manifest));
            // The v1 manifest lists exactly the archive parsed from the v2 manifest, so both
            // describe the same file.
            var legacyManifest = JsonSerializer.SerializeToUtf8Bytes(new { schema = "gartenix-tre-release-v1", release_id = "legacy", channel = "alpha", files = new[] { new { name = v2.Name, size = v2.Size, sha256 = v2.Sha, key = v2.Key } }, load_order = new[] { v2.Name } });
            var legacy = Core.Parse(legacyManifest, Core.Hash(legacyManifest));
            var baseline = System.Text.Encoding.ASCII.GetBytes("[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_25=base.tre\n"); var installed = Core.ReplaceOwnedSet(baseline, baseline, null, v2);
            var cfg = Path.Combine(root, "swgemu_live.cfg"); File.WriteAllBytes(cfg, baseline);
            var store = new Store(root, "swgemu_live.cfg", () => { }, (bytes, _) => Core.Hash(bytes));
            // A set release is checked by rebuilding its candidate from the before bytes; a
            // non-set release must match installed directly.
            Action<byte[], Transition> validate = (before, t) => Core.Require(Core.Hash(t.Release.IsSet ? Core.ReplaceOwnedSet(before, before, t.PreviousRelease, t.Release) : installed) == t.CandidateSha);
            Func<StoredState> inspect = () => store.Inspect(Zero, baseline, validate);
            var migration = Core.Plan(baseline, installed, legacy, Zero, A, B); store.Apply(migration, legacyManifest, guard, inspect());
            var disabled = inspect(); Core.Require(!disabled.ActiveRelease.IsSet);
            // Swapping the legacy entry for the v2 set must reproduce installed byte for byte,
            // since both name the same archive.
            var v2Rebuilt = Core.ReplaceOwnedSet(installed, installed, disabled.ActiveRelease, v2); Core.Require(Core.Hash(v2Rebuilt) == Core.Hash(installed));
            var enable = Core.Plan(installed, v2Rebuilt, v2, disabled.Tip, A, B); store.Apply(enable, measuredV2Manifest, guard, disabled);
            Core.Require(inspect().ActiveRelease.IsSet && inspect().ActiveRelease.ManifestSha == v2.ManifestSha);
            // Rolling back the enable restores the legacy release and leaves the config at
            // installed.
            store.Rollback(inspect());
            Core.Require(!inspect().ActiveRelease.IsSet && inspect().ActiveRelease.ManifestSha == legacy.ManifestSha && Core.Hash(File.ReadAllBytes(cfg)) == Core.Hash(installed));
        }
        finally { Directory.Delete(root, true); }
    }
    internal static void Run()
    {
        var root = Path.Combine(Path.GetTempPath(), "elder-metadata-only-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        try
        {
            // One SharedFile section with priority 26 and a row-25 entry, a layout
            // SetCore.ReplaceOwned accepts for a first install.
            var cfg = Path.Combine(root, "swgemu_live.cfg"); var baseline = System.Text.Encoding.ASCII.GetBytes("[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_25=base.tre\n"); File.WriteAllBytes(cfg, baseline);
            // The three manifests share one archive and differ only in retired names; the test
            // asserts moving between them leaves config bytes unchanged.
            var m1b = Manifest(Array.Empty<string>()); var m2b = Manifest(new[] { "lab_custom_probe_" + B[..12] + ".tre" }); var m3b = Manifest(new[] { "lab_custom_probe_" + B[..12] + ".tre", "lab_custom_probe_" + C[..12] + ".tre" }); var guard = System.Text.Encoding.ASCII.GetBytes("synthetic-metadata-guard");
            var m1 = Core.Parse(m1b, Core.Hash(m1b)); var m2 = Core.Parse(m2b, Core.Hash(m2b)); var m3 = Core.Parse(m3b, Core.Hash(m3b));
            var store = new Store(root, "swgemu_live.cfg", () => { }, (bytes, _) => Core.Hash(bytes));
            Action<byte[], Transition> validate = (before, t) => Core.Require(Core.Hash(Core.ReplaceOwnedSet(before, before, t.PreviousRelease, t.Release)) == t.CandidateSha);
            Func<StoredState> inspect = () => store.Inspect(Zero, baseline, validate);
            // Each step plans from the live config and the tip of a fresh inspection, so
            // transitions chain on what the store last recorded.
            Func<byte[], Release, Transition> apply = (manifest, release) => { var state = inspect(); var current = File.ReadAllBytes(cfg); var candidate = Core.ReplaceOwnedSet(current, current, state.ActiveRelease, release); var transition = Core.Plan(current, candidate, release, state.Tip, A, B); store.Apply(transition, manifest, guard, state); return transition; };
            // m2's candidate equals its original, and Classify must call such a transition
            // recovery_required.
            apply(m1b, m1); var zero = apply(m2b, m2); Core.Require(zero.OriginalSha == zero.CandidateSha && inspect().ActiveRelease.ManifestSha == m2.ManifestSha); Core.Require(Core.Classify(zero, zero.Candidate) == "recovery_required");
            // Removing applied.txt while publish.tmp holds the candidate mimics an interrupted
            // publish: inspection falls back to m1 as not_applied, and Resume completes m2.
            var zeroDir = Path.Combine(root, ".elder-generations-v1", zero.Id); File.Delete(Path.Combine(zeroDir, "applied.txt")); File.WriteAllBytes(Path.Combine(zeroDir, "publish.tmp"), zero.Candidate); var disabled = inspect(); Core.Require(disabled.State == "not_applied" && disabled.ActiveRelease.ManifestSha == m1.ManifestSha); store.Resume(disabled); Core.Require(inspect().State == "applied" && inspect().ActiveRelease.ManifestSha == m2.ManifestSha);
            // Resume has consumed publish.tmp; with the marker gone and no temp file, Resume must
            // still restore m2.
            File.Delete(Path.Combine(zeroDir, "applied.txt")); Core.Require(!File.Exists(Path.Combine(zeroDir, "publish.tmp"))); store.Resume(inspect()); Core.Require(inspect().ActiveRelease.ManifestSha == m2.ManifestSha);
            // Deleting an older generation's applied marker makes inspection refuse; the saved
            // marker bytes are written back before continuing.
            var second = apply(m3b, m3); Core.Require(second.OriginalSha == second.CandidateSha && inspect().ActiveRelease.ManifestSha == m3.ManifestSha); var appliedMarker = File.ReadAllBytes(Path.Combine(zeroDir, "applied.txt")); File.Delete(Path.Combine(zeroDir, "applied.txt")); Refuse(() => inspect()); File.WriteAllBytes(Path.Combine(zeroDir, "applied.txt"), appliedMarker);
            // The second rollback must leave m2 active.
            store.Rollback(inspect()); Core.Require(inspect().State == "rolled_back" && inspect().ActiveRelease.ManifestSha == m2.ManifestSha); store.Rollback(inspect()); Core.Require(inspect().ActiveRelease.ManifestSha == m2.ManifestSha);
            // Without rolled-back.txt the rollback is pending with m3 active; Resume is refused
            // and only Rollback finishes it, including when restore.tmp holds the original bytes.
            var secondDir = Path.Combine(root, ".elder-generations-v1", second.Id); File.Delete(Path.Combine(secondDir, "rolled-back.txt")); var interrupted = inspect(); Core.Require(interrupted.State == "rollback_pending" && interrupted.ActiveRelease.ManifestSha == m3.ManifestSha); Refuse(() => store.Resume(interrupted)); store.Rollback(interrupted); Core.Require(inspect().ActiveRelease.ManifestSha == m2.ManifestSha); File.Delete(Path.Combine(secondDir, "rolled-back.txt")); File.WriteAllBytes(Path.Combine(secondDir, "restore.tmp"), second.Original); store.Rollback(inspect()); Core.Require(inspect().State == "rolled_back");
            // Appended drift makes inspection refuse until the candidate bytes are written back;
            // rollback then restores both the release and the pre-t5 file hash.
            var t5 = apply(m3b, m3); Core.Require(t5.Id != second.Id && inspect().ActiveRelease.ManifestSha == m3.ManifestSha); File.AppendAllText(cfg, "# drift\n"); Refuse(() => inspect()); File.WriteAllBytes(cfg, t5.Candidate); Core.Require(inspect().ActiveRelease.ManifestSha == m3.ManifestSha); store.Rollback(inspect()); Core.Require(inspect().ActiveRelease.ManifestSha == m2.ManifestSha && Core.Hash(File.ReadAllBytes(cfg)) == t5.OriginalSha);
            var legacy = new Release { ManifestSha = A, Name = m1.Name, Sha = m1.Sha, Key = m1.Key, Size = m1.Size };
            // A hand-built release setting only the single-archive fields, under an arbitrary
            // manifest hash, must be refused by Core.Plan.
            Refuse(() => Core.Plan(t5.Original, t5.Original, legacy, Zero, A, B));
        }
        finally { Directory.Delete(root, true); }
        LegacyToSet();
    }
}
