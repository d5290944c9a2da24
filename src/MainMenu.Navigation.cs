/*
 * Drives the main menu's navigation and input: it switches between the main panel, the multiplayer
 * panel and the sub-menu overlay, turns keyboard and gamepad presses into select or back actions,
 * and builds the quit and privacy dialogs. Every event reaches _Input, which first passes it to
 * the background tetromino game in _tetroBackground; while that game is interactive, gamepad
 * events and most keys stop there. The remaining events go to HandleSelectAction, which presses
 * whichever Button has focus, or to HandleBackAction, which closes the sub-menu, then leaves the
 * multiplayer panel, then asks to quit. Privacy choices are written to PrivacySettings, and the
 * community widget and player strip are refreshed after each change.
 */
using Godot;

public partial class MainMenu : Control
{
    private void OnMiddleLineHoverEnter()
    {
        // Freeze idle pulse, boost to hover state
        _middleLineAnimPlayer.Pause();
        // Killing the running tween stops an unfinished exit tween from fighting this one over the
        // same properties; the ?. covers the first hover, when no tween exists yet.
        _middleLineHoverTween?.Kill();
        _middleLineHoverTween = CreateTween();
        // Parallel mode runs all three property tweens at once over 0.3 s instead of one after
        // another.
        _middleLineHoverTween.SetParallel(true);
        _middleLineHoverTween.SetTrans(Tween.TransitionType.Cubic);
        _middleLineHoverTween.SetEase(Tween.EaseType.Out);
        // The ":a" subpath animates only the alpha channel, so the glow keeps its hue. Outer glow
        // rises to 0.35 and middle glow to 0.65.
        _middleLineHoverTween.TweenProperty(_middleLineGlowOuter, "color:a", 0.35f, 0.3);
        _middleLineHoverTween.TweenProperty(_middleLineGlowMiddle, "color:a", 0.65f, 0.3);
        _middleLineHoverTween.TweenProperty(_middleLineCore, "color", new Color(0.6f, 0.9f, 1f, 1f), 0.3);
    }

    private void OnMiddleLineHoverExit()
    {
        // Settle back, resume idle pulse after tween
        _middleLineHoverTween?.Kill();
        _middleLineHoverTween = CreateTween();
        _middleLineHoverTween.SetParallel(true);
        _middleLineHoverTween.SetTrans(Tween.TransitionType.Cubic);
        _middleLineHoverTween.SetEase(Tween.EaseType.Out);
        // These are the resting values: outer 0.15, middle 0.3, and the core at alpha 0.85. The
        // 0.4 s settle is slower than the 0.3 s rise.
        _middleLineHoverTween.TweenProperty(_middleLineGlowOuter, "color:a", 0.15f, 0.4);
        _middleLineHoverTween.TweenProperty(_middleLineGlowMiddle, "color:a", 0.3f, 0.4);
        _middleLineHoverTween.TweenProperty(_middleLineCore, "color", new Color(0.5f, 0.8f, 1f, 0.85f), 0.4);
        // Chain() ends the parallel group, so the callback runs only after all three tweens
        // finish. If the pointer re-enters within those 0.4 s, the enter handler kills this tween,
        // the callback never runs, and the pulse stays paused.
        _middleLineHoverTween.Chain().TweenCallback(Callable.From(() =>
        {
            _middleLineAnimPlayer.Play("pulse");
            // Passing true for the update argument applies the first frame of the pulse at once
            // rather than on the next process step.
            _middleLineAnimPlayer.Seek(0, true);
        }));
    }

    private void CreateControlInstructions()
    {
        // Optional: Controller help text on main menu
        // Currently no help text shown by default
    }

    /// <summary>
    /// Both handlers for the background game's signals only write to the log.
    /// </summary>
    private void OnMenuTetrisAchievement(string achievementId)
    {
        GD.Print($"Menu Tetris Achievement unlocked: {achievementId}");
    }

    private void OnMenuTetrisLinesCompleted(int linesCount)
    {
        GD.Print($"Menu Tetris: {linesCount} lines completed!");
    }

    /// <summary>
    /// Registriert lokale Spieler im Menü-Hintergrund-Tetris
    /// </summary>
    public void RegisterLocalPlayers(int playerCount, string[] playerNames)
    {
        // When the background game node is absent the call does nothing, not even log.
        if (_tetroBackground != null)
        {
            _tetroBackground.SetLocalPlayers(playerCount, playerNames);
            GD.Print($"MainMenu: Registered {playerCount} local players for Menu Tetris");
        }
    }

    /// <summary>
    /// Löscht alle lokalen Spieler aus dem Menü-Tetris
    /// </summary>
    public void ClearLocalPlayers()
    {
        if (_tetroBackground != null)
        {
            _tetroBackground.ClearLocalPlayers();
            GD.Print("MainMenu: Cleared local players from Menu Tetris");
        }
    }

    private void UpdateWelcomeMessage()
    {
        // Check both ProfileManager (local) and BackendManager (persistent login)
        var profileManager = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        var backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");

        // Prefer ProfileManager, fall back to BackendManager
        string displayName = null;

        GD.Print($"UpdateWelcomeMessage: Checking user info...");

        // These two checks only log what each manager holds; the actual choice is made below.
        if (profileManager?.CurrentUser != null)
        {
            GD.Print($"ProfileManager DisplayName: '{profileManager.CurrentUser.DisplayName}'");
        }
        if (backendManager?.CurrentUser != null)
        {
            GD.Print($"BackendManager DisplayName: '{backendManager.CurrentUser.DisplayName}', Username: '{backendManager.CurrentUser.Username}'");
        }

        // A ProfileManager user always wins, even with an empty DisplayName. In that case the
        // neutral greeting is shown and BackendManager is not consulted.
        if (profileManager?.CurrentUser != null)
        {
            displayName = profileManager.CurrentUser.DisplayName;
        }
        else if (backendManager?.CurrentUser != null)
        {
            // A null DisplayName falls back to Username. An empty-string DisplayName is not null,
            // so ?? keeps it and the neutral greeting follows.
            displayName = backendManager.CurrentUser.DisplayName ?? backendManager.CurrentUser.Username;
        }

        if (!string.IsNullOrEmpty(displayName))
        {
            _welcomeLabel.Text = BuildGreeting(displayName);
            // Leicht bläuliches Weiß für angemeldete Nutzer
            _welcomeLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1f, 0.95f));
        }
        else
        {
            // Neutraler Empfang ohne aktuellen Nutzer
            _welcomeLabel.Text = Tr("Willkommen bei DuoFall!");
            _welcomeLabel.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.9f));
        }

        GD.Print($"Final welcome message: '{_welcomeLabel.Text}'");
    }

    private void ShowMainMenu()
    {
        // This static flag is set again each time the main panel is shown, whether that comes from
        // HandleBackAction or from the gamepad Back button.
        GameManager.GlobalRebalanceOnClear = true;

        // The two panels are shown one at a time, and HandleBackAction and the gamepad Back case
        // use _multiplayerPanel.Visible to decide where back leads.
        _mainPanel.Visible = true;
        _multiplayerPanel.Visible = false;

        // Focus the first button
        _marathonButton.GrabFocus();
    }

    private void ShowMultiplayerMenu()
    {
        _mainPanel.Visible = false;
        _multiplayerPanel.Visible = true;
        
        // Focus first button
        _directFight1Button.GrabFocus();
    }
    
    private void ShowOnlineMultiplayer()
    {
        // Online play opens a dialog inside this menu. Local, tournament and hot-seat play are
        // only signalled outward for the parent to handle.
        ShowLiveMatchDialog();
    }

    private void OnShowLocalMultiplayer()
    {
        EmitSignal(SignalName.ShowLocalMultiplayer);
    }
    
    private void ShowTournamentMenu()
    {
        EmitSignal(SignalName.ShowTournamentSetup);
    }

    private void ShowHotSeatMenu()
    {
        EmitSignal(SignalName.ShowHotSeat);
    }

    private void ShowSubMenu()
    {
        // With no overlay node this does nothing. The Start button also checks that the overlay
        // exists and is hidden before calling here.
        if (_subMenuOverlay != null)
        {
            _subMenuOverlay.Visible = true;
            // Bring overlay to front
            _subMenuOverlay.ZIndex = 100;
            // Ensure focus is set after layout/visibility update
            CallDeferred(nameof(SetSubMenuFocus));
            GD.Print("Sub-menu shown");
        }
    }

    private void SetSubMenuFocus()
    {
        // If the Settings button is missing or hidden, focus is left where it was.
        if (_settingsButton != null && _settingsButton.Visible)
        {
            _settingsButton.GrabFocus();
            GD.Print("Sub-menu: Set focus to Settings button");
        }
    }

    private void HideSubMenu()
    {
        if (_subMenuOverlay != null)
        {
            // Focus returns to the Marathon button only while the main panel is showing; with the
            // multiplayer panel up, focus is left unchanged.
            _subMenuOverlay.Visible = false;

            // Return focus to main menu if a button exists
            if (_marathonButton != null && _mainPanel.Visible)
            {
                _marathonButton.GrabFocus();
                GD.Print("Focus returned to main menu");
            }

            GD.Print("Sub-menu hidden");
        }
    }

    /// <summary>
    /// Only the press of the left button counts, so the release of the same click does not trigger
    /// anything further.
    /// </summary>
    private void OnSubMenuOverlayInput(InputEvent @event)
    {
        // Schließt das Submenü bei einem Linksklick auf das Overlay.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            HideSubMenu();
        }
    }

    public override void _Input(InputEvent @event)
    {
        // The hidden menu ignores all input, including its gamepad shortcuts, and does not mark it
        // handled.
        if (!Visible)
        {
            return; // Only process input when MainMenu is visible
        }
        
        // Hintergrund-Tetris bekommt Eingaben zuerst.
        if (_tetroBackground != null)
        {
            // The background game sees every event, including those the menu handles as select or
            // back further down.
            _tetroBackground.HandleMenuInput(@event);
            // While the background game is interactive, Enter or a gamepad press is consumed here
            // and never becomes ui_accept. Escape and F1 continue, and mouse events pass through
            // untouched.
            if (_tetroBackground.IsInteractive)
            {
                // Im interaktiven Modus gehören Gamepad-Eingaben und alle Tasten
                // außer F1 und Escape dem Hintergrund-Tetris.
                if (@event is InputEventJoypadButton || @event is InputEventJoypadMotion)
                {
                    GetViewport().SetInputAsHandled();
                    return;
                }
                // F1 continues past this point but matches nothing below, so the menu ignores it
                // and leaves it unhandled for other nodes.
                if (@event is InputEventKey ts && ts.Keycode != Key.F1 && ts.Keycode != Key.Escape)
                {
                    GetViewport().SetInputAsHandled();
                    return;
                }
            }
        }

        // Controller support in Input() so we get events even when UI doesn't
        if (@event.IsActionPressed("ui_accept"))
        {
            // Actions are checked before raw keys. A key bound to ui_accept is then handled once
            // and marked handled, so the GUI does not press the button a second time.
            GD.Print("UI_ACCEPT detected");
            HandleSelectAction();
            GetViewport().SetInputAsHandled();
            return;
        }
        else if (@event.IsActionPressed("ui_cancel"))
        {
            GD.Print("UI_CANCEL detected");
            HandleBackAction();
            GetViewport().SetInputAsHandled();
            return;
        }
        
        // Keyboard support (keys that are not ui_accept/ui_cancel, which were handled above)
        else if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            // Only keys that matched neither action reach here, and they are not marked handled,
            // so other nodes and the GUI still receive them.
            HandleInputAction(keyEvent);
            return;
        }

        // Controller support
        if (@event is InputEventJoypadButton joypadEvent && joypadEvent.Pressed)
        {
            // The gamepad A and B buttons may also be mapped to ui_accept and ui_cancel above. In
            // that case the press is handled above and never reaches this switch.
            HandleGamepadInput(joypadEvent);
        }
    }

    private void HandleInputAction(InputEventKey keyEvent)
    {
        // Handle keyboard input - simplified to avoid UI action conflicts
        if (keyEvent.Keycode == Key.Escape) // ESC
        {
            GD.Print("⌨️ Escape key pressed");
            HandleBackAction();
        }
        else if (keyEvent.Keycode == Key.Enter || keyEvent.Keycode == Key.Space)
        {
            GD.Print("⌨️ Enter/Space key pressed");
            HandleSelectAction();
        }
        // NOTE: Navigation handled by Godot's built-in UI navigation
    }

    private void HandleGamepadInput(InputEventJoypadButton joypadEvent)
    {
        GD.Print($"🎮 Gamepad button pressed: {joypadEvent.ButtonIndex} (Button: {GetButtonName(joypadEvent.ButtonIndex)})");

        // Only joypad presses that matched neither ui_accept nor ui_cancel reach this switch.
        switch (joypadEvent.ButtonIndex)
        {
            case JoyButton.A: // Xbox A button / PS4 X button
                GD.Print("🎮 Xbox A button - ACCEPT/SELECT");
                HandleSelectAction();
                GetViewport().SetInputAsHandled();
                break;

            case JoyButton.B: // Xbox B button / PS4 Circle button
                GD.Print("🎮 Xbox B button - BACK/CANCEL");
                HandleBackAction();
                GetViewport().SetInputAsHandled();
                break;

            case JoyButton.Start: // Start/Menu button on controller
                GD.Print("🎮 Start button - Open Sub Menu");
                // Open sub-menu directly on Start press
                if (_subMenuOverlay != null && !_subMenuOverlay.Visible)
                {
                    ShowSubMenu();
                    GetViewport().SetInputAsHandled();
                }
                break;

            case JoyButton.Back: // Back/Select button on controller
                GD.Print("🎮 Back/Select button - Navigate Back (NOT quit)");
                // Controller Back button - just go back within menu, NOT quit app
                if (_subMenuOverlay != null && _subMenuOverlay.Visible)
                {
                    HideSubMenu();
                }
                else if (_multiplayerPanel.Visible)
                {
                    ShowMainMenu();
                }
                GetViewport().SetInputAsHandled();
                break;

            default:
                // Unlisted buttons are only logged and left unhandled.
                GD.Print($"🎮 Unhandled button: {joypadEvent.ButtonIndex}");
                break;
        }
    }

    private string GetButtonName(JoyButton button)
    {
        // Used only for log text. Unlisted buttons fall back to the enum member's name.
        return button switch
        {
            JoyButton.A => "A (Bottom)",
            JoyButton.B => "B (Right)",
            JoyButton.X => "X (Left)",
            JoyButton.Y => "Y (Top)",
            JoyButton.Back => "Back/Select",
            JoyButton.Start => "Start/Menu",
            JoyButton.LeftShoulder => "LB/L1",
            JoyButton.RightShoulder => "RB/R1",
            _ => button.ToString()
        };
    }

    private void HandleSelectAction()
    {
        // Get currently focused control
        var focusOwner = GetViewport().GuiGetFocusOwner();

        // Ohne fokussierten Knopf den Fokus auf den ersten Menüknopf setzen.
        if (focusOwner is not Button focusedButton)
        {
            // Any focused control that is not a Button lands here, such as a slider or line edit,
            // as does having no focus at all.
            GD.Print($"Controller: No focusable button found. Focus owner: {focusOwner?.GetType().Name ?? "null"}");

            // Fallback: Focus on first menu button if available
            if (_marathonButton != null && _marathonButton.Visible)
            {
                _marathonButton.GrabFocus();
                GD.Print("Controller: Set focus to Marathon button as fallback");
            }
            return;
        }
        
        GD.Print($"Controller: Activating button '{focusedButton.Text}'");

        // Emitting Pressed directly bypasses the Button's own input handling, so a disabled button
        // must be filtered out here or it would fire anyway.
        if (focusedButton.Disabled)
        {
            GD.Print("Controller: Button is disabled, ignoring");
            return;
        }

        // Trigger the button press - emit Pressed signal directly
        focusedButton.EmitSignal(Button.SignalName.Pressed);

        // Visual feedback - flash the button briefly using ButtonPressed
        focusedButton.ButtonPressed = true;
        // Im nächsten Frame wieder loslassen.
        CallDeferred(nameof(ReleaseButton), focusedButton);
    }

    /// <summary>
    /// Runs one frame after HandleSelectAction to end the visual press. The validity check covers a
    /// button freed in between, for example when its Pressed handler closed a dialog that owned it.
    /// </summary>
    private void ReleaseButton(Button button)
    {
        if (GodotObject.IsInstanceValid(button))
            button.ButtonPressed = false;
    }

    private void HandleBackAction()
    {
        // Back unwinds one level per press: first the sub-menu overlay, then the multiplayer
        // panel, and only then the quit prompt.
        if (_subMenuOverlay != null && _subMenuOverlay.Visible)
        {
            GD.Print("HandleBackAction: Closing sub-menu");
            HideSubMenu();
        }
        else if (_multiplayerPanel.Visible)
        {
            // Wenn wir im Mehrspielermenü sind, zurück zum Hauptmenü
            GD.Print("HandleBackAction: Returning to main menu from multiplayer");
            ShowMainMenu();
        }
        else
        {
            // Main menu: B/ESC asks before quitting (muscle-memory safety).
            // Guard against enter-residue: the same press that brought us into
            // the menu can arrive here as B two frames later.
            if (Engine.GetProcessFrames() - _becameVisibleFrame < 2)
                return;
            // With _becameVisibleFrame at 500, a back press during frame 500 or 501 returns early
            // above; from frame 502 on it reaches this prompt.
            GD.Print("HandleBackAction: In main menu - asking to quit");
            ShowQuitConfirmDialog();
        }
    }

    private void ShowQuitConfirmDialog()
    {
        // The dialog stays a child after closing and is reused, so its Confirmed handler is
        // attached only once. It is rebuilt only if it has been freed.
        if (_quitConfirmDialog != null && GodotObject.IsInstanceValid(_quitConfirmDialog))
        {
            _quitConfirmDialog.PopupCentered();
            return;
        }

        _quitConfirmDialog = new ConfirmationDialog();
        _quitConfirmDialog.Title = Tr("Spiel beenden?");
        _quitConfirmDialog.DialogText = Tr("DuoFall wirklich beenden?");
        _quitConfirmDialog.OkButtonText = Tr("❌ Beenden");
        _quitConfirmDialog.CancelButtonText = Tr("Weiterspielen");
        StyleMenuDialog(_quitConfirmDialog);
        // Confirming ends the application at once. Cancel or close only hides the dialog.
        _quitConfirmDialog.Confirmed += () => GetTree().Quit();
        AddChild(_quitConfirmDialog);
        _quitConfirmDialog.PopupCentered();
    }

    // Datenschutz-Schalter ins Sub-Menü einfügen, jeweils vor dem letzten Eintrag.
    private void CreatePrivacyToggle()
    {
        var box = GetNodeOrNull<VBoxContainer>("SubMenuOverlay/CenterContainer/SubMenuPanel/MarginContainer/SubMenuVBox");
        // If the sub-menu layout lacks this path, no privacy controls are added and nothing is
        // reported.
        if (box == null) return;

        var weatherCheck = new CheckBox();
        weatherCheck.Text = Tr("🌦\uFE0F Echtwetter-Hintergrund (nutzt IP-Ortung)");
        weatherCheck.TooltipText = Tr("Fragt Standort (per IP) und Wetter bei externen Diensten ab,\num den Spielhintergrund ans echte Wetter anzupassen. Standard: aus.");
        weatherCheck.ButtonPressed = PrivacySettings.LiveWeatherEnabled;
        // The sub-menu checkboxes save on every toggle, unlike the consent dialog, which applies
        // its choices only on OK.
        weatherCheck.Toggled += pressed => PrivacySettings.SetLiveWeather(pressed);
        box.AddChild(weatherCheck);
        // Each new item moves to second-to-last, so the previous last child stays last and the
        // three items keep their creation order. Example: [A, Close] becomes [A, W, Close], then
        // [A, W, P, Close], then [A, W, P, O, Close]. In an empty box the first item is not moved.
        if (box.GetChildCount() >= 2)
            box.MoveChild(weatherCheck, box.GetChildCount() - 2);

        var policyBtn = new Button();
        policyBtn.Text = Tr("📄 Datenschutzerklärung");
        policyBtn.Pressed += () =>
        {
            // The sub-menu is closed before the policy dialog opens, so back and focus no longer
            // refer to the overlay.
            HideSubMenu();
            ShowPrivacyPolicyDialog();
        };
        box.AddChild(policyBtn);
        if (box.GetChildCount() >= 2)
            box.MoveChild(policyBtn, box.GetChildCount() - 2);

        var onlineCheck = new CheckBox();
        onlineCheck.Text = Tr("🌍 Online-Funktionen (Community-Ziel, Voting)");
        onlineCheck.TooltipText = Tr("Sendet anonym Linien-Zähler und Duo-Wert an den DuoFall-Server\n(zufällige Geräte-ID, keine E-Mail, kein Konto). Abschalten = rein lokal spielen.");
        onlineCheck.ButtonPressed = PrivacySettings.OnlineFeaturesEnabled;
        // The community widget and player strip depend on this setting, so both refresh right
        // after the change is stored.
        onlineCheck.Toggled += pressed =>
        {
            PrivacySettings.SetOnlineFeatures(pressed);
            UpdateCommunityGoalWidget();
            UpdatePlayerStrip();
        };
        box.AddChild(onlineCheck);
        if (box.GetChildCount() >= 2)
            box.MoveChild(onlineCheck, box.GetChildCount() - 2);
    }

    private void ShowPrivacyConsentDialog()
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("👋 Kurz vorweg: Deine Daten");
        dialog.OkButtonText = Tr("✔ Alles klar, los geht's!");
        StyleMenuDialog(dialog);
        AddChild(dialog);

        var box = new VBoxContainer();
        box.CustomMinimumSize = new Vector2(520, 0);
        box.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(box);

        // Die Einwilligung gilt nur für die optionalen Online-Teile.
        var textColor = new Color(0.7f, 0.76f, 0.86f, 1f);
        // The intro label passes null as its color, while the two explanation labels use the muted
        // textColor with an indent of 12.
        box.AddChild(MakeWrapLabel(Tr("DuoFall läuft komplett ohne Konto. Dein Spielstand bleibt auf DIESEM Gerät. Zwei optionale Online-Funktionen kannst du hier (und jederzeit im ⋯-Menü) an- oder abschalten:"), 500, 0, null));

        var onlineCheck = new CheckBox();
        onlineCheck.Text = Tr("🌍 Community-Funktionen (empfohlen)");
        // Both checkboxes start from the stored settings, so reopening the dialog shows the
        // current choices rather than defaults.
        onlineCheck.ButtonPressed = PrivacySettings.OnlineFeaturesEnabled;
        box.AddChild(onlineCheck);
        box.AddChild(MakeWrapLabel(Tr("Zählt deine Linien zum weltweiten Community-Ziel, vergleicht deinen Duo-Wert und sichert deine Replays (Zugfolgen) zur Fehlersuche im Server-Archiv. Gesendet werden zufällige Geräte-ID + Spielzahlen; dein selbstgewählter Spielername erscheint nur an Inhalten, die du aktiv teilst. Keine E-Mail, kein Tracking; IPs speichern wir nur als Hash."), 500, 12, textColor));

        var weatherCheck = new CheckBox();
        weatherCheck.Text = Tr("🌦️ Echtwetter-Hintergrund");
        weatherCheck.ButtonPressed = PrivacySettings.LiveWeatherEnabled;
        box.AddChild(weatherCheck);
        box.AddChild(MakeWrapLabel(Tr("Passt den Spielhintergrund an dein echtes Wetter an. Fragt dafür Standort (grob, per IP) und Wetter bei externen Diensten ab. Standard: aus."), 500, 12, textColor));

        var policyBtn = new Button();
        policyBtn.Text = Tr("📄 Datenschutzerklärung lesen");
        policyBtn.CustomMinimumSize = new Vector2(0, 30);
        // The policy dialog opens on top, and the consent dialog stays open behind it.
        policyBtn.Pressed += ShowPrivacyPolicyDialog;
        box.AddChild(policyBtn);

        // Choices are stored only on OK. Closing the dialog another way changes no setting and
        // leaves consent unmarked.
        dialog.Confirmed += () =>
        {
            PrivacySettings.SetOnlineFeatures(onlineCheck.ButtonPressed);
            PrivacySettings.SetLiveWeather(weatherCheck.ButtonPressed);
            PrivacySettings.MarkConsentShown();
            UpdateCommunityGoalWidget();
            UpdatePlayerStrip();
        };
        // Freeing the dialog on hide covers both OK and close, so each call builds a fresh dialog
        // and none pile up.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }

    private void ShowPrivacyPolicyDialog()
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("📄 Datenschutzerklärung");
        dialog.OkButtonText = Tr("Schließen");
        StyleMenuDialog(dialog);
        AddChild(dialog);

        var box = new VBoxContainer();
        box.CustomMinimumSize = new Vector2(560, 0);
        box.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(box);

        // Scrollbereich, dessen Höhe sich an die Fensterhöhe anpasst.
        int scrollH = Mathf.Clamp((int)GetViewportRect().Size.Y - 240, 240, 460);
        // The scroll height follows the window but stays between 240 and 460. At height 720, 480
        // clamps to 460; at 600 it is 360; at 400, 160 is raised to 240.
        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(0, scrollH);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        box.AddChild(scroll);

        var rtl = new RichTextLabel();
        rtl.BbcodeEnabled = true;
        // FitContent lets the label grow to the full text height, and the ScrollContainer then
        // scrolls that height. Horizontal scrolling is off, so lines wrap at the label's width.
        rtl.FitContent = true;
        rtl.CustomMinimumSize = new Vector2(540, 0);
        rtl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The full German text acts as the translation key. Translations need to keep the BBCode
        // tags for the bold headings to render.
        rtl.Text = Tr("[b]Datenschutzerklärung — DuoFall (Alpha)[/b]\n\n[b]Verantwortlicher:[/b] das DuoFall-Team („wir“) · Kontakt über den 💬-Knopf im Hauptmenü; vollständige Anbieter-Angaben stehen im jeweiligen Store-Eintrag.\n\n[b]Grundsatz:[/b] DuoFall läuft ohne Konto. Dein Spielstand (Statistiken, Erfolge, Duo-Turm, Replays) liegt lokal auf deinem Gerät. Online-Funktionen sind freiwillig und erst nach deiner Bestätigung aktiv.\n\n[b]Wenn Online-Funktionen aktiv sind, senden wir an unseren Server (spielserver.example):[/b]\n• eine zufällige Geräte-ID (kein Bezug zu deiner Person)\n• Spielzahlen: geklärte Linien (Community-Ziel), Duo-Wert-Schnitt (Vergleich)\n• Replays deiner Partien (Steinfolge + Züge) — automatisch ins nicht-öffentliche Archiv (Fehlersuche, Betrugs-Prüfung; Löschung nach 180 Tagen). Nur wenn DU teilst, wird ein Replay öffentlich sichtbar — dann mit deinem selbstgewählten Spielernamen.\n• Inhalte, die du aktiv sendest: Vorschläge, Feedback, Abstimmungen (mit Spielername + Geräte-ID)\n\n[b]Optionales Online-Konto (Profil):[/b] Wenn du eins erstellst, speichern wir E-Mail-Adresse, deinen Anzeigenamen und das Passwort ausschließlich als sicheren Hash (niemals im Klartext). Das Konto verknüpft deine Geräte-ID geräteübergreifend. Löschung jederzeit auf Zuruf (💬-Knopf).\n\n[b]IP-Adressen[/b] verarbeiten wir technisch bedingt beim Serverkontakt und speichern sie ausschließlich als nicht umkehrbaren Hash (Spam-Schutz).\n\n[b]Wetter-Funktion (Standard: AUS):[/b] Fragt auf Wunsch deinen ungefähren Standort (per IP) und das Wetter bei externen Diensten ab — nur zur Hintergrund-Gestaltung, keine Speicherung bei uns.\n\n[b]Deine Rechte:[/b] Auskunft, Berichtigung, Löschung. Schick uns über den 💬-Knopf deinen Spieler-Tag (steht im Profil) — wir löschen alle zugehörigen Serverdaten.\n\n[b]Keine Weitergabe[/b] an Dritte, keine Werbe-Tracker, keine Analyse-SDKs.");
        scroll.AddChild(rtl);

        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
        ClampDialogToViewport(dialog);
    }

    // Abschnittsüberschriften dezent hervorheben: kleinere, leicht schräggestellte
    // Schrift; blau für Einzelspieler, orange für Mehrspieler.
    private void StyleSectionHeaders()
    {
        void Style(string nodePath, Color color)
        {
            // Missing labels are skipped, so a changed scene layout silently leaves the headers
            // unstyled.
            var lbl = GetNodeOrNull<Label>(nodePath);
            if (lbl == null) return;
            var ls = new LabelSettings();
            ls.FontSize = 14;
            // This keeps the given RGB and sets alpha to 0.75.
            ls.FontColor = new Color(color, 0.75f);
            var ff = new FontVariation();
            // The label's current theme font is the base, so only size, color and slant change.
            ff.BaseFont = lbl.GetThemeFont("font");
            // The -0.18 in the y axis's x component shears the glyphs horizontally, producing the
            // slant without needing a separate italic font.
            ff.VariationTransform = new Transform2D(1f, 0f, -0.18f, 1f, 0f, 0f); // leicht schräggestellt
            ls.Font = ff;
            lbl.LabelSettings = ls;
        }
        Style("MainPanel/ScrollContainer/MenuBackground/MarginContainer/MenuContainer/SinglePlayerLabel", new Color(0.55f, 0.82f, 1f));
        Style("MainPanel/ScrollContainer/MenuBackground/MarginContainer/MenuContainer/MultiplayerLabel", new Color(1f, 0.66f, 0.32f));
    }

    private void OpenManualFromTutorial()
    {
        ShowHowToPlayDialog(false, null, 0);
    }

    private void FocusFirstMenuButton()
    {
        // Existing focus is kept when its owner is still visible in the tree; focus is searched
        // only when there is none or the owner is hidden.
        if (!Visible) return;
        var focus = GetViewport()?.GuiGetFocusOwner();
        if (focus != null && focus.IsVisibleInTree()) return;
        // When no button qualifies, the search returns null and ?. leaves focus unchanged.
        FindFirstFocusableButton(this)?.GrabFocus();
    }

    private static Button FindFirstFocusableButton(Node root)
    {
        // IsVisibleInTree catches buttons under hidden parents, which btn.Visible alone would
        // miss. A FocusMode of None excludes buttons that cannot take keyboard or gamepad focus.
        if (root is Button btn && btn.Visible && !btn.Disabled && btn.FocusMode != Control.FocusModeEnum.None && btn.IsVisibleInTree())
            return btn;
        // Depth-first in child order: the first matching button in scene order wins, and a parent
        // is checked before its children.
        foreach (var child in root.GetChildren())
        {
            var found = FindFirstFocusableButton(child);
            if (found != null) return found;
        }
        return null;
    }

    private void UpdateMenuScrollHeight()
    {
        var scroll = _mainPanel?.GetNodeOrNull<ScrollContainer>("ScrollContainer");
        var content = scroll?.GetNodeOrNull<Container>("MenuBackground");
        if (scroll == null || content == null) return;
        // The height follows the content but is capped at the window height minus 4, with a floor
        // of 420. Content at 900 in a 720 window gives 716. In a 400 window, 396 rises to 420 and
        // can exceed the window. Content at 300 also gives 420.
        float cap = Mathf.Max(Mathf.Min(content.GetCombinedMinimumSize().Y, GetViewportRect().Size.Y - 4f), 420f);
        // The width follows the content's minimum width but never drops below 320.
        float w = Mathf.Max(content.GetCombinedMinimumSize().X, 320f);
        scroll.CustomMinimumSize = new Vector2(w, cap);
    }
}
