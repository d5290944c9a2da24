using Godot;

public partial class HotSeatManager : Control
{
    // Game references
    private GameManager _gameManager;
    private GameRenderer _gameRenderer;
    private InputManager _inputManager;

    // Hot-Seat specific
    private HotSeatMode _currentMode;
    private GameMode _gameMode;
    private string[] _playerNames = new string[2];
    private int[] _playerScores = new int[4];
    private int[] _playerLines = new int[4];
    private int[] _playerLevels = new int[4];
    private float[] _playerTimes = new float[4];
    private int _totalPlayers = 2;

    // The single global switch interval, shared across hotseat presets.
    public static float GlobalTimeSwitchSeconds = 45f;

    private static readonly Color[] PlayerColors =
    {
        new Color(0.45f, 0.8f, 1.0f, 1f),
        new Color(1.0f, 0.65f, 0.35f, 1f),
        new Color(0.6f, 1.0f, 0.5f, 1f),
        new Color(1.0f, 0.5f, 0.85f, 1f)
    };

    // UI containers
    private Control _mainContainer;
    private Control _gameContainer;
    private Control _infoContainer;

    // UI elements
    private Label _currentPlayerLabel;
    private Label _scoreDisplayLabel;
    private Label _switchCountdownLabel;
    private Button _pauseButton;
    private Button _exitButton;

    // State
    private int _currentPlayer = 0;
    private bool _gameActive = false;
    private bool _waitingForSwitch = false;
    private float _switchCountdown = 0f;
    /// <summary>
    /// Length of the pause, in seconds, between one player's turn and the next.
    /// </summary>
    private const float SWITCH_DELAY = 2f; // Seconds before player switch

    // Stats tracking
    private float _timeSinceSwitch = 0f;
    /// <summary>The current player's line total when their turn began; the every-row mode counts from it.</summary>
    private int _linesAtTurnStart = 0;
    private LocalStatsManager _statsManager;
    private bool _trackingStats = false;

    // Signals
    [Signal]
    public delegate void GameEndedEventHandler(int winnerPlayer);
    [Signal]
    public delegate void BackToMenuEventHandler();
    [Signal]
    public delegate void PlayerSwitchEventHandler(int newPlayer, string playerName);

    public override void _Ready()
    {
        this.SetFullRect();
        CreateUI();
        InitializeGameManager();
        InitializeStatsManager();

        GD.Print("HotSeatManager ready");
    }

    private void CreateUI()
    {
        // Main container
        _mainContainer = new VBoxContainer();
        _mainContainer.SetFullRect();
        AddChild(_mainContainer);

        CreateInfoBar();

        // Game container (will be filled by GameRenderer)
        _gameContainer = new Control();
        _gameContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
        _mainContainer.AddChild(_gameContainer);
    }

    private void CreateInfoBar()
    {
        _infoContainer = new HBoxContainer();
        _infoContainer.AnchorLeft = 0;
        _infoContainer.AnchorTop = 0;
        _infoContainer.AnchorRight = 1;
        _infoContainer.AnchorBottom = 0;
        _infoContainer.OffsetLeft = 0;
        _infoContainer.OffsetTop = 0;
        _infoContainer.OffsetRight = 0;
        _infoContainer.OffsetBottom = 60;

        _infoContainer.AddThemeStyleboxOverride("panel",
            new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.8f) });

        _mainContainer.AddChild(_infoContainer);

        // Current player label
        _currentPlayerLabel = new Label();
        _currentPlayerLabel.Text = Tr("Aktueller Spieler: ");
        var labelSettings = new LabelSettings();
        labelSettings.FontSize = 24;
        _currentPlayerLabel.LabelSettings = labelSettings;
        _infoContainer.AddChild(_currentPlayerLabel);

        // Spacer
        var spacer1 = new Control();
        spacer1.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _infoContainer.AddChild(spacer1);

        // Score display
        _scoreDisplayLabel = new Label();
        _scoreDisplayLabel.Text = Tr("Punkte: 0");
        _scoreDisplayLabel.LabelSettings = labelSettings;
        _scoreDisplayLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _infoContainer.AddChild(_scoreDisplayLabel);

        // Spacer
        var spacer2 = new Control();
        spacer2.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _infoContainer.AddChild(spacer2);

        // Switch countdown (hidden initially)
        _switchCountdownLabel = new Label();
        _switchCountdownLabel.Text = "";
        _switchCountdownLabel.LabelSettings = labelSettings;
        _switchCountdownLabel.Visible = false;
        _infoContainer.AddChild(_switchCountdownLabel);

        // Control buttons
        var controlContainer = new HBoxContainer();
        _infoContainer.AddChild(controlContainer);

        _pauseButton = new Button();
        _pauseButton.Text = Tr("Pause");
        _pauseButton.CustomMinimumSize = new Vector2(80, 40);
        _pauseButton.Pressed += OnPausePressed;
        controlContainer.AddChild(_pauseButton);

        _exitButton = new Button();
        _exitButton.Text = Tr("Beenden");
        _exitButton.CustomMinimumSize = new Vector2(80, 40);
        _exitButton.Pressed += OnExitPressed;
        controlContainer.AddChild(_exitButton);
    }

    private void InitializeGameManager()
    {
        _gameManager = new GameManager();
        _gameManager.Name = "HotSeatGameManager";
        AddChild(_gameManager);

        // Create game renderer
        var gameRendererScene = GD.Load<PackedScene>("res://Scenes/Game/GameRenderer.tscn");
        _gameRenderer = gameRendererScene.Instantiate<GameRenderer>();
        _gameRenderer.Name = "HotSeatGameRenderer";
        _gameRenderer.SetFullRect();
        _gameContainer.AddChild(_gameRenderer);

        // Create input manager
        _inputManager = new InputManager();
        _inputManager.Name = "HotSeatInputManager";
        AddChild(_inputManager);
        // Escape from InputManager and from _Input both go through OnPausePressed, which toggles
        // pause, so one press that reaches both handlers would pause and then resume.
        _inputManager.PauseRequested += OnPausePressed;

        // Set up connections
        _gameRenderer.SetGameManager(_gameManager);
        _gameRenderer.SetInputManager(_inputManager);
        _inputManager.SetGameManager(_gameManager);

        // Connect game events
        _gameManager.GameEnded += OnGameEnded;
        _gameManager.ScoreChanged += OnScoreChanged;
        _gameManager.LinesChanged += OnLinesChanged;
        _gameManager.LevelChanged += OnLevelChanged;
        _gameManager.PieceSpawned += OnPieceSpawned;
    }

    private void InitializeStatsManager()
    {
        // Reuses the split-screen stats manager when it exists at that path; otherwise this node
        // creates and owns its own copy.
        _statsManager = GetNodeOrNull<LocalStatsManager>("/root/Main/LocalSplitScreenManager/LocalStatsManager");
        if (_statsManager == null)
        {
            _statsManager = new LocalStatsManager();
            _statsManager.Name = "HotSeatStatsManager";
            AddChild(_statsManager);
        }
    }

    public void StartHotSeatGame(HotSeatMode mode, GameMode gameMode, string[] playerNames)
    {
        _currentMode = mode;
        _gameMode = gameMode;
        _playerNames = playerNames;
        _totalPlayers = playerNames.Length;

        // Reset switch timer and the lines counted for the turn
        _timeSinceSwitch = 0f;
        _linesAtTurnStart = 0;

        // Initialize player stats
        for (int i = 0; i < _totalPlayers; i++)
        {
            _playerScores[i] = 0;
            _playerLines[i] = 0;
            _playerLevels[i] = 1;
            _playerTimes[i] = 0f;
        }

        _currentPlayer = 0;
        _waitingForSwitch = false;
        // Applies the first player's timing here because CompleteSwitchToPlayer, which normally
        // does this, does not run for the opening turn.
        LocalPlayerRoster.ApplyTiming(this, _playerNames[_currentPlayer]);
        if (_statsManager != null)
        {
            // The stats manager only knows two named players. With a single name, "Player 2" fills
            // the second slot.
            _statsManager.StartMatchTracking(LocalMultiplayerMode.SingleFieldDual, gameMode,
                playerNames[0], playerNames.Length > 1 ? playerNames[1] : "Player 2");
            _trackingStats = true;
        }

        // Start first player's game. The match counts as active only afterwards, so the two
        // opening spawns of StartGame are not taken as a placed piece that ends the first turn.
        _gameManager.StartGame(gameMode);
        _gameActive = true;
        UpdatePlayerDisplay();

        EmitSignal(SignalName.PlayerSwitch, _currentPlayer, _playerNames[_currentPlayer]);

        GD.Print($"Hot-Seat game started - Mode: {mode}, GameMode: {gameMode}");
        GD.Print($"Players: {string.Join(", ", playerNames)}");
    }

    private void OnPieceSpawned()
    {
        // Spawns that happen during the switch pause or after the match has ended are ignored, so
        // one spawn cannot queue a second switch.
        if (!_gameActive || _waitingForSwitch)
            return;

        // Check if we should switch based on mode
        switch (_currentMode)
        {
            case HotSeatMode.AlternateEveryPiece:
                // Switch after each piece spawn
                SaveCurrentPlayerStats();
                SwitchToNextPlayer();
                break;

            case HotSeatMode.AlternateEveryTime:
                // Time-based: handled in _Process via elapsed timer — nothing to do here
                break;

            case HotSeatMode.AlternateOnGameOver:
                // Switch only when current player loses
                // This is handled in OnGameEnded
                break;
        }
    }

    private void OnScoreChanged(int score)
    {
        if (!_gameActive) return;

        _playerScores[_currentPlayer] = score;
        UpdatePlayerDisplay();
        UpdateStatsTracking();

        // Check if round-based switch should happen
        if (_currentMode == HotSeatMode.AlternateEveryRound)
        {
            // Switch after 4 lines cleared in this turn (typical round length)
            if (_gameManager.Lines > _linesAtTurnStart &&
                (_gameManager.Lines - _linesAtTurnStart) >= 4)
            {
                SaveCurrentPlayerStats();
                SwitchToNextPlayer();
            }
        }
    }

    private void OnLinesChanged(int lines)
    {
        if (!_gameActive) return;
        _playerLines[_currentPlayer] = lines;
        UpdateStatsTracking();
    }

    private void OnLevelChanged(int level)
    {
        if (!_gameActive) return;
        _playerLevels[_currentPlayer] = level;
        UpdateStatsTracking();
    }

    private void OnGameEnded()
    {
        if (!_gameActive) return;

        // Clears the active flag first; only a game-over switch to a player who still has a turn
        // sets it again, since SwitchToNextPlayer returns early while the match is inactive.
        _gameActive = false;
        SaveCurrentPlayerStats();

        if (_currentMode == HotSeatMode.AlternateOnGameOver)
        {
            // Switch to next player who still has a turn
            if (_currentPlayer < _totalPlayers - 1)
            {
                _gameActive = true;
                SwitchToNextPlayer();
            }
            else
            {
                // All players finished - determine winner
                int winner = DetermineWinner();
                if (_trackingStats && _statsManager != null)
                {
                    // FinishMatch takes a 1-based player number, so winner 0 is passed as 1.
                    _statsManager.FinishMatch(winner + 1, _gameManager.GameTime);
                    _trackingStats = false;
                }
                EmitSignal(SignalName.GameEnded, winner);
                ShowFinalResults(winner);
            }
        }
        else
        {
            // For other modes, game over means everyone's scores are counted
            int winner = DetermineWinner();
            if (_trackingStats && _statsManager != null)
            {
                _statsManager.FinishMatch(winner + 1, _gameManager.GameTime);
                _trackingStats = false;
            }
            EmitSignal(SignalName.GameEnded, winner);
            ShowFinalResults(winner);
        }
    }

    private void SaveCurrentPlayerStats()
    {
        // Copies the shared GameManager's totals into the slot of the player whose turn is ending.
        // Callers must run this before SwitchToNextPlayer, which moves _currentPlayer on;
        // otherwise the totals land in the next player's slot.
        _playerScores[_currentPlayer] = _gameManager.Score;
        _playerLines[_currentPlayer] = _gameManager.Lines;
        _playerLevels[_currentPlayer] = _gameManager.Level;
        _playerTimes[_currentPlayer] = _gameManager.GameTime;
    }

    private void SwitchToNextPlayer()
    {
        if (!_gameActive) return;

        // Advances modulo _totalPlayers, so with three players the order is 0 → 1 → 2 → 0.
        // _currentPlayer already names the incoming player while the countdown runs, so the label
        // and the PlayerSwitch signal show who is next.
        _currentPlayer = (_currentPlayer + 1) % _totalPlayers;
        _waitingForSwitch = true;
        _switchCountdown = SWITCH_DELAY;

        SfxManager.Instance?.Play("swap");

        // Show switch message
        _switchCountdownLabel.Text = string.Format(Tr("Wechsel zu {0} in {1:F0}s"),
            _playerNames[_currentPlayer], _switchCountdown);
        _switchCountdownLabel.Visible = true;

        // Pause game during switch
        _gameManager.PauseGame();

        // Notify players
        EmitSignal(SignalName.PlayerSwitch, _currentPlayer, _playerNames[_currentPlayer]);

        GD.Print($"Switching to player {_currentPlayer}: {_playerNames[_currentPlayer]}");
    }

    private void CompleteSwitchToPlayer()
    {
        _waitingForSwitch = false;
        _switchCountdownLabel.Visible = false;
        _timeSinceSwitch = 0f;
        _linesAtTurnStart = _playerLines[_currentPlayer];

        // Refresh the cursed-block tuning for the newly active
        // player so each piece matches their assignment from here on out.
        LocalPlayerRoster.ApplyTiming(this, _playerNames[_currentPlayer]);

        // A player whose turn follows a game over gets a fresh board.
        if (_gameManager.CurrentState == GameState.GameEnded)
            _gameManager.StartGame(_gameMode);

        // Restore current player's game state
        _gameManager.SetGameState(
            _playerScores[_currentPlayer],
            _playerLines[_currentPlayer],
            _playerLevels[_currentPlayer],
            _playerTimes[_currentPlayer]
        );

        _gameManager.ResumeGame();
        UpdatePlayerDisplay();
    }

    private int DetermineWinner()
    {
        // Ties go to the lowest index, because only a strictly higher score replaces the leader.
        // With no other players, player 0 wins.
        int winner = 0;
        int highestScore = _playerScores[0];

        for (int i = 1; i < _totalPlayers; i++)
        {
            if (_playerScores[i] > highestScore)
            {
                highestScore = _playerScores[i];
                winner = i;
            }
        }

        return winner;
    }

    private void UpdatePlayerDisplay()
    {
        // The modulo lets any player index reuse the four colours in turn.
        Color playerColor = PlayerColors[_currentPlayer % PlayerColors.Length];
        _currentPlayerLabel.Text = string.Format(Tr("🎮 {0} ist dran!"), _playerNames[_currentPlayer]);
        _currentPlayerLabel.AddThemeColorOverride("font_color", playerColor);
        _scoreDisplayLabel.Text = string.Format(Tr("Punkte: {0:N0}"), _playerScores[_currentPlayer]);
    }

    private void UpdateStatsTracking()
    {
        // The stats manager holds only the first two players; it would file a third or fourth
        // player's numbers under the second player.
        if (!_trackingStats || _statsManager == null || _currentPlayer > 1)
            return;

        _statsManager.UpdateMatchStats(
            _currentPlayer + 1,
            _playerScores[_currentPlayer],
            _playerLines[_currentPlayer],
            _playerLevels[_currentPlayer],
            _playerTimes[_currentPlayer]
        );
    }

    private void ShowFinalResults(int winner)
    {
        GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager")?.TrackHotSeatWin();
        // Print final results
        string resultText = string.Format(Tr("{0} gewinnt!\n\nEndstände:\n"), _playerNames[winner]);
        for (int i = 0; i < _totalPlayers; i++)
        {
            resultText += string.Format(Tr("{0}: {1:N0} Punkte\n"), _playerNames[i], _playerScores[i]);
        }

        GD.Print(resultText);

        // Return to menu after delay
        GetTree().CreateTimer(3.0f).Timeout += () =>
        {
            EmitSignal(SignalName.BackToMenu);
        };
    }

    // Event handlers
    private void OnPausePressed()
    {
        if (!_gameActive) return;

        // Pausing and resuming here do not touch _waitingForSwitch, so resuming during a handover
        // countdown restarts the board before the switch finishes.
        if (_gameManager.CurrentState == GameState.Paused)
        {
            _gameManager.ResumeGame();
            _pauseButton.Text = Tr("Pause");
        }
        else
        {
            _gameManager.PauseGame();
            _pauseButton.Text = Tr("Resume");
        }
    }

    private void OnExitPressed()
    {
        StopMatch();
        EmitSignal(SignalName.BackToMenu);
    }

    /// <summary>
    /// Stops gameplay and background music so the menu isn't accompanied by
    /// leftover game audio. Safe to call when the match has already ended.
    /// </summary>
    public void StopMatch()
    {
        // Clearing the active flag stops the game event handlers and the time-based switching from
        // doing any further work.
        _gameActive = false;

        // Put the GameManager back into its idle state so the overlay routes
        // the next play through the normal MENU → GAME transition path.
        if (_gameManager != null && GodotObject.IsInstanceValid(_gameManager))
            _gameManager.CurrentState = GameState.Menu;

        MusicManager.Instance?.Stop();

        // Drop the cursed-block tuning back to default.
        LocalPlayerRoster.RestoreGlobalTiming(this);
    }

    public override void _ExitTree()
    {
        // Belt and suspenders: ensure any exit (back-to-menu, scene swap) clears
        // the per-player timing override so the next session starts from default.
        LocalPlayerRoster.RestoreGlobalTiming(this);
    }

    public override void _Process(double delta)
    {
        // While the handover countdown runs, gameplay timing is skipped entirely. The countdown
        // reaches zero either by ticking down or through the Space skip in _Input.
        if (_waitingForSwitch)
        {
            _switchCountdown -= (float)delta;

            // The {1:F0} format rounds to whole seconds, so 1.6 shows as 2 and 0.4 shows as 0.
            _switchCountdownLabel.Text = string.Format(Tr("Wechsel zu {0} in {1:F0}s"),
                _playerNames[_currentPlayer], _switchCountdown);

            if (_switchCountdown <= 0)
            {
                CompleteSwitchToPlayer();
            }
            return;
        }

        // The turn timer only advances while the board is actually playing, so a manual pause does
        // not use up the current player's turn.
        if (_gameActive && !_waitingForSwitch &&
            _currentMode == HotSeatMode.AlternateEveryTime &&
            _gameManager != null &&
            _gameManager.CurrentState == GameState.Playing)
        {
            _timeSinceSwitch += (float) delta;

            // Clamped at 0 so the label never shows a negative number on the frame that crosses
            // the interval.
            float remaining = Mathf.Max(0, GlobalTimeSwitchSeconds - _timeSinceSwitch);
            _switchCountdownLabel.Text = string.Format(Tr("⏱ Wechsel in {0:F0}s"), remaining);
            _switchCountdownLabel.Visible = true;

            if (_timeSinceSwitch >= GlobalTimeSwitchSeconds)
            {
                // Reset here as well as in CompleteSwitchToPlayer, so the next frame cannot
                // trigger another switch before the countdown begins.
                _timeSinceSwitch = 0;
                SaveCurrentPlayerStats();
                SwitchToNextPlayer();
            }
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Ignores key presses while this view is hidden, so Escape in another screen does not
        // pause this match.
        if (!Visible) return;

        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.Escape)
            {
                OnPausePressed();
            }
            else if (keyEvent.Keycode == Key.Space && _waitingForSwitch)
            {
                // Skip waiting period
                _switchCountdown = 0;
            }
        }
    }

    /// <summary>Returns the active hot-seat InputManager.</summary>
    public InputManager GetInputManager() => _inputManager;
}
