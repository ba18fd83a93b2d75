/*
 * Keeps an on-disk ledger of channel approvals under a root directory, with one subdirectory per
 * approval holding the pointer, manifest, guard and a receipt. CommitConfirmed accepts an approval
 * only after it matches one already confirmed by ChannelAuthority.Confirm and moves past the last
 * recorded sequence, and it writes the receipt last. Inspect re-reads and re-verifies every entry
 * on each call, and both Recorded and CommitConfirmed rely on it. The preflight callback runs
 * before each scan and between the steps of a commit, so an exception from it can stop the work
 * partway. AuthoritySetTests runs confirmation, an interrupted commit, an idempotent recommit, a
 * policy refusal and the capacity limit against a temporary root.
 */
namespace LantaBex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public sealed class AuthorityLedger
    {
        /// <summary>
        /// binding and policy are 64-character lowercase hex strings written into every receipt, so
        /// entries made under other values fail Inspect; dir is the ledger directory inside the
        /// absolute root.
        /// </summary>
        private readonly string root, dir, binding, policy;
        /// <summary>
        /// Called at the start of Inspect and between the steps of a commit; an exception from it
        /// aborts the operation in progress.
        /// </summary>
        private readonly Action preflight;
        /// <summary>
        /// The root is made absolute once here, so every later path check and entry path comes from
        /// the same full path; a null preflight or a non-hex binding or policy is refused before
        /// any field is set.
        /// </summary>
        public AuthorityLedger(string root, string binding, string policy, Action preflight)
        {
            Core.Require(preflight != null && Hex(binding) && Hex(policy));
            this.root = Path.GetFullPath(root); dir = Path.Combine(this.root, DirectoryName);
            this.binding = binding; this.policy = policy; this.preflight = preflight;
        }
        /// <summary>
        /// Inspect refuses a directory holding more entries than this, and CommitConfirmed refuses
        /// to add a new sequence once this many exist.
        /// </summary>
        public const int MaximumAuthorities = 512;
        public const string DirectoryName = ".elder-channel-authority-v1";
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits; \A and \z anchor the whole string, so even a
        /// trailing newline fails.
        /// </summary>
        private static bool Hex(string s) { return s != null && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z"); }
        /// <summary>
        /// Requires that the path is not a reparse point, such as a symbolic link or a junction.
        /// </summary>
        private static void Safe(string p)
        { Core.Require((File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0); }
        /// <summary>
        /// Reads a whole file whose length must be from 1 to max bytes.
        /// </summary>
        private static byte[] Read(string p, int max)
        {
            Safe(p);
            using (FileStream f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An empty file fails here, as does one over max; max is an int, so the cast below
                // cannot truncate.
                Core.Require(f.Length > 0 && f.Length <= max);
                byte[] b = new byte[(int)f.Length];
                int offset = 0;
                // FileStream.Read may return fewer bytes than asked, so the loop repeats until the
                // buffer is full; a zero return means the file shrank after Length was taken.
                while (offset < b.Length)
                {
                    int x = f.Read(b, offset, b.Length - offset);
                    Core.Require(x > 0);
                    offset += x;
                }
                // One more byte here would mean the file grew during the read.
                Core.Require(f.ReadByte() == -1);
                return b;
            }
        }
        private static void Put(string p, byte[] b)
        {
            // CreateNew refuses an existing file, so an entry's files are not overwritten.
            using (FileStream f = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Flush(true) asks the OS to write the data through to disk before the stream
                // closes.
                f.Write(b, 0, b.Length); f.Flush(true);
            }
            // Reads the file back and compares hashes; the limit is b.Length, so an empty array
            // fails here because Read requires at least one byte.
            Core.Require(Core.Hash(Read(p, b.Length)) == Core.Hash(b));
        }
        /// <summary>
        /// Builds the committed.txt text: a fixed header line, then binding, policy and the hashes
        /// of pointer, manifest and guard, each ending in a newline. Inspect compares its hash with
        /// the stored file, which ties each entry to this ledger's binding and policy.
        /// </summary>
        private byte[] Receipt(byte[] pointer, byte[] manifest, byte[] guard)
        {
            return Encoding.ASCII.GetBytes("EH_CHANNEL_AUTHORITY_V1\n" + binding + "\n" + policy + "\n" + Core.Hash(pointer) + "\n" + Core.Hash(manifest) + "\n" + Core.Hash(guard) + "\n");
        }
        /// <summary>
        /// Scans and re-verifies every entry from disk on each call and returns the approvals in
        /// ascending sequence order.
        /// </summary>
        public List<ChannelApproval> Inspect()
        {
            preflight();
            Safe(root);
            List<ChannelApproval> approvals = new List<ChannelApproval>();
            // A missing ledger directory means no approvals, unless a file occupies its name.
            if (!Directory.Exists(dir)) { Core.Require(!File.Exists(dir)); return approvals; }
            Safe(dir);
            HashSet<long> seen = new HashSet<long>();
            foreach (string entry in Directory.EnumerateFileSystemEntries(dir))
            {
                // Every entry must be a directory that is not a reparse point, and the count check
                // stops the scan at MaximumAuthorities entries.
                Core.Require(approvals.Count < MaximumAuthorities && Directory.Exists(entry)); Safe(entry);
                HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal) { "pointer.json", "manifest.json", "publication-guard.json", "committed.txt" };
                int c = 0;
                // The four allowed names plus both counts mean each entry holds exactly those four
                // files and nothing else, since names in one directory are distinct.
                foreach (string child in Directory.EnumerateFileSystemEntries(entry))
                { Core.Require(++c <= 4 && File.Exists(child) && allowed.Contains(Path.GetFileName(child))); Safe(child); }
                Core.Require(c == 4);
                // Size limits per file: 4096 bytes for the pointer and guard, 262144 for the
                // manifest, and 1024 for the receipt below.
                byte[] pointer = Read(Path.Combine(entry, "pointer.json"), 4096), manifest = Read(Path.Combine(entry, "manifest.json"), 262144), guard = Read(Path.Combine(entry, "publication-guard.json"), 4096);
                ApprovedChannel ap = Core.ParseApprovedChannel(pointer);
                // The pointer binds the other two files: the manifest's hash and size and the
                // guard's hash must be the values it names.
                Core.Require(Core.Hash(manifest) == ap.ManifestSha && manifest.Length == ap.ManifestSize && Core.Hash(guard) == ap.GuardSha);
                Release r = Core.Parse(manifest, ap.ManifestSha); Core.Require(r.ReleaseId == ap.ReleaseId);
                ChannelApproval ch = Core.ParseChannelApproval(guard, r, Core.ApprovalPolicy(r, policy));
                // The guard's sequence must equal the pointer's, and seen rejects a second entry
                // with the same sequence.
                Core.Require(ch.Sequence == ap.Sequence && seen.Add(ch.Sequence));
                // The directory name must be the sequence in invariant digits, a hyphen and the
                // manifest hash, for example 3-<64 hex>, so a renamed entry fails.
                string name = ch.Sequence.ToString(CultureInfo.InvariantCulture) + "-" + ch.ManifestSha;
                Core.Require(Path.GetFileName(entry) == name && Core.Hash(Read(Path.Combine(entry, "committed.txt"), 1024)) == Core.Hash(Receipt(pointer, manifest, guard)));
                approvals.Add(ch);
            }
            // Directory enumeration order is not guaranteed, so the list is sorted; its last
            // element is then the highest sequence, which CommitConfirmed takes as the latest.
            approvals.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            return approvals;
        }
        /// <summary>
        /// Returns the first recorded approval whose manifest and guard hashes both match, or
        /// throws AUTHORITY_NOT_RECORDED; it rescans the whole ledger each time.
        /// </summary>
        public ChannelApproval Recorded(byte[] manifest, byte[] guard)
        {
            string ms = Core.Hash(manifest), gs = Core.Hash(guard);
            foreach (ChannelApproval a in Inspect()) if (a.ManifestSha == ms && a.GuardSha == gs) return a;
            throw new InvalidOperationException("AUTHORITY_NOT_RECORDED");
        }
        /// <summary>
        /// Records an approval only when the local pointer, manifest and guard agree with an
        /// approval already confirmed by ChannelAuthority.Confirm.
        /// </summary>
        public void CommitConfirmed(byte[] pointer, byte[] manifest, byte[] guard, ChannelApproval independentlyConfirmed)
        {
            preflight();
            ApprovedChannel ap = Core.ParseApprovedChannel(pointer);
            Release r = Core.Parse(manifest, ap.ManifestSha);
            ChannelApproval local = Core.ParseChannelApproval(guard, r, Core.ApprovalPolicy(r, policy));
            // The pointer must be byte-identical to the confirmed one; the locally parsed guard
            // must match the confirmed sequence, guard hash and manifest hash, and also the
            // pointer's sequence, guard hash and manifest size.
            Core.Require(independentlyConfirmed != null && independentlyConfirmed.ConfirmedPointer != null && Core.Hash(pointer) == Core.Hash(independentlyConfirmed.ConfirmedPointer) && local.Sequence == independentlyConfirmed.Sequence && local.GuardSha == independentlyConfirmed.GuardSha && local.ManifestSha == independentlyConfirmed.ManifestSha && ap.Sequence == local.Sequence && ap.GuardSha == local.GuardSha && manifest.Length == ap.ManifestSize);
            List<ChannelApproval> history = Inspect();
            ChannelApproval last = history.Count == 0 ? null : history[history.Count - 1];
            // For an empty ledger, the prior state passed is sequence 0 with all-zero hashes,
            // which CheckAdvance accepts for any sequence. With last sequence 3, sequence 5
            // passes, 3 passes only with the same manifest and guard hashes, and 2 is refused.
            ChannelAuthority.CheckAdvance(local, last == null ? 0 : last.Sequence, last == null ? new string('0', 64) : last.ManifestSha, last == null ? new string('0', 64) : last.GuardSha);
            // Recommitting the last recorded approval returns without writing anything.
            if (last != null && last.Sequence == local.Sequence) return;
            // Checked only for a new sequence, so a full ledger still accepts a repeat of its last
            // approval.
            if (history.Count >= MaximumAuthorities) throw new InvalidOperationException("AUTHORITY_CAPACITY_REVIEW_REQUIRED");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // preflight runs again after the directory exists and before the entry is created.
            Safe(dir); preflight();
            // An existing entry of the same name is refused rather than reused.
            string entry = Path.Combine(dir, local.Sequence.ToString(CultureInfo.InvariantCulture) + "-" + local.ManifestSha); Core.Require(!Directory.Exists(entry) && !File.Exists(entry));
            Directory.CreateDirectory(entry); Safe(entry);
            // An entry left without all four files would fail every later Inspect, so a failed commit removes it.
            try
            {
                Put(Path.Combine(entry, "pointer.json"), pointer); Put(Path.Combine(entry, "manifest.json"), manifest); Put(Path.Combine(entry, "publication-guard.json"), guard);
                preflight();
                // committed.txt is written only after the other three files and one more
                // preflight.
                Put(Path.Combine(entry, "committed.txt"), Receipt(pointer, manifest, guard));
            }
            catch { Directory.Delete(entry, true); throw; }
            // Rereads the ledger, so the call fails unless the new entry passes Inspect.
            Recorded(manifest, guard);
        }
    }
    /// <summary>
    /// Runs the ledger and confirmation against an in-memory transport and a temporary directory,
    /// and checks each outcome with Core.Require.
    /// </summary>
    internal static class AuthoritySetTests
    {
        private static byte[] Json(object x) { return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(x); }
        private static readonly string Zero = new string('0', 64), LegacyPolicy = "4366282c369ca8df559235e2544f6041423726894d095cb007ca5a5161e4cca5", A = new string('a', 64), B = new string('b', 64);
        /// <summary>
        /// Holds a synthetic release and its current pointer and guard bytes; Fetch serves these by
        /// key and counts each call in reads.
        /// </summary>
        private sealed class TestState
        {
            public Release release; public byte[] m; public int reads; public byte[] pointer, guard;
            /// <summary>
            /// Builds guard JSON for the release with the given policy hash and sequence; the
            /// evidence hashes are fixed repeated-letter values.
            /// </summary>
            internal byte[] Guard(string policy, int seq = 1)
            { return Json(new { schema = "gartenix-channel-approval-v5", sequence = seq, manifest_sha256 = release.ManifestSha, archive_set_sha256 = Core.ArchiveSetSha(release), predecessor_manifest_sha256 = Zero, policy_sha256 = policy, coverage_evidence_sha256 = A, runtime_evidence_sha256 = B, staging_guard_sha256 = A, approval_id = "synthetic-authority", channel = "alpha", audience = "public-clean-only", scope = "approved-current-release", validation = "complete-set-order-retirements-and-exclusions-verified", runtime_validation = "multi-tre-install-update-offline-rollback", server_retirement = "not-attested", channel_activation_allowed = true, gunslinger_publication_held = true }); }
            /// <summary>
            /// Builds pointer JSON that names the release's manifest hash and size and the guard's
            /// hash; the previous-pointer hash depends on whether seq is 1.
            /// </summary>
            internal byte[] Pointer(byte[] guard, int seq = 1)
            { return Json(new { schema = "gartenix-channel-v2", release_id = release.ReleaseId, manifest_url = "https://releases.example/releases/" + release.ReleaseId + "/" + release.ManifestSha + "/manifest.json", manifest_sha256 = release.ManifestSha, manifest_size = m.Length, sequence = seq, previous_pointer_sha256 = seq == 1 ? Zero : B, guard_sha256 = Core.Hash(guard) }); }
            /// <summary>
            /// Answers the keys Confirm asks for and throws on any other; the limit argument is
            /// ignored.
            /// </summary>
            internal byte[] Fetch(string key, int max)
            {
                reads++;
                if (key == "channels/alpha.json") return pointer;
                if (key.EndsWith("/manifest.json", StringComparison.Ordinal)) return m;
                if (key.EndsWith("/publication-guard.json", StringComparison.Ordinal)) return guard;
                throw new Exception("unexpected key");
            }
        }
        internal static void Run()
        {
            // Each run gets a uniquely named temporary root, which the finally block deletes.
            string root = Path.Combine(Path.GetTempPath(), "elder-set-authority-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
            try {
                TestState st = new TestState();
                string archiveName = "lab_custom_authority_" + A.Substring(0, 12) + ".tre";
                st.m = Json(new { schema = "gartenix-tre-release-v2", release_id = "set-authority", channel = "alpha", predecessor_manifest_sha256 = Zero, files = new[] { new { name = archiveName, size = 7, sha256 = A, key = "objects/" + A + "/" + archiveName } }, load_order = new[] { archiveName }, retire = Array.Empty<string>() });
                st.release = Core.Parse(st.m, Core.Hash(st.m));
                st.guard = st.Guard(Core.SetPolicySha); st.pointer = st.Pointer(st.guard);
                // Confirm fetches the pointer, the manifest, the guard and then the pointer again,
                // hence four reads.
                st.reads = 0; ChannelApproval approval = ChannelAuthority.Confirm(st.m, st.guard, LegacyPolicy, st.Fetch);
                Core.Require(st.reads == 4 && approval.ArchiveSha == Core.ArchiveSetSha(st.release));
                AuthorityLedger ledger = new AuthorityLedger(root, A, LegacyPolicy, () => { });
                // A commit stopped by its last preflight, after three of the four files, must leave no entry behind.
                int calls = 0; try { new AuthorityLedger(root, A, LegacyPolicy, () => { if (++calls == 4) throw new TimeoutException(); }).CommitConfirmed(st.pointer, st.m, st.guard, approval); } catch (TimeoutException) { }
                // With the interrupted entry removed, this commit of sequence 1 creates the only
                // entry.
                ledger.CommitConfirmed(st.pointer, st.m, st.guard, approval);
                Core.Require(ledger.Inspect().Count == 1 && ledger.Recorded(st.m, st.guard).ManifestSha == st.release.ManifestSha);
                // ApprovalPolicy maps LegacyPolicy to a different value for this set release, but
                // returns it unchanged for a release whose IsSet is false.
                Core.Require(Core.ApprovalPolicy(st.release, LegacyPolicy) == "1f0b60cd3f567091cfb746825481d4187bd499fc418457604ee4b8300cd28f2f");
                Core.Require(Core.ApprovalPolicy(new Release { IsSet = false }, LegacyPolicy) == LegacyPolicy);
                // A guard that carries LegacyPolicy itself must now make Confirm throw
                // InvalidOperationException.
                st.guard = st.Guard(LegacyPolicy); st.pointer = st.Pointer(st.guard);
                bool legacyRefused = false; try { ChannelAuthority.Confirm(st.m, st.guard, LegacyPolicy, st.Fetch); }
                catch (InvalidOperationException) { legacyRefused = true; }
                Core.Require(legacyRefused);
                string dir = Path.Combine(root, ".elder-channel-authority-v1");
                // Writes sequences 2 to 512 straight to disk, with receipts laid out as Receipt
                // does for binding A and LegacyPolicy, so the ledger reaches 512 entries.
                for (int s = 2; s <= 512; s++) {
                    byte[] g = st.Guard(Core.SetPolicySha, s), p = st.Pointer(g, s);
                    string e = Path.Combine(dir, s + "-" + st.release.ManifestSha); Directory.CreateDirectory(e);
                    File.WriteAllBytes(Path.Combine(e, "pointer.json"), p); File.WriteAllBytes(Path.Combine(e, "manifest.json"), st.m);
                    File.WriteAllBytes(Path.Combine(e, "publication-guard.json"), g); File.WriteAllText(Path.Combine(e, "committed.txt"), "EH_CHANNEL_AUTHORITY_V1\n" + A + "\n" + LegacyPolicy + "\n" + Core.Hash(p) + "\n" + Core.Hash(st.m) + "\n" + Core.Hash(g) + "\n", new UTF8Encoding(false));
                }
                // Sequence 513 passes confirmation but must be refused for capacity, leaving
                // exactly 512 entries that still verify.
                st.guard = st.Guard(Core.SetPolicySha, 513); st.pointer = st.Pointer(st.guard, 513);
                approval = ChannelAuthority.Confirm(st.m, st.guard, LegacyPolicy, st.Fetch); bool capacityRefused = false;
                try { ledger.CommitConfirmed(st.pointer, st.m, st.guard, approval); }
                catch (InvalidOperationException x) { capacityRefused = x.Message == "AUTHORITY_CAPACITY_REVIEW_REQUIRED"; }
                Core.Require(capacityRefused && Directory.GetDirectories(dir).Length == 512 && ledger.Inspect().Count == 512);
                Console.WriteLine("PASS multi-TRE authority: independent confirmation, exact v5 policy, root-bound ledger, legacy-policy refusal; synthetic transport only");
            } finally { Directory.Delete(root, true); }
        }
    }
}
