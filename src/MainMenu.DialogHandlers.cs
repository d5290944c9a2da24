/*
 * Builds and drives several of the main menu's dialogs. These are a community replay browser, an
 * incoming match invite, a daily challenge start screen, a custom challenge setup and a
 * multiplayer room lobby. Each handler class holds references to its dialog's controls and to the
 * owning MainMenu, and its methods run as button, signal, timer or HTTP callbacks. Results go back
 * to the menu through its helpers, through signals such as StartGame and PlayReplayRequested, or
 * through static GameManager settings. Most views are rebuilt by freeing every child and adding
 * fresh controls, so each render shows only the latest data.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class MainMenu : Control
{
    private sealed partial class CommunityReplaysDialogState
    {
        /// <summary>
        /// Rebuilds the replay list from the cached entries on every call, so sorting, filtering
        /// and each fresh server list all go through the same path. The entries list itself is
        /// never reordered or filtered; a copy is.
        /// </summary>
        internal void Render()
        {
            // QueueFree removes the old rows only at the end of the frame, but they are detached
            // from the layout as new rows are added, so old and new rows never mix.
            foreach (Node child in list.GetChildren()) child.QueueFree();
            string filter = filterInput.Text.Trim().ToLowerInvariant();
            var shownEntries = new List<Godot.Collections.Dictionary>(entries);
            // Matching is case-insensitive and by substring. An entry with no name compares as an
            // empty string, so any non-empty filter hides it.
            if (filter.Length > 0)
                shownEntries.RemoveAll(e =>
                    !(e.TryGetValue("name", out var n) ? n.AsString() : "").ToLowerInvariant().Contains(filter));
            // All three orders are descending. Option 1 sorts by score, option 2 by duo, and
            // anything else by id, so the highest id comes first.
            switch (sortSelect.Selected)
            {
                case 1:
                    shownEntries.Sort((a, b) => ReplayEntryNum(b, "score").CompareTo(ReplayEntryNum(a, "score")));
                    break;
                case 2:
                    shownEntries.Sort((a, b) => ReplayEntryNum(b, "duo").CompareTo(ReplayEntryNum(a, "duo")));
                    break;
                default:
                    shownEntries.Sort((a, b) => ReplayEntryNum(b, "id").CompareTo(ReplayEntryNum(a, "id")));
                    break;
            }
            // The first branch only applies when a filter removed every entry, so an empty server
            // list gets the invitation text instead of the no-match text.
            if (shownEntries.Count == 0 && entries.Count > 0)
                statusLabel.Text = menu.Tr("Kein Treffer für diesen Filter.");
            else if (entries.Count == 0)
                statusLabel.Text = menu.Tr("Noch keine geteilten Läufe — sei die/der Erste! (🌐 Teilen im Replay-Dialog)");
            else
                statusLabel.Text = "";
            foreach (var entry in shownEntries)
            {
                long id = ReplayEntryNum(entry, "id");
                string name = entry.TryGetValue("name", out var nv) ? nv.AsString() : "?";
                string mode = entry.TryGetValue("mode", out var mv) ? mv.AsString() : "";
                long score = ReplayEntryNum(entry, "score");
                long duo = ReplayEntryNum(entry, "duo");
                string version = entry.TryGetValue("version", out var vv) ? vv.AsString() : "";
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                list.AddChild(row);
                // For example, name "Kim", mode "Classic", score 12345 and duo 3 render as "Kim —
                // Classic, 12,345 P., 💠3" (the thousands separator follows the current culture). A
                // duo of 0 or less omits the diamond part.
                string text = $"{name} — {mode}, {score:N0} P." + (duo > 0 ? $", 💠{duo}" : "");
                // A warning marker is appended only when the entry carries a version and it
                // differs from the hard-coded one; entries without a version get no marker.
                if (version != "0.1.23-alpha" && !string.IsNullOrEmpty(version))
                    text += "  ⚠\uFE0Fv" + version;
                var info = MakeWrapLabel(text, 360f, 13, null);
                info.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                row.AddChild(info);
                var watchBtn = new Button();
                watchBtn.Text = menu.Tr("▶ Ansehen");
                watchBtn.CustomMinimumSize = new Vector2(104, 32);
                long fetchId = id;
                // The fetching flag allows only one replay download at a time. Any further watch
                // or duel press is ignored until OnRequestCompleted clears it.
                watchBtn.Pressed += () =>
                {
                    if (fetching) return;
                    fetching = true;
                    // duelAfterFetch tells OnRequestCompleted whether the downloaded replay is
                    // played back or turned into a duel.
                    duelAfterFetch = false;
                    statusLabel.Text = menu.Tr("Lade Replay...");
                    http.Request($"https://community.example/api/replays.php?action=fetch&id={fetchId}", null, HttpClient.Method.Get, "");
                };
                row.AddChild(watchBtn);
                var duelBtn = new Button();
                duelBtn.Text = "⚔\uFE0F";
                duelBtn.TooltipText = menu.Tr("Nachspielen: exakt dieselben Steine, schlag die Punktzahl dieses Laufs!");
                duelBtn.CustomMinimumSize = new Vector2(40, 32);
                string ghostName = name;
                // Sends the same fetch as the watch button but marks it as a duel. It also
                // remembers this row's name so it can be shown as the ghost opponent.
                duelBtn.Pressed += () =>
                {
                    if (fetching) return;
                    fetching = true;
                    duelAfterFetch = true;
                    duelGhostName = ghostName;
                    statusLabel.Text = menu.Tr("Lade Replay...");
                    http.Request($"https://community.example/api/replays.php?action=fetch&id={fetchId}", null, HttpClient.Method.Get, "");
                };
                row.AddChild(duelBtn);
            }
        }

        internal void OnSortSelected(long index)
        {
            Render();
        }

        internal void OnFilterChanged(string text)
        {
            Render();
        }

        /// <summary>
        /// Handles two kinds of reply on the same HTTP node. A response with "data" while a fetch
        /// is pending is a single replay; anything else is read as the list of entries.
        /// </summary>
        internal void OnRequestCompleted(long result, long code, string[] headers, byte[] body)
        {
            // A transport error or any non-200 status clears fetching, so the user can press a
            // button again after the error message.
            if (result != 0 || code != 200)
            {
                statusLabel.Text = menu.Tr("Community-Replays derzeit nicht erreichbar.");
                fetching = false;
                return;
            }
            var parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            // A body that is not a JSON object is dropped silently, apart from releasing the fetch
            // lock.
            if (parsed.VariantType != Variant.Type.Dictionary)
            {
                fetching = false;
                return;
            }
            var d = parsed.AsGodotDictionary();
            // If fetching is set but the reply has no "data", control falls to the list branch and
            // fetching stays true.
            if (fetching && d.TryGetValue("data", out var data))
            {
                fetching = false;
                // The replay is written to one fixed file, so each download overwrites the
                // previous community replay.
                DirAccess.MakeDirRecursiveAbsolute("user://replays_v2");
                string path = "user://replays_v2/_community.duoreplay";
                using (var f = FileAccess.Open(path, FileAccess.ModeFlags.Write))
                {
                    if (f != null)
                    {
                        f.StoreString(data.AsString());
                        // The file is flushed before it is read back by TryBuildDuelCodeFromReplay
                        // or handed on by path, so the reader sees the full text.
                        f.Flush();
                        if (duelAfterFetch)
                        {
                            string duelCode = TryBuildDuelCodeFromReplay(path);
                            // A null duel code leaves the dialog open with an explanation. The
                            // file has still been written and fetching is already cleared.
                            if (duelCode == null)
                            {
                                statusLabel.Text = menu.Tr("Dieses Replay trägt noch nicht alle Duell-Daten (zu altes Format).");
                                return;
                            }
                            // Ghost data is set before JoinChallenge so the joined game can find
                            // the replay text and name.
                            GameManager.ActiveGhostReplayText = data.AsString();
                            GameManager.ActiveGhostName = duelGhostName;
                            dialog.Hide();
                            menu.JoinChallenge(duelCode);
                            return;
                        }
                        dialog.Hide();
                        menu.EmitSignal(MainMenu.SignalName.PlayReplayRequested, path);
                    }
                }
            }
            else
            {
                // A reply without a "replays" array leaves the current list and view unchanged.
                if (!d.TryGetValue("replays", out var replays) || replays.VariantType != Variant.Type.Array) return;
                entries.Clear();
                foreach (Variant rv in replays.AsGodotArray())
                    entries.Add(rv.AsGodotDictionary());
                Render();
            }
        }

        internal void OnDialogVisibilityChanged()
        {
            // Hiding the dialog in any way, including closing it, frees it, so this state object
            // must not touch the dialog afterwards.
            if (!dialog.Visible) dialog.QueueFree();
        }
    }

    /// <summary>
    /// Handles the accept and decline choices of an incoming match invitation. It also resets the
    /// menu's flag that one invite dialog is already open.
    /// </summary>
    private sealed class InviteDialogHandler
    {
        public MainMenu menu;
        public string code;
        public ConfirmationDialog dialog;

        internal void ClearPresence()
        {
            // Posts a clear action to the presence service; both accepting and declining withdraw
            // the invite presence.
            menu.PresencePost(new Godot.Collections.Dictionary { ["action"] = "clear" }, null);
        }

        internal void Accept()
        {
            menu._inviteDialogOpen = false;
            ClearPresence();
            // If LiveMatchManager has no instance, nothing is joined and OnJoined is never called.
            LiveMatchManager.Instance?.JoinMatch(code, OnJoined);
        }

        internal void OnJoined(bool ok, Godot.Collections.Dictionary d)
        {
            // A failed join or an empty reply shows a separate notice. The notice frees itself
            // once hidden, so repeated failures do not pile up dialogs.
            if (!ok || d == null)
            {
                var gone = new AcceptDialog();
                gone.Title = menu.Tr("⚔\uFE0F Herausforderung!");
                gone.DialogText = menu.Tr("Das Match ist nicht mehr da - vielleicht wurde es zurückgezogen.");
                menu.AddChild(gone);
                StyleMenuDialog(gone);
                gone.PopupCentered();
                gone.VisibilityChanged += () => { if (!gone.Visible) gone.QueueFree(); };
                return;
            }
            // The seed is read as a double and cast, because numbers in parsed JSON arrive as
            // floating point.
            int seed = (int)d["seed"].AsDouble();
            menu.ShowLiveMatchLobby(code, seed, false);
        }

        internal void Decline()
        {
            menu._inviteDialogOpen = false;
            ClearPresence();
        }

        /// <summary>
        /// Any way of hiding the dialog clears the open flag, so a dismissed invite does not block
        /// the next one.
        /// </summary>
        internal void OnVisibilityChanged()
        {
            if (!dialog.Visible)
            {
                menu._inviteDialogOpen = false;
                dialog.QueueFree();
            }
        }
    }

    /// <summary>
    /// Backs the daily challenge start dialog. It shows today's player quota and a top-five table
    /// from stats the menu caches.
    /// </summary>
    private sealed class DailyReadyDialog
    {
        public VBoxContainer topBox;
        public MainMenu menu;
        public AcceptDialog readyDialog;
        public Label quota;

        /// <summary>
        /// Clears the box first, so the table is rebuilt rather than appended when stats reload.
        /// </summary>
        internal void RenderTopToday()
        {
            foreach (Node child in topBox.GetChildren()) child.QueueFree();
            if (menu._dailyTopToday == null || menu._dailyTopToday.Count == 0) return;
            var title = new Label { Text = menu.Tr("🏆 Heute vorn"), HorizontalAlignment = HorizontalAlignment.Center };
            title.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(1f, 0.84f, 0.42f) };
            topBox.AddChild(title);
            // cells is a struct passed by ref, so any field changes AddDailyTopCell makes persist
            // across the cell calls.
            DailyTopGrid cells;
            cells.grid = new GridContainer();
            // Four columns per row: medal or place, name, win time, and score. The four
            // AddDailyTopCell calls below must stay in that order.
            cells.grid.Columns = 4;
            cells.grid.AddThemeConstantOverride("h_separation", 12);
            cells.grid.AddThemeConstantOverride("v_separation", 2);
            var center = new CenterContainer();
            center.AddChild(cells.grid);
            topBox.AddChild(center);
            int place = 0;
            foreach (Variant tv in menu._dailyTopToday)
            {
                // place is incremented before the check, so the sixth entry makes it 6 and ends
                // the method; at most five rows appear.
                if (++place > 5) return;
                var entry = tv.AsGodotDictionary();
                // A missing or whitespace-only name falls back to the translated "Anonym".
                string name = entry.TryGetValue("name", out var nv) && nv.AsString().Trim().Length > 0
                    ? nv.AsString().Trim() : menu.Tr("Anonym");
                long score = entry.TryGetValue("score", out var sv) ? (long)sv.AsDouble() : 0;
                bool won = entry.TryGetValue("won", out var wv) && (int)wv.AsDouble() == 1;
                int dur = entry.TryGetValue("dur", out var dv) ? (int)dv.AsDouble() : 0;
                string medal = place switch
                {
                    1 => "🥇",
                    2 => "🥈",
                    3 => "🥉",
                    _ => $"{place}."
                };
                AddDailyTopCell(medal, 30, HorizontalAlignment.Left, false, ref cells);
                AddDailyTopCell(name, 150, HorizontalAlignment.Left, true, ref cells);
                // Only winners show a time. For example, dur 125 gives "✔ 2:05"; a winner with no
                // duration gets a bare tick, and non-winners get a dash.
                AddDailyTopCell(won ? (dur > 0 ? $"✔ {dur / 60}:{dur % 60:D2}" : "✔") : "—", 60, HorizontalAlignment.Right, false, ref cells);
                AddDailyTopCell($"{score:N0} P.", 80, HorizontalAlignment.Right, false, ref cells);
            }
        }

        /// <summary>
        /// Results are stored on the menu even when the dialog has closed. The dialog is only
        /// refreshed if it still exists and is visible.
        /// </summary>
        internal void OnStatsLoaded(bool ok, int players, int winners, Godot.Collections.Array top)
        {
            if (!ok) return;
            menu._dailyStatsPlayers = players;
            menu._dailyStatsWinners = winners;
            menu._dailyTopToday = top;
            if (GodotObject.IsInstanceValid(readyDialog) && readyDialog.Visible)
            {
                quota.Text = menu.DailyQuotaText();
                RenderTopToday();
            }
        }

        internal void StartAttempt()
        {
            // The attempt is consumed before the game starts, so the printed count already
            // includes this run.
            DailyAttempts.TryConsumeAttempt();
            GD.Print($"Daily Challenge: Versuch {DailyAttempts.GetUsedToday()}/3 — {DailyTimeLeftText()}");
            menu.EmitSignal(MainMenu.SignalName.StartGame, 6);
            if (GodotObject.IsInstanceValid(readyDialog)) readyDialog.QueueFree();
        }

        internal void OnVisibilityChanged()
        {
            if (!readyDialog.Visible) readyDialog.QueueFree();
        }
    }

    /// <summary>
    /// Collects the custom challenge settings from the setup dialog and starts the game from them.
    /// </summary>
    private sealed class ChallengeDialog
    {
        public MainMenu menu;
        public VBoxContainer vbox;
        public int selectedLevel;
        public TimeOfDay? selectedTime;
        public WeatherCondition? selectedWeather;
        public WeatherIntensity selectedIntensity;
        public LineEdit seedEdit;
        public AcceptDialog dialog;
        public LevelLayoutType selectedLayout;
        public CheckBox rebalanceCheck;

        internal Label AddHeader(string text)
        {
            var header = new Label();
            header.Text = menu.Tr(text);
            header.LabelSettings = new LabelSettings { FontSize = 15 };
            vbox.AddChild(header);
            return header;
        }

        internal void RandomizeSeed()
        {
            // Randi modulo one million gives a seed from 0 to 999999.
            seedEdit.Text = (GD.Randi() % 1000000u).ToString();
        }

        internal void OpenJoin()
        {
            dialog.QueueFree();
            menu.JoinChallenge("");
        }

        /// <summary>
        /// Writes every challenge global, including resetting live match, ghost, target score and
        /// start takt values, so settings from an earlier mode do not carry over. All of this
        /// happens before StartGame is emitted, so anything reacting to the signal sees the new
        /// values.
        /// </summary>
        internal void Start()
        {
            GameManager.GlobalStartLevel = selectedLevel;
            GameManager.GlobalLevelLayout = selectedLayout;
            GameManager.GlobalChallengeSeed = ParseSeed(seedEdit.Text);
            GameManager.GlobalChallengeRotation = true;
            GameManager.GlobalChallengeSeparateQueues = false;
            GameManager.GlobalChallengeSpecialForms = false;
            GameManager.GlobalRebalanceOnClear = rebalanceCheck.ButtonPressed;
            GameManager.GlobalChallengeTargetScore = 0;
            GameManager.GlobalChallengeStartTakt = 0;
            GameManager.ActiveLiveMatchCode = "";
            GameManager.LiveOpponentName = "";
            GameManager.ActiveGhostReplayText = "";
            GameManager.ActiveGhostName = "";
            // Null time or weather is passed through as is to SetAmbienteOverride.
            ThemeManager.SetAmbienteOverride(selectedTime, selectedWeather, selectedIntensity);
            GD.Print($"Starting Challenge: level {selectedLevel}, layout {selectedLayout}, seed {GameManager.GlobalChallengeSeed}");
            menu.EmitSignal(MainMenu.SignalName.StartGame, 3);
            dialog.QueueFree();
        }
    }

    /// <summary>
    /// Holds one selectable level and writes it into its ChallengeDialog when Apply runs.
    /// </summary>
    private sealed class LevelPick
    {
        public int level;
        public ChallengeDialog owner;

        internal void Apply()
        {
            owner.selectedLevel = level;
        }
    }

    /// <summary>
    /// Holds one time, weather and intensity combination. Apply copies all three together, so a
    /// pick never mixes values from different options.
    /// </summary>
    private sealed class AmbientePick
    {
        public TimeOfDay? time;
        public WeatherCondition? weather;
        public WeatherIntensity intensity;
        public ChallengeDialog owner;

        internal void Apply()
        {
            owner.selectedTime = time;
            owner.selectedWeather = weather;
            owner.selectedIntensity = intensity;
        }
    }

    private sealed partial class RoomLobbyState
    {
        public string code;
        public Button copyButton;
        public MainMenu menu;
        public VBoxContainer chatBox;
        /// <summary>
        /// Identifier of the local player, compared against each player's and chat entry's voter
        /// field to highlight and detect self.
        /// </summary>
        public string myVoter;
        public ScrollContainer chatScroll;
        public LineEdit chatEdit;
        /// <summary>
        /// Set once the game starts, so later ticks and room replies do nothing.
        /// </summary>
        public bool started;
        public AcceptDialog dialog;
        public VBoxContainer playersBox;
        public bool isHost;
        public Label statusLabel;
        public Button startButton;
        public Timer pollTimer;
        public Timer tickTimer;
        /// <summary>
        /// Local tick time at which the countdown ends; 0 means no countdown yet.
        /// </summary>
        public long localDeadlineMs;
        public int seed;
        public Godot.Collections.Dictionary rules;

        internal void CopyCode()
        {
            DisplayServer.ClipboardSet(code);
            copyButton.Text = menu.Tr("Kopiert!");
        }

        /// <summary>
        /// Replaces the whole chat view with the server's current list. Non-array input or a freed
        /// chat box leaves it untouched.
        /// </summary>
        internal void RenderChat(Variant chatVar)
        {
            if (chatVar.VariantType != Variant.Type.Array) return;
            if (!GodotObject.IsInstanceValid(chatBox)) return;
            foreach (Node child in chatBox.GetChildren()) child.QueueFree();
            foreach (Variant cv in chatVar.AsGodotArray())
            {
                var entry = cv.AsGodotDictionary();
                var line = new Label();
                line.Text = entry["name"].AsString() + ": " + entry["msg"].AsString();
                line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                line.CustomMinimumSize = new Vector2(400, 0);
                line.AddThemeFontSizeOverride("font_size", 12);
                if (entry["voter"].AsString() == myVoter)
                    line.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f));
                chatBox.AddChild(line);
            }
            // The scroll is deferred so the new labels are laid out first. The oversized value is
            // clamped to the bottom of the scroll range.
            Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(chatScroll)) chatScroll.ScrollVertical = 99999;
            }).CallDeferred();
        }

        internal void SendChat()
        {
            string msg = chatEdit.Text.Trim();
            if (msg.Length == 0) return;
            // The input is cleared before the post, so a failed send loses the message text.
            chatEdit.Text = "";
            menu.RoomPost(new Godot.Collections.Dictionary { ["action"] = "chat", ["code"] = code, ["msg"] = msg }, OnChatResult);
        }

        internal void OnChatResult(bool ok, Godot.Collections.Dictionary d)
        {
            if (ok && RoomOk(d) && d.ContainsKey("chat")) RenderChat(d["chat"]);
        }

        internal void OnChatSubmitted(string text)
        {
            SendChat();
        }

        /// <summary>
        /// Redraws the player list and status from a room snapshot. It stops after the first
        /// matching case: removed, dissolved, running, or open.
        /// </summary>
        internal void RenderRoom(Godot.Collections.Dictionary room)
        {
            if (started || !GodotObject.IsInstanceValid(dialog) || !dialog.Visible) return;
            foreach (Node child in playersBox.GetChildren()) child.QueueFree();
            int count = 0;
            bool stillInRoom = false;
            string status = room["status"].AsString();
            if (room.TryGetValue("players", out var playersVar))
            {
                foreach (Variant pv in playersVar.AsGodotArray())
                {
                    count++;
                    var player = pv.AsGodotDictionary();
                    string voter = player["voter"].AsString();
                    if (voter == myVoter) stillInRoom = true;
                    var row = new HBoxContainer();
                    row.AddThemeConstantOverride("separation", 8);
                    var nameLabel = new Label { Text = player["name"].AsString(), CustomMinimumSize = new Vector2(130, 0), ClipText = true };
                    nameLabel.AddThemeFontSizeOverride("font_size", 14);
                    if (voter == myVoter)
                        nameLabel.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f));
                    row.AddChild(nameLabel);
                    var statsLabel = new Label
                    {
                        Text = string.Format(menu.Tr("Duo {0} · Best {1:N0} · {2:N0} L"),
                            RoomVal(player, "duo_avg", 0).AsInt32(),
                            RoomVal(player, "best_score", 0).AsInt64(),
                            RoomVal(player, "total_lines", 0).AsInt64()),
                        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                    };
                    statsLabel.AddThemeFontSizeOverride("font_size", 12);
                    statsLabel.AddThemeColorOverride("font_color", new Color(0.62f, 0.68f, 0.8f));
                    row.AddChild(statsLabel);
                    // Only the host sees kick buttons, never on their own row, and only while the
                    // room is open.
                    if (isHost && voter != myVoter && status == "open")
                    {
                        var kickBtn = new Button { Text = menu.Tr("Entfernen") };
                        kickBtn.CustomMinimumSize = new Vector2(90, 28);
                        kickBtn.AddThemeFontSizeOverride("font_size", 12);
                        string targetVoter = voter;
                        kickBtn.Pressed += () =>
                        {
                            // The button is disabled on press so one click sends only one kick
                            // request.
                            kickBtn.Disabled = true;
                            var kick = new Godot.Collections.Dictionary();
                            kick["action"] = "kick";
                            kick["code"] = code;
                            kick["target"] = targetVoter;
                            menu.RoomPost(kick, OnRoomResult);
                        };
                        row.AddChild(kickBtn);
                    }
                    playersBox.AddChild(row);
                }
            }
            // If the local player is missing from an open room, they were kicked. Both timers
            // stop, so polling and countdown end for good.
            if (!stillInRoom && status == "open")
            {
                statusLabel.Text = menu.Tr("Du wurdest aus dem Raum entfernt.");
                if (startButton != null) startButton.Disabled = true;
                pollTimer?.Stop();
                tickTimer?.Stop();
                return;
            }
            int maxPlayers = RoomVal(room, "max_players", 8).AsInt32();
            if (status == "done")
            {
                statusLabel.Text = menu.Tr("Der Host hat die Lobby aufgelöst.");
                if (startButton != null) startButton.Disabled = true;
                return;
            }
            if (status == "running")
            {
                long startAt = RoomVal(room, "start_at_ms", 0).AsInt64();
                long serverNow = RoomVal(room, "server_now_ms", 0).AsInt64();
                // The deadline is fixed only once, so later polls do not shift it. It uses the
                // server's own start-minus-now gap added to local ticks, so client and server
                // clocks need not agree. For example, start 10000 and now 9200 give 800 ms, while
                // a gap under 500 ms is raised to 500.
                if (localDeadlineMs == 0 && startAt > 0)
                    localDeadlineMs = (long)Time.GetTicksMsec() + Math.Max(500L, startAt - serverNow);
                return;
            }
            statusLabel.Text = string.Format(menu.Tr("{0}/{1} Spieler im Raum"), count, maxPlayers)
                + (isHost ? "" : "\n" + menu.Tr("Der Host startet das Spiel."));
            // Starting needs at least two players in the room.
            if (startButton != null) startButton.Disabled = count < 2;
        }

        internal void OnRoomResult(bool ok, Godot.Collections.Dictionary d)
        {
            if (ok && RoomOk(d)) RenderRoom(d["room"].AsGodotDictionary());
        }

        /// <summary>
        /// Runs on the tick timer. With no countdown it polls the room state; during a countdown it
        /// updates the label and starts the game once time runs out.
        /// </summary>
        internal void OnTick()
        {
            if (localDeadlineMs > 0)
            {
                long left = localDeadlineMs - (long)Time.GetTicksMsec();
                if (left > 0)
                {
                    // Rounds up, so 1200 ms left shows 2 and the label reaches 1 before the start.
                    statusLabel.Text = string.Format(menu.Tr("Start in {0} ..."), (int)Math.Ceiling(left / 1000d));
                    if (startButton != null) startButton.Disabled = true;
                    return;
                }
                // The started flag makes the start happen at most once, even if more ticks arrive
                // before the timer stops.
                if (!started)
                {
                    started = true;
                    if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
                    menu.StartRoomGame(code, seed, rules);
                }
                return;
            }
            menu.RoomPost(new Godot.Collections.Dictionary { ["action"] = "state", ["code"] = code }, OnStateReply);
        }
    }
}
