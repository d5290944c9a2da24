// STAND-IN (see Program.cs): live 1:1 matches (match.php), presence lobby (presence.php),
// group rooms (room.php) and knockout tournaments (tournament.php), all in memory.
using System.Text.Json.Nodes;

static partial class Server
{
    // ===== match.php: live 1:1 match ==========================================================
    class MPlayer
    {
        public string Voter = "", Name = "", PState = "lobby";
        public bool Ready;
        public int Score, Lines, Takt;
        public long ReplayId, LastSeen = NowMs;
        public Dictionary<int, string> Ops = new();
    }
    class LiveMatch
    {
        public string Code;
        public int Seed;
        public string Status = "lobby";          // lobby / running / done
        public int Winner;                       // 0 none, 1 host, 2 guest, 3 draw
        public long StartAt;                     // unix ms of the agreed start, 0 = not yet
        public MPlayer Host, Guest;
        public HashSet<string> RematchWanted = new();
        public bool Rematched;                   // the running round was started by a rematch
        public MatchRecord Record;               // the history row of the last finished round
    }
    class MatchRecord { public string[] Voters, Names, PStates; public int[] Scores; public long[] Replays; public int Seed, Winner; public DateTime When; }

    static readonly Dictionary<string, LiveMatch> Matches = new();
    static readonly List<MatchRecord> MatchHistory = new();

    static Reply Match(string action, JsonObject b)
    {
        string voter = S(b, "voter");
        if (action == "create")
        {
            var m = new LiveMatch { Code = NewCode(5, Matches.ContainsKey), Seed = NewSeed(), Host = new MPlayer { Voter = voter, Name = S(b, "name", "Spieler") } };
            Matches[m.Code] = m;
            return R(new JsonObject { ["ok"] = true, ["code"] = m.Code, ["seed"] = m.Seed });
        }
        if (action == "history")
        {
            var list = new JsonArray();
            foreach (var r in Enumerable.Reverse(MatchHistory))
            {
                int me = Array.IndexOf(r.Voters, voter);
                if (me < 0) continue;
                int opp = 1 - me;
                list.Add(new JsonObject
                {
                    ["i_won"] = r.Winner == me + 1, ["draw"] = r.Winner == 3,
                    ["my_score"] = r.Scores[me], ["opp_score"] = r.Scores[opp], ["opp_name"] = r.Names[opp],
                    ["when_utc"] = Stamp(r.When), ["seed"] = r.Seed, ["opp_replay_id"] = r.Replays[opp],
                });
            }
            return R(new JsonObject { ["ok"] = true, ["matches"] = list });
        }
        if (!Matches.TryGetValue(S(b, "code").ToUpperInvariant(), out var mt)) return Fail("not found");
        MPlayer self = mt.Host.Voter == voter ? mt.Host : (mt.Guest != null && mt.Guest.Voter == voter ? mt.Guest : null);
        if (action == "join")
        {
            if (self == null)
            {
                if (mt.Status != "lobby" || mt.Guest != null) return Fail(mt.Status != "lobby" ? "already running" : "full");
                mt.Guest = self = new MPlayer { Voter = voter, Name = S(b, "name", "Spieler") };
            }
            return R(MatchView(mt, self));
        }
        // A player who is not in the match (an invited one asking first) hears "not in match" only while
        // the seat is free; a taken or finished match is "not found" to him.
        if (self == null) return Fail(mt.Status == "lobby" && mt.Guest == null ? "not in match" : "not found");
        self.LastSeen = NowMs;
        MPlayer other = self == mt.Host ? mt.Guest : mt.Host;
        switch (action)
        {
            case "ready":
                self.Ready = true;
                if (mt.Guest != null && mt.Host.Ready && mt.Guest.Ready && mt.StartAt == 0)
                {
                    mt.StartAt = NowMs + 3000;
                    mt.Status = "running";
                    mt.Host.PState = mt.Guest.PState = "playing";
                }
                return R(MatchView(mt, self));
            case "state":
                return R(MatchView(mt, self));
            case "relay":
            case "beacon":
                if (mt.Status == "running")
                {
                    self.Score = I(b, "score"); self.Lines = I(b, "lines"); self.Takt = I(b, "takt");
                    self.PState = S(b, "pstate", "playing");
                    if (L(b, "replay_id") > 0) self.ReplayId = L(b, "replay_id");
                    StoreOps(self.Ops, b);
                    SettleMatch(mt);
                }
                else if (mt.Status == "done" && L(b, "replay_id") > 0 && mt.Record != null)
                    mt.Record.Replays[self == mt.Host ? 0 : 1] = self.ReplayId = L(b, "replay_id");   // archived after the end
                var view = MatchView(mt, self);
                var ev = other == null ? null : OpsEvent(other.Ops, I(b, "after_idx"));
                view["events"] = ev == null ? new JsonArray() : new JsonArray(ev);
                return R(view);
            case "myops":
                var mine = OpsEvent(self.Ops, 0, int.MaxValue);
                return R(new JsonObject { ["ok"] = true, ["seed"] = mt.Seed, ["events"] = mine == null ? new JsonArray() : new JsonArray(mine) });
            case "leave":
                if (mt.Status == "lobby")
                {
                    if (self == mt.Host) { mt.Status = "done"; self.PState = "left"; }
                    else mt.Guest = null;
                }
                else if (mt.Status == "running") { self.PState = "left"; SettleMatch(mt); }
                return R(new JsonObject { ["ok"] = true });
            case "rematch":
                if (other == null) return Fail("no opponent");
                if (mt.Status == "done")
                {
                    mt.RematchWanted.Add(voter);
                    if (mt.RematchWanted.Count == 2)
                    {
                        // Both asked: the same code starts the next round right away, with fresh pieces (a new seed).
                        mt.Status = "running"; mt.Winner = 0; mt.StartAt = NowMs; mt.Rematched = true; mt.Seed = NewSeed();
                        foreach (var p in new[] { mt.Host, mt.Guest })
                        { p.Ready = true; p.PState = "playing"; p.Score = p.Lines = p.Takt = 0; p.ReplayId = 0; p.LastSeen = NowMs; p.Ops.Clear(); }
                    }
                }
                bool go = mt.Rematched && mt.Status == "running" && mt.RematchWanted.Contains(voter);
                // mode_id 3 is the mode a live match runs in (GameMode.Challenge).
                return R(new JsonObject { ["ok"] = true, ["target"] = new JsonObject { ["status"] = go ? "started" : "waiting", ["mode_id"] = 3, ["seed"] = mt.Seed } });
        }
        return Fail("unknown action");
    }

    /// <summary>Ends a running match once someone left (or stalled for 2 min) or both finished.</summary>
    static void SettleMatch(LiveMatch m)
    {
        if (m.Status != "running" || m.Guest == null) return;
        var h = m.Host; var g = m.Guest;
        foreach (var p in new[] { h, g })
            if (p.PState != "left" && p.PState != "finished" && NowMs - p.LastSeen > 120_000) p.PState = "left";
        int w = 0;
        if (h.PState == "left" && g.PState == "left") w = 3;
        else if (h.PState == "left") w = 2;
        else if (g.PState == "left") w = 1;
        else if (h.PState == "finished" && g.PState == "finished") w = h.Score > g.Score ? 1 : (g.Score > h.Score ? 2 : 3);
        if (w == 0) return;
        m.Status = "done"; m.Winner = w; m.RematchWanted.Clear(); m.Rematched = false;
        MatchHistory.Add(m.Record = new MatchRecord
        {
            Voters = new[] { h.Voter, g.Voter }, Names = new[] { h.Name, g.Name }, PStates = new[] { h.PState, g.PState },
            Scores = new[] { h.Score, g.Score }, Replays = new[] { h.ReplayId, g.ReplayId }, Seed = m.Seed, Winner = w, When = DateTime.UtcNow,
        });
    }

    static JsonObject MatchView(LiveMatch m, MPlayer self)
    {
        SettleMatch(m);
        var other = self == m.Host ? m.Guest : m.Host;
        var o = new JsonObject
        {
            ["ok"] = true, ["seed"] = m.Seed, ["status"] = m.Status, ["winner"] = m.Winner,
            ["role"] = self == m.Host ? "host" : "guest",
            ["my_pstate"] = self.PState, ["my_score"] = self.Score,
            ["opp_joined"] = other != null, ["opp_name"] = other?.Name ?? "", ["opp_ready"] = other != null && other.Ready ? 1 : 0,
            ["opp_score"] = other?.Score ?? 0, ["opp_lines"] = other?.Lines ?? 0, ["opp_pstate"] = other?.PState ?? "lobby",
            ["opp_stale_s"] = other == null ? 0 : (int)((NowMs - other.LastSeen) / 1000),
        };
        if (m.StartAt > 0) o["start_in_ms"] = m.StartAt - NowMs;
        return o;
    }

    // ===== presence.php: who is in the menu, invitations ========================================
    class PresenceEntry { public string Name = "", Status = "menu"; public long Beat; public JsonObject Invite; }
    static readonly Dictionary<string, PresenceEntry> Present = new();

    static Reply Presence(string action, JsonObject b)
    {
        string voter = S(b, "voter");
        if (voter == "") return Fail("no voter");
        bool Online(PresenceEntry p) => NowMs - p.Beat < 40_000;
        switch (action)
        {
            case "beat":
                if (!Present.TryGetValue(voter, out var me)) Present[voter] = me = new PresenceEntry();
                me.Name = S(b, "name", "Spieler"); me.Status = S(b, "status", "menu"); me.Beat = NowMs;
                var online = new JsonArray();
                foreach (var (v, p) in Present)
                {
                    if (v == voter || !Online(p)) continue;
                    // Record of the player's finished live matches; duo is the Duo-Wert average he reports to the community goal.
                    var recs = MatchHistory.Where(r => r.Voters.Contains(v)).ToList();
                    int wins = recs.Count(r => r.Winner == Array.IndexOf(r.Voters, v) + 1);
                    int fin = recs.Count(r => r.PStates[Array.IndexOf(r.Voters, v)] == "finished");
                    bool playing = Matches.Values.Any(m => m.Status == "running" && (m.Host.Voter == v || m.Guest?.Voter == v));
                    var row = new JsonObject
                    {
                        ["voter"] = v, ["name"] = p.Name, ["status"] = playing ? "playing" : p.Status,
                        ["wins"] = wins, ["losses"] = recs.Count(r => r.Winner != 3) - wins, ["total"] = recs.Count,
                    };
                    if (recs.Count > 0) row["fin_pct"] = fin * 100 / recs.Count;
                    if (Contributors.TryGetValue(v, out var contrib) && contrib.DuoAvg > 0) row["duo"] = contrib.DuoAvg;
                    online.Add(row);
                }
                var reply = new JsonObject { ["ok"] = true, ["online"] = online };
                if (me.Invite != null) { reply["invite"] = me.Invite; me.Invite = null; }
                return R(reply);
            case "bye":
                Present.Remove(voter);
                return R(new JsonObject { ["ok"] = true });
            case "invite":
                string target = S(b, "target");
                bool delivered = Present.TryGetValue(target, out var t) && Online(t)
                    && !Matches.Values.Any(m => m.Status == "running" && (m.Host.Voter == target || m.Guest?.Voter == target));
                if (delivered) t.Invite = new JsonObject { ["from"] = S(b, "name", "Spieler"), ["code"] = S(b, "code") };
                return R(new JsonObject { ["ok"] = true, ["delivered"] = delivered });
            case "clear":
                if (Present.TryGetValue(voter, out var c)) c.Invite = null;
                return R(new JsonObject { ["ok"] = true });
        }
        return Fail("unknown action");
    }

    // ===== room.php: group rooms (lobby calls and in-game beacons) ==============================
    class RPlayer
    {
        public string Voter = "", Name = "", PState = "lobby";
        public long Score, Lines, DuoAvg, BestScore, TotalLines;
        public Dictionary<int, string> Ops = new();
    }
    class GameRoom
    {
        public string Code, HostVoter, State = "lobby", WinnerVoter = "";
        public int Seed, MaxPlayers, TimeLimitMin, StartTakt;
        public List<RPlayer> Players = new();
        public JsonArray Chat = new();
    }
    static readonly Dictionary<string, GameRoom> Rooms = new();

    static RPlayer RoomPlayer(JsonObject b) => new()
    {
        Voter = S(b, "voter"), Name = S(b, "name", "Spieler"),
        DuoAvg = L(b, "duo_avg"), BestScore = L(b, "best_score"), TotalLines = L(b, "total_lines"),
    };

    static Reply Room(string action, JsonObject b)
    {
        string voter = S(b, "voter");
        if (action == "create")
        {
            var rules = Obj(b, "rules");
            var room = new GameRoom
            {
                Code = NewCode(5, Rooms.ContainsKey), HostVoter = voter, Seed = NewSeed(),
                MaxPlayers = Math.Clamp(I(b, "max_players", 8), 2, 16),
                TimeLimitMin = I(rules, "time_limit_min"), StartTakt = Math.Clamp(I(rules, "start_takt", 1), 1, 10),
            };
            room.Players.Add(RoomPlayer(b));
            Rooms[room.Code] = room;
            return R(new JsonObject { ["ok"] = true, ["room"] = RoomView(room) });
        }
        if (!Rooms.TryGetValue(S(b, "code").ToUpperInvariant(), out var r)) return Fail("not found");
        var self = r.Players.Find(p => p.Voter == voter);
        switch (action)
        {
            case "join":
                if (self == null)
                {
                    if (r.State != "lobby") return Fail("already running");
                    if (r.Players.Count >= r.MaxPlayers) return Fail("full");
                    r.Players.Add(RoomPlayer(b));
                }
                return R(new JsonObject { ["ok"] = true, ["room"] = RoomView(r) });
            case "state":
                return R(new JsonObject { ["ok"] = true, ["room"] = RoomView(r), ["chat"] = r.Chat.DeepClone() });
            case "go":
                if (voter != r.HostVoter) return Fail("not host");
                if (r.State == "lobby")
                {
                    if (r.Players.Count < 2) return Fail("wait");
                    r.State = "running";
                    foreach (var p in r.Players) p.PState = "playing";
                }
                return R(new JsonObject { ["ok"] = true, ["room"] = RoomView(r) });
            case "chat":
                if (self == null) return Fail("not in room");
                string msg = S(b, "msg").Trim();
                if (msg.Length > 200) msg = msg.Substring(0, 200);
                if (msg != "") r.Chat.Add(new JsonObject { ["name"] = self.Name, ["msg"] = msg, ["voter"] = voter });
                while (r.Chat.Count > 50) r.Chat.RemoveAt(0);
                return R(new JsonObject { ["ok"] = true, ["chat"] = r.Chat.DeepClone() });
            case "leave":
                if (self != null)
                {
                    if (r.State == "lobby")
                    {
                        r.Players.Remove(self);
                        if (r.Players.Count == 0) Rooms.Remove(r.Code);
                        else if (r.HostVoter == voter) r.HostVoter = r.Players[0].Voter;
                    }
                    else if (r.State == "running") { self.PState = "left"; SettleRoom(r); }
                }
                return R(new JsonObject { ["ok"] = true });
            case "beacon":
                if (self == null) return Fail("not in room");
                if (r.State == "running" && self.PState == "playing")
                {
                    self.Score = L(b, "score"); self.Lines = L(b, "lines");
                    self.PState = S(b, "pstate", "playing");
                    StoreOps(self.Ops, b);
                    SettleRoom(r);
                }
                var after = Obj(b, "after");
                var events = new JsonObject();
                foreach (var p in r.Players)
                {
                    if (p == self) continue;
                    var ev = OpsEvent(p.Ops, I(after, p.Voter));
                    if (ev != null) events[p.Voter] = new JsonArray(ev);
                }
                return R(new JsonObject { ["ok"] = true, ["room"] = RoomView(r), ["events"] = events });
        }
        return Fail("unknown action");
    }

    /// <summary>A running room is done once nobody is playing any more; the best score wins and
    /// gets the lines of all players credited to his community contribution.</summary>
    static void SettleRoom(GameRoom r)
    {
        if (r.State != "running" || r.Players.Any(p => p.PState == "playing")) return;
        r.State = "done";
        var winner = r.Players.Where(p => p.PState != "left").OrderByDescending(p => p.Score).FirstOrDefault();
        r.WinnerVoter = winner?.Voter ?? "";
        if (winner != null) Contribute(winner.Voter, winner.Name, r.Players.Sum(p => p.Lines));
    }

    static JsonObject RoomView(GameRoom r)
    {
        var order = r.State == "lobby" ? r.Players : r.Players.OrderByDescending(p => p.Score).ToList();
        var players = new JsonArray();
        foreach (var p in order)
        {
            var o = new JsonObject
            {
                ["voter"] = p.Voter, ["name"] = p.Name, ["ready"] = true, ["pstate"] = p.PState, ["lines"] = p.Lines,
                ["duo_avg"] = p.DuoAvg, ["best_score"] = p.BestScore, ["total_lines"] = p.TotalLines,
            };
            if (r.State != "lobby") o["score"] = p.Score;
            players.Add(o);
        }
        return new JsonObject
        {
            ["code"] = r.Code, ["host_voter"] = r.HostVoter, ["seed"] = r.Seed, ["max_players"] = r.MaxPlayers,
            ["state"] = r.State, ["winner_voter"] = r.WinnerVoter, ["players"] = players,
            ["rules"] = new JsonObject { ["time_limit_min"] = r.TimeLimitMin, ["start_takt"] = r.StartTakt, ["special_forms"] = false },
        };
    }

    // ===== tournament.php: knockout tournaments (lobby calls and in-game beacons) ==============
    class TMatch
    {
        public int Round, Seed;
        public string P1 = "", P2 = "", P1Name = "", P2Name = "", P1State = "", P2State = "", Winner = "";   // state "" not started / playing / done
        public long P1Score, P2Score, P1Lines, P2Lines;
        public Dictionary<string, Dictionary<int, string>> Ops = new();
    }
    class Tourney
    {
        public string Code, HostVoter, Status = "open", WinnerVoter = "";
        public int Round, SizeCap, TimeLimitMin, StartTakt;
        public bool Rebalance;
        public List<RPlayer> Players = new();
        public List<TMatch> Matches = new();
    }
    static readonly Dictionary<string, Tourney> Tourneys = new();

    static Reply Tournament(string action, JsonObject b)
    {
        string voter = S(b, "voter");
        // The board shows each entrant's Duo-Wert average: the one he reports to the community goal.
        RPlayer Entrant() => new()
        {
            Voter = voter, Name = S(b, "player_name", "Spieler"), BestScore = L(b, "best_score"), TotalLines = L(b, "total_lines"),
            DuoAvg = L(b, "duo_avg", Contributors.TryGetValue(voter, out var c) ? c.DuoAvg : 0),
        };
        if (action == "create")
        {
            int size = I(b, "size", 8);
            var t = new Tourney
            {
                Code = NewCode(5, Tourneys.ContainsKey), HostVoter = voter, SizeCap = size is 4 or 8 or 16 ? size : 8,
                TimeLimitMin = I(b, "time_limit_min", 5), StartTakt = Math.Clamp(I(b, "start_takt", 1), 1, 10), Rebalance = B(b, "rebalance", true),
            };
            t.Players.Add(Entrant());
            Tourneys[t.Code] = t;
            return R(new JsonObject { ["ok"] = true, ["tournament"] = TourneyView(t) });
        }
        if (!Tourneys.TryGetValue(S(b, "code").ToUpperInvariant(), out var tr)) return Fail("not found");
        var self = tr.Players.Find(p => p.Voter == voter);
        TMatch mine = tr.Matches.Find(m => m.Round == tr.Round && (m.P1 == voter || m.P2 == voter));
        switch (action)
        {
            case "join":
                if (self == null)
                {
                    if (tr.Status != "open") return Fail("already running");
                    if (tr.Players.Count >= tr.SizeCap) return Fail("full");
                    tr.Players.Add(Entrant());
                }
                return R(new JsonObject { ["ok"] = true, ["tournament"] = TourneyView(tr) });
            case "state":
                return R(new JsonObject { ["ok"] = true, ["tournament"] = TourneyView(tr) });
            case "start":
                if (voter != tr.HostVoter) return Fail("not host");
                if (tr.Status == "open")
                {
                    if (tr.Players.Count < 2) return Fail("wait");
                    var drawn = tr.Players.Select(p => p.Voter).OrderBy(_ => NewSeed()).ToList();
                    tr.Status = "running";
                    NextRound(tr, drawn);
                }
                return R(new JsonObject { ["ok"] = true, ["tournament"] = TourneyView(tr) });
            case "leave":
                if (self != null && tr.Status == "open")
                {
                    tr.Players.Remove(self);
                    if (tr.Players.Count == 0) Tourneys.Remove(tr.Code);
                    else if (tr.HostVoter == voter) tr.HostVoter = tr.Players[0].Voter;
                }
                else if (mine != null && mine.Winner == "")
                {
                    mine.Winner = mine.P1 == voter ? mine.P2 : mine.P1;
                    AdvanceTourney(tr);
                }
                return R(new JsonObject { ["ok"] = true });
            case "beacon":
            {
                if (self == null) return Fail("not in tournament");
                // A beacon belongs to the player's match of the current round once he plays it; an end
                // beacon for a match he never started (or with none this round) is about his previous match.
                if (mine == null || S(b, "pstate", "playing") != "playing" && (mine.P1 == voter ? mine.P1State : mine.P2State) == "")
                    mine = tr.Matches.LastOrDefault(m => m.Round < tr.Round && (m.P1 == voter || m.P2 == voter));
                var events = new JsonObject();
                var view = TourneyView(tr);
                if (mine != null)
                {
                    bool p1 = mine.P1 == voter;
                    if (mine.Winner == "" && (p1 ? mine.P1State : mine.P2State) != "done")
                    {
                        string st = S(b, "pstate", "playing") == "playing" ? "playing" : "done";
                        if (p1) { mine.P1Score = L(b, "score"); mine.P1Lines = L(b, "lines"); mine.P1State = st; }
                        else { mine.P2Score = L(b, "score"); mine.P2Lines = L(b, "lines"); mine.P2State = st; }
                        if (!mine.Ops.TryGetValue(voter, out var store)) mine.Ops[voter] = store = new();
                        StoreOps(store, b);
                        if (mine.P1State == "done" && mine.P2State == "done")
                        {
                            mine.Winner = mine.P2Score > mine.P1Score ? mine.P2 : mine.P1;
                            AdvanceTourney(tr);
                        }
                        view = TourneyView(tr);
                    }
                    // The answer shows the round of the match this beacon is about, so its result is seen.
                    if (tr.Status != "done") view["round"] = mine.Round;
                    string opp = p1 ? mine.P2 : mine.P1;
                    if (opp != "" && mine.Ops.TryGetValue(opp, out var oppOps))
                    {
                        var ev = OpsEvent(oppOps, I(Obj(b, "after"), opp));
                        if (ev != null) events[opp] = new JsonArray(ev);
                    }
                }
                return R(new JsonObject { ["ok"] = true, ["tournament"] = view, ["events"] = events });
            }
        }
        return Fail("unknown action");
    }

    /// <summary>Pairs the given players for the next round; byes (p2 "") fill the bracket up.</summary>
    static void NextRound(Tourney t, List<string> entrants)
    {
        t.Round++;
        int size = 1;
        while (size < entrants.Count) size *= 2;
        int byes = size - entrants.Count, seed = NewSeed();
        string NameOf(string v) => t.Players.Find(p => p.Voter == v)?.Name ?? "?";
        var queue = new Queue<string>(entrants);
        while (queue.Count > 0)
        {
            var m = new TMatch { Round = t.Round, Seed = seed, P1 = queue.Dequeue() };
            m.P1Name = NameOf(m.P1);
            if (byes > 0 || queue.Count == 0) { byes--; m.P2Name = "—"; m.P1State = m.P2State = "done"; m.Winner = m.P1; }
            else { m.P2 = queue.Dequeue(); m.P2Name = NameOf(m.P2); }
            t.Matches.Add(m);
        }
        AdvanceTourney(t);
    }

    static void AdvanceTourney(Tourney t)
    {
        var round = t.Matches.Where(m => m.Round == t.Round).ToList();
        if (t.Status != "running" || round.Any(m => m.Winner == "")) return;
        var winners = round.Select(m => m.Winner).ToList();
        if (winners.Count <= 1)
        {
            // The tournament's winner gets the lines of all its matches credited to his community contribution
            // (under the name he reports there, if he has one).
            t.Status = "done"; t.WinnerVoter = winners.FirstOrDefault() ?? "";
            string w = t.WinnerVoter;
            if (w != "") Contribute(w, Contributors.ContainsKey(w) ? "" : t.Players.Find(p => p.Voter == w).Name, t.Matches.Sum(m => m.P1Lines + m.P2Lines));
            return;
        }
        NextRound(t, winners);
    }

    static JsonObject TourneyView(Tourney t)
    {
        var players = Arr(t.Players.Select(p => (JsonNode)new JsonObject
        {
            ["voter"] = p.Voter, ["name"] = p.Name, ["duo_avg"] = p.DuoAvg, ["best_score"] = p.BestScore, ["total_lines"] = p.TotalLines,
        }));
        var matches = Arr(t.Matches.Select(m => (JsonNode)new JsonObject
        {
            ["round"] = m.Round, ["seed"] = m.Seed, ["p1"] = m.P1, ["p2"] = m.P2, ["p1_name"] = m.P1Name, ["p2_name"] = m.P2Name,
            ["p1_score"] = m.P1Score, ["p2_score"] = m.P2Score, ["p1_state"] = m.P1State, ["p2_state"] = m.P2State, ["winner"] = m.Winner,
        }));
        return new JsonObject
        {
            ["code"] = t.Code, ["status"] = t.Status, ["host_voter"] = t.HostVoter, ["round"] = t.Round, ["size_cap"] = t.SizeCap,
            ["winner_voter"] = t.WinnerVoter, ["players"] = players, ["matches"] = matches,
            ["rules"] = new JsonObject { ["time_limit_min"] = t.TimeLimitMin, ["start_takt"] = t.StartTakt, ["rebalance"] = t.Rebalance },
        };
    }
}
