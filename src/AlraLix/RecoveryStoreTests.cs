/*
 * Drives the real generation store's recovery logic against a throwaway temp folder that holds
 * synthetic config and release bytes, and checks the results from outside. Each scenario builds
 * its own Fixture and injects an IOException at a chosen preflight call to stop Apply or Rollback
 * midway. It then checks the generation folder's marker files, the live config hash and the state
 * the store reports. Before repeated or refused calls, it snapshots every file hash and folder
 * under the fixture root, so any write, deletion or rewrite those calls make fails a check. Run
 * calls the six scenarios in a fixed order and throws on the first failed check.
 */
using System.Globalization;
using System.Text;
using LantaBex;

namespace AlraLix;

internal static class RecoveryStoreTests {
    /// <summary>
    /// Failures throw instead of returning, so Run stops at the first broken expectation, and the
    /// detail names the check.
    /// </summary>
    private static void Check(bool yes, string detail) {
        if (!yes) throw new InvalidOperationException("RECOVERY_SELFTEST_FAILED: " + detail);
    }
    /// <summary>
    /// True only for an InvalidOperationException whose message is exactly GENERATION_REFUSED. A
    /// normal return gives false, as does any other InvalidOperationException, including a failed
    /// Check inside the action, and other exception types propagate.
    /// </summary>
    private static bool Refuses(Action action) {
        try { action(); return false; }
        catch (InvalidOperationException e) { return e.Message == "GENERATION_REFUSED"; }
    }
    internal static void Run() {
        ApplyInterruptedResumeRepeated();
        RollbackInterruptedRepeated();
        ApplyReplacedBeforeMarker();
        RollbackReplacedBeforeMarker();
        ForeignAfterApply();
        ForeignDuringRollback();
        Console.WriteLine("PASS real GenerationStore synthetic recovery: interrupted Apply/Resume; rollback-intent recovery; post-replace missing-marker recovery; repeated actions; foreign config refused with evidence intact; no game/client/network");
    }
    private static void ApplyInterruptedResumeRepeated() {
        Fixture f = new("apply");
        StoredState baseline = f.Inspect();
        Check(baseline.State == "baseline", "baseline");
        // A count of 3 makes the third preflight call throw. The checks below show this happens
        // after the receipt and publish.tmp are written but before the live config is replaced or
        // applied.txt exists.
        f.InterruptApplyPublication();
        f.Interrupted(() => f.Store.Apply(f.Plan, f.Manifest, f.Guard, baseline));
        f.LiveIs(f.Original);
        Check(File.Exists(f.GenerationFile("receipt.txt")) && File.Exists(f.GenerationFile("publish.tmp")) && !File.Exists(f.GenerationFile("applied.txt")), "receipt before publication checkpoint");
        StoredState interrupted = f.Inspect();
        // The tip of an interrupted Apply is already the hash of the plan's receipt, which is what
        // lets Resume continue from this stored state.
        Check(interrupted.State == "not_applied" && interrupted.Tip == Core.Hash(f.Plan.Receipt), "interrupted Apply classified");
        f.Store.Resume(interrupted);
        f.LiveIs(f.Candidate);
        StoredState applied = f.Inspect();
        Check(applied.State == "applied", "resumed applied");
        var before = f.Snapshot();
        // Resuming again from either the stale interrupted state or the applied state must leave
        // every file byte-identical.
        f.Store.Resume(interrupted);
        f.Store.Resume(applied);
        f.Unchanged(before);
        // Replaying the first Apply against the old baseline after it has committed must be
        // refused, not run again.
        Check(Refuses(() => f.Store.Apply(f.Plan, f.Manifest, f.Guard, baseline)), "duplicate stale Apply refused");
        f.Unchanged(before);
        f.Store.Rollback(applied);
        f.LiveIs(f.Original);
        StoredState rolled = f.Inspect();
        Check(rolled.State == "rolled_back", "normal rollback");
        before = f.Snapshot();
        f.Store.Rollback(rolled);
        f.Store.Rollback(applied);
        f.Unchanged(before);
        // Once the rollback is done, Resume with a rolled-back state is refused, so it can't undo
        // the rollback.
        Check(Refuses(() => f.Store.Resume(rolled)), "Resume cannot reverse completed rollback");
        f.Unchanged(before);
        // Anchoring the new plan on the rolled-back tip chains a fresh generation; the differing
        // Id shows that the same original and candidate bytes still yield a new generation.
        Transition next = Core.Plan(f.Original, f.Candidate, f.Release, rolled.Tip, f.Profile, f.Closure);
        Check(next.Id != f.Plan.Id, "new generation after rollback");
        f.Store.Apply(next, f.Manifest, f.Guard, rolled);
        f.LiveIs(f.Candidate);
        Check(f.Inspect().State == "applied", "chain after rollback");
    }
    private static void RollbackInterruptedRepeated() {
        Fixture f = new("rollback");
        f.Store.Apply(f.Plan, f.Manifest, f.Guard, f.Inspect());
        StoredState applied = f.Inspect();
        // A count of 2 stops Rollback at its second preflight call, after rollback-intent.txt and
        // restore.tmp exist but before the live file is restored; Rollback with the pending state
        // then finishes the job.
        f.InterruptSecondPreflight();
        f.Interrupted(() => f.Store.Rollback(applied));
        f.LiveIs(f.Candidate);
        Check(File.Exists(f.GenerationFile("rollback-intent.txt")) && File.Exists(f.GenerationFile("restore.tmp")) && !File.Exists(f.GenerationFile("rolled-back.txt")), "rollback intent checkpoint");
        StoredState pending = f.Inspect();
        Check(pending.State == "rollback_pending", "rollback pending classified");
        f.Store.Rollback(pending);
        f.LiveIs(f.Original);
        StoredState recovered = f.Inspect();
        Check(recovered.State == "rolled_back", "rollback resumed");
        var before = f.Snapshot();
        // Both the stale pending state and the finished state must now be no-ops.
        f.Store.Rollback(pending);
        f.Store.Rollback(recovered);
        f.Unchanged(before);
    }
    /// <summary>
    /// Models a crash between replacing the live file and writing applied.txt: the test does the
    /// replace itself, then expects Inspect to report applied and Resume to write only the missing
    /// marker.
    /// </summary>
    private static void ApplyReplacedBeforeMarker() {
        Fixture f = new("apply-postreplace");
        StoredState baseline = f.Inspect();
        f.InterruptApplyPublication();
        f.Interrupted(() => f.Store.Apply(f.Plan, f.Manifest, f.Guard, baseline));
        f.LiveIs(f.Original);
        Check(f.Inspect().State == "not_applied", "pre-replace apply checkpoint");
        // File.Replace with no backup moves publish.tmp over the live config and consumes the temp
        // file, as if the replace finished just before the process died.
        File.Replace(f.GenerationFile("publish.tmp"), f.Target, null);
        f.LiveIs(f.Candidate);
        Check(!File.Exists(f.GenerationFile("applied.txt")), "applied marker absent after replacement");
        StoredState post = f.Inspect();
        Check(post.State == "applied" && post.Tip == Core.Hash(f.Plan.Receipt), "post-replace apply classification");
        var before = f.Snapshot();
        f.Store.Resume(post);
        Check(File.Exists(f.GenerationFile("applied.txt")), "Resume completes applied marker");
        // The expected snapshot gains exactly the new marker with its hash, so Unchanged shows
        // that Resume wrote nothing else and removed nothing.
        before.Add("F:" + Path.GetRelativePath(f.Root, f.GenerationFile("applied.txt")), Core.Hash(File.ReadAllBytes(f.GenerationFile("applied.txt"))));
        f.Unchanged(before);
        Check(f.Inspect().State == "applied", "completed apply classification");
        before = f.Snapshot();
        f.Store.Resume(post);
        f.Store.Resume(f.Inspect());
        f.Unchanged(before);
        f.LiveIs(f.Candidate);
    }
    /// <summary>
    /// Same crash point for rollback. Because the intent file stays and rolled-back.txt is absent,
    /// Inspect must still report rollback_pending even though the live file is already the
    /// original.
    /// </summary>
    private static void RollbackReplacedBeforeMarker() {
        Fixture f = new("rollback-postreplace");
        f.Store.Apply(f.Plan, f.Manifest, f.Guard, f.Inspect());
        StoredState applied = f.Inspect();
        f.InterruptSecondPreflight();
        f.Interrupted(() => f.Store.Rollback(applied));
        f.LiveIs(f.Candidate);
        Check(f.Inspect().State == "rollback_pending", "pre-replace rollback checkpoint");
        File.Replace(f.GenerationFile("restore.tmp"), f.Target, null);
        f.LiveIs(f.Original);
        Check(File.Exists(f.GenerationFile("rollback-intent.txt")) && !File.Exists(f.GenerationFile("rolled-back.txt")), "intent retained and final rollback marker absent");
        StoredState post = f.Inspect();
        Check(post.State == "rollback_pending", "post-replace rollback classification");
        var before = f.Snapshot();
        f.Store.Rollback(post);
        Check(File.Exists(f.GenerationFile("rolled-back.txt")), "Rollback completes final marker");
        // Only the final rollback marker may appear.
        before.Add("F:" + Path.GetRelativePath(f.Root, f.GenerationFile("rolled-back.txt")), Core.Hash(File.ReadAllBytes(f.GenerationFile("rolled-back.txt"))));
        f.Unchanged(before);
        StoredState recovered = f.Inspect();
        Check(recovered.State == "rolled_back", "completed rollback classification");
        before = f.Snapshot();
        f.Store.Rollback(post);
        f.Store.Rollback(recovered);
        f.Unchanged(before);
        f.LiveIs(f.Original);
    }
    /// <summary>
    /// After a successful Apply, the live config is overwritten with unrelated bytes. Inspect,
    /// Resume and Rollback must all refuse and leave that file and every generation record
    /// untouched.
    /// </summary>
    private static void ForeignAfterApply() {
        Fixture f = new("foreign-apply");
        f.Store.Apply(f.Plan, f.Manifest, f.Guard, f.Inspect());
        StoredState applied = f.Inspect();
        f.ForeignConfig();
        var before = f.Snapshot();
        Check(Refuses(() => { f.Inspect(); }), "foreign Inspect refusal");
        f.Unchanged(before);
        Check(Refuses(() => f.Store.Resume(applied)), "foreign Resume refusal");
        f.Unchanged(before);
        Check(Refuses(() => f.Store.Rollback(applied)), "foreign Rollback refusal");
        f.Unchanged(before);
    }
    /// <summary>
    /// The same refusal applies while a rollback is pending, so the interrupted rollback does not
    /// overwrite a config that matches neither side.
    /// </summary>
    private static void ForeignDuringRollback() {
        Fixture f = new("foreign-rollback");
        f.Store.Apply(f.Plan, f.Manifest, f.Guard, f.Inspect());
        StoredState applied = f.Inspect();
        f.InterruptSecondPreflight();
        f.Interrupted(() => f.Store.Rollback(applied));
        StoredState pending = f.Inspect();
        f.ForeignConfig();
        var before = f.Snapshot();
        Check(Refuses(() => { f.Inspect(); }), "pending foreign Inspect refusal");
        f.Unchanged(before);
        Check(Refuses(() => f.Store.Rollback(pending)), "pending foreign Rollback refusal");
        f.Unchanged(before);
    }

    /// <summary>
    /// Holds one scenario's world: a unique temp root, the live config path, the hashes used as
    /// anchor, profile and closure, a one-archive manifest with its guard, the original and
    /// candidate config bytes, the plan between them and the Store under test. interruptAt is the
    /// countdown read by Preflight.
    /// </summary>
    private sealed class Fixture {
        internal readonly string Root; internal readonly string Target; internal readonly string Anchor; internal readonly string Profile; internal readonly string Closure;
        internal readonly byte[] Original; internal readonly byte[] Candidate; internal readonly byte[] Manifest; internal readonly byte[] Guard;
        internal readonly Release Release; internal readonly Transition Plan; internal readonly Store Store;
        private readonly string oldName;
        private int interruptAt;
        internal Fixture(string scenario) {
            // A new GUID per fixture keeps scenarios and repeated runs apart, and the check
            // refuses any path that already exists.
            Root = Path.Combine(Path.GetTempPath(), "GarteNix-RecoverySelfTests-" + scenario + "-" + Guid.NewGuid().ToString("N"));
            Check(!Directory.Exists(Root) && !File.Exists(Root), "fresh fixture");
            Directory.CreateDirectory(Root);
            Target = Path.Combine(Root, "swgemu_live.cfg");
            Anchor = Core.Hash(Bytes("synthetic anchor")); Profile = Core.Hash(Bytes("synthetic profile, not a client")); Closure = Core.Hash(Bytes("synthetic closure"));
            // The archive name embeds the first 12 characters of the archive hash, and the same
            // hash appears as sha256 and in the object key.
            byte[] archive = Bytes("synthetic archive, never installed"); string s = Core.Hash(archive); string name = "lab_custom_fixture_" + s.Substring(0, 12) + ".tre";
            Manifest = Bytes("{\"schema\":\"gartenix-tre-release-v1\",\"release_id\":\"recovery-fixture\",\"channel\":\"fixture\",\"files\":[{\"name\":\"" + name + "\",\"size\":" + archive.Length.ToString(CultureInfo.InvariantCulture) + ",\"sha256\":\"" + s + "\",\"key\":\"objects/" + s + "/" + name + "\"}],\"load_order\":[\"" + name + "\"]}");
            // The release is parsed with the manifest's own hash; the guard repeats
            // Release.ManifestSha and the archive hash and is validated here, before any scenario
            // uses it.
            Release = Core.Parse(Manifest, Core.Hash(Manifest));
            Guard = Bytes("{\"schema\":\"gartenix-publication-guard-v1\",\"manifest_sha256\":\"" + Release.ManifestSha + "\",\"archive_name\":\"" + name + "\",\"archive_sha256\":\"" + s + "\",\"guard_blob_sha1\":\"577f1779cb2a445238bb8d4288c91996852b99d3\",\"gunslinger_publication_held\":true,\"candidate_passed\":true}");
            Core.ValidateGuard(Guard, Release);
            oldName = "lab_custom_fixture_old_111111111111.tre";
            // The original config points searchTree_00_26 at a made-up old archive, and
            // ReplaceOwned, given the original as both of its first two arguments, derives the
            // candidate from it.
            Original = Bytes("[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_26=" + oldName + "\n");
            Candidate = Core.ReplaceOwned(Original, Original, oldName, Release);
            File.WriteAllBytes(Target, Original);
            Plan = Core.Plan(Original, Candidate, Release, Anchor, Profile, Closure);
            // Preflight is handed to the store as a callback, which is how the interruptions are
            // injected.
            Store = new Store(Root, "swgemu_live.cfg", Preflight, null);
        }
        private static byte[] Bytes(string value) { return Encoding.ASCII.GetBytes(value); }
        private void Preflight() {
            Check(Directory.Exists(Root), "fixture exists");
            // Counts down only when armed: with 3, the calls leave 2, 1 and then 0, and the third
            // call throws; at 0 nothing is decremented, so an unarmed fixture never throws.
            if (interruptAt > 0 && --interruptAt == 0) throw new IOException("SYNTHETIC_INTERRUPTION");
        }
        internal void InterruptSecondPreflight() { interruptAt = 2; }
        internal void InterruptApplyPublication() { interruptAt = 3; }
        /// <summary>
        /// The action must hit the injected IOException. Finishing normally fails the check, other
        /// exceptions propagate, and the countdown is cleared either way so later calls run
        /// uninterrupted.
        /// </summary>
        internal void Interrupted(Action action) {
            bool interrupted = false;
            try { action(); }
            catch (IOException e) when (e.Message == "SYNTHETIC_INTERRUPTION") { interrupted = true; }
            finally { interruptAt = 0; }
            Check(interrupted, "injected checkpoint reached");
        }
        internal StoredState Inspect() {
            // The callback requires the stored transition to carry this fixture's manifest,
            // profile and closure, and the owned bytes to equal the original and to reproduce the
            // plan's candidate hash when transformed again.
            return Store.Inspect(Anchor, Original, (owned, t) => {
                Check(t.ManifestSha == Release.ManifestSha && t.Profile == Profile && t.ClosureSha == Closure, "transition identity");
                Check(Core.Hash(owned) == Core.Hash(Original) && t.CandidateSha == Core.Hash(Core.ReplaceOwned(owned, Original, oldName, Release)), "owned transform");
            });
        }
        /// <summary>
        /// Always uses f.Plan.Id, so it names the first plan's folder, never one made by a later
        /// plan.
        /// </summary>
        internal string GenerationFile(string name) { return Path.Combine(Root, ".elder-generations-v1", Plan.Id, name); }
        internal void LiveIs(byte[] expected) { Check(Core.Hash(File.ReadAllBytes(Target)) == Core.Hash(expected), "live config identity"); }
        internal SortedDictionary<string, string> Snapshot() {
            var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // F: keys map relative file paths to content hashes and D: keys mark folders, so even
            // an empty new folder shows up as a difference.
            foreach (string file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories)) result.Add("F:" + Path.GetRelativePath(Root, file), Core.Hash(File.ReadAllBytes(file)));
            foreach (string directory in Directory.GetDirectories(Root, "*", SearchOption.AllDirectories)) result.Add("D:" + Path.GetRelativePath(Root, directory), "directory");
            return result;
        }
        internal void Unchanged(SortedDictionary<string, string> before) {
            SortedDictionary<string, string> after = Snapshot();
            // Equal counts plus every old key present with the same value means nothing was added,
            // removed or rewritten.
            Check(before.Count == after.Count, "evidence file count preserved");
            foreach (var item in before) Check(after.ContainsKey(item.Key) && after[item.Key] == item.Value, "evidence preserved: " + item.Key);
        }
        /// <summary>
        /// Writes bytes that match neither the original nor the candidate into the live config.
        /// </summary>
        internal void ForeignConfig() { File.WriteAllBytes(Target, Bytes("foreign configuration; do not overwrite\n")); }
    }
}
