/*
 * Tests the server status check end to end: the JSON parser first, then the HTTP response reader,
 * then the poller that prevents overlapping polls. Each case builds a report from one template
 * with a chosen status and check time and compares the result with an expected ServerAvailability.
 * Any mismatch throws and ends the run before the PASS line is written. Parse and
 * ReadResponseAsync are given the same fixed `now`, so freshness is measured against a known
 * instant.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SeltaLix;

internal static class ServerStatusTests
{
    private static void Need(bool value)
    {
        // A failed expectation throws instead of returning a value, so the first wrong result
        // stops Run.
        if (!value) throw new Exception("SERVER_STATUS_TEST_FAILED");
    }

    /// <summary>
    /// Blocks the caller until every async check has finished, so a failure comes out of Run as an
    /// exception.
    /// </summary>
    internal static void Run() => RunAsync().GetAwaiter().GetResult();

    private static async Task RunAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a well-formed report in which only the status and checked_at vary. checked_at
        // defaults to the same `now` that is passed to Parse, so the report is zero seconds old
        // unless a test shifts it.
        byte[] Doc(string value, DateTimeOffset? checkedAt = null) =>
            JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "gartenix-server-status-v1",
                server = "gartenix",
                status = value,
                checked_at = checkedAt ?? now,
                valid_for_seconds = 45,
                source = "core3-native"
            });

        Need(ServerStatusClient.Parse(Doc("online"), now) == ServerAvailability.Online);
        Need(ServerStatusClient.Parse(Doc("offline"), now) == ServerAvailability.Offline);
        // The status must match exactly. Upper-case "ONLINE" and words outside the two accepted
        // ones all map to Unavailable.
        foreach (var value in new[] { "unknown", "ONLINE", "up", "starting" })
            Need(ServerStatusClient.Parse(Doc(value), now) == ServerAvailability.Unavailable);
        // A report checked 46 seconds ago is past the 45-second valid_for_seconds window and must not
        // count as online.
        Need(ServerStatusClient.Parse(Doc("online", now.AddSeconds(-46)), now) == ServerAvailability.Unavailable);
        // A checked_at 31 seconds in the future is refused as well, so clock skew in that direction
        // has a limit.
        Need(ServerStatusClient.Parse(Doc("online", now.AddSeconds(31)), now) == ServerAvailability.Unavailable);
        // A 1025-byte body, all zero bytes, is refused on size alone.
        Need(ServerStatusClient.Parse(new byte[1025], now) == ServerAvailability.Unavailable);
        var json = System.Text.Encoding.UTF8.GetString(Doc("online"));
        // Each variant changes one thing in a valid report: a duplicated status key placed before
        // the original one, a wrong schema, a wrong source, an empty object, an array, or text
        // that is not JSON.
        foreach (var bad in new[]
        {
            json.Replace("{", "{\"status\":\"online\",", StringComparison.Ordinal),
            json.Replace("gartenix-server-status-v1", "other", StringComparison.Ordinal),
            json.Replace("core3-native", "fake", StringComparison.Ordinal),
            "{}", "[]", "not-json"
        })
            Need(ServerStatusClient.Parse(System.Text.Encoding.UTF8.GetBytes(bad), now) ==
                 ServerAvailability.Unavailable);

        // Builds a 200 response carrying a fresh "online" report with a JSON content type. The
        // request URI is set so the reader can check which host the answer came from.
        HttpResponseMessage Response(string uri = "https://status.gameserver.example/status/v1")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, uri),
                Content = new ByteArrayContent(Doc("online"))
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return response;
        }
        using (var response = Response())
            Need(await ServerStatusClient.ReadResponseAsync(response, now, CancellationToken.None)
                 == ServerAvailability.Online);
        // The body is valid, but the response names another host, so the reader still refuses it.
        using (var response = Response("https://other.example/status/v1"))
            Need(await ServerStatusClient.ReadResponseAsync(response, now, CancellationToken.None)
                 == ServerAvailability.Unavailable);
        using (var response = Response())
        {
            response.StatusCode = HttpStatusCode.ServiceUnavailable;
            Need(await ServerStatusClient.ReadResponseAsync(response, now, CancellationToken.None)
                 == ServerAvailability.Unavailable);
        }
        using (var response = Response())
        {
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            Need(await ServerStatusClient.ReadResponseAsync(response, now, CancellationToken.None)
                 == ServerAvailability.Unavailable);
        }

        // RunContinuationsAsynchronously keeps SetResult from running the awaiting test code
        // inline, so the later checks run on their own continuations.
        var pending = new TaskCompletionSource<ServerAvailability>(TaskCreationOptions.RunContinuationsAsynchronously);
        var calls = 0;
        var poller = new ServerStatusPoller(_ =>
        {
            calls++;
            return pending.Task;
        });
        var first = poller.PollAsync(CancellationToken.None);
        // While the first poll is still pending, a second poll returns null without calling the
        // fetch delegate, so calls stays at 1.
        Need(!(await poller.PollAsync(CancellationToken.None)).HasValue && calls == 1);
        pending.SetResult(ServerAvailability.Online);
        Need((await first).GetValueOrDefault() == ServerAvailability.Online);
        // After the first poll has finished, a new poll fetches again, which makes calls 2.
        Need((await poller.PollAsync(CancellationToken.None)).GetValueOrDefault() == ServerAvailability.Online && calls == 2);
        var failing = new ServerStatusPoller(_ => Task.FromException<ServerAvailability>(new IOException()));
        // The fetch fails on both attempts, and each failure reaches the caller as IOException, so
        // one failure does not block the next poll.
        for (var i = 0; i < 2; i++)
        {
            var failed = false;
            try { await failing.PollAsync(CancellationToken.None); }
            catch (IOException) { failed = true; }
            Need(failed);
        }
        using (var cancel = new CancellationTokenSource())
        {
            cancel.Cancel();
            var cancelled = false;
            try { await poller.PollAsync(cancel.Token); }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            // A token cancelled in advance throws before the fetch runs, which leaves calls at 2.
            Need(cancelled && calls == 2);
        }

        Console.WriteLine("PASS public server status: online/offline/unknown, freshness, malformed/duplicate/redirect/oversize refusal, no overlapping polls, cancellation and retry");
    }
}
