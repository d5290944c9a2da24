// STAND-IN, not part of the game. It stands in for the game's own web servers (the PHP APIs under
// /api/: match, room, tournament, presence, replays, leaderboard, duel, community goal, goal votes,
// suggestions, guest link, auth, user settings, version.json, announcements, and the REST backend of
// BackendManager) and for the two outside web services the client calls: the geo-IP lookup (path "/")
// and the weather forecast (path "/v1/forecast"). The engine stand-in sends every HttpRequest of the
// game to GODOT_HTTP_HOST keeping path, query, method, headers and body, so requests are routed by
// path only. What players send is kept in memory for the life of the process; nothing is written to disk.
// What the operator publishes (version.json, announcements.json, candidates.json) is read from the data
// folder on each request, so an edit counts at once.
// Start: dotnet run --project stubs/Server -- [port [data folder]]   (or env PORT; default 8787; the data
// folder defaults to data/ beside the server, copied there from stubs/Server/data), listens on 127.0.0.1.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class Server
{
    static readonly object Gate = new();
    static string DataDir;
    static readonly JsonSerializerOptions JsonOut = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static void Main(string[] args)
    {
        int port = int.Parse(args.Length > 0 ? args[0] : (Environment.GetEnvironmentVariable("PORT") ?? "8787"));
        DataDir = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.Run(Serve);
        app.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}");
        app.WaitForShutdown();
    }

    /// <summary>A reply: HTTP status and a JSON body.</summary>
    record Reply(int Status, JsonNode Body);

    static Reply R(JsonNode body, int status = 200) => new(status, body);

    static async Task Serve(HttpContext ctx)
    {
        Reply reply;
        var req = ctx.Request;
        try
        {
            string raw = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();
            JsonObject body = null;
            try { body = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }
            body ??= new JsonObject();
            foreach (var (k, v) in req.Query)
                if (!body.ContainsKey(k)) body[k] = v.ToString();
            string path = req.Path.Value.TrimEnd('/');
            lock (Gate) reply = Route(path, req.Method, body, req);
        }
        catch (Exception e)
        {
            Console.WriteLine($"error: {e}");
            reply = R(new JsonObject { ["ok"] = false, ["success"] = false, ["error"] = "server error" }, 500);
        }
        ctx.Response.StatusCode = reply.Status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(reply.Body.ToJsonString(JsonOut));
        Console.WriteLine($"{req.Method} {req.Path}{req.QueryString} -> {reply.Status}");
    }

    static Reply Route(string path, string method, JsonObject b, HttpRequest req)
    {
        string action = S(b, "action");
        if (path.StartsWith("/api/") && Backend.TryRoute(path.Substring(5), method, b, req, out var br)) return br;
        return path switch
        {
            "" => GeoIp(b, req),
            "/v1/forecast" => Weather(b),
            "/api/match.php" => Match(action, b),
            "/api/room.php" => Room(action, b),
            "/api/tournament.php" => Tournament(action, b),
            "/api/presence.php" => Presence(action, b),
            "/api/replays.php" => Replays(action, b),
            "/api/leaderboard.php" => Leaderboard(action, b),
            "/api/duel.php" => Duel(action, b),
            "/api/community_goal.php" => CommunityGoal(action, b),
            "/api/goal_votes.php" => GoalVotes(action, b),
            "/api/suggestions.php" => Suggestions(action, b),
            "/api/guest_link.php" => GuestLink(action, b, req),
            "/api/join.php" => GuestJoin(b),
            "/api/auth.php" => Auth(action, b),
            "/api/user_settings.php" => UserSettings(action, b),
            "/api/version.json" => R(Data("version.json")),
            "/api/announcements.php" => R(Data("announcements.json")),
            _ => R(new JsonObject { ["ok"] = false, ["error"] = "not found" }, 404),
        };
    }

    // ---- small helpers ----------------------------------------------------------------------

    /// <summary>A JSON file of the data folder, read anew on each request.</summary>
    static JsonNode Data(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, name)));

    static Reply Fail(string error, int status = 200) => R(new JsonObject { ["ok"] = false, ["error"] = error }, status);

    static string S(JsonObject b, string key, string fallback = "")
    {
        if (b == null || !b.TryGetPropertyValue(key, out var n) || n == null) return fallback;
        return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
    }
    static long L(JsonObject b, string key, long fallback = 0)
    {
        if (b == null || !b.TryGetPropertyValue(key, out var n) || n == null) return fallback;
        switch (n.GetValueKind())
        {
            case JsonValueKind.Number: return (long)n.GetValue<double>();
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            case JsonValueKind.String: return double.TryParse(n.GetValue<string>(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : fallback;
            default: return fallback;
        }
    }
    static int I(JsonObject b, string key, int fallback = 0) => (int)L(b, key, fallback);
    static double D(JsonObject b, string key, double fallback = 0) =>
        double.TryParse(S(b, key, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;
    static bool B(JsonObject b, string key, bool fallback = false) => L(b, key, fallback ? 1 : 0) != 0;
    static JsonObject Obj(JsonObject b, string key) => b != null && b.TryGetPropertyValue(key, out var n) ? n as JsonObject : null;
    static List<string> Strs(JsonObject b, string key)
    {
        var list = new List<string>();
        if (b != null && b.TryGetPropertyValue(key, out var n) && n is JsonArray a)
            foreach (var x in a) list.Add(x == null ? "" : (x.GetValueKind() == JsonValueKind.String ? x.GetValue<string>() : x.ToJsonString()));
        return list;
    }

    const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    static string NewCode(int len, Func<string, bool> taken)
    {
        while (true)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < len; i++) sb.Append(CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)]);
            if (!taken(sb.ToString())) return sb.ToString();
        }
    }
    static int NewSeed() => RandomNumberGenerator.GetInt32(1, int.MaxValue);
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Stores a batch of ops at its absolute stream index.</summary>
    static void StoreOps(Dictionary<int, string> store, JsonObject b)
    {
        var ops = Strs(b, "ops");
        int from = I(b, "ops_from");
        for (int i = 0; i < ops.Count; i++) store[from + i] = ops[i];
    }
    /// <summary>The contiguous ops from index <paramref name="after"/> on, as one event {from, ops}; null if none.</summary>
    static JsonObject OpsEvent(Dictionary<int, string> store, int after, int max = 600)
    {
        var arr = new JsonArray();
        for (int i = Math.Max(0, after); store.TryGetValue(i, out var op) && arr.Count < max; i++) arr.Add(op);
        return arr.Count == 0 ? null : new JsonObject { ["from"] = Math.Max(0, after), ["ops"] = arr };
    }
    static JsonArray Arr(IEnumerable<JsonNode> items) { var a = new JsonArray(); foreach (var x in items) a.Add(x); return a; }
}
