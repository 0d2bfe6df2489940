// A stand-in for the FoxTrot website, to try and test the Helper where the real site can't be
// reached. It answers only the five calls that src/Web.cs makes, from what it receives, and keeps
// everything in memory. Start: mono SiteStandIn.exe PORT (it listens on 127.0.0.1:PORT).
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FoxTrotSite;

static class Site
{
    // The shape of a Helper key, as the Helper makes it.
    static readonly Regex KeyShape = new(@"^ftk1_[A-Za-z0-9_\-]{43}$");
    const int MaxBody = 4 * 1024 * 1024;

    static readonly Dictionary<string, Account> Accounts = new();
    // The keys in the order of their first batch: the first hundred are founding members.
    static readonly List<string> Senders = new();

    sealed class Account
    {
        public string? Nickname;
        // "id/batch/saved" → the batch's notes, so the same batch sent again counts once.
        public readonly Dictionary<string, int> Batches = new();
        public DateTime? LastCheck;
        public readonly List<JsonElement> Live = new();
        public int Finds => Batches.Values.Sum();
    }

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
        listener.Start();
        Console.WriteLine($"site stand-in: listening on http://127.0.0.1:{args[0]}");
        // One request at a time, so the accounts need no lock.
        while (true)
            Handle(listener.GetContext());
    }

    static void Handle(HttpListenerContext c)
    {
        var auth = c.Request.Headers["Authorization"] ?? "";
        var key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : "";
        var call = c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath;
        (int status, object answer) result;
        try
        {
            result = !KeyShape.IsMatch(key) ? (401, Error("the Helper's key is missing or not a Helper key"))
                : call switch
                {
                    "POST /api/helper/upload" => Upload(Get(key), key, c.Request.InputStream),
                    "GET /api/helper/me" => Me(Get(key), key),
                    "POST /api/helper/nickname" => Nickname(Get(key), Body(c.Request.InputStream)),
                    "POST /api/helper/live" => Live(Get(key), Body(c.Request.InputStream)),
                    "POST /api/helper/forget" => Forget(key),
                    _ => (404, Error("there is no such call")),
                };
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or InvalidOperationException or KeyNotFoundException)
        {
            result = (400, Error("the site could not read what was sent (" + e.Message + ")"));
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(result.answer);
        Console.WriteLine($"{call}  key {key.Substring(0, Math.Min(key.Length, 10))}…  {result.status} {Encoding.UTF8.GetString(bytes)}");
        c.Response.StatusCode = result.status;
        c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    static object Error(string words) => new { error = words };

    static Account Get(string key) => Accounts.TryGetValue(key, out var a) ? a : Accounts[key] = new Account();

    static JsonElement Body(Stream s)
    {
        using var doc = JsonDocument.Parse(s);
        return doc.RootElement.Clone();
    }

    static (int, object) Upload(Account account, string key, Stream body)
    {
        var packed = new MemoryStream();
        body.CopyTo(packed);
        if (packed.Length > MaxBody) return (413, Error("the batch is over 4 MiB packed"));
        packed.Position = 0;
        JsonElement root;
        using (var gzip = new GZipStream(packed, CompressionMode.Decompress))
            root = Body(gzip);
        if (!root.TryGetProperty("notes", out var notes) || notes.ValueKind != JsonValueKind.Object
            || !notes.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String
            || !notes.TryGetProperty("batch", out var batch) || !batch.TryGetInt32(out var b)
            || !notes.TryGetProperty("saved", out var saved) || !saved.TryGetInt64(out var s))
            return (400, Error("the batch has no id, batch or saved value"));
        var name = $"{id.GetString()}/{b}/{s}";
        if (!account.Batches.ContainsKey(name))
        {
            // Each table's entries are its notes; the batch is checked as it arrives.
            account.Batches[name] = notes.EnumerateObject().Sum(t => t.Value.ValueKind switch
            {
                JsonValueKind.Object => t.Value.EnumerateObject().Count(),
                JsonValueKind.Array => t.Value.GetArrayLength(),
                _ => 0,
            });
            account.LastCheck = DateTime.UtcNow;
            if (!Senders.Contains(key)) Senders.Add(key);
        }
        return (200, new { receipt = new { id = id.GetString(), batch = b, saved = s } });
    }

    static (int, object) Me(Account account, string key)
    {
        var finds = account.Finds;
        var rank = finds >= 5000 ? "trailblazer" : finds >= 1000 ? "pathfinder" : finds >= 250 ? "tracker" : finds >= 50 ? "scout" : finds >= 1 ? "kit" : null;
        return (200, new
        {
            nickname = account.Nickname,
            finds,
            rank,
            founding = Senders.IndexOf(key) is >= 0 and < 100,
            place = finds == 0 ? (int?)null : 1 + Accounts.Values.Count(a => a.Finds > finds),
            sent = account.Batches.Count,
            waiting = 0,
            lastCheck = account.LastCheck?.ToString("o"),
        });
    }

    static (int, object) Nickname(Account account, JsonElement body)
    {
        var nick = body.TryGetProperty("nickname", out var n) && n.ValueKind != JsonValueKind.Null ? n.GetString()!.Trim() : "";
        if (nick.Length > 20) return (400, Error("a nickname has 20 characters at most"));
        account.Nickname = nick.Length == 0 ? null : nick;
        return (200, new { nickname = account.Nickname });
    }

    static (int, object) Live(Account account, JsonElement body)
    {
        account.Live.AddRange(body.GetProperty("finds").EnumerateArray());
        return (200, new { });
    }

    static (int, object) Forget(string key)
    {
        Accounts.Remove(key);
        Senders.Remove(key);
        return (200, new { });
    }
}
