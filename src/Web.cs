/*
 * Wraps every call the helper makes to its website over one shared HttpClient, each with a bearer
 * key and its own deadline built from a linked cancellation token. Upload sends a body made by
 * Gzip through ProgressContent, which reports each written chunk, while a background watcher
 * cancels on stalls or overall time. Me, SetNickname, SendLive and Forget use fixed 30 or 60
 * second caps instead. Every answer is read as text and parsed by Parse, which yields null instead
 * of throwing, and ErrorOf turns a failed answer into a message. Timeouts the caller did not cause
 * and network errors become WebFailure, while the caller's own cancellation passes through
 * unchanged.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace FoxTrotHelper;

/// <summary>
/// Everything the tray app asks of the website, with its own bearer key attached. Progress is reported as the body leaves
/// the machine; the answer to an upload arrives as a single Receipt.
/// </summary>
internal static class Web
{
    /// <summary>
    /// Shared by all calls, so connections are reused across requests.
    /// </summary>
    private static readonly HttpClient Http;

    static Web()
    {
        // Pooled connections are replaced after five minutes, and gzip or deflate answers are
        // decompressed before they are read.
        Http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5), AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
        {
            // FOXTROT_HELPER_SITE, when set, replaces the built-in address; the infinite timeout
            // leaves every deadline to the tokens each method builds.
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("FOXTROT_HELPER_SITE") ?? AppInfo.Site),
            Timeout = Timeout.InfiniteTimeSpan
        };
        // With the current constants this sends FoxTrotHelper/1.1.7.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("FoxTrotHelper/" + AppInfo.Version);
    }

    /// <summary>
    /// Compresses the body with gzip before it is uploaded.
    /// </summary>
    public static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        // The inner using disposes the gzip stream before ToArray, which writes its last
        // compressed bytes and footer; leaveOpen keeps output readable after that.
        using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            gzip.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// Posts the body and waits for how it was committed. Progress is reported as the body leaves the machine. A watcher
    /// stops the request after 60 seconds with no upload progress, after 60 seconds of waiting for the answer once the body
    /// is sent, or after three minutes in all.
    /// </summary>
    public static async Task<Receipt> Upload(byte[] gz, Action<long, long> progress, CancellationToken stop)
    {
        // last marks the latest upload progress and started the start of the request; the watcher
        // reads both from another thread.
        DateTime last = DateTime.UtcNow, started;
        // Moves from sending to waiting once the body is fully written and decides which timeout
        // message is thrown.
        string stage = "sending";
        // Cancelled by either the caller's stop or the watcher, and the request runs on this
        // token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Each written chunk refreshes last, so an upload that keeps moving never reaches the 60
        // second idle limit.
        var content = new ProgressContent(gz, (s, t) => { last = DateTime.UtcNow; progress(s, t); });
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/helper/upload");
        req.Content = content;

        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HelperKey.Get());
        started = DateTime.UtcNow;
        // Checks once a second; the Task.Delay throws when cts is cancelled, which ends the loop.
        Task watch = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                await Task.Delay(1000, cts.Token).ConfigureAwait(false);
                // Resetting last here restarts the 60 seconds as the wait for an answer: a body
                // finished at 40 s with no reply is cancelled at about 100 s.
                if (content.Done && stage == "sending") { stage = "waiting"; last = DateTime.UtcNow; }
                // The three-minute cap counts from before sending, so even a steadily progressing
                // upload is cut off at 180 seconds.
                if (DateTime.UtcNow - last > TimeSpan.FromSeconds(60) || DateTime.UtcNow - started > TimeSpan.FromMinutes(3)) { cts.Cancel(); return; }
            }
        }, cts.Token);

        // The finally below cancels the linked source to stop the watcher and awaits it,
        // swallowing its cancellation, so no watcher loop outlives the call.
        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            string body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = Parse(body);
            // A failed status becomes WebFailure with the site's error text if it gave one.
            if (!res.IsSuccessStatusCode) throw new WebFailure(ErrorOf(doc, res.StatusCode));
            // A receipt is taken only from an object root that has a receipt property; anything
            // else counts as no receipt.
            JsonElement? rec = doc?.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("receipt", out var r) ? r : null;
            if (rec is null) throw new WebFailure("the website's answer had no receipt");
            // A null id becomes an empty string.
            return new Receipt(rec.Value.GetProperty("id").GetString() ?? "", rec.Value.GetProperty("batch").GetInt32(), rec.Value.GetProperty("saved").GetInt64());
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // Reached only when the watcher cancelled, because the filter lets the caller's own
            // stop propagate unchanged; stage tells the two timeouts apart.
            throw new WebFailure(stage == "sending" ? "stopped after 60 seconds with no progress while sending; it will try again" : "the website did not answer within a minute; it will try again");
        }
        catch (HttpRequestException e)
        {
            throw new WebFailure("could not reach scoreboard.example (" + e.Message + "); it will try again");
        }
        finally { cts.Cancel(); try { await watch.ConfigureAwait(false); } catch { } }
    }

    /// <summary>Says whether this key is the registered helper of an account and how that account's score stands; nothing is sent along.</summary>
    public static async Task<MeInfo> Me(CancellationToken stop)
    {
        // Linked to stop and capped at 30 seconds; the cap expiring surfaces as
        // OperationCanceledException and is reworded below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/helper/me");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HelperKey.Get());
        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            string body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = Parse(body);
            // A success whose body is not a json object is still a failure, since MeFrom needs an
            // object at the root.
            if (!res.IsSuccessStatusCode || doc?.RootElement.ValueKind != JsonValueKind.Object) throw new WebFailure(ErrorOf(doc, res.StatusCode));
            // The object check above guarantees doc is not null here.
            return MeFrom(doc.RootElement);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            throw new WebFailure("scoreboard.example did not answer within 30 seconds");
        }
        catch (HttpRequestException e)
        {
            throw new WebFailure("could not reach scoreboard.example (" + e.Message + ")");
        }
    }

    /// <summary>What an answer said, read leniently: missing or mistyped fields fall back to empty values.</summary>
    public static MeInfo MeFrom(JsonElement e) => new(
        e.TryGetProperty("nickname", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null,
        e.TryGetProperty("finds", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetInt32() : 0,
        e.TryGetProperty("rank", out var rk) && rk.ValueKind == JsonValueKind.String ? rk.GetString() : null,
        e.TryGetProperty("founding", out var fd) && fd.ValueKind == JsonValueKind.True,
        e.TryGetProperty("place", out var pl) && pl.ValueKind == JsonValueKind.Number ? pl.GetInt32() : null,
        e.TryGetProperty("sent", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0,
        e.TryGetProperty("waiting", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : 0,
        e.TryGetProperty("lastCheck", out var lc) && lc.ValueKind == JsonValueKind.String ? lc.GetString() : null);

    /// <summary>Sets or clears the account's public name and gives back what the site settled on (or null when the answer didn't say).</summary>
    public static async Task<string?> SetNickname(string nick, CancellationToken stop)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        // For nick "Fox" the body is {"nickname":"Fox"}.
        string body = JsonSerializer.Serialize(new Dictionary<string, string> { ["nickname"] = nick });
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/helper/nickname") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HelperKey.Get());
        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            string answer = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = Parse(answer);
            if (!res.IsSuccessStatusCode || doc?.RootElement.ValueKind != JsonValueKind.Object) throw new WebFailure(ErrorOf(doc, res.StatusCode));
            // Null when the answer lacks a string nickname, even though the request succeeded.
            return doc.RootElement.TryGetProperty("nickname", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            throw new WebFailure("scoreboard.example did not answer within 30 seconds");
        }
        catch (HttpRequestException e)
        {
            throw new WebFailure("could not reach scoreboard.example (" + e.Message + ")");
        }
    }

    /// <summary>Tells the site what is being found right now.</summary>
    public static async Task SendLive(IReadOnlyList<LiveFind> finds, CancellationToken stop)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        // Builds {"version":…,"finds":[{"k":…,"key":…,"name":…,"value":…,"zone":…}]}, with Kind
        // sent under the short name k.
        string body = JsonSerializer.Serialize(new { version = AppInfo.Version, finds = finds.Select(f => new { k = f.Kind, key = f.Key, name = f.Name, value = f.Value, zone = f.Zone }) });
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/helper/live") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HelperKey.Get());
        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            string answer = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = Parse(answer);
            // The answer is parsed only to pull an error message; a success needs no particular
            // body.
            if (!res.IsSuccessStatusCode) throw new WebFailure(ErrorOf(doc, res.StatusCode));
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            throw new WebFailure("scoreboard.example did not answer within 30 seconds");
        }
        catch (HttpRequestException e)
        {
            throw new WebFailure("could not reach scoreboard.example (" + e.Message + ")");
        }
    }

    /// <summary>Asks the website to forget what this helper has sent.</summary>
    public static async Task Forget(CancellationToken stop)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Given twice the time of the other simple calls.
        cts.CancelAfter(TimeSpan.FromSeconds(60));
        // Sends an empty json object, since the request carries nothing but the key.
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/helper/forget") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HelperKey.Get());
        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            string body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = Parse(body);
            if (!res.IsSuccessStatusCode) throw new WebFailure(ErrorOf(doc, res.StatusCode));
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            throw new WebFailure("scoreboard.example did not answer within a minute");
        }
        catch (HttpRequestException e)
        {
            throw new WebFailure("could not reach scoreboard.example (" + e.Message + ")");
        }
    }

    /// <summary>Never throws: a body that is not json is an answer with nothing in it, not a crash.</summary>
    private static JsonDocument? Parse(string body)
    {
        // Any parse error, including an empty body, gives null, which callers treat as an answer
        // with no fields.
        try { return JsonDocument.Parse(body); }
        catch { return null; }
    }

    /// <summary>
    /// A 403 with {"error":"bad key"} gives "bad key"; a 503 with an html body gives
    /// "scoreboard.example answered 503".
    /// </summary>
    private static string ErrorOf(JsonDocument? doc, HttpStatusCode code) =>
        doc is not null && doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()!
            : "scoreboard.example answered " + (int)code;

    /// <summary>A content that hands the compressed body to the socket in pieces and reports how far that has got.</summary>
    private sealed class ProgressContent : HttpContent
    {
        /// <summary>
        /// The gzip bytes, written as they are without copying.
        /// </summary>
        private readonly byte[] data;
        /// <summary>
        /// Gets bytes written so far and the total after each chunk.
        /// </summary>
        private readonly Action<long, long> report;
        /// <summary>
        /// Set only after the final chunk is written; the Upload watcher polls it to switch from
        /// sending to waiting.
        /// </summary>
        public bool Done { get; private set; }

        public ProgressContent(byte[] data, Action<long, long> progress)
        {
            this.data = data;
            report = progress;
        }

        private async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            // Writes 32 KiB at a time so progress is reported often.
            byte[] buffer = new byte[32 * 1024];
            for (int at = 0; at < data.Length;)
            {
                // For 70,000 bytes the chunks are 32768, 32768 and 4464, reported as 32768, 65536
                // and 70000 of 70000.
                int n = Math.Min(buffer.Length, data.Length - at);
                await stream.WriteAsync(data.AsMemory(at, n), token).ConfigureAwait(false);
                at += n;
                report(at, data.Length);
            }
            // An empty body skips the loop, so Done is set with no report.
            Done = true;
        }

        /// <summary>
        /// Passes CancellationToken.None, so chunk writes here rely on the request's own
        /// cancellation.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// The length is always known, so a Content-Length header is sent.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = data.Length; return true; }
    }

}

/// <summary>
/// Carries a message ready to show the user; Web wraps timeouts, network errors and failed answers
/// in it without keeping a status code or inner exception.
/// </summary>
internal sealed class WebFailure : Exception
{
    public WebFailure(string message) : base(message) { }
}
