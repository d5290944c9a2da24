/*
 * Builds and runs the local multiplayer setup menu. The player-count spinner decides how many
 * player rows CreatePlayerInputs builds. Each row has a name field, a roster picker, a timing
 * button, a controller dropdown and a status label. Dropdown changes, joypad connects and
 * disconnects, and screen-size changes all feed back into the status labels, the controls help
 * text and the start button's enabled state. Pressing start checks every slot has its own valid
 * device and makes the names unique. It then stores controller assignments and the versus attack
 * mode globally and emits StartLocalGame with the chosen split mode, game mode and names.
 */
using System.Collections.Generic;
using Godot;

public partial class LocalMultiplayerMenu : Control
{
    /// <summary>
    /// Last flash time in milliseconds (from Time.GetTicksMsec) for each joypad device id, used by
    /// _Input so a held stick or repeated presses highlight a row at most once every 300 ms.
    /// </summary>
    private readonly Dictionary<int, ulong> _padFlashMs = new();
    // Node References
    private Control _mainPanel;
    private VBoxContainer _menuContainer;
    private OptionButton _modeSelector;
    private OptionButton _gameTypeSelector;
    private SpinBox _playerCountSelector;
    private VBoxContainer _playerNamesContainer;
    /// <summary>
    /// These three arrays run in parallel: index i is player slot i. CreatePlayerInputs reallocates
    /// all three together, so their lengths always match the current player count.
    /// </summary>
    private LineEdit[] _playerNameInputs;
    private OptionButton[] _controllerSelectors;
    private Label[] _controllerStatusLabels;
    private Button _startGameButton;
    private Button _backButton;
    private RichTextLabel _controlsInfoLabel;
    private Label _modeDescriptionLabel;
    private ResponsiveLayoutManager _responsiveLayoutManager;
    private ScrollContainer _playersScrollContainer;

    // Signals
    [Signal]
    public delegate void BackToMainEventHandler();

    /// <summary>
    /// Emitted only from OnStartGamePressed after CanStartGame succeeds; the two enum values are
    /// sent as ints.
    /// </summary>
    [Signal]
    public delegate void StartLocalGameEventHandler(
        LocalMultiplayerMode mode,
        GameMode gameMode,
        string[] playerNames,
        int playerCount
    );

    [Signal]
    public delegate void ShowHotSeatMenuEventHandler();

    [Signal]
    public delegate void ShowTournamentMenuEventHandler();

    /// <summary>
    /// Applies the shared menu theme and gamepad focus first, so the nodes looked up and created
    /// afterwards pick them up.
    /// </summary>
    public override void _Ready()
    {
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);

        // Get reference to responsive layout manager
        _responsiveLayoutManager = GetNode<ResponsiveLayoutManager>("/root/Main/ResponsiveLayoutManager");

        // Connect to screen size changes for responsive layout adaptation
        if (_responsiveLayoutManager != null)
        {
            _responsiveLayoutManager.ScreenSizeChanged += OnScreenSizeChanged;
        }

        // LoadNodes must run first, because every later step dereferences the node fields it
        // fills. CreatePlayerInputs must run before UpdateControlsInfo and UpdateControllerStatus,
        // since both read the controller selectors it builds.
        LoadNodes();
        ConnectButtonSignals();
        HideDesktopOnlyElements();
        CreatePlayerInputs();
        UpdateControlsInfo();
        UpdateControllerStatus();

        // Connect to controller connection signals
        Input.JoyConnectionChanged += OnControllerConnectionChanged;
    }

    /// <summary>
    /// Looks up the scene's unique-name (%) nodes. The player-count spinner is fetched only on
    /// desktop, so on mobile _playerCountSelector stays null and every player-count read in this
    /// class falls back to 2.
    /// </summary>
    private void LoadNodes()
    {
        _menuContainer = GetNode<VBoxContainer>("%MenuContainer");
        _modeSelector = GetNode<OptionButton>("%ModeSelector");
        _gameTypeSelector = GetNode<OptionButton>("%GameTypeSelector");
        _startGameButton = GetNode<Button>("%StartGameButton");
        _startGameButton.ThemeTypeVariation = "PrimaryButton";
        MenuTheme.ApplyDuoTitle(this);
        _backButton = GetNode<Button>("%BackButton");
        MenuTheme.StandardizeBackButton(this, _backButton);
        _modeDescriptionLabel = GetNode<Label>("%ModeDescriptionLabel");
        _controlsInfoLabel = GetNode<RichTextLabel>("%ControlsInfoLabel");
        _playersScrollContainer = GetNode<ScrollContainer>("%PlayersScrollContainer");
        _playerNamesContainer = GetNode<VBoxContainer>("%PlayerNamesContainer");

        // Nur auf Desktop vorhanden:
        if (IsDesktopPlatform())
        {
            var _ = GetNode<Label>("%PlayerCountLabel");
            _playerCountSelector = GetNode<SpinBox>("%PlayerCountSelector");
        }

        // Needs _playersScrollContainer to be assigned just above; UpdateScrollContainerSize
        // returns early while it is null.
        UpdateScrollContainerSize();
    }

    /// <summary>
    /// Uses GetNodeOrNull, so a scene without the player-count label or spinner is simply left
    /// alone instead of raising a lookup error.
    /// </summary>
    private void HideDesktopOnlyElements()
    {
        // Hide elements not needed on mobile (iOS or Android)
        if (!IsDesktopPlatform())
        {
            var playerCountLabel = GetNodeOrNull<Label>("%PlayerCountLabel");
            var playerCountSelector = GetNodeOrNull<SpinBox>("%PlayerCountSelector");

            if (playerCountLabel != null)
            {
                playerCountLabel.Visible = false;
            }

            if (playerCountSelector != null)
            {
                playerCountSelector.Visible = false;
            }
        }
    }

    /// <summary>
    /// The value-changed hookup is skipped on mobile because the spinner field is null there, so
    /// the player count can't change after _Ready.
    /// </summary>
    private void ConnectButtonSignals()
    {
        _modeSelector.ItemSelected += OnModeSelected;
        if (_playerCountSelector != null)
            _playerCountSelector.ValueChanged += OnPlayerCountChanged;
        _startGameButton.Pressed += OnStartGamePressed;
        GetNode<Button>("%HotSeatButton").Pressed += OnHotSeatPressed;
        GetNode<Button>("%TournamentButton").Pressed += OnTournamentPressed;
        _backButton.Pressed += OnBackPressed;

        // Refresh controls info whenever the menu becomes visible
        VisibilityChanged += () =>
        {
            // Rebuilding the help text on every show lets key rebindings made in another menu
            // appear the next time this menu opens.
            if (Visible)
            {
                UpdateControlsInfo();
            }
        };
    }

    /// <summary>
    /// Only indices 0 to 3 change the description; any other index keeps the previous text, but the
    /// controls info is still refreshed because the Duo-Battle choice (index 3) changes its layout.
    /// </summary>
    private void OnModeSelected(long index)
    {
        // Update mode description
        switch (index)
        {
            case 0: // Horizontal Split
                _modeDescriptionLabel.Text = Tr("Spielfelder nebeneinander. Ideal für Widescreen-Monitore.");
                break;
            case 1: // Vertical Split
                _modeDescriptionLabel.Text = Tr("Spielfelder übereinander. Ideal für 4:3 oder Portrait-Monitore.");
                break;
            case 2: // Flexible Grid
                _modeDescriptionLabel.Text = Tr("Automatisches Grid-Layout. Optimal für 2-8 Spieler.");
                break;
            case 3: // Single Field (Duo-Battle)
                _modeDescriptionLabel.Text = Tr(
                    "Ein gemeinsames Feld: Spieler 1 lenkt die fallenden Steine oben, Spieler 2 die aufsteigenden unten. Punkte und Schicksal geteilt!");
                break;
        }

        UpdateControlsInfo();
    }

    /// <summary>
    /// Rebuilds the BBCode help text shown in _controlsInfoLabel from the current key bindings, the
    /// selected split mode and each slot's chosen controller. A slot with a pad selected shows the
    /// controller number instead of keys.
    /// </summary>
    private void UpdateControlsInfo()
    {
        // Desktop reads the spinner (2 if it is missing), mobile always uses 2; OnStartGamePressed
        // and CreatePlayerInputs use the same rule so the counts agree.
        var playerCount = IsDesktopPlatform() ? (int)(_playerCountSelector?.Value ?? 2) : 2;
        // Index 3 of the mode selector is the shared single-field mode, matching
        // GetOptimalSplitMode's mapping to SingleFieldDual.
        var duoShared = _modeSelector != null && _modeSelector.Selected == 3;

        var text = Tr("[center][b]Steuerung:[/b][/center]\n\n");

        // Live aus den aktuellen Bindings (Standard aber auch umgelegte).
        var inputManager = GetTree()?.Root?.FindChild("InputManager", true, false) as InputManager;
        // Prefers the live settings of an InputManager found anywhere under the root, so unsaved
        // rebinds are reflected; otherwise it reads the saved JSON from user storage.
        InputSettings ks = inputManager?.GetInputSettings()
                           ?? InputSettings.LoadFromFile("user://input_settings.json");
        // Controller pro Spieler gewählt? Dann steuert der Pad.
        string DeviceLabel(int playerIndex, string keyboardKeys)
        {
            // A device id of 0 or more means a pad is selected and is shown one-based, so device 0
            // reads as Controller 1; -1 means keyboard and returns the key text unchanged.
            var dev = GetSelectedControllerDevice(playerIndex);
            return dev >= 0 ? string.Format(Tr("🎮 Controller {0}"), dev + 1) : keyboardKeys;
        }

        string K(string profile, string action, string fallback)
        {
            // Returns the bound key name for the given profile and action, or the fallback when
            // the settings, the profile, the action or its value is missing or empty. Godot names
            // are shortened for display, e.g. "Kp4" becomes "Num 4".
            if (ks?.KeyboardMappings != null
                && ks.KeyboardMappings.TryGetValue(profile, out var m)
                && m != null && m.TryGetValue(action, out var value)
                && !string.IsNullOrEmpty(value))
                return value.Replace("Kp", "Num ").Replace("Key", ""); // Godot-Name -> lesbar
            return fallback;
        }

        string AreaKeys(string profile, string area,
            string fbMl, string fbMr, string fbSd, string fbHd, string fbRl, string fbRr)
        {
            // Builds one area's six-key summary. The action names are the area prefix plus the
            // action, e.g. "Top" gives TopMoveLeft, TopMoveRight and so on.
            return string.Format(Tr("{0}/{1} bewegen · {2} sanft · {3} Hard Drop · {4}/{5} drehen"),
                K(profile, area + "MoveLeft", fbMl), K(profile, area + "MoveRight", fbMr),
                K(profile, area + "SoftDrop", fbSd), K(profile, area + "HardDrop", fbHd),
                K(profile, area + "RotateLeft", fbRl), K(profile, area + "RotateRight", fbRr));
        }

        // Shows both the top and bottom areas plus the swap key for one profile. The fallbacks
        // switch to arrow keys and numpad keys when the profile is Player2, and to letter keys
        // otherwise.
        string FullDuo(string profile, string fbSwap) =>
            string.Format(Tr("oben {0} — unten {1} — Tausch {2}"),
                AreaKeys(profile, "Top",
                    profile == "Player2" ? "Left" : "A", profile == "Player2" ? "Right" : "D",
                    profile == "Player2" ? "Down" : "S", profile == "Player2" ? "Up" : "W",
                    profile == "Player2" ? "0" : "Q", profile == "Player2" ? "P" : "E"),
                AreaKeys(profile, "Bottom",
                    profile == "Player2" ? "Num 4" : "J", profile == "Player2" ? "Num 6" : "L",
                    profile == "Player2" ? "Num 5" : "K", profile == "Player2" ? "Num 8" : "I",
                    profile == "Player2" ? "Num 7" : "U", profile == "Player2" ? "Num 9" : "O"),
                K(profile, "SwapPieces", fbSwap));

        // In the shared-field mode only two lines are produced regardless of the player count, and
        // the method returns before the per-player loop.
        if (duoShared)
        {
            // Die zwei Spieler (Menü-Slots 1 und 2) teilen sich das Feld —
            // beide nutzen die oberen bzw. unteren Tasten des Player1-Profils.
            text += string.Format(Tr("[b]Spieler 1 — OBEN:[/b] {0}\n"),
                DeviceLabel(0, AreaKeys("Player1", "Top", "A", "D", "S", "W", "Q", "E")));
            text += string.Format(Tr("[b]Spieler 2 — UNTEN:[/b] {0}"),
                DeviceLabel(1, AreaKeys("Player1", "Bottom", "J", "L", "K", "I", "U", "O")));
            _controlsInfoLabel.Text = text;
            return;
        }

        // Slots 0 and 1 get the Player1 and Player2 keyboard layouts; slot 2 and up have no
        // keyboard layout, so without a selected pad they show that a controller is needed.
        for (int i = 0; i < playerCount; i++)
        {
            var line = i == 0 ? FullDuo("Player1", "Space")
                     : i == 1 ? FullDuo("Player2", "Shift")
                     : Tr("Controller nötig");
            text += string.Format(Tr("[b]Spieler {0}:[/b] {1}"), i + 1, DeviceLabel(i, line));
            if (i < playerCount - 1) text += "\n";
        }

        _controlsInfoLabel.Text = text;
    }

    /// <summary>
    /// Refuses to start unless CanStartGame passes, so every slot has a usable device and no pad is
    /// shared.
    /// </summary>
    private void OnStartGamePressed()
    {
        if (!CanStartGame())
        {
            GD.Print("Cannot start game - not enough controllers!");
            return;
        }

        var playerCount = IsDesktopPlatform() ? (int)(_playerCountSelector?.Value ?? 2) : 2;
        var playerNames = new string[playerCount];

        // Spielernamen einsammeln + eindeutig machen (nur Anzeigename, keine Entscheidung).
        for (var i = 0; i < playerCount; i++)
        {
            // A null or blank name field falls back to the localized default "Spieler n" with the
            // one-based slot number.
            playerNames[i] = _playerNameInputs[i] != null && !string.IsNullOrWhiteSpace(_playerNameInputs[i].Text)
                ? _playerNameInputs[i].Text
                : string.Format(Tr("Spieler {0}"), i + 1);

            // Compares against earlier slots only and appends this slot's number on the first
            // match, e.g. two entries of "Anna" give "Anna" and "Anna (2)".
            for (var j = 0; j < i; j++)
            {
                if (playerNames[j] == playerNames[i])
                {
                    playerNames[i] += $" ({i + 1})";
                    break;
                }
            }

            // Nur Namen, die keinem Gast gehören, bekommen ein Roster-Profil.
            if (!GuestSession.MatchesAny(playerNames[i]))
                LocalPlayerRoster.EnsureExists(playerNames[i]);
        }

        // The split mode comes from the mode selector's index, and the game mode from the
        // game-type selector.
        var selectedMode = GetOptimalSplitMode(playerCount);
        var gameMode = GetGameModeFromSelection();

        // Controller-Zuordnungen sammeln
        var controllerAssignments = new int[playerCount];

        // Each entry is a joypad device id, or -1 for keyboard, in slot order.
        for (var i = 0; i < playerCount; i++)
        {
            controllerAssignments[i] = GetSelectedControllerDevice(i);
        }

        GD.Print($"Starting local game: {selectedMode}, {gameMode} with {playerCount} players");

        // Log controller assignments
        for (var i = 0; i < playerCount; i++)
        {
            var deviceName = controllerAssignments[i] == -1 ? "Keyboard" : $"Controller {controllerAssignments[i]}";
            GD.Print($"Player {i + 1}: {playerNames[i]} ({deviceName})");
        }

        // Set global controller assignments for the game
        SetGlobalControllerAssignments(controllerAssignments);

        // Versus-Angriffsart aus dem optionalen Menü-Selector
        var attackModeSelector = GetNodeOrNull<OptionButton>("%AttackModeSelector");
        // Maps the optional selector's index to the stored attack mode: 0→1, 1→2, 2→3, 3→0. A
        // missing selector (null) or any other index falls to 3.
        int versusAttackMode = attackModeSelector?.Selected switch
        {
            0 => 1,
            1 => 2,
            2 => 3,
            3 => 0,
            _ => 3,
        };
        GameManager.GlobalVersusAttackMode = versusAttackMode;
        GD.Print($"Versus-Angriffsart: {GameManager.GlobalVersusAttackMode}");

        // The names array has playerCount entries, which are the deduplicated display names built
        // above.
        EmitSignal(SignalName.StartLocalGame, (int)selectedMode, (int)gameMode, playerNames, playerCount);
    }

    /// <summary>
    /// Index 2 maps to DirectFight1; any index outside 0 to 2, including -1 for no selection, falls
    /// back to Marathon.
    /// </summary>
    private GameMode GetGameModeFromSelection()
    {
        return _gameTypeSelector.Selected switch
        {
            0 => GameMode.Marathon,
            1 => GameMode.Sprint,
            2 => GameMode.DirectFight1, // Standardmäßig Versus
            _ => GameMode.Marathon
        };
    }

    /// <summary>
    /// The result depends only on the mode selector: 0→SplitScreenVertical,
    /// 1→SplitScreenHorizontal, 3→SingleFieldDual, and 2 or anything else→FlexibleGrid.
    /// </summary>
    private LocalMultiplayerMode GetOptimalSplitMode(int playerCount)
    {
        return _modeSelector.Selected switch
        {
            0 => LocalMultiplayerMode.SplitScreenVertical, // Horizontal Split
            1 => LocalMultiplayerMode.SplitScreenHorizontal, // Vertical Split
            3 => LocalMultiplayerMode.SingleFieldDual, // Duo-Battle
            _ => LocalMultiplayerMode.FlexibleGrid // Flexible Grid
        };
    }

    private void OnHotSeatPressed()
    {
        EmitSignal(SignalName.ShowHotSeatMenu);
    }

    private void OnTournamentPressed()
    {
        EmitSignal(SignalName.ShowTournamentMenu);
    }

    private void OnBackPressed()
    {
        EmitSignal(SignalName.BackToMain);
    }

    /// <summary>
    /// Desktop means the running build reports any one of the "pc", "macos" or "linux" feature
    /// tags.
    /// </summary>
    private bool IsDesktopPlatform()
    {
        // Check if it's a desktop platform (not mobile)
        return OS.HasFeature("pc") || OS.HasFeature("macos") || OS.HasFeature("linux");
    }

    /// <summary>
    /// Dialog für die DAS/ARR-Werte des Profils eines Spielers.
    /// </summary>
    private void ShowRosterTimingDialog(string playerName)
    {
        // A null or whitespace-only name opens no dialog at all.
        playerName = (playerName ?? "").Trim();
        if (playerName.Length < 1)
            return;

        // Globalwerte als „0 = global"-Grundlage.
        var (gDas, gArr) = LocalPlayerRoster.GlobalTiming(this);
        // The global values are in seconds, which is why they are multiplied by 1000 below.
        // TimingFor gives the effective values with the global ones as fallback.
        var (effDas, effArr) = LocalPlayerRoster.TimingFor(playerName, gDas, gArr);

        // Guests only get a read-only info box with their effective values; nothing is written to
        // the roster for them.
        if (GuestSession.MatchesAny(playerName))
        {
            // Gäste sind keine Roster-Einträge: DAS/ARR kommt vom Konto des Gasts.
            var guestInfo = new AcceptDialog
            {
                Title = string.Format(Tr("Handling für {0}"), playerName),
                OkButtonText = Tr("Alles klar"),
                DialogText = string.Format(Tr("Kommt vom Konto des Gasts:\nDAS {0:F0} ms · ARR {1:F0} ms\n(im eigenen Spiel unter Optionen → Steuerung änderbar)"),
                    effDas * 1000f, effArr * 1000f),
                Theme = MenuTheme.Get(),
            };
            AddChild(guestInfo);
            // Frees the info box as soon as it is hidden, whether through OK or by closing it.
            guestInfo.VisibilityChanged += () => { if (!guestInfo.Visible) guestInfo.QueueFree(); };
            guestInfo.PopupCentered();
            return;
        }

        // Makes sure a roster entry exists, then reads its stored raw per-player values in
        // milliseconds, where 0 means use the global setting.
        LocalPlayerRoster.EnsureExists(playerName);
        var (curDas, curArr) = LocalPlayerRoster.RawTiming(playerName);

        var dialog = new AcceptDialog
        {
            Title = string.Format(Tr("Handling für {0}"), playerName),
            OkButtonText = Tr("Speichern"),
            Theme = MenuTheme.Get(),
        };
        AddChild(dialog);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(vbox);

        // Wirksam-Anzeige — ändert sich live, wenn einer der Spinner angefasst wird.
        var effLabel = new Label { };
        // The label text is filled in by updateEffLabel below, so it starts empty here.
        effLabel.AddThemeFontSizeOverride("font_size", 12);
        effLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.9f, 1f));
        vbox.AddChild(effLabel);

        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 8);
        vbox.AddChild(grid);

        grid.AddChild(new Label { Text = Tr("DAS (ms, 0 = global)") });
        // The DAS spinner is limited to 0 to 500 ms; 0 keeps the global DAS.
        var dasSpin = new SpinBox
        {
            MinValue = 0,
            MaxValue = 500,
            Value = curDas, // in Millisekunden
            CustomMinimumSize = new Vector2(120, 0)
        };

        grid.AddChild(dasSpin);

        grid.AddChild(new Label { Text = Tr("ARR (ms, 0 = global)") });
        // The ARR spinner is limited to 0 to 200 ms; 0 likewise keeps the global ARR.
        var arrSpin = new SpinBox
        {
            MinValue = 0,
            MaxValue = 200,
            Value = curArr, // in Millisekunden
            CustomMinimumSize = new Vector2(120, 0)
        };

        grid.AddChild(arrSpin);

        // Aktualisierung der „Wirksam"-Anzeige beim Ändern der Werte.
        void updateEffLabel()
        {
            // A spinner at 0 shows the global value converted to ms. For example, with a global
            // DAS of 0.167 s and the spinner at 0, the label shows DAS 167 ms.
            float effD = dasSpin.Value > 0 ? (float)dasSpin.Value : gDas * 1000f;
            float effA = arrSpin.Value > 0 ? (float)arrSpin.Value : gArr * 1000f;
            effLabel.Text = string.Format(Tr("Wirksam für {0}: DAS {1:F0} ms · ARR {2:F0} ms"),
                playerName, effD, effA);
        }

        updateEffLabel();
        // Both spinners refresh the preview on every change; nothing is saved until OK is pressed.
        dasSpin.ValueChanged += (_) => updateEffLabel();
        arrSpin.ValueChanged += (_) => updateEffLabel();

        // Saves both values truncated to whole milliseconds, then frees the dialog.
        dialog.Confirmed += () =>
        {
            LocalPlayerRoster.SetTiming(playerName, (int)dasSpin.Value, (int)arrSpin.Value);
            dialog.QueueFree();
        };

        // Closing the dialog without confirming also frees it, and the changed spinner values are
        // discarded.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible)
                dialog.QueueFree();
        };

        dialog.PopupCentered();
    }

    /// <summary>
    /// Rebuilds one row per player slot and re-creates the three parallel arrays. Any earlier names
    /// and controller choices are dropped with the old rows.
    /// </summary>
    private void CreatePlayerInputs()
    {
        // Clear existing
        if (_playerNamesContainer != null)
        {
            // QueueFree removes the old rows only at the end of the frame, so the new rows are
            // added alongside them until then.
            foreach (var child in _playerNamesContainer.GetChildren())
            {
                child.QueueFree();
            }
        }

        var playerCount = IsDesktopPlatform() ? (int)(_playerCountSelector?.Value ?? 2) : 2;

        _playerNameInputs = new LineEdit[playerCount];
        _controllerSelectors = new OptionButton[playerCount];
        _controllerStatusLabels = new Label[playerCount];

        // Register players with MainMenu for Menu Tetris
        RegisterPlayersForMenuTetris(playerCount);

        // Each row is built as label, name field, roster picker, timing button, controller
        // dropdown, then status label. _Input relies on the dropdown's direct parent being this
        // row.
        for (var i = 0; i < playerCount; i++)
        {
            // Player row container (horizontal layout)
            var playerRowContainer = new HBoxContainer();
            playerRowContainer.Alignment = BoxContainer.AlignmentMode.Center;
            playerRowContainer.AddThemeConstantOverride("separation", 10);
            _playerNamesContainer.AddChild(playerRowContainer);

            // Player label (compact)
            var playerLabel = new Label
            {
                Text = $"P{i + 1}:"
            };
            playerLabel.CustomMinimumSize = new Vector2(35, 35);
            playerLabel.HorizontalAlignment = HorizontalAlignment.Center;
            playerRowContainer.AddChild(playerLabel);

            // Name input
            _playerNameInputs[i] = new LineEdit();
            var defaultName = LiveMatchManager.Instance?.PlayerDisplayName() ?? "";
            // Only slot 0 takes the online display name, and only when it is longer than one
            // character; every other slot gets "Spieler n".
            _playerNameInputs[i].Text = i == 0 && defaultName.Length > 1 ? defaultName : string.Format(Tr("Spieler {0}"), i + 1);

            _playerNameInputs[i].CustomMinimumSize = new Vector2(140, 35);
            playerRowContainer.AddChild(_playerNameInputs[i]);

            var slotEdit = _playerNameInputs[i];
            // The picker is given a delegate rather than the array, so it always sees the current
            // _playerNameInputs even after a rebuild.
            playerRowContainer.AddChild(LocalPlayerRoster.AttachPicker(this,slotEdit,() => _playerNameInputs, null));

            // Handling pro Profil (optional — ohne Eintrag: globale Werte)
            var timingButton = new Button { Text = "⏱" };
            timingButton.CustomMinimumSize = new Vector2(34, 35);
            timingButton.TooltipText = Tr("DAS/ARR nur für diesen Spieler (0 = globale Einstellung)");
            // The name is read when the button is pressed, so edits made after the row was built
            // are used.
            timingButton.Pressed += () => ShowRosterTimingDialog(slotEdit.Text);
            playerRowContainer.AddChild(timingButton);

            // Controller selection dropdown
            _controllerSelectors[i] = new OptionButton();
            _controllerSelectors[i].CustomMinimumSize = new Vector2(150, 35);
            playerRowContainer.AddChild(_controllerSelectors[i]);

            // Connect controller selection change signal
            var playerIndex = i; // Capture for closure
            // The loop variable is copied so each handler keeps its own slot index instead of
            // sharing the final value of i.
            _controllerSelectors[i].ItemSelected += (index) => OnControllerSelectionChanged(playerIndex, index);

            // Controller status label
            _controllerStatusLabels[i] = new Label();
            _controllerStatusLabels[i].CustomMinimumSize = new Vector2(80, 35);
            _controllerStatusLabels[i].HorizontalAlignment = HorizontalAlignment.Center;
            playerRowContainer.AddChild(_controllerStatusLabels[i]);

            // Populate controller options for this player
            PopulateControllerSelector(i);
        }
    }

    /// <summary>
    /// Fills one slot's dropdown. Slot 0 gets a Keyboard entry first, then one entry per connected
    /// pad, each carrying the device id as metadata. It then picks a default selection and
    /// refreshes that slot's status label.
    /// </summary>
    private void PopulateControllerSelector(int playerIndex)
    {
        if (_controllerSelectors == null || playerIndex >= _controllerSelectors.Length)
            return;

        var selector = _controllerSelectors[playerIndex];
        selector.Clear();

        // Add keyboard option for player 1 (index 0) - typically uses keyboard
        if (playerIndex == 0)
        {
            // Only slot 0 gets the Keyboard entry, so for slot 0 the pad entries start at index 1
            // while for other slots they start at index 0; GetSelectedControllerDevice depends on
            // this layout.
            selector.AddItem("Keyboard", -1); // -1 indicates keyboard
        }

        // Get available controllers directly from Godot
        var joypads = Input.GetConnectedJoypads();
        for (var i = 0; i < joypads.Count; i++)
        {
            var deviceId = joypads[i];
            var controllerName = Input.GetJoyName(deviceId);
            selector.AddItem($"{controllerName} (#{deviceId})");
            // The device id is stored as item metadata because the item index and the device id
            // differ, e.g. a pad with id 3 may be at index 1.
            selector.SetItemMetadata(selector.GetItemCount() - 1, deviceId);
        }

        // If no controllers available
        if (joypads.Count == 0 && playerIndex > 0)
        {
            // This placeholder has no metadata, so GetSelectedControllerDevice returns -1 for it
            // and the slot shows as needing a controller.
            selector.AddItem( Tr("Kein Controller verfügbar"));
            selector.Disabled = true;
        }
        else
        {
            selector.Disabled = false;

            // Auto-select appropriate controller
            if (playerIndex == 0)
            {
                selector.Selected = 0; // Keyboard for player 1
            }
            else if (joypads.Count > 0)
            {
                // Assign first available controller to player 2, second to player 3, etc.
                var controllerIndex = playerIndex - 1;
                // Slot p defaults to pad index p-1, clamped to the pads present. With 2 pads, slot
                // 1 gets pad index 0, but slot 3 gets clamp(2, 0, 1) = 1, the same pad as slot 2,
                // which CanStartGame then rejects as a duplicate.
                selector.Selected = Mathf.Clamp(controllerIndex, 0, joypads.Count - 1);
            }
        }

        // Update status
        UpdateControllerStatusForPlayer(playerIndex);
    }

    /// <summary>
    /// The duplicate check runs first so the status labels, help text and start button all reflect
    /// any reassignment it makes.
    /// </summary>
    private void OnControllerSelectionChanged(int playerIndex, long selectedIndex)
    {
        // Check for duplicate controller assignments
        CheckForDuplicateControllers(playerIndex);

        // Update status label for this player
        UpdateControllerStatusForPlayer(playerIndex);

        // Update controls info
        UpdateControlsInfo();

        // Update start button status
        if (_startGameButton != null)
        {
            _startGameButton.Disabled = !CanStartGame();
        }
    }

    /// <summary>
    /// When the changed slot now holds a pad that another slot also holds, that other slot is moved
    /// to the first pad nobody else uses. Keyboard (-1) is never treated as a conflict.
    /// </summary>
    private void CheckForDuplicateControllers(int changedPlayerIndex)
    {
        if (_controllerSelectors == null || changedPlayerIndex >= _controllerSelectors.Length)
            return;

        var changedSelector = _controllerSelectors[changedPlayerIndex];
        var changedDevice = GetSelectedControllerDevice(changedPlayerIndex);

        // Skip if it's keyboard (always unique)
        if (changedDevice == -1)
            return;

        // Check all other players for the same controller
        for (var i = 0; i < _controllerSelectors.Length; i++)
        {
            if (i == changedPlayerIndex)
                continue;

            var otherDevice = GetSelectedControllerDevice(i);
            if (otherDevice == changedDevice)
            {
                // Found duplicate - need to reassign
                var usedDevices = new HashSet<int>();
                // Collects every slot's device except the conflicting one, including the slot that
                // was just changed, so the pad it took is never handed back.
                for (var k = 0; k < _controllerSelectors.Length; k++)
                {
                    if (k != i) // Exclude the duplicate one
                        usedDevices.Add(GetSelectedControllerDevice(k));
                }

                // Find first available device for the conflicting player
                var conflictingSelector = _controllerSelectors[i];
                var assigned = false;

                // Items without metadata (the Keyboard entry and the placeholder) are skipped, so
                // only real pads can be picked here.
                for (var j = 0; j < conflictingSelector.GetItemCount(); j++)
                {
                    var itemMetadata = conflictingSelector.GetItemMetadata(j);
                    if (itemMetadata.VariantType != Variant.Type.Nil)
                    {
                        var itemDevice = itemMetadata.AsInt32();
                        if (!usedDevices.Contains(itemDevice))
                        {
                            conflictingSelector.Selected = j;
                            assigned = true;
                            break;
                        }
                    }
                }

                // If no unique device found, assign keyboard to first player only
                if (!assigned && i == 0)
                {
                    // For slot 0 with no free pad, it falls back to keyboard. Any other slot keeps
                    // the duplicate, which leaves the start button disabled.
                    conflictingSelector.Selected = 0; // Keyboard is always first option for player 0
                }

                UpdateControllerStatusForPlayer(i);
            }
        }
    }

    /// <summary>
    /// Returns the selected pad's device id for a slot, or -1 for keyboard, for no valid choice, or
    /// for a slot index beyond the array.
    /// </summary>
    private int GetSelectedControllerDevice(int playerIndex)
    {
        if (_controllerSelectors == null || playerIndex >= _controllerSelectors.Length)
            return -1;

        var selector = _controllerSelectors[playerIndex];
        var selectedIndex = selector.Selected;

        if (playerIndex == 0)
        {
            // First player can use keyboard (index 0) or controller (index 1+)
            if (selectedIndex == 0)
                return -1; // Keyboard
            if (selectedIndex > 0 && selectedIndex < selector.GetItemCount())
                return selector.GetItemMetadata(selectedIndex).AsInt32();
        }
        else
        {
            // Other players can only use controllers (index 0+)
            if (selectedIndex >= 0 && selectedIndex < selector.GetItemCount())
            {
                var metadata = selector.GetItemMetadata(selectedIndex);
                // A selected item without metadata, such as the "no controller" placeholder,
                // counts as no device.
                if (metadata.VariantType != Variant.Type.Nil)
                    return metadata.AsInt32();
            }
        }

        return -1; // No valid assignment
    }

    /// <summary>
    /// Rebuilds every slot's dropdown from the currently connected pads, so earlier manual choices
    /// are replaced by the default selection.
    /// </summary>
    private void UpdateControllerStatus()
    {
        if (_controllerSelectors == null) return;

        for (var i = 0; i < _controllerSelectors.Length; i++)
        {
            PopulateControllerSelector(i);
        }
    }

    /// <summary>
    /// Slot 0 is ready on keyboard or on a pad; any other slot is ready only with a pad, matching
    /// the per-slot rule in CanStartGame.
    /// </summary>
    private void UpdateControllerStatusForPlayer(int playerIndex)
    {
        if (_controllerStatusLabels == null || playerIndex >= _controllerStatusLabels.Length)
            return;

        var selectedDevice = GetSelectedControllerDevice(playerIndex);
        GD.Print($"UpdateControllerStatusForPlayer: Player {playerIndex + 1} device: {selectedDevice}");

        if (selectedDevice == -1 && playerIndex == 0)
        {
            _controllerStatusLabels[playerIndex].Text = Tr("Bereit");
            _controllerStatusLabels[playerIndex].Modulate = Colors.Green;
            GD.Print($"Player {playerIndex + 1}: Keyboard ready");
        }
        else if (selectedDevice >= 0)
        {
            _controllerStatusLabels[playerIndex].Text = Tr("Bereit");
            _controllerStatusLabels[playerIndex].Modulate = Colors.Green;
            GD.Print($"Player {playerIndex + 1}: Controller {selectedDevice} ready");
        }
        else
        {
            _controllerStatusLabels[playerIndex].Text = Tr("Benötigt");
            _controllerStatusLabels[playerIndex].Modulate = Colors.Red;
            GD.Print($"Player {playerIndex + 1}: No valid controller (needs assignment)");
        }
    }

    /// <summary>
    /// Rows are rebuilt first so UpdateControlsInfo sees the new slot count and the new selectors.
    /// </summary>
    private void OnPlayerCountChanged(double value)
    {
        CreatePlayerInputs();
        UpdateControlsInfo();
    }

    /// <summary>
    /// The connected device and the state are not used; every connect or disconnect triggers a full
    /// rebuild of the dropdowns and a re-check of the start button.
    /// </summary>
    private void OnControllerConnectionChanged(long device, bool connected)
    {
        // Update controller status when controllers connect/disconnect
        UpdateControllerStatus();
        UpdateControlsInfo();

        // Update start button status
        if (_startGameButton != null)
        {
            _startGameButton.Disabled = !CanStartGame();
        }
    }

    /// <summary>
    /// Escape goes back, and joypad activity briefly highlights the row of each slot using that
    /// pad. This works even before any focus exists, so players can see which row is theirs.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Only handle input when this menu is visible
        if (!Visible) return;

        // Handle ESC to go back
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && keyEvent.Keycode == Key.Escape)
        {
            OnBackPressed();
            return;
        }

        // Controller-Selector-Check
        if (_controllerSelectors == null)
            return;

        // -99 marks no joypad event, because -1 already means keyboard in the device ids.
        var detectedDevice = -99;
        var pressEvent = false;

        // Detect button press
        if (@event is InputEventJoypadButton joyBtn && joyBtn.Pressed)
        {
            detectedDevice = joyBtn.Device;
            // Only A or Start presses count as presses for the focus check; stick motion beyond
            // 0.6 only triggers the flash.
            pressEvent = joyBtn.ButtonIndex == JoyButton.A || joyBtn.ButtonIndex == JoyButton.Start; // auch Start
        }
        else if (@event is InputEventJoypadMotion joyMotion && Mathf.Abs(joyMotion.AxisValue) > 0.6f)
        {
            detectedDevice = joyMotion.Device;
        }

        if (detectedDevice == -99) return;

        // Fokus-Konflikt vermeiden: Ist gerade der Start-Button fokussiert,
        // wird die Eingabe konsumiert, wenn der Controller nicht Player 1 (Index 0) gehört.
        if (pressEvent && _startGameButton != null
            && GetViewport().GuiGetFocusOwner() == _startGameButton
            && detectedDevice != GetSelectedControllerDevice(0))
        {
            // Only the event is consumed here; the row flash below still runs for this device.
            GetViewport().SetInputAsHandled();
        }

        // Entprellen: pro Gerät höchstens alle 300 ms aufleuchten
        var id = Time.GetTicksMsec();

        // For example, events at 1000 ms and 1200 ms give one flash, and a third event at 1350 ms
        // flashes again, because 1350 − 1000 ≥ 300.
        if (_padFlashMs.TryGetValue(detectedDevice, out var last) && id - last < 300)
            return;

        _padFlashMs[detectedDevice] = id;

        // Zeile des Spielers markieren, dem der aktive Controller zugeordnet ist.
        for (var i = 0; i < _controllerSelectors.Length; i++)
        {
            // More than one row can flash if a pad is still assigned to several slots.
            if (GetSelectedControllerDevice(i) != detectedDevice) continue;

            // VBoxContainer -> HBoxContainer ist der direkte Parent.
            var row = _controllerSelectors[i]?.GetParent() as Control;
            if (row == null || !GodotObject.IsInstanceValid(row)) continue;

            // The row is tinted amber and then faded back to white over 0.45 s.
            row.Modulate = new Color(1, 0.85f, 0.4f, 1);
            var tween = row.CreateTween();
            tween.TweenProperty(row, "modulate", Colors.White, 0.45f);
        }
    }

    /// <summary>
    /// Mobile always allows the start. On desktop, each slot needs a valid device (keyboard only
    /// for slot 0), and no pad may be assigned to two slots.
    /// </summary>
    private bool CanStartGame()
    {
        // Always allow on mobile (touch controls)
        if (!IsDesktopPlatform())
            return true;

        if (_controllerSelectors == null) return false;

        // Check that all players have valid input devices
        for (var i = 0; i < _controllerSelectors.Length; i++)
        {
            var device = GetSelectedControllerDevice(i);
            GD.Print($"CanStartGame: Player {i + 1} has device {device}");

            // Player 1 (index 0) can use keyboard (-1)
            if (i == 0 && device == -1)
            {
                GD.Print($"Player {i + 1}: Keyboard OK");
                continue;
            }
            // Other players need controllers (device >= 0)
            if (device >= 0)
            {
                GD.Print($"Player {i + 1}: Controller {device} OK");
                continue;
            }
            GD.PrintErr($"Player {i + 1}: No valid input device (got {device})");
            return false;
        }

        // Kein Controller darf mehreren Spielern zugeordnet sein.
        var assigned = new HashSet<int>();
        // HashSet.Add returns false for a device id already seen, e.g. slots using pads 0, 1, 1
        // fail on the third slot. Keyboard (-1) is skipped, so it never counts as a duplicate.
        for (var i = 0; i < _controllerSelectors.Length; i++)
        {
            var d = GetSelectedControllerDevice(i);
            if (d >= 0 && !assigned.Add(d))
            {
                GD.Print($"CanStartGame: Controller #{d} ist doppelt vergeben");
                return false;
            }
        }

        GD.Print("CanStartGame: All players have valid controllers");
        return true;
    }

    /// <summary>
    /// Stores the per-slot device ids as "ControllerAssignments" metadata on the Main node, where
    /// other code can read them after the signal is emitted.
    /// </summary>
    private void SetGlobalControllerAssignments(int[] assignments)
    {
        // Store controller assignments as global metadata
        var mainNode = GetNode<Node>("/root/Main");
        if (mainNode != null)
        {
            mainNode.SetMeta("ControllerAssignments", assignments);
        }
    }
    
    /// <summary>
    /// Sends the current names to MainMenu.RegisterLocalPlayers. Names without a guest match get a
    /// roster profile, and blank or missing fields fall back to "Spieler n".
    /// </summary>
    private void RegisterPlayersForMenuTetris(int playerCount)
    {
        // Get player names from inputs
        var playerNames = new string[playerCount];
        for (var i = 0; i < playerCount; i++)
        {
            if (_playerNameInputs != null && i < _playerNameInputs.Length && _playerNameInputs[i] != null)
            {
                // Unbekannte Namen erhalten ein Profil, gleich hier an der Eingabe.
                if (!GuestSession.MatchesAny(_playerNameInputs[i].Text))
                    LocalPlayerRoster.EnsureExists(_playerNameInputs[i].Text);
                playerNames[i] = !string.IsNullOrWhiteSpace(_playerNameInputs[i].Text)
                    ? _playerNameInputs[i].Text
                    : string.Format(Tr("Spieler {0}"), i + 1);
            }
            else
            {
                playerNames[i] = string.Format(Tr("Spieler {0}"), i + 1);
            }
        }

        // Find MainMenu and register players
        var mainMenu = GetParent()?.GetNodeOrNull<MainMenu>("../MainMenu")
            ?? GetNodeOrNull<MainMenu>("/root/Main/MainMenu");

        // A missing MainMenu only logs an error; building the menu continues.
        if (mainMenu != null)
        {
            mainMenu.RegisterLocalPlayers(playerCount, playerNames);
            GD.Print($"LocalMultiplayerMenu: Registered {playerCount} players for Menu Tetris");
        }
        else
        {
            GD.PrintErr("Could not find MainMenu to register players for Menu Tetris");
        }
    }

    /// <summary>
    /// Uses the same two-step MainMenu lookup as RegisterPlayersForMenuTetris, and clears the
    /// players registered there when this menu leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        // Clear local players when leaving local multiplayer menu
        var mainMenu = GetParent()?.GetNodeOrNull<MainMenu>("../MainMenu")
            ?? GetNodeOrNull<MainMenu>("/root/Main/MainMenu");

        if (mainMenu != null)
        {
            mainMenu.ClearLocalPlayers();
        }
    }

    /// <summary>
    /// Sets the minimum size of the player-rows scroll area from the layout manager's size class.
    /// Without a manager it falls back to the Desktop size of 600×180.
    /// </summary>
    private void UpdateScrollContainerSize()
    {
        if (_playersScrollContainer == null) return;

        var screenSize = _responsiveLayoutManager?.CurrentScreenSize ?? ResponsiveLayoutManager.ScreenSize.Desktop;

        // Portrait device detection for mobile layout optimization
        var isPortraitMobile = screenSize == ResponsiveLayoutManager.ScreenSize.Mobile
                               && _responsiveLayoutManager?.CurrentAspectRatio ==
                               ResponsiveLayoutManager.AspectRatio.Portrait;

        Vector2 scrollSize;
        // Portrait mobile is checked before the size switch, because Mobile alone would otherwise
        // get the wider landscape size.
        if (isPortraitMobile)
            // Better utilize portrait mobile screen width
            scrollSize = new Vector2(310, 100);
        else
            switch (screenSize)
            {
                case ResponsiveLayoutManager.ScreenSize.Mobile:
                    // Mobile Landscape needs much more horizontal space to prevent input wrapping
                    scrollSize = new Vector2(500, 120);
                    break;
                case ResponsiveLayoutManager.ScreenSize.Tablet:
                    scrollSize = new Vector2(500, 170);
                    break;
                case ResponsiveLayoutManager.ScreenSize.Desktop:
                    scrollSize = new Vector2(600, 180);
                    break;
                case ResponsiveLayoutManager.ScreenSize.Large:
                    scrollSize = new Vector2(650, 200);
                    break;
                default:
                    scrollSize = new Vector2(600, 180);
                    break;
            }

        _playersScrollContainer.CustomMinimumSize = scrollSize;
        GD.Print($"Updated scroll container size for {screenSize}: {scrollSize}");
    }

    // Event handlers for responsive layout
    private void OnScreenSizeChanged(ResponsiveLayoutManager.ScreenSize screenSize, Vector2I resolution)
    {
        // Only the scroll area size depends on the screen class, so that is all this handler
        // refreshes.
        GD.Print($"LocalMultiplayerMenu: Screen size changed to {screenSize} ({resolution})");
        UpdateScrollContainerSize();
    }
}
