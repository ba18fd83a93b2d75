/*
 * Fetches channel objects over HTTPS from one fixed origin and confirms that a local manifest and
 * guard match what the published channel pointer names. Fetch and FetchOptionalClientCatalog wrap
 * FetchAsync, which limits each request's URL, timing and size and hands the body to
 * ReadResponseAsync for status, encoding and length checks. Confirm reads the pointer, then the
 * manifest and guard it names, then the pointer again, and returns an approval carrying a copy of
 * the pointer bytes. CheckAdvance holds the ordering rule that AuthorityLedger applies before
 * recording a new approval.
 */
namespace LantaBex
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Security.Authentication;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.IO;

    /// <summary>
    /// Values read from a channel pointer: which manifest to fetch, its expected hash and size, the
    /// guard's hash and the sequence.
    /// </summary>
    public sealed class ApprovedChannel
    {
        public string ReleaseId, ManifestSha, ManifestKey, GuardSha, PreviousPointerSha;
        public long ManifestSize, Sequence;
    }

    /// <summary>
    /// An approval parsed from a guard; Confirm sets ConfirmedPointer, and
    /// AuthorityLedger.CommitConfirmed requires it to be non-null.
    /// </summary>
    public sealed class ChannelApproval
    {
        public byte[] ConfirmedPointer;
        public long Sequence;
        public string GuardSha, ManifestSha, ArchiveSha;
        public Release Release;
    }

    public static class ChannelAuthority
    {
        /// <summary>
        /// Every fetch URL must use the https scheme, port 443 and this origin's host.
        /// </summary>
        public const string Origin = "https://releases.example/";
        internal static readonly HttpClient TransportClient = MakeTransport();
        /// <summary>
        /// One shared client for all fetches: redirects, decompression, credentials, proxies and
        /// cookies are off, response headers are capped at 16 KB and only TLS 1.2 is offered. Its
        /// own timeout is infinite because FetchAsync sets per-stage timeouts through cancellation
        /// tokens.
        /// </summary>
        private static HttpClient MakeTransport()
        {
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseDefaultCredentials = false,
                Credentials = null,
                PreAuthenticate = false,
                UseProxy = false,
                UseCookies = false,
                MaxResponseHeadersLength = 16,
                SslProtocols = SslProtocols.Tls12
            });
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }
        public static byte[] Fetch(string key, int limit)
        { return Fetch(key, limit, CancellationToken.None); }
        /// <summary>
        /// Keys must be under 256 characters of letters, digits and _ . / -, with no '..' and no
        /// leading slash, and the limit may be at most 262144 bytes.
        /// </summary>
        public static byte[] Fetch(string key, int limit, CancellationToken cancellation)
        {
            Core.Require(limit > 0 && limit <= 262144 && key != null && key.Length < 256 && Regex.IsMatch(key, "\\A[a-zA-Z0-9_./-]+\\z") && !key.Contains("..") && !key.StartsWith("/"));
            Uri uri = new Uri(Origin + key); Core.Require(uri.Scheme == "https" && uri.Host == new Uri(Origin).Host && uri.Port == 443);
            // Transport errors become a ConnectFailure WebException. A cancellation the caller did
            // not request comes from one of FetchAsync's timers and becomes a Timeout
            // WebException, while the caller's own cancellation passes through unchanged.
            try { return FetchAsync(uri, limit, cancellation).GetAwaiter().GetResult(); }
            catch (HttpRequestException e) { throw new WebException("CHANNEL_TRANSPORT_UNAVAILABLE", e, WebExceptionStatus.ConnectFailure, null); }
            catch (OperationCanceledException e) when (!cancellation.IsCancellationRequested) { throw new WebException("CHANNEL_TRANSPORT_TIMEOUT", e, WebExceptionStatus.Timeout, null); }
        }
        /// <summary>
        /// A 404 or 5xx, a connection failure or a timeout returns null, but any other non-200
        /// status still throws from ReadResponseAsync, and the caller's cancellation still
        /// propagates.
        /// </summary>
        internal static byte[] FetchOptionalClientCatalog(CancellationToken cancellation)
        {
            // The optional client catalog may be absent or unreachable; that yields null, never a failure.
            Uri uri = new Uri(Origin + ClientExecutableCatalog.ChannelKey);
            try { return FetchAsync(uri, ClientExecutableCatalog.MetadataLimit, cancellation, true).GetAwaiter().GetResult(); }
            catch (HttpRequestException) { cancellation.ThrowIfCancellationRequested(); return null; }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
        }
        /// <summary>
        /// Besides the origin checks, the URI may carry no user info, query or fragment; optional
        /// is set only by FetchOptionalClientCatalog.
        /// </summary>
        internal static async Task<byte[]> FetchAsync(Uri uri, int limit, CancellationToken cancellation, bool optional = false)
        {
            Core.Require(uri != null && limit > 0 && limit <= 262144 && uri.Scheme == "https" && uri.Host == new Uri(Origin).Host && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment));
            cancellation.ThrowIfCancellationRequested(); HttpClient client = TransportClient;
            using (CancellationTokenSource total = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // The whole request, body included, gets 45 seconds; no-cache and no-store ask
                // intermediaries not to answer with a stored copy.
                total.CancelAfter(TimeSpan.FromSeconds(45)); request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                using (CancellationTokenSource headers = CancellationTokenSource.CreateLinkedTokenSource(total.Token)) {
                    // Response headers must arrive within 15 seconds, inside the 45-second total.
                    headers.CancelAfter(TimeSpan.FromSeconds(15));
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false)) {
                        // Once the headers are in, the header timer is switched off; the body
                        // reads use total.Token instead.
                        headers.CancelAfter(Timeout.InfiniteTimeSpan);
                        // For an optional object, a 404 or 5xx from the un-redirected fixed URL counts as absent.
                        if (optional && ((response.StatusCode == HttpStatusCode.NotFound) || ((int)response.StatusCode >= 500 && (int)response.StatusCode <= 599)) && response.RequestMessage?.RequestUri?.AbsoluteUri == uri.AbsoluteUri) return null;
                        // The body is read inside the using blocks, so the response is disposed
                        // only after reading finishes.
                        return await ReadResponseAsync(response, uri, limit, total.Token).ConfigureAwait(false);
                    }
                }
            }
        }
        internal static async Task<byte[]> ReadResponseAsync(HttpResponseMessage response, Uri uri, int limit, CancellationToken cancellation)
        {
            Core.Require(response != null && uri != null && limit > 0 && limit <= 262144); cancellation.ThrowIfCancellationRequested();
            // Only 200 is accepted; any other status, including other 2xx codes, throws
            // CHANNEL_HTTP_STATUS.
            if (response.StatusCode != HttpStatusCode.OK) throw new WebException("CHANNEL_HTTP_STATUS", null, WebExceptionStatus.ProtocolError, null);
            // The response must belong to the exact URL requested.
            Core.Require(response.RequestMessage != null && response.RequestMessage.RequestUri != null && response.RequestMessage.RequestUri.AbsoluteUri == uri.AbsoluteUri);
            // A Content-Length above the limit fails before any body is read; a missing one is
            // allowed, and the running total below enforces the limit.
            long? advertised = response.Content.Headers.ContentLength; Core.Require(!advertised.HasValue || (advertised.Value >= 0 && advertised.Value <= limit));
            // Only identity encoding is allowed, matching the handler's disabled decompression.
            foreach (string encoding in response.Content.Headers.ContentEncoding) Core.Require(encoding == "identity");
            using (var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                byte[] block = new byte[8192]; int n;
                for (;;) {
                    // Each block read gets its own 15-second timer, so a stalled body fails even
                    // within the 45-second total.
                    using (CancellationTokenSource bodyRead = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                        bodyRead.CancelAfter(TimeSpan.FromSeconds(15));
                        n = await input.ReadAsync(block.AsMemory(0, block.Length), bodyRead.Token).ConfigureAwait(false); }
                    if (n == 0) break;
                    // For limit 4096, a body of 4096 bytes passes, and any read that would bring
                    // it to 4097 or more fails.
                    Core.Require(output.Length + n <= limit);
                    output.Write(block, 0, n);
                }
                // An empty body fails, as does a body whose length differs from an advertised
                // Content-Length.
                cancellation.ThrowIfCancellationRequested(); Core.Require(output.Length > 0 && (!advertised.HasValue || output.Length == advertised.Value)); return output.ToArray();
            }
        }
        /// <summary>
        /// Calls fetch four times: the pointer, the manifest, the guard, then the pointer again.
        /// </summary>
        public static ChannelApproval Confirm(byte[] localManifest, byte[] localGuard, string policyHash, Func<string, int, byte[]> fetch)
        {
            Core.Require(fetch != null);
            byte[] pointer = fetch("channels/alpha.json", 4096); ApprovedChannel ap = Core.ParseApprovedChannel(pointer);
            // The manifest is fetched by the key the pointer names; the remote copy must have the
            // pointer's size and hash, and the local manifest must have the same hash.
            byte[] remoteManifest = fetch(ap.ManifestKey, 262144); Core.Require(remoteManifest.Length == ap.ManifestSize && Core.Hash(remoteManifest) == ap.ManifestSha && Core.Hash(localManifest) == ap.ManifestSha);
            // The parsed release must carry the pointer's release id and the alpha channel.
            Release r = Core.Parse(remoteManifest, ap.ManifestSha); Core.Require(r.ReleaseId == ap.ReleaseId && r.Channel == "alpha");
            // The guard path is built from the release id and manifest hash; the guard's hash must
            // equal both the pointer's guard hash and the local guard's hash.
            byte[] remoteGuard = fetch("releases/" + ap.ReleaseId + "/" + ap.ManifestSha + "/publication-guard.json", 4096); Core.Require(Core.Hash(remoteGuard) == ap.GuardSha && Core.Hash(remoteGuard) == Core.Hash(localGuard));
            // The guard is checked against the policy that ApprovalPolicy derives from policyHash
            // for this release, not against policyHash directly.
            ChannelApproval remote = Core.ParseChannelApproval(remoteGuard, r, Core.ApprovalPolicy(r, policyHash)); Core.Require(remote.Sequence == ap.Sequence);
            // Re-reading the pointer last proves it did not change while the objects it names were being verified.
            Core.Require(Core.Hash(fetch("channels/alpha.json", 4096)) == Core.Hash(pointer));
            // Stores a copy, so the returned approval shares no array with what fetch returned;
            // the test's fetch returns its own buffer.
            remote.ConfirmedPointer = (byte[])pointer.Clone();
            return remote;
        }

        /// <summary>
        /// For recorded sequence 4, next sequence 6 passes, 4 passes only with the same manifest
        /// and guard hashes, and 3 fails. With recorded sequence 0, next's values are not compared
        /// at all.
        /// </summary>
        public static void CheckAdvance(ChannelApproval next, long sequence, string manifest, string guard)
        {
            // A negative recorded sequence is refused.
            Core.Require(next != null && sequence >= 0);
            if (sequence == 0)
            {
                // No prior authority: the previous hashes must be all zeros.
                Core.Require(manifest == new string('0', 64) && guard == new string('0', 64));
                return;
            }
            // Otherwise the sequence must advance, or repeat exactly the recorded authority.
            Core.Require(next.Sequence > sequence || (next.Sequence == sequence && next.ManifestSha == manifest && next.GuardSha == guard));
        }
    }
}
