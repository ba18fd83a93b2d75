/*
 * Asks a fixed HTTPS status endpoint whether the game server is up, with a six-second deadline and
 * a 1024-byte body cap. The response must match an exact JSON shape before it yields Online or
 * Offline. Timeouts, HTTP errors, I/O errors and any malformed or stale reply all become
 * Unavailable. Only cancellation by the caller escapes as an exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using LantaBex;

namespace SeltaLix;

internal static class ServerStatusClient
{
    internal const string Endpoint =
        "https://status.gameserver.example/status/v1";
    internal const int MaximumBytes = 1024;

    /// <summary>
    /// One shared client follows no redirects and sends no cookies, proxy or credentials, and
    /// allows TLS 1.2 only. MaxResponseHeadersLength is measured in kilobytes, so headers are
    /// capped at 8 KiB.
    /// </summary>
    private static readonly HttpClient Transport = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
        UseProxy = false,
        UseDefaultCredentials = false,
        Credentials = null,
        PreAuthenticate = false,
        MaxResponseHeadersLength = 8,
        SslProtocols = SslProtocols.Tls12
    })
    {
        // Each request owns its bounded deadline; never use HttpClient.Timeout.
        Timeout = Timeout.InfiniteTimeSpan
    };

    internal static async Task<ServerAvailability> CheckAsync(
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source fires after six seconds or when the caller cancels, whichever comes
        // first.
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            // Returning at headers lets the body be streamed under the byte cap instead of
            // buffered whole.
            using var response = await Transport.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            return await ReadResponseAsync(response, DateTimeOffset.UtcNow,
                deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        when (!cancellation.IsCancellationRequested)
        {
            return ServerAvailability.Unavailable;
        }
        catch (HttpRequestException)
        {
            return ServerAvailability.Unavailable;
        }
        catch (IOException)
        {
            return ServerAvailability.Unavailable;
        }
    }

    internal static async Task<ServerAvailability> ReadResponseAsync(
        HttpResponseMessage response, DateTimeOffset now,
        CancellationToken cancellation)
    {
        // The status must be 200 and the request URI must be the endpoint itself; a declared
        // length over 1024 is refused before any read.
        if (response.StatusCode != HttpStatusCode.OK
            || response.RequestMessage?.RequestUri?.AbsoluteUri != Endpoint
            || (response.Content.Headers.ContentLength is { } length
                && length > MaximumBytes))
        {
            return ServerAvailability.Unavailable;
        }
        // Any content encoding is refused, because the handler does no decompression.
        if (response.Content.Headers.ContentType?.MediaType != "application/json"
            || response.Content.Headers.ContentEncoding.Count != 0)
        {
            return ServerAvailability.Unavailable;
        }
        using var input = await response.Content.ReadAsStreamAsync(cancellation)
            .ConfigureAwait(false);
        using var data = new MemoryStream();
        var block = new byte[512];
        while (true)
        {
            var read = await input.ReadAsync(block.AsMemory(), cancellation)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // This also catches bodies sent without a Content-Length; for example, 1000 buffered
            // bytes plus a 512-byte read gives 1512, which is over the cap.
            if (data.Length + read > MaximumBytes)
            {
                return ServerAvailability.Unavailable;
            }
            data.Write(block, 0, read);
        }
        return Parse(data.ToArray(), now);
    }

    internal static ServerAvailability Parse(byte[] bytes, DateTimeOffset now)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumBytes)
        {
            return ServerAvailability.Unavailable;
        }
        try
        {
            // A depth of 4 is enough for the flat object and rejects deeper nesting.
            using var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ServerAvailability.Unavailable;
            }
            var names = new HashSet<string>(StringComparer.Ordinal);
            // A duplicated property name is refused rather than resolved.
            foreach (var property in root.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    return ServerAvailability.Unavailable;
                }
            }
            // Exactly six distinct names are required. GetProperty throws KeyNotFoundException
            // when a name is missing, and GetString throws on a non-string; both are caught below
            // as Unavailable.
            if (names.Count != 6
                || root.GetProperty("schema").GetString() != "gartenix-server-status-v1"
                || root.GetProperty("server").GetString() != "gartenix"
                || root.GetProperty("source").GetString() != "core3-native"
                || root.GetProperty("valid_for_seconds").GetInt32() != 45)
            {
                return ServerAvailability.Unavailable;
            }
            var checkedAt = root.GetProperty("checked_at").GetDateTimeOffset();
            // A report checked 50 seconds ago gives an age of 50, which is refused; one stamped 20
            // seconds ahead gives -20, which is allowed, but -31 is refused.
            var age = (now - checkedAt).TotalSeconds;
            if (age < -30 || age > 45)
            {
                return ServerAvailability.Unavailable;
            }
            return root.GetProperty("status").GetString() switch
            {
                "online" => ServerAvailability.Online,
                "offline" => ServerAvailability.Offline,
                _ => ServerAvailability.Unavailable
            };
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException
            or OverflowException)
        {
            return ServerAvailability.Unavailable;
        }
    }

    /// <summary>
    /// Checking and any value without its own case fall through to UNAVAILABLE.
    /// </summary>
    internal static string Label(ServerAvailability state) => state switch
    {
        ServerAvailability.Online => "ONLINE",
        ServerAvailability.Offline => "OFFLINE",
        ServerAvailability.Checking => "CHECKING...",
        _ => "UNAVAILABLE"
    };
}
