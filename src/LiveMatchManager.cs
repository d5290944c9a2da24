/*
 * Connects the game to online match, room and tournament HTTP APIs. Each public call builds a
 * dictionary with an "action" and passes it to PostTo, which adds the voter id, sends it on a
 * child HttpRequest and reports (ok, parsed reply) to the callback. A tap set in _Ready collects
 * replay lines into an outgoing ops queue while a live match, room or tournament code is set.
 * Relay, RelayRoom and RelayTournament send up to 400 of those lines per call with their absolute
 * start index, and remove them only after a confirmed send. The active match and a generated
 * device id are kept in user config files.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

public partial class LiveMatchManager : Node {
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points to this node.
    /// </summary>
    public static LiveMatchManager Instance { get; private set; }

    private const string ApiUrl = "https://game-server.example/api/match.php";
    private const string ActiveMatchPath = "user://live_active.cfg";
    private const string DeviceIdPath = "user://live_device.cfg";

    public override void _Ready() {
        Instance = this;
        ReplayRecorderV2.LiveTap = (line) => {
            // Lines are queued only while at least one of the three codes is non-empty; all other
            // lines are discarded, so the queue does not grow outside online play.
            if (!string.IsNullOrEmpty(GameManager.ActiveLiveMatchCode)
                || !string.IsNullOrEmpty(GameManager.ActiveRoomCode)
                || !string.IsNullOrEmpty(GameManager.ActiveTournamentCode))
                _opsOut.Add(line);
        };
    }
    public override void _ExitTree() {
        if (Instance == this) Instance = null;
        // Removing the tap stops replay lines from reaching a node that is leaving the tree.
        ReplayRecorderV2.LiveTap = null;
    }

    // === OPS-SYNC v1: verankert + rollend synchronisiert ====================
    private readonly List<string> _opsOut = new List<string>();
    public int PendingOpsCount { get { return _opsOut.Count; } }
    public int SentOpsTotal { get { return _opsSentTotal; } }
    /// <summary>
    /// Count of lines the server is taken to hold, which is also the absolute index of _opsOut[0];
    /// sent as ops_from.
    /// </summary>
    private int _opsSentTotal = 0;
    /// <summary>
    /// Bumped by ResetOpsStream and PrimeOpsStream; each relay callback compares it with the value
    /// captured at send time.
    /// </summary>
    private int _opsEpoch = 0;

    // Neues Match / neue Runde: Kanal leeren, Fortschritt vergessen.
    public void ResetOpsStream() { _opsOut.Clear(); _opsSentTotal = 0; _opsEpoch++; }
    /// <summary>Verankert den Strom an bekanntem Serverstand — weiter ab dort.</summary>
    public void PrimeOpsStream(int alreadyOnServer) {
        _opsOut.Clear();
        _opsEpoch++;
        // A negative server count is clamped to 0.
        _opsSentTotal = Math.Max(0, alreadyOnServer);
        GD.Print("⚡ Ops-Strom verankert: Server kennt bereits " + _opsSentTotal + " Zeilen");
    }
    // Lückenloser Nachbezug der EIGENEN Ops (Spielendabgleich).
    public void MyOps(string code, Action<bool, Dictionary> done) {
        // after_idx 0 requests this player's ops from the very first line.
        Post(new Dictionary {
            {"action","myops"}, {"code",code}, {"after_idx",0},
        }, done);
    }

    /// <summary>
    /// One flag shared by Relay, RelayRoom and RelayTournament, so at most one of their requests is
    /// in flight at a time.
    /// </summary>
    private bool _relayBusy = false;
    // Relay: Beat plus bis zu 400 ausstehende Ops je Aufruf.
    public void Relay(string code, int score, int lines, int takt, string pstate, long replayId, int afterIdx, Action<bool, Dictionary> done) {
        // While a relay is pending, the call returns at once: nothing is sent and done is not
        // invoked.
        if (_relayBusy) return;
        _relayBusy = true;
        // Example: with 950 lines queued and _opsSentTotal 100, this batch holds 400 lines sent
        // with ops_from 100; on success 550 stay queued and _opsSentTotal becomes 500.
        int sendCount = Math.Min(_opsOut.Count, 400);
        int epoch = _opsEpoch;
        Dictionary b = new Dictionary {
            {"action","relay"}, {"code",code}, {"score",score}, {"lines",lines},
            {"takt",takt}, {"pstate",pstate}, {"replay_id",replayId}, {"after_idx",afterIdx},
        };
        if (sendCount > 0) {
            Godot.Collections.Array arr = new Godot.Collections.Array();
            for (int i = 0; i < sendCount; i++) arr.Add(_opsOut[i]);
            b["ops"] = arr;
            // Gives the absolute index of the batch's first line, so the server can place it in
            // the stream.
            b["ops_from"] = _opsSentTotal;
        }
        Post(b, (ok, d) => {
            _relayBusy = false;
            // Drop only after success, only if neither ResetOpsStream nor PrimeOpsStream ran during
            // the request, and only if the queue still holds at least the batch; otherwise nothing
            // is removed or counted.
            if (ok && sendCount > 0 && epoch == _opsEpoch && _opsOut.Count >= sendCount) {
                _opsOut.RemoveRange(0, sendCount);
                _opsSentTotal += sendCount;
            }
            done?.Invoke(ok, d);
        });
    }

    private const string RoomApiUrl = "https://game-server.example/api/room.php";
    private const string TournamentApiUrl = "https://game-server.example/api/tournament.php";
    /// <summary>
    /// Raum-Beat an die Raum-API: Score, Linien, Spielstand, optional "after"
    /// und ausstehende Ops.
    /// </summary>
    public void RelayRoom(string code, int score, int lines, string pstate, Dictionary after, Action<bool, Dictionary> done) {
        // The shared flag also blocks this beat while a match or tournament relay is still
        // pending.
        if (_relayBusy) return;
        _relayBusy = true;
        int sendCount = Math.Min(_opsOut.Count, 400);
        int epoch = _opsEpoch;
        Dictionary b = new Dictionary {
            {"action","beacon"}, {"code",code}, {"score",score}, {"lines",lines}, {"pstate",pstate},
        };
        // "after" is included only when it is non-null and has entries.
        if (after != null && after.Count > 0) b["after"] = after;
        if (sendCount > 0) {
            Godot.Collections.Array arr = new Godot.Collections.Array();
            for (int i = 0; i < sendCount; i++) arr.Add(_opsOut[i]);
            b["ops"] = arr;
            b["ops_from"] = _opsSentTotal;
        }
        PostTo(RoomApiUrl, b, (ok, d) => {
            _relayBusy = false;
            // Same drop rule as Relay: success, a non-empty batch, an unchanged epoch and a queue
            // that still holds the whole batch.
            if (ok && sendCount > 0 && epoch == _opsEpoch && _opsOut.Count >= sendCount) {
                _opsOut.RemoveRange(0, sendCount);
                _opsSentTotal += sendCount;
            }
            done?.Invoke(ok, d);
        });
    }
    
    /// <summary>
    /// Turnier-Beat an die Turnier-API: Score, Linien, Spielstand, optional
    /// "after" und ausstehende Ops.
    /// </summary>
    public void RelayTournament(string code, int score, int lines, string pstate, Dictionary after, Action<bool, Dictionary> done) {
        if (_relayBusy) return;
        _relayBusy = true;
        int sendCount = Math.Min(_opsOut.Count, 400);
        int epoch = _opsEpoch;
        Dictionary b = new Dictionary {
            {"action","beacon"}, {"code",code}, {"score",score}, {"lines",lines}, {"pstate",pstate},
        };
        if (after != null && after.Count > 0) b["after"] = after;
        if (sendCount > 0) {
            Godot.Collections.Array arr = new Godot.Collections.Array();
            for (int i = 0; i < sendCount; i++) arr.Add(_opsOut[i]);
            b["ops"] = arr;
            b["ops_from"] = _opsSentTotal;
        }
        // Same flow as RelayRoom, but posted to the tournament API.
        PostTo(TournamentApiUrl, b, (ok, d) => {
            _relayBusy = false;
            if (ok && sendCount > 0 && epoch == _opsEpoch && _opsOut.Count >= sendCount) {
                _opsOut.RemoveRange(0, sendCount);
                _opsSentTotal += sendCount;
            }
            done?.Invoke(ok, d);
        });
    }

    public string PlayerDisplayName() {
        var pm = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        string tag = CommunityGoalManager.Instance?.PlayerTag ?? "";
        // Example: display name "X" with tag "#1" gives "X #1"; with no user and no tag the result
        // trims to "" and becomes "Spieler".
        string n = ((pm?.CurrentUser?.DisplayName) ?? "") + " " + tag;
        n = n.Trim();
        return n == "" ? "Spieler" : n;
    }

    public void CreateMatch(Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","create"}, {"name", PlayerDisplayName()} }, done);
    }
    public void JoinMatch(string code, Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","join"}, {"code",code}, {"name", PlayerDisplayName()} }, done);
    }
    public void Ready(string code, Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","ready"}, {"code",code} }, done);
    }
    public void State(string code, Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","state"}, {"code",code} }, done);
    }
    public void Beacon(string code, int score, int lines, int takt, string pstate, long replayId, Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","beacon"}, {"code",code}, {"score",score}, {"lines",lines},
                              {"takt",takt}, {"pstate",pstate}, {"replay_id",replayId} }, done);
    }
    public void Leave(string code) {
        // The callback is null, so the result of the leave request is not reported.
        Post(new Dictionary { {"action","leave"}, {"code",code} }, null);
    }
    public void Rematch(string code, Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","rematch"}, {"code",code} }, done);
    }
    public void History(Action<bool, Dictionary> done) {
        Post(new Dictionary { {"action","history"} }, done);
    }

    // Aktives Online-Match merken (für Wiederaufnahme nach App-Neustart).
    public void RememberActiveMatch(string code, string oppName) {
        var cf = new ConfigFile();
        cf.SetValue("live", "code", code);
        cf.SetValue("live", "opp", oppName);
        // The file is overwritten on each call, and the result of Save is not checked.
        cf.Save(ActiveMatchPath);
    }
    public void ForgetActiveMatch() {
        var cf = new ConfigFile();
        // Empty strings are written instead of deleting the file, so RecallActiveMatch then
        // returns an empty code.
        cf.SetValue("live", "code", "");
        cf.SetValue("live", "opp", "");
        cf.Save(ActiveMatchPath);
    }
    public (string code, string opp) RecallActiveMatch() {
        var cf = new ConfigFile();
        // A missing or unreadable file yields ("", "").
        if (cf.Load(ActiveMatchPath) != Error.Ok) return ("", "");
        return ((string)cf.GetValue("live", "code", ""), (string)cf.GetValue("live", "opp", ""));
    }

    private string _deviceId = "";
    private string DeviceId() {
        // The id is cached after the first lookup, so the file is read at most once while an id is
        // held.
        if (!string.IsNullOrEmpty(_deviceId)) return _deviceId;
        var cf = new ConfigFile();
        // The load result is not checked; if the file is missing, GetValue falls back to "" and a
        // new id is created below.
        cf.Load(DeviceIdPath);
        _deviceId = (string)cf.GetValue("live", "device_id", "");
        if (string.IsNullOrEmpty(_deviceId)) {
            var bytes = new byte[16];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            // 16 random bytes become 32 lowercase hex characters, so the id is "dev-" followed by
            // 32 characters.
            _deviceId = "dev-" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            cf.SetValue("live", "device_id", _deviceId);
            cf.Save(DeviceIdPath);
        }
        return _deviceId;
    }

    private void Post(Dictionary payload, Action<bool, Dictionary> done) {
        PostTo(ApiUrl, payload, done);
    }
    private void PostTo(string url, Dictionary payload, Action<bool, Dictionary> done) {
        // When online use is not allowed, nothing is sent and the callback gets (false, null).
        if (!PrivacySettings.OnlineAllowed) { done?.Invoke(false, null); return; }
        // The fallback to DeviceId applies only when the manager is absent or VoterId is null; an
        // empty VoterId is kept and then fails the check below.
        string vid = CommunityGoalManager.Instance?.VoterId ?? DeviceId(); // dieselbe Stimmen-ID wie Lobby-Aufrufe
        if (string.IsNullOrEmpty(vid)) { done?.Invoke(false, null); return; }
        var http = new HttpRequest();
        AddChild(http);
        http.Timeout = 10.0;
        http.UseThreads = true;
        http.RequestCompleted += (result, code, headers, body) => {
            // The request node is freed on every completion, whether the request succeeded or
            // failed.
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || body == null || body.Length == 0) {
                done?.Invoke(false, null);
                return;
            }
            var json = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            var dict = json.VariantType == Variant.Type.Dictionary ? json.AsGodotDictionary() : null;
            // ok requires an HTTP 2xx status, a JSON object body and a true "ok" field; the parsed
            // dictionary is still passed when ok is false, so callers can read the server's reply.
            bool ok = code >= 200 && code < 300 && dict != null && dict.TryGetValue("ok", out Variant okv) && okv.AsBool();
            done?.Invoke(ok, dict);
        };
        // Key and voter id are written into the caller's dictionary itself, so a reused payload
        // carries them too.
        payload["app_key"] = "YOUR_APP_KEY";
        payload["voter"] = vid;
        var err = http.Request(url,
            new string[] { "Content-Type: application/json" },
            HttpClient.Method.Post,
            Json.Stringify(payload));
        // If the request cannot be started, the node is freed and the callback gets (false, null).
        if (err != Error.Ok) { http.QueueFree(); done?.Invoke(false, null); }
    }
}
