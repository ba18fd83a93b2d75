/*
 * Self-tests for DownloadStore: release validation, response handling, and reuse of an installed
 * multi-archive set. A failed check throws an exception whose message names the case, and a full
 * pass prints a PASS line. DownloadStoreTests changes one field of a valid release at a time and
 * expects ValidateRelease to refuse it. It then feeds hand-built HTTP responses to ConsumeResponse
 * with an expected size of 3 bytes. InstalledDownloadTests writes pinned archives into a temporary
 * folder and follows Download through its progress events, any refusal or cancellation, and the
 * files and update cache it leaves behind.
 */
using System.Net;
using System.Security.Cryptography;
using LantaBex;

namespace SeltaLix;

static class DownloadStoreTests
{
    internal static void Run()
    {
        // The name carries the first 12 characters of digest. A later case swaps that part for 'b'
        // characters and expects a refusal.
        string digest = new('a', 64), manifest = new('b', 64),
            name = "lab_custom_reviewed_" + new string('a', 12) + ".tre";
        // The unaltered plan must pass, so each Bad case below can fail only because of its own
        // change.
        DownloadStore.ValidateRelease(Plan());
        Bad(x => x.Sha = new('0', 64)); Bad(x => x.ManifestSha = new('0', 64));
        // 4294967297 is 2^32 + 1. A size of zero and this size are both refused.
        Bad(x => x.Size = 0); Bad(x => x.Size = 4294967297L); Bad(x => x.Name = "../client.exe");
        Bad(x => x.Name = "lab_custom_gunslinger_aaaaaaaaaaaa.tre");
        // The key must be a relative objects path: a full URL or a key with a parent-directory
        // step is refused.
        Bad(x => x.Key = "https://example.com/file"); Bad(x => x.Key = "objects/" + digest + "/../" + name);
        // An uppercase Sha is refused even though it differs from digest only in letter case.
        Bad(x => x.Name = "lab_custom_reviewed_bbbbbbbbbbbb.tre"); Bad(x => x.Sha = new('A', 64));
        ResponseTests();
        // Plan builds a new object on each call, so a change made by one Bad case never carries
        // into the next.
        Release Plan() => new() { ManifestSha = manifest, Sha = digest, Name = name,
            Key = "objects/" + digest + "/" + name, Size = 1 };
        // Only InvalidOperationException counts as a refusal. Any other exception propagates out
        // of Run.
        void Bad(Action<Release> alter)
        {
            Release value = Plan(); alter(value);
            try { DownloadStore.ValidateRelease(value); }
            catch (InvalidOperationException) { return; }
            throw new Exception("DOWNLOAD_BAD_PLAN_ACCEPTED");
        }
    }

    static void ResponseTests()
    {
        Uri uri = new("https://downloads.example/objects/test");
        byte[] good = [1, 2, 3];
        using (HttpResponseMessage response = Response(good))
        using (MemoryStream output = new())
        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            DownloadStore.ConsumeResponse(response, uri, 3, output, hash, null,
                CancellationToken.None);
            // The hash is fed by ConsumeResponse itself and must equal Core.Hash of the bytes in
            // lowercase hex.
            if (!output.ToArray().AsSpan().SequenceEqual(good)
                || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != Core.Hash(good))
                throw new Exception("DOWNLOAD_VALID_RESPONSE");
        }
        // The body holds 3 bytes, but the declared Content-Length of 4 differs from the expected
        // 3, which is refused.
        Rejected(Response(good, 4), "DOWNLOAD_DECLARED_LENGTH");
        // A 4-byte body declared as 3 fails as oversize, and a 2-byte body fails as short. These
        // are separate codes from the declared-length check.
        Rejected(Response([1, 2, 3, 4]), "DOWNLOAD_OVERSIZE");
        Rejected(Response([1, 2]), "DOWNLOAD_LENGTH");
        HttpResponseMessage encoded = Response(good); encoded.Content.Headers.ContentEncoding.Add("gzip");
        Rejected(encoded, "DOWNLOAD_ENCODING");
        // A response whose request URI no longer matches is refused with the same code as a 403.
        HttpResponseMessage moved = Response(good); moved.RequestMessage!.RequestUri = new("https://example.com/file");
        Rejected(moved, "DOWNLOAD_HTTP");
        HttpResponseMessage forbidden = Response(good); forbidden.StatusCode = HttpStatusCode.Forbidden;
        Rejected(forbidden, "DOWNLOAD_HTTP");
        using (HttpResponseMessage response = Response(good)) using (MemoryStream output = new())
        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // A 503 raises IOException with its own code rather than InvalidOperationException,
            // and nothing may reach the output first.
            response.StatusCode = HttpStatusCode.ServiceUnavailable;
            bool transient = false;
            try { DownloadStore.ConsumeResponse(response, uri, 3, output, hash, null, CancellationToken.None); }
            catch (IOException error) when (error.Message == "DOWNLOAD_HTTP_5XX") { transient = true; }
            if (!transient || output.Length != 0) throw new Exception("DOWNLOAD_TRANSIENT_CLASSIFICATION");
        }
        using (HttpResponseMessage response = Response(good)) using (MemoryStream output = new())
        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (CancellationTokenSource cancellation = new())
        {
            // The token is cancelled before the call, so no byte may be written.
            cancellation.Cancel();
            bool cancelled = false;
            try { DownloadStore.ConsumeResponse(response, uri, 3, output, hash, null, cancellation.Token); }
            catch (OperationCanceledException) { cancelled = true; }
            if (!cancelled || output.Length != 0) throw new Exception("DOWNLOAD_CANCEL");
        }
    }

    /// <summary>
    /// The request URI matches the one the tests pass in, and the declared length defaults to the
    /// expected 3. The stream is read-only.
    /// </summary>
    static HttpResponseMessage Response(byte[] bytes, long declared = 3)
    {
        Uri uri = new("https://downloads.example/objects/test");
        HttpResponseMessage response = new(HttpStatusCode.OK) { RequestMessage = new(HttpMethod.Get, uri),
            Content = new StreamContent(new MemoryStream(bytes, false)) };
        response.Content.Headers.ContentLength = declared; return response;
    }

    /// <summary>
    /// Disposes the response it is given and passes only on InvalidOperationException with exactly
    /// this code.
    /// </summary>
    static void Rejected(HttpResponseMessage response, string code)
    {
        using (response) using (MemoryStream output = new())
        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            try { DownloadStore.ConsumeResponse(response, new Uri("https://downloads.example/objects/test"),
                3, output, hash, null, CancellationToken.None); }
            catch (InvalidOperationException error) when (error.Message == code) { return; }
            throw new Exception("DOWNLOAD_RESPONSE_ACCEPTED_" + code);
        }
    }
}

static class InstalledDownloadTests
{
    /// <summary>
    /// Report runs the action on the caller's thread at once. The event list is therefore complete
    /// when Download returns, and a cancel issued inside the callback lands at that exact event.
    /// </summary>
    sealed class InlineProgress(Action<LauncherProgress> action) : IProgress<LauncherProgress>
    { public void Report(LauncherProgress value) => action(value); }

    static void Need(bool value) { if (!value) throw new Exception("INSTALLED_DOWNLOAD_TEST"); }
    /// <summary>
    /// Either a refusal or a cancellation counts. Returning normally fails the test.
    /// </summary>
    static void Reject(Action action)
    {
        try { action(); }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException)
        { return; }
        throw new Exception("INSTALLED_DOWNLOAD_ACCEPTED");
    }

    internal static void Run()
    {
        // The entry's name embeds the first 12 hex characters of its own hash, and its key is
        // objects/hash/name.
        ArchiveEntry Pin(string label, byte[] bytes)
        {
            string digest = Core.Hash(bytes); string name = "lab_custom_" + label + "_" + digest[..12] + ".tre";
            return new()
            { Name = name, Sha = digest, Size = bytes.Length, Key = "objects/" + digest + "/" + name };
        }
        // The archives are 3 and 2 bytes, so the set totals 5. The first verification reports Done
        // 3 and the second reports Done 5.
        byte[] b = [11, 12, 13], c = [21, 22];
        ArchiveEntry first = Pin("base", b), second = Pin("module", c);
        string root = Path.Combine(Path.GetTempPath(), "GarteNix-InstalledDownload-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            Release Plan() => new() { IsSet = true, ManifestSha = new('d', 64),
                Files = [first, second], LoadOrder = [first.Name, second.Name] };
            string firstFile = Path.Combine(root, first.Name), secondFile = Path.Combine(root, second.Name);
            string cache = Path.Combine(root, "gartenix-update-cache");
            File.WriteAllBytes(firstFile, b); File.WriteAllBytes(secondFile, c);
            List<LauncherProgress> events = [];
            // The first pass puts a parent-directory path in LoadOrder. The second fills the
            // single-file fields of a set with no Files. Both must be refused before any progress
            // is reported or the cache folder exists.
            foreach (bool extra in new[] { false, true })
            {
                Release invalid = Plan();
                if (extra)
                {
                    invalid.Files = null; invalid.Name = first.Name; invalid.Sha = first.Sha;
                    invalid.Size = first.Size; invalid.Key = first.Key;
                }
                else invalid.LoadOrder = [first.Name, "../escape.tre"];
                events.Clear();
                Reject(() => DownloadStore.Download(
                    root, invalid, new InlineProgress(events.Add), CancellationToken.None));
                Need(events.Count == 0 && !Directory.Exists(cache));
            }
            if (Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP installed multi-TRE download: archive reuse and cancellation need a Windows drive path"); return; }
            DownloadStore.Download(root, Plan(), new InlineProgress(events.Add), CancellationToken.None);
            LauncherProgress[] repairs = [.. events.Where(x => x.Message.StartsWith(
                "Installed archive verified.", StringComparison.Ordinal))];
            // Both archives already match their pins, so no Downloading phase occurs and each
            // counts through verification only.
            Need(repairs.Length == 2 && repairs[0].Done == 3 && repairs[1].Done == 5
                && events[^1].Done == 5 && events.All(x => x.Total == 5));
            Need(events.All(x => x.Phase != LauncherPhase.Downloading)
                && events.Any(x => x.Item == 2 && x.PhaseTotal == 2 && x.PhaseDone == 0));
            Need(!Directory.Exists(cache) && File.ReadAllBytes(firstFile).SequenceEqual(b)
                && File.ReadAllBytes(secondFile).SequenceEqual(c));
            // The callback empties the plan after the first archive is verified, yet the run
            // completes and leaves no cache.
            Release mutable = Plan();
            DownloadStore.Download(root, mutable, new InlineProgress(x =>
            { if (x.Done == 3) { mutable.Files = []; mutable.LoadOrder = []; mutable.ManifestSha = new('e', 64); } }),
                CancellationToken.None);
            Need(!Directory.Exists(cache));
            // With the second archive changed, the run stops after one verification, downloads
            // nothing and leaves the altered bytes in place.
            File.WriteAllBytes(secondFile, [99, 99]);
            events.Clear();
            Reject(() => DownloadStore.Download(root, Plan(), new InlineProgress(events.Add),
                CancellationToken.None));
            Need(events.Count(x => x.Message.StartsWith("Installed archive verified.", StringComparison.Ordinal)) == 1
                && events.All(x => x.Phase != LauncherPhase.Downloading)
                && File.ReadAllBytes(secondFile).SequenceEqual(new byte[] { 99, 99 }) && !Directory.Exists(cache));
            File.WriteAllBytes(secondFile, c);
            // After the bytes are restored, a plain repeat with no progress reporter succeeds.
            DownloadStore.Download(root, Plan(), null, CancellationToken.None);
            Need(!Directory.Exists(cache));
            // Cancelling at Done 3 stops after the first verification. Cancelling at 5 comes after
            // the last one, and the run is still refused.
            long[] points = [3, 5];
            foreach (long cancelAt in points)
            {
                using CancellationTokenSource cancel = new();
                events.Clear();
                Reject(() => DownloadStore.Download(root, Plan(), new InlineProgress(x =>
                { events.Add(x); if (x.Done == cancelAt && x.Message.StartsWith(
                    "Installed archive verified.", StringComparison.Ordinal)) cancel.Cancel(); }),
                    cancel.Token));
                Need(events.Count(x => x.Message.StartsWith("Installed archive verified.", StringComparison.Ordinal))
                        == (cancelAt == 3 ? 1 : 2)
                    && events.All(x => x.Phase != LauncherPhase.Downloading)
                    && !Directory.Exists(cache));
            }
        }
        finally { Directory.Delete(root, true); }
        Console.WriteLine("PASS installed multi-TRE download: no-network reuse, immutable snapshot, corruption preserved, explicit retry, mid-set/last-file cancellation");
    }
}
