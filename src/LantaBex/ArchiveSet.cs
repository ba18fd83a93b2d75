/*
 * Parses and checks release manifests, channel pointers, approvals and publication guards with a
 * small strict JSON reader. It also rewrites the one owned archive line in a client config and
 * plans content-addressed generation receipts. Every check goes through Require, so any bad input
 * throws instead of yielding a partial result. Parse and set-release approvals go to SetCore,
 * while ParseLegacy, both guard validators and ReplaceOwned accept only legacy releases. A typical
 * flow parses a manifest, validates approval or guard bytes against it, builds a candidate config
 * with ReplaceOwned, then has Plan hash both configs into a Transition whose receipt names its
 * parent receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LantaBex;

/// <summary>
/// One archive in a release: its file name, lowercase hex SHA-256, storage key and byte size.
/// </summary>
public sealed class ArchiveEntry
{
    public string Name;
    public string Sha;
    public string Key;
    public long Size;
}

/// <summary>
/// A parsed manifest. When IsSet is false, the single archive lives in Name, Sha, Key and Size, and
/// ParseLegacy leaves Files null; AllFiles and PayloadSha let callers treat both shapes alike.
/// </summary>
public sealed class Release
{
    public string ManifestSha;
    public string ReleaseId;
    public string Channel;
    public bool IsSet;
    public ArchiveEntry[]? Files;
    public string[]? LoadOrder;
    public string[]? Retire;
    public string? PredecessorManifestSha;
    /// <summary>
    /// For a legacy release this builds a new one-element array from the four single-archive fields
    /// on every read; for a set it returns Files as stored.
    /// </summary>
    public ArchiveEntry[] AllFiles => IsSet
        ? Files!
        : [new ArchiveEntry { Name = Name, Sha = Sha, Key = Key, Size = Size }];
    public string PayloadSha => IsSet ? SetCore.SetHash(this) : Sha;
    public string Name, Sha, Key;
    public long Size;
}

/// <summary>
/// One planned config change: the release it installs, both config byte images and their hashes,
/// and the receipt that identifies it. Plan fills every field except PreviousRelease.
/// </summary>
public sealed class Transition
{
    public Release Release = null!;
    public Release? PreviousRelease;
    public string Id, ParentReceipt, ManifestSha;
    public string OriginalSha, CandidateSha;
    public string Name, TreSha;
    public string Profile, ClosureSha;
    public byte[] Original, Candidate, Receipt;
    public long TreSize;
}

public static class Core
{
    public const int MaximumRootEntries = 4096;
    /// <summary>
    /// Policy hash that ApprovalPolicy returns for every set release in place of the caller's
    /// legacy policy.
    /// </summary>
    public const string SetPolicySha = "1f0b60cd3f567091cfb746825481d4187bd499fc418457604ee4b8300cd28f2f";
    public static string ApprovalPolicy(Release r, string legacyPolicy)
        => r.IsSet ? SetPolicySha : legacyPolicy;
    public static ArchiveEntry[] Archives(Release r)
    {
        Require(r is not null); return r.AllFiles;
    }
    public static string ArchiveSetSha(Release r) => r.IsSet ? SetCore.SetHash(r) : r.Sha;
    public static void ValidateSetTransition(Release previous, Release next)
        => SetCore.ValidateTransition(previous, next);
    public static byte[] ReplaceOwnedSet(byte[] current, byte[] verifiedPreviousConfig,
        Release previous, Release next)
        => SetCore.ReplaceOwned(current, verifiedPreviousConfig, previous, next);
    /// <summary>
    /// Every validation throws the same exception type and message, so callers learn only that
    /// input was refused, not which check failed.
    /// </summary>
    public static void Require(bool b) { if (!b) throw new InvalidOperationException("GENERATION_REFUSED"); }
    /// <summary>
    /// Produces 64 lowercase hex characters with no separators, the exact form Hex accepts, so
    /// hashes compare by plain string equality.
    /// </summary>
    public static string Hash(byte[] b)
    {
        using var h = SHA256.Create(); return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "")
            .ToLowerInvariant();
    }
    private static bool Hex(string? s) => s is not null && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z");
    private static string Text(byte[] b)
    {
        // The 262144-byte cap and the tab, LF, CR or printable-ASCII rule make the ASCII decode
        // lossless, with one char per byte.
        Require(b is not null && b.Length <= 262144);
        foreach (byte x in b) Require(x == 9 || x == 10 || x == 13 || (x >= 32 && x <= 126));
        return Encoding.ASCII.GetString(b);
    }
    /// <summary>
    /// Reads only objects, arrays, strings, true, false and non-negative integers; null, fractions,
    /// negatives and escapes are refused. Depth 5, 32 values in total, 256 characters per string
    /// and two elements per array bound the work. The position p and count nodes are shared by all
    /// recursive calls, so each instance parses one document once.
    /// </summary>
    private sealed class Json(string s)
    {
        private int p, nodes;
        private void W() { while (p < s.Length && s[p] is ' ' or '\t' or '\r' or '\n') p++; }
        private void C(char c) { W(); Require(p < s.Length && s[p++] == c); }
        private string Str()
        {
            C('"'); int start = p;
            while (p < s.Length && s[p] != '"')
            {
                // Backslash is refused, so no escapes need decoding and the returned slice is the
                // literal text.
                Require(s[p] >= 32 && s[p] <= 126 && s[p] != '\\'); p++;
                Require(p - start <= 256);
            }
            Require(p < s.Length); string r = s[start..p]; p++; return r;
        }
        private object V(int depth)
        {
            W(); Require(depth <= 5 && ++nodes <= 32 && p < s.Length);
            char ch = s[p];
            if (ch == '"') return Str();
            // Literals match by prefix; in input such as truex, the stray x is then refused by the
            // caller's next separator check or by Parse's end-of-input check.
            if (p + 4 <= s.Length && s.Substring(p, 4) == "true") { p += 4; return true; }
            if (p + 5 <= s.Length && s.Substring(p, 5) == "false") { p += 5; return false; }
            if (ch == '{')
            {
                p++; var d = new Dictionary<string, object>(StringComparer.Ordinal); W();
                if (p < s.Length && s[p] == '}') { p++; return d; }
                while (true)
                {
                    // Duplicate keys are refused, so a later value can never override an earlier
                    // one.
                    string k = Str(); Require(!d.ContainsKey(k)); C(':'); d.Add(k, V(depth + 1)); W();
                    Require(p < s.Length); if (s[p] == '}') { p++; return d; } C(',');
                }
            }
            if (ch == '[')
            {
                p++; var a = new List<object>(); W(); if (p < s.Length && s[p] == ']') { p++; return a; }
                while (true)
                {
                    // The check runs before each add, so an array holds at most two values; A then
                    // demands exactly one.
                    Require(a.Count < 2); a.Add(V(depth + 1)); W(); Require(p < s.Length);
                    if (s[p] == ']') { p++; return a; } C(',');
                }
            }
            Require(ch is >= '0' and <= '9'); int b = p; while (p < s.Length && s[p] is >= '0' and <= '9') p++;
            // Allows up to ten digits with no leading zero except a lone 0: 007 is refused, while
            // 0 and 4294967296 pass, and every accepted value fits a long.
            Require(p - b <= 10 && (p - b == 1 || s[b] != '0'));
            Require(long.TryParse(s[b..p], out long n)); return n;
        }
        /// <summary>
        /// Anything but whitespace after the top-level value is refused.
        /// </summary>
        public object Parse() { object v = V(0); W(); Require(p == s.Length); return v; }
    }
    /// <summary>
    /// Requires an object with exactly the listed keys: the count check rules out extra keys and
    /// the loop rules out missing ones.
    /// </summary>
    private static Dictionary<string, object> Obj(object? o, params string[] keys)
    { var d = o as Dictionary<string, object>; Require(d != null && d.Count == keys.Length); foreach (string k in keys) Require(d!.ContainsKey(k)); return d!; }
    private static string S(Dictionary<string, object> d, string k) { Require(d[k] is string); return (string)d[k]; }
    /// <summary>
    /// Every array read through here must hold exactly one element, so a legacy release has one
    /// file and one load-order entry.
    /// </summary>
    private static List<object> A(Dictionary<string, object> d, string k)
    { var a = d[k] as List<object>; Require(a is { Count: 1 }); return a; }

    public static Release Parse(byte[] bytes, string expectedSha)
        => SetCore.Parse(bytes, expectedSha);

    public static Release ParseLegacy(byte[] bytes, string expectedSha)
    {
        // The bytes must hash to the expected SHA before any parsing, so only the
        // content-addressed manifest is read.
        Require(Hex(expectedSha) && Hash(bytes) == expectedSha);
        var root = Obj(new Json(Text(bytes)).Parse(), "schema", "release_id", "channel", "files", "load_order");
        Require(S(root, "schema") == "gartenix-tre-release-v1");
        var d = Obj(A(root, "files")[0], "name", "size", "sha256", "key");
        var r = new Release { ManifestSha = expectedSha, ReleaseId = S(root, "release_id"), Channel = S(root, "channel"),
            Name = S(d, "name"), Sha = S(d, "sha256"), Key = S(d, "key") };
        Require(d["size"] is long); r.Size = (long)d["size"];
        Require(Regex.IsMatch(r.ReleaseId, "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z") &&
            Regex.IsMatch(r.Channel, "\\A[A-Za-z0-9][A-Za-z0-9_-]{0,63}\\z"));
        // Size must be between 1 and 4294967296 bytes, and the name at most 100 characters.
        Require(Hex(r.Sha) && r.Size is > 0 and <= 4294967296L && r.Name.Length <= 100);
        // Name and key derive from the hash. For a SHA of 64 'a' characters, the name must match
        // lab_custom_<x>_aaaaaaaaaaaa.tre and the key must be objects/<sha>/<name>.
        Require(Regex.IsMatch(r.Name, "\\Alab_custom_[a-z0-9_-]+_" + r.Sha[..12] + "\\.tre\\z") &&
            r.Key == "objects/" + r.Sha + "/" + r.Name);
        // The single load-order entry must be the archive itself.
        Require(A(root, "load_order")[0] is string load && load == r.Name);
        return r;
    }
    public static ApprovedChannel ParseApprovedChannel(byte[] bytes)
    {
        Require(bytes is not null && bytes.Length <= 4096);
        var root = Obj(new Json(Text(bytes)).Parse(), "schema", "release_id", "manifest_url", "manifest_sha256",
            "manifest_size", "sequence", "previous_pointer_sha256", "guard_sha256");
        var c = new ApprovedChannel { ReleaseId = S(root, "release_id"), ManifestSha = S(root, "manifest_sha256"),
            GuardSha = S(root, "guard_sha256"), PreviousPointerSha = S(root, "previous_pointer_sha256") };
        Require(S(root, "schema") == "gartenix-channel-v2" && Regex.IsMatch(c.ReleaseId,
            "\\A[a-z0-9][a-z0-9_-]{0,63}\\z") && Hex(c.ManifestSha) && c.ManifestSha != new string('0', 64));
        Require(root["sequence"] is long); c.Sequence = (long)root["sequence"];
        Require(c.Sequence > 0 && c.Sequence <= 2147483647L && Hex(c.GuardSha) &&
            c.GuardSha != new string('0', 64) && Hex(c.PreviousPointerSha));
        // Sequence 1, and only it, carries the 64-zero previous pointer; any later sequence must
        // carry some other hex value.
        Require(c.Sequence == 1 == (c.PreviousPointerSha == new string('0', 64)));
        Require(root["manifest_size"] is long); c.ManifestSize = (long)root["manifest_size"];
        Require(c.ManifestSize > 0 && c.ManifestSize <= 262144);
        // The key is rebuilt from release id and manifest SHA, and the URL must equal the fixed
        // prefix plus that key, so the URL carries no freedom of its own.
        c.ManifestKey = "releases/" + c.ReleaseId + "/" + c.ManifestSha + "/manifest.json";
        Require(S(root, "manifest_url") == "https://releases.example/" + c.ManifestKey);
        return c;
    }
    public static ChannelApproval ParseChannelApproval(byte[] bytes, Release r, string policy)
    {
        // Set releases go to SetCore. Legacy approvals must restate the release's manifest SHA,
        // archive SHA, name, size and the given policy, and must pin each status field to the
        // exact strings below.
        if (r.IsSet) return SetCore.ParseApproval(bytes, r, policy);
        Require(bytes is not null && bytes.Length <= 4096 && Hex(policy) && policy != new string('0', 64));
        var d = Obj(new Json(Text(bytes)).Parse(), "schema", "sequence", "manifest_sha256", "archive_sha256", "archive_name",
            "archive_size", "policy_sha256", "coverage_evidence_sha256", "runtime_evidence_sha256", "staging_guard_sha256",
            "approval_id", "channel", "audience", "scope", "validation", "runtime_validation",
            "server_retirement", "channel_activation_allowed", "gunslinger_publication_held");
        Require(S(d, "schema") == "gartenix-channel-approval-v4" && d["sequence"] is long n &&
            n > 0 && n <= 2147483647L);
        Require(S(d, "manifest_sha256") == r.ManifestSha && S(d, "archive_sha256") == r.Sha &&
            S(d, "archive_name") == r.Name && d["archive_size"] is long sz && sz == r.Size &&
            S(d, "policy_sha256") == policy);
        foreach (string key in new[] { "coverage_evidence_sha256", "runtime_evidence_sha256", "staging_guard_sha256" })
            Require(Hex(S(d, key)) && S(d, key) != new string('0', 64));
        // Both the approval and the release must be on alpha, and the archive name must not
        // contain the held word in any letter case.
        Require(Regex.IsMatch(S(d, "approval_id"), "\\A[a-z0-9][a-z0-9_-]{0,63}\\z") &&
            S(d, "channel") == "alpha" && r.Channel == "alpha" && !r.Name.Contains("gunslinger", StringComparison.OrdinalIgnoreCase));
        Require(S(d, "audience") == "public-clean-only" && S(d, "scope") == "approved-current-release" &&
            S(d, "validation") == "cumulative-content-and-exclusions-verified" &&
            S(d, "runtime_validation") == "wine-install-offline-intro-config-fps" &&
            S(d, "server_retirement") == "not-attested");
        Require(d["channel_activation_allowed"] is true && d["gunslinger_publication_held"] is true);
        // GuardSha is the hash of the raw approval bytes, so reformatting the same JSON changes
        // it.
        return new ChannelApproval { Sequence = (long)d["sequence"], GuardSha = Hash(bytes), ManifestSha = r.ManifestSha,
            ArchiveSha = r.Sha, Release = r };
    }
    public static string ValidateGuard(byte[] bytes, Release r)
    {
        // Accepts the v1 guard form for a legacy release only: it must restate the release, pin
        // the blob constant and report both flags true. Returns the hash of the raw bytes.
        Require(!r.IsSet);
        var d = Obj(new Json(Text(bytes)).Parse(), "schema", "manifest_sha256", "archive_name", "archive_sha256",
            "guard_blob_sha1", "gunslinger_publication_held", "candidate_passed");
        Require(S(d, "schema") == "gartenix-publication-guard-v1" && S(d, "manifest_sha256") == r.ManifestSha &&
            S(d, "archive_name") == r.Name && S(d, "archive_sha256") == r.Sha &&
            S(d, "guard_blob_sha1") == "577f1779cb2a445238bb8d4288c91996852b99d3");
        Require(d["gunslinger_publication_held"] is true && d["candidate_passed"] is true);
        return Hash(bytes);
    }
    public static string ValidatePublicGuard(byte[] bytes, Release r)
    {
        // The v2 guard must report pending runtime validation and channel activation false, so it
        // vouches only for immutable staging.
        Require(!r.IsSet);
        var d = Obj(new Json(Text(bytes)).Parse(), "schema", "manifest_sha256", "archive_sha256", "archive_name", "archive_size",
            "policy_sha256", "evidence_sha256", "expanded_evidence_sha256", "audience", "scope", "validation",
            "runtime_validation", "server_retirement", "channel_activation_allowed");
        Require(S(d, "schema") == "gartenix-publication-guard-v2" && S(d, "manifest_sha256") == r.ManifestSha &&
            S(d, "archive_sha256") == r.Sha && S(d, "archive_name") == r.Name && d["archive_size"] is long sz && sz == r.Size);
        Require(Hex(S(d, "policy_sha256")) && Hex(S(d, "evidence_sha256")) && Hex(S(d, "expanded_evidence_sha256")) &&
            S(d, "audience") == "public-clean-only" && S(d, "scope") == "immutable-staging-only" &&
            S(d, "validation") == "structural-and-semantic-static" && S(d, "runtime_validation") == "pending" &&
            S(d, "server_retirement") == "not-attested" && d["channel_activation_allowed"] is false);
        return Hash(bytes);
    }

    public static byte[] ReplaceOwned(byte[] current, byte[] predecessorCandidate, string oldName, Release next)
    {
        // Scans the config line by line and swaps the value of the single owned searchTree_00_26
        // entry from oldName to next.Name. Every other byte is left as it was.
        Require(!next.IsSet);
        // current must equal the verified predecessor bytes, compared by hash, and the new name
        // must differ from the old one.
        Require(Hash(current) == Hash(predecessorCandidate) && oldName != next.Name);
        string text = Text(current);
        // Configs get a tighter 65536-byte cap than Text's 262144.
        Require(current.Length <= 65536);
        string section = ""; int pos = 0, writeStart = -1, writeEnd = -1, sharedFileSections = 0, predecessor = 0, priority = 0;
        while (pos < text.Length)
        {
            int start = pos, nl = text.IndexOf('\n', pos); int end = nl < 0 ? text.Length : nl;
            string raw = text[start..end];
            pos = nl < 0 ? text.Length : nl + 1;
            // Both CRLF and LF endings work; a CR anywhere else is refused, so line splitting
            // cannot be ambiguous.
            if (raw.EndsWith('\r')) raw = raw[..^1];
            Require(raw.IndexOf('\r') < 0);
            string line = raw.Trim(); if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line[0] == '[')
            {
                var header = Regex.Match(line, @"\A\[([A-Za-z0-9_/]+)\]\z"); Require(header.Success);
                section = header.Groups[1].Value;
                // Counts headers, not distinct sections, so a repeated [SharedFile] header makes
                // the count 2 and is refused.
                if (section.Equals("SharedFile", StringComparison.OrdinalIgnoreCase)) sharedFileSections++;
                continue;
            }
            // An include directive is refused, so every line the checks see is in this one text.
            Require(!line.StartsWith(".include", StringComparison.OrdinalIgnoreCase));
            if (section.Equals("SharedFile", StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(line, @"\AmaxSearchPriority\s*=\s*26\z", RegexOptions.IgnoreCase)) { priority++; continue; }
            // Matches the untrimmed line, so group 1 keeps any leading whitespace and spacing
            // around the equals sign, and the write covers only the value.
            var m = Regex.Match(raw, @"\A(\s*searchTree_00_26\s*=\s*)([^\s]+)(\s*)\z", RegexOptions.IgnoreCase);
            // Any other line that mentions either archive name is refused, so the old name cannot
            // linger and the new one cannot appear twice.
            if (!m.Success) { Require(!line.Contains(oldName) && !line.Contains(next.Name)); continue; }
            Require(section.Equals("SharedFile", StringComparison.OrdinalIgnoreCase) && m.Groups[2].Value == oldName);
            // Example: in "[SharedFile]\nmaxSearchPriority=26\nsearchTree_00_26=old.tre\n", the
            // third line starts at 34 (13 + 21) and group 1 is 17 long. That gives writeStart 51
            // and writeEnd 51 plus the length of oldName.
            predecessor++; writeStart = start + m.Groups[1].Length; writeEnd = writeStart + oldName.Length;
        }
        // Requires exactly one SharedFile header, one priority-26 line and one owned searchTree
        // line; anything else refuses the change.
        Require(sharedFileSections == 1 && priority == 1 && predecessor == 1 && writeStart >= 0);
        byte[] result = Encoding.ASCII.GetBytes(text[..writeStart] + next.Name + text[writeEnd..]);
        Require(result.Length <= 65536);
        return result;
    }
    public static Transition Plan(byte[] original, byte[] candidate, Release r, string predecessorReceipt,
        string profile, string closureSha)
    {
        // Receipt, profile and closure must all be 64-character lowercase hex.
        Require(Hex(predecessorReceipt) && Hex(profile) && Hex(closureSha));
        var t = new Transition { Release = r, ParentReceipt = predecessorReceipt, ManifestSha = r.ManifestSha,
            OriginalSha = Hash(original), CandidateSha = Hash(candidate), Name = r.Name, TreSha = r.Sha,
            TreSize = r.Size, Profile = profile, ClosureSha = closureSha, Original = original, Candidate = candidate };
        // A legacy plan must change the config; a set plan may leave it byte-identical.
        Require(r.IsSet || t.OriginalSha != t.CandidateSha);
        // The V1 body lists the parent receipt, manifest, profile, closure, both config hashes and
        // the single archive. Set releases replace it with a V2 body carrying the set hash,
        // predecessor manifest and total size.
        string body = "EH_GENERATION_V1\n" + t.ParentReceipt + "\n" + t.ManifestSha + "\n" + t.Profile + "\n" +
            t.ClosureSha + "\n" + t.OriginalSha + "\n" + t.CandidateSha + "\n" + t.Name + "\n" + t.TreSha + "\n" +
            t.TreSize.ToString(CultureInfo.InvariantCulture) + "\n";
        if (r.IsSet) body = "EH_GENERATION_V2\n" + t.ParentReceipt + "\n" + t.ManifestSha + "\n" +
            t.Profile + "\n" + t.ClosureSha + "\n" + t.OriginalSha + "\n" + t.CandidateSha + "\n" +
            SetCore.SetHash(r) + "\n" + r.PredecessorManifestSha + "\n" +
            SetCore.TotalSize(r).ToString(CultureInfo.InvariantCulture) + "\n";
        // Id is the SHA-256 of the body, so equal inputs give equal ids; the receipt appends the
        // Id, and a later plan names this one by hashing the receipt.
        t.Id = Hash(Encoding.ASCII.GetBytes(body));
        t.Receipt = Encoding.ASCII.GetBytes(body + t.Id + "\n");
        return t;
    }
    public static string Classify(Transition t, byte[] actual)
    {
        // With equal hashes the on-disk bytes cannot tell applied from not applied, so recovery is
        // required.
        if (t.OriginalSha == t.CandidateSha) return "recovery_required";
        string a = Hash(actual);
        // Bytes that match neither known image also need recovery.
        return a == t.CandidateSha ? "applied" : a == t.OriginalSha ? "not_applied" : "recovery_required";
    }
}
