/*
 * Runs the hot-seat setup menu. On ready it looks up the scene's nodes, hooks up the selector,
 * spinner and button events, and builds four player-name rows, then syncs the mode text and which
 * rows show. Changing the mode rewrites the description and shows or hides the time-interval row,
 * while changing the count hides the rows past it. Starting turns the visible names into a cleaned
 * list, adds a local roster entry for each unknown name, stores the switch interval and emits the
 * start signal. The Back button and Escape both emit the back signal.
 */
using Godot;
using System;

public partial class HotSeatMenu : Control
{
    [Signal] public delegate void BackToMainEventHandler();
    /// <summary>
    /// Emitted with mode and game type cast to int, and only as many names as the spinner value.
    /// </summary>
    [Signal] public delegate void StartHotSeatGameEventHandler(HotSeatMode mode, GameMode gameMode, string[] playerNames);

    private VBoxContainer _menuContainer;
    private OptionButton _hotSeatModeSelector;
    private OptionButton _gameTypeSelector;
    private SpinBox _playerCountSpinner;
    private VBoxContainer _playerNamesContainer;
    /// <summary>
    /// Always four slots, filled once by CreatePlayerInputs; later code indexes up to the spinner
    /// value, so that value has to stay within four.
    /// </summary>
    private LineEdit[] _playerNameInputs = new LineEdit[4];
    private Button _startGameButton;
    private Button _backButton;
    private RichTextLabel _modeDescriptionLabel;
    private Label _controlsInfoLabel;

    public override void _Ready()
    {
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);
        // Must run first: the calls after it use the fields it assigns, and UpdatePlayerInputs
        // needs the rows CreatePlayerInputs adds.
        LoadNodes();
        ConnectButtonSignals();
        CreatePlayerInputs();
        UpdateModeDescription();
        UpdatePlayerInputs();
    }

    private void LoadNodes()
    {
        // The "%" prefix looks up scene-unique names, so these work wherever the nodes sit in the
        // tree.
        _menuContainer = GetNode<VBoxContainer>("%MenuContainer");
        _hotSeatModeSelector = GetNode<OptionButton>("%HotSeatModeSelector");
        _gameTypeSelector = GetNode<OptionButton>("%GameTypeSelector");
        _playerCountSpinner = GetNode<SpinBox>("%PlayerCountSpinner");
        _playerNamesContainer = GetNode<VBoxContainer>("%PlayerNamesContainer");
        _modeDescriptionLabel = GetNode<RichTextLabel>("%ModeDescriptionLabel");
        _controlsInfoLabel = GetNode<Label>("%ControlsInfoLabel");

        _startGameButton = GetNode<Button>("%StartGameButton");
        _startGameButton.ThemeTypeVariation = "PrimaryButton";
        MenuTheme.ApplyDuoTitle(this);
        _backButton = GetNode<Button>("%BackButton");
        MenuTheme.StandardizeBackButton(this, _backButton);
    }

    private void ConnectButtonSignals()
    {
        _hotSeatModeSelector.ItemSelected += OnModeSelected;
        _playerCountSpinner.ValueChanged += OnPlayerCountChanged;
        _startGameButton.Pressed += OnStartGamePressed;
        _backButton.Pressed += OnBackPressed;
    }

    private void CreatePlayerInputs()
    {
        // Create player name inputs (max 4 players), each with an own "…" roster picker
        for (int i = 0; i < 4; i++)
        {
            var playerRow = new HBoxContainer();
            playerRow.Alignment = BoxContainer.AlignmentMode.Center;
            _playerNamesContainer.AddChild(playerRow);

            var label = new Label();
            label.Text = string.Format(Tr("Spieler {0}: "), i + 1);
            label.CustomMinimumSize = new Vector2(80, 0);
            playerRow.AddChild(label);

            _playerNameInputs[i] = new LineEdit();
            string me = LiveMatchManager.Instance?.PlayerDisplayName() ?? "";
            // Only the first row takes the display name, and only if it is longer than one
            // character; otherwise row index 2, for example, gets the text for "Spieler 3".
            _playerNameInputs[i].Text = (i == 0 && me.Length > 1) ? me : string.Format(Tr("Spieler {0}"), i + 1);
            _playerNameInputs[i].CustomMinimumSize = new Vector2(200, 40);
            playerRow.AddChild(_playerNameInputs[i]);

            var target = _playerNameInputs[i];
            // Each picker gets its own row's field plus a getter for all four inputs.
            playerRow.AddChild(LocalPlayerRoster.AttachPicker(this, target,
                () => { return _playerNameInputs; }, null));
        }
    }

    private void OnModeSelected(long index)
    {
        UpdateModeDescription();
    }

    private void OnPlayerCountChanged(double value)
    {
        UpdatePlayerInputs();
    }

    private void UpdateModeDescription()
    {
        string[] descriptions =
        {
            Tr("[center][b]Wechsel nach jedem Stein[/b][/center]\nSpieler wechseln sich nach jedem platzierten Stein ab. Schnell und dynamisch!"),
            Tr("[center][b]Wechsel nach jeder Reihe[/b][/center]\nSpieler wechseln sich ab, wenn eine oder mehrere Reihen abgebaut wurden. Strategischer Ansatz!"),
            Tr("[center][b]Wechsel bei Game Over[/b][/center]\nJeder Spieler spielt eine komplette Runde. Der Spieler mit dem höchsten Score gewinnt!"),
            Tr("[center][b]⏱ Wechsel nach Zeit[/b][/center]\nDie Spieler wechseln sich nach einem festen Zeit-Intervall ab — der Countdown läuft sichtbar mit!"),
        };

        int selectedMode = _hotSeatModeSelector.Selected;
        // Selected is -1 when nothing is chosen; the old description then stays, so the item order
        // must match this array and the HotSeatMode cast.
        if (selectedMode >= 0 && selectedMode < descriptions.Length)
        {
            _modeDescriptionLabel.Text = descriptions[selectedMode];
        }

        // Time-interval row only shows for the TimeSwitch mode
        var timeRow = GetNodeOrNull<Control>("%TimeSwitchRow");
        // Index 3 is the time-switch entry, so every other index hides the interval row.
        if (timeRow != null) timeRow.Visible = (selectedMode == 3);
    }

    private void UpdatePlayerInputs()
    {
        int playerCount = (int)_playerCountSpinner.Value;

        // Show/hide player inputs based on count
        for (int i = 0; i < 4; i++)
        {
            // The parent is the whole row, so hiding it also hides the label and the picker.
            var control = _playerNameInputs[i].GetParent() as Control;
            control.Visible = (i < playerCount);
        }
    }

    private void OnStartGamePressed()
    {
        int playerCount = (int)_playerCountSpinner.Value;
        string[] playerNames = new string[playerCount];

        for (int i = 0; i < playerCount; i++)
        {
            string playerName = _playerNameInputs[i].Text.Trim();
            if (string.IsNullOrWhiteSpace(playerName))
                playerName = string.Format(Tr("Spieler {0}"), i + 1);
            playerNames[i] = playerName;
            // Duplicate names must stay distinguishable.
            for (int j = 0; j < i; j++)
            {
                // The first earlier match appends the 1-based position: "Anna", "Anna" becomes
                // "Anna", "Anna (2)".
                if (playerNames[j] == playerNames[i])
                { playerNames[i] += $" ({i + 1})"; break; }
            }
            // Names that don't match a guest session get a local roster entry.
            if (!GuestSession.MatchesAny(playerNames[i]))
                LocalPlayerRoster.EnsureExists(playerNames[i]);
        }

        HotSeatMode mode = (HotSeatMode)_hotSeatModeSelector.Selected;
        GameMode gameMode = GetGameModeFromSelection();
        // The interval is written to the shared static before the signal fires, with a default of
        // 45 seconds if no spinner exists.
        HotSeatManager.GlobalTimeSwitchSeconds =
            (float)(GetNodeOrNull<SpinBox>("%TimeSwitchSpinner")?.Value ?? 45);

        GD.Print($"Starting hot-seat game: {mode}, {gameMode}");
        GD.Print($"Players: {string.Join(", ", playerNames)}");

        EmitSignal(SignalName.StartHotSeatGame, (int)mode, (int)gameMode, playerNames);
    }

    private GameMode GetGameModeFromSelection()
    {
        // Any other index, including -1 for no selection, falls back to Marathon.
        return _gameTypeSelector.Selected switch
        {
            0 => GameMode.Marathon,
            1 => GameMode.Sprint,
            2 => GameMode.TimeAttack,
            _ => GameMode.Marathon
        };
    }

    private void OnBackPressed()
    {
        EmitSignal(SignalName.BackToMain);
    }

    public override void _Input(InputEvent @event)
    {
        // Skips the input while the menu is hidden, so Escape only goes back from the visible
        // menu.
        if (!Visible) return;
        if (@event is InputEventKey ke && ke.Pressed && ke.Keycode == Key.Escape)
            OnBackPressed();
    }
}
