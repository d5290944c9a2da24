// STAND-IN (see Program.cs): the REST backend of BackendManager (base ".../api/"): ping, auth/*,
// user/*, leaderboards, game/session. Every answer is {success, message, data}; users are snake_case
// {user_id, username, display_name, email, last_login}; tokens are unsigned JWT-shaped strings with "exp".
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static partial class Server
{
    static class Backend
    {
        class User
        {
            public int Id; public string Username, Email, DisplayName, PassHash; public DateTime LastLogin = DateTime.UtcNow;
            public Dictionary<string, JsonNode> Stats = new(); public Dictionary<string, int> Progress = new(); public Dictionary<string, string> Unlocked = new();
        }
        class Session { public string Mode, Username, Display; public long Score, Lines, PlayTime; public bool Completed; public DateTime When; }
        static readonly List<User> Users = new();
        static readonly Dictionary<string, User> Tokens = new();
        static readonly List<Session> Sessions = new();

        static Reply Res(bool ok, string message, JsonNode data = null, int status = 200) =>
            R(new JsonObject { ["success"] = ok, ["message"] = message, ["data"] = data }, status);

        static JsonObject UserJson(User u) => new()
        {
            ["user_id"] = u.Id, ["username"] = u.Username, ["display_name"] = u.DisplayName, ["email"] = u.Email,
            ["last_login"] = u.LastLogin.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };

        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static (string token, long exp) NewToken(User u)
        {
            long exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            string t = B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64($"{{\"sub\":{u.Id},\"exp\":{exp}}}") + "." + Hex(16);
            Tokens[t] = u;
            return (t, exp);
        }

        public static bool TryRoute(string endpoint, string method, JsonObject b, HttpRequest req, out Reply reply)
        {
            string auth = req.Headers.Authorization.ToString();
            Tokens.TryGetValue(auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "", out var me);
            reply = null;
            bool needsUser = endpoint.StartsWith("user/") || endpoint is "auth/verify.php" or "auth/refresh.php" or "game/session.php";
            if (needsUser && me == null) { reply = Res(false, "Unauthorized", null, 401); return true; }
            switch (endpoint)
            {
                case "ping.php":
                    reply = Res(true, "pong");
                    break;
                case "auth/register.php":
                {
                    string name = S(b, "username").Trim(), email = S(b, "email").Trim().ToLowerInvariant();
                    if (name.Length < 3 || !email.Contains('@') || S(b, "password").Length < 8) { reply = Res(false, "Invalid registration data", null, 400); break; }
                    if (Users.Any(u => u.Username.Equals(name, StringComparison.OrdinalIgnoreCase) || u.Email == email)) { reply = Res(false, "Username or email already in use", null, 409); break; }
                    var nu = new User { Id = Users.Count + 1, Username = name, Email = email, DisplayName = S(b, "display_name", name), PassHash = Hash(S(b, "password")) };
                    Users.Add(nu);
                    reply = Res(true, "Registered", new JsonObject { ["user"] = UserJson(nu), ["token"] = NewToken(nu).token });
                    break;
                }
                case "auth/login.php":
                {
                    string id = S(b, "identifier").Trim();
                    var u = Users.Find(x => x.Username.Equals(id, StringComparison.OrdinalIgnoreCase) || x.Email == id.ToLowerInvariant());
                    if (u == null || u.PassHash != Hash(S(b, "password"))) { reply = Res(false, "Invalid credentials", null, 401); break; }
                    u.LastLogin = DateTime.UtcNow;
                    reply = Res(true, "Logged in", new JsonObject { ["user"] = UserJson(u), ["token"] = NewToken(u).token });
                    break;
                }
                case "auth/verify.php":
                    reply = Res(true, "Valid", UserJson(me));
                    break;
                case "auth/refresh.php":
                {
                    Tokens.Remove(auth.Substring(7).Trim());
                    var (t, exp) = NewToken(me);
                    reply = Res(true, "Refreshed", new JsonObject { ["token"] = t, ["user"] = UserJson(me), ["expires_at"] = exp });
                    break;
                }
                case "user/profile.php":
                    if (method == "PUT")
                    {
                        if (S(b, "display_name") != "") me.DisplayName = S(b, "display_name");
                    }
                    reply = Res(true, "Profile", UserJson(me));
                    break;
                case "user/statistics.php":
                    if (method == "POST")
                    {
                        me.Stats[S(b, "stat_name")] = b["value"]?.DeepClone();
                        reply = Res(true, "Saved");
                    }
                    else
                    {
                        var stats = new JsonObject();
                        foreach (var (k, v) in me.Stats) stats[k] = new JsonObject { ["value"] = v?.DeepClone() };
                        reply = Res(true, "Statistics", stats);
                    }
                    break;
                case "user/achievements/unlock.php":
                {
                    string key = S(b, "achievement_key");
                    if (!me.Unlocked.ContainsKey(key)) me.Unlocked[key] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    reply = Res(true, "Unlocked", new JsonObject { ["achievement_key"] = key, ["unlocked_at"] = me.Unlocked[key] });
                    break;
                }
                case "user/achievements/progress.php":
                {
                    // Progress is a percentage; reaching 100 unlocks the achievement.
                    string key = S(b, "achievement_key");
                    me.Progress[key] = I(b, "progress");
                    bool unlocked = me.Progress[key] >= 100 && !me.Unlocked.ContainsKey(key);
                    if (unlocked) me.Unlocked[key] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    reply = Res(true, "Progress", new JsonObject { ["achievement_key"] = key, ["progress"] = me.Progress[key], ["unlocked"] = unlocked });
                    break;
                }
                case "user/achievements.php":
                    reply = Res(true, "Achievements", new JsonObject
                    {
                        ["achievements"] = Arr(me.Progress.Keys.Union(me.Unlocked.Keys).Select(k => (JsonNode)new JsonObject
                        {
                            ["achievement_key"] = k, ["progress"] = me.Progress.GetValueOrDefault(k), ["unlocked"] = me.Unlocked.ContainsKey(k),
                            ["unlocked_at"] = me.Unlocked.GetValueOrDefault(k),
                        })),
                    });
                    break;
                case "game/session.php":
                    Sessions.Add(new Session
                    {
                        Mode = S(b, "game_mode"), Username = me.Username, Display = me.DisplayName, Score = L(b, "score"),
                        Lines = L(b, "lines_cleared"), PlayTime = L(b, "play_time"), Completed = B(b, "completed", true), When = DateTime.UtcNow,
                    });
                    reply = Res(true, "Session saved");
                    break;
                case "leaderboards.php":
                {
                    // The board's value per type: sprint_time is the play time of a completed run in
                    // seconds (lowest first), marathon_lines the lines, every other type the score.
                    string type = S(b, "type"), mode = S(b, "game_mode");
                    int page = Math.Max(1, I(b, "page", 1)), per = Math.Clamp(I(b, "per_page", 50), 1, 100);
                    bool lowFirst = type == "sprint_time";
                    Func<Session, long> value = type switch { "sprint_time" => s => s.PlayTime, "marathon_lines" => s => s.Lines, _ => s => s.Score };
                    var best = Sessions.Where(s => (mode == "" || s.Mode == mode) && (!lowFirst || s.Completed)).GroupBy(s => s.Username)
                        .Select(g => lowFirst ? g.MinBy(value) : g.MaxBy(value)).ToList();
                    best = (lowFirst ? best.OrderBy(value) : best.OrderByDescending(value)).ToList();
                    reply = Res(true, "Leaderboard", Arr(best.Skip((page - 1) * per).Take(per).Select((s, i) => (JsonNode)new JsonObject
                    {
                        ["rank"] = (page - 1) * per + i + 1, ["username"] = s.Username, ["display_name"] = s.Display, ["score"] = value(s),
                    })));
                    break;
                }
            }
            return reply != null;
        }
    }
}
