// STAND-IN (see Program.cs): replays, leaderboard, duels, community goal, goal votes, suggestions,
// guest link, accounts (auth.php, user_settings.php), and the geo-IP and weather services.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static partial class Server
{
    // ===== replays.php ===========================================================================
    class SharedReplay { public long Id; public string Name, Data, At, Ms; public JsonNode Mode; public long Score, Lines, Duo, Rules; public bool Public; }
    static readonly List<SharedReplay> SharedReplays = new();

    static Reply Replays(string action, JsonObject b)
    {
        switch (action)
        {
            case "upload":
                var r = new SharedReplay
                {
                    Id = SharedReplays.Count + 1, Name = S(b, "name", "Spieler"), Data = S(b, "data"), At = Stamp(DateTime.UtcNow),
                    Mode = b["mode"]?.DeepClone() ?? 0, Ms = S(b, "ms"),
                    Score = L(b, "score"), Lines = L(b, "lines"), Duo = L(b, "duo"), Rules = L(b, "rules"), Public = B(b, "public", true),
                };
                if (r.Data == "") return Fail("no data");
                // Sharing a run the archive already holds (every run is archived privately at its end) publishes that one.
                var known = SharedReplays.Find(x => x.Data == r.Data);
                if (known != null) { known.Public |= r.Public; return R(new JsonObject { ["ok"] = true, ["id"] = known.Id }); }
                SharedReplays.Add(r);
                return R(new JsonObject { ["ok"] = true, ["id"] = r.Id });
            case "list":
                // "mode" and "ms" (the race band) are those that the upload carried.
                return R(new JsonObject
                {
                    ["ok"] = true,
                    ["replays"] = Arr(Enumerable.Reverse(SharedReplays).Where(x => x.Public).Take(100).Select(x => (JsonNode)new JsonObject
                    {
                        ["id"] = x.Id, ["name"] = x.Name, ["score"] = x.Score, ["duo"] = x.Duo,
                        ["mode"] = x.Mode.DeepClone(), ["ms"] = x.Ms, ["at"] = x.At, ["rules"] = x.Rules,
                    })),
                });
            case "replay":
            case "fetch":
                return ReplayData(L(b, "id"));
        }
        return Fail("unknown action");
    }

    /// <summary>Server check of a proof replay: its last line is the SHA-256 of the text before it plus the game's salt.</summary>
    static bool HashOk(long replayId)
    {
        string text = SharedReplays.Find(x => x.Id == replayId)?.Data ?? "";
        int idx = text.LastIndexOf("hash=", StringComparison.Ordinal);
        if (idx < 0) return false;
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text[..idx] + "duoblocks-alpha-2026"))).ToLowerInvariant();
        return hash == text[(idx + 5)..].Trim();
    }

    static Reply ReplayData(long id)
    {
        var r = SharedReplays.Find(x => x.Id == id);
        return r == null ? Fail("not found", 404) : R(new JsonObject { ["ok"] = true, ["data"] = r.Data });
    }

    // ===== leaderboard.php =======================================================================
    class Entry { public string Mode, Voter, Name, Version, At; public long Score, Lines, Duo, ReplayId, Dur, Rules, Assist, Won; public int Vs; public DateTime When; }
    static readonly List<Entry> Entries = new();

    static Reply Leaderboard(string action, JsonObject b)
    {
        string mode = S(b, "mode", "Marathon"), voter = S(b, "voter");
        switch (action)
        {
            case "submit":
            {
                var e = new Entry
                {
                    Mode = mode, Voter = voter, Name = S(b, "name", "Spieler"), Version = S(b, "version"), At = Stamp(DateTime.UtcNow), When = DateTime.UtcNow,
                    Score = L(b, "score"), Lines = L(b, "lines"), Duo = L(b, "duo"), ReplayId = L(b, "replay_id"), Dur = L(b, "dur"),
                    Rules = L(b, "rules"), Assist = L(b, "assist"), Won = L(b, "won"),
                };
                // One row per player and mode (the daily challenge: per day), the best run counts.
                var old = Ranked(mode).Find(x => x.Voter == voter && voter != "");
                if (old == null || e.Score > old.Score) { Entries.Remove(old); Entries.Add(e); }
                return R(new JsonObject { ["ok"] = true });
            }
            case "list":
            {
                // The rival line reads "you" and "neighbors" with System.Text.Json as Int32, so they are whole numbers.
                var rows = Ranked(mode);
                int you = voter == "" ? 0 : rows.FindIndex(x => x.Voter == voter) + 1;
                var neighbors = new JsonArray();
                for (int i = Math.Max(0, you - 2); you > 0 && i < Math.Min(rows.Count, you + 1); i++)
                {
                    var n = new JsonObject { ["rank"] = i + 1, ["score"] = (int)rows[i].Score, ["name"] = rows[i].Name };
                    if (i + 1 == you) n["you"] = true;
                    neighbors.Add(n);
                }
                return R(new JsonObject
                {
                    ["ok"] = true, ["you"] = you, ["my_rank"] = you, ["neighbors"] = neighbors,
                    ["entries"] = Arr(rows.Take(100).Select(e => (JsonNode)new JsonObject
                    {
                        ["name"] = e.Name, ["score"] = e.Score, ["duo"] = e.Duo, ["replay_id"] = e.ReplayId, ["voter"] = e.Voter,
                        ["vs"] = e.Vs, ["sc"] = HashOk(e.ReplayId) ? 1 : 0, ["lines"] = e.Lines, ["dur"] = e.Dur, ["assist"] = e.Assist,
                        ["rules"] = e.Rules, ["version"] = e.Version, ["created_at"] = e.At,
                    })),
                });
            }
            case "replay":
                // The proof replay of an entry: its archive id in replays.php.
                return ReplayData(L(b, "id"));
            case "verify":
                // A player's replay check of someone else's entry: vs 1 = passed, 2 = failed.
                foreach (var e in Ranked(mode).Where(x => x.Voter == S(b, "target") && x.Voter != voter))
                    e.Vs = B(b, "pass") ? 1 : 2;
                return R(new JsonObject { ["ok"] = true });
        }
        return Fail("unknown action");
    }

    /// <summary>The board of a mode, best first; the daily challenge's board holds today's runs only.</summary>
    static List<Entry> Ranked(string mode) => Entries
        .Where(e => e.Mode == mode && (mode != "DailyChallenge" || e.When.Date == DateTime.UtcNow.Date))
        .OrderByDescending(e => e.Score).ThenBy(e => e.When).ToList();

    // ===== duel.php: asynchronous duels on a finished run ========================================
    class DuelRec
    {
        public string Code, CreatorVoter, CreatorName, OpponentVoter = "", OpponentName = "";
        public long CreatorScore, CreatorReplayId, Stake, DuoAvg;
        public int Seed, Layout, Stl, Status, Winner, PremiumPaid;   // status 0 open / 1 done; winner 0 draw, 1 creator, 2 opponent
        public bool Public;
    }
    static readonly Dictionary<string, DuelRec> Duels = new();

    static Reply Duel(string action, JsonObject b)
    {
        string voter = S(b, "voter");
        string code = S(b, "code").ToUpperInvariant().Replace("DUEL-", "");
        switch (action)
        {
            case "create":
            {
                long stake = L(b, "stake", 5);
                var d = new DuelRec
                {
                    Code = NewCode(6, Duels.ContainsKey), CreatorVoter = voter, CreatorName = S(b, "name", "Spieler"),
                    CreatorScore = L(b, "score"), CreatorReplayId = L(b, "replay_id"), Stake = stake is 5 or 10 or 25 ? stake : 5,
                    DuoAvg = L(b, "duo_avg"), Seed = I(b, "seed"), Layout = I(b, "layout"), Stl = Math.Clamp(I(b, "stl", 1), 1, 20), Public = B(b, "public", true),
                };
                Duels[d.Code] = d;
                return R(new JsonObject
                {
                    ["ok"] = true, ["code"] = d.Code,
                    ["card"] = $"Duell-Code DUEL-{d.Code} weitergeben: gleiche Steine, wer mehr Punkte holt, gewinnt {d.Stake} Linien.",
                });
            }
            case "get":
                // A decided duel is no longer open to anyone.
                if (!Duels.TryGetValue(code, out var g) || g.Status != 0) return Fail("not found");
                return R(new JsonObject
                {
                    ["ok"] = true, ["seed"] = g.Seed, ["layout"] = g.Layout, ["stl"] = g.Stl, ["creator_score"] = g.CreatorScore,
                    ["stake"] = g.Stake, ["creator_name"] = g.CreatorName, ["creator_replay_id"] = g.CreatorReplayId,
                });
            case "open":
                return R(new JsonObject
                {
                    ["ok"] = true,
                    ["duels"] = Arr(Duels.Values.Where(d => d.Status == 0 && d.Public).Select(d => (JsonNode)new JsonObject
                    {
                        ["code"] = d.Code, ["creator_name"] = d.CreatorName, ["creator_voter"] = d.CreatorVoter, ["creator_score"] = d.CreatorScore,
                        ["stake"] = d.Stake, ["duo_avg"] = d.DuoAvg, ["start_takt"] = d.Stl,
                    })),
                });
            case "result":
            {
                if (!Duels.TryGetValue(code, out var d) || d.Status != 0) return Fail("not found");
                if (d.CreatorVoter == voter) return Fail("own duel");
                d.OpponentVoter = voter; d.OpponentName = S(b, "name", "Spieler"); d.Status = 1;
                long score = L(b, "score");
                d.Winner = score > d.CreatorScore ? 2 : (score < d.CreatorScore ? 1 : 0);
                // The winner gets the stake as a premium on the community goal, but only if the
                // winning run covers it: at least twice the stake in lines.
                long winnerLines = d.Winner == 2 ? L(b, "lines") : SharedReplays.Find(x => x.Id == d.CreatorReplayId)?.Lines ?? 0;
                string note = "";
                if (d.Winner != 0)
                {
                    d.PremiumPaid = winnerLines >= 2 * d.Stake ? 1 : 0;
                    note = d.PremiumPaid == 1 ? $"gedeckt: {winnerLines} Linien" : $"verfallen: nur {winnerLines} von {2 * d.Stake} Linien";
                    if (d.PremiumPaid == 1) Contribute(d.Winner == 2 ? voter : d.CreatorVoter, d.Winner == 2 ? d.OpponentName : d.CreatorName, d.Stake);
                }
                return R(new JsonObject
                {
                    ["ok"] = true, ["winner"] = d.Winner == 2 ? "you" : (d.Winner == 1 ? "creator" : "draw"),
                    ["premium"] = d.Winner == 2 ? d.PremiumPaid : 0, ["premium_note"] = note, ["stake"] = d.Stake,
                    ["creator_name"] = d.CreatorName, ["creator_score"] = d.CreatorScore,
                });
            }
            case "my":
                return R(new JsonObject
                {
                    ["ok"] = true,
                    ["duels"] = Arr(Duels.Values.Where(d => d.CreatorVoter == voter || d.OpponentVoter == voter).Select(d => (JsonNode)new JsonObject
                    {
                        ["am_creator"] = d.CreatorVoter == voter ? 1 : 0, ["status"] = d.Status, ["winner"] = d.Winner, ["stake"] = d.Stake,
                        ["premium_paid"] = d.PremiumPaid, ["code"] = d.Code, ["opponent_name"] = d.OpponentName, ["creator_name"] = d.CreatorName,
                    })),
                });
        }
        return Fail("unknown action");
    }

    // ===== community_goal.php: shared line goal, contributors, daily stats ========================
    class Contributor { public string Name = "Spieler"; public long Lines, DuoAvg; }
    static readonly Dictionary<string, Contributor> Contributors = new();

    static Contributor Contribute(string voter, string name, long lines)
    {
        if (!Contributors.TryGetValue(voter, out var c)) Contributors[voter] = c = new Contributor();
        if (name != "") c.Name = name;
        c.Lines += Math.Max(0, lines);
        return c;
    }

    static Reply CommunityGoal(string action, JsonObject b)
    {
        string voter = S(b, "voter");
        var ranked = Contributors.Where(kv => kv.Value.Lines > 0).OrderByDescending(kv => kv.Value.Lines).ToList();
        switch (action)
        {
            case "add":
            {
                if (voter == "") return Fail("no voter");
                var me = Contribute(voter, S(b, "name"), L(b, "lines"));
                if (L(b, "duo_avg") > 0) me.DuoAvg = L(b, "duo_avg");
                // Share of the other players with a smaller Duo-Wert average; compared from 5 players on.
                var others = Contributors.Where(kv => kv.Key != voter && kv.Value.DuoAvg > 0).Select(kv => kv.Value.DuoAvg).ToList();
                int pct = me.DuoAvg > 0 && others.Count >= 4 ? others.Count(x => x < me.DuoAvg) * 100 / others.Count : -1;
                return R(new JsonObject
                {
                    ["ok"] = true, ["global_lines"] = Contributors.Values.Sum(c => c.Lines), ["my_contribution"] = me.Lines, ["duo_percentile"] = pct,
                });
            }
            case "rename":
            {
                string name = S(b, "name").Trim();
                if (name == "") return Fail("name too short");
                if (Contributors.TryGetValue(voter, out var rc)) rc.Name = name;
                foreach (var e in Entries.Where(x => x.Voter == voter)) e.Name = name;
                return R(new JsonObject { ["ok"] = true });
            }
            case "contributors":
                return R(new JsonObject
                {
                    ["ok"] = true, ["my_rank"] = ranked.FindIndex(kv => kv.Key == voter) + 1,
                    ["contributors"] = Arr(ranked.Take(100).Select(kv => (JsonNode)new JsonObject
                    {
                        ["voter"] = kv.Key, ["name"] = kv.Value.Name, ["lines"] = kv.Value.Lines,
                    })),
                });
            case "daily":
            {
                // Today's daily challenge, read off the leaderboard's DailyChallenge board.
                var today = Ranked("DailyChallenge");
                return R(new JsonObject
                {
                    ["ok"] = true, ["players"] = today.Count, ["winners"] = today.Count(e => e.Won == 1),
                    ["top"] = Arr(today.Take(10).Select(e => (JsonNode)new JsonObject { ["name"] = e.Name, ["score"] = e.Score, ["won"] = e.Won, ["dur"] = e.Dur })),
                });
            }
        }
        return Fail("unknown action");
    }

    // ===== goal_votes.php and suggestions.php ====================================================
    static readonly Dictionary<(string Round, string Voter), string> Votes = new();   // one vote per voter and round
    static readonly List<JsonObject> SuggestionBox = new();

    static Reply GoalVotes(string action, JsonObject b)
    {
        string round = S(b, "round", "vote_round_1");
        // The candidates [{id, icon, name}] are the operator's, from the data folder.
        var candidates = Data("candidates.json").AsArray().Select(c => c.AsObject()).ToList();
        if (action == "vote")
        {
            string cand = S(b, "candidate"), voter = S(b, "voter");
            // A refused vote is not a 200: the dialog shows its failure text on anything else.
            if (voter == "" || !candidates.Any(c => S(c, "id") == cand)) return Fail("bad vote", 400);
            Votes[(round, voter)] = cand;
        }
        else if (action != "list") return Fail("unknown action");
        string search = S(b, "search").Trim().ToLowerInvariant();
        return R(new JsonObject
        {
            ["ok"] = true,
            ["candidates"] = Arr(candidates.Where(c => search == "" || S(c, "name").ToLowerInvariant().Contains(search)).Select(c =>
            {
                c["votes"] = Votes.Count(v => v.Key.Round == round && v.Value == S(c, "id"));
                return c.DeepClone();
            })),
        });
    }

    static Reply Suggestions(string action, JsonObject b)
    {
        if (action != "submit") return Fail("unknown action");
        string text = S(b, "text").Trim();
        if (text == "") return Fail("empty");
        SuggestionBox.Add(new JsonObject { ["kind"] = S(b, "kind", "suggestion"), ["name"] = S(b, "name"), ["text"] = text, ["version"] = S(b, "version") });
        return R(new JsonObject { ["ok"] = true, ["id"] = SuggestionBox.Count });
    }

    // ===== auth.php and user_settings.php: accounts ==============================================
    class Account { public string Email, PassHash, Name, VoterId, ResetCode = ""; public int DasMs, ArrMs; public DateTime RenamedAt = DateTime.MinValue; }
    static readonly Dictionary<string, Account> Accounts = new();      // by lower-case email
    static readonly Dictionary<string, Account> Sessions = new();      // token -> account

    static string Hash(string pw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("duoblock-standin:" + pw)));
    static Reply AuthOk(JsonObject extra) { extra["success"] = true; return R(extra); }
    static Reply AuthFail(string error, int status = 200) => R(new JsonObject { ["success"] = false, ["error"] = error }, status);
    static string NewSession(Account a) { string t = Hex(24); Sessions[t] = a; return t; }

    static Reply Auth(string action, JsonObject b)
    {
        string email = S(b, "email").Trim().ToLowerInvariant();
        Accounts.TryGetValue(email, out var acc);
        Sessions.TryGetValue(S(b, "token"), out var sess);
        switch (action)
        {
            case "register":
            {
                if (acc != null) return AuthFail("email in use");
                if (!email.Contains('@') || !email.Contains('.') || email.Length < 5) return AuthFail("bad email");
                if (S(b, "password").Length < 8) return AuthFail("password too short");
                string name = S(b, "name").Trim();
                if (name.Length < 3) return AuthFail("name too short");
                string voter = S(b, "voter");
                var a = new Account { Email = email, PassHash = Hash(S(b, "password")), Name = name, VoterId = voter != "" && !Accounts.Values.Any(x => x.VoterId == voter) ? voter : Hex(16) };
                Accounts[email] = a;
                return AuthOk(new JsonObject { ["token"] = NewSession(a), ["voter_id"] = a.VoterId, ["name"] = a.Name });
            }
            case "login":
                if (acc == null || acc.PassHash != Hash(S(b, "password"))) return AuthFail("login failed");
                return AuthOk(new JsonObject { ["token"] = NewSession(acc), ["voter_id"] = acc.VoterId, ["name"] = acc.Name });
            case "validate":
                if (sess == null) return AuthFail("invalid token", 401);
                return AuthOk(new JsonObject { ["name"] = sess.Name, ["email"] = sess.Email, ["voter_id"] = sess.VoterId });
            case "change_name":
            {
                if (sess == null) return AuthFail("invalid token", 401);
                string name = S(b, "name").Trim();
                if (name.Length < 3) return AuthFail("name too short");
                // At most one rename in 30 days.
                if (DateTime.UtcNow - sess.RenamedAt < TimeSpan.FromDays(30)) return AuthFail("rename limited");
                sess.Name = name; sess.RenamedAt = DateTime.UtcNow;
                return AuthOk(new JsonObject());
            }
            case "request_reset":
                // Stands in for the e-mail: the code is printed on the server's console.
                if (acc != null) { acc.ResetCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(); Console.WriteLine($"📧 reset code for {email}: {acc.ResetCode}"); }
                return AuthOk(new JsonObject());
            case "do_reset":
                if (acc == null || acc.ResetCode == "" || acc.ResetCode != S(b, "code").Trim()) return AuthFail("reset failed");
                if (S(b, "new_password").Length < 8) return AuthFail("password too short");
                acc.PassHash = Hash(S(b, "new_password")); acc.ResetCode = "";
                return AuthOk(new JsonObject());
            case "logout":
                Sessions.Remove(S(b, "token"));
                return AuthOk(new JsonObject());
        }
        return AuthFail("unknown action");
    }

    static Reply UserSettings(string action, JsonObject b)
    {
        if (!Sessions.TryGetValue(S(b, "token"), out var a)) return AuthFail("invalid token", 401);
        if (action == "set") { a.DasMs = I(b, "das_ms"); a.ArrMs = I(b, "arr_ms"); return AuthOk(new JsonObject()); }
        if (action == "get") return AuthOk(new JsonObject { ["das_ms"] = a.DasMs, ["arr_ms"] = a.ArrMs, ["name"] = a.Name, ["voter_id"] = a.VoterId });
        return AuthFail("unknown action");
    }

    // ===== guest_link.php (game) and join.php (the phone's side) ===================================
    static readonly Dictionary<string, JsonArray> GuestLinks = new();

    static Reply GuestLink(string action, JsonObject b, HttpRequest req)
    {
        if (action == "create")
        {
            string code = NewCode(6, GuestLinks.ContainsKey);
            GuestLinks[code] = new JsonArray();
            return AuthOk(new JsonObject { ["code"] = code, ["url"] = $"http://{req.Host.Value}/api/join.php?code={code}" });
        }
        if (action == "poll")
            return GuestLinks.TryGetValue(S(b, "code").ToUpperInvariant(), out var members)
                ? AuthOk(new JsonObject { ["members"] = members.DeepClone() }) : AuthFail("not found");
        return AuthFail("unknown action");
    }

    /// <summary>The phone signs in to an account and so joins the link's guest list.</summary>
    static Reply GuestJoin(JsonObject b)
    {
        if (!GuestLinks.TryGetValue(S(b, "code").ToUpperInvariant(), out var members)) return AuthFail("not found");
        // Signed in with the e-mail or the player tag (#ABC123, the first six characters of the voter id).
        string id = S(b, "email").Trim().ToLowerInvariant();
        var a = Accounts.Values.FirstOrDefault(x => x.Email == id || (id.StartsWith('#') && x.VoterId.Length >= 6 && "#" + x.VoterId[..6].ToLowerInvariant() == id));
        if (a == null || a.PassHash != Hash(S(b, "password"))) return AuthFail("login failed");
        if (!members.Any(m => S(m as JsonObject, "voter_id") == a.VoterId))
            members.Add(new JsonObject { ["name"] = a.Name, ["voter_id"] = a.VoterId, ["das_ms"] = a.DasMs, ["arr_ms"] = a.ArrMs });
        return AuthOk(new JsonObject());
    }

    // ===== geo-IP ("/") and weather ("/v1/forecast"): computed from the request ===================
    static readonly (string City, string Country, double Lat, double Lon)[] Places =
    {
        ("Berlin", "Germany", 52.52, 13.40), ("Hamburg", "Germany", 53.55, 9.99), ("München", "Germany", 48.14, 11.58),
        ("Wien", "Austria", 48.21, 16.37), ("Zürich", "Switzerland", 47.37, 8.54), ("Köln", "Germany", 50.94, 6.96),
        ("Leipzig", "Germany", 51.34, 12.37), ("Graz", "Austria", 47.07, 15.44),
    };

    static uint Mix(string s) { uint h = 2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return h; }

    static Reply GeoIp(JsonObject b, HttpRequest req)
    {
        // The caller's address (or the first forwarded one) picks the place, so one address always gets one answer.
        string fwd = req.Headers["X-Forwarded-For"].ToString();
        string addr = (fwd != "" ? fwd : req.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "").Split(',')[0].Trim();
        // The place is always one of the eight fixed entries in Places, picked by hashing the
        // address string with Mix and taking the result modulo 8; no location database is
        // consulted, unlike a real geo-IP service, so the city and coordinates returned have no
        // relation to where the address actually is.
        var p = Places[Mix(addr) % Places.Length];
        var all = new JsonObject { ["success"] = true, ["ip"] = addr, ["country"] = p.Country, ["city"] = p.City, ["latitude"] = p.Lat, ["longitude"] = p.Lon };
        string fields = S(b, "fields");
        if (fields == "") return R(all);
        var o = new JsonObject();
        foreach (var f in fields.Split(',')) if (all.TryGetPropertyValue(f.Trim(), out var v)) o[f.Trim()] = v?.DeepClone();
        return R(o);
    }

    static Reply Weather(JsonObject b)
    {
        double lat = D(b, "latitude", double.NaN), lon = D(b, "longitude", double.NaN);
        if (double.IsNaN(lat) || double.IsNaN(lon)) return R(new JsonObject { ["error"] = true, ["reason"] = "latitude and longitude required" }, 400);
        var now = DateTime.UtcNow;
        // Every reading below is derived from this one hash of the coordinates rounded to one
        // decimal and the current UTC hour, not from measured or modelled weather as a real
        // forecast service would give; two requests for the same rounded point within the same
        // hour therefore get identical values, and the values change only when the hour changes.
        uint h = Mix($"{lat:0.0}|{lon:0.0}|{now:yyyy-MM-dd-HH}");
        double noise(int shift) => ((h >> shift) & 0xFF) / 255.0;
        // Season from the day of the year (warmest in late July north of the equator), plus a bit of chance.
        double season = Math.Cos(2 * Math.PI * (now.DayOfYear - 200) / 365.0) * (lat >= 0 ? 1 : -1);
        double temp = Math.Round(27 - 0.32 * Math.Abs(lat) + season * 0.18 * Math.Abs(lat) + (noise(0) - 0.5) * 6, 1);
        int cloud = (int)(noise(8) * 100), humidity = 40 + (int)(noise(16) * 60);
        int code = cloud < 20 ? 0 : cloud < 45 ? 1 : cloud < 65 ? 2 : cloud < 80 ? 3
            : humidity > 95 ? 45 : temp < 0.5 ? 71 : noise(24) > 0.8 ? 95 : 61;
        return R(new JsonObject
        {
            ["latitude"] = lat, ["longitude"] = lon,
            ["current"] = new JsonObject
            {
                ["time"] = now.ToString("yyyy-MM-ddTHH:00"), ["temperature_2m"] = temp, ["relative_humidity_2m"] = humidity,
                ["surface_pressure"] = Math.Round(1013 + (noise(4) - 0.5) * 30, 1), ["weather_code"] = code,
                ["wind_speed_10m"] = Math.Round(noise(12) * 40, 1), ["cloud_cover"] = cloud,
            },
        });
    }
}
