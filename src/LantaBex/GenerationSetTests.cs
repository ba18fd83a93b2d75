/*
 * Tests Core's manifest parsing, set-transition rules, channel-approval parsing, owned-set config
 * rewriting, classification and receipt layout, working on in-memory data only. A static counter
 * grows with each Check, and the failure message carries that count so the failing assertion can
 * be identified. Run resets the counter, runs the vector tests first, and returns the total.
 * Refuse expects one of three exception types and counts any other outcome as a failure.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LantaBex;

internal static class GenerationSetTests
{
    private static int checks;
    private static readonly string Zero = new('0', 64), A = new('a', 64), B = new('b', 64), C = new('c', 64);
    /// <summary>
    /// If the third check fails, for example, the message ends in "_3".
    /// </summary>
    private static void Check(bool b) { checks += 1; if (!b) throw new Exception("MULTITRE_SELFTEST_FAILED_" + checks.ToString()); }
    private static void Refuse(Action action)
    {
        bool refused = false;
        // Other exception types are not caught and propagate. If no exception is thrown, refused
        // stays false and Check fails.
        try { action(); } catch (Exception e) when (e is InvalidOperationException or JsonException or FormatException) { refused = true; }
        Check(refused);
    }
    /// <summary>
    /// Every entry has Size 7. The sha must be at least 12 characters because its prefix is sliced
    /// into the name and key.
    /// </summary>
    private static ArchiveEntry File(string token, string sha) => new()
    {
        Name = "lab_custom_" + token + "_" + sha[..12] + ".tre", Size = 7, Sha = sha,
        Key = "objects/" + sha + "/lab_custom_" + token + "_" + sha[..12] + ".tre"
    };
    /// <summary>
    /// When order is null, load_order follows the files order. When previous is null, Zero is used
    /// as the predecessor.
    /// </summary>
    private static byte[] Manifest(ArchiveEntry[] files, string[] order = null, string[] retire = null, string previous = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "gartenix-tre-release-v2", release_id = "set-test", channel = "alpha",
            predecessor_manifest_sha256 = previous ?? Zero,
            files = files.Select(f => new { name = f.Name, size = f.Size, sha256 = f.Sha, key = f.Key }),
            load_order = order ?? files.Select(f => f.Name).ToArray(), retire = retire ?? Array.Empty<string>()
        });
    /// <summary>
    /// The declared digest is computed from the same bytes, so it always matches.
    /// </summary>
    private static Release Parse(byte[] b) => Core.Parse(b, Core.Hash(b));
    /// <summary>
    /// The archive digest defaults to ArchiveSetSha(r). Passing another digest produces a
    /// mismatched approval.
    /// </summary>
    private static byte[] Guard(Release r, string digest = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = "gartenix-channel-approval-v5", sequence = 2, manifest_sha256 = r.ManifestSha,
        archive_set_sha256 = digest ?? Core.ArchiveSetSha(r), predecessor_manifest_sha256 = r.PredecessorManifestSha,
        policy_sha256 = A, coverage_evidence_sha256 = A, runtime_evidence_sha256 = B, staging_guard_sha256 = C, approval_id = "set-test",
        channel = "alpha", audience = "public-clean-only",
        scope = "approved-current-release", validation = "complete-set-order-retirements-and-exclusions-verified",
        runtime_validation = "multi-tre-install-update-offline-rollback", server_retirement = "not-attested",
        channel_activation_allowed = true, gunslinger_publication_held = true
    });

    internal static int Run()
    {
        checks = 0;
        GenerationSetVectorTests.Run();
        // Counts one check once the vector tests have finished without throwing.
        Check(true);
        ArchiveEntry one = File("base", A), two = File("module", B), three = File("module2", C);
        Release set = Parse(Manifest(new[] { one }));
        Release multi = Parse(Manifest(new[] { one, two }, previous: set.ManifestSha));
        Check(set.IsSet && Core.Archives(set).Length == 1 && Core.Archives(multi).Length == 2);
        Check(Core.ArchiveSetSha(set) != Core.ArchiveSetSha(multi));
        Release reordered = Parse(Manifest(new[] { one, two }, new[] { two.Name, one.Name }));
        // load_order controls archive order, and the set digest depends on that order, not only on
        // membership.
        Check(Core.Archives(reordered)[0].Name == two.Name && Core.ArchiveSetSha(reordered) != Core.ArchiveSetSha(multi));
        Core.ValidateSetTransition(set, multi); Check(true);
        Release replaced = Parse(Manifest(new[] { one, three }, null, new[] { two.Name }, multi.ManifestSha));
        Core.ValidateSetTransition(multi, replaced); Check(true);
        // The predecessor is C rather than set's digest, yet the transition from set is still
        // accepted.
        Release cleanup = Parse(Manifest(new[] { one, three }, null, new[] { two.Name }, C));
        Core.ValidateSetTransition(set, cleanup); Check(true);
        // Dropping an archive without listing it in retire is refused, whether going back to the
        // smaller set or swapping in a different file.
        Refuse(() => Core.ValidateSetTransition(multi, set));
        Refuse(() => Core.ValidateSetTransition(multi, Parse(Manifest(new[] { one, three }))));
        // Refused manifests: a duplicate file, a load_order missing a file, a duplicate load_order
        // name, retiring a file still shipped, a path-like retire name, and an empty file list.
        Refuse(() => Parse(Manifest(new[] { one, one })));
        Refuse(() => Parse(Manifest(new[] { one, two }, new[] { one.Name })));
        Refuse(() => Parse(Manifest(new[] { one, two }, new[] { one.Name, one.Name })));
        Refuse(() => Parse(Manifest(new[] { one }, retire: new[] { one.Name })));
        Refuse(() => Parse(Manifest(new[] { one }, retire: new[] { "../evil.tre" })));
        Refuse(() => Parse(Manifest(Array.Empty<ArchiveEntry>())));
        ArchiveEntry bad = File("bad", A);
        // A zero size, a size above the 32-bit unsigned range, a URL key and a parent-path name
        // are each refused.
        bad.Size = 0; Refuse(() => Parse(Manifest(new[] { bad })));
        bad.Size = 4294967297L; Refuse(() => Parse(Manifest(new[] { bad })));
        bad.Size = 7; bad.Key = "https://evil.invalid/a"; Refuse(() => Parse(Manifest(new[] { bad })));
        bad.Key = one.Key; bad.Name = "../bad.tre"; Refuse(() => Parse(Manifest(new[] { bad })));
        byte[] raw = Manifest(new[] { one });
        // Refused inputs: a wrong expected digest, a duplicated JSON property and an unknown
        // property.
        Refuse(() => Core.Parse(raw, B));
        Refuse(() => Parse(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(raw).Replace("\"channel\":\"alpha\"", "\"channel\":\"alpha\",\"channel\":\"alpha\""))));
        Refuse(() => Parse(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(raw).Replace("\"channel\":\"alpha\"", "\"channel\":\"alpha\",\"unknown\":1"))));
        // With a matching approval and policy digest A, the parsed ArchiveSha equals the set
        // digest.
        Check(Core.ParseChannelApproval(Guard(multi), multi, A).ArchiveSha == Core.ArchiveSetSha(multi));
        Refuse(() => Core.ParseChannelApproval(Guard(multi, B), multi, A)); // wrong archive digest
        Refuse(() => Core.ParseChannelApproval(Guard(multi), multi, B));    // wrong policy digest
        // An approval with a different validation string is refused.
        Refuse(() => Core.ParseChannelApproval(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(Guard(multi)).Replace("complete-set-order-retirements-and-exclusions-verified", "cumulative-content-and-exclusions-verified")), multi, A));
        Release gunManifest = Parse(Manifest(new[] { File("gunslinger", A) }));
        Refuse(() => Core.ParseChannelApproval(Guard(gunManifest), gunManifest, A));
        // Both guard validators refuse this approval document.
        Refuse(() => Core.ValidateGuard(Guard(multi), multi));
        Refuse(() => Core.ValidatePublicGuard(Guard(multi), multi));

        byte[] depot = Encoding.ASCII.GetBytes("# keep\r\n[SharedFile]\r\nmaxSearchPriority=26\r\nsearchTree_00_25=base.tre\r\n[ClientGame]\r\nloginServerAddress=example\r\n");
        // A user already owning the one-file set receives file two at the next unused priority.
        byte[] desired = Core.ReplaceOwnedSet(depot, depot, null, set);
        // Starting from no owned release, the single archive lands at 26, one past the existing
        // priority-25 entry.
        string desiredText = Encoding.ASCII.GetString(desired);
        Check(desiredText.Contains("searchTree_00_26=" + one.Name + "\r\n"));
        byte[] afterNormal = Core.ReplaceOwnedSet(desired, desired, set, multi);
        string text = Encoding.ASCII.GetString(afterNormal);
        // Adding two raises the maximum to 27, and the trailing section keeps its CRLF bytes.
        Check(text.Contains("maxSearchPriority=27\r\n") && text.Contains("searchTree_00_27=" + two.Name + "\r\n"));
        Check(text.EndsWith("[ClientGame]\r\nloginServerAddress=example\r\n", StringComparison.Ordinal));
        byte[] replacement = Core.ReplaceOwnedSet(afterNormal, afterNormal, multi, replaced);
        Check(!Encoding.ASCII.GetString(replacement).Contains(two.Name) && Encoding.ASCII.GetString(replacement).Contains(three.Name));
        // Refused calls: a base config that differs from the current one, a wrong previous
        // release, and a config that lacks multi's entries.
        Refuse(() => Core.ReplaceOwnedSet(afterNormal, depot, multi, replaced));
        Refuse(() => Core.ReplaceOwnedSet(afterNormal, afterNormal, set, multi));
        Refuse(() => Core.ReplaceOwnedSet(depot, depot, multi, replaced));
        // Settings with owned-looking or hidden tokens are unowned state and cannot be replaced.
        foreach (string token in new[] { "searchTree_00_26=unknown.tre\r\n", "searchTree_00_026=unknown.tre\r\n", "searchTree_00_26=bad value\r\n", "maxSearchPriority=26 # hidden\r\n", ".include hidden.cfg\r\n" })
        {
            // Each token is inserted just before the [ClientGame] header.
            byte[] collision = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(depot).Replace("[ClientGame]", token + "[ClientGame]"));
            Refuse(() => Core.ReplaceOwnedSet(collision, collision, null, set));
        }

        Transition normal = Core.Plan(desired, afterNormal, multi, A, B, C);
        Check(Encoding.ASCII.GetString(normal.Receipt).StartsWith("EH_GENERATION_V2\n", StringComparison.Ordinal) && ReferenceEquals(normal.Release, multi)
            && Encoding.ASCII.GetString(normal.Receipt).Contains(Core.ArchiveSetSha(multi)));
        // Classify returns not_applied for the original bytes and applied for the candidate bytes.
        Check(Core.Classify(normal, desired) == "not_applied" && Core.Classify(normal, afterNormal) == "applied");
        // Identical inputs yield the same Id.
        Check(Core.Plan(desired, afterNormal, multi, A, B, C).Id == normal.Id);
        Release depotOnly = new() { ManifestSha = A, ReleaseId = "legacy", Channel = "alpha", Name = one.Name, Sha = one.Sha, Key = one.Key, Size = one.Size };
        // For this hand-built legacy release the set digest equals its ManifestSha.
        Check(Core.Archives(depotOnly).Length == 1 && Core.ArchiveSetSha(depotOnly) == A);
        Transition old = Core.Plan(depot, desired, depotOnly, Zero, B, C);
        Check(Encoding.ASCII.GetString(old.Receipt).StartsWith("EH_GENERATION_V1\n", StringComparison.Ordinal));
        // The V1 receipt lists the header, the four digests given to Plan, the hashes of the
        // before and after configs, the file name, sha and size, and then the hash of all
        // preceding text.
        string canonical = "EH_GENERATION_V1\n" + Zero + "\n" + A + "\n" + B + "\n" + C + "\n" + Core.Hash(depot) + "\n" + Core.Hash(desired) + "\n" + one.Name + "\n" + one.Sha + "\n7\n";
        Check(Encoding.ASCII.GetString(old.Receipt) == canonical + Core.Hash(Encoding.ASCII.GetBytes(canonical)) + "\n");
        Release oldFormat = Parse(JsonSerializer.SerializeToUtf8Bytes(new { schema = "gartenix-tre-release-v1", release_id = "legacy", channel = "alpha", files = new[] { new { name = one.Name, size = one.Size, sha256 = one.Sha, key = one.Key } }, load_order = new[] { one.Name } }));
        // A v1 manifest parses as a non-set with one archive, and moving from it to multi is
        // accepted.
        Check(!oldFormat.IsSet && Core.Archives(oldFormat).Length == 1); Core.ValidateSetTransition(oldFormat, multi); Check(true);
        return checks;
    }
}
