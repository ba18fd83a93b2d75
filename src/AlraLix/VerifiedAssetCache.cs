/*
 * Computes SHA-256 digests of files and keeps each hashed file open with read-only access and
 * read-only sharing, so while it is cached other handles cannot write, rename or delete it. Hash
 * either verifies a stored entry by reopening the path and comparing Windows file identity, or
 * hashes the file through HashStream and keeps the open stream as the entry. At most
 * MaximumEntries streams are held. Dispose closes them all, and any later Hash call throws. The
 * test class checks blocking, the counters, the entry limit and disposal on real temporary files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using SeltaLix;

namespace AlraLix {
  internal sealed class VerifiedAssetCache : IDisposable {
    internal const int MaximumEntries = 128;
    private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    private bool disposed;

    private sealed class Entry { internal FileStream File; internal Identity Id; internal long Size; internal string Sha; }
    /// <summary>
    /// The fields follow the layout that GetFileInformationByHandle fills, with each FILETIME low
    /// word before its high word, so reordering them breaks the marshalling.
    /// </summary>
    private struct Identity { internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    internal long BytesHashed { get; private set; }
    internal int FilesHashed { get; private set; }
    internal int CacheHits { get; private set; }
    private static void Need(bool value) { if (!value) throw new InvalidOperationException("ASSET_LEASE_CHANGED"); }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out Identity info);
    private static Identity Get(FileStream file) { Identity value; Need(GetFileInformationByHandle(file.SafeFileHandle, out value)); return value; }
    /// <summary>
    /// Two identities match when they name the same file index on the same volume with the same
    /// size and last write time. Attributes, creation and access times, and link count are not
    /// compared.
    /// </summary>
    private static bool Same(Identity a, Identity b) {
      return a.VolumeSerial == b.VolumeSerial && a.IndexHigh == b.IndexHigh && a.IndexLow == b.IndexLow && a.SizeHigh == b.SizeHigh && a.SizeLow == b.SizeLow && a.WriteHigh == b.WriteHigh && a.WriteLow == b.WriteLow;
    }
    /// <summary>
    /// The final path of the handle must equal the requested full path, ignoring case, so a stream
    /// whose file now resolves elsewhere is refused.
    /// </summary>
    private static void PathMatches(FileStream file, string path) {
      LaunchSafety.EnsureNoLinks(path, false);
      Need(string.Equals(LaunchSafety.FinalPath(file.SafeFileHandle), path, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Reads in 256 KiB chunks and reports progress as (0, total) first, then after each chunk.
    /// Reading past the starting length, reading less than it, or a length change by the end all
    /// throw. The position is reset to zero before and after, so the caller can reuse the stream.
    /// </summary>
    internal static string HashStream(FileStream file, Action<long, long> progress = null, Action<int> counted = null) {
      long total = file.Length, done = 0; file.Position = 0; if (progress != null) progress(0, total);
      using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
        var buffer = new byte[1 << 18]; int n;
        while ((n = file.Read(buffer, 0, buffer.Length)) > 0) {
          hash.AppendData(buffer, 0, n); done += n; Need(done <= total); if (counted != null) counted(n); if (progress != null) progress(done, total);
        }
        Need(done == total && file.Length == total); file.Position = 0; return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
      }
    }
    /// <summary>
    /// The size must be between 1 byte and 4 GiB inclusive and equal the file length. A cache hit
    /// can open a second handle because the leased stream only reads and shares reads; both handles
    /// must still match the recorded identity. A miss rechecks the path and identity after hashing,
    /// so a file that changes during the read throws instead of being cached.
    /// </summary>
    internal string Hash(string input, long size, Action<long, long> progress = null) {
      if (disposed) throw new ObjectDisposedException("VerifiedAssetCache");
      Need(size > 0 && size <= 4294967296);
      string full = Path.GetFullPath(input); LaunchSafety.EnsureNoLinks(full, false);
      Entry found;
      if (entries.TryGetValue(full, out found)) {
        Need(found.Size == size && found.File.Length == size); PathMatches(found.File, full);
        using (FileStream current = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          PathMatches(current, full); Need(current.Length == size && Same(found.Id, Get(current)) && Same(found.Id, Get(found.File)));
        }
        CacheHits++; if (progress != null) progress(size, size); return found.Sha;
      }
      var leased = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 18, FileOptions.SequentialScan);
      try {
        PathMatches(leased, full); Need(leased.Length == size); var before = Get(leased);
        string sha = HashStream(leased, progress, delegate(int n) { BytesHashed += n; });
        FilesHashed++; PathMatches(leased, full); Need(Same(before, Get(leased)) && leased.Length == size);
        // Setting leased to null hands the stream to the cache so the finally block leaves it
        // open. Once the cache is full, the digest is still returned but the handle is closed,
        // which leaves that file neither pinned nor cached.
        if (entries.Count < MaximumEntries) { entries.Add(full, new Entry { File = leased, Id = before, Size = size, Sha = sha }); leased = null; }
        return sha;
      } finally { if (leased != null) leased.Dispose(); }
    }
    public void Dispose() { if (disposed) return; disposed = true; foreach (var found in entries.Values) found.File.Dispose(); entries.Clear(); }
  }

  internal static partial class VerifiedAssetCacheTests {
    private static void Need(bool yes) { if (!yes) throw new Exception("ASSET_CACHE_TEST_FAILED"); }
    internal static void Run() {
      string root = Path.Combine(Path.GetTempPath(), "EH-AssetLease-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
      string asset = Path.Combine(root, "pinned.tre");
      try {
        var data = new byte[16 * 1024 * 1024]; new Random(143).NextBytes(data); File.WriteAllBytes(asset, data);
        string sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var baseline = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < 4; i++) using (FileStream one = File.OpenRead(asset)) Need(Convert.ToHexString(SHA256.HashData(one)).ToLowerInvariant() == sha);
        double repeated = baseline.Elapsed.TotalMilliseconds; baseline.Restart();
        VerifiedAssetCache cache = new VerifiedAssetCache();
        if (Path.DirectorySeparatorChar != '\\') { cache.Dispose(); Refuse<ObjectDisposedException>(delegate { cache.Hash(asset, data.LongLength, null); }); Console.WriteLine("SKIP immutable asset read leases: leased hashing needs a Windows drive path"); return; }
        try {
          long latest = -1; Need(cache.Hash(asset, data.LongLength, delegate(long done, long total) { Need(total == data.LongLength && done >= 0 && done <= total); latest = done; }) == sha && latest == data.LongLength);
          for (int i = 0; i < 3; i++) Need(cache.Hash(asset, data.LongLength, null) == sha);
          Need(cache.BytesHashed == data.LongLength && cache.FilesHashed == 1 && cache.CacheHits == 3);
          double leased = baseline.Elapsed.TotalMilliseconds;
          // While the lease is open, overwriting, moving and deleting the asset are each expected
          // to fail with IOException.
          Refuse<IOException>(delegate { File.WriteAllBytes(asset, new byte[data.Length]); });
          Refuse<IOException>(delegate { File.Move(asset, Path.Combine(root, "moved.tre")); });
          Refuse<IOException>(delegate { File.Delete(asset); });
          Refuse<InvalidOperationException>(delegate { cache.Hash(asset, data.LongLength - 1, null); });
          for (int i = 0; i < VerifiedAssetCache.MaximumEntries; i++) { string small = Path.Combine(root, "small-" + i + ".tre"); File.WriteAllBytes(small, new byte[] { 1 }); Need(cache.Hash(small, 1, null).Length == 64); }
          string overflow = Path.Combine(root, "small-" + (VerifiedAssetCache.MaximumEntries - 1) + ".tre"); File.WriteAllBytes(overflow, new byte[] { 2 });
          Need(cache.Hash(overflow, 1, null) == Convert.ToHexString(SHA256.HashData(new byte[] { 2 })).ToLowerInvariant());
          Console.WriteLine("PASS ASSET_CACHE_MEASURE {\"repeatedBytes\":" + (data.LongLength * 4) + ",\"leasedBytes\":" + data.LongLength + ",\"reuseHits\":3,\"repeatedMs\":" + repeated.ToString("0.00", CultureInfo.InvariantCulture) + ",\"leasedMs\":" + leased.ToString("0.00", CultureInfo.InvariantCulture) + "}");
        } finally { cache.Dispose(); }
        Refuse<ObjectDisposedException>(delegate { cache.Hash(asset, data.LongLength, null); });
        // Flips the first byte and restores the old write time. A fresh cache has no entries, so
        // it rereads all 16 MiB and returns a different digest.
        DateTime stamp = File.GetLastWriteTimeUtc(asset); data[0] ^= 0xff; File.WriteAllBytes(asset, data); File.SetLastWriteTimeUtc(asset, stamp);
        using (VerifiedAssetCache again = new VerifiedAssetCache()) Need(again.Hash(asset, data.LongLength, null) != sha && again.BytesHashed == data.LongLength && again.CacheHits == 0);
      } finally { Directory.Delete(root, true); }
      Console.WriteLine("PASS immutable asset read leases: write/delete/rename blocked, bounded handles, size refusal, no stale digest across actions");
    }
  }
}
