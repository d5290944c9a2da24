/*
 * Builds the main menu's global leaderboard dialog and drives it through one HttpRequest. Its
 * single completion handler serves two kinds of reply: a list of entries for the selected mode, or
 * a replay fetched to watch, verify or duel. Local variables captured by the nested lambdas are
 * the shared state. While fetchingReplay is true, further fetches are refused. verifyAfterFetch,
 * duelAfterFetch and the pending values tell the handler what to do with the arriving replay. Rows
 * and player cards set these before calling Request, and LoadGlobalLB resets them and cancels any
 * unfinished request.
 */
using Godot;

public partial class MainMenu : Control
{
    // === BESTENLISTE (V2): alle Modi in einer Ansicht, Dropdown wählt welche ===
    private void ShowGlobalLeaderboard()
    {
        const string baseUrl = "https://leaderboard.example/api/leaderboard.php?action=list";
        // These keys are index-aligned with the four dropdown items added below, so
        // modeSelect.Selected picks the key. Each read is clamped, so an index of -1 falls to the
        // first key.
        var modeKeys = new[] { "classic", "chill", "challenge", "risk" };
        // This id is sent with each list request and compared with each entry's voter, to
        // highlight the player's own rows and to report own runs with an empty voter.
        var myVoter = LeaderboardClient.GetVoterId();
        // These values are shared by the handler and every play, verify and duel button. One
        // request node carries all traffic, so while fetchingReplay is set, further clicks return
        // at once.
        bool fetchingReplay = false;
        bool verifyAfterFetch = false;
        string pendingVerifyMode = "";
        string pendingVerifyVoter = "";
        bool duelAfterFetch = false;
        string pendingDuelName = "";

        var dialog = new AcceptDialog();
        AddChild(dialog);

        var vbox = new VBoxContainer();
        vbox.CustomMinimumSize = new Vector2(500, 420);
        vbox.AddThemeConstantOverride("separation", 6);
        dialog.AddChild(vbox);

        // Dropdown-Zeile
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        vbox.AddChild(header);

        var modeSelect = new OptionButton();
        modeSelect.CustomMinimumSize = new Vector2(220, 32);
        modeSelect.AddItem("📝 " + Tr("Klassik — Bestenliste"));
        modeSelect.AddItem("🌊 " + Tr("Ruhiger Start — Bestenliste"));
        modeSelect.AddItem("⚡ " + Tr("Challenge — Wettrennen"));
        modeSelect.AddItem("☠️ " + Tr("Risiko — Wettrennen"));
        header.AddChild(modeSelect);

        var modeHelpBtn = new Button();
        modeHelpBtn.Text = "?";
        modeHelpBtn.TooltipText = Tr("Welcher Modus fliegt wann auf die Weltrangliste?");
        modeHelpBtn.CustomMinimumSize = new Vector2(32, 32);
        modeHelpBtn.Pressed += () => ShowUiDialog(Tr("📝 Klassik & 🌊 Ruhiger Start — Bestenliste: ewig offen, alle sehen deine Linien. Sobald ein Spiel länger als eine Minute dauert, wird dein Stand automatisch mit einem Replay belegt (✅) — den Loga später unabhängig nachprüfen kann.\n\n⚡ Challenge & ☠️ Risiko — Wettrennen: Jede Woche neuer Lauf mit festem Seed, alle fangen gleichzeitig an. Berechtigung: pro Modus einmal in 5 Minuten alle 3000 Linien (Zwischenstände sichtbar). Wochenstart, Regelwerk, Dauer holt der Verify über unsere Versionstabelle — alte Küchlein bleiben fair. Liste löscht sich alle 30 Tage; ⚡ im Panel prüft den Einsendestand unabhängig.\n\nUnter der Liste: 🎮 Duell = Head-to-Head nach stiller Zeit-Ampel (Einsendungen holen). 💠 misst DUO-Abschlüsse, 🥚 findet Ostereier-Schnippsel. System-Uhr wird mit bestätigt."));
        header.AddChild(modeHelpBtn);

        var refreshBtn = new Button();
        refreshBtn.Text = Tr("Aktualisieren");
        header.AddChild(refreshBtn);

        var statusLabel = new Label();
        statusLabel.AddThemeFontSizeOverride("font_size", 11);
        statusLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.7f));
        vbox.AddChild(statusLabel);

        var scroll = new ScrollContainer();
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        vbox.AddChild(scroll);

        var list = new GridContainer();
        // There are eight columns. The header adds eight cells and each entry row must add exactly
        // eight children, or every later cell shifts into the wrong column.
        list.Columns = 8;
        list.AddThemeConstantOverride("h_separation", 8);
        list.AddThemeConstantOverride("v_separation", 4);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(list);

        // The same node serves list loads and replay fetches, so the handler tells them apart by
        // fetchingReplay and by the keys in the reply.
        var http = new HttpRequest();
        AddChild(http);
        http.RequestCompleted += (long result, long code, string[] headers, byte[] body) =>
        {
            // A transport error or any status other than 200 drops every pending replay intent, so
            // a later click can start a new fetch.
            if (result != (long)HttpRequest.Result.Success || code != 200)
            {
                statusLabel.Text = Tr("Bestenliste derzeit nicht erreichbar.");
                fetchingReplay = false; verifyAfterFetch = false; duelAfterFetch = false;
                return;
            }
            // Godot's JSON parser yields numbers as doubles, which is why every numeric field
            // below is read through AsDouble and then cast.
            Variant parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            if (parsed.VariantType != Variant.Type.Dictionary) { fetchingReplay = false; return; }
            var dict = parsed.AsGodotDictionary();

            // Duell-Replay nachgeladen: auf Memory-Pfad, Ghost scharf, Duell spielen.
            if (fetchingReplay && dict.TryGetValue("data", out Variant dl))
            {
                // The guard is cleared first, so every return path below leaves the buttons free
                // for the next fetch.
                fetchingReplay = false;
                // This makes sure the replay folder exists before either target file is opened for
                // writing.
                DirAccess.MakeDirRecursiveAbsolute("user://replays_v2");
                if (duelAfterFetch)
                {
                    duelAfterFetch = false;
                    string dpath = "user://replays_v2/_lb_duel.duoreplay";
                    // The using block closes the file before TryBuildDuelCodeFromReplay reads the
                    // same path. If the file cannot be opened, the handler returns without
                    // starting a duel.
                    using (var fDl = FileAccess.Open(dpath, FileAccess.ModeFlags.Write)) { if (fDl == null) return; fDl.StoreString(dl.AsString()); }
                    // A null code stops the duel with a message before any ghost state is set.
                    string rawCode = TryBuildDuelCodeFromReplay(dpath);
                    if (rawCode == null) { statusLabel.Text = Tr("Dieses Replay trägt noch nicht alle Duell-Daten (zu altes Format)."); return; }
                    // The ghost text and the name picked on the player card are set before
                    // JoinChallenge, which gets the code built from this same replay.
                    GameManager.ActiveGhostReplayText = dl.AsString();
                    GameManager.ActiveGhostName = pendingDuelName;
                    dialog.Hide();
                    JoinChallenge(rawCode);
                    return;
                }
                // This is a separate file from the duel one and is overwritten on every watch or
                // verify fetch.
                string path = "user://replays_v2/_leaderboard.duoreplay";
                using var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
                if (f != null)
                {
                    f.StoreString(dl.AsString());
                    f.Flush(); // sonst ist die Datei noch 0 Byte, wenn das Fenster aufgeht
                    dialog.Hide();
                    // For a plain watch, the report mode and voter are set to empty strings, so
                    // the player carries no report target.
                    ReplayPlayerV2.PendingReportMode = verifyAfterFetch ? pendingVerifyMode : "";
                    ReplayPlayerV2.PendingReportVoter = verifyAfterFetch ? pendingVerifyVoter : "";
                    // The same saved path goes out on one of two signals, chosen by
                    // verifyAfterFetch.
                    EmitSignal(verifyAfterFetch ? SignalName.VerifyReplayRequested : SignalName.PlayReplayRequested, path);
                }
                return;
            }

            // A reply without data while a replay was awaited counts as a failure. All intents are
            // dropped and the list is left as it was.
            if (fetchingReplay) { fetchingReplay = false; verifyAfterFetch = false; duelAfterFetch = false; statusLabel.Text = Tr("Bestenliste derzeit nicht erreichbar."); return; }
            // A reply with no entries array changes nothing, and the status keeps its loading
            // text.
            if (!dict.TryGetValue("entries", out Variant ev) || ev.VariantType != Variant.Type.Array) return;
            var entries = ev.AsGodotArray();
            statusLabel.Text = entries.Count == 0
                ? Tr("Noch keine Einträge — spiel dich auf Platz 1!")
                : Tr("✅ = unabhängig nachgeprüft · ☑ = Server-geprüft · ⏳ = offen (jedes ⚡ hilft!) · 🌊 = Ruhiger Start");
            // A positive my_rank goes above the legend on its own line. For example, my_rank 7
            // gives the rank line, a newline, then the legend.
            if (dict.TryGetValue("my_rank", out Variant mr) && (int)mr.AsDouble() > 0)
                statusLabel.Text = string.Format(Tr("Dein Rang: #{0}"), (int)mr.AsDouble()) + (statusLabel.Text.Length > 0 ? "\n" + statusLabel.Text : "");

            var hdr = new Color(0.65f, 0.7f, 0.8f);
            // Adds one label to the grid and returns it. With clip set, the label takes spare
            // width and cuts long text with an ellipsis, which the name header uses.
            Label Cell(string text, Color? color, int minX, HorizontalAlignment align = HorizontalAlignment.Left, bool clip = false)
            {
                var lb = new Label { Text = text, HorizontalAlignment = align };
                lb.AddThemeFontSizeOverride("font_size", 14);
                if (color.HasValue) lb.AddThemeColorOverride("font_color", color.Value);
                lb.CustomMinimumSize = new Vector2(minX, 0);
                if (clip)
                {
                    lb.ClipText = true;
                    lb.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
                    lb.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                }
                list.AddChild(lb);
                return lb;
            }
            // The header row has eight cells to match the eight columns.
            Cell("", hdr, 30);
            Cell(Tr("Name"), hdr, 140, HorizontalAlignment.Left, true);
            Cell(Tr("Punkte"), hdr, 85, HorizontalAlignment.Right);
            Cell(Tr("Linien"), hdr, 50, HorizontalAlignment.Right);
            Cell(Tr("Zeit"), hdr, 50, HorizontalAlignment.Right);
            Cell("💠", hdr, 42, HorizontalAlignment.Right); // DUO-Fusions
            Cell("", hdr, 24);
            Cell("", hdr, 88); // Replay-Spalte

            // Rank follows the order in which entries arrive, starting at 1. The first three get
            // medals and later ones show a number such as "4.".
            int rank = 0;
            foreach (var e in entries)
            {
                rank++;
                var row = e.AsGodotDictionary();
                // Missing fields fall back to "?", 0 or an empty string, so a partial row still
                // fills all eight columns.
                string name = row.TryGetValue("name", out Variant n) ? n.AsString() : "?";
                long score = row.TryGetValue("score", out Variant sc) ? (long)sc.AsDouble() : 0;
                long duo = row.TryGetValue("duo", out Variant du) ? (long)du.AsDouble() : 0;
                long replayId = row.TryGetValue("replay_id", out Variant ri) ? (long)ri.AsDouble() : 0;
                string entryVoter = row.TryGetValue("voter", out Variant vo) ? vo.AsString() : "";
                int verifyState = row.TryGetValue("vs", out Variant vst) ? (int)vst.AsDouble() : 0;
                int serverCheck = row.TryGetValue("sc", out Variant scs) ? (int)scs.AsDouble() : 0;
                long entryLines = row.TryGetValue("lines", out Variant el) ? (long)el.AsDouble() : 0;
                int durS = row.TryGetValue("dur", out Variant dr) ? (int)dr.AsDouble() : 0;
                // Only an assist value of exactly 1 marks the run with the calm-start symbol.
                bool assistRun = row.TryGetValue("assist", out Variant asis) && (int)asis.AsDouble() == 1;
                int entryRules = row.TryGetValue("rules", out Variant rl) ? (int)rl.AsDouble() : 0;
                string entryVersion = row.TryGetValue("version", out Variant vs) ? vs.AsString() : "";
                string createdAt = row.TryGetValue("created_at", out Variant ca) ? ca.AsString() : "";
                bool isMe = entryVoter == myVoter;
                string medal = rank == 1 ? "🥇" : rank == 2 ? "🥈" : rank == 3 ? "🥉" : $"{rank}.";
                // Verify state 1 or 3 shows ✅, and state 0 with server check 1 shows ☑. Anything
                // else shows ⏳; for example, vs 2 with sc 1 gives ⏳.
                string badge = (verifyState == 1 || verifyState == 3) ? "✅" : (serverCheck == 1 && verifyState == 0) ? "☑" : "⏳";
                Color? rc = isMe ? new Color(1f, 0.9f, 0.5f) : (Color?)null;
                Cell(medal, rc, 30);
                var nameBtn = new Button
                {
                    Text = name + (assistRun ? " 🌊" : ""),
                    Flat = true,
                    ClipText = true,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    Alignment = HorizontalAlignment.Left,
                    TooltipText = Tr("Spieler-Karte öffnen (ansehen · prüfen · herausfordern)"),
                    CustomMinimumSize = new Vector2(140, 0),
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                };
                nameBtn.AddThemeFontSizeOverride("font_size", 14);
                nameBtn.AddThemeColorOverride("font_color", isMe ? new Color(1f, 0.9f, 0.5f) : new Color(0.62f, 0.8f, 1f));
                // The lambda captures this row's own values, so each name button opens the card of
                // its own entry.
                nameBtn.Pressed += () => ShowEntryCard(name, assistRun, score, entryLines, durS, duo, entryRules, entryVersion, createdAt, verifyState, serverCheck, replayId, entryVoter, isMe);
                list.AddChild(nameBtn);
                Cell($"{score:N0}", rc, 85, HorizontalAlignment.Right);
                Cell($"{entryLines:N0}", rc, 50, HorizontalAlignment.Right);
                // Seconds are shown as minutes and seconds, so 125 gives 2:05, while 0 or less
                // shows a dash.
                Cell(durS > 0 ? $"{durS / 60}:{durS % 60:D2}" : "—", rc, 50, HorizontalAlignment.Right);
                Cell(duo > 0 ? $"{duo}" : "—", rc, 42, HorizontalAlignment.Right);
                Cell(badge, rc, 24);
                // This container is added on every row, even without a replay, so the row still
                // fills its eighth column.
                var actions = new HBoxContainer();
                actions.AddThemeConstantOverride("separation", 4);
                list.AddChild(actions);
                if (replayId > 0)
                {
                    // A per-row copy of the id, captured by the play and verify lambdas below.
                    long fetchId = replayId;
                    var playBtn = new Button();
                    playBtn.Text = "▶";
                    playBtn.TooltipText = Tr("Beleg-Replay ansehen");
                    playBtn.CustomMinimumSize = new Vector2(40, 30);
                    playBtn.Pressed += () =>
                    {
                        if (fetchingReplay) return;
                        fetchingReplay = true;
                        verifyAfterFetch = false;
                        statusLabel.Text = Tr("Lade Replay...");
                        // If Request itself returns an error, the guard is released right away so
                        // the buttons stay usable.
                        if (http.Request($"https://leaderboard.example/api/leaderboard.php?action=replay&id={fetchId}") != Error.Ok) fetchingReplay = false;
                    };
                    actions.AddChild(playBtn);
                    var verifyBtn = new Button();
                    verifyBtn.Text = "⚡";
                    verifyBtn.TooltipText = Tr("DuoVerify: Lauf in Sekunden nachsimulieren und prüfen — dein Urteil wird automatisch an die Liste gemeldet (✅)");
                    verifyBtn.CustomMinimumSize = new Vector2(40, 30);
                    // Own entries are reported with an empty voter, and others with the entry's
                    // voter id.
                    string entryVoterForReport = isMe ? "" : entryVoter;
                    // The mode is read when the row is built, so a verdict is reported for the
                    // mode whose list produced this row.
                    string modeForReport = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)];
                    verifyBtn.Pressed += () =>
                    {
                        if (fetchingReplay) return;
                        fetchingReplay = true;
                        verifyAfterFetch = true;
                        pendingVerifyMode = modeForReport;
                        pendingVerifyVoter = entryVoterForReport;
                        statusLabel.Text = Tr("Lade Replay...");
                        if (http.Request($"https://leaderboard.example/api/leaderboard.php?action=replay&id={fetchId}") != Error.Ok) fetchingReplay = false;
                    };
                    actions.AddChild(verifyBtn);
                }
            }
        };
        // A mode change reloads the list and also runs the version check, while Refresh only
        // reloads.
        modeSelect.ItemSelected += (long _i) => { LoadGlobalLB(); RequestMaster(); };
        refreshBtn.Pressed += () => LoadGlobalLB();
        void LoadGlobalLB()
        {
            // Queued frees remove the old header and rows, so the next reply rebuilds the grid
            // starting from the first column.
            foreach (var child in list.GetChildren()) child.QueueFree();
            string mode = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)];
            statusLabel.Text = Tr("Lade Bestenliste...");
            string url = $"{baseUrl}&mode={mode}&voter={System.Uri.EscapeDataString(myVoter)}";
            // Cancelling first lets a reload replace an unfinished list or replay request. The
            // flags are reset along with it, so no stale intent remains for a later reply.
            http.CancelRequest();
            fetchingReplay = false; verifyAfterFetch = false; duelAfterFetch = false;
            http.Request(url);
        }
        // Opens a separate dialog with one entry's details. When the entry has a replay, the
        // dialog adds watch, verify and duel buttons that share the list's fetch guard and request
        // node.
        void ShowEntryCard(string name, bool assistRun, long score, long entryLines, int durS, long duo, int entryRules, string entryVersion, string createdAt, int verifyState, int serverCheck, long replayId, string entryVoter, bool isMe)
        {
            var card = new AcceptDialog();
            card.Title = Tr("Bestenlisten-Karte");
            AddChild(card);
            var box = new VBoxContainer();
            box.CustomMinimumSize = new Vector2(470, 300);
            box.AddThemeConstantOverride("separation", 8);
            card.AddChild(box);
            var nm = new Label { Text = name + (assistRun ? "  🌊" : "") + (isMe ? "  ★" : "") };
            nm.AddThemeFontSizeOverride("font_size", 22);
            nm.AddThemeColorOverride("font_color", new Color(0.6f, 0.8f, 1f));
            box.AddChild(nm);
            var grid = new GridContainer();
            grid.Columns = 2;
            grid.AddThemeConstantOverride("h_separation", 14);
            grid.AddThemeConstantOverride("v_separation", 5);
            box.AddChild(grid);
            void Row(string label, string value)
            {
                var l = new Label { Text = label };
                l.AddThemeFontSizeOverride("font_size", 13);
                l.AddThemeColorOverride("font_color", new Color(0.65f, 0.7f, 0.8f));
                grid.AddChild(l);
                var v = new Label { Text = value };
                v.AddThemeFontSizeOverride("font_size", 13);
                grid.AddChild(v);
            }
            Row(Tr("Punkte"), $"{score:N0}");
            Row(Tr("Linien"), $"{entryLines:N0}");
            Row(Tr("Zeit"), durS > 0 ? $"{durS / 60}:{durS % 60:D2}" : "—");
            Row("💠", duo > 0 ? $"{duo}" : "—");
            // Rule set 0 shows as Classic, and any other value shows its rule-set number.
            Row(Tr("Faire-Regeln"), entryRules == 0 ? "Classic" : $"Regelwerk {entryRules}");
            if (entryVersion.Length > 0) Row(Tr("Spielversion"), entryVersion);
            // The first ten characters of created_at are shown, but only when there are at least
            // ten.
            if (createdAt.Length >= 10) Row(Tr("Datum"), createdAt.Substring(0, 10));
            Row(Tr("Spielmodus"), assistRun ? "🌊 " + Tr("Ruhiger Start") : "📝 " + Tr("Klassik"));
            // Uses the same badge rules as the list rows.
            Row(Tr("Geprüft"), (verifyState == 1 || verifyState == 3) ? "✅ " + Tr("unabhängig nachgespielt") : (serverCheck == 1 && verifyState == 0) ? "☑ Server-" + Tr("geprüft") : "⏳ " + Tr("noch ohne."));
            if (replayId > 0)
            {
                long fetchId = replayId;
                // Each of these buttons frees the card before fetching, and the reply is handled
                // by the list dialog's completion handler.
                var playBtn = card.AddButton(Tr("▶ Ansehen"), false, "play");
                var verifyBtn = card.AddButton(Tr("⚡ Prüfen"), false, "verify");
                var duelBtn = card.AddButton(Tr("🎮 Duell"), false, "duel");
                string modeForReport = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)];
                playBtn.Pressed += () =>
                {
                    if (fetchingReplay) return;
                    fetchingReplay = true;
                    verifyAfterFetch = false;
                    statusLabel.Text = Tr("Lade Replay...");
                    card.QueueFree();
                    if (http.Request($"https://leaderboard.example/api/leaderboard.php?action=replay&id={fetchId}") != Error.Ok) fetchingReplay = false;
                };
                verifyBtn.Pressed += () =>
                {
                    if (fetchingReplay) return;
                    fetchingReplay = true;
                    verifyAfterFetch = true;
                    pendingVerifyMode = modeForReport;
                    // Follows the same rule as the list rows: own entries report with an empty
                    // voter.
                    pendingVerifyVoter = isMe ? "" : entryVoter;
                    statusLabel.Text = Tr("Lade Replay...");
                    card.QueueFree();
                    if (http.Request($"https://leaderboard.example/api/leaderboard.php?action=replay&id={fetchId}") != Error.Ok) fetchingReplay = false;
                };
                duelBtn.Pressed += () =>
                {
                    if (fetchingReplay) return;
                    fetchingReplay = true;
                    // verifyAfterFetch is left alone here because the handler checks
                    // duelAfterFetch first, so the duel branch wins.
                    duelAfterFetch = true;
                    pendingDuelName = name;
                    statusLabel.Text = Tr("Lade Replay...");
                    card.QueueFree();
                    // If Request fails, both the guard and the duel intent are cleared, so no
                    // later reply is taken for a duel.
                    if (http.Request($"https://leaderboard.example/api/leaderboard.php?action=replay&id={fetchId}") != Error.Ok) { fetchingReplay = false; duelAfterFetch = false; }
                };
            }
            // The card is freed once confirming has hidden it, and IsInstanceValid skips a card
            // that is already gone.
            card.Confirmed += () => { if (!card.Visible && IsInstanceValid(card)) card.QueueFree(); };
            card.PopupCentered();
        }
        // Shows the dialog at its saved size, or 540 by 460 the first time, before the first list
        // load starts.
        AnchorAndSave(dialog, "global_leaderboard", new Vector2(540, 460));
        // Frees the dialog only after confirming has hidden it.
        dialog.Confirmed += () => { if (!dialog.Visible) dialog.QueueFree(); };
        LoadGlobalLB();
        // This is also run on every mode change, through the dropdown handler.
        RequestMaster();
        DisplayServer.WindowSetTitle(Tr("🏆 Bestenliste"));
    }

    // A text shown in a dialog of its own, as ShowAlert shows it.
    private void ShowUiDialog(string text) => ShowAlert(text);

    // Asks the version master (version.json) once per session, as CheckForUpdate does; a build
    // below min_supported gets the expiry dialog there.
    private void RequestMaster() => CheckForUpdate();

    /// <summary>
    /// Shows dialog centred at the size last saved under key (defaultSize the first time), kept
    /// inside the window, and saves its size again when it is closed.
    /// </summary>
    private void AnchorAndSave(AcceptDialog dialog, string key, Vector2 defaultSize)
    {
        // All dialogs share this file, with one section per key holding width and height.
        const string sizesPath = "user://dialog_sizes.cfg";
        var cfg = new ConfigFile();
        // A missing file leaves the config empty, so the default size is used.
        cfg.Load(sizesPath);
        // Stored values win over defaultSize. A first open with (540, 460) pops up at 540 by 460,
        // and a later open uses the last saved size.
        int width = cfg.GetValue(key, "width", (int)defaultSize.X).AsInt32();
        int height = cfg.GetValue(key, "height", (int)defaultSize.Y).AsInt32();
        dialog.PopupCentered(new Vector2I(width, height));
        ClampDialogToViewport(dialog);
        // The config loaded above is captured and saved again on every hide, so the size the
        // dialog was left at is the one used next time.
        dialog.VisibilityChanged += () =>
        {
            if (dialog.Visible) return;
            cfg.SetValue(key, "width", dialog.Size.X);
            cfg.SetValue(key, "height", dialog.Size.Y);
            cfg.Save(sizesPath);
        };
    }
}
