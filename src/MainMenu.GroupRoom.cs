/*
 * Builds the group-room flow of the main menu: a hub dialog to create or join a room, a lobby that
 * polls the room server, and the handoff into a local run that uses the room's shared seed. Create
 * and join both post through RoomPost, and on success they open the lobby with the "room"
 * dictionary from the reply. The lobby polls the room state every 1.5 s and redraws its players,
 * status and chat. The first time a poll reports "running", StartRoomGame copies the rules into
 * static GameManager fields, remembers the code and emits StartGame. CheckOpenRoom uses that
 * remembered code to rejoin after a restart. The two TournamentPost overloads post JSON to
 * TournamentApiUrl, one with a callback and one as an awaitable Task.
 */
using Godot;
using Godot.Collections;
using System.Text;
using System.Text.Json;
using System;
using System.Linq;
using System.Collections.Generic;

public partial class MainMenu : Control
{
    // =====================================================================
    // 🏟️ RAUM-MATCH (0.479): Gruppen bis 16 Spieler, gleicher Seed.
    // Host erstellt → 5-Stelligen Code teilen → alle tetrisen parallel →
    // es läuft bis ALLE durch sind, dann zählt der Score. Gewinner-
    // Gutschrift: die Linien aller werden auf den Sieger umgebucht.
    // =====================================================================

    private void ShowRoomHubDialog() {
        // The hub dialog owns every control below, and the handler at the end frees it as soon as
        // it is hidden.
        var dialog = new AcceptDialog { Title = Tr("Gruppen-Raum"), OkButtonText = Tr("Schließen") };
        StyleMenuDialog(dialog);
        AddChild(dialog);
        var root = new VBoxContainer();
        root.CustomMinimumSize = new Vector2(460, 0);
        root.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(root);

        root.AddChild(MakeWrapLabel(Tr("Alle spielen gleichzeitig dieselben Steine. Es läuft, bis ALLE durch sind — dann zählt der Score. Der Sieger bekommt die Linien aller Teilnehmer fürs Community-Ziel gutgeschrieben."),
            430, 12, new Color(0.7f, 0.76f, 0.86f)));

        var createHead = new Label { Text = Tr("Neuen Raum erstellen") };
        createHead.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
        root.AddChild(createHead);
        var rules = new GridContainer { Columns = 2 };
        rules.AddThemeConstantOverride("h_separation", 12);
        rules.AddThemeConstantOverride("v_separation", 6);
        root.AddChild(rules);
        rules.AddChild(new Label { Text = Tr("Spieler (max.)") });
        // Player limit is 2 to 16, default 8, and the value is cast to int before it goes into the
        // create payload.
        var maxSpin = new SpinBox { MinValue = 2, MaxValue = 16, Value = 8, CustomMinimumSize = new Vector2(110, 0) };
        rules.AddChild(maxSpin);
        rules.AddChild(new Label { Text = Tr("Spielzeit") });
        var timeChoice = new OptionButton { CustomMinimumSize = new Vector2(200, 0) };
        // Item ids are minutes and become time_limit_min. Id 0 means no time limit, so the match
        // runs until every player has finished.
        timeChoice.AddItem(Tr("Bis alle durch sind"), 0);
        timeChoice.AddItem(Tr("2 Minuten"), 2);
        timeChoice.AddItem(Tr("3 Minuten"), 3);
        timeChoice.AddItem(Tr("5 Minuten"), 5);
        timeChoice.AddItem(Tr("10 Minuten"), 10);
        // Selected is an item index, not an id. Index 3 is "5 Minuten", so by default
        // GetSelectedId returns 5.
        timeChoice.Selected = 3;
        rules.AddChild(timeChoice);
        rules.AddChild(new Label { Text = Tr("Start-Takt") });
        var taktSpin = new SpinBox { MinValue = 1, MaxValue = 10, Value = 1, CustomMinimumSize = new Vector2(110, 0) };
        rules.AddChild(taktSpin);
        var createButton = new Button { Text = Tr("Raum erstellen"), CustomMinimumSize = new Vector2(300, 44), ThemeTypeVariation = "PrimaryButton" };
        var centerButton = new CenterContainer();
        centerButton.AddChild(createButton);
        root.AddChild(centerButton);

        root.AddChild(new HSeparator());
        var joinHead = new Label { Text = Tr("Oder Raum-Code eingeben") };
        joinHead.AddThemeColorOverride("font_color", new Color(0.55f, 0.8f, 1f));
        root.AddChild(joinHead);
        var codeRow = new HBoxContainer();
        codeRow.AddThemeConstantOverride("separation", 8);
        root.AddChild(codeRow);
        var codeEdit = new LineEdit { PlaceholderText = Tr("z. B. QK7PM"), MaxLength = 8, CustomMinimumSize = new Vector2(180, 40) };
        codeRow.AddChild(codeEdit);
        var joinButton = new Button { Text = Tr("Beitreten"), CustomMinimumSize = new Vector2(130, 40) };
        codeRow.AddChild(joinButton);

        var statusLabel = MakeWrapLabel("", 430, 12, new Color(1f, 0.6f, 0.5f));
        root.AddChild(statusLabel);

        createButton.Pressed += () => {
            // The button is disabled against double submits. It is re-enabled only on failure,
            // because on success the dialog closes.
            createButton.Disabled = true;
            statusLabel.Text = Tr("Erstelle Raum ...");
            var payload = new Godot.Collections.Dictionary {
                ["action"] = "create",
                ["name"] = LiveMatchManager.Instance?.PlayerDisplayName() ?? "Spieler",
                ["max_players"] = (int)maxSpin.Value,
                ["rules"] = new Godot.Collections.Dictionary {
                    ["time_limit_min"] = timeChoice.GetSelectedId(),
                        ["start_takt"] = (int)taktSpin.Value
                }
            };
            // RoomAddMyStats extends the payload before it is posted, so the same payload object
            // also carries the local player's data.
            RoomAddMyStats(payload);
            RoomPost(payload, (ok, data) => {
                if (!ok || !RoomOk(data)) {
                    createButton.Disabled = false;
                    statusLabel.Text = Tr("Server nicht erreichbar — gleich nochmal versuchen.");
                    return;
                }
                // The dialog may already have been closed and queued for freeing while the request
                // was pending, so it is validated before use.
                if (GodotObject.IsInstanceValid(dialog)) { dialog.Hide(); dialog.QueueFree(); }
                ShowRoomLobbyDialog(data["room"].AsGodotDictionary());
            });
        };
        joinButton.Pressed += () => {
            // Input is trimmed and uppercased, so " qk7pm" becomes "QK7PM".
            string digit = codeEdit.Text.Trim().ToUpperInvariant();
            // Codes shorter than four characters are rejected locally. MaxLength 8 bounds the
            // upper end.
            if (digit.Length < 4) { statusLabel.Text = Tr("Bitte den 5-stelligen Code eingeben."); return; }
            joinButton.Disabled = true;
            statusLabel.Text = Tr("Trete bei ...");
            var payload = new Godot.Collections.Dictionary {
                ["action"] = "join", ["code"] = digit,
                ["name"] = LiveMatchManager.Instance?.PlayerDisplayName() ?? "Spieler"
            };
            RoomAddMyStats(payload);
            RoomPost(payload, (ok, data) => {
                // Unlike create, join re-enables its button on both outcomes.
                joinButton.Disabled = false;
                if (!ok || !RoomOk(data)) {
                    // data can be null when the request itself failed. The error text then stays
                    // empty and falls through to the generic message.
                    string err = data != null && data.ContainsKey("error") ? data["error"].AsString() : "";
                    statusLabel.Text = err switch {
                        "not found" => Tr("Kein Raum mit diesem Code gefunden."),
                        "full" => Tr("Dieser Raum ist schon voll."),
                        "already running" => Tr("Dieser Raum spielt bereits."),
                        _ => Tr("Beitritt fehlgeschlagen — Code prüfen.")
                    };
                    return;
                }
                if (GodotObject.IsInstanceValid(dialog)) { dialog.Hide(); dialog.QueueFree(); }
                ShowRoomLobbyDialog(data["room"].AsGodotDictionary());
            });
        };
        // Closing with OK or the window button hides the dialog, and that frees it.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }

    private void ShowRoomLobbyDialog(Godot.Collections.Dictionary room) {
        string code = room["code"].AsString();
        string myVoter = CommunityGoalManager.Instance?.VoterId ?? "";
        // The host is found by comparing host_voter with the local VoterId. Without a
        // CommunityGoalManager, myVoter is empty and the comparison decides host status.
        bool isHost = room["host_voter"].AsString() == myVoter;
        var rules = room["rules"].AsGodotDictionary();

        var dialog = new AcceptDialog { Title = Tr("Raum-Lobby"), OkButtonText = Tr("Verlassen") };
        StyleMenuDialog(dialog);
        AddChild(dialog);
        var root = new VBoxContainer();
        root.CustomMinimumSize = new Vector2(440, 0);
        root.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(root);

        var codeLabel = new Label { Text = code, HorizontalAlignment = HorizontalAlignment.Center };
        codeLabel.AddThemeFontSizeOverride("font_size", 40);
        codeLabel.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
        root.AddChild(codeLabel);
        var copyButton = new Button { Text = Tr("Code kopieren"), CustomMinimumSize = new Vector2(180, 34) };
        var copyRow = new CenterContainer();
        copyRow.AddChild(copyButton);
        root.AddChild(copyRow);
        copyButton.Pressed += () => {
            DisplayServer.ClipboardSet(code);
            copyButton.Text = Tr("Kopiert!");
        };

        // A limit of 0 shows "until all are through". For example, limit 3 and takt 1 give
        // "Spielzeit 3 Min · Start-Takt 1".
        int limitMin = RoomVal(rules, "time_limit_min", 0).AsInt32();
        string rulesText = (limitMin > 0 ? string.Format(Tr("Spielzeit {0} Min"), limitMin) : Tr("Bis alle durch sind"))
            + string.Format(Tr(" · Start-Takt {0}"), RoomVal(rules, "start_takt", 1).AsInt32())
            + (RoomVal(rules, "special_forms", false).AsBool() ? Tr(" · Sonderformen") : "");
        root.AddChild(MakeWrapLabel(rulesText, 420, 12, new Color(0.7f, 0.76f, 0.86f)));

        var playersBox = new VBoxContainer();
        playersBox.AddThemeConstantOverride("separation", 2);
        root.AddChild(playersBox);
        root.AddChild(new HSeparator());

        // Lobby-Chat
        var chatScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 118), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var chatBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        chatBox.AddThemeConstantOverride("separation", 1);
        chatScroll.AddChild(chatBox);
        root.AddChild(chatScroll);
        var chatRow = new HBoxContainer();
        chatRow.AddThemeConstantOverride("separation", 6);
        root.AddChild(chatRow);
        var chatEdit = new LineEdit { PlaceholderText = Tr("Nachricht ..."), MaxLength = 200, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        chatRow.AddChild(chatEdit);
        var chatSend = new Button { Text = Tr("Senden"), CustomMinimumSize = new Vector2(90, 36) };
        chatRow.AddChild(chatSend);

        var statusLabel = MakeWrapLabel(Tr("Warte auf Mitspieler ..."), 420, 13, new Color(0.55f, 0.8f, 1f));
        root.AddChild(statusLabel);
        // The chat is sent and drawn by RoomLobbyState.SendChat, the waiting room's chat, on this lobby's fields.
        var lobbyChat = new RoomLobbyState { menu = this, code = code, myVoter = myVoter, chatBox = chatBox, chatScroll = chatScroll, chatEdit = chatEdit };
        void SendLobbyChat() => lobbyChat.SendChat();
        chatSend.Pressed += SendLobbyChat;
        chatEdit.TextSubmitted += (_) => SendLobbyChat();

        // startButton stays null for non-hosts. Both refresh and the Pressed hookup below check
        // for null.
        Button startButton = null;
        if (isHost) {
            startButton = new Button { Text = Tr("Los geht's!"), CustomMinimumSize = new Vector2(300, 46), ThemeTypeVariation = "PrimaryButton", Disabled = true };
            var startRow = new CenterContainer();
            startRow.AddChild(startButton);
            root.AddChild(startRow);
        }

        // The closures below share these locals. started guarantees StartRoomGame runs at most
        // once per lobby, and localDeadlineMs > 0 marks a pending close.
        bool started = false;
        long localDeadlineMs = 0;
        // Seed and rules come from the room passed in and are not re-read from later polls.
        int seed = (int)room["seed"].AsInt64();

        System.Action<Godot.Collections.Dictionary> refresh = (rm) => {
            // The player list is rebuilt on every refresh. QueueFree removes the old labels at the
            // end of the frame.
            foreach (var child in playersBox.GetChildren()) child.QueueFree();
            var plist = rm["players"].AsGodotArray();
            foreach (Variant pv in plist) {
                var p = pv.AsGodotDictionary();
                bool host = p["voter"].AsString() == rm["host_voter"].AsString();
                // Score is appended only when a player entry has a "score" key.
                string scoreTxt = p.ContainsKey("score") ? "   " + Tr("Score") + " " + RoomVal(p, "score", 0).AsInt32() : "";
                string dep = RoomGuild.Shorten(RoomVal(p, "guild_id", "").AsString(), RoomVal(p, "guild_name", "").AsString());
                string depTxt = string.IsNullOrEmpty(dep) ? "" : "  ·  " + dep;
                var line = MakeWrapLabel((host ? "👑 " : "👤 ") + p["name"].AsString() + depTxt + scoreTxt,
                    420, 14, host ? new Color(1f, 0.84f, 0.42f) : new Color(0.85f, 0.8f, 1f));
                playersBox.AddChild(line);
            }
            bool running = rm["state"].AsString() == "running";
            statusLabel.Text = running
                ? Tr("Los! Alle spielen den selben Seed gleichzeitig.")
                : string.Format(Tr("{0} / {1} Spieler · Wartet auf alle Aufstehenden ..."), plist.Count, rm["max_players"].AsInt32());
            if (startButton != null) {
                // Starting needs the host, a room that is not running, and every player's "ready"
                // flag present and true.
                bool canStart = isHost && !running && plist.Count >= 1
                    && plist.All(pv => pv.AsGodotDictionary().ContainsKey("ready") && pv.AsGodotDictionary()["ready"].AsBool());
                startButton.Disabled = !canStart;
            }
            // On the first "running" state the game starts and a deadline 3000 ms ahead is set,
            // which the tick timer turns into closing the lobby.
            if (running && !started) {
                started = true;
                localDeadlineMs = (long)Time.GetTicksMsec() + 3000;
                StartRoomGame(code, seed, rules);
            }
        };
        refresh(room);

        // Polls every 1.5 s. The poll timer is stopped when the dialog is hidden.
        var pollTimer = new Timer { WaitTime = 1.5, Autostart = true };
        dialog.AddChild(pollTimer);
        pollTimer.Timeout += () => {
            if (!GodotObject.IsInstanceValid(dialog)) return;
            RoomPost(new Godot.Collections.Dictionary { ["action"] = "state", ["code"] = code }, (ok, data) => {
                // The dialog is re-checked inside the callback because it may have been freed
                // while the request was in flight.
                if (ok && RoomOk(data) && GodotObject.IsInstanceValid(dialog)) refresh(data["room"].AsGodotDictionary());
                // Chat is redrawn only when the reply includes a "chat" entry, and only after the
                // same success checks as the refresh.
                if (ok && RoomOk(data) && GodotObject.IsInstanceValid(dialog) && data.ContainsKey("chat")) lobbyChat.RenderChat(data["chat"]);
            });
        };
        // Every 0.25 s the deadline is checked, so the lobby closes about 3.0 to 3.25 s after the
        // start is seen.
        var tickTimer = new Timer { WaitTime = 0.25, Autostart = true };
        dialog.AddChild(tickTimer);
        tickTimer.Timeout += () => {
            if (!GodotObject.IsInstanceValid(dialog)) return;
            if (localDeadlineMs > 0 && (long)Time.GetTicksMsec() >= localDeadlineMs) {
                // The deadline is cleared before the call, so FinishRoomMatch fires once.
                localDeadlineMs = 0;
                FinishRoomMatch(code);
            }
        };
        if (startButton != null) startButton.Pressed += () => {
            startButton.Disabled = true;
            RoomPost(new Godot.Collections.Dictionary { ["action"] = "go", ["code"] = code }, (ok, data) => {
                // A "wait" error is not reported and the button stays disabled. The next poll's
                // refresh re-evaluates whether it can be pressed.
                if (!ok || !RoomOk(data) && data["error"].AsString() != "wait") {
                    statusLabel.Text = Tr("Los-Signal fehlgeschlagen — noch mal versuchen.");
                    startButton.Disabled = false;
                }
            });
        };
        // Once the run is under way the lobby closes; its poll and tick timers go with it.
        void FinishRoomMatch(string roomCode) {
            GD.Print($"🏟️ Raum-Match {roomCode} läuft — Lobby geschlossen");
            if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
        }
        dialog.VisibilityChanged += () => {
            // Only the poll timer is stopped here. The tick timer goes away with the dialog when
            // it is freed.
            if (!dialog.Visible && GodotObject.IsInstanceValid(pollTimer)) pollTimer.Stop();
        };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }

    private void StartRoomGame(string code, int seed, Godot.Collections.Dictionary rules) {
        // These statics are the handoff to the game. Duel, live, ghost and target fields are reset
        // so another mode's settings do not carry into the room run.
        GameManager.GlobalChallengeSeed = seed;
        GameManager.GlobalLevelLayout = LevelLayoutType.Classic;
        GameManager.GlobalChallengeStartTakt = RoomVal(rules, "start_takt", 1).AsInt32();
        GameManager.GlobalChallengeTargetScore = 0;
        GameManager.ActiveOnlineDuelCode = "";
        GameManager.ActiveOnlineDuelStake = 0;
        GameManager.ActiveLiveMatchCode = "";
        GameManager.LiveOpponentName = "";
        GameManager.ActiveGhostReplayText = "";
        GameManager.ActiveGhostName = "";
        GameManager.ActiveRoomCode = code;
        // The time limit is copied separately from the seed, so a rejoin through CheckOpenRoom
        // restores it from the server's rules.
        GameManager.ActiveRoomTimeLimitMin = RoomVal(rules, "time_limit_min", 0).AsInt32();
        GameManager.GlobalChallengeRotation = true;
        GameManager.GlobalChallengeSeparateQueues = false;
        GameManager.GlobalChallengeSpecialForms = RoomVal(rules, "special_forms", false).AsBool();
        GameManager.GlobalRebalanceOnClear = true;
        // The code is remembered so that CheckOpenRoom can rejoin this room after a restart.
        RoomMemory.Remember(code);
        LiveMatchManager.Instance?.ResetOpsStream();
        GD.Print($"🏟️ Raum-Match startet: {code}, Seed {seed}, Regeln {Json.Stringify(rules)}");
        // The signal goes out last, after every global above is set.
        EmitSignal(SignalName.StartGame, 3);
    }

    // Wiedereinstieg nach Absturz/Neustart: läuft der gemerkte Raum noch,
    // hängt sich der Spieler automatisch wieder mit.
    private void CheckOpenRoom() {
        string code = RoomMemory.Recall();
        // Nothing happens without a remembered code or when online play is not allowed.
        if (string.IsNullOrEmpty(code) || !PrivacySettings.OnlineAllowed) return;
        RoomPost(new Godot.Collections.Dictionary { ["action"] = "state", ["code"] = code }, (ok, data) => {
            if (!ok || !RoomOk(data)) return;
            var rm = data["room"].AsGodotDictionary();
            // "running" rejoins the game directly, "lobby" reopens the lobby, and any other state
            // drops the remembered code.
            switch (rm["state"].AsString()) {
                case "running":
                    StartRoomGame(code, (int)rm["seed"].AsInt64(), rm["rules"].AsGodotDictionary());
                    break;
                case "lobby":
                    ShowRoomLobbyDialog(rm);
                    break;
                default:
                    RoomMemory.Forget();
                    break;
            }
        });
    }

    /// <summary>
    /// Each call makes a one-shot HttpRequest node. It is freed in the completion handler, or right
    /// away if the request cannot start.
    /// </summary>
    private void TournamentPost(Godot.Collections.Dictionary payload, Action<bool, Godot.Collections.Dictionary> done) {
        // The caller's payload is changed in place by adding app_key and voter.
        payload["app_key"] = "YOUR_APP_KEY";
        payload["voter"] = CommunityGoalManager.Instance?.VoterId ?? "";
        var http = new HttpRequest { Timeout = 10.0 };
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) => {
            http.QueueFree();
            // A transport failure or any status other than 200 gives done(false, null).
            if (result != (long)HttpRequest.Result.Success || code != 200) {
                done(false, null);
                return;
            }
            var data = Json.ParseString(Encoding.UTF8.GetString(body));
            // The first argument is false when the body does not parse as a JSON object.
            done(data.VariantType == Variant.Type.Dictionary, data.AsGodotDictionary());
        };
        var error = http.Request(TournamentApiUrl, new[] { "Content-Type: application/json" },
            HttpClient.Method.Post, Json.Stringify(payload));
        // When Request fails to start, RequestCompleted never fires, so the node is freed and done
        // is called here.
        if (error != Error.Ok) {
            http.QueueFree();
            done(false, null);
        }
    }

    /// <summary>
    /// The awaitable form of TournamentPost for the hub and board: it returns the server's reply
    /// and always adds "res" = {status: HTTP code} (0 when no answer came), so callers can tell a
    /// paused service (503) from other failures.
    /// </summary>
    private System.Threading.Tasks.Task<Godot.Collections.Dictionary> TournamentPost(Godot.Collections.Dictionary payload) {
        payload["app_key"] = "YOUR_APP_KEY";
        payload["voter"] = CommunityGoalManager.Instance?.VoterId ?? "";
        var reply = new System.Threading.Tasks.TaskCompletionSource<Godot.Collections.Dictionary>();
        var http = new HttpRequest { Timeout = 10.0 };
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) => {
            http.QueueFree();
            // Starts as an empty dictionary, so callers always get a dictionary even on failure or
            // a non-object body.
            var data = new Godot.Collections.Dictionary();
            if (result == (long)HttpRequest.Result.Success && code == 200) {
                var parsed = Json.ParseString(Encoding.UTF8.GetString(body));
                if (parsed.VariantType == Variant.Type.Dictionary) data = parsed.AsGodotDictionary();
            }
            // The HTTP code is recorded whatever the outcome, for example 503 with an otherwise
            // empty dictionary.
            data["res"] = new Godot.Collections.Dictionary { ["status"] = code };
            reply.SetResult(data);
        };
        if (http.Request(TournamentApiUrl, new[] { "Content-Type: application/json" },
                HttpClient.Method.Post, Json.Stringify(payload)) != Error.Ok) {
            http.QueueFree();
            // A request that never started resolves right away with status 0 and no other keys.
            reply.SetResult(new Godot.Collections.Dictionary { ["res"] = new Godot.Collections.Dictionary { ["status"] = 0 } });
        }
        return reply.Task;
    }
}
