/*
 * Builds the main menu's community parts: the player strip, the community-goal widget, the
 * goal-voting dialog, the shared suggestion and feedback dialog, and the local replay list. The
 * dialogs are built in code as AcceptDialogs that free themselves once hidden, so each HttpRequest
 * added to a dialog goes with it. Voting keeps a busy flag, a pending vote and the last candidate
 * list in closure locals, and one request node serves both list fetches and votes.
 * UpdateCommunityGoalWidget refreshes progress, status and button gates, and calls
 * RefreshMyGoalRank, which rate-limits its own server fetch.
 */
using Godot;
using System;

public partial class MainMenu : Control
{
    /// <summary>
    /// Fills the player strip with name and tag, an optional quoted title, and an info block of duo
    /// value, league, score, lines, percentile and connection state; missing services fall back to
    /// zero, -1 or the guest name.
    /// </summary>
    private void UpdatePlayerStrip()
    {
        // Only the name label is checked; when it exists the info label is written unchecked at
        // the end.
        if (_playerStripName == null) return;
        var pm = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        var stats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        var cgm = CommunityGoalManager.Instance;
        var tag = cgm?.PlayerTag ?? "";
        // An empty tag adds nothing, so there is no trailing space after the name.
        _playerStripName.Text = "👤 " + (pm?.CurrentUser?.DisplayName ?? Tr("Gast")) + (string.IsNullOrEmpty(tag) ? "" : " " + tag);
        if (_playerStripTitle != null)
        {
            // The title label is hidden, not left blank, when there is no title, so it takes no
            // space in the strip.
            string title = DuoTowerManager.CurrentTitle;
            _playerStripTitle.Visible = title.Length > 0;
            _playerStripTitle.Text = title.Length > 0 ? "„" + Tr(title) + "“" : "";
        }

        // A missing statistics service gives 0 here, which also hides the league part below.
        int duoAvg = stats?.GetStat<int>("duo_wert_avg") ?? 0;
        int total = stats?.GetStat<int>("total_score") ?? 0;
        int lcSum = stats?.GetStat<int>("total_lines_cleared") ?? 0;
        // The league index defaults to -1 when the stat is not stored.
        int league = stats?.GetStat<int>("league_index", -1) ?? -1;
        // The league text is only shown once a duo average exists; with an average of 0 the first
        // line ends after "/ 1000".
        string rankLine = duoAvg > 0 ? "  ·  " + League.Display(this, duoAvg, lcSum, league) : "";
        var txt = string.Format(Tr("💠 Duo-Wert Ø {0} / 1000"), duoAvg) + rankLine + "\n" + string.Format(Tr("{0:N0} Punkte  ·  {1:N0} Linien"), total, lcSum);

        // A percentile below 0 means none is known, and the fallback text is shown instead of a
        // number.
        int pct = cgm?.DuoPercentile ?? -1;
        txt += "\n" + (pct >= 0 ? string.Format(Tr("Besser als {0} % der Spieler"), pct) : Tr("Vergleich ab 5 Online-Spielern"));

        var acc = AccountManager.Instance;
        // Exactly one connection line is added: privacy opt-out wins over a logged-in account,
        // which wins over a bare community connection, then offline.
        if (!PrivacySettings.OnlineFeaturesEnabled)
            txt += "\n" + Tr("Online-Funktionen aus · Spielstand lokal");
        else if (acc?.IsLoggedIn == true)
            txt += "\n" + string.Format(Tr("🔐 Konto: {0} · Online-Werte geräteübergreifend"), acc.AccountName);
        else if (cgm?.IsOnline == true)
            txt += "\n" + Tr("🔗 Community verbunden · Spielstand lokal");
        else
            txt += "\n" + Tr("📡 Offline · alles wird lokal gespeichert");
        _playerStripInfo.Text = txt;
    }

    /// <summary>
    /// Voting dialog: players pick the next community goal from the server's candidate
    /// list and can submit their own ideas.
    /// </summary>
    private void ShowVotingDialog()
    {
        // Without the community manager there is no voter id for votes, so no dialog opens.
        var mgr = CommunityGoalManager.Instance;
        if (mgr == null) return;

        var dialog = new AcceptDialog();
        dialog.Title = Tr("🗳️ Nächstes Community-Ziel wählen");
        dialog.OkButtonText = Tr("Schließen");
        StyleMenuDialog(dialog);
        // The dialog is added to the tree before its content so that Tr and the styling work on a
        // live node.
        AddChild(dialog);

        var content = new VBoxContainer();
        content.CustomMinimumSize = new Vector2(520, 0);
        content.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(content);

        var desc = MakeWrapLabel(Tr("Wofür sollen wir als Nächstes bauen? Eine Stimme pro Spieler — Umentscheiden ist erlaubt."), 500);
        content.AddChild(desc);

        var searchInput = new LineEdit();
        searchInput.PlaceholderText = Tr("Kandidaten durchsuchen...");
        searchInput.CustomMinimumSize = new Vector2(0, 32);
        content.AddChild(searchInput);

        // Scrollable candidate list.
        int listHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - 360, 120, 240);
        // The list height follows the window: a viewport 800 px tall gives 440, clamped to 240;
        // one 400 px tall gives 40, raised to 120.
        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(0, listHeight);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        content.AddChild(scroll);

        var listBox = new VBoxContainer();
        listBox.AddThemeConstantOverride("separation", 8);
        listBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(listBox);

        var statusLabel = MakeWrapLabel(Tr("Lade Kandidaten..."), 500);
        content.AddChild(statusLabel);

        // Submitting own ideas is gated at 50 cleared lines.
        int vcLines = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService")?.GetStat<int>("total_lines_cleared") ?? 0;
        var submitBtn = new Button();
        submitBtn.Text = Tr("💡 Nichts dabei? Reiche deine eigene Idee ein!");
        submitBtn.CustomMinimumSize = new Vector2(0, 34);
        // The button stays in the dialog when locked, disabled and with a tooltip showing
        // progress, e.g. "(23/50)".
        if (vcLines < 50) { submitBtn.Disabled = true; submitBtn.TooltipText = string.Format(Tr("🔓 Ab 50 geklärten Linien ({0}/50) — spiel dich erst ein!"), vcLines); }
        submitBtn.Pressed += () => ShowSuggestionDialog();
        content.AddChild(submitBtn);

        // This one request node serves both list fetches and votes; HttpRequest runs one request
        // at a time, hence the busy flag.
        var http = new HttpRequest();
        http.Timeout = 10.0;
        dialog.AddChild(http);
        bool busy = false;       // one request at a time
        // Holds the vote payload between pressing a vote button and the server's answer; non-null
        // means a vote is in flight.
        Godot.Collections.Dictionary pendingVote = null;
        // The last list from the server, kept so search typing can filter locally without new
        // requests.
        System.Collections.Generic.List<(string id, string icon, string name, int votes)> lastCandidates = null;

        // Handles every answer on the shared request node, whether a list fetch or a vote; a vote
        // answer is told apart only by pendingVote still being set.
        http.RequestCompleted += (long result, long responseCode, string[] headers, byte[] body) =>
        {
            // Cleared first so that the render call below sees a finished request and can confirm
            // a pending vote.
            busy = false;
            if (result != (long)HttpRequest.Result.Success || responseCode != 200)
            {
                statusLabel.Text = Tr("Konnte die Kandidatenliste gerade nicht laden.");
                // A failed vote overwrites the list error message and drops the pending vote so a
                // new one can be sent.
                if (pendingVote != null) { pendingVote = null; statusLabel.Text = Tr("Abstimmung fehlgeschlagen — bitte später erneut versuchen."); }
                return;
            }
            Godot.Collections.Dictionary json = Json.ParseString(System.Text.Encoding.UTF8.GetString(body)).AsGodotDictionary();
            // An answer without "candidates" keeps the previous list, so a vote reply without
            // candidates re-renders the old list.
            if (json.TryGetValue("candidates", out Variant candVal))
            {
                lastCandidates = new System.Collections.Generic.List<(string id, string icon, string name, int votes)>();
                foreach (Variant cv in candVal.AsGodotArray())
                {
                    var cdict = cv.AsGodotDictionary();
                    string cid = cdict.TryGetValue("id", out Variant ciV) ? ciV.AsString() : "";
                    string cicon = cdict.TryGetValue("icon", out Variant cicv) ? cicv.AsString() : "";
                    string cname = cdict.TryGetValue("name", out Variant cnV) ? cnV.AsString() : "";
                    // Vote counts come from JSON numbers, which Godot parses as doubles, so they
                    // are read as double and truncated.
                    int cvotes = cdict.TryGetValue("votes", out Variant cvV) ? (int)cvV.AsDouble() : 0;
                    lastCandidates.Add((cid, cicon, cname, cvotes));
                }
            }
            // The current search box text is applied again so the filter survives a refresh.
            string search = searchInput.Text.Trim().ToLowerInvariant();
            RenderVoteCandidates(listBox, statusLabel, lastCandidates, search, ref pendingVote, ref busy);
        };

        searchInput.TextChanged += (string newText) =>
        {
            string s = newText.Trim().ToLowerInvariant();
            // With nothing loaded yet, typing triggers a server fetch that includes the search
            // text (trimmed, not lower-cased); otherwise filtering stays local.
            if (lastCandidates == null || lastCandidates.Count == 0)
            {
                // No data yet — fetch fresh.
                RequestVoteList(http, ref busy, searchInput.Text.Trim());
                return;
            }
            // Local filtering over the loaded candidates.
            RenderVoteCandidates(listBox, statusLabel, lastCandidates, s, ref pendingVote, ref busy);
        };

        // The flag is set by hand for the first fetch because RequestVoteList is not used here.
        busy = true;
        http.Request("https://api.duoblock.example/api/goal_votes.php?action=list&app_key=YOUR_APP_KEY");

        // Hiding the dialog, by the close button or otherwise, frees it along with the request
        // node and every closure state.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);

        // Draws the candidates whose name holds the search text, each with a vote button. A vote
        // is sent through this dialog's request node and busy flag; when its answer has come in
        // (vote still set, flag cleared) the vote is saved and thanked for here.
        void RenderVoteCandidates(VBoxContainer box, Label status, System.Collections.Generic.List<(string id, string icon, string name, int votes)> candidates,
            string filter, ref Godot.Collections.Dictionary vote, ref bool requestBusy)
        {
            // QueueFree removes old rows only at the end of the frame, but new rows are added
            // right away, so both exist briefly.
            foreach (Node child in box.GetChildren()) child.QueueFree();
            int shown = 0;
            // A null list renders as empty instead of throwing.
            foreach (var (id, icon, name, votes) in candidates ?? new System.Collections.Generic.List<(string id, string icon, string name, int votes)>())
            {
                // The filter is expected lower-case already; names are lower-cased here, so
                // matching ignores case and is a substring test.
                if (filter.Length > 0 && !name.ToLowerInvariant().Contains(filter)) continue;
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                box.AddChild(row);
                var nameLabel = MakeWrapLabel((icon + " " + name).Trim(), 320, 14);
                nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.AddChild(nameLabel);
                row.AddChild(MakeWrapLabel(string.Format(Tr("{0} Stimmen"), votes), 80, 12, new Color(0.7f, 0.76f, 0.86f)));
                var voteBtn = new Button();
                voteBtn.Text = Tr("🗳️ Abstimmen");
                voteBtn.CustomMinimumSize = new Vector2(120, 32);
                voteBtn.Pressed += () =>
                {
                    // One request at a time, shared with the list fetches.
                    if (busy || string.IsNullOrEmpty(id)) return;
                    busy = true;
                    // The vote closes over the shared busy and pendingVote locals directly, not
                    // the ref parameters, so the completion handler sees the same values.
                    pendingVote = new Godot.Collections.Dictionary
                    {
                        { "action", "vote" },
                        { "app_key", "YOUR_APP_KEY" },
                        { "round", "vote_round_1" },
                        { "candidate", id },
                        { "voter", mgr.VoterId }
                    };
                    status.Text = Tr("Sende...");
                    // If the request cannot even start, no completion event will come, so flag and
                    // pending vote are reset here.
                    if (http.Request("https://api.duoblock.example/api/goal_votes.php", new string[] { "Content-Type: application/json" },
                            HttpClient.Method.Post, Json.Stringify(pendingVote)) != Error.Ok)
                    {
                        busy = false;
                        pendingVote = null;
                        status.Text = Tr("Abstimmung fehlgeschlagen — bitte später erneut versuchen.");
                    }
                };
                row.AddChild(voteBtn);
                shown++;
            }
            // Empty status when rows are shown; otherwise it says whether the list itself is empty
            // or only the filter matched nothing.
            status.Text = shown > 0 ? "" : (candidates == null || candidates.Count == 0 ? Tr("Noch keine Kandidaten.") : Tr("Kein Treffer für diese Suche."));
            // Runs after the status text so the thank-you message replaces it; with no vote in
            // flight, or a request still running, nothing is saved.
            if (vote != null && !requestBusy)
            {
                mgr.SaveVote(vote["candidate"].AsString());
                vote = null;
                status.Text = Tr("Danke für deine Stimme! 🗳️");
            }
        }
    }

    /// <summary>
    /// Fetches the candidate list again, filtered on the server by the search text. Nothing is sent
    /// while another request of the dialog is running.
    /// </summary>
    private static void RequestVoteList(HttpRequest http, ref bool busy, string search)
    {
        // A running list fetch or vote blocks this call silently; the search is not queued for
        // later.
        if (busy) return;
        busy = true;
        string url = "https://api.duoblock.example/api/goal_votes.php?action=list&app_key=YOUR_APP_KEY";
        // The search text is URL-escaped, so spaces and symbols reach the server as one query
        // value.
        if (search.Length > 0) url += "&search=" + Uri.EscapeDataString(search);
        // A request that cannot start never completes, so the flag is cleared here.
        if (http.Request(url) != Error.Ok) busy = false;
    }

    /// <summary>Free-text suggestions from the community (server: action=submit).</summary>
    private void ShowSuggestionDialog()
    {
        // Suggestions and feedback share one dialog; false selects the suggestion texts and kind.
        ShowSubmitDialog(false);
    }

    /// <summary>Gemeinsamer Einreich-Dialog für Vorschläge und Feedback.</summary>
    private void ShowSubmitDialog(bool isFeedback)
    {
        var dialog = new AcceptDialog();
        dialog.Title = isFeedback ? Tr("💬 Feedback senden") : Tr("💡 Vorschlag einreichen");
        dialog.OkButtonText = Tr("Schließen");
        StyleMenuDialog(dialog);
        AddChild(dialog);

        var content = new VBoxContainer();
        content.CustomMinimumSize = new Vector2(480, 0);
        content.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(content);

        // Sender line: display name + tag, shown before submitting.
        var pm = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        // Trim removes the trailing space when there is no tag or no community manager; this same
        // string is sent as the name.
        var senderName = ((pm?.CurrentUser?.DisplayName ?? Tr("Gast")) + " " + CommunityGoalManager.Instance?.PlayerTag).Trim();
        var senderLabel = new Label();
        senderLabel.Text = string.Format(Tr("Gesendet als: {0}"), senderName);
        var senderSettings = new LabelSettings();
        senderSettings.FontSize = 12;
        senderSettings.FontColor = new Color(0.65f, 0.7f, 0.8f);
        senderLabel.LabelSettings = senderSettings;
        content.AddChild(senderLabel);

        var textPrompt = new Label();
        textPrompt.Text = isFeedback ? Tr("Dein Feedback:") : Tr("Dein Vorschlag:");
        content.AddChild(textPrompt);

        var textEdit = new TextEdit();
        textEdit.CustomMinimumSize = new Vector2(0, 140);
        // Mit Wort-Umbruch läuft der Text in neue Zeilen statt seitlich aus dem Dialog heraus.
        textEdit.WrapMode = TextEdit.LineWrappingMode.Boundary;
        content.AddChild(textEdit);

        var statusLabel = MakeWrapLabel("", 460);
        content.AddChild(statusLabel);

        var sendButton = new Button();
        sendButton.Text = Tr("Absenden");
        sendButton.CustomMinimumSize = new Vector2(0, 40);
        var centeredContainer = new CenterContainer();
        centeredContainer.AddChild(sendButton);
        content.AddChild(centeredContainer);

        var http = new HttpRequest();
        http.Timeout = 10.0;
        dialog.AddChild(http);

        http.RequestCompleted += (long result, long responseCode, string[] headers, byte[] body) =>
        {
            // Any non-200 answer, including a timeout after 10 s, counts as a failure.
            bool ok = result == (long)HttpRequest.Result.Success && responseCode == 200;
            statusLabel.Text = ok
                ? (isFeedback ? Tr("Danke! Dein Feedback ist angekommen. 🎉") : Tr("Danke! Dein Vorschlag ist angekommen. 🎉"))
                : Tr("Senden fehlgeschlagen — bitte später erneut versuchen.");
            // The button is re-enabled on success and on failure; only success clears the text, so
            // a failed message can be resent.
            sendButton.Disabled = false;
            if (ok) textEdit.Text = "";
        };

        sendButton.Pressed += () =>
        {
            string text = textEdit.Text.Trim();
            // Empty or whitespace-only text is ignored with no status message.
            if (string.IsNullOrEmpty(text)) return;
            sendButton.Disabled = true;
            statusLabel.Text = Tr("Sende...");
            var payload = new Godot.Collections.Dictionary
            {
                { "action", "submit" },
                { "app_key", "YOUR_APP_KEY" },
                { "kind", isFeedback ? "feedback" : "suggestion" },
                { "name", senderName },
                { "text", text },
                { "version", "0.1.23-alpha" }
            };
            // The button stays disabled until RequestCompleted fires, which stops double
            // submissions.
            http.Request(
                "https://api.duoblock.example/api/suggestions.php",
                new string[] { "Content-Type: application/json" },
                HttpClient.Method.Post,
                Json.Stringify(payload)
            );
        };

        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
        textEdit.GrabFocus();
    }

    /// <summary>Fetches the player's contribution rank, at most once every two minutes.</summary>
    private void RefreshMyGoalRank()
    {
        // Rank lookups only run when online use is allowed by the privacy settings.
        if (!PrivacySettings.OnlineAllowed) return;
        ulong now = Time.GetTicksMsec();
        // A stamp of 0 means never fetched; otherwise a new fetch waits 120000 ms, two minutes,
        // since the last attempt.
        if (_communityRankFetchedMs != 0 && now - _communityRankFetchedMs < 120000) return;
        string myVoter = CommunityGoalManager.Instance?.VoterId ?? "";
        // Voter ids shorter than 8 characters, including an empty one, are not sent.
        if (myVoter.Length < 8) return;
        // The stamp is set before the request, so failed requests also count toward the two-minute
        // wait.
        _communityRankFetchedMs = now;
        var http = new HttpRequest();
        http.Timeout = 10.0;
        // Each call makes its own request node, added to the menu and freed on completion or when
        // it fails to start.
        http.UseThreads = true;
        AddChild(http);
        http.RequestCompleted += (long result, long responseCode, string[] headers, byte[] body) =>
        {
            // Freed first so every return path below also removes the node.
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || responseCode != 200) return;
            Variant parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            if (parsed.VariantType != Variant.Type.Dictionary) return;
            Godot.Collections.Dictionary json = parsed.AsGodotDictionary();
            int newRank = 0;
            // A direct "my_rank" value wins; otherwise the rank is this voter's 1-based position
            // in "contributors", e.g. third entry gives rank 3.
            if (json.TryGetValue("my_rank", out Variant mrVal)) { newRank = (int)mrVal.AsDouble(); }
            else if (json.TryGetValue("contributors", out Variant cVal))
            {
                int r = 0;
                foreach (Variant c in cVal.AsGodotArray()) { r++;
                    string cv = c.AsGodotDictionary().TryGetValue("voter", out Variant vv) ? vv.AsString() : "";
                    if (cv == myVoter) { newRank = r; break; } }
            }
            // A rank of 0 means not found and keeps the old value; the label is only rewritten
            // when the rank changes.
            if (newRank > 0 && newRank != _communityMyRank)
            {
                _communityMyRank = newRank;
                var mgrLocal = CommunityGoalManager.Instance;
                if (mgrLocal != null && _communityContributionLabel != null)
                    _communityContributionLabel.Text = string.Format(Tr("Dein Beitrag: {0:N0} Linien · Platz {1}"), mgrLocal.MyContribution, newRank);
            }
        };
        Error herr = http.Request("https://api.duoblock.example/api/community_goal.php?action=contributors&voter=" + myVoter);
        if (herr != Error.Ok) http.QueueFree();
    }

    /// <summary>Refreshes the community goal widget in place.</summary>
    private void UpdateCommunityGoalWidget()
    {
        var mgr = CommunityGoalManager.Instance;
        if (mgr == null || _communityProgressBar == null) return;

        // The bar gets the raw global line count; its range is set where the bar is made.
        _communityProgressBar.Value = mgr.GlobalLines;
        // The goal is written as a fixed 10000 lines, e.g. "4,210 / 10,000 Linien" in the current
        // culture's number format.
        _communityProgressLabel.Text = string.Format(Tr("{0:N0} / {1:N0} Linien"), mgr.GlobalLines, 10000L);
        _communityContributionLabel.Text = _communityMyRank > 0
            ? string.Format(Tr("Dein Beitrag: {0:N0} Linien · Platz {1}"), mgr.MyContribution, _communityMyRank)
            : string.Format(Tr("Dein Beitrag: {0:N0} Linien"), mgr.MyContribution);
        // Called on every widget update; the two-minute limit inside keeps it from hitting the
        // server each time.
        RefreshMyGoalRank();

        // Connection indicator.
        { bool liveRead = PrivacySettings.OnlineAllowed && mgr.IsOnline;
          // The dot is green only when online use is allowed and the manager reports a connection.
          if (_communityLiveDot != null) {
            _communityLiveDot.Text = liveRead ? Tr("🟢 live") : Tr("🔴 offline");
            _communityLiveDot.AddThemeColorOverride("font_color", liveRead ? new Color(0.45f, 0.9f, 0.55f) : new Color(0.95f, 0.5f, 0.45f));
          } }
        // Status text by priority: unlocked, privacy consent pending, online features off, online
        // (empty), else offline.
        if (mgr.IsUnlocked)
        {
            _communityStatusLabel.Text = Tr("🎉 FREIGESCHALTET!");
            _communityStatusLabel.LabelSettings.FontColor = new Color(1f, 0.85f, 0.2f);
        }
        else if (!PrivacySettings.ConsentShown)
            _communityStatusLabel.Text = Tr("Warte auf deine Datenschutz-Bestätigung");
        else if (!PrivacySettings.OnlineFeaturesEnabled)
            _communityStatusLabel.Text = Tr("Online-Funktionen deaktiviert (⋯-Menü)");
        else if (mgr.IsOnline)
            _communityStatusLabel.Text = "";
        else
            _communityStatusLabel.Text = Tr("📡 Offline — zählt lokal, wird nachgemeldet");

        // The same test as the dot, used to gate the vote, news contact and feedback buttons.
        bool live = PrivacySettings.OnlineAllowed && mgr.IsOnline;
        string liveReason = PrivacySettings.OnlineAllowed
            ? Tr("📡 Gerade offline — sobald Verbindung besteht, wieder verfügbar.")
            : Tr("In den Datenschutz-Einstellungen (⋯-Menü) deaktiviert.");

        // Gate: voting unlocks at 10 cleared lines.
        int vttLines = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService")?.GetStat<int>("total_lines_cleared") ?? 0;
        // Voting opens at 10 cleared lines, while submitting own ideas inside the vote dialog
        // needs 50.
        bool votingUnlocked = vttLines >= 10;
        if (_voteButton != null)
        {
            // The line gate's tooltip wins over the offline reason, so a new player first sees
            // progress such as "(4/10)".
            _voteButton.Disabled = !live || !votingUnlocked;
            _voteButton.TooltipText = !votingUnlocked
                ? string.Format(Tr("🔓 Ab 10 geklärten Linien ({0}/10)"), vttLines)
                : (live ? Tr("Ansehen, abstimmen oder eigene Idee einreichen.") : liveReason);
        }
        // Buttons that are enabled clear their tooltip; disabled ones explain either offline state
        // or privacy opt-out.
        if (_newsContactButton != null) { _newsContactButton.Disabled = !live; _newsContactButton.TooltipText = live ? "" : liveReason; }
        if (_feedbackButton != null) { _feedbackButton.Disabled = !live; _feedbackButton.TooltipText = live ? "" : liveReason; }
    }

    private void ShowFeedbackDialog()
    {
        // Opens the shared submit dialog with feedback texts and kind "feedback".
        ShowSubmitDialog(true);
    }

    /// <summary>Lists the locally recorded replays with play, verify, share and challenge actions.</summary>
    private void ShowReplayListDialog()
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("🎬 Replays — deine Partien");
        dialog.OkButtonText = Tr("Schließen");
        StyleMenuDialog(dialog);
        AddChild(dialog);

        var content = new VBoxContainer();
        content.CustomMinimumSize = new Vector2(520, 0);
        content.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(content);

        content.AddChild(MakeWrapLabel(Tr("Jede Einzelspieler-Partie wird als Zugfolge aufgezeichnet (Seed + Züge — der Score ergibt sich beim Abspielen, fälschungssicher). ESC beendet die Wiedergabe."), 490, 13, new Color(0.75f, 0.8f, 0.9f)));

        // Community replays need an online connection.
        bool online = PrivacySettings.OnlineAllowed && CommunityGoalManager.Instance?.IsOnline == true;
        // The button is disabled while offline; when pressed it hides this dialog, which then
        // frees itself, before opening the community list.
        var communityBtn = new Button();
        communityBtn.Text = Tr("Community-Replays ansehen");
        communityBtn.CustomMinimumSize = new Vector2(0, 34);
        communityBtn.Disabled = !online;
        if (!online) communityBtn.TooltipText = Tr("📡 Gerade offline — sobald Verbindung besteht, wieder verfügbar.");
        communityBtn.Pressed += () => { dialog.Hide(); ShowCommunityReplaysDialog(); };
        content.AddChild(communityBtn);

        // Same sizing as the vote list but roomier: clamped to 160–320 px from the viewport height
        // minus 300.
        int listHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - 300, 160, 320);
        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(0, listHeight);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        content.AddChild(scroll);
        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", 6);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(list);

        // Replay-Dateinamen kodieren Zeitpunkt + Ergebnis: <YYYYMMDD>_<HHMMSS>_<score>.duoreplay
        // — Dateien ohne dieses Muster fallen auf den Rohnamen zurück.
        var entries = new System.Collections.Generic.List<(string file, string label)>();
        // A missing replay folder gives null and just yields an empty list.
        using (var dir = DirAccess.Open("user://replays_v2"))
        {
            if (dir != null)
                foreach (string file in dir.GetFiles())
                    if (file.EndsWith(".duoreplay"))
                    {
                        string stripped = file.Replace(".duoreplay", "");
                        string label = stripped;
                        var parts = stripped.Split('_');
                        // Only names with three underscore parts and an 8-character first part get
                        // a friendly label; others keep the name without extension.
                        if (parts.Length == 3 && parts[0].Length == 8)
                        {
                            // The label shows day and month taken from the date part, without a
                            // year.
                            string date = parts[0].Substring(6, 2) + "." + parts[0].Substring(4, 2) + ".";
                            string time = parts[1].Substring(0, 2) + ":" + parts[1].Substring(2, 2);
                            // A time part of "143005" gives "14:30"; a score that does not parse
                            // as a number is shown as 0 points.
                            label = string.Format(Tr("{0} {1} Uhr — {2:N0} Punkte"), date, time, long.TryParse(parts[2], out long rs) ? rs : 0);
                        }
                        entries.Add((file, label));
                    }
        }
        // Neueste Dateinamen sortieren oben (YYYYMMDD_HHMMSS sortiert alphabetisch = chronologisch).
        entries.Sort((a, b) => string.CompareOrdinal(b.file, a.file));

        // The empty note goes into the list itself, so the scroll area keeps its height.
        if (entries.Count == 0)
        {
            var empty = MakeWrapLabel(Tr("Noch keine Replays — spiele erst eine Einzelspieler-Partie zu Ende."), 470);
            list.AddChild(empty);
        }
        var shareStatus = MakeWrapLabel("", 490, 12, new Color(0.75f, 0.85f, 0.75f));
        content.AddChild(shareStatus);   // unter der Liste

        // Each row captures its own path, share button and status label, so the handlers act on
        // that replay only.
        foreach (var (file, label) in entries)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            list.AddChild(row);

            var rowLabel = MakeWrapLabel(label, 240, 14);
            rowLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(rowLabel);

            // Play and verify emit signals with this path; loading the replay happens in whoever
            // listens to them.
            string path = "user://replays_v2/" + file;
            var playBtn = new Button();
            playBtn.Text = Tr("▶ Ansehen");
            playBtn.CustomMinimumSize = new Vector2(104, 34);
            playBtn.Pressed += () => { dialog.Hide(); EmitSignal(SignalName.PlayReplayRequested, path); };
            row.AddChild(playBtn);

            var verifyBtn = new Button();
            verifyBtn.Text = "⚡";
            verifyBtn.TooltipText = Tr("DuoVerify: Lauf in Sekunden nachsimulieren und prüfen");
            verifyBtn.CustomMinimumSize = new Vector2(40, 34);
            verifyBtn.Pressed += () => { dialog.Hide(); EmitSignal(SignalName.VerifyReplayRequested, path); };
            row.AddChild(verifyBtn);

            var shareBtn = new Button();
            shareBtn.Text = Tr("Teilen");
            shareBtn.CustomMinimumSize = new Vector2(96, 34);
            shareBtn.Disabled = !online;
            if (!online) shareBtn.TooltipText = Tr("📡 Gerade offline — sobald Verbindung besteht, wieder verfügbar.");
            // UploadReplay gets the row's own button so it can change that button during the
            // upload.
            Button btnRef = shareBtn;
            shareBtn.Pressed += () => { UploadReplay(path, btnRef, shareStatus); };
            row.AddChild(shareBtn);

            var challengeBtn = new Button();
            challengeBtn.Text = "⚔️";
            challengeBtn.TooltipText = Tr("Nachspielen: exakt dieselben Steine, schlag die Punktzahl dieses Laufs!");
            challengeBtn.CustomMinimumSize = new Vector2(40, 34);
            challengeBtn.Pressed += () =>
            {
                // A null code means the replay lacks the data needed for a duel, so nothing else
                // is changed.
                string replayCode = TryBuildDuelCodeFromReplay(path);
                if (replayCode == null)
                {
                    shareStatus.Text = Tr("Dieses Replay trägt noch nicht alle Duell-Daten (zu altes Format).");
                    return;
                }
                // The whole replay text is stored on GameManager as the ghost before joining, so
                // the challenge can show the old run next to the player.
                using (var rf = FileAccess.Open(path, FileAccess.ModeFlags.Read))
                {
                    if (rf != null) { GameManager.ActiveGhostReplayText = rf.GetAsText(); GameManager.ActiveGhostName = Tr("Dein alter Lauf"); }
                }
                dialog.Hide();
                // The dialog is hidden first, which frees it, then the challenge starts with the
                // built code.
                JoinChallenge(replayCode);
            };
            row.AddChild(challengeBtn);
        }

        // Hiding by close, play, verify or challenge frees the dialog the same way.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }
}
