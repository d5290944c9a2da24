/*
 * Builds the main menu's bottom-left news widget and runs its online checks. It fetches an
 * announcement feed and a version manifest over HTTP, then shows a headline, an update notice or
 * an alpha-expiry warning, and opens an archive dialog on demand. It also posts JSON payloads to a
 * room API. The news request callback fills _lastNewsMessages, which the archive dialog reads.
 * CheckForUpdate sets _updateUrl, which the notice button and the expiry dialog use, and it shares
 * _updateNoticeButton with CheckAlphaExpiry. CreateNewsWidget has to run first: until it creates
 * _newsHttp, RefreshNews does nothing.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class MainMenu : Control
{
    // Neuigkeiten-Feed: komplettes Archiv als Dialog
    void ShowNewsArchiveDialog()
    {
        // The list is only filled by the news request callback, so before a successful fetch the
        // archive simply does not open.
        if (_lastNewsMessages.Count == 0) return;
        var dialog = new AcceptDialog { Title = Tr("📰 Alle Neuigkeiten"), OkButtonText = Tr("Schließen") };
        StyleMenuDialog(dialog);
        AddChild(dialog);
        var vb = new VBoxContainer();
        vb.CustomMinimumSize = new Vector2(540, 0);
        vb.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(vb);
        // The scroll height is the viewport height minus 260, clamped to 220–440. A 600 px
        // viewport gives 340, a 400 px viewport is raised to 220 and a 1080 px viewport is capped
        // at 440.
        int newsScrollHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - 260, 220, 440);
        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(0, newsScrollHeight);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        vb.AddChild(scroll);
        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", 12);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(list);
        foreach (var msg in _lastNewsMessages)
        {
            // Missing keys become empty strings, so a partly filled message still yields its three
            // labels in the same order.
            string title = msg.TryGetValue("title", out var t) ? t.AsString() : "";
            string text = msg.TryGetValue("text", out var tx) ? tx.AsString() : "";
            string ts = msg.TryGetValue("date", out var d) ? d.AsString() : "";
            var lbl = MakeWrapLabel("📢 " + title, 500f, 15, new Color(0.75f, 0.85f, 1f, 1f));
            list.AddChild(lbl);
            list.AddChild(MakeWrapLabel(ts, 500f, 11, new Color(0.55f, 0.6f, 0.72f, 1f)));
            list.AddChild(MakeWrapLabel(text, 500f, 13, new Color(0.85f, 0.89f, 0.97f, 1f)));
        }
        // The dialog frees itself once hidden, so each call builds a new one instead of reusing an
        // old instance.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }

    void CreateNewsWidget()
    {
        // Dezentes Neuigkeiten-Widget unten links
        _newsPanel = new PanelContainer();
        _newsPanel.Name = "NewsWidget";
        var nsty = new StyleBoxFlat();
        nsty.BgColor = new Color(0.05f, 0.07f, 0.12f, 0.85f);
        nsty.SetCornerRadiusAll(8);
        nsty.BorderColor = new Color(1f, 1f, 1f, 0.08f);
        nsty.SetBorderWidthAll(1);
        nsty.ContentMarginLeft = 8; nsty.ContentMarginRight = 8;
        nsty.ContentMarginTop = 5; nsty.ContentMarginBottom = 5;
        _newsPanel.AddThemeStyleboxOverride("panel", nsty);
        AddChild(_newsPanel);
        // The anchors pin the panel to the bottom-left corner. With these offsets it spans x 10 to
        // 260 and sits between 88 and 30 px above the bottom edge, and vertical growth goes
        // upward.
        _newsPanel.AnchorLeft = 0; _newsPanel.AnchorRight = 0;
        _newsPanel.AnchorTop = 1; _newsPanel.AnchorBottom = 1;
        _newsPanel.GrowHorizontal = Control.GrowDirection.End;
        _newsPanel.GrowVertical = Control.GrowDirection.Begin;
        _newsPanel.OffsetLeft = 10; _newsPanel.OffsetRight = 260;
        _newsPanel.OffsetTop = -88; _newsPanel.OffsetBottom = -30;
        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 4);
        _newsPanel.AddChild(vb);
        _updateNoticeButton = new Button();
        _updateNoticeButton.Flat = true;
        // The button stays hidden until CheckForUpdate finds a newer version or CheckAlphaExpiry
        // shows its countdown.
        _updateNoticeButton.Visible = false;
        _updateNoticeButton.Alignment = HorizontalAlignment.Left;
        _updateNoticeButton.CustomMinimumSize = new Vector2(230, 22);
        _updateNoticeButton.AddThemeFontSizeOverride("font_size", 12);
        _updateNoticeButton.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
        // A click does nothing while no download URL has been received from the version check.
        _updateNoticeButton.Pressed += () => { if (!string.IsNullOrEmpty(_updateUrl)) OS.ShellOpen(_updateUrl); };
        vb.AddChild(_updateNoticeButton);
        _newsHeadlineButton = new Button();
        _newsHeadlineButton.Flat = true;
        _newsHeadlineButton.Text = Tr("📢 Neuigkeiten");
        _newsHeadlineButton.TooltipText = Tr("Anklicken: alle Neuigkeiten lesen");
        _newsHeadlineButton.ClipText = true;
        _newsHeadlineButton.Alignment = HorizontalAlignment.Left;
        _newsHeadlineButton.CustomMinimumSize = new Vector2(230, 22);
        _newsHeadlineButton.AddThemeFontSizeOverride("font_size", 12);
        _newsHeadlineButton.Pressed += () => { MarkNewsSeen(); UpdateNewsHeadline(); ShowNewsArchiveDialog(); };
        vb.AddChild(_newsHeadlineButton);
        _newsContactButton = new Button();
        _newsContactButton.Flat = true;
        _newsContactButton.Text = Tr("📨 Kontakt & Feedback");
        _newsContactButton.Alignment = HorizontalAlignment.Left;
        _newsContactButton.CustomMinimumSize = new Vector2(0, 22);
        _newsContactButton.AddThemeFontSizeOverride("font_size", 11);
        _newsContactButton.AddThemeColorOverride("font_color", new Color(0.62f, 0.68f, 0.8f, 1f));
        _newsContactButton.Pressed += ShowFeedbackDialog;
        vb.AddChild(_newsContactButton);
        _newsHttp = new HttpRequest();
        _newsHttp.Name = "NewsHttp";
        _newsHttp.Timeout = 10;
        AddChild(_newsHttp);
        // A single node is reused for every news fetch. Transport errors, non-200 codes, a body
        // that is not a dictionary, or a "messages" value that is not an array all leave the
        // previous list untouched.
        _newsHttp.RequestCompleted += (result, code, headers, body) => {
            if (result != (long)HttpRequest.Result.Success || code != 200) return;
            string raw = System.Text.Encoding.UTF8.GetString(body);
            if (Json.ParseString(raw).VariantType != Variant.Type.Dictionary) return;
            if (!Json.ParseString(raw).AsGodotDictionary().TryGetValue("messages", out var arrVar)
                || arrVar.VariantType != Variant.Type.Array) return;
            var arr = arrVar.AsGodotArray();
                // An empty array keeps the old messages, and only a non-empty array replaces the
                // whole list.
                if (arr.Count > 0)
                {
                    _lastNewsMessages.Clear();
                    foreach (var item in arr)
                        _lastNewsMessages.Add(item.AsGodotDictionary());
                    UpdateNewsHeadline();
                }
            };
        // Showing the menu again refetches news, subject to RefreshNews's two-minute throttle. It
        // forces an update check only when more than 300000 ms (five minutes) have passed since
        // the last one.
        VisibilityChanged += () => {
            if (!Visible) return;
            RefreshNews();
            if (Time.GetTicksMsec() - _lastUpdateCheckMs > 300000)
                CheckForUpdate(true);
        };
        // These are the initial calls. The unforced update check sets _updateChecked, so later
        // unforced calls return early.
        RefreshNews();
        CheckForUpdate();
        // Every 300 seconds the news is refetched, but the update check is forced only while the
        // menu is visible.
        var refresher = new Timer { WaitTime = 300, Autostart = true };
        refresher.Timeout += () => { RefreshNews(); if (Visible) CheckForUpdate(true); };
        AddChild(refresher);
    }

    /// <summary>
    /// Cuts everything from the first dash and reads up to three dot-separated integers, with
    /// missing parts left at 0. For example, "1.4-beta" gives [1,4,0].
    /// </summary>
    static int[] ParseVersionParts(string v)
    {
        int dash = v.IndexOf('-');
        if (dash >= 0) v = v.Substring(0, dash);
        var parts = v.Split('.');
        var nums = new int[3];
        for (int i = 0; i < 3 && i < parts.Length; i++)
            int.TryParse(parts[i], out nums[i]);
        return nums;
    }

    /// <summary>
    /// Compares the numbers part by part: major, then minor, then patch. "1.10.0" against "1.9.3"
    /// is newer because 10 &gt; 9. Equal versions such as "1.2" and "1.2.0" return false.
    /// </summary>
    static bool IsNewerVersion(string latest, string current)
    {
        var l = ParseVersionParts(latest);
        var c = ParseVersionParts(current);
        for (int i = 0; i < 3; i++)
        {
            if (l[i] > c[i]) return true;
            if (l[i] < c[i]) return false;
        }
        return false;
    }

    // Wanduhr, die nie rückwärts läuft: Server-Zeit, dazu ein Anker in der
    // userdir, der nur vorwärts laufen darf (gegen Zurückstellen des Datums).
    DateTime MonotonicUtcNow()
    {
        // If the anchor file cannot be loaded, the ConfigFile stays empty and GetValue falls back
        // to 0, so the first call stores the current time.
        DateTime now = ServerTime.UtcNow;
        var cfg = new ConfigFile();
        cfg.Load(ClockAnchorPath);
        long max = (long)cfg.GetValue("clock", "max_ticks", 0L);
        // Only a later time is written back. If the clock reads earlier than the stored maximum,
        // that maximum is returned instead, so the result never decreases across runs.
        if (now.Ticks > max)
        {
            cfg.SetValue("clock", "max_ticks", now.Ticks);
            cfg.Save(ClockAnchorPath);
            return now;
        }
        return new DateTime(max, DateTimeKind.Utc);
    }

    void CheckAlphaExpiry()
    {
        // Alpha-Frist: 60 Tage ab Stichtag, gemessen mit der monotonen Wanduhr.
        if (!DateTime.TryParse("2026-07-17",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTime alphaEnd))
            return;
        // This is the age in days since the parsed cutoff and can be negative before it.
        double age = (MonotonicUtcNow() - alphaEnd).TotalDays;
        // Past 60 days a dialog appears that quits the game. Between 53 and 60 days the notice
        // button shows a countdown, but only if the button is not already visible, so an update
        // notice is not overwritten.
        if (age > 60)
        {
            ShowAlphaExpiredDialog(string.Format(Tr("Diese Alpha-Version ist über {0} Tage alt und abgelaufen.\n" +
                "Bitte lade die aktuelle Version — die Alpha entwickelt sich schnell weiter!"), 60));
        }
        else if (age > 53 && _updateNoticeButton != null
                 && GodotObject.IsInstanceValid(_updateNoticeButton)
                 && !_updateNoticeButton.Visible)
        {
            // Rounds up, so an age of 55.3 days leaves ceil(4.7) = 5 days.
            int daysLeft = (int)Math.Ceiling(60.0 - age);
            _updateNoticeButton.Text = string.Format(Tr("⏳ Diese Alpha läuft in {0} Tagen ab"), daysLeft);
            _updateNoticeButton.AddThemeColorOverride("font_color", new Color(0.95f, 0.62f, 0.28f));
            _updateNoticeButton.Visible = true;
        }
    }

    void ShowAlphaExpiredDialog(string reason)
    {
        var dialog = new AcceptDialog { Title = Tr("⏳ Alpha abgelaufen"), OkButtonText = Tr("Beenden") };
        AddChild(dialog);
        StyleMenuDialog(dialog);

        var vb = new VBoxContainer();
        vb.CustomMinimumSize = new Vector2(440, 0);
        vb.AddThemeConstantOverride("separation", 12);
        dialog.AddChild(vb);

        var msg = new Label();
        msg.Text = reason + "\n\n" + Tr("Danke fürs Testen! 💙");
        msg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        msg.CustomMinimumSize = new Vector2(420, 0);
        msg.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.9f, 0.93f, 1f, 1f) };
        vb.AddChild(msg);

        // The download button exists only when an earlier version check supplied a URL. Pressing
        // it opens the page without closing the dialog.
        if (!string.IsNullOrEmpty(_updateUrl))
        {
            var dl = new Button();
            dl.Text = Tr("⬇️ Neueste Version herunterladen");
            dl.CustomMinimumSize = new Vector2(300, 44);
            var dlRow = new CenterContainer();
            dlRow.AddChild(dl);
            vb.AddChild(dlRow);
            dl.Pressed += () => OS.ShellOpen(_updateUrl);
        }
        // OK, cancel and any other hiding of the dialog all end the game, so the dialog cannot be
        // dismissed to keep playing.
        dialog.Confirmed += () => GetTree().Quit();
        dialog.Canceled += () => GetTree().Quit();
        dialog.VisibilityChanged += () => { if (!dialog.Visible) GetTree().Quit(); };
        dialog.PopupCentered();
    }

    // Versionsprüfung: plattformabhängige Download-URL (url_mac / url_linux),
    // sonst die allgemeine url.
    void CheckForUpdate(bool force = false)
    {
        // force only bypasses the one-shot flag, while the privacy setting blocks even forced
        // checks.
        if (_updateChecked && !force) return;
        if (!PrivacySettings.OnlineAllowed) return;
        // The flag and timestamp are set before the request is sent, so a failed request still
        // counts as a check for the five-minute rule.
        _updateChecked = true;
        _lastUpdateCheckMs = Time.GetTicksMsec();
        // Each check gets its own node, which the callback frees first thing.
        var http = new HttpRequest();
        http.Timeout = 10;
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) =>
        {
            http.QueueFree();
            if (result != (long)HttpRequest.Result.Success || code != 200 || body == null) return;
            string raw = System.Text.Encoding.UTF8.GetString(body);
            if (Json.ParseString(raw).VariantType != Variant.Type.Dictionary) return;
            var data = Json.ParseString(raw).AsGodotDictionary();
            string latest = data.TryGetValue("latest", out var l) ? l.AsString() : "";
            if (latest == "") return;
            _serverLatest = latest;
            _serverNote = data.TryGetValue("note", out var nt) ? nt.AsString() : "";
            // The OS name selects the key. An empty or missing platform URL falls back to the
            // generic "url", and if that is missing too, to an empty string.
            string platformKey = OS.GetName() switch { "macOS" => "url_mac", "Linux" => "url_linux", _ => "url" };
            _updateUrl = data.TryGetValue(platformKey, out var up) && up.AsString() != ""
                         ? up.AsString()
                         : (data.TryGetValue("url", out var wu) ? wu.AsString() : "");
            // A minimum version newer than the installed one shows the same quitting dialog as
            // alpha expiry and skips the update notice.
            if (data.TryGetValue("min_supported", out var ms) && ms.AsString() != ""
                && IsNewerVersion(ms.AsString(), GameVersion.Version))
            {
                ShowAlphaExpiredDialog(string.Format(Tr(
                    "Diese Version (v{0}) wird vom Server nicht mehr unterstützt (mindestens: v{1})."),
                    GameVersion.Version, ms.AsString()));
                return;
            }
            if (!IsNewerVersion(latest, GameVersion.Version))
                return; // bereits aktuell
            // The button may already have been freed by the time the response arrives, and
            // IsInstanceValid guards against that.
            if (_updateNoticeButton != null && GodotObject.IsInstanceValid(_updateNoticeButton))
            {
                _updateNoticeButton.Text = string.Format(Tr("⬆️ Neue Alpha v{0} verfügbar!"), latest);
                _updateNoticeButton.TooltipText = _updateUrl == ""
                    ? Tr("Frag nach dem neuen ZIP — oder bald bequem über itch.io.")
                    : Tr("Anklicken: Download-Seite öffnen");
                _updateNoticeButton.Visible = true;
            }
            GD.Print($"⬆️ Update verfügbar: v{latest} (installiert: v{GameVersion.Version})");
        };
        http.Request("https://game-server.example/api/version.json");
    }

    void RefreshNews()
    {
        if (_newsHttp == null)
            return;
        if (!PrivacySettings.OnlineAllowed)
            return;
        ulong now = Time.GetTicksMsec();
        // Fetches at most once per 120000 ms (two minutes), and 0 means nothing has been fetched
        // yet. A last fetch at 50000 with now at 100000 gives 50000 < 120000, so the call returns.
        if (_lastNewsFetchMs != 0 && now - _lastNewsFetchMs < 120000)
            return;
        _lastNewsFetchMs = now;
        // A pending request is cancelled first because an HttpRequest node handles one request at
        // a time and would reject a new one while busy.
        _newsHttp.CancelRequest();
        _newsHttp.Request("https://game-server.example/api/announcements.php");
    }

    /// <summary>
    /// Returns the fallback when the dictionary is null or lacks the key. RoomOk is true only when
    /// an "ok" entry exists and converts to true.
    /// </summary>
    static Variant RoomVal(Godot.Collections.Dictionary? d, string key, Variant fallback)
        => (d != null && d.TryGetValue(key, out var v)) ? v : fallback;
    static bool RoomOk(Godot.Collections.Dictionary? d)
        => d != null && d.TryGetValue("ok", out var v) && v.AsBool();

    void RoomAddMyStats(Godot.Collections.Dictionary payload)
    {
        var stats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        // If the statistics node is absent, each field is set to 0.
        payload["duo_avg"]     = stats?.GetStat("duo_wert_avg", 0) ?? 0;
        payload["best_score"]  = stats?.GetStat("highest_score", 0) ?? 0;
        payload["total_lines"] = stats?.GetStat("total_lines_cleared", 0) ?? 0;
    }

    void RoomPost(Godot.Collections.Dictionary payload, Action<bool, Godot.Collections.Dictionary?> done)
    {
        // Writes into the caller's dictionary, so the payload afterwards contains the app key and
        // voter id.
        payload["app_key"] = "YOUR_ROOM_APP_KEY";
        payload["voter"]   = CommunityGoalManager.Instance?.VoterId ?? "";
        var http = new HttpRequest { Timeout = 10 };
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) =>
        {
            http.QueueFree();
            // Transport failures and non-200 codes report (false, null). Otherwise the flag tells
            // whether the body parsed to a dictionary.
            if (result != (long)HttpRequest.Result.Success || code != 200) { done(false, null); return; }
            string raw = System.Text.Encoding.UTF8.GetString(body);
            var parsed = Json.ParseString(raw);
            done(parsed.VariantType == Variant.Type.Dictionary, parsed.AsGodotDictionary());
        };
        // When Request fails to start, no completion signal follows, so the node is freed and
        // failure is reported here.
        if (http.Request(RoomApiUrl, new[] { "Content-Type: application/json" },
                HttpClient.Method.Post, Json.Stringify(payload)) != Error.Ok)
        {
            http.QueueFree();
            done(false, null);
        }
    }
}
