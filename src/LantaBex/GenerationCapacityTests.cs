/*
 * Fills a temporary store with 255 chained generations that alternate between two legacy releases.
 * It then checks that a Store accepts one more, reaching 256, and refuses the next with
 * GENERATION_CAPACITY_REVIEW_REQUIRED without changing any file. Each receipt hash becomes the
 * next plan's parent, starting from the 64-zero value. After the refusal the store must still
 * report applied, and Rollback must move it to rolled_back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LantaBex;

internal static class GenerationCapacityTests
{
    private static readonly string Zero = new('0', 64);
    private static readonly string A = new('a', 64);
    private static readonly string B = new('b', 64);

    /// <summary>
    /// Builds a manifest whose name and key follow ParseLegacy's hash-derived pattern; for A the
    /// name is lab_custom_capacity_aaaaaaaaaaaa.tre with size 1.
    /// </summary>
    private static byte[] Manifest(string sha)
    {
        string name = "lab_custom_capacity_" + sha[..12] + ".tre";
        return JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                schema = "gartenix-tre-release-v1",
                release_id = "capacity",
                channel = "alpha",
                files = new[] { new { name, size = 1, sha256 = sha, key = "objects/" + sha + "/" + name } },
                load_order = new[] { name }
            });
    }

    /// <summary>
    /// Hashes the sorted "relative path=content hash" lines, so adding, removing, renaming or
    /// changing any file under root changes the result.
    /// </summary>
    private static string Snapshot(string root)
    {
        return Core.Hash(Encoding.UTF8.GetBytes(string.Join("\n", Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(static p => p, StringComparer.Ordinal).Select(p => Path.GetRelativePath(root, p) + "=" + Core.Hash(File.ReadAllBytes(p))))));
    }

    internal static void Run()
    {
        string root = Path.Combine(Path.GetTempPath(), "elder-capacity-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            byte[] ma = Manifest(A), mb = Manifest(B), gb = Encoding.ASCII.GetBytes("offline-capacity-test-guard");
            Release ra = Core.Parse(ma, Core.Hash(ma)), rb = Core.Parse(mb, Core.Hash(mb));
            // The starting config points searchTree_00_26 at ra in exactly the SharedFile shape
            // ReplaceOwned requires.
            byte[] original = Encoding.ASCII.GetBytes("[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_26=" + ra.Name + "\n"), current = original;
            string predecessor = Zero; Release previous = ra;
            string generations = Path.Combine(root, ".elder-generations-v1"), live = Path.Combine(root, "swgemu_live.cfg");
            Directory.CreateDirectory(generations);
            for (int i = 0; i < 255; i++)
            {
                // previous starts as ra, so the first generation installs rb; after 255 steps
                // previous is rb.
                Release next = previous.Name == ra.Name ? rb : ra;
                byte[] manifestBytes = next.Name == ra.Name ? ma : mb;
                // current is passed as its own verified predecessor because the loop just produced
                // it.
                byte[] candidate = Core.ReplaceOwned(current, current, previous.Name, next);
                Transition t = Core.Plan(current, candidate, next, predecessor, A, B);
                string directory = Path.Combine(generations, t.Id);
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, "manifest.json"), manifestBytes);
                File.WriteAllBytes(Path.Combine(directory, "publication-guard.json"), gb);
                File.WriteAllBytes(Path.Combine(directory, "receipt.txt"), t.Receipt);
                File.WriteAllBytes(Path.Combine(directory, "before.cfg"), current);
                File.WriteAllBytes(Path.Combine(directory, "after.cfg"), candidate);
                File.WriteAllText(Path.Combine(directory, "applied.txt"),
                    "EH_GEN_EVENT_V1\napplied\n" + t.Id + "\n" + Core.Hash(t.Receipt) + "\n" + t.OriginalSha + "\n" + t.CandidateSha + "\n", new UTF8Encoding(false));
                // The receipt hash chains into the next plan, and the candidate becomes the next
                // generation's before image.
                predecessor = Core.Hash(t.Receipt); current = candidate; previous = next;
            }
            File.WriteAllBytes(live, current);
            // The store gets a no-op action and a guard function that returns the hash of whatever
            // bytes it receives.
            var store = new Store(root, "swgemu_live.cfg", () => { },
                static (g, _) => Core.Hash(g));
            // Rebuilds each transition's candidate from its before bytes by swapping the other
            // release's name for the transition's own, and requires the result to hash to
            // CandidateSha.
            Action<byte[], Transition> runtime = (before, t) => Core.Require(
                Core.Hash(Core.ReplaceOwned(before, before, t.Name == ra.Name ? rb.Name : ra.Name, t.Release)) == t.CandidateSha);
            StoredState state = store.Inspect(Zero, original, runtime);
            Core.Require(state.State == "applied");
            // next8 is ra because previous ended at rb; applying it creates the 256th generation
            // directory.
            Release next8 = previous.Name == ra.Name ? rb : ra;
            byte[] manifest8 = next8.Name == ra.Name ? ma : mb;
            byte[] candidate8 = Core.ReplaceOwned(current, current, previous.Name, next8);
            Transition accepted = Core.Plan(current, candidate8, next8, state.Tip, A, B);
            store.Apply(accepted, manifest8, gb, state);
            Core.Require(Directory.EnumerateDirectories(generations).Count() == 256);
            // With the newest applied.txt removed, the test still expects Inspect to report
            // applied before the over-cap attempt.
            File.Delete(Path.Combine(generations, accepted.Id, "applied.txt"));
            state = store.Inspect(Zero, original, runtime);
            Core.Require(state.State == "applied");
            Release next9 = next8.Name == ra.Name ? rb : ra;
            byte[] manifest9 = next9.Name == ra.Name ? ma : mb;
            byte[] candidate9 = Core.ReplaceOwned(candidate8, candidate8, next8.Name, next9);
            Transition rejected = Core.Plan(candidate8, candidate9, next9, state.Tip, A, B);
            // The snapshot taken before the attempt shows that the refused Apply leaves every file
            // byte-identical.
            string before9 = Snapshot(root); bool capped = false;
            try { store.Apply(rejected, manifest9, gb, state); }
            catch (InvalidOperationException ex) { capped = ex.Message == "GENERATION_CAPACITY_REVIEW_REQUIRED"; }
            Core.Require(capped && Snapshot(root) == before9 && Core.Hash(File.ReadAllBytes(live)) == accepted.CandidateSha &&
                Directory.EnumerateDirectories(generations).Count() == 256);
            Core.Require(store.Inspect(Zero, original, runtime).State == "applied");
            // Rolls back from the state read before the refused attempt and expects Inspect to
            // report rolled_back.
            store.Rollback(state);
            Core.Require(store.Inspect(Zero, original, runtime).State == "rolled_back");
        }
        finally { Directory.Delete(root, true); }
    }
}
