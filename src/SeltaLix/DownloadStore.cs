/*
 * Downloads release files over HTTPS into a local root, placing each one only after its length and
 * SHA-256 match pinned values. Download takes a pin snapshot and passes each file to DownloadOne
 * through an AggregateProgress. DownloadOne checks for an installed copy, then a cached copy, and
 * otherwise streams the file into a uniquely named partial file, hashes it again from disk and
 * moves it into place. Path helpers reject reparse points on the target and its ancestors, and
 * Anchor keeps handles open on every ancestor directory while the work runs. DownloadExecutable
 * and DownloadStock reuse Send and ConsumePinnedBody to write other pinned objects into streams
 * the caller supplies.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Buffers.Binary;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SeltaLix;

internal static class DownloadStore {
    /// <summary>
    /// 4294967296 is 2^32; ConsumeResponse rejects any expected size above it, and any size of zero
    /// or less.
    /// </summary>
    private const long MaximumTre = 4294967296; // TREs are 32-bit addressed.
    /// <summary>
    /// Transfer and ConsumeResponse require the request URI's host to equal this exactly, on port
    /// 443 with no user info, query or fragment.
    /// </summary>
    private const string Host = "downloads.example";

    /// <summary>
    /// Used only by Anchor, to open a handle on each directory from the drive root down to the
    /// anchored path.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string path, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Fills FileIdentity for an open handle; Identity turns a false return into the
    /// DOWNLOAD_FILE_IDENTITY failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle handle, out FileIdentity info);

    /// <summary>
    /// Field order matches the native record the call fills positionally. Anchor reads only
    /// Attributes, and Same reads only VolumeSerial and IndexHigh/IndexLow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdentity {
        internal uint Attributes;
        internal uint CreationLow, CreationHigh;
        internal uint AccessLow, AccessHigh;
        internal uint WriteLow, WriteHigh;
        internal uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    /// <summary>
    /// Holds one file's pinned values: the manifest hash names its cache subdirectory, Key is
    /// appended to the host to form the URL, and Sha is compared to lowercase hex digests by exact
    /// string equality.
    /// </summary>
    private sealed class Pin {
        internal readonly string ManifestSha;
        internal readonly string Name, Sha, Key;
        internal readonly long Size;
        internal Pin(string manifest, string name, string sha, string key, long size) {
            ManifestSha = manifest; Name = name; Sha = sha; Key = key; Size = size;
        }
    }

    /// <summary>
    /// Marks failures worth retrying (timeouts, DNS or connection errors, HTTP 5xx). DownloadOne
    /// and DownloadStock catch this type by name, and because it derives from IOException, handlers
    /// that catch IOException also receive it.
    /// </summary>
    private sealed class TransientDownloadException : IOException {
        internal TransientDownloadException(string message, Exception? inner = null)
            : base(message, inner) {}
    }

    /// <summary>
    /// Owns the handles that Anchor opened. Dispose closes each one and empties the list, so a
    /// second Dispose does nothing.
    /// </summary>
    private sealed class Anchors : IDisposable {
        private readonly List<SafeFileHandle> leases;
        internal Anchors(List<SafeFileHandle> l) { leases = l; }
        public void Dispose() {
            foreach (SafeFileHandle handle in leases) handle.Dispose();
            leases.Clear();
        }
    }

    /// <summary>
    /// Files are processed in snapshot order. completed holds the byte total of finished files, so
    /// per-file progress continues on from it; for example, after a 100-byte file, a 300-byte file
    /// reporting 50 appears as 150 of 400.
    /// </summary>
    internal static void Download(string root, LantaBex.Release release,
                                  IProgress<LauncherProgress>? progress,
                                  CancellationToken cancellation) {
        // This is the same call ValidateRelease makes; after it, the loop reads only the snapshot,
        // never release.
        var pinned = ReleasePins.Snapshot(release);
        long completed = 0;
        foreach (var staged in pinned.Files) {
            cancellation.ThrowIfCancellationRequested();
            var pin = new Pin(
                pinned.ManifestSha, staged.Name, staged.Sha, staged.Key, staged.Size);
            // Array.IndexOf returns the first equal entry, so if an entry repeats, the later copy
            // reports the earlier item number.
            var aggregate = new AggregateProgress(
                progress, completed, pinned.TotalSize, staged.Name,
                Array.IndexOf(pinned.Files, staged) + 1, pinned.Files.Length);
            DownloadOne(root, pin, aggregate, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // checked makes an overflowing byte total throw instead of wrapping.
            completed = checked(completed + staged.Size);
        }
        cancellation.ThrowIfCancellationRequested();
        // The final report switches to the Applying phase with zero phase counters, after every
        // file has been verified.
        progress?.Report(new LauncherProgress(
            "All update files verified. Preparing files...", completed, pinned.TotalSize) {
            Phase = LauncherPhase.Applying, PhaseDone = 0, PhaseTotal = 0
        });
    }

    /// <summary>
    /// Rewrites each per-file report: it appends the file name in brackets to the message, offsets
    /// Done by the bytes of files already finished, and replaces Total, Item and Items. Phase
    /// fields pass through unchanged.
    /// </summary>
    private sealed class AggregateProgress : IProgress<LauncherProgress> {
        private readonly IProgress<LauncherProgress>? target;
        private readonly long completed, total;
        private readonly string name;
        private readonly int item, items;
        internal AggregateProgress(IProgress<LauncherProgress>? target, long completed,
                                   long total, string name, int item, int items) {
            this.target = target; this.completed = completed; this.total = total;
            this.name = name; this.item = item; this.items = items;
        }
        public void Report(LauncherProgress value) => target?.Report(value with {
            Message = value.Message + " [" + name + "]",
            Done = checked(completed + value.Done),
            Total = total, Item = item, Items = items
        });
    }

    /// <summary>
    /// Works in a fixed order: normalize the root, anchor it, take the client lock, check the
    /// installed file, check the per-manifest cache, then download. The using declarations release
    /// the anchors and the lock in reverse order when the method returns.
    /// </summary>
    private static void DownloadOne(string root, Pin pin,
                                    IProgress<LauncherProgress>? progress,
                                    CancellationToken cancellation) {
        root = LocalRoot(root);
        cancellation.ThrowIfCancellationRequested();
        using var rootAnchor = Anchor(root);
        using var lifecycle = LaunchSafety.AcquireClientLock(root, createIfMissing: true);
        // Existing returns false only when nothing is at the path. A file that is present but has
        // the wrong length or hash throws DOWNLOAD_CONFLICT, so the download stops instead of
        // replacing that file.
        if (Existing(Path.Combine(root, pin.Name), pin, cancellation, progress)) {
            progress?.Report(Verified("Installed archive verified.", pin.Size));
            return;
        }
        // Each cache level is created with EnsureDirectory and then anchored before the next level
        // is built beneath it.
        string staging = Path.Combine(root, "gartenix-update-cache");
        EnsureDirectory(staging);
        using var cacheAnchor = Anchor(staging);
        string directory = Path.Combine(staging, pin.ManifestSha);
        EnsureDirectory(directory);
        using var generationAnchor = Anchor(directory);
        string destination = Path.Combine(directory, pin.Name);
        if (Existing(destination, pin, cancellation, progress)) {
            progress?.Report(Verified("Existing download verified.", pin.Size));
            return;
        }
        // Free space on the root's drive must be at least the file size plus 1 MiB; a 500 MiB file
        // needs 501 MiB. checked turns an overflowing sum into an exception.
        Require(new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace
                >= checked(pin.Size + 1024L * 1024), "DOWNLOAD_SPACE");
        // Three attempts at most. Only TransientDownloadException on attempts 1 and 2 leads to a
        // retry, and every other exception propagates once finally has removed the partial file.
        for (var attempt = 1; attempt <= 3; attempt++) {
            cancellation.ThrowIfCancellationRequested();
            // The process id, a fresh GUID and the attempt number keep the temporary names of
            // concurrent processes and retries apart, and FileMode.CreateNew fails if the name
            // already exists.
            string destinationTemporary = Path.Combine(
                directory, "part-" + Environment.ProcessId + "-" +
                Guid.NewGuid().ToString("N") + "-" + attempt + ".partial");
            // The file does not exist yet, so missing elements are allowed here; once it is
            // created, the check runs again without that allowance.
            NoLinks(destinationTemporary, missingAllowed: true);
            bool temporaryCreated = false;
            FileIdentity temporaryIdentity = default;
            try {
                using (var output = new FileStream(destinationTemporary, FileMode.CreateNew,
                                                   FileAccess.ReadWrite, FileShare.None, 1 << 18,
                                                   FileOptions.SequentialScan)) {
                    // Set as soon as the file is opened, so finally removes the partial file even
                    // if a later step throws.
                    temporaryCreated = true;
                    // The volume serial and file index recorded at creation are compared after
                    // each reopen, to detect a different file appearing under the same name.
                    temporaryIdentity = Identity(output.SafeFileHandle);
                    NoLinks(destinationTemporary);
                    using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    Transfer(pin, output, hasher, progress, cancellation);
                    // Flush(true) writes the data through to disk before the file is read back and
                    // hashed from disk.
                    output.Flush(true);
                    Require(output.Length == pin.Size, "DOWNLOAD_LENGTH");
                    Require(Hex(hasher.GetHashAndReset()) == pin.Sha, "DOWNLOAD_HASH");
                    cancellation.ThrowIfCancellationRequested();
                    output.Position = 0;
                    // This second hash reads the bytes back from the file and must equal the hash
                    // taken while streaming, so divergence between what was hashed and what was
                    // written is caught.
                    Require(Hash(output, pin.Size, cancellation, progress) == pin.Sha,
                            "DOWNLOAD_DISK_HASH");
                    Require(Same(temporaryIdentity, Identity(output.SafeFileHandle)),
                            "DOWNLOAD_FILE_IDENTITY");
                }
                cancellation.ThrowIfCancellationRequested();
                NoLinks(destinationTemporary);
                NoLinks(destination, missingAllowed: true);
                // The file is opened again after the writer closes, and identity and hash are
                // checked once more right before the move.
                using (var candidate = new FileStream(
                    destinationTemporary, FileMode.Open, FileAccess.Read,
                    FileShare.Read)) {
                    Require(Same(temporaryIdentity, Identity(candidate.SafeFileHandle))
                            && Hash(candidate, pin.Size, cancellation) == pin.Sha,
                            "DOWNLOAD_FILE_CHANGED");
                }
                // Exists also returns true for a directory, and the move is made with overwrite
                // false, so it fails if a destination appears after this check.
                Require(!Exists(destination), "DOWNLOAD_CONFLICT");
                File.Move(destinationTemporary, destination, false);
                // Cleared right after the move, because the temporary name no longer exists and
                // the cleanup in finally would fail to open it.
                temporaryCreated = false;
                // Existing reads the moved file again; a missing file gives
                // DOWNLOAD_COMMIT_VERIFY, and a mismatch throws DOWNLOAD_CONFLICT inside Existing.
                Require(Existing(destination, pin, cancellation, progress),
                        "DOWNLOAD_COMMIT_VERIFY");
                progress?.Report(Verified("Download verified. Preparing files...", pin.Size));
                return;
            } catch (TransientDownloadException) when (attempt < 3 && !cancellation.IsCancellationRequested) {
                progress?.Report(new LauncherProgress(
                    "Connection interrupted. Retrying download...", 0, pin.Size) {
                    Phase = LauncherPhase.Downloading, PhaseDone = 0, PhaseTotal = pin.Size
                });
            } finally {
                // Before deleting, the partial file is reopened and its identity confirmed, so a
                // different file under that name is left in place; an exception thrown here
                // replaces any exception already in flight.
                if (temporaryCreated) {
                    NoLinks(destinationTemporary);
                    using (var cleanup = new FileStream(destinationTemporary,
                        FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        Require(Same(temporaryIdentity, Identity(cleanup.SafeFileHandle)),
                                "DOWNLOAD_CLEANUP_IDENTITY");
                    }
                    File.Delete(destinationTemporary);
                }
            }
            cancellation.ThrowIfCancellationRequested();
            // The back-off grows with the attempt number: 500 ms after attempt 1 and 1000 ms after
            // attempt 2. WaitOne returns true when cancellation is signalled, and the wait then
            // ends by throwing.
            if (cancellation.WaitHandle.WaitOne(attempt * 500)) cancellation.ThrowIfCancellationRequested();
        }
        throw new InvalidOperationException("DOWNLOAD_RETRIES_EXHAUSTED");
    }
    /// <summary>
    /// Runs the pin snapshot on its own, with no file system or network work.
    /// </summary>
    internal static void ValidateRelease(LantaBex.Release release) {
        ReleasePins.Snapshot(release);
    }

    /// <summary>
    /// Builds a completed Verifying report in which every counter equals size.
    /// </summary>
    private static LauncherProgress Verified(string message, long size) => new(
        message, size, size) {
        Phase = LauncherPhase.Verifying, PhaseDone = size, PhaseTotal = size
    };

    /// <summary>
    /// A Key containing '?' or '#' produces a query or fragment and fails DOWNLOAD_ORIGIN;
    /// "a/b.zip?x=1", for example, gives Query "?x=1".
    /// </summary>
    private static void Transfer(Pin pin, FileStream output, IncrementalHash hasher,
                                 IProgress<LauncherProgress>? progress,
                                 CancellationToken cancellation) {
        Uri expected = new("https://" + Host + "/" + pin.Key, UriKind.Absolute);
        Require(expected.Scheme == "https" && expected.Host == Host && expected.Port == 443
                && expected.UserInfo.Length == 0 && expected.Query.Length == 0
                && expected.Fragment.Length == 0, "DOWNLOAD_ORIGIN");
        HttpClient client = LantaBex.ChannelAuthority.TransportClient;
        using var request = new HttpRequestMessage(HttpMethod.Get, expected);
        request.Headers.UserAgent.ParseAdd("GarteNix-Launcher/0.20-experimental");
        // no-cache and no-store are requested so that intermediaries do not answer from a stored
        // copy.
        request.Headers.CacheControl = new CacheControlHeaderValue {
            NoCache = true, NoStore = true
        };
        progress?.Report(new LauncherProgress("Downloading update...", 0, pin.Size) {
            Phase = LauncherPhase.Downloading, PhaseDone = 0, PhaseTotal = pin.Size
        });
        using HttpResponseMessage response = Send(client, request, cancellation);
        // The response is disposed when Transfer returns, after the body has been fully consumed
        // into output.
        ConsumeResponse(response, expected, pin.Size, output, hasher, progress, cancellation);
    }

    /// <summary>
    /// Entry point that checks its arguments and the origin before ConsumePinnedBody.
    /// DownloadExecutable and DownloadStock call ConsumePinnedBody directly, so the 2^32 size bound
    /// and the host check here do not apply to them.
    /// </summary>
    internal static void ConsumeResponse(HttpResponseMessage response, Uri expectedUri,
                                         long expectedSize, Stream output,
                                         IncrementalHash hasher,
                                         IProgress<LauncherProgress>? progress,
                                         CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        Require(response != null && expectedUri != null && output != null
                && hasher != null && expectedSize > 0 && expectedSize <= MaximumTre,
                "DOWNLOAD_RESPONSE_ARGUMENT");
        Require(expectedUri.Scheme == "https" && expectedUri.Host == Host
                && expectedUri.Port == 443 && expectedUri.UserInfo.Length == 0
                && expectedUri.Query.Length == 0 && expectedUri.Fragment.Length == 0,
                "DOWNLOAD_ORIGIN");
        ConsumePinnedBody(
            response, expectedUri, expectedSize, output, hasher, progress,
            cancellation);
    }

    private static void ConsumePinnedBody(HttpResponseMessage response, Uri expectedUri,
                                          long expectedSize, Stream output,
                                          IncrementalHash hasher,
                                          IProgress<LauncherProgress>? progress,
                                          CancellationToken cancellation) {
        // Only 5xx counts as transient; any other status except 200 fails DOWNLOAD_HTTP
        // immediately and is not retried.
        int status = (int)response.StatusCode;
        if (status >= 500 && status <= 599)
            throw new TransientDownloadException("DOWNLOAD_HTTP_5XX");
        // When the handler follows a redirect it updates the request URI, so a redirect to any
        // other address fails this comparison.
        Require(status == 200
                && response.RequestMessage?.RequestUri?.AbsoluteUri
                    == expectedUri.AbsoluteUri, "DOWNLOAD_HTTP");
        // A missing Content-Length is accepted, since the loop below enforces the exact length
        // anyway.
        Require(!response.Content.Headers.ContentLength.HasValue
                || response.Content.Headers.ContentLength.Value == expectedSize,
                "DOWNLOAD_DECLARED_LENGTH");
        // Any Content-Encoding other than identity fails, so the bytes that are written and hashed
        // are exactly the bytes that were sent.
        foreach (string encoding in response.Content.Headers.ContentEncoding)
            Require(encoding == "identity", "DOWNLOAD_ENCODING");
        using Stream source = response.Content.ReadAsStream(cancellation);
        byte[] buffer = new byte[1 << 18];
        long total = 0;
        while (true) {
            cancellation.ThrowIfCancellationRequested();
            int count = ReadNetwork(source, buffer, cancellation);
            // The check runs before the zero test, so an extra byte fails at once; with 1000
            // expected and 900 received, a 200-byte read exceeds the remaining 100 and throws.
            Require(count <= expectedSize - total, "DOWNLOAD_OVERSIZE");
            if (count == 0) break;
            output.Write(buffer, 0, count);
            hasher.AppendData(buffer, 0, count);
            total += count;
            progress?.Report(new LauncherProgress(
                "Downloading update...", total, expectedSize) {
                Phase = LauncherPhase.Downloading, PhaseDone = total,
                PhaseTotal = expectedSize
            });
        }
        // A stream that ends early (a zero read before expectedSize) fails here.
        Require(total == expectedSize, "DOWNLOAD_LENGTH");
    }

    /// <summary>
    /// The 15-second limit applies only until the response headers arrive, because
    /// ResponseHeadersRead leaves the body to ReadNetwork. Cancellation by the caller surfaces as
    /// OperationCanceledException, while a timeout becomes transient.
    /// </summary>
    private static HttpResponseMessage Send(HttpClient client, HttpRequestMessage request,
                                            CancellationToken cancellation) {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(TimeSpan.FromSeconds(15));
        try {
            return client.Send(request, HttpCompletionOption.ResponseHeadersRead,
                               attempt.Token);
        } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
            throw new TransientDownloadException("DOWNLOAD_TIMEOUT");
        } catch (HttpRequestException exception) when (Transient(exception)) {
            throw new TransientDownloadException("DOWNLOAD_CONNECTION", exception);
        }
    }

    /// <summary>
    /// Each read gets a fresh 15-second limit, so only a stall of 15 seconds fails, not a long
    /// steady transfer. The asynchronous read is waited on synchronously so that the token can
    /// interrupt it.
    /// </summary>
    private static int ReadNetwork(Stream input, byte[] buffer, CancellationToken cancellation) {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(TimeSpan.FromSeconds(15));
        try { return input.ReadAsync(buffer.AsMemory(), attempt.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
            throw new TransientDownloadException("DOWNLOAD_TIMEOUT");
        } catch (HttpRequestException exception) when (Transient(exception)) {
            throw new TransientDownloadException("DOWNLOAD_CONNECTION", exception);
        } catch (IOException exception) when (exception.InnerException is System.Net.Sockets.SocketException) {
            throw new TransientDownloadException("DOWNLOAD_CONNECTION", exception);
        }
    }

    /// <summary>
    /// There is no retry here, so transient failures reach the caller. Bytes are written to output
    /// before the digest check, so on DIGEST failure the stream already holds the unverified body.
    /// </summary>
    internal static void DownloadExecutable(LantaBex.ClientExecutableCatalog.Revision revision,
                                            Stream output, IProgress<LauncherProgress>? progress,
                                            CancellationToken token) {
        Require(LaunchSafety.IsSha(revision.Sha) && revision.Size is >= 4096 and <= LantaBex.ClientExecutableCatalog.GameLimit,
                "CLIENT_DOWNLOAD_PIN");
        var origin = new Uri("https://" + Host + "/" + revision.ObjectKey,
                             UriKind.Absolute);
        using var request = new HttpRequestMessage(HttpMethod.Get, origin);
        using var response = Send(LantaBex.ChannelAuthority.TransportClient, request, token);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        ConsumePinnedBody(response, origin, revision.Size, output, hasher, progress, token);
        Require(Hex(hasher.GetHashAndReset()) == revision.Sha, "CLIENT_DOWNLOAD_DIGEST");
    }

    /// <summary>
    /// Downloads from a fixed external origin, with the asset name escaped as one path segment.
    /// Each attempt empties output first, so a retry never appends to bytes from an earlier
    /// attempt.
    /// </summary>
    internal static void DownloadStock(AlraLix.StockAsset asset, FileStream output,
                                       IProgress<LauncherProgress>? progress,
                                       CancellationToken token) {
        Require(AlraLix.StockAssets.CanDownload(asset), "STOCK_DOWNLOAD_PIN");
        var origin = new Uri("https://www.launchpad2.net/SWGEmu/" + Uri.EscapeDataString(asset.Name));
        for (var attempt = 1; ; attempt++) {
            token.ThrowIfCancellationRequested();
            output.Position = 0;
            output.SetLength(0);
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, origin);
                request.Headers.UserAgent.ParseAdd("GarteNix-Launcher/0.21.14");
                using var response = Send(LantaBex.ChannelAuthority.TransportClient, request, token);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                ConsumePinnedBody(response, origin, asset.Size, output, hasher, progress, token);
                Require(Hex(hasher.GetHashAndReset()) == asset.Sha, "STOCK_DOWNLOAD_DIGEST");
                return;
            } catch (TransientDownloadException) when (attempt < 3) {
                if (token.WaitHandle.WaitOne(attempt * 500)) token.ThrowIfCancellationRequested();
            } catch (Exception exception) when (exception is HttpRequestException
                                                or TransientDownloadException
                                                or InvalidOperationException) {
                throw new StockDownloadException(asset.Name, exception);
            }
        }
    }

    /// <summary>
    /// Other HttpRequestError values, such as protocol errors, are treated as final.
    /// </summary>
    private static bool Transient(HttpRequestException e) =>
        e.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError;

    /// <summary>
    /// Returns false only when the path is absent. A directory, or a file whose length or hash
    /// differs, throws DOWNLOAD_CONFLICT. Links are checked both before and after hashing.
    /// </summary>
    private static bool Existing(string path, Pin pin, CancellationToken cancellation,
                                 IProgress<LauncherProgress>? progress = null) {
        NoLinks(path, missingAllowed: true);
        if (!Exists(path)) return false;
        Require((File.GetAttributes(path) & FileAttributes.Directory) == 0, "DOWNLOAD_CONFLICT");
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Require(Hash(input, pin.Size, cancellation, progress) == pin.Sha, "DOWNLOAD_CONFLICT");
        NoLinks(path);
        return true;
    }

    /// <summary>
    /// Requires the length up front, reads exactly size bytes in 256 KiB chunks, and then confirms
    /// the length is unchanged and the stream is at end, so a file that changes size during hashing
    /// fails. A 600 KiB file is read as 256, 256 and 88 KiB.
    /// </summary>
    private static string Hash(FileStream file, long size, CancellationToken cancellation,
                               IProgress<LauncherProgress>? progress = null) {
        Require(file.Length == size, "DOWNLOAD_LENGTH");
        file.Position = 0;
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 18]; long total = 0;
        progress?.Report(new LauncherProgress("Verifying downloaded files...", 0, size) {
            Phase = LauncherPhase.Verifying, PhaseDone = 0, PhaseTotal = size
        });
        while (total < size) {
            cancellation.ThrowIfCancellationRequested();
            // The cast is within range because the count never exceeds the buffer length.
            int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, size - total));
            Require(read > 0, "DOWNLOAD_TRUNCATED");
            hasher.AppendData(buffer, 0, read); total += read;
            progress?.Report(new LauncherProgress(
                "Verifying downloaded files...", total, size) {
                Phase = LauncherPhase.Verifying, PhaseDone = total, PhaseTotal = size
            });
        }
        Require(file.Length == size && file.ReadByte() == -1, "DOWNLOAD_LENGTH");
        return Hex(hasher.GetHashAndReset());
    }

    /// <summary>
    /// Lowercase output is needed because digests are compared to pins by exact string equality.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    private static bool Hex64(string? text) => text != null && Regex.IsMatch(
        text, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition holds after the call, so
    /// code that follows can use values checked here, such as response, as non-null.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool yes, string code) {
        if (!yes) throw new InvalidOperationException(code);
    }
    /// <summary>
    /// True for files and directories alike; errors other than not-found, such as access denied,
    /// propagate.
    /// </summary>
    private static bool Exists(string path) {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Accepts only "X:\" paths whose segments avoid control and reserved characters, ".", "..",
    /// trailing dots or spaces, and device names; "con.txt" is rejected but "console" is not. The
    /// result must exist on a fixed drive, must not be a drive root, and is returned without a
    /// trailing backslash, so "D:\Games\App\" becomes "D:\Games\App".
    /// </summary>
    private static string LocalRoot(string path) {
        Require(path != null && Regex.IsMatch(path, "\\A[A-Za-z]:\\\\", RegexOptions.CultureInvariant), "DOWNLOAD_ROOT");
        Require(!Regex.IsMatch(path[3..], @"[\x00-\x1f<>""|?*:/]", RegexOptions.CultureInvariant), "DOWNLOAD_ROOT");
        foreach (string item in path[3..].Split('\\')) {
            if (item.Length == 0) continue;
            Require(item is not "." and not ".." && !item.EndsWith('.') && !item.EndsWith(' ') &&
                    !Regex.IsMatch(item, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)",
                                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                    "DOWNLOAD_ROOT");
        }
        string full = Path.GetFullPath(path).TrimEnd('\\');
        Require(full.Length > 3 && Directory.Exists(full) && new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Fixed, "DOWNLOAD_ROOT");
        NoLinks(full);
        return full;
    }
    /// <summary>
    /// Walks from the full path up to the drive root, and every element that exists must lack the
    /// ReparsePoint attribute. With missingAllowed, absent elements are skipped; without it, they
    /// throw not-found exceptions.
    /// </summary>
    private static void NoLinks(string input, bool missingAllowed = false) {
        for (string? c = Path.GetFullPath(input); c != null; c = Directory.GetParent(c)?.FullName)
            try { Require((File.GetAttributes(c) & FileAttributes.ReparsePoint) == 0, "DOWNLOAD_LINK"); }
            catch (FileNotFoundException) when (missingAllowed) { }
            catch (DirectoryNotFoundException) when (missingAllowed) { }
    }
    /// <summary>
    /// Links are checked before creating, so the path is never built through an existing reparse
    /// point, and again afterwards on the created path; the final test requires a directory.
    /// </summary>
    private static void EnsureDirectory(string path) {
        NoLinks(path, missingAllowed: true);
        Directory.CreateDirectory(path);
        NoLinks(path);
        Require((File.GetAttributes(path) & FileAttributes.Directory) != 0, "DOWNLOAD_DIRECTORY");
    }

    /// <summary>
    /// Opens the path and each ancestor from the drive root downward and keeps every handle until
    /// the returned object is disposed. A missing directory or a failed attribute test closes the
    /// handles opened so far and rethrows.
    /// </summary>
    private static IDisposable Anchor(string path) {
        var leases = new List<SafeFileHandle>();
        try {
            var stack = new Stack<string>();
            for (string? c = Path.GetFullPath(path); c != null; c = Directory.GetParent(c)?.FullName)
                stack.Push(c);
            while (stack.Count > 0) {
                var handle = CreateFileW(
                    stack.Pop(), 0, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                if (handle.IsInvalid) {
                    handle.Dispose();
                    throw new IOException("DOWNLOAD_DIRECTORY_LEASE");
                }
                leases.Add(handle);
                FileIdentity identity = Identity(handle);
                Require((identity.Attributes & 0x400) == 0
                    && (identity.Attributes & 0x10) != 0, "DOWNLOAD_DIRECTORY_LEASE");
            }
            return new Anchors(leases);
        } catch {
            foreach (var lease in leases) lease.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Turns a failed native call into DOWNLOAD_FILE_IDENTITY instead of returning an unfilled
    /// record.
    /// </summary>
    private static FileIdentity Identity(SafeFileHandle handle) {
        Require(GetFileInformationByHandle(handle, out FileIdentity info),
                "DOWNLOAD_FILE_IDENTITY");
        return info;
    }
    /// <summary>
    /// The volume serial together with the 64-bit file index identifies a file independently of its
    /// name, so a file replaced under the same path compares unequal; size and timestamps are
    /// ignored.
    /// </summary>
    private static bool Same(FileIdentity a, FileIdentity b) =>
        a.VolumeSerial == b.VolumeSerial && a.IndexHigh == b.IndexHigh
        && a.IndexLow == b.IndexLow;
}
