/*
 * Builds the main menu's online features: a match-history dialog whose rows can start a ghost
 * rematch, and a presence lobby that reports this player to a server, lists who else is online and
 * sends challenges. PresenceBeat posts a heartbeat, stores the returned list in _onlineNow,
 * redraws the lobby through RefreshLobbyList and may open an invite dialog; PresencePost sends
 * other actions to the same endpoint. The lobby dialog and RefreshLobbyList share _lobbyListBox
 * and _lobbyCountLabel, which the dialog nulls on close. A ghost rematch sets static GameManager
 * fields, starts a replay download and emits StartGame without waiting for it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MainMenu : Control
{
    /// <summary>
    /// Opens a dialog with a loading label, asks LiveMatchManager for the history asynchronously,
    /// then replaces the label with one row per match or with an unavailable or empty message.
    /// </summary>
    private void ShowMatchHistoryDialog()
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("Meine Online-Matches");
        dialog.OkButtonText = Tr("Schließen");
        AddChild(dialog);
        StyleMenuDialog(dialog);

        var vbox = new VBoxContainer();
        vbox.CustomMinimumSize = new Vector2(560f, 0f);
        vbox.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(vbox);

        var status = new Label { Text = Tr("Lade…") };
        status.HorizontalAlignment = HorizontalAlignment.Center;
        vbox.AddChild(status);

        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(560f, 380f);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        vbox.AddChild(scroll);
        var list = new VBoxContainer();
        list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(list);

        // If LiveMatchManager.Instance is null the call is skipped, no callback runs, and the
        // dialog keeps showing the loading text.
        LiveMatchManager.Instance?.History((ok, d) =>
        {
            // The reply can arrive after the dialog was closed and freed; returning here keeps the
            // callback from touching freed nodes.
            if (!GodotObject.IsInstanceValid(dialog)) return;
            // A failed call, a missing "matches" key or a non-array value all end in the same
            // unavailable message.
            if (!ok || !d.TryGetValue("matches", out var arrV) || arrV.VariantType != Variant.Type.Array)
            {
                status.Text = Tr("Historie gerade nicht erreichbar.");
                return;
            }
            var arr = arrV.AsGodotArray();
            if (arr.Count == 0)
            {
                status.Text = Tr("Noch keine Online-Matches — Zeit für das erste! ⚡");
                return;
            }
            status.Visible = false;

            foreach (var gv in arr)
            {
                var gp = gv.AsGodotDictionary();
                bool iWon = gp.TryGetValue("i_won", out var iwV) && iwV.AsBool();
                bool draw = gp.TryGetValue("draw", out var drV) && drV.AsBool();
                // Numbers are read as doubles and truncated to int; a missing score shows as 0.
                int myS = gp.TryGetValue("my_score", out var msV) ? (int)msV.AsDouble() : 0;
                int opS = gp.TryGetValue("opp_score", out var osV) ? (int)osV.AsDouble() : 0;
                // An absent or empty opponent name falls back to the translated generic label.
                string opp = gp.TryGetValue("opp_name", out var onV) && onV.AsString() != "" ? onV.AsString() : Tr("Gegner");
                string when = gp.TryGetValue("when_utc", out var wV) ? wV.AsString() : "";
                // For a timestamp shaped like YYYY-MM-DD HH:MM..., the 11 characters from index 5
                // give MM-DD HH:MM, dropping year and seconds; strings shorter than 16 characters
                // are shown unchanged.
                if (when.Length >= 16) when = when.Substring(5, 11);
                int seed = gp.TryGetValue("seed", out var sV) ? (int)sV.AsDouble() : 0;
                // 0 stands for no opponent replay; the rematch button below needs a positive id
                // and a non-zero seed.
                long oppRid = gp.TryGetValue("opp_replay_id", out var orV) ? (long)orV.AsDouble() : 0L;

                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 10);

                // Draw is checked first, so a row flagged both draw and i_won still gets the draw
                // mark and the draw colour.
                string mark = draw ? "🤝" : (iWon ? "🏆" : "😔");
                var lbl = new Label();
                lbl.Text = $"{mark}  {Tr("gegen")} {opp}   {myS:N0} : {opS:N0}   · {when}";
                lbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                lbl.AddThemeColorOverride("font_color",
                    draw ? new Color(1f, 0.84f, 0.42f) : (iWon ? new Color(0.55f, 0.88f, 0.6f) : new Color(0.85f, 0.7f, 0.68f)));
                row.AddChild(lbl);

                // 👻 Geist-Revanche: gleiche Steine + Gegner-Endstand als Ziel + sein
                // Replay als Live-Geist im Nachbarfeld. Nur Classic-Matches (seed != 0).
                if (oppRid > 0 && seed != 0 && PrivacySettings.OnlineAllowed)
                {
                    var rb = new Button();
                    rb.Text = Tr("👻 Nochmal");
                    rb.TooltipText = Tr("Gleiche Steine wie damals — der Lauf des Gegners\nspielt als Geisterfeld mit, sein Endstand ist dein Ziel.");
                    rb.CustomMinimumSize = new Vector2(120f, 36f);
                    // Locals captured by the Pressed lambda, so each button starts the rematch
                    // with its own row's seed, replay, name and target.
                    int capSeed = seed; long capReplay = oppRid; string capName = opp; int capTarget = opS;
                    rb.Pressed += () =>
                    {
                        // The dialog is closed and freed before the rematch starts;
                        // StartGhostRematch does not use it.
                        dialog.Hide(); dialog.QueueFree();
                        StartGhostRematch(capSeed, capReplay, capName, capTarget);
                    };
                    row.AddChild(rb);
                }
                list.AddChild(row);
            }
        });

        // Closing the dialog in any way frees it, which is what the IsInstanceValid check in the
        // history callback relies on.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }

    /// <summary>Startet ein Classic-Duell (Seed + Gegner-Stackform), bei dem der
    /// Gegner als Live-Geist im Nachbarfeld mitspielt; Ziel = sein Endstand.</summary>
    private void StartGhostRematch(int seed, long oppReplayId, string oppName, int targetScore)
    {
        // Static challenge fields read when the game starts: the stored seed, the classic layout,
        // a start Takt of 1, and the opponent's final score as target.
        GameManager.GlobalChallengeSeed = seed;
        GameManager.GlobalLevelLayout = LevelLayoutType.Classic;
        GameManager.GlobalChallengeStartTakt = 1;
        GameManager.GlobalChallengeTargetScore = targetScore;
        // Clears duel, live-match and earlier ghost state so nothing from a previous session
        // carries into this run; the ghost fields are filled again only if FetchGhostReplay
        // succeeds.
        GameManager.ActiveOnlineDuelCode = "";
        GameManager.ActiveOnlineDuelStake = 0;
        GameManager.ActiveLiveMatchCode = "";
        GameManager.LiveOpponentName = "";
        GameManager.ActiveGhostReplayText = "";
        GameManager.ActiveGhostName = "";
        GameManager.GlobalChallengeRotation = true;
        GameManager.GlobalChallengeSeparateQueues = false;
        GameManager.GlobalChallengeSpecialForms = false; // Geist = reine Classic-Formen
        GameManager.GlobalRebalanceOnClear = true;

        // The download is asynchronous and StartGame is emitted right after, so
        // ActiveGhostReplayText is set only when the response arrives, possibly after the game has
        // begun.
        FetchGhostReplay(oppReplayId, oppName);

        GD.Print($"👻 Geist-Revanche: Seed {seed}, Ziel {targetScore}, Gegner-Replay {oppReplayId}");
        EmitSignal(SignalName.StartGame, 3);
    }

    /// <summary>
    /// Downloads one replay by id; only an HTTP 200 reply that parses to a dictionary with a "data"
    /// key sets the ghost text and name, and any other outcome leaves them as StartGhostRematch
    /// cleared them.
    /// </summary>
    private void FetchGhostReplay(long replayId, string ghostName)
    {
        if (replayId <= 0 || !PrivacySettings.OnlineAllowed) return;
        var http = new HttpRequest();
        // After 15 seconds the request ends with a non-Success result, so nothing is stored.
        http.Timeout = 15;
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) =>
        {
            // The request node frees itself first, on every completion path.
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || code != 200) return;
            var parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            if (parsed.VariantType != Variant.Type.Dictionary) return;
            var pd = parsed.AsGodotDictionary();
            if (!pd.TryGetValue("data", out var dv)) return;
            // "data" is converted with AsString whatever its variant type is.
            GameManager.ActiveGhostReplayText = dv.AsString();
            GameManager.ActiveGhostName = ghostName;
            GD.Print($"👻 Geist geladen: {ghostName} (Replay {replayId})");
        };
        http.Request($"https://duoblock.example/api/replays.php?action=fetch&id={replayId}");
    }

    // ---------------------------------------------------------------
    // ONLINE-LOBBY: Präsenz + "Wer ist gerade online" + Herausforderungen
    // ---------------------------------------------------------------

    private void InitPresenceLobby()
    {
        // Repeated calls return here, so there is only one heartbeat timer and one
        // VisibilityChanged handler.
        if (_presenceTimer != null) return;
        // A 12-second heartbeat, which is why the lobby hint says an invite arrives within about
        // 12 seconds.
        _presenceTimer = new Timer { WaitTime = 12.0, OneShot = false, Autostart = true };
        AddChild(_presenceTimer);
        _presenceTimer.Timeout += () => PresenceBeat();
        // Erster Puls schnell, damit man sich zeitnah in der Lobby sieht.
        GetTree().CreateTimer(2.0).Timeout += () => PresenceBeat();
        // Beim Verlassen des Hauptmenüs bewusst austragen.
        VisibilityChanged += () =>
        {
            // On hiding, "bye" is posted only when online use is allowed and a voter id exists; on
            // showing again, a beat follows after 0.5 seconds.
            if (!IsVisibleInTree())
            {
                if (PrivacySettings.OnlineAllowed && (CommunityGoalManager.Instance?.VoterId ?? "") != "")
                    PresencePost(new Godot.Collections.Dictionary { ["action"] = "bye" });
            }
            else
            {
                GetTree().CreateTimer(0.5).Timeout += () => PresenceBeat();
            }
        };
    }

    /// <summary>
    /// Joins the display name and player tag: an empty display name with tag "#7" gives the
    /// translated "Spieler" followed by " #7"; Trim drops the trailing space when the tag is empty.
    /// </summary>
    private string PresenceSelfName()
    {
        // Looked up by absolute path; if the node is absent, pm is null and the fallback name is
        // used.
        var pm = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        string tag = CommunityGoalManager.Instance?.PlayerTag ?? "";
        string name = (pm?.CurrentUser?.DisplayName ?? "").Trim();
        if (name == "") name = Tr("Spieler");
        return (name + " " + tag).Trim();
    }

    /// <summary>
    /// Posts a "beat" with status "menu"; onDone is called once on each path shown: the early
    /// returns, a failed start, a bad reply, or success.
    /// </summary>
    private void PresenceBeat(Action onDone = null)
    {
        string voter = CommunityGoalManager.Instance?.VoterId ?? "";
        if (!PrivacySettings.OnlineAllowed || voter == "") { onDone?.Invoke(); return; }
        // Nicht pulsen, während ein Match (Duell/Live) läuft.
        if (!IsVisibleInTree()) { onDone?.Invoke(); return; }

        var http = new HttpRequest();
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) =>
        {
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || code != 200) { onDone?.Invoke(); return; }
            var parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            if (parsed.VariantType != Variant.Type.Dictionary) { onDone?.Invoke(); return; }
            var d = parsed.AsGodotDictionary();
            if (!d.TryGetValue("ok", out var okV) || !okV.AsBool()) { onDone?.Invoke(); return; }

            // A missing or non-array "online" field empties the list instead of keeping the
            // previous one.
            _onlineNow = d.TryGetValue("online", out var onV) && onV.VariantType == Variant.Type.Array
                ? onV.AsGodotArray()
                : new Godot.Collections.Array();
            // Redraws only while the lobby dialog is open; otherwise RefreshLobbyList returns at
            // once.
            RefreshLobbyList();

            // While _inviteDialogOpen is set, further invites are ignored, and an invite without a
            // code never opens a dialog.
            if (d.TryGetValue("invite", out var invV) && invV.VariantType == Variant.Type.Dictionary && !_inviteDialogOpen)
            {
                var inv = invV.AsGodotDictionary();
                string fromName = inv.TryGetValue("from", out var fnV) ? fnV.AsString() : "";
                string inviteCode = inv.TryGetValue("code", out var cdV) ? cdV.AsString() : "";
                if (inviteCode != "") ShowInviteDialog(fromName, inviteCode);
            }
            onDone?.Invoke();
        };

        var payload = new Godot.Collections.Dictionary
        {
            ["action"] = "beat",
            ["app_key"] = "YOUR_APP_KEY",
            ["voter"] = voter,
            ["name"] = PresenceSelfName(),
            ["status"] = "menu"
        };
        // If the request cannot be started, RequestCompleted never fires, so the node is freed and
        // onDone called here.
        if (http.Request(PresenceUrl, new[] { "Content-Type: application/json" },
            HttpClient.Method.Post, Json.Stringify(payload)) != Error.Ok)
        { http.QueueFree(); onDone?.Invoke(); }
    }

    /// <summary>
    /// Adds the app key and voter id to the caller's dictionary itself, then posts it; done gets
    /// true only when the reply is a dictionary with "ok" true, and receives that dictionary, or
    /// null when the reply is not one.
    /// </summary>
    private void PresencePost(Godot.Collections.Dictionary payload, Action<bool, Godot.Collections.Dictionary> done = null)
    {
        payload["app_key"] = "YOUR_APP_KEY";
        // With no CommunityGoalManager instance the voter is sent as an empty string.
        payload["voter"] = CommunityGoalManager.Instance?.VoterId ?? "";
        var http = new HttpRequest();
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) =>
        {
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || code != 200) { done?.Invoke(false, null); return; }
            var parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            var d = parsed.VariantType == Variant.Type.Dictionary ? parsed.AsGodotDictionary() : null;
            done?.Invoke(d != null && d.TryGetValue("ok", out var okV) && okV.AsBool(), d);
        };
        if (http.Request(PresenceUrl, new[] { "Content-Type: application/json" },
            HttpClient.Method.Post, Json.Stringify(payload)) != Error.Ok)
        { http.QueueFree(); done?.Invoke(false, null); }
    }

    /// <summary>Lobby-Dialog: wer ist gerade da, mit Stats und Herausfordern-Button.</summary>
    private void ShowLobbyDialog()
    {
        // Each call builds a new dialog; the lobby widgets are then stored in fields that
        // RefreshLobbyList fills.
        var dialog = new AcceptDialog();
        dialog.Title = Tr("🏛️ Online-Lobby");
        dialog.OkButtonText = Tr("Schließen");
        AddChild(dialog);
        StyleMenuDialog(dialog);

        var vbox = new VBoxContainer();
        vbox.CustomMinimumSize = new Vector2(460f, 0f);
        vbox.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(vbox);

        // Kept in a field so RefreshLobbyList, which also runs after every PresenceBeat, can
        // update the header of the open dialog.
        _lobbyCountLabel = new Label();
        _lobbyCountLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _lobbyCountLabel.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(1f, 0.84f, 0.42f) };
        vbox.AddChild(_lobbyCountLabel);

        var hint = new Label();
        hint.Text = Tr("Herausfordern startet ein Live-Match: gleiche Steine, gleicher Seed,\nLive-Blick aufs Gegnerfeld. Die Einladung kommt binnen ~12 Sekunden an.");
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(440f, 0f);
        hint.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.68f, 0.8f) };
        vbox.AddChild(hint);

        // Sortier- und Filterleiste.
        var filterRow = new HBoxContainer();
        filterRow.AddThemeConstantOverride("separation", 10);
        filterRow.Alignment = BoxContainer.AlignmentMode.Center;
        vbox.AddChild(filterRow);

        var srtLbl = new Label { Text = Tr("Sortieren:") };
        srtLbl.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.68f, 0.8f) };
        filterRow.AddChild(srtLbl);

        var sortOpt = new OptionButton();
        sortOpt.AddItem(Tr("Name"), 0);
        sortOpt.AddItem(Tr("Duo-Wert"), 1);
        sortOpt.AddItem(Tr("Spiele"), 2);
        sortOpt.AddItem(Tr("Abschlussquote"), 3);
        // _lobbySort and _lobbyMin5 are fields, so the choices persist when the dialog is
        // reopened; item ids 0 to 3 match the cases of the sort switch in RefreshLobbyList.
        sortOpt.Selected = _lobbySort;
        sortOpt.ItemSelected += (idx) => { _lobbySort = (int)idx; RefreshLobbyList(); };
        filterRow.AddChild(sortOpt);

        var minCheck = new CheckBox { Text = Tr("nur ≥ 5 Matches") };
        minCheck.ButtonPressed = _lobbyMin5;
        minCheck.Toggled += (on) => { _lobbyMin5 = on; RefreshLobbyList(); };
        filterRow.AddChild(minCheck);

        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(440f, 260f);
        vbox.AddChild(scroll);
        _lobbyListBox = new VBoxContainer();
        _lobbyListBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _lobbyListBox.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_lobbyListBox);

        // Solange der Dialog offen ist, die Liste zügig auffrischen.
        var refresh = new Timer { WaitTime = 5.0, OneShot = false, Autostart = true };
        // A child of the dialog, so it is freed with it; while open, beats come every 5 seconds
        // besides the 12-second menu timer.
        dialog.AddChild(refresh);
        refresh.Timeout += () => PresenceBeat();

        dialog.VisibilityChanged += () =>
        {
            // Nulling the fields makes later PresenceBeat replies skip redrawing a freed list.
            if (!dialog.Visible) { _lobbyListBox = null; _lobbyCountLabel = null; dialog.QueueFree(); }
        };

        // Draws what _onlineNow holds from the last beat at once, then asks for a fresh list that
        // redraws on arrival.
        RefreshLobbyList();
        PresenceBeat(); // frische Liste
        dialog.PopupCentered();
    }

    /// <summary>
    /// Rebuilds the lobby rows from _onlineNow, applying the optional five-match filter and the
    /// chosen sort.
    /// </summary>
    private void RefreshLobbyList()
    {
        if (_lobbyListBox == null || !GodotObject.IsInstanceValid(_lobbyListBox)) return;
        // QueueFree defers removal, so old rows stay children until the frame ends while the new
        // ones are appended after them.
        foreach (Node child in _lobbyListBox.GetChildren()) child.QueueFree();
        // Counts raw entries before the non-dictionary skip and the filter, so the header can show
        // more players than rows are listed.
        int count = _onlineNow.Count;
        if (_lobbyCountLabel != null && GodotObject.IsInstanceValid(_lobbyCountLabel))
            _lobbyCountLabel.Text = count == 0
                ? Tr("Gerade ist niemand online.")
                : string.Format(Tr("Gerade online: {0}"), count);

        if (count == 0)
        {
            var none = new Label();
            none.Text = Tr("Schau später wieder rein - oder erstelle ein Live-Match\nund schick den Code direkt an einen Freund.");
            none.HorizontalAlignment = HorizontalAlignment.Center;
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            none.CustomMinimumSize = new Vector2(420f, 0f);
            none.LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.62f, 0.68f, 0.8f) };
            _lobbyListBox.AddChild(none);
            return;
        }

        var entries = new List<Godot.Collections.Dictionary>();
        foreach (var ev in _onlineNow)
            if (ev.VariantType == Variant.Type.Dictionary) entries.Add(ev.AsGodotDictionary());
        if (_lobbyMin5)
            entries.RemoveAll(d => DictNum(d, "total", 0) < 5);
        // Numeric sorts are descending, comparing b to a; a missing duo or fin_pct counts as -1
        // and sorts last, so duo values 80, missing and 55 end up as 80, 55, missing.
        entries.Sort((a, b) =>
        {
            switch (_lobbySort)
            {
                case 1: return DictNum(b, "duo", -1).CompareTo(DictNum(a, "duo", -1));
                case 2: return DictNum(b, "total", 0).CompareTo(DictNum(a, "total", 0));
                case 3: return DictNum(b, "fin_pct", -1).CompareTo(DictNum(a, "fin_pct", -1));
                // Sort item 0 and any other value order by name, ascending and ignoring case.
                default: return string.Compare(DictName(a), DictName(b), StringComparison.OrdinalIgnoreCase);
            }
        });
        foreach (var p in entries)
        {
            string pVoter = p.TryGetValue("voter", out var pvV) ? pvV.AsString() : "";
            string pName = DictName(p);
            string pStatus = p.TryGetValue("status", out var stV) ? stV.AsString() : "menu";
            int wins = DictNum(p, "wins", 0);
            int losses = DictNum(p, "losses", 0);
            int total = DictNum(p, "total", 0);
            int pct = DictNum(p, "fin_pct", -1);
            int duoVal = DictNum(p, "duo", -1);

            var card = new VBoxContainer();
            card.AddThemeConstantOverride("separation", 1);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);

            string mark = pStatus == "playing" ? "🎮 " : "🟢 ";
            var nameLbl = new Label();
            nameLbl.Text = mark + pName;
            nameLbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nameLbl.LabelSettings = new LabelSettings { FontSize = 15, FontColor = new Color(0.9f, 0.93f, 1f) };
            row.AddChild(nameLbl);

            var challengeButton = new Button();
            challengeButton.Text = Tr("⚔️ Herausfordern");
            challengeButton.CustomMinimumSize = new Vector2(150f, 34f);
            // Copied for the lambda so each button challenges its own row's player.
            string targetVoter = pVoter;
            string targetName = pName;
            // The button itself is passed on so SendLobbyChallenge can disable and relabel it.
            challengeButton.Pressed += () => SendLobbyChallenge(targetVoter, targetName, challengeButton);
            row.AddChild(challengeButton);

            card.AddChild(row);

            // Stats: Siege/Niederlagen, Abschlussquote erst ab 5 Matches,
            // dazu der Duo-Wert, falls vorhanden.
            var stats = new Label();
            string info;
            // With 3 wins, 1 loss and total 4 the text reads "3S 1N · erst 4 Matches"; fin_pct
            // appears only from 5 matches on.
            if (total == 0) info = Tr("noch keine Live-Matches");
            else if (total < 5) info = string.Format(Tr("{0}S {1}N · erst {2} Matches"), wins, losses, total);
            else info = string.Format(Tr("{0}S {1}N · {2} % beendet"), wins, losses, pct);
            // A duo value of -1, also the default when missing, adds nothing.
            if (duoVal >= 0)
                info += string.Format(Tr(" · Duo Ø {0}"), duoVal);
            // Leading spaces indent the stats line under the name.
            stats.Text = "     " + info;
            stats.LabelSettings = new LabelSettings { FontSize = 11, FontColor = new Color(0.62f, 0.68f, 0.8f) };
            card.AddChild(stats);

            _lobbyListBox.AddChild(card);
        }
    }

    /// <summary>
    /// Creates a live match, then asks the presence server to deliver an invite with its code to
    /// the target; only a delivered invite closes the lobby and opens the live-match lobby.
    /// </summary>
    private void SendLobbyChallenge(string targetVoter, string targetName, Button sourceButton)
    {
        if (GodotObject.IsInstanceValid(sourceButton))
        {
            // Disabled at once so repeated clicks do not create several matches while the request
            // runs.
            sourceButton.Disabled = true;
            sourceButton.Text = Tr("Erstelle Match...");
        }

        LiveMatchManager.Instance?.CreateMatch((ok, d) =>
        {
            // A failed creation re-enables the button with its original text.
            if (!ok || d == null)
            {
                if (GodotObject.IsInstanceValid(sourceButton))
                {
                    sourceButton.Disabled = false;
                    sourceButton.Text = Tr("⚔️ Herausfordern");
                }
                return;
            }

            // Reads by indexer, expecting the reply to hold both "code" and "seed".
            string code = d["code"].AsString();
            int seed = (int)d["seed"].AsDouble();
            PresencePost(new Godot.Collections.Dictionary
            {
                ["action"] = "invite",
                ["target"] = targetVoter,
                ["name"] = PresenceSelfName(),
                ["code"] = code
            }, (invOk, invD) =>
            {
                // Anything short of "delivered" true counts as failure: the created match is
                // forgotten, the button stays disabled with the in-game text, and a beat refreshes
                // the list.
                if (!(invOk && invD != null && invD.TryGetValue("delivered", out var dV) && dV.AsBool()))
                {
                    LiveMatchManager.Instance?.ForgetActiveMatch();
                    if (GodotObject.IsInstanceValid(sourceButton))
                    {
                        sourceButton.Disabled = true;
                        sourceButton.Text = Tr("Gerade im Spiel");
                    }
                    PresenceBeat();
                    return;
                }

                // Finds lobby dialogs among this node's children by their translated title and
                // frees them before the live-match lobby opens.
                foreach (Node child in GetChildren())
                    if (child is AcceptDialog ad && ad.Title == Tr("🏛️ Online-Lobby")) ad.QueueFree();
                ShowLiveMatchLobby(code, seed, true);
            });
        });
    }
}
