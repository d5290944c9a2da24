using Godot;
using Godot.Collections;
using System;

/// <summary>
/// Community-Ziel: zählt die geklärten Linien aller Spieler gegen ein gemeinsames Ziel
/// (10 000 Linien), hält die zufällige Stimmen-ID (voter) dieses Geräts in user://, legt jeden
/// Lauf als nicht öffentliches Replay im Server-Archiv ab und trägt die Online-Duelle.
/// Jeder Server-Aufruf nur mit PrivacySettings.OnlineAllowed; offline geklärte Linien zählen
/// lokal und werden nachgemeldet.
/// </summary>
public partial class CommunityGoalManager : Node
{
    public static CommunityGoalManager Instance { get; private set; }

    [Signal]
    public delegate void ProgressChangedEventHandler();
    /// <summary>
    /// Ergebnis eines angenommenen Online-Duells: winner "you"/"creator"/sonst Unentschieden,
    /// premium 1 = Prämie ausgezahlt.
    /// </summary>
    [Signal]
    public delegate void DuelResolvedEventHandler(string winner, int premium, string premiumNote, int stake, string creatorName, int creatorScore);

    private const string GoalUrl = "https://duoblock.example/api/community_goal.php";
    private const string DuelUrl = "https://duoblock.example/api/duel.php";
    private const string ReplaysUrl = "https://duoblock.example/api/replays.php";
    private const string LeaderboardUrl = "https://duoblock.example/api/leaderboard.php";
    private const string StatePath = "user://community_goal.cfg";
    private const long GoalLines = 10000;

    /// <summary>Zufällige Geräte-ID (32 Hex-Zeichen) oder die vom Konto übernommene.</summary>
    public string VoterId { get; private set; } = "";
    /// <summary>Kurzer Spieler-Tag aus der Stimmen-ID, z. B. "#3FA9C2".</summary>
    public string PlayerTag => VoterId.Length >= 6 ? "#" + VoterId.Substring(0, 6).ToUpperInvariant() : "";
    /// <summary>Letzte Server-Antwort kam an.</summary>
    public bool IsOnline { get; private set; } = false;
    public bool IsUnlocked => GlobalLines >= GoalLines;
    public long GlobalLines { get; private set; } = 0;
    public float Progress => Math.Min(1f, GlobalLines / (float)GoalLines);
    public long MyContribution { get; private set; } = 0;
    /// <summary>Anteil der Spieler mit kleinerem Duo-Wert-Schnitt; -1 = noch kein Vergleich.</summary>
    public int DuoPercentile { get; private set; } = -1;
    /// <summary>Punkte des letzten eigenen Laufs.</summary>
    public int LastScore { get; private set; } = 0;
    /// <summary>Archiv-ID des letzten Laufs; 0, solange das Archiv sie noch nicht bestätigt hat.</summary>
    public long LastArchivedReplayId { get; private set; } = 0;
    public string LastParticipationCode { get; private set; } = "";
    public string LastParticipationCard { get; private set; } = "";
    /// <summary>Grund der letzten Ablehnung; null, wenn der Dienst nicht erreichbar war.</summary>
    public string LastParticipationReason { get; private set; } = null;

    private long _pendingLines = 0;
    private bool _reportBusy = false;
    private string _votedCandidate = "";
    private GameManager _gameManager;

    /// <summary>Laufende Duell-Anlage; Completed meldet (sender, ok).</summary>
    public sealed class ParticipationRequest
    {
        public event EventHandler<bool> Completed;
        internal void Complete(bool ok) { Completed?.Invoke(this, ok); }
    }

    public override void _Ready()
    {
        Instance = this;
        LoadState();
        // Jeder beendete Lauf des Hauptspiels wird archiviert (Split-Screen-Felder nicht).
        _gameManager = GetNodeOrNull<GameManager>("/root/Main/GameManager");
        if (_gameManager != null)
            _gameManager.GameEnded += OnGameEnded;
        var timer = new Timer { WaitTime = 60.0, Autostart = true };
        AddChild(timer);
        timer.Timeout += Report;
        Callable.From(Report).CallDeferred();
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
        if (_gameManager != null && IsInstanceValid(_gameManager))
            _gameManager.GameEnded -= OnGameEnded;
    }

    // === Stimmen-ID + lokaler Stand =========================================
    private void LoadState()
    {
        var cf = new ConfigFile();
        cf.Load(StatePath);
        VoterId = (string)cf.GetValue("goal", "voter_id", "");
        GlobalLines = (long)cf.GetValue("goal", "global_lines", 0L);
        MyContribution = (long)cf.GetValue("goal", "my_contribution", 0L);
        _pendingLines = (long)cf.GetValue("goal", "pending_lines", 0L);
        LastScore = (int)cf.GetValue("goal", "last_score", 0);
        _votedCandidate = (string)cf.GetValue("goal", "voted", "");
        if (string.IsNullOrEmpty(VoterId)) {
            var bytes = new byte[16];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            VoterId = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            SaveState();
            GD.Print("🌍 Community: neue Stimmen-ID angelegt " + PlayerTag);
        }
    }

    private void SaveState()
    {
        var cf = new ConfigFile();
        cf.SetValue("goal", "voter_id", VoterId);
        cf.SetValue("goal", "global_lines", GlobalLines);
        cf.SetValue("goal", "my_contribution", MyContribution);
        cf.SetValue("goal", "pending_lines", _pendingLines);
        cf.SetValue("goal", "last_score", LastScore);
        cf.SetValue("goal", "voted", _votedCandidate);
        cf.Save(StatePath);
    }

    /// <summary>Übernimmt die mit dem Konto verknüpfte Stimmen-ID (auth.php voter_id).</summary>
    public void AdoptVoterId(string voterId)
    {
        if (string.IsNullOrEmpty(voterId) || voterId == VoterId) return;
        VoterId = voterId;
        SaveState();
        GD.Print("🌍 Community: Stimmen-ID vom Konto übernommen " + PlayerTag);
        EmitSignal(SignalName.ProgressChanged);
        Report();
    }

    /// <summary>Merkt sich die abgegebene Stimme (gesendet hat sie der Abstimmungsdialog).</summary>
    public void SaveVote(string candidateId)
    {
        _votedCandidate = candidateId ?? "";
        SaveState();
    }

    // === Linien fürs Ziel ====================================================
    /// <summary>Zählt geklärte Linien sofort lokal und meldet sie dem Server (offline: später).</summary>
    public void AddLines(int lines)
    {
        if (lines <= 0) return;
        GlobalLines += lines;
        MyContribution += lines;
        _pendingLines += lines;
        SaveState();
        EmitSignal(SignalName.ProgressChanged);
        Report();
    }

    /// <summary>
    /// Meldet ausstehende Linien (mit Spielername und Duo-Wert-Schnitt für den Vergleich) und
    /// holt den Stand des Ziels (auch mit 0 Linien: dann nur Abruf). Höchstens ein Aufruf zugleich.
    /// </summary>
    private void Report()
    {
        if (_reportBusy) return;
        if (!PrivacySettings.OnlineAllowed) {
            if (IsOnline) { IsOnline = false; EmitSignal(SignalName.ProgressChanged); }
            return;
        }
        _reportBusy = true;
        long sending = _pendingLines;
        int duoAvg = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService")?.GetStat<int>("duo_wert_avg", 0) ?? 0;
        Post(GoalUrl, new Dictionary {
            {"action","add"}, {"lines",sending}, {"name",DisplayName()}, {"duo_avg",duoAvg},
        }, (ok, d) => {
            _reportBusy = false;
            IsOnline = ok;
            if (ok) {
                _pendingLines = Math.Max(0, _pendingLines - sending);
                // Noch nicht gemeldete Linien zählen lokal schon mit.
                if (d.TryGetValue("global_lines", out Variant g)) GlobalLines = (long)g.AsDouble() + _pendingLines;
                if (d.TryGetValue("my_contribution", out Variant m)) MyContribution = (long)m.AsDouble() + _pendingLines;
                if (d.TryGetValue("duo_percentile", out Variant p)) DuoPercentile = (int)p.AsDouble();
                SaveState();
            }
            EmitSignal(SignalName.ProgressChanged);
            // Während des Aufrufs geklärte Linien gleich hinterher.
            if (ok && _pendingLines > 0) Report();
        });
    }

    // === Archiv, Bestenliste + Duell-Ergebnis am Laufende ====================
    /// <summary>
    /// Legt den Lauf ins Archiv, trägt ihn (mit Archiv-ID als Beleg) in die Bestenliste seines
    /// Modus ein (nicht Zen, nicht im Tutorial) und meldet ein angenommenes Duell.
    /// </summary>
    private void OnGameEnded()
    {
        var gm = _gameManager;
        if (gm == null || gm.IsReplayPlayback) return;
        LastScore = gm.Score;
        LastArchivedReplayId = 0;
        SaveState();
        string path = gm.LastReplayPath;
        string duelCode = GameManager.ActiveOnlineDuelCode ?? "";
        // Ein Duell zählt genau diesen Lauf, auch wenn das Archiv scheitert.
        GameManager.ActiveOnlineDuelCode = "";
        int score = gm.Score, lines = gm.Lines, duo = gm.LastDuoWert, dur = (int)gm.GameTime;
        string mode = gm.CurrentMode.ToString();
        bool ranked = gm.CurrentMode != GameMode.Zen && !gm.TutorialRunActive;
        bool assist = gm.AnyAssistActive;
        bool won = gm.CurrentMode == GameMode.DailyChallenge && gm.CurrentDailyObjective?.Status == DailyObjectiveStatus.Won;
        if (string.IsNullOrEmpty(path)) return;
        UploadReplayFile(path, mode, score, lines, duo, false, (ok, id) => {
            if (!ok) return;
            LastArchivedReplayId = id;
            GD.Print("🌍 Community: Lauf archiviert #" + id);
            if (ranked)
                Post(LeaderboardUrl, new Dictionary {
                    {"action","submit"}, {"mode",mode}, {"name",DisplayName()}, {"score",score}, {"lines",lines},
                    {"duo",duo}, {"replay_id",id}, {"dur",dur}, {"rules",10}, {"assist",assist ? 1 : 0},
                    {"won",won ? 1 : 0}, {"version","0.1.23-alpha"},
                }, null);
            if (duelCode.Length > 0) ResolveDuel(duelCode, score, lines, id);
        });
    }

    private void ResolveDuel(string code, int score, int lines, long replayId)
    {
        Post(DuelUrl, new Dictionary {
            {"action","result"}, {"code",code}, {"score",score}, {"lines",lines},
            {"replay_id",replayId}, {"name",DisplayName()},
        }, (ok, d) => {
            if (!ok) { GD.Print("🌍 Duell " + code + ": Ergebnis nicht gemeldet"); return; }
            EmitSignal(SignalName.DuelResolved,
                d.TryGetValue("winner", out Variant w) ? w.AsString() : "",
                d.TryGetValue("premium", out Variant p) ? (int)p.AsDouble() : 0,
                d.TryGetValue("premium_note", out Variant n) ? n.AsString() : "",
                d.TryGetValue("stake", out Variant s) ? (int)s.AsDouble() : 0,
                d.TryGetValue("creator_name", out Variant c) ? c.AsString() : "",
                d.TryGetValue("creator_score", out Variant cs) ? (int)cs.AsDouble() : 0);
            // Eine Prämie steht danach im Beitrag.
            Report();
        });
    }

    /// <summary>
    /// Lädt eine .duoreplay-Datei in replays.php hoch (öffentlich nur, wenn der Spieler teilt);
    /// done(ok, Archiv-ID).
    /// </summary>
    public void UploadReplayFile(string path, string mode, int score, int lines, int duo, bool isPublic, Action<bool, long> done)
    {
        string content = FileAccess.FileExists(path) ? FileAccess.GetFileAsString(path) : "";
        if (content.Length == 0) { done?.Invoke(false, 0); return; }
        Post(ReplaysUrl, new Dictionary {
            {"action","upload"}, {"name",DisplayName()}, {"mode",mode}, {"score",score}, {"lines",lines},
            {"duo",duo}, {"version","0.1.23-alpha"}, {"rules",10}, {"public",isPublic ? 1 : 0}, {"data",content},
        }, (ok, d) => {
            long id = ok && d.TryGetValue("id", out Variant v) ? (long)v.AsDouble() : 0;
            done?.Invoke(ok && id > 0, id);
        });
    }

    // === Duelle ===============================================================
    /// <summary>
    /// Legt zum archivierten letzten Lauf ein Online-Duell an (kind "duel", Einsatz 5/10/25
    /// Linien) mit dessen Seed, Layout, Start-Takt und Punkten, damit der Gegner dieselben
    /// Steine spielt. Danach stehen LastParticipationCode/Card bzw. LastParticipationReason bereit.
    /// </summary>
    public ParticipationRequest ActiveCommunityGoalRunParticipateAsync(long replayId, string kind, bool isPublic, int stake)
    {
        var request = new ParticipationRequest();
        LastParticipationReason = null;
        var gm = _gameManager;
        int duoAvg = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService")?.GetStat<int>("duo_wert_avg", 0) ?? 0;
        Post(DuelUrl, new Dictionary {
            {"action","create"}, {"kind",kind}, {"replay_id",replayId}, {"public",isPublic ? 1 : 0},
            {"stake",stake}, {"name",DisplayName()}, {"score",LastScore}, {"duo_avg",duoAvg},
            {"seed",gm?.CurrentRunSeed ?? 0}, {"layout",(int)GameManager.GlobalLevelLayout}, {"stl",gm?.StartTaktThisRun ?? 1},
        }, (ok, d) => {
            string code = ok && d.TryGetValue("code", out Variant c) ? c.AsString() : "";
            if (ok && code.Length > 0) {
                LastParticipationCode = "DUEL-" + code;
                LastParticipationCard = d.TryGetValue("card", out Variant card) ? card.AsString() : "";
                GD.Print("🌍 Duell angelegt: " + LastParticipationCode + " Einsatz " + stake);
                request.Complete(true);
                return;
            }
            LastParticipationReason = d != null && d.TryGetValue("error", out Variant e) ? e.AsString() : null;
            request.Complete(false);
        });
        return request;
    }

    public void FetchOpenDuels(Action<bool, Godot.Collections.Array> done)
    {
        Get(DuelUrl + "?action=open", (ok, d) => {
            if (!ok || !d.TryGetValue("duels", out Variant v) || v.VariantType != Variant.Type.Array) { done?.Invoke(false, null); return; }
            done?.Invoke(true, v.AsGodotArray());
        });
    }

    /// <summary>Holt ein Duell per 6-stelligem Code (ohne "DUEL-"): seed, layout, stl, creator_*, stake.</summary>
    public void FetchDuel(string code, Action<bool, Dictionary> done)
    {
        Get(DuelUrl + "?action=get&code=" + Uri.EscapeDataString(code), (ok, d) => done?.Invoke(ok, ok ? d : null));
    }

    // === Daily, Umbenennen, Prüfurteile =======================================
    /// <summary>Heutige Daily-Challenge-Zahlen: Spieler, Schaffer, Spitze [{name,score,won,dur}].</summary>
    public void FetchDailyStats(Action<bool, int, int, Godot.Collections.Array> done)
    {
        Get(GoalUrl + "?action=daily", (ok, d) => {
            if (!ok) { done?.Invoke(false, 0, 0, null); return; }
            int players = d.TryGetValue("players", out Variant p) ? (int)p.AsDouble() : 0;
            int winners = d.TryGetValue("winners", out Variant w) ? (int)w.AsDouble() : 0;
            var top = d.TryGetValue("top", out Variant t) && t.VariantType == Variant.Type.Array ? t.AsGodotArray() : new Godot.Collections.Array();
            done?.Invoke(true, players, winners, top);
        });
    }

    /// <summary>Neuer Spielername für Beitragende, Bestenliste und Duelle.</summary>
    public void ReportRename(string name)
    {
        Post(GoalUrl, new Dictionary { {"action","rename"}, {"name",name} }, null);
    }

    /// <summary>DuoVerify-Urteil über einen Bestenlisten-Eintrag (mode, Stimmen-ID des Eintrags).</summary>
    public void ReportVerifyResult(string mode, string voter, bool pass, string reason)
    {
        Post(LeaderboardUrl, new Dictionary {
            {"action","verify"}, {"mode",mode}, {"target",voter}, {"pass",pass}, {"reason",reason ?? ""},
        }, null);
    }

    // === HTTP =================================================================
    private string DisplayName()
    {
        // Name + Tag wie bei den Live-Matches.
        return LiveMatchManager.Instance?.PlayerDisplayName() ?? "Spieler";
    }

    private void Get(string url, Action<bool, Dictionary> done)
    {
        Send(url + "&voter=" + Uri.EscapeDataString(VoterId), HttpClient.Method.Get, "", done);
    }

    private void Post(string url, Dictionary payload, Action<bool, Dictionary> done)
    {
        payload["app_key"] = "YOUR_APP_KEY";
        payload["voter"] = VoterId;
        Send(url, HttpClient.Method.Post, Json.Stringify(payload), done);
    }

    private void Send(string url, HttpClient.Method method, string body, Action<bool, Dictionary> done)
    {
        // Ohne Einwilligung wird nichts gesendet; die Antwort kommt trotzdem erst im nächsten
        // Frame, damit Aufrufer ihre Handler vorher anhängen können.
        if (!PrivacySettings.OnlineAllowed) {
            Callable.From(() => done?.Invoke(false, null)).CallDeferred();
            return;
        }
        var http = new HttpRequest();
        AddChild(http);
        http.Timeout = 10.0;
        http.RequestCompleted += (result, code, headers, bytes) => {
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || bytes == null || bytes.Length == 0) {
                done?.Invoke(false, null);
                return;
            }
            var json = Json.ParseString(System.Text.Encoding.UTF8.GetString(bytes));
            var dict = json.VariantType == Variant.Type.Dictionary ? json.AsGodotDictionary() : null;
            // Erfolg: HTTP 200, JSON-Objekt, ok == true; sonst geht das Objekt (falls da) mit.
            bool ok = code == 200 && dict != null && dict.TryGetValue("ok", out Variant okv) && okv.AsBool();
            done?.Invoke(ok, dict);
        };
        var err = http.Request(url, new string[] { "Content-Type: application/json" }, method, body);
        if (err != Error.Ok) {
            http.QueueFree();
            Callable.From(() => done?.Invoke(false, null)).CallDeferred();
        }
    }
}
