/*
 * Keeps a per-device roster of local player names, each with an optional pair of handling times in
 * milliseconds, and turns name fields into drop-down pickers filled from this roster, the
 * signed-in account and guest sessions. On first use the roster is read into a static dictionary
 * and merged with names from an older config file. After each change the whole dictionary is
 * written back to the main file. TimingFor resolves seconds per player from the guest session
 * first, then the roster, then the supplied global values, and ApplyTiming and RestoreGlobalTiming
 * push the result into an InputManager around a run. Picker entries open dialogs that create a
 * name, link guests through a polled server code shown as a QR image, or sign a guest in with an
 * account.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Persistente Spielerliste für die lokalen Multiplayer-Modi.
/// Namen werden einmal angelegt und danach nur noch gepickt statt getippt —
/// gespeichert in user://local_players.cfg (je Gerät).
/// </summary>
public static class LocalPlayerRoster
{
    /// <summary>
    /// Main store: a "roster" section holds the name array, and a "timing" section holds one
    /// "&lt;name&gt;_das" and one "&lt;name&gt;_arr" integer key per name.
    /// </summary>
    private const string Path = "user://local_players.cfg";
    /// <summary>
    /// This file is only read, from its "players"/"names" entry. Its names reach the main file on
    /// the next Save, because Save writes out the whole cache.
    /// </summary>
    private const string LegacyPath = "user://known_players.cfg"; // frühere Rangliste-Namen — wird mit-gelesen

    /// <summary>
    /// In-memory roster mapping each trimmed name to its stored milliseconds, where 0 means "use
    /// the global value". It stays null until Load runs, and every public accessor except
    /// GlobalTiming, ApplyTiming, RestoreGlobalTiming and AttachPicker calls Load first.
    /// </summary>
    private static Dictionary<string, (int Das, int Arr)> _cache;

    /// <summary>Lädt die Liste beim ersten Zugriff — nachfolgende Aufrufe sind In-Memory.</summary>
    private static void Load()
    {
        // The cache is assigned before any file is read, so a missing or unreadable file leaves an
        // empty roster that this class never tries to reload.
        if (_cache != null) return;
        _cache = new Dictionary<string, (int, int)>();
        var cfg = new ConfigFile();
        if (cfg.Load(Path) == Error.Ok)
        {
            // A missing key yields an empty array, so a file without a roster section simply adds
            // nothing.
            var names = cfg.GetValue("roster", "names", new string[0]).AsStringArray();
            foreach (var n in names)
            {
                int d = cfg.GetValue("timing", n + "_das", 0).AsInt32();
                int a = cfg.GetValue("timing", n + "_arr", 0).AsInt32();
                // Timing values are read before the whitespace check, but only non-blank names are
                // kept, and a missing timing key falls back to 0.
                if (!string.IsNullOrWhiteSpace(n)) _cache[n] = (d, a);
            }
        }
        // Legacy names load after the main file, so a name present in both keeps its stored
        // timing; legacy-only names start with 0/0.
        var legacy = new ConfigFile();
        if (legacy.Load(LegacyPath) == Error.Ok)
        {
            var names = legacy.GetValue("players", "names", new string[0]).AsStringArray();
            foreach (var n in names)
                if (!string.IsNullOrWhiteSpace(n) && !_cache.ContainsKey(n)) _cache[n] = (0, 0);
        }
    }

    private static void Save()
    {
        var cfg = new ConfigFile();
        // The whole file is rebuilt from the cache each time, so entries that are no longer in the
        // dictionary disappear from disk.
        cfg.SetValue("roster", "names", _cache.Keys.ToArray());
        foreach (var (n, t) in _cache)
        {
            cfg.SetValue("timing", n + "_das", t.Das);
            cfg.SetValue("timing", n + "_arr", t.Arr);
        }
        cfg.Save(Path);
    }

    /// <summary>Alle bekannten Namen.</summary>
    public static List<string> Names()
    {
        Load();
        // Returns a fresh list, so callers can modify it without touching the cache.
        return _cache.Keys.ToList();
    }

    /// <summary>Legt einen Namen an (falls noch unbekannt) und prägt ihn in der Liste ein.</summary>
    public static void EnsureExists(string name)
    {
        // Null becomes empty, and surrounding whitespace is stripped so " Ann " and "Ann" count as
        // the same key.
        name = (name ?? "").Trim();
        if (name.Length < 1) return;
        Load();
        // An existing name returns without saving, so its stored timing is never reset to 0/0.
        if (_cache.ContainsKey(name)) return;
        _cache[name] = (0, 0);
        Save();
    }

    /// <summary>Persönliche Handling-Einstellung je Name (Millisekunden; 0 = globaler Wert).</summary>
    public static void SetTiming(string name, int dasMs, int arrMs)
    {
        name = (name ?? "").Trim();
        if (name.Length < 1) return;
        Load();
        // Values are clamped before storing, e.g. SetTiming("Ann", 700, -5) stores (500, 0). This
        // also adds the name if it was unknown.
        _cache[name] = (Mathf.Clamp(dasMs, 0, 500), Mathf.Clamp(arrMs, 0, 200));
        Save();
    }

    /// <summary>Handling-Werte (Sek.) für diesen Spieler — Gast > Gerätelokal > global.</summary>
    public static (float das, float arr) TimingFor(string name, float gDas, float gArr)
    {
        Load();
        // A guest slot wins over the roster. Its two values are treated as milliseconds, with 0
        // falling back to the global value.
        var g = GuestSession.TimingOfSlot(name);
        if (g != null) return (g.Value.Item1 > 0 ? g.Value.Item1 / 1000f : gDas, g.Value.Item2 > 0 ? g.Value.Item2 / 1000f : gArr);
        // An unknown or blank name gets the global values unchanged.
        if (string.IsNullOrWhiteSpace(name) || !_cache.TryGetValue(name.Trim(), out var t))
            return (gDas, gArr);
        // Each value is handled on its own, e.g. a stored (120, 0) with global arr 0.033 gives
        // (0.12, 0.033) seconds.
        return (t.Das > 0 ? t.Das / 1000f : gDas, t.Arr > 0 ? t.Arr / 1000f : gArr);
    }

    /// <summary>Die globale Handling-Einstellung (erstes InputManager-Kind des Root-Fensters).</summary>
    public static (float das, float arr) GlobalTiming(Node anyNode)
    {
        // Searches the whole tree below the root for a node named exactly "InputManager". The cast
        // yields null if that node is of another type.
        var input = anyNode?.GetTree()?.Root?.FindChild("InputManager", true, false) as InputManager;
        var cfg = input?.GetInputSettings();
        // The literal seconds are returned whenever no node or settings are found, including a
        // null anyNode.
        return (cfg?.DasDelay ?? 0.167f, cfg?.ArrRate ?? 0.033f);
    }

    /// <summary>Was ist fürs Speicherfenster gespeichert? (0/0 → Global gewählt, kein Override).</summary>
    public static (int dasMs, int arrMs) RawTiming(string name)
    {
        Load();
        // Lets a settings dialog show 0/0 for names that are unknown or have no override, without
        // converting to seconds.
        return _cache.TryGetValue((name ?? "").Trim(), out var t) ? t : (0, 0);
    }

    /// <summary>Lokaler Multiplayer: Handling auf den gerade aktivierten Spieler umstellen (Tasten bleiben global).</summary>
    public static void ApplyTiming(Node anyNode, string playerName)
    {
        // The screen's own InputManager (e.g. the hot seat's) steers the run; the main one only without it.
        var input = anyNode?.FindChild("*InputManager", true, false) as InputManager ?? anyNode?.GetTree()?.Root?.FindChild("InputManager", true, false) as InputManager;
        // Without any InputManager nothing changes and nothing is logged.
        if (input == null) return;
        var cfg = input.GetInputSettings();
        // The manager's own settings serve as the global fallback for values that the player
        // leaves at 0.
        var (das, arr) = TimingFor(playerName, cfg?.DasDelay ?? 0.167f, cfg?.ArrRate ?? 0.033f);
        input.SetTimingSettings(das, arr);
        GD.Print($"👥 Handling für '{playerName}': DAS {das * 1000f:F0} ms, ARR {arr * 1000f:F0} ms");
    }

    /// <summary>Nach den Läufen wieder die globalen Handling-Zeiten scharf schalten.</summary>
    public static void RestoreGlobalTiming(Node anyNode)
    {
        // Uses the same lookup as ApplyTiming, so the manager that got a player's timing is the
        // one reset here.
        var input = anyNode?.FindChild("*InputManager", true, false) as InputManager ?? anyNode?.GetTree()?.Root?.FindChild("InputManager", true, false) as InputManager;
        var cfg = input?.GetInputSettings();
        // Requires both the manager and its settings; the stored settings are reapplied as the
        // active timing.
        if (input == null || cfg == null) return;
        input.SetTimingSettings(cfg.DasDelay, cfg.ArrRate);
    }

    /// <summary>Macht ein Namensfeld zum Picker: ▾ zeigt eigenes Konto, Gäste, bekannte Namen und die Anmelde-/Anlege-Einträge.</summary>
    public static MenuButton AttachPicker(Control host, LineEdit slot, System.Func<IEnumerable<LineEdit>> allSlots, System.Action<string> onPicked = null)
    {
        // The field becomes read-only, so names can only enter through the menu or the dialogs
        // below.
        slot.Editable = false;
        slot.TooltipText = host.Tr("Per ▾ auswählen — neue Namen über ➕");
        // Guest sessions are restored before the first popup, so guest names can appear in the
        // list.
        GuestSession.TryRestore();
        GuestSession.RestoreOthers();
        var button = new MenuButton { Text = "▾" };
        button.CustomMinimumSize = new Vector2(34, slot.CustomMinimumSize.Y);
        var popup = button.GetPopup();
        // The menu is rebuilt on every opening, so names taken by other slots or guests who joined
        // meanwhile are reflected.
        button.AboutToPopup += () =>
        {
            popup.Clear();
            // Collects the names currently shown in every other live slot, so a name can't be
            // picked twice.
            var taken = new HashSet<string>();
            foreach (var other in allSlots())
                if (other != null && other != slot && GodotObject.IsInstanceValid(other)) taken.Add(other.Text);
            string own = LiveMatchManager.Instance?.PlayerDisplayName() ?? "";
            // The account name needs at least two characters and carries a "⭐ " prefix, which is
            // stripped again on selection.
            if (own.Length > 1 && !taken.Contains(own)) popup.AddItem("⭐ " + own);
            foreach (var guest in GuestSession.AllDisplayNames())
                if (!taken.Contains(guest)) popup.AddItem("✔ " + guest);
            // Roster names equal to the account name are skipped, so it appears only once, as the
            // starred entry.
            foreach (var n in Names())
                if (n != own && !taken.Contains(n)) popup.AddItem(n);
            popup.AddItem(host.Tr("📱 Gäste per QR-Code anmelden …"));
            popup.AddItem(host.Tr("🔑 Gast mit eigenem Konto anmelden …"));
            popup.AddItem(host.Tr("➕ Neuer Spieler …"));
        };
        // Items are told apart by their text, so the action entries are matched by comparing
        // against the same translated strings used to add them.
        popup.IndexPressed += idx =>
        {
            string text = popup.GetItemText((int)idx);
            if (text == host.Tr("➕ Neuer Spieler …")) { ShowNewPlayerDialog(host, slot, allSlots, onPicked); return; }
            if (text == host.Tr("📱 Gäste per QR-Code anmelden …")) { ShowQrJoinDialog(host); return; }
            if (text == host.Tr("🔑 Gast mit eigenem Konto anmelden …")) { ShowGuestLoginDialog(host, slot, onPicked); return; }
            // Each prefix is one character plus a space, so Substring(2) leaves the bare name,
            // e.g. "✔ Lea" becomes "Lea".
            if (text.StartsWith("⭐ ") || text.StartsWith("✔ ")) text = text.Substring(2);
            slot.Text = text;
            onPicked?.Invoke(text);
        };
        return button;
    }

    /// <summary>Neuen Mitspieler anlegen; bei Namensgleichheit mit einem anderen Slot wird durchnummeriert.</summary>
    private static void ShowNewPlayerDialog(Control host, LineEdit targetSlot, System.Func<IEnumerable<LineEdit>> allSlots, System.Action<string> onPicked)
    {
        // The dialog is a child of host, and each of its close paths queues it for freeing.
        var dialog = new AcceptDialog { Title = host.Tr("Neuer Spieler"), OkButtonText = host.Tr("Anlegen") };
        dialog.Theme = MenuTheme.Get();
        host.AddChild(dialog);

        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(vb);

        vb.AddChild(new Label { Text = host.Tr("Wie heißt der neue Mitspieler?") });
        var nameEdit = new LineEdit { MaxLength = 20, CustomMinimumSize = new Vector2(260, 40) };
        vb.AddChild(nameEdit);

        void Commit()
        {
            // A blank entry does nothing, and the dialog still closes through its handlers.
            string name = nameEdit.Text.Trim();
            if (name.Length < 1) return;
            var taken = new HashSet<string>();
            foreach (var other in allSlots())
                if (other != null && other != targetSlot && GodotObject.IsInstanceValid(other)) taken.Add(other.Text);
            string unique = name;
            int n = 2;
            // Appends a counter until the name is free, e.g. "Max" with "Max" and "Max (2)" in
            // other slots becomes "Max (3)". The check covers only other slots, not the roster.
            while (taken.Contains(unique))
            {
                unique = $"{name} ({n})";
                n++;
            }
            // The possibly numbered name is stored, so it shows up in later pickers.
            EnsureExists(unique);
            // The slot may have been freed while the dialog was open, so it is checked before
            // writing.
            if (GodotObject.IsInstanceValid(targetSlot)) targetSlot.Text = unique;
            onPicked?.Invoke(unique);
        }

        dialog.Confirmed += () =>
        {
            Commit();
            dialog.QueueFree();
        };
        // Pressing Enter commits without the OK button, so the dialog is hidden and freed here.
        nameEdit.TextSubmitted += _ =>
        {
            Commit();
            dialog.Hide();
            dialog.QueueFree();
        };
        // Catches every other way of closing, such as the close button or Escape.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible) dialog.QueueFree();
        };

        dialog.PopupCentered();
        nameEdit.GrabFocus();
    }

    private const string GuestLinkUrl = "https://duoblock.example/api/guest_link.php";

    /// <summary>
    /// Sends a JSON POST to the guest-link endpoint and reports through done whether the call
    /// succeeded, together with the parsed reply if one was parsed.
    /// </summary>
    private static void GlPost(Node owner, Godot.Collections.Dictionary payload, System.Action<bool, Godot.Collections.Dictionary> done)
    {
        // Both fields are added to the caller's dictionary before sending, so the caller's payload
        // is changed.
        payload["app_key"] = "APP_KEY_PLACEHOLDER"; // Anti-Drittanbieter-Key
        payload["voter"] = CommunityGoalManager.Instance?.VoterId ?? "";
        // The request node lives under owner, so freeing owner also ends a pending request.
        var http = new HttpRequest { Timeout = 10, UseThreads = true };
        owner.AddChild(http);
        http.RequestCompleted += (result, code, headers, body) =>
        {
            http.QueueFree();
            // A transport failure or an empty body reports false with no dictionary.
            if (result != 0 || body == null || body.Length == 0) { done(false, null); return; }
            Variant parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            var j = parsed.VariantType == Variant.Type.Dictionary ? parsed.AsGodotDictionary() : null;
            // Success needs HTTP 200, a JSON object and a truthy "success" field. On failure the
            // parsed object is still passed on when there is one.
            bool ok = code == 200 && j != null && j.TryGetValue("success", out var sv) && sv.AsBool();
            done(ok, j);
        };
        // If the request can't even start, the node is freed and done is called right away, so
        // done always runs once.
        if (http.Request(GuestLinkUrl, new[] { "Content-Type: application/json" }, HttpClient.Method.Post, Json.Stringify(payload)) != Error.Ok)
        { http.QueueFree(); done(false, null); }
    }

    /// <summary>Gäste per QR anmelden: ein gemeinsamer Code; jeder scannt mit dem eigenen Handy und meldet sich dort an.</summary>
    private static void ShowQrJoinDialog(Control host)
    {
        // Creates one shared link code, shows it as text and as a QR image, and keeps polling for
        // members until the dialog closes.
        var dialog = new AcceptDialog { Title = host.Tr("Gäste per QR anmelden"), OkButtonText = host.Tr("Fertig") };
        dialog.Theme = MenuTheme.Get();
        host.AddChild(dialog);

        var vb = new VBoxContainer { CustomMinimumSize = new Vector2(380, 0) };
        vb.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(vb);

        var hint = new Label
        {
            Text = host.Tr("Alle Mitspieler scannen DENSELBEN Code und melden sich am eigenen Handy an — mit E-Mail oder #Tag + Passwort. Das Passwort bleibt auf ihrem Gerät."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(360, 0)
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        hint.AddThemeColorOverride("font_color", new Color(0.75f, 0.80f, 0.90f));
        vb.AddChild(hint);

        var qrRect = new TextureRect
        {
            CustomMinimumSize = new Vector2(240, 240),
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest
        };
        var qrHold = new CenterContainer();
        qrHold.AddChild(qrRect);
        vb.AddChild(qrHold);

        var codeLabel = new Label { Text = host.Tr("Erzeuge Code …"), HorizontalAlignment = HorizontalAlignment.Center };
        codeLabel.AddThemeFontSizeOverride("font_size", 20);
        codeLabel.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
        vb.AddChild(codeLabel);

        var urlLabel = new Label { Text = "duoblock.example/api/join.php", HorizontalAlignment = HorizontalAlignment.Center };
        urlLabel.AddThemeFontSizeOverride("font_size", 11);
        urlLabel.AddThemeColorOverride("font_color", new Color(0.60f, 0.66f, 0.78f));
        vb.AddChild(urlLabel);

        var membersLabel = new Label { Text = host.Tr("Angemeldet: —"), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(360, 0) };
        membersLabel.AddThemeFontSizeOverride("font_size", 13);
        vb.AddChild(membersLabel);

        // Checked by default. The choice is read once, when the dialog closes.
        var rememberCheck = new CheckBox { Text = host.Tr("Gäste auf diesem Gerät merken"), ButtonPressed = true };
        vb.AddChild(rememberCheck);

        // Stays empty until the create call succeeds, which keeps the poll timer idle.
        string linkCode = "";
        GlPost(dialog, new Godot.Collections.Dictionary { ["action"] = "create" }, (ok, d) =>
        {
            // On failure an error text is shown, provided the label still exists, and no code is
            // set, so polling never starts.
            if (!ok || d == null || !GodotObject.IsInstanceValid(dialog)) { if (GodotObject.IsInstanceValid(codeLabel)) codeLabel.Text = host.Tr("Server nicht erreichbar — gleich nochmal versuchen."); return; }
            linkCode = d["code"].AsString();
            codeLabel.Text = string.Format(host.Tr("Code: {0}"), linkCode);
            // The QR image encodes the server-supplied url, and a null result leaves the image
            // empty.
            var tex = QrCode.Encode(d["url"].AsString());
            if (tex != null) qrRect.Texture = tex;
        });

        // The timer is a child of the dialog, so it stops when the dialog is freed.
        var timer = new Timer { WaitTime = 2.0, Autostart = true };
        dialog.AddChild(timer);
        // Set while a poll is in flight, so a slow reply doesn't lead to overlapping requests
        // every two seconds.
        bool polling = false;
        timer.Timeout += () =>
        {
            // Also skips ticks while the dialog is hidden.
            if (polling || linkCode == "" || !GodotObject.IsInstanceValid(dialog) || !dialog.Visible) return;
            polling = true;
            GlPost(dialog, new Godot.Collections.Dictionary { ["action"] = "poll", ["code"] = linkCode }, (ok, d) =>
            {
                polling = false;
                // The flag is cleared before any early return, so a failed poll doesn't block
                // later ones.
                if (!ok || d == null || !d.TryGetValue("members", out var mv)) return;
                var names = new List<string>();
                foreach (var m in mv.AsGodotArray())
                {
                    var md = m.AsGodotDictionary();
                    // Every member in each reply is passed to AddVerified with its server-side
                    // timing, numbers are read as doubles and truncated to int.
                    GuestSession.AddVerified(md["name"].AsString(), md["voter_id"].AsString(), (int)md["das_ms"].AsDouble(), (int)md["arr_ms"].AsDouble());
                    names.Add(md["name"].AsString());
                }
                // An empty member list keeps the previous label text.
                if (GodotObject.IsInstanceValid(membersLabel) && names.Count > 0)
                    membersLabel.Text = string.Format(host.Tr("Angemeldet ({0}): {1}"), names.Count, string.Join(" · ", names));
            });
        };

        // Geschlossen ohne "Fertig" zählt ebenso als Abschluss.
        dialog.VisibilityChanged += () =>
        {
            // Closing by any route both saves or drops the remembered guests according to the
            // checkbox and frees the dialog.
            if (dialog.Visible) return;
            GuestSession.PersistOthers(rememberCheck.ButtonPressed);
            dialog.QueueFree();
        };

        dialog.PopupCentered();
    }

    /// <summary>Gast-Anmeldung mit eigenem Konto für einen Spieler-Slot.</summary>
    private static void ShowGuestLoginDialog(Control host, LineEdit targetSlot, System.Action<string> onPicked)
    {
        // Signs in one guest account for targetSlot, puts the returned name into the slot and then
        // loads that account's timing.
        var dialog = new AcceptDialog
        {
            Title = host.Tr("Gast-Anmeldung"),
            OkButtonText = host.Tr("Anmelden"),
        };
        dialog.Theme = MenuTheme.Get();
        host.AddChild(dialog);

        var vb = new VBoxContainer { CustomMinimumSize = new Vector2(340, 0) };
        vb.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(vb);

        var hint = new Label
        {
            Text = host.Tr("Nur für diese Sitzung — es wird nichts auf diesem Gerät gespeichert."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320, 0),
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        hint.AddThemeColorOverride("font_color", new Color(0.75f, 0.80f, 0.90f));
        vb.AddChild(hint);

        vb.AddChild(new Label { Text = host.Tr("E-Mail") });
        var emailEdit = new LineEdit { CustomMinimumSize = new Vector2(320, 40) };
        vb.AddChild(emailEdit);

        vb.AddChild(new Label { Text = host.Tr("Passwort") });
        var passEdit = new LineEdit { Secret = true, CustomMinimumSize = new Vector2(320, 40) };
        vb.AddChild(passEdit);

        var rememberCheck = new CheckBox { Text = host.Tr("Auf diesem Gerät angemeldet bleiben") };
        vb.AddChild(rememberCheck);

        var statusLabel = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320, 0)
        };
        statusLabel.AddThemeFontSizeOverride("font_size", 12);
        statusLabel.AddThemeColorOverride("font_color", new Color(1f, 0.6f, 0.5f));
        vb.AddChild(statusLabel);

        var loginButton = new Button { Text = host.Tr("Anmelden"), ThemeTypeVariation = "PrimaryButton", CustomMinimumSize = new Vector2(200, 42) };
        var buttonHold = new CenterContainer();
        buttonHold.AddChild(loginButton);
        vb.AddChild(buttonHold);

        // The built-in OK button becomes the cancel action, and the sign-in runs only through
        // loginButton.
        dialog.OkButtonText = host.Tr("Abbrechen");
        loginButton.Pressed += () =>
        {
            var am = AccountManager.Instance;
            if (am == null) return;
            // A quick plausibility check only: the trimmed email needs five or more characters and
            // the password at least one.
            if (emailEdit.Text.Trim().Length < 5 || passEdit.Text.Length < 1)
            {
                statusLabel.Text = host.Tr("Bitte E-Mail und Passwort eingeben.");
                return;
            }
            // Disabled while the request runs, so repeated presses don't send parallel sign-ins.
            // It is enabled again only on failure.
            loginButton.Disabled = true;
            statusLabel.Text = host.Tr("Melde an ...");
            am.GuestLogin(emailEdit.Text.Trim(), passEdit.Text, (ok, err, d) =>
            {
                // The reply can arrive after the dialog was closed, and then it is ignored.
                if (!GodotObject.IsInstanceValid(dialog)) return;
                if (!ok || d == null)
                {
                    loginButton.Disabled = false;
                    statusLabel.Text = string.IsNullOrEmpty(err) ? host.Tr("Anmeldung fehlgeschlagen — bitte nochmal versuchen.") : err;
                    return;
                }
                // Each missing field becomes an empty string rather than failing.
                string gName = d.TryGetValue("name", out var n) ? n.AsString() : "";
                string gOid = d.TryGetValue("voter_id", out var o) ? o.AsString() : "";
                string gTok = d.TryGetValue("token", out var t) ? t.AsString() : "";
                // The session starts before persisting, so Persist or ForgetPersisted act on this
                // new login.
                GuestSession.Start(gName, gOid, gTok);
                if (rememberCheck.ButtonPressed) GuestSession.Persist();
                else GuestSession.ForgetPersisted();
                // The slot and callback get GuestSession.DisplayName rather than the raw reply
                // name.
                if (GodotObject.IsInstanceValid(targetSlot)) targetSlot.Text = GuestSession.DisplayName;
                onPicked?.Invoke(GuestSession.DisplayName);
                // eigenes Handling-Profil eines angemeldeten Kontos gleich übernehmen
                am.FetchTiming(gTok, (ok2, d2) =>
                {
                    if (!ok2 || d2 == null) return;
                    GuestSession.SetTiming(d2.TryGetValue("das_ms", out var ds) ? (int)ds.AsDouble() : 0,
                                           d2.TryGetValue("arr_ms", out var ar) ? (int)ar.AsDouble() : 0);
                });
                dialog.Hide();
                dialog.QueueFree();
            });
        };
        // Enter in the password field reuses the button's handler, including its input check.
        passEdit.TextSubmitted += _ => loginButton.EmitSignal(BaseButton.SignalName.Pressed);

        // Geschlossen ohne Anmelden zählt ebenso als Abschluss.
        dialog.VisibilityChanged += () =>
        {
            // Closing through cancel, Escape or after a successful sign-in all end by freeing the
            // dialog.
            if (dialog.Visible) return;
            dialog.QueueFree();
        };

        dialog.PopupCentered();
        // Focus starts in the email field, the first input of the form.
        emailEdit.GrabFocus();
    }
}
