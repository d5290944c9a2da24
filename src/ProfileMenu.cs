/*
 * Builds and runs a player profile screen in code: a centred column of cards for the profile name,
 * an optional online account, lifetime statistics and community progress, plus modal dialogs for
 * renaming, login or registration, and password reset. BuildUi creates every control once in
 * _Ready, and RefreshValues rewrites their texts and button visibility each time the menu becomes
 * visible and after each successful dialog action. The dialogs validate input locally, hand work
 * to AccountManager, ProfileManager, NameGuard and CommunityGoalManager, and report back through
 * ProfileUpdated. Leaving, by Escape or the back button, restores the main-menu input context and
 * emits BackToMainMenu.
 */
using Godot;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class ProfileMenu : Control
{
    /// <summary>
    /// Emitted by GoBack, from Escape or the back button, after the input context has been switched
    /// back to the main menu.
    /// </summary>
    [Signal] public delegate void BackToMainMenuEventHandler();
    /// <summary>
    /// Emitted after a successful rename and after a successful login or registration, once
    /// RefreshValues has already updated this menu.
    /// </summary>
    [Signal] public delegate void ProfileUpdatedEventHandler();

    /// <summary>
    /// Looked up with GetNodeOrNull, so it can be null; every use goes through a null-conditional,
    /// and the menu then shows "Gast" and no join date.
    /// </summary>
    private ProfileManager _profileManager;

    // komplett GRIDLOS — eine zentrierte Spalte, dezente Abschnitts-Karten.
    private CenterContainer _center;
    /// <summary>
    /// Holds the header, the four cards and any toast; BuildUi later moves the title label to index
    /// 0, and toasts go to index 1.
    /// </summary>
    private VBoxContainer _content;
    private Label _nameLabel, _memberSinceLabel, _statsLabel, _communityLabel, _accountLabel;
    private HBoxContainer _accountRow;
    private Button _loginButton, _registerButton, _logoutButton;
    /// <summary>
    /// Tracks the latest confirmation toast so that a new one can free it before taking its slot.
    /// </summary>
    private Label _profileToast;

    public override void _Ready()
    {
        // Theme and gamepad focus are set before any child is built, so controls created in
        // BuildUi pick them up.
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);
        _center = GetNode<CenterContainer>("%CenterContainer");
        _profileManager = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        // BuildUi has to run before the visibility handler below can fire, because RefreshValues
        // writes to labels that BuildUi creates.
        BuildUi();

        // Runs on every show and hide; only showing matters. The guest fallback runs first so
        // RefreshValues has a user to display, then the input context switches to this menu.
        VisibilityChanged += () =>
        {
            if (Visible)
            {
                EnsureLocalProfile();
                RefreshValues();
                InputContextManager.Instance?.SetContext(InputContext.ProfileMenu);
            }
        };
    }

    public override void _Input(InputEvent @event)
    {
        // Input is still delivered while the menu is hidden, so Escape is ignored unless the menu
        // is visible.
        if (!Visible) return;
        if (@event is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            GoBack();
        }
    }

    private void GoBack()
    {
        // The context is switched before the signal goes out, so whatever the listener opens
        // starts in the main-menu context.
        InputContextManager.Instance?.SetContext(InputContext.MainMenu);
        EmitSignal(SignalName.BackToMainMenu);
    }

    private void EnsureLocalProfile()
    {
        // Logs in as guest only when a manager exists and nobody is signed in; an existing user is
        // left alone.
        if (_profileManager != null && _profileManager.CurrentUser == null)
        {
            _profileManager.LoginAsGuest();
        }
    }

    // ---------- UI-Helfer ----------

    private static StyleBoxFlat CardStyle()
    {
        // A new style box is built on every call, so no card shares a style instance with another.
        var s = new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.11f, 0.17f, 0.96f),
            BorderColor = new Color(0.40f, 0.60f, 1f, 0.22f),
        };
        s.SetBorderWidthAll(1);
        s.SetCornerRadiusAll(12);
        s.SetContentMarginAll(16);
        return s;
    }

    private static Label MakeLine(string text, int size, Color color, bool wrap = false)
    {
        var l = new Label { Text = text };
        l.LabelSettings = new LabelSettings { FontSize = size, FontColor = color };
        if (wrap)
        {
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // With wrapping on, the 430-pixel minimum width keeps the label from shrinking to a
            // narrow column inside its container. Cards are 470 wide, and 16 pixels of margin on
            // each side leave 438.
            l.CustomMinimumSize = new Vector2(430, 0);
        }
        return l;
    }

    /// Karte mit Titel; body = Inhaltscontainer darin.
    private PanelContainer MakeCard(string title, out VBoxContainer body)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", CardStyle());
        card.CustomMinimumSize = new Vector2(470, 0);
        body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 6);
        card.AddChild(body);
        // An empty title adds no title line, so the body then begins directly with the caller's
        // content; the profile card uses this.
        if (!string.IsNullOrEmpty(title))
        {
            body.AddChild(MakeLine(title, 15, new Color(0.65f, 0.78f, 1f, 1f)));
        }
        return card;
    }

    private void BuildUi()
    {
        _content = new VBoxContainer();
        _content.AddThemeConstantOverride("separation", 14);
        _center.AddChild(_content);

        // Children added in order: header, profile card, account card, stats card, community card;
        // the title inserted at the end moves in front of all of them.
        var header = MakeLine(Tr("👤 Spieler-Profil"), 26, new Color(0.95f, 0.97f, 1f, 1f));
        header.HorizontalAlignment = HorizontalAlignment.Center;
        _content.AddChild(header);

        // --- Profil-Karte ---
        var profileCard = MakeCard("", out var profileBody);
        _content.AddChild(profileCard);
        _nameLabel = MakeLine("", 22, new Color(1f, 0.95f, 0.8f, 1f));
        profileBody.AddChild(_nameLabel);
        _memberSinceLabel = MakeLine("", 13, new Color(0.7f, 0.76f, 0.86f, 1f));
        profileBody.AddChild(_memberSinceLabel);
        // Fixed explanatory text, translated through Tr; RefreshValues never changes it.
        profileBody.AddChild(MakeLine(Tr("💾 Alpha: Dein Spielstand liegt auf diesem Gerät — mit dem optionalen Online-Konto (unten) wird der Online-Anteil geräteübergreifend."), 12, new Color(0.6f, 0.66f, 0.76f, 1f), true));
        var renameButton = new Button
        {
            Text = Tr("✏️ Namen ändern"),
            CustomMinimumSize = new Vector2(0, 36),
        };
        renameButton.Pressed += () => ShowRenameDialog();
        profileBody.AddChild(renameButton);

        // --- Online-Konto (optional, Alpha) ---
        var accountCard = MakeCard(Tr("Online-Konto (Alpha)"), out var accBody);
        _content.AddChild(accountCard);
        _accountLabel = MakeLine("", 13, new Color(0.85f, 0.9f, 1f, 1f), true);
        accBody.AddChild(_accountLabel);
        _accountRow = new HBoxContainer();
        _accountRow.AddThemeConstantOverride("separation", 8);
        accBody.AddChild(_accountRow);
        _loginButton = new Button { Text = Tr("🔑 Anmelden"), CustomMinimumSize = new Vector2(0, 34) };
        _loginButton.Pressed += () => ShowAccountDialog(register: false);
        _accountRow.AddChild(_loginButton);
        _registerButton = new Button { Text = Tr("✨ Konto erstellen"), CustomMinimumSize = new Vector2(0, 34) };
        _registerButton.Pressed += () => ShowAccountDialog(register: true);
        _accountRow.AddChild(_registerButton);
        _logoutButton = new Button { Text = Tr("Abmelden"), CustomMinimumSize = new Vector2(0, 34) };
        // Logout takes effect right away: the account is signed out and the card is redrawn, which
        // hides Logout and shows Login and Register if online is allowed.
        _logoutButton.Pressed += () => { AccountManager.Instance?.Logout(null); RefreshValues(); };
        _accountRow.AddChild(_logoutButton);

        // --- Bilanz & Community ---
        var statsCard = MakeCard(Tr("📊 Deine Bilanz"), out var statsBody);
        _content.AddChild(statsCard);
        _statsLabel = MakeLine("", 14, new Color(0.88f, 0.92f, 1f, 1f));
        statsBody.AddChild(_statsLabel);
        var comCard = MakeCard(Tr("🌍 Community"), out var comBody);
        _content.AddChild(comCard);
        _communityLabel = MakeLine("", 14, new Color(0.88f, 0.92f, 1f, 1f));
        comBody.AddChild(_communityLabel);

        // --- Zurück: v4.4 im VIEWPORT-FRAME-Streifen ---
        var back = new Button();
        back.Pressed += GoBack;
        // The back button is a child of the menu itself, not of the centred column, so it sits
        // outside the card layout.
        AddChild(back);
        MenuTheme.StandardizeBackButton(this, back);

        // --- Titelbalken + Zurück im Streifen ---
        var title = new Label { Name = "TitleLabel", Text = Tr("👤 Profil & Konto"), HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 26);
        _content.AddChild(title); // Header des Zurück-Streifens
        // After this move the column reads title, header, cards; ShowProfileToast relies on index
        // 1 being just below the title.
        _content.MoveChild(title, 0);
        MenuTheme.ApplyDuoTitle(this);
    }

    private void RefreshValues()
    {
        // Reads live state each time, so the labels always reflect the current user, tag and
        // statistics at the moment the menu is shown.
        var user = _profileManager?.CurrentUser;
        string mine = CommunityGoalManager.Instance?.PlayerTag ?? "";
        // Example: display name "Mia" with tag "#42" gives "👤 Mia  #42"; no user and an empty tag
        // gives "👤 " plus the translated "Gast".
        _nameLabel.Text = "👤 " + (user?.DisplayName ?? Tr("Gast")) + (string.IsNullOrEmpty(mine) ? "" : "  " + mine);
        string title = DuoTowerManager.CurrentTitle;
        // The join date is shown day first, e.g. "Dabei seit 03.07.2024". The title suffix is
        // added only when CurrentTitle is non-empty, and it is translated at display time.
        _memberSinceLabel.Text = (user != null ? string.Format(Tr("Dabei seit {0}"), user.CreatedAt.ToString("dd.MM.yyyy")) : "")
            + (title.Length > 0 ? "   🎖️ „" + Tr(title) + "“" : "");

        var stats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        // A missing statistics service makes every value fall back to 0, except the highest Takt,
        // which falls back to 1.
        int games = stats?.GetStat("total_games_played", 0) ?? 0;
        int score = stats?.GetStat("total_score", 0) ?? 0;
        int best = stats?.GetStat("highest_score", 0) ?? 0;
        int lines = stats?.GetStat("total_lines_cleared", 0) ?? 0;
        int seconds = stats?.GetStat("total_play_time", 0) ?? 0;
        int duoAvg = stats?.GetStat("duo_wert_avg", 0) ?? 0;
        int duoBest = stats?.GetStat("duo_wert_best", 0) ?? 0;
        int taktMax = stats?.GetStat("max_takt_reached", 1) ?? 1;
        var achievements = GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager");
        int unlocked = achievements?.GetUnlockedAchievements()?.Count ?? 0;
        int totalAchievements = achievements?.GetAllAchievements()?.Count ?? 0;
        _statsLabel.Text =
            string.Format(Tr("🎮 {0} Spiele  ·  {1:N0} Linien"), games, lines) + "\n" +
            string.Format(Tr("⭐ {0:N0} Punkte gesamt  ·  Bestwert {1:N0}"), score, best) + "\n" +
            string.Format(Tr("⏱️ Spielzeit: {0}h {1:D2}m  ·  🥁 Höchster Takt: {2}"), seconds / 3600, (seconds % 3600) / 60, taktMax) + "\n" +
            string.Format(Tr("💠 Duo-Wert Ø {0} / Best {1}"), duoAvg, duoBest) + (duoAvg > 0 ? "  ·  " + League.Display(this, duoAvg, lines, stats?.GetStat("league_index", -1) ?? -1) : "") + "\n" +
            string.Format(Tr("🏆 Erfolge: {0} von {1}"), unlocked, totalAchievements) + "\n" +
            string.Format(Tr("🗼 Duo-Turm: Etage {0} von {1}"), DuoTowerManager.FloorsDone, DuoTowerManager.TotalFloors);

        // Online-Konto-Zeile
        var acc = AccountManager.Instance;
        bool online = PrivacySettings.OnlineAllowed;
        // Three states in order of priority: logged in, online features not allowed, or online
        // allowed but not logged in, which shows the optional-account hint.
        if (acc != null && acc.IsLoggedIn)
        {
            _accountLabel.Text = string.Format(Tr("Angemeldet als {0} ({1}) — dein Fortschritt gehört jetzt deinem Konto, nicht nur diesem Gerät."), acc.AccountName, acc.AccountEmail);
        }
        else if (!online)
        {
            _accountLabel.Text = Tr("Für ein Konto zuerst die Online-Funktionen aktivieren (⋯-Menü).");
        }
        else
        {
            _accountLabel.Text = Tr("Optional: Ein Konto macht deinen Fortschritt geräteübergreifend (Bestenliste, Beiträge, Duo-Wert). Ohne Konto bleibt alles wie gehabt auf diesem Gerät.");
        }
        // Login and Register show only when nobody is logged in and online is allowed; Logout
        // shows only when logged in. When offline and logged out, all three are hidden.
        _loginButton.Visible = acc?.IsLoggedIn != true && online;
        _registerButton.Visible = acc?.IsLoggedIn != true && online;
        _logoutButton.Visible = acc?.IsLoggedIn == true;

        // Community-Beitrag mit Duo-Perzentil
        var cg = CommunityGoalManager.Instance;
        // A percentile below 0, including the -1 fallback when the manager is missing, shows the
        // "from 5 online players" text instead of a percentage.
        int pct = cg?.DuoPercentile ?? -1;
        string comText =
            string.Format(Tr("Beitrag zum Community-Ziel: {0:N0} Linien"), cg?.MyContribution ?? 0) + "\n" +
            (pct >= 0
                ? string.Format(Tr("Besser als {0} % der Spieler"), pct)
                : Tr("Vergleich ab 5 Online-Spielern")) + "\n" +
            (PrivacySettings.OnlineFeaturesEnabled
                ? (cg?.IsOnline == true ? Tr("🔗 Community verbunden") : Tr("📡 Gerade offline"))
                : Tr("Online-Funktionen deaktiviert (⋯-Menü)"));
        _communityLabel.Text = comText;
    }

    private void ShowRenameDialog()
    {
        // With DialogHideOnOk off, OK only raises Confirmed, so each rejected input below keeps
        // the dialog open with a hint.
        var dialog = new AcceptDialog { Title = Tr("✏️ Namen ändern"), OkButtonText = Tr("✔ Speichern"), DialogHideOnOk = false };
        AddChild(dialog);

        var box = new VBoxContainer();
        box.CustomMinimumSize = new Vector2(360, 0);
        box.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(box);

        var label = new Label { Text = Tr("Wie sollen wir dich nennen? (3–16 Zeichen)") };
        box.AddChild(label);
        box.AddChild(MakeLine(Tr("Hinweis: Der Name lässt sich nur 1× alle 30 Tage ändern."), 12, new Color(0.7f, 0.76f, 0.86f, 1f), true));

        var input = new LineEdit();
        input.Text = _profileManager?.CurrentUser?.DisplayName ?? "";
        // The field caps input at 16 characters; the handler only checks the 3-character lower
        // bound, after trimming.
        input.MaxLength = 16;
        input.CustomMinimumSize = new Vector2(0, 38);
        box.AddChild(input);

        var hint = MakeLine("", 12, new Color(1f, 0.6f, 0.5f, 1f));
        box.AddChild(hint);

        dialog.Confirmed += () =>
        {
            // Trimming first means "  Al  " counts as 2 characters and is rejected.
            string name = input.Text.Trim();
            string currentName = _profileManager?.CurrentUser?.DisplayName ?? "";

            if (name.Length < 3)
            {
                hint.Text = Tr("Mindestens 3 Zeichen, bitte.");
                // OK does not hide this dialog (it would be freed on hiding), so a rejected input
                // keeps the hint visible and the text editable; the deferred popup re-centres it.
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            // Gleicher Name: nichts zu tun, Dialog schließt still.
            if (name == currentName)
            {
                dialog.Hide();
                return;
            }
            if (NameGuard.IsBlocked(name))
            {
                hint.Text = Tr("Dieser Name ist nicht erlaubt — bitte wähl einen anderen.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            // A name counts as first-time when the current name is empty or is the guest name, raw
            // or translated. First-time renames skip the cooldown check and are not recorded with
            // MarkRenamed.
            bool firstTime = string.IsNullOrEmpty(currentName) || currentName == "Gast-Spieler" || currentName == Tr("Gast-Spieler");
            if (!firstTime && !NameGuard.CanRenameNow(out int waitDays))
            {
                hint.Text = string.Format(Tr("Namensänderung erst wieder in {0} Tagen (1× pro Monat)."), waitDays);
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            // Hiding first triggers the VisibilityChanged handler, which queues the dialog for
            // freeing; the name string was already read from the field.
            dialog.Hide();
            // Makes sure a profile exists before UpdateProfile, since it is called with a guest
            // login only if no user is present.
            EnsureLocalProfile();
            _profileManager?.UpdateProfile(name, null);
            if (!firstTime)
            {
                NameGuard.MarkRenamed();
            }
            // The new name is passed on to the account and community managers as well, then the
            // menu is redrawn and the toast appears.
            AccountManager.Instance?.ChangeName(name);
            CommunityGoalManager.Instance?.ReportRename(name);
            RefreshValues();
            EmitSignal(SignalName.ProfileUpdated);
            ShowProfileToast(string.Format(Tr("✔ Du heißt jetzt {0}."), name));
        };
        // Every way of closing, including Cancel and the close button, frees the dialog, so each
        // rename opens a new one.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible)
            {
                dialog.QueueFree();
            }
        };
        dialog.PopupCentered();
        // Focus and select-all let the player type a new name straight over the current one.
        input.GrabFocus();
        input.SelectAll();
    }

    private void ShowAccountDialog(bool register)
    {
        var dialog = new AcceptDialog
        {
            Title = register ? Tr("✨ Konto erstellen") : Tr("🔑 Anmelden"),
            OkButtonText = register ? Tr("✨ Erstellen") : Tr("🔑 Anmelden"),
            DialogHideOnOk = false, // Hinweise zeigt der offene Dialog; Erfolg schließt ihn
        };
        AddChild(dialog);

        var box = new VBoxContainer();
        box.CustomMinimumSize = new Vector2(380, 0);
        box.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(box);

        box.AddChild(MakeLine(
            register
                ? Tr("Bindet den Fortschritt DIESES Geräts an dein neues Konto.")
                : Tr("Auf neuen Geräten übernimmt dein Konto den Online-Fortschritt."),
            12, new Color(0.7f, 0.76f, 0.86f, 1f), true));

        var emailInput = new LineEdit { PlaceholderText = Tr("E-Mail") };
        emailInput.CustomMinimumSize = new Vector2(0, 38);
        box.AddChild(emailInput);

        // Secret masks the password characters in the field.
        var passwordInput = new LineEdit { PlaceholderText = register ? Tr("Passwort (mind. 8 Zeichen)") : Tr("Passwort"), Secret = true };
        passwordInput.CustomMinimumSize = new Vector2(0, 38);
        box.AddChild(passwordInput);

        LineEdit nameInput = null;
        if (register)
        {
            nameInput = new LineEdit { PlaceholderText = Tr("Anzeigename (3–16 Zeichen)") };
            // Registration pre-fills the display name from the current profile, limited to 16
            // characters like the rename field.
            nameInput.Text = _profileManager?.CurrentUser?.DisplayName ?? "";
            nameInput.MaxLength = 16;
            nameInput.CustomMinimumSize = new Vector2(0, 38);
            box.AddChild(nameInput);
        }

        var hint = MakeLine("", 12, new Color(1f, 0.6f, 0.5f, 1f), wrap: true);
        box.AddChild(hint);

        if (!register)
        {
            var forgotButton = new LinkButton { Text = Tr("Passwort vergessen?") };
            // Hiding here frees the login dialog through its visibility handler, as long as no
            // request is busy, and the trimmed email is carried into the reset dialog.
            forgotButton.Pressed += () =>
            {
                dialog.Hide();
                ShowPasswordResetDialog(emailInput.Text.Trim());
            };
            box.AddChild(forgotButton);
        }

        var dialogRef = dialog;
        // Shared by the confirm handler, the completion callback and the visibility handler. While
        // true, a second OK only re-pops the dialog, and hiding does not free it.
        bool busy = false;
        dialog.Confirmed += () =>
        {
            if (busy)
            {
                dialogRef.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            string email = emailInput.Text.Trim();
            string password = passwordInput.Text;
            // Login has no name field, so the name is empty and the two name checks further down
            // apply only to registration.
            string name = nameInput?.Text.Trim() ?? "";
            if (email.Length < 5 || !email.Contains('@'))
            {
                hint.Text = Tr("Bitte eine gültige E-Mail eingeben.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            if (password.Length < 8)
            {
                hint.Text = Tr("Das Passwort braucht mindestens 8 Zeichen.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            if (register && name.Length < 3)
            {
                hint.Text = Tr("Der Name braucht mindestens 3 Zeichen.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            if (register && NameGuard.IsBlocked(name))
            {
                hint.Text = Tr("Dieser Name ist nicht erlaubt — bitte wähl einen anderen.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            // The flag is set before the request starts, so a second OK or a close during the
            // request cannot start another request or free the dialog.
            busy = true;
            hint.Text = Tr("Einen Moment...");
            dialog.CallDeferred(Window.MethodName.PopupCentered);

            // One completion handler serves both Login and Register. A failure clears busy, shows
            // the returned error through Tr and reopens the dialog; a success frees the dialog if
            // it still exists.
            Action<bool, string> done = (ok, error) =>
            {
                busy = false;
                if (!ok)
                {
                    hint.Text = Tr(error);
                    dialog.CallDeferred(Window.MethodName.PopupCentered);
                    return;
                }
                // Anzeigename ins Profil übernehmen, wenn einer angegeben wurde.
                if (register && name.Length >= 3)
                {
                    _profileManager?.UpdateProfile(name, null);
                }
                if (GodotObject.IsInstanceValid(dialog))
                {
                    dialog.QueueFree();
                }
                RefreshValues();
                EmitSignal(SignalName.ProfileUpdated);
                    // Prefers the name reported by AccountManager, falling back to the name typed
                    // during registration.
                    ShowProfileToast(string.Format(Tr("✔ Angemeldet als {0} — dein Online-Fortschritt hängt jetzt am Konto!"), AccountManager.Instance?.AccountName ?? name));
            };
            if (register)
            {
                AccountManager.Instance?.Register(email, password, name, done);
            }
            else
            {
                AccountManager.Instance?.Login(email, password, done);
            }
        };
        // The dialog is not freed while busy; in that case the success path in the completion
        // handler frees it.
        dialog.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(dialog) && !dialog.Visible && !busy)
            {
                dialog.QueueFree();
            }
        };
        dialog.PopupCentered();
        emailInput.GrabFocus();
    }

    /// Kurzer Bestätigungs-Toast nach erfolgreichem Update.
    private void ShowProfileToast(string text)
    {
        // Only one toast is shown at a time: a toast still fading is freed before the new one is
        // added.
        if (_profileToast != null && GodotObject.IsInstanceValid(_profileToast))
        {
            _profileToast.QueueFree();
        }
        var label = MakeLine(text, 14, new Color(0.5f, 0.95f, 0.55f, 1f), wrap: true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        _content.AddChild(label);
        // Index 1 places the toast directly below the title that BuildUi moved to index 0, above
        // the header.
        _content.MoveChild(label, 1);
        _profileToast = label;
        var tween = CreateTween();
        // Process pause mode keeps the toast timer and fade running even while the scene tree is
        // paused.
        tween.SetPauseMode(Tween.TweenPauseMode.Process);
        // The toast stays fully visible for 3.5 seconds, fades to transparent over 0.6 seconds,
        // and is freed after about 4.1 seconds.
        tween.TweenInterval(3.5f);
        tween.TweenProperty(label, "modulate:a", 0f, 0.6f);
        tween.TweenCallback(Callable.From(() =>
        {
            // The check covers a label that was already freed because a newer toast replaced it.
            if (GodotObject.IsInstanceValid(label)) label.QueueFree();
        }));
    }

    /// Zwei Stufen im selben Dialog: erst E-Mail-Adresse, dann Code + neues Passwort.
    private void ShowPasswordResetDialog(string prefillEmail)
    {
        // One dialog serves both stages, the email request and then code plus new password; the OK
        // text and visible fields change in between.
        var dialog = new AcceptDialog { Title = Tr("🔁 Passwort zurücksetzen"), OkButtonText = Tr("📨 Code anfordern") };
        dialog.DialogHideOnOk = false; // Hinweise und die Code-Stufe zeigt der offene Dialog; Erfolg schließt ihn
        AddChild(dialog);

        var box = new VBoxContainer();
        box.CustomMinimumSize = new Vector2(380, 0);
        box.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(box);

        var info = MakeLine(Tr("Wir schicken dir einen 6-stelligen Code per E-Mail (15 Minuten gültig)."),
            12, new Color(0.7f, 0.76f, 0.86f, 1f), wrap: true);
        box.AddChild(info);

        var emailInput = new LineEdit { PlaceholderText = Tr("E-Mail") };
        emailInput.Text = prefillEmail;
        emailInput.CustomMinimumSize = new Vector2(0, 38);
        box.AddChild(emailInput);

        // With at most 6 characters here and the check below rejecting fewer than 6, only codes of
        // exactly 6 characters are submitted.
        var codeInput = new LineEdit { PlaceholderText = Tr("Code aus der E-Mail"), MaxLength = 6 };
        codeInput.CustomMinimumSize = new Vector2(0, 38);
        codeInput.Visible = false;
        box.AddChild(codeInput);

        var newPassword = new LineEdit { PlaceholderText = Tr("Neues Passwort (mind. 8 Zeichen)"), Secret = true };
        newPassword.CustomMinimumSize = new Vector2(0, 38);
        newPassword.Visible = false;
        box.AddChild(newPassword);

        var hint = MakeLine("", 12, new Color(1f, 0.6f, 0.5f, 1f), wrap: true);
        box.AddChild(hint);

        var dialogRef = dialog;
        // False until the server accepts the reset request, which moves the confirm handler to the
        // code stage.
        bool codeStage = false;
        bool busy = false;
        dialog.Confirmed += () =>
        {
            if (busy)
            {
                dialogRef.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            string email = emailInput.Text.Trim();
            // The email is checked in both stages; in the code stage the field is read-only, so
            // the address stays the one the code was sent to.
            if (email.Length < 5 || !email.Contains('@'))
            {
                hint.Text = Tr("Bitte eine gültige E-Mail eingeben.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }

            if (!codeStage)
            {
                busy = true;
                hint.Text = Tr("Einen Moment...");
                dialog.PopupCentered();
                // Failure here is reported as an unreachable server whatever the cause, and the
                // dialog stays on the email stage.
                AccountManager.Instance?.RequestPasswordReset(email, ok =>
                {
                    busy = false;
                    if (!ok)
                    {
                        hint.Text = Tr("Server nicht erreichbar — später erneut versuchen.");
                        dialog.CallDeferred(Window.MethodName.PopupCentered);
                        return;
                    }
                    codeStage = true;
                    codeInput.Visible = true;
                    newPassword.Visible = true;
                    // The email is locked once the code stage starts, so the code is always
                    // submitted for the same address.
                    emailInput.Editable = false;
                    dialog.OkButtonText = Tr("✔ Passwort setzen");
                    hint.Text = "";
                    // The text does not say whether an account exists for the address; the code
                    // stage opens the same way in both cases.
                    info.Text = Tr("Falls ein Konto zu dieser E-Mail existiert, ist der Code unterwegs. Gib ihn hier ein:");
                    dialog.PopupCentered();
                    codeInput.GrabFocus();
                });
                return;
            }

            string code = codeInput.Text.Trim();
            if (code.Length < 6)
            {
                hint.Text = Tr("Bitte den 6-stelligen Code eingeben.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            if (newPassword.Text.Length < 8)
            {
                hint.Text = Tr("Das Passwort braucht mindestens 8 Zeichen.");
                dialog.CallDeferred(Window.MethodName.PopupCentered);
                return;
            }
            busy = true;
            hint.Text = Tr("Einen Moment...");
            dialog.CallDeferred(Window.MethodName.PopupCentered);
            // Uses the same done pattern as login: failure shows the translated error and keeps
            // the code stage open.
            AccountManager.Instance?.DoPasswordReset(email, code, newPassword.Text, (ok, error) =>
            {
                busy = false;
                if (!ok)
                {
                    hint.Text = Tr(error);
                    dialog.CallDeferred(Window.MethodName.PopupCentered);
                    return;
                }
                // Hiding frees this dialog, because busy is already false, and a new login dialog
                // opens so the player can sign in with the new password right away.
                dialog.Hide();
                ShowAccountDialog(false); // direkt anmelden können
            });
        };
        dialog.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(dialog) && !dialog.Visible && !busy)
            {
                dialog.QueueFree();
            }
        };
        dialog.PopupCentered();
        // A pre-filled email means the player came from the login dialog; focus goes to the email
        // field only when it is empty.
        if (prefillEmail.Length == 0)
        {
            emailInput.GrabFocus();
        }
    }

    public override void _ExitTree()
    {
        // Restores the main-menu input context even when the menu leaves the tree without going
        // through GoBack.
        InputContextManager.Instance?.SetContext(InputContext.MainMenu);
    }
}
