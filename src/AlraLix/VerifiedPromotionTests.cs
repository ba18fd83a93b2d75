/*
 * Copies a verified file from a cache folder nested below the destination's folder into that
 * folder without replacing anything already there, and tests this on real temporary files. Promote
 * checks its arguments, then calls the caller's checkpoint and link check. It bounds leftover
 * staging files and free space, copies into a uniquely named CreateNew staging file, rehashes it,
 * moves it into place and hashes the result. A refusal throws InvalidOperationException with
 * either the capacity message or the general refusal. Interrupted or refused attempts leave their
 * staging files behind, and later calls count these against the limits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using LantaBex;

namespace AlraLix {
  internal static class VerifiedPromotion {
    internal const int MaximumStageEntries = 16;
    internal const long FreeSpaceMargin = 32L * 1024 * 1024;
    internal const string CapacityError = "STAGING_CAPACITY";

    private static long AvailableSpace(string drive) { return new DriveInfo(drive).AvailableFreeSpace; }

    private static void Capacity(bool value) {
      if (!value) throw new InvalidOperationException(CapacityError);
    }

    private static void Need(bool value) {
      if (!value) throw new InvalidOperationException("GENERATION_PROMOTION_REFUSED");
    }
    private static string Hash(Stream stream) {
      using (var sha = System.Security.Cryptography.SHA256.Create()) {
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      }
    }

    internal static void Promote(string source, string destination, long size, string sha,
                                 Action checkpoint, Action<string> noLinks,
                                 Func<string, long> availableSpace = null) {
      // The digest must be exactly 64 lowercase hex characters, and the size must be between 1
      // byte and 4 GiB inclusive.
      Need(checkpoint != null && noLinks != null && size > 0 && size <= 4294967296 && sha != null && Regex.IsMatch(sha, "\\A[0-9a-f]{64}\\z"));
      source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
      var cache = Path.GetDirectoryName(source);
      var parent = Path.GetDirectoryName(destination);
      // Source and destination must share a file name and a drive root, and the cache must sit
      // strictly below the destination's folder. For Root/gartenix-update-cache/aaa…/x.tre and
      // Root/x.tre the parent is Root; the separator in the prefix test stops a sibling such as
      // Root2 from matching.
      Need(cache != null && parent != null && !string.Equals(cache, parent, StringComparison.OrdinalIgnoreCase));
      Need(string.Equals(Path.GetFileName(source), Path.GetFileName(destination), StringComparison.Ordinal) && string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase));
      Need(cache.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
      checkpoint();
      // Revalidate at the last launch checkpoint before reading or creating staging bytes.
      noLinks(parent); noLinks(cache); noLinks(source);
      Need(!File.Exists(destination) && !Directory.Exists(destination));
      int cacheEntries = 0, priorStages = 0; long priorBytes = 0;
      // The cache may hold at most 256 entries of any kind. Each publish-*.tmp entry is an earlier
      // attempt: at most 15 may exist, each must be a file no larger than size, and together they
      // may not exceed size. Comparing priorBytes with size minus existing avoids overflow. With
      // size 200000, leftovers of 200000 and 1 bytes fail on whichever is read second.
      foreach (var entry in Directory.EnumerateFileSystemEntries(cache)) {
        Capacity(++cacheEntries <= 256);
        var name = Path.GetFileName(entry);
        if (name.StartsWith("publish-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) {
          Capacity(++priorStages < MaximumStageEntries); noLinks(entry); Need(!Directory.Exists(entry));
          long existing = new FileInfo(entry).Length; Need(existing >= 0); Capacity(existing <= size && priorBytes <= size - existing); priorBytes += existing;
        }
      }
      long available = availableSpace == null ? AvailableSpace(Path.GetPathRoot(cache)) : availableSpace(Path.GetPathRoot(cache));
      // Requires room for the file plus the 32 MiB margin. The bound on size keeps the sum from
      // overflowing.
      Capacity(available >= 0 && size <= long.MaxValue - FreeSpaceMargin && available >= size + FreeSpaceMargin);
      // Atomic no-overwrite staging uses CreateNew in the cache directory; no invariant temporary
      // path is reused for a rename or for arbitrary-file cleanup.
      string staging = Path.Combine(cache, "publish-" + sha + "-" + Guid.NewGuid().ToString("N") + ".tmp");
      // The source stays open with read sharing until promotion ends, so its bytes cannot be
      // rewritten between hashing and the final check.
      using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        Need(input.Length == size && Hash(input) == sha); input.Position = 0; noLinks(source);
        using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
          var buffer = new byte[65536]; long copied = 0; int read;
          // checkpoint runs once per 64 KiB chunk, before that chunk is written. For 200000 bytes
          // there are four chunks after the call at the start, so the third call overall stops the
          // copy with exactly 65536 bytes staged.
          while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { checkpoint(); copied += read; Need(copied <= size); output.Write(buffer, 0, read); }
          Need(copied == size && input.Length == size); output.Flush(true); output.Position = 0;
          Need(output.Length == size && Hash(output) == sha);
        }
        // For 200000 bytes this is the sixth checkpoint. A file that appears at the destination
        // during it is caught by the next check, and the verified staging file is left in place.
        checkpoint(); noLinks(parent); noLinks(cache); noLinks(staging);
        Need(!File.Exists(destination) && !Directory.Exists(destination));
        using (var stagedAgain = new FileStream(staging, FileMode.Open, FileAccess.Read, FileShare.Read))
          Need(stagedAgain.Length == size && Hash(stagedAgain) == sha);
        // File.Move without overwrite fails if the destination appeared after the check above, so
        // an existing file is not replaced.
        File.Move(staging, destination);
        noLinks(destination);
        using (var promoted = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
          Need(promoted.Length == size && Hash(promoted) == sha);
      }
    }
  }

  internal static class VerifiedPromotionTests {
    private static void Check(bool value, string detail) { if (!value) throw new InvalidOperationException("PROMOTION_SELFTEST_FAILED: " + detail); }
    /// <summary>
    /// Returns true only for an InvalidOperationException with exactly the expected message.
    /// Success returns false, and other exceptions propagate.
    /// </summary>
    private static bool Refuses(Action action, string error = "GENERATION_PROMOTION_REFUSED") {
      try { action(); return false; } catch (InvalidOperationException caught) { return caught.Message == error; }
    }
    /// <summary>
    /// Climbs from the path through each parent and stops at the first reparse point; it passes
    /// only if it reaches the top without one. A failure throws a self-test message, which Refuses
    /// does not count as a refusal.
    /// </summary>
    private static void NoLinks(string path) {
      string current = Path.GetFullPath(path);
      while (current != null && (File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0) {
        var info = Directory.GetParent(current); current = info == null ? null : info.FullName;
      }
      Check(current == null, "no links");
    }
    internal static void Run() {
      InterruptedRetry();
      InvalidInputs();
      DestinationRace();
      Capacity();
      Console.WriteLine("PASS VerifiedPromotion real file fixtures: interrupted copy/retry; old partial preserved; bad hash/size/root rejected; destination race no-overwrite; bounded retained staging; no client/network");
    }

    /// <summary>
    /// Each fixture has a fresh temporary root, a cache folder with a 64-character name two levels
    /// below it, and a 200000-byte source of repeating values 0 to 250. The destination has the
    /// same name and sits directly in the root.
    /// </summary>
    private sealed class Fixture {
      internal readonly string Root, Cache, Source, Destination, Sha;
      internal readonly byte[] Data;
      internal Fixture(string name) {
        Root = Path.Combine(Path.GetTempPath(), "GarteNix-PromotionSelfTests-" + name + "-" + Guid.NewGuid().ToString("N"));
        Cache = Path.Combine(Root, "gartenix-update-cache", new string('a', 64));
        Directory.CreateDirectory(Cache);
        Data = new byte[200000];
        for (int i = 0; i < Data.Length; i++) Data[i] = (byte)(i % 251);
        Sha = Core.Hash(Data); var fileName = "lab_custom_fixture_" + Sha.Substring(0, 12) + ".tre";
        Source = Path.Combine(Cache, fileName); Destination = Path.Combine(Root, fileName);
        File.WriteAllBytes(Source, Data);
      }
      internal void Promote(Action checkpoint = null) {
        VerifiedPromotion.Promote(Source, Destination, Data.Length, Sha, checkpoint ?? delegate {}, NoLinks);
      }
      /// <summary>
      /// Maps each file's path relative to Root to its content hash. Unchanged compares the counts
      /// and every recorded pair, so an added, removed or altered file fails.
      /// </summary>
      internal System.Collections.Generic.SortedDictionary<string, string> Snapshot() {
        var result = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories)) result.Add(Path.GetRelativePath(Root, file), Core.Hash(File.ReadAllBytes(file)));
        return result;
      }
      internal void Unchanged(System.Collections.Generic.SortedDictionary<string, string> before) {
        var after = Snapshot(); Check(before.Count == after.Count, "file count");
        foreach (var pair in before) Check(after.ContainsKey(pair.Key) && after[pair.Key] == pair.Value, "preserved " + pair.Key);
      }
    }

    private static void InterruptedRetry() {
      var f = new Fixture("retry"); int checkpoints = 0;
      bool cut = false;
      // The third checkpoint fires after the first chunk is written, leaving a 65536-byte partial
      // staging file.
      try { f.Promote(delegate { if (++checkpoints == 3) throw new IOException("SYNTHETIC_COPY_CUT"); }); }
      catch (IOException failure) { if (failure.Message != "SYNTHETIC_COPY_CUT") throw; cut = true; }
      Check(cut && !File.Exists(f.Destination), "cut before promotion");
      var attempts = Directory.GetFiles(f.Cache, "publish-*.tmp");
      Check(attempts.Length == 1, "one retained attempt"); var oldBytes = File.ReadAllBytes(attempts[0]);
      Check(oldBytes.Length == 65536, "actual partial copy");
      var oldHash = Core.Hash(oldBytes);
      // This leftover name has no GUID part, so new staging names cannot collide with it. The
      // retry counts 2 prior stages and 65539 prior bytes, both within the limits.
      string second = Path.Combine(f.Cache, "publish-" + f.Sha + ".tmp"); byte[] existing = { 8, 4, 2 };
      File.WriteAllBytes(second, existing);
      f.Promote();
      Check(Core.Hash(File.ReadAllBytes(f.Destination)) == f.Sha, "successful retry content");
      Check(Core.Hash(File.ReadAllBytes(attempts[0])) == oldHash && Core.Hash(File.ReadAllBytes(second)) == Core.Hash(existing), "both old attempts preserved");
      Check(Directory.GetFiles(f.Cache, "publish-*.tmp").Length == 2, "successful attempt promoted only");
      var before = f.Snapshot(); Check(Refuses(delegate { f.Promote(); }), "helper rejects existing destination"); f.Unchanged(before);
    }

    private static void InvalidInputs() {
      var f = new Fixture("invalid"); var before = f.Snapshot();
      // A well-formed digest that differs from the source's fails the hash comparison, and size +
      // 1 fails the length check. Both are refused before a staging file is created.
      Check(Refuses(delegate { VerifiedPromotion.Promote(f.Source, f.Destination, f.Data.Length, new string('0', 64), delegate {}, NoLinks); }), "bad source hash");
      f.Unchanged(before);
      Check(Refuses(delegate { VerifiedPromotion.Promote(f.Source, f.Destination, f.Data.Length + 1, f.Sha, delegate {}, NoLinks); }), "bad source size");
      f.Unchanged(before);
      string other = Path.Combine(f.Root, "other-root"); Directory.CreateDirectory(other); before = f.Snapshot();
      // The other-root folder is not a prefix of the cache path, so the call is refused before any
      // file is touched.
      Check(Refuses(delegate { VerifiedPromotion.Promote(f.Source, Path.Combine(other, Path.GetFileName(f.Source)), f.Data.Length, f.Sha, delegate {}, NoLinks); }), "cache outside destination root");
      f.Unchanged(before);
      File.WriteAllBytes(f.Destination, new byte[] { 9, 9 }); before = f.Snapshot();
      Check(Refuses(delegate { f.Promote(); }), "foreign destination preserved");
      f.Unchanged(before);
    }

    private static void DestinationRace() {
      var f = new Fixture("race"); int checkpoints = 0;
      byte[] foreign = { 1, 5, 9, 11 };
      Check(Refuses(delegate {
        f.Promote(delegate {
          // Checkpoint 6 comes after the staged copy is verified, so the foreign file appears just
          // before the destination check.
          if (++checkpoints == 6) File.WriteAllBytes(f.Destination, foreign);
        });
      }), "late destination refusal");
      Check(checkpoints == 6 && Core.Hash(File.ReadAllBytes(f.Destination)) == Core.Hash(foreign), "late destination not overwritten");
      var staged = Directory.GetFiles(f.Cache, "publish-*.tmp");
      Check(staged.Length == 1 && Core.Hash(File.ReadAllBytes(staged[0])) == f.Sha, "verified staged copy retained");
      var before = f.Snapshot(); Check(Refuses(delegate { f.Promote(); }), "retry refuses race destination"); f.Unchanged(before);
    }

    private static void Capacity() {
      var space = new Fixture("free-space");
      var before = space.Snapshot();
      Check(Refuses(delegate { VerifiedPromotion.Promote(space.Source, space.Destination, space.Data.Length, space.Sha, delegate {}, NoLinks, delegate { return space.Data.Length + VerifiedPromotion.FreeSpaceMargin - 1; }); }, VerifiedPromotion.CapacityError), "free-space margin");
      space.Unchanged(before);
      var f = new Fixture("capacity");
      // Sixteen empty leftovers exceed the limit of 15 earlier attempts.
      for (int i = 0; i < VerifiedPromotion.MaximumStageEntries; i++) File.WriteAllBytes(Path.Combine(f.Cache, "publish-old-" + i.ToString(CultureInfo.InvariantCulture) + ".tmp"), new byte[0]);
      before = f.Snapshot();
      Check(Refuses(delegate { f.Promote(); }, VerifiedPromotion.CapacityError), "entry capacity");
      f.Unchanged(before);
      var bytes = new Fixture("bytes");
      File.WriteAllBytes(Path.Combine(bytes.Cache, "publish-old-a.tmp"), bytes.Data);
      File.WriteAllBytes(Path.Combine(bytes.Cache, "publish-old-b.tmp"), new byte[] { 1 });
      before = bytes.Snapshot();
      Check(Refuses(delegate { bytes.Promote(); }, VerifiedPromotion.CapacityError), "byte capacity");
      bytes.Unchanged(before);
    }
  }
}
