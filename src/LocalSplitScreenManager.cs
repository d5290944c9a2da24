/*
 * Runs local multiplayer matches: for each player it builds a GameManager, a GameRenderer and an
 * InputManager, then places the player containers in a side-by-side, stacked, fixed-grid or
 * flexible-grid layout under a shared top bar. A separate co-op branch lets two InputManagers, one
 * pinned to the top half and one to the bottom half, drive a single shared GameManager and
 * renderer. StartLocalGame is the entry point. It frees the previous co-op and team-versus nodes,
 * rebuilds the players, reads the device assignments from /root/Main metadata once, gives every
 * board the same seed, lays out the screen and starts every game. Signal handlers then carry game
 * ends, score changes, line clears and controller loss into winner decisions, versus pressure,
 * stats updates, pause toggling and result overlays. Leaving the match raises GameEnded,
 * CoopGameEnded or BackToMenu for the owning scene.
 */
using Godot;

public partial class LocalSplitScreenManager : Control
{
	/// <summary>
	/// Per-player arrays, indexed from 0, are replaced together by InitializePlayersForCount, so
	/// their length is always the last count passed there.
	/// </summary>
	private GameManager[] _gameManagers;
	private GameRenderer[] _gameRenderers;
	private InputManager[] _inputManagers;
	/// <summary>
	/// Each container holds one renderer and stays outside the tree until UpdateSplitMode parents
	/// it into the active layout.
	/// </summary>
	private Control[] _playerContainers;
	/// <summary>
	/// OnScreenSizeChanged reads this to decide whether the flexible grid must be rebuilt.
	/// </summary>
	private LocalMultiplayerMode _currentMode;
	
	private HSplitContainer _verticalSplitContainer;
	private VSplitContainer _horizontalSplitContainer;
	private GridContainer _gridContainer;
	private Control _sharedUIContainer;
	private Label _matchTimerLabel;
	private Label _matchStatusLabel;
	private Button _pauseButton;
	private Button _exitButton;
	
	/// <summary>
	/// Gates the timer, pause button, live stats, versus pressure and end handling; it is set in
	/// StartLocalGame and cleared on a result or by StopMatch.
	/// </summary>
	private bool _gameActive = false;
	/// <summary>
	/// Seconds counted in _Process; it is reset per match and handed to the stats manager as the
	/// match duration.
	/// </summary>
	private float _matchTime = 0.0f;
	private int[] _playerScores;
	private string[] _playerNames;
	/// <summary>
	/// Drives every per-player loop, so it must not exceed the array lengths; the co-op branch
	/// leaves it unchanged.
	/// </summary>
	private int _playerCount = 2;
	private LocalStatsManager _statsManager;
	private ResponsiveLayoutManager _responsiveLayoutManager;

	// Cooperative mode: two players drop tetrominoes into the SAME field (top/bottom split).
	private GameManager _coopGameManager;
	private GameRenderer _coopRenderer;
	private InputManager _coopInputManager;
	/// <summary>
	/// The second co-op seat has no renderer of its own; it shares the co-op GameManager and is
	/// restricted to the bottom half.
	/// </summary>
	private InputManager _coopBottomInput;
	private Label _coopBanner;
	/// <summary>
	/// Kept after the start so the banner, overlays and RestartCoop can reuse the names; an empty
	/// array falls back to numbered player labels.
	/// </summary>
	private string[] _coopPlayerNames = System.Array.Empty<string>();
	private GameMode _coopLastGameMode = GameMode.Marathon;
	/// <summary>
	/// Kept so that RestartCoop can write the same seats back into the metadata that
	/// StartSharedFieldCoop consumes.
	/// </summary>
	private int[] _coopDevices = { -1, -1 }; // device per seat (-1 = keyboard)
	/// <summary>
	/// One-shot seed: StartSharedFieldCoop applies it to the next co-op GameManager and then clears
	/// it.
	/// </summary>
	private int? _nextCoopSeed;
	private Control _coopOverlay;
	private Control _resultOverlay;
	/// <summary>
	/// Checks validity as well as null, because freed co-op nodes may still be referenced until
	/// CleanupCoop nulls the field.
	/// </summary>
	private bool CoopActive => _coopGameManager != null && IsInstanceValid(_coopGameManager);

	/// <summary>
	/// Carries the 1-based winner number, or -1 when the last players were eliminated together and
	/// no survivor remained.
	/// </summary>
	[Signal]
	public delegate void GameEndedEventHandler(int winnerPlayer);
	
	[Signal]
	public delegate void BackToMenuEventHandler();

	/// <summary>
	/// If nothing is connected when the co-op run ends, OnCoopGameEnded shows the built-in co-op
	/// overlay instead.
	/// </summary>
	[Signal]
	public delegate void CoopGameEndedEventHandler(int score);

	public override void _Ready()
	{
		// The layout containers are added before the shared UI, so the top bar comes later in
		// child order and draws above the boards; the default two players leave the arrays
		// non-null before any match starts.
		this.SetFullRect();
		
		// Get responsive layout manager
		_responsiveLayoutManager = GetNode<ResponsiveLayoutManager>("/root/Main/ResponsiveLayoutManager");
		if (_responsiveLayoutManager != null)
		{
			_responsiveLayoutManager.ScreenSizeChanged += OnScreenSizeChanged;
		}
		
		// Create the split screen layout
		CreateSplitScreenLayout();
		
		// Create shared UI elements
		CreateSharedUI();
		
		// Initialize stats manager
		InitializeStatsManager();
		
		// Start with two players by default
		InitializePlayersForCount(2);
		
		GD.Print("LocalSplitScreenManager ready");
	}

	private void InitializeStatsManager()
	{
		// The stats manager is a child node, so it is freed with this manager; its NewRecord
		// signal drives the temporary record banner.
		_statsManager = new LocalStatsManager();
		_statsManager.Name = "LocalStatsManager";
		AddChild(_statsManager);
		
		// Connect to record signals
		_statsManager.NewRecord += OnNewRecord;
	}

	private void CreateSplitScreenLayout()
	{
		// Vertical split (side by side)
		_verticalSplitContainer = new HSplitContainer();
		_verticalSplitContainer.SetFullRect();
		AddChild(_verticalSplitContainer);
		
		// Horizontal split (top and bottom)
		_horizontalSplitContainer = new VSplitContainer();
		_horizontalSplitContainer.SetFullRect();
		// Starts the top/bottom split at half the visible viewport height.
		_horizontalSplitContainer.SplitOffset = (int)(GetViewport().GetVisibleRect().Size.Y / 2);
		_horizontalSplitContainer.Visible = false;
		AddChild(_horizontalSplitContainer);
		
		// Grid container for multiple players
		_gridContainer = new GridContainer();
		_gridContainer.SetFullRect();
		_gridContainer.Visible = false;
		AddChild(_gridContainer);
	}

	private void CreateSharedUI()
	{
		// Create shared UI container (top area for all players)
		_sharedUIContainer = new Control();
		_sharedUIContainer.SetFullRect();
		// The full-screen overlay ignores the mouse so clicks reach the boards underneath; only
		// its bar and buttons react.
		_sharedUIContainer.MouseFilter = Control.MouseFilterEnum.Ignore;
		AddChild(_sharedUIContainer);
		
		// Match info bar at top
		var matchInfoBar = new HBoxContainer();
		matchInfoBar.AnchorLeft = 0;
		matchInfoBar.AnchorTop = 0;
		matchInfoBar.AnchorRight = 1;
		matchInfoBar.AnchorBottom = 0;
		matchInfoBar.OffsetLeft = 0;
		matchInfoBar.OffsetTop = 0;
		matchInfoBar.OffsetRight = 0;
		// Anchored across the top edge, with a bottom offset of 50 that gives the bar a fixed
		// 50-pixel height at full width.
		matchInfoBar.OffsetBottom = 50;
		
		// Background
		var infoBarStyle = new StyleBoxFlat();
		infoBarStyle.BgColor = new Color(0, 0, 0, 0.7f);
		matchInfoBar.AddThemeStyleboxOverride("panel", infoBarStyle);
		
		_sharedUIContainer.AddChild(matchInfoBar);
		
		// Timer
		_matchTimerLabel = new Label();
		_matchTimerLabel.Text = Tr("Zeit: 00:00");
		// The timer label and the status label share this LabelSettings resource, so changing its
		// font size changes both.
		var timerSettings = new LabelSettings();
		timerSettings.FontSize = 24;
		_matchTimerLabel.LabelSettings = timerSettings;
		matchInfoBar.AddChild(_matchTimerLabel);
		
		// Spacer
		var spacer1 = new Control();
		// Expanding spacers on both sides keep the status label centered and push the buttons to
		// the right edge.
		spacer1.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		matchInfoBar.AddChild(spacer1);
		
		// Match status
		_matchStatusLabel = new Label();
		_matchStatusLabel.Text = Tr("Lokales Multiplayer");
		_matchStatusLabel.LabelSettings = timerSettings;
		_matchStatusLabel.HorizontalAlignment = HorizontalAlignment.Center;
		matchInfoBar.AddChild(_matchStatusLabel);
		
		// Spacer
		var spacer2 = new Control();
		spacer2.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		matchInfoBar.AddChild(spacer2);
		
		// Control buttons
		var buttonsContainer = new HBoxContainer();
		matchInfoBar.AddChild(buttonsContainer);
		
		_pauseButton = new Button();
		_pauseButton.Text = Tr("Pause");
		_pauseButton.CustomMinimumSize = new Vector2(80, 40);
		_pauseButton.Pressed += OnPausePressed;
		buttonsContainer.AddChild(_pauseButton);
		
		_exitButton = new Button();
		_exitButton.Text = Tr("Beenden");
		_exitButton.CustomMinimumSize = new Vector2(80, 40);
		_exitButton.Pressed += OnExitPressed;
		buttonsContainer.AddChild(_exitButton);
	}

	private void InitializePlayersForCount(int playerCount)
	{
		// Clean up existing players
		CleanupExistingPlayers();
		
		_gameManagers = new GameManager[playerCount];
		_gameRenderers = new GameRenderer[playerCount];
		_inputManagers = new InputManager[playerCount];
		_playerContainers = new Control[playerCount];
		
		// Create all components for each player
		for (int i = 0; i < playerCount; i++)
		{
			// GameManager
			_gameManagers[i] = new GameManager();
			// GameManagers and InputManagers are children of this node, while renderers live in
			// the containers that the layout moves around.
			_gameManagers[i].Name = $"GameManager_P{i + 1}";
			AddChild(_gameManagers[i]);
			GD.Print($"Created GameManager for player {i + 1}: {_gameManagers[i]}");
			
			// Player container
			_playerContainers[i] = new Control();
			_playerContainers[i].Name = $"PlayerContainer_{i + 1}";
			_playerContainers[i].SetFullRect();
			_playerContainers[i].SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			_playerContainers[i].SizeFlagsVertical = Control.SizeFlags.ExpandFill;
			
			// GameRenderer for this specific player
			var gameRendererScene = GD.Load<PackedScene>("res://Scenes/Game/GameRenderer.tscn");
			_gameRenderers[i] = gameRendererScene.Instantiate<GameRenderer>();
			_gameRenderers[i].Name = $"GameRenderer_P{i + 1}";
			_gameRenderers[i].SetFullRect();
			_gameRenderers[i].Modulate = Colors.White; // Ensure visible
			_playerContainers[i].AddChild(_gameRenderers[i]);
			GD.Print($"Created GameRenderer for player {i + 1}: {_gameRenderers[i]}");
			
			// InputManager
			_inputManagers[i] = new InputManager();
			_inputManagers[i].Name = $"InputManager_P{i + 1}";
			// Keyboard-only is the starting state; ApplyControllerAssignments later switches seats
			// to pads when a start path calls it.
			_inputManagers[i].SetKeyboardOnly(i + 1); // Set to keyboard initially
			AddChild(_inputManagers[i]);
			_inputManagers[i].AssignedControllerDisconnected += OnAssignedControllerDisconnected;
			_inputManagers[i].AssignedControllerReconnected += OnAssignedControllerReconnected;

			// Link components for this player
			GD.Print($"Verknüpfe Player {i + 1}: GameManager -> GameRenderer");
			// The renderer reads state from the GameManager and the InputManager feeds moves into
			// the same GameManager, which links all three parts of one seat.
			_gameRenderers[i].SetGameManager(_gameManagers[i]);
			_gameRenderers[i].SetInputManager(_inputManagers[i]);
			_inputManagers[i].SetGameManager(_gameManagers[i]);
			
			// Find defeated players
			int playerIndex = i; // Capture index
			_gameManagers[i].GameEnded += () => OnPlayerGameEnded(playerIndex + 1);
			// GameEnded and ScoreChanged handlers get 1-based player numbers, while the line-clear
			// handler below gets the 0-based index.
			_gameManagers[i].ScoreChanged += (score) => OnPlayerScoreChanged(playerIndex + 1, score);

			// VS: a clear of 2+ lines pressures the other players (gaps / garbage, per GlobalVersusAttackMode)
			_gameManagers[i].LineClearedSignal += (lineCount, score, clearedLines) => OnPlayerClearedLines(playerIndex, lineCount);
			
			// Connect pause requests
			_inputManagers[i].PauseRequested += OnPlayerPauseRequested;
		}
	}
	
	private void CleanupExistingPlayers()
	{
		// Null checks cover the first call, when no arrays exist yet; null entries are skipped by
		// the conditional calls.
		if (_gameManagers != null)
		{
			foreach (var gm in _gameManagers)
			{
				gm?.QueueFree();
			}
		}
		
		if (_inputManagers != null)
		{
			foreach (var im in _inputManagers)
			{
				im?.QueueFree();
			}
		}
		
		if (_playerContainers != null)
		{
			foreach (var container in _playerContainers)
			{
				container?.QueueFree();
			}
		}
	}

	public void StartLocalGame(LocalMultiplayerMode mode, GameMode gameMode, string[] playerNames, int playerCount)
	{
		// Leftovers from a previous co-op run or team-versus seats are freed first, so nodes from
		// the last match cannot keep reacting to input.
		CleanupCoop();
		CleanupTeamVersusInput();
		// Co-op mode: both players share ONE field (separate branch, no per-player containers).
		if (mode == LocalMultiplayerMode.SingleFieldDual)
		{
			// The co-op branch returns before any per-player setup, so _playerCount and the
			// per-player arrays keep the values from the previous split match.
			_currentMode = mode;
			StartSharedFieldCoop(gameMode, playerNames);
			return;
		}
		_currentMode = mode;
		_playerCount = playerCount;
		// The names array must hold at least playerCount entries, because each index is read
		// directly.
		_playerNames = new string[playerCount];
		_playerScores = new int[playerCount];
		
		// Set player names
		for (int i = 0; i < playerCount; i++)
		{
			_playerNames[i] = playerNames[i];
			_playerScores[i] = 0;
		}
		
		// Reinitialize with correct player count
		InitializePlayersForCount(playerCount);
		
		// Apply controller assignments from menu
		ApplyControllerAssignments();
		// Handling per player from the roster (0 = global), as for the co-op seats
		var (gDas, gArr) = LocalPlayerRoster.GlobalTiming(this);
		for (int i = 0; i < playerCount; i++)
		{
			var (das, arr) = LocalPlayerRoster.TimingFor(_playerNames[i], gDas, gArr);
			_inputManagers[i].SetTimingSettings(das, arr);
		}
		
		// FAIR RACE: Every player gets the same tetromino sequence!
		// Use current time as seed to ensure different games each time
		int sharedSeed = (int)System.DateTime.Now.Ticks;
		GD.Print($"Using shared tetromino seed for all players: {sharedSeed}");
		
		// Set the same seed for all GameManagers
		for (int i = 0; i < playerCount; i++)
		{
			_gameManagers[i].SetRandomSeed(sharedSeed);
		}
		
		// Update layout based on mode
		UpdateSplitMode(mode);
		
		// Start match
		_gameActive = true;
		// The timer restarts at zero here and counts up in _Process while _gameActive is true.
		_matchTime = 0;
		
		// Start all games
		GD.Print($"Starting {playerCount} games with mode {gameMode}");
		for (int i = 0; i < playerCount; i++)
		{
			GD.Print($"Starting game for player {i + 1}");
			// The flag is set before StartGame so that the run's lines are held back;
			// FinishGameWithWinner later pools them when there is a winner.
			_gameManagers[i].DeferCommunityLines = true; // gewinnt der Lauf, zählen diese Linien
			_gameManagers[i].StartGame(gameMode);
		}
		
		// Ensure GameManager connections are established after setup
		CallDeferred(nameof(EnsureGameManagerConnections));
		
		// Recalculate renderer layouts after containers are properly arranged
		CallDeferred(nameof(RecalculateRendererLayouts));
		
		// Track match statistics
		_statsManager.StartMatchTracking(mode, gameMode, _playerNames);
		
		// Update UI
		string vsText = string.Join(" vs ", _playerNames);
		UpdateMatchStatus(string.Format(Tr("{0} - Viel Erfolg!"), vsText));
		// Runs last, after all InputManagers of this match exist, so that stray managers elsewhere
		// in the tree are silenced while this match's managers stay on.
		ActivateOnlyOwnInputManagers();
		GD.Print($"Local game started - Mode: {mode}, GameMode: {gameMode}, Players: {vsText}");
	}
	
	private void ActivateOnlyOwnInputManagers()
	{
		// Every InputManager in the whole scene tree is switched off first; only this match's
		// single-board, co-op and team-versus managers are switched back on.
		DeactivateAllInputManagersInTree(GetTree().Root);

		if (_inputManagers != null)
		{
			foreach (var im in _inputManagers)
			{
				im?.SetActive(true);
			}
		}

		_coopInputManager?.SetActive(true);
		_coopBottomInput?.SetActive(true);
		foreach (var extra in _teamVersusExtraInputs)
		{
			extra?.SetActive(true);
		}

		GD.Print("ActivateOnlyOwnInputManagers: nur aktuelle Match-InputManager aktiv");
	}

	private static void DeactivateAllInputManagersInTree(Node node)
	{
		// Walks depth-first from the given node, including the node itself.
		if (node is InputManager im)
		{
			im.SetActive(false);
		}

		foreach (var child in node.GetChildren())
		{
			DeactivateAllInputManagersInTree(child);
		}
	}

	private void EnsureGameManagerConnections()
	{
		GD.Print("EnsureGameManagerConnections: Re-linking GameManagers to GameRenderers");
		
		// Only the link from renderer to GameManager is redone here; input links made during
		// creation are left as they are.
		for (int i = 0; i < _playerCount; i++)
		{
			if (_gameManagers[i] != null && _gameRenderers[i] != null)
			{
				// Re-establish the link
				GD.Print($"Re-linking Player {i + 1}: {_gameManagers[i]} -> {_gameRenderers[i]}");
				_gameRenderers[i].SetGameManager(_gameManagers[i]);
			}
			else
			{
				GD.PrintErr($"Player {i + 1}: GameManager={_gameManagers[i]}, GameRenderer={_gameRenderers[i]}");
			}
		}
	}

	private void DebugSplitScreenLayout(HBoxContainer hbox)
	{
		GD.Print("=== SPLIT-SCREEN DEBUG (HBoxContainer) ===");
		GD.Print($"HBoxContainer: {hbox}, Visible: {hbox.Visible}, Size: {hbox.Size}");
		// The fixed indices 0 and 1 match the only caller, the two-player vertical layout.
		GD.Print($"Container 0: {_playerContainers[0]}, Size: {_playerContainers[0].Size}, Visible: {_playerContainers[0].Visible}");
		GD.Print($"Container 1: {_playerContainers[1]}, Size: {_playerContainers[1].Size}, Visible: {_playerContainers[1].Visible}");
		GD.Print($"GameRenderer 0: {_gameRenderers[0]}, Size: {_gameRenderers[0].Size}");
		GD.Print($"GameRenderer 1: {_gameRenderers[1]}, Size: {_gameRenderers[1].Size}");
		
		// Force layout recalculation
		RecalculateRendererLayouts();
	}
	
	private void RecalculateRendererLayouts()
	{
		GD.Print("RecalculateRendererLayouts: Triggering layout recalculation for GameRenderers");
		
		// Each renderer recomputes its own layout from its container's current size; null entries
		// are skipped.
		for (int i = 0; i < _playerCount; i++)
		{
			if (_gameRenderers[i] != null)
			{
				// Trigger layout recalculation
				_gameRenderers[i].RecalculateLayout();
				GD.Print($"Player {i + 1} GameRenderer layout triggered. Container size: {_playerContainers[i].Size}");
			}
		}
	}
	
	private void ApplyControllerAssignments()
	{
		var main = GetNodeOrNull<Node>("/root/Main");
		int[] deviceIds = null;
		if (main != null && main.HasMeta("ControllerAssignments"))
		{
			// The metadata is removed once read, so a later start without a menu assignment falls
			// back to the defaults instead of reusing stale devices.
			deviceIds = (int[])main.GetMeta("ControllerAssignments");
			main.RemoveMeta("ControllerAssignments");
		}
		
		// Fallback without a complete menu assignment: P1 keyboard, every further player one connected pad.
		if (deviceIds == null || deviceIds.Length < _playerCount)
		{
			GD.PrintErr("ApplyControllerAssignments: keine (vollständige) Menü-Zuweisung — nutze Standard (P1 Tastatur, weitere je ein eigener Controller).");
			var pads = new System.Collections.Generic.List<int>(Input.GetConnectedJoypads());
			deviceIds = new int[_playerCount];
			int next = 0;
			for (int i = 0; i < _playerCount; i++)
			{
				if (i == 0) deviceIds[i] = -1; // Tastatur (WASD)
				else deviceIds[i] = next < pads.Count ? pads[next++] : -1;
			}
		}
		
		GD.Print("Applying controller assignments:");
		// Device -1 means keyboard only; any other id is a joypad, set up together with the
		// player's keys.
		for (int i = 0; i < _playerCount && i < deviceIds.Length; i++)
		{
			if (_inputManagers[i] != null)
			{
				int deviceId = deviceIds[i];
				if (deviceId == -1) // Tastatur
				{
					_inputManagers[i].SetKeyboardOnly(i + 1);
					GD.Print($"Player {i + 1}: Tastatur");
				}
				else
				{
					_inputManagers[i].SetPlayerKeys(i + 1, deviceId); // WASD/E/F/J/K + Controller
					GD.Print($"Player {i + 1}: Controller {deviceId} ({Input.GetJoyName(deviceId)})");
				}
			}
		}
	}

	// ─────────────────────────────────────────────────────────────────────────────
	// Co-op: SingleFieldDual — both players control pieces on ONE shared board
	// ─────────────────────────────────────────────────────────────────────────────

	private void StartSharedFieldCoop(GameMode gameMode, string[] playerNames)
	{
		// Label for a seat's device: key layout for keyboard, otherwise the controller number
		string DevLabel(int device, InputManager seatInput, bool topSeat)
		{
			if (device < 0)
			{
				// A keyboard seat shows its key area as text, taken from KeyLabels for that seat's
				// InputManager; a pad shows a 1-based controller number, so device 0 appears as
				// Controller 1.
				return KeyLabels.Area(seatInput, topSeat);
			}
			return string.Format(Tr("Controller {0}"), device + 1);
		}

		_coopLastGameMode = gameMode;
		// A null names array becomes empty, so later reads can check Length without null checks.
		_coopPlayerNames = playerNames ?? System.Array.Empty<string>();

		// Device routing from the menu roster (0 Keyboard, 1..2 controllers), else safe defaults.
		var main = GetNodeOrNull<Node>("/root/Main");
		if (main != null && main.HasMeta("ControllerAssignments"))
		{
			// Only the first two entries are used, and missing ones become -1: metadata [3] gives
			// top pad 3 with a bottom keyboard seat.
			var devs = (int[])main.GetMeta("ControllerAssignments");
			main.RemoveMeta("ControllerAssignments");
			int p2 = devs.Length > 1 ? devs[1] : -1;
			_coopDevices = new int[] { devs.Length > 0 ? devs[0] : -1, p2 };
		}
		else
		{
			var pads = new System.Collections.Generic.List<int>(Input.GetConnectedJoypads());
			// Without metadata the top seat uses the keyboard and the bottom seat uses the first
			// connected pad, or the keyboard too when no pad is connected.
			_coopDevices = new int[] { -1, pads.Count > 0 ? pads[0] : -1 };
		}

		_coopGameManager = new GameManager();
		_coopGameManager.Name = "CoopGameManager";
		AddChild(_coopGameManager);

		var rendererScene = GD.Load<PackedScene>("res://Scenes/Game/GameRenderer.tscn");
		_coopRenderer = rendererScene.Instantiate<GameRenderer>();
		_coopRenderer.Name = "CoopGameRenderer";
		_coopRenderer.SetFullRect();
		// The co-op renderer sits directly on this node, outside any player container, so the
		// split layouts never move it.
		AddChild(_coopRenderer);

		_coopInputManager = new InputManager();
		_coopInputManager.Name = "CoopInputManager";
		AddChild(_coopInputManager);
		_coopInputManager.AssignedControllerDisconnected += OnAssignedControllerDisconnected;
		_coopInputManager.AssignedControllerReconnected += OnAssignedControllerReconnected;
		_coopInputManager.PauseRequested += OnPlayerPauseRequested;

		_coopRenderer.SetGameManager(_coopGameManager);
		_coopRenderer.SetInputManager(_coopInputManager);
		// Only the top seat is given to the renderer; the bottom seat drives the same GameManager
		// without a renderer link.
		_coopInputManager.SetGameManager(_coopGameManager);

		string p1Name = _coopPlayerNames.Length > 0 ? _coopPlayerNames[0] : string.Format(Tr("Spieler {0}"), 1);
		string p2Name = _coopPlayerNames.Length > 1 ? _coopPlayerNames[1] : string.Format(Tr("Spieler {0}"), 2);

		// top seat: WASD or controller
		ConfigureTeamSeat(_coopInputManager, 0, _coopDevices[0], InputManager.AreaRestriction.TopOnly);

		// bottom seat: IJKL (keyboard) or its own controller, always pinned to the bottom half
		_coopBottomInput = new InputManager();
		_coopBottomInput.Name = "CoopInputManager_Bottom";
		AddChild(_coopBottomInput);
		_coopBottomInput.AssignedControllerDisconnected += OnAssignedControllerDisconnected;
		_coopBottomInput.AssignedControllerReconnected += OnAssignedControllerReconnected;
		_coopBottomInput.PauseRequested += OnPlayerPauseRequested;
		_coopBottomInput.SetGameManager(_coopGameManager);
		// With two keyboard seats, the top seat is logged as WASD and the bottom as IJKL.
		ConfigureTeamSeat(_coopBottomInput, 0, _coopDevices[1], InputManager.AreaRestriction.BottomOnly);
		// Repeat timing from menu settings per seat (profiles aware)
		var (g1, rep1) = LocalPlayerRoster.GlobalTiming(this);
		// Each seat gets its own DAS/ARR, resolved by player name against the global values, the
		// same way the split mode does it.
		var (das1, arr1) = LocalPlayerRoster.TimingFor(p1Name, g1, rep1);
		var (das2, arr2) = LocalPlayerRoster.TimingFor(p2Name, g1, rep1);
		_coopInputManager.SetTimingSettings(das1, arr1);
		_coopBottomInput.SetTimingSettings(das2, arr2);
		GD.Print($"Koop-Handling: {p1Name} DAS {das1 * 1000f:0}/ARR {arr1 * 1000f:0} ms · {p2Name} DAS {das2 * 1000f:0}/ARR {arr2 * 1000f:0} ms");
		// Preset piece sequence, if one was requested for the next co-op run
		if (_nextCoopSeed.HasValue)
		{
			_coopGameManager.SetRandomSeed(_nextCoopSeed.Value);
			_nextCoopSeed = null;
		}

		_coopGameManager.GameEnded += OnCoopGameEnded;

		_coopBanner = new Label();
		_coopBanner.Text = string.Format(Tr("🤝 {0} spielt OBEN ({1})   •   {2} spielt UNTEN ({3})"),
			p1Name, DevLabel(_coopDevices[0], _coopInputManager, true),
			p2Name, DevLabel(_coopDevices[1], _coopBottomInput, false));
		_coopBanner.HorizontalAlignment = HorizontalAlignment.Center;
		var bannerSettings = new LabelSettings();
		bannerSettings.FontSize = 16;
		bannerSettings.FontColor = new Color(0.85f, 0.95f, 1f, 1f);
		_coopBanner.LabelSettings = bannerSettings;
		_coopBanner.SetAnchorsPreset(Control.LayoutPreset.TopWide);
		// Offset 26 pixels down so the banner sits inside the 50-pixel top bar, below its top
		// edge.
		_coopBanner.Position = new Vector2(0, 26);
		_coopBanner.MouseFilter = Control.MouseFilterEnum.Ignore;
		AddChild(_coopBanner);

		_coopGameManager.StartGame(gameMode);
		// Visible must be true because _Input and the pause handlers ignore events while this node
		// is hidden.
		Visible = true;
		ActivateOnlyOwnInputManagers();
		GD.Print($"Koop gestartet: {p1Name} (oben, Gerät {_coopDevices[0]}) + {p2Name} (unten, Gerät {_coopDevices[1]}), Modus {gameMode}");
	}

	/// <summary>
	/// Live-Team-Duell: je Board ein Sitz oben und einer unten.
	/// devicePerSeat[board * 2] steuert die obere, devicePerSeat[board * 2 + 1] die untere Hälfte von Board board.
	/// </summary>
	public bool EnableTeamVersusInputs(int[] devicePerSeat)
	{
		// The team duel needs an already started split match with at least two boards.
		if (_inputManagers == null || _inputManagers.Length < 2 || _gameManagers == null)
		{
			GD.PrintErr("Live-Team-Duell: Split-Match nicht initialisiert");
			return false;
		}

		// Four entries are required: [board 1 top, board 1 bottom, board 2 top, board 2 bottom].
		if (devicePerSeat == null || devicePerSeat.Length < 4)
		{
			GD.PrintErr("Live-Team-Duell: unvollständige Sitz-Zuweisung");
			return false;
		}

		for (int board = 0; board < 2; board++)
		{
			int topDevice = devicePerSeat[board * 2];
			int bottomDevice = devicePerSeat[board * 2 + 1];

			// When both seats of a board use the keyboard, one manager covers both halves instead
			// of two seats.
			if (topDevice == -1 && bottomDevice == -1)
			{
				_inputManagers[board].SetKeyboardOnly(board + 1);
				_inputManagers[board].ControlledArea = InputManager.AreaRestriction.Both;
				GD.Print($"⚡ Board {board + 1}: Tastatur-Duo (WASD oben, IJKL unten)");
				continue;
			}

			// The existing per-player manager becomes the top seat and a new manager is made for
			// the bottom seat; only boards 0 and 1 are handled.
			ConfigureTeamSeat(_inputManagers[board], board, topDevice, InputManager.AreaRestriction.TopOnly);

			var bottom = new InputManager();
			bottom.Name = $"InputManager_Board{board + 1}_Bottom";
			AddChild(bottom);
			bottom.AssignedControllerDisconnected += OnAssignedControllerDisconnected;
			bottom.AssignedControllerReconnected += OnAssignedControllerReconnected;
			bottom.PauseRequested += OnPlayerPauseRequested;
			bottom.SetGameManager(_gameManagers[board]);
			ConfigureTeamSeat(bottom, board, bottomDevice, InputManager.AreaRestriction.BottomOnly);
			// Extra seats are tracked so that CleanupTeamVersusInput can free them at the next
			// StartLocalGame.
			_teamVersusExtraInputs.Add(bottom);
		}

		return true;
	}

	private static void ConfigureTeamSeat(InputManager input, int board, int device, InputManager.AreaRestriction area)
	{
		// Device 0 and above is a pad bound together with the board's keys; any negative value
		// means keyboard only.
		if (device >= 0)
		{
				input.SetPlayerKeys(board + 1, device);
		}
		else
		{
			input.SetKeyboardOnly(board + 1);
		}

		input.ControlledArea = area;
		string seat = area == InputManager.AreaRestriction.TopOnly ? "oben" : "unten";
		string dev = device >= 0 ? $"Controller {device}" : (area == InputManager.AreaRestriction.TopOnly ? "Tastatur (WASD)" : "Tastatur (IJKL)");
		GD.Print($"⚡ Board {board + 1} {seat}: {dev}");
	}

	private void CleanupTeamVersusInput()
	{
		// The list is cleared after freeing so that the references to queued nodes are dropped.
		foreach (var input in _teamVersusExtraInputs)
		{
			input?.QueueFree();
		}
		_teamVersusExtraInputs.Clear();
	}

	private readonly System.Collections.Generic.List<InputManager> _teamVersusExtraInputs = new();

	public void SetNextCoopSeed(int seed)
	{
		_nextCoopSeed = seed;
	}

	private void OnCoopGameEnded()
	{
		// Falls back to 0 when the co-op manager has already been cleared.
		int finalScore = _coopGameManager?.Score ?? 0;
		GD.Print($"Koop-Spiel beendet: {finalScore} Punkte");
		GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager")?.TrackMultiplayerGame(true);
		EmitSignal(SignalName.CoopGameEnded, finalScore);
		// The result overlay is only shown when no one listens to CoopGameEnded, so an owning
		// scene can replace it.
		if (GetSignalConnectionList(SignalName.CoopGameEnded).Count == 0)
		{
			ShowCoopOverlay(true);
		}
	}

	private void ShowCoopOverlay(bool ended)
	{
		// Any earlier overlay is removed first so that only one co-op overlay exists at a time.
		HideCoopOverlay();
		
		var center = new CenterContainer();
		center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(center);
		_coopOverlay = center;

		var panel = new PanelContainer();
		var panelStyle = new StyleBoxFlat { BgColor = new Color(0.04f, 0.07f, 0.14f, 0.94f), BorderColor = new Color(1f, 0.84f, 0.42f, 0.6f) };
		panelStyle.SetBorderWidthAll(2);
		panelStyle.SetCornerRadiusAll(12);
		panelStyle.ContentMarginLeft = 30;
		panelStyle.ContentMarginRight = 30;
		panelStyle.ContentMarginTop = 22;
		panelStyle.ContentMarginBottom = 22;
		panel.AddThemeStyleboxOverride("panel", panelStyle);
		center.AddChild(panel);

		var list = new VBoxContainer();
		list.AddThemeConstantOverride("separation", 10);
		panel.AddChild(list);

		string p1Name = _coopPlayerNames.Length > 0 ? _coopPlayerNames[0] : string.Format(Tr("Spieler {0}"), 1);
		string p2Name = _coopPlayerNames.Length > 1 ? _coopPlayerNames[1] : string.Format(Tr("Spieler {0}"), 2);

		// The same overlay serves two uses: an ended run shows the final score, lines and level,
		// and a pause shows only the two names.
		var title = new Label { Text = ended ? Tr("🤝 Gemeinsamer Lauf beendet") : Tr("⏸ Pause"), HorizontalAlignment = HorizontalAlignment.Center };
		title.AddThemeFontSizeOverride("font_size", 22);
		title.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f, 1f));
		list.AddChild(title);

		var info = new Label
		{
			Text = !ended
				? p1Name + " + " + p2Name
				: string.Format(Tr("{0} + {1}\n{2:N0} Punkte · {3} Linien · Takt {4}"), p1Name, p2Name, _coopGameManager?.Score ?? 0, _coopGameManager?.Lines ?? 0, _coopGameManager?.Level ?? 1),
			HorizontalAlignment = HorizontalAlignment.Center
		};
		list.AddChild(info);

		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 10);
		var rowCenter = new CenterContainer();
		rowCenter.AddChild(row);
		list.AddChild(rowCenter);

		// When the run ended and ActiveTournamentCode is empty, a retry button appears; in every
		// other case the button calls TogglePauseAll instead.
		if (ended && GameManager.ActiveTournamentCode == "")
		{
			var again = new Button { Text = Tr("🔁 Nochmal") };
			again.CustomMinimumSize = new Vector2(150, 40);
			again.ThemeTypeVariation = "PrimaryButton";
			again.Pressed += () => { HideCoopOverlay(); RestartCoop(); };
			row.AddChild(again);
		}
		else
		{
			var resume = new Button { Text = Tr("▶ Weiter") };
			resume.CustomMinimumSize = new Vector2(150, 40);
			resume.ThemeTypeVariation = "PrimaryButton";
			resume.Pressed += TogglePauseAll;
			row.AddChild(resume);
		}

		var menu = new Button { Text = Tr("🏠 Zum Menü") };
		menu.CustomMinimumSize = new Vector2(150, 40);
		// The menu path stops the match before raising BackToMenu, so the co-op manager is set to
		// the menu state first.
		menu.Pressed += () => { HideCoopOverlay(); StopMatch(); EmitSignal(SignalName.BackToMenu); };
		row.AddChild(menu);
	}

	private void HideCoopOverlay()
	{
		_coopOverlay?.QueueFree();
		_coopOverlay = null;
	}

	private void RestartCoop()
	{
		// StartSharedFieldCoop consumes the metadata, so the saved seats are written back first
		// and the restart keeps the same devices.
		GetNodeOrNull<Node>("/root/Main")?.SetMeta("ControllerAssignments", _coopDevices);
		StartLocalGame(LocalMultiplayerMode.SingleFieldDual, _coopLastGameMode, _coopPlayerNames, 2);
	}

	private void CleanupCoop()
	{
		HideCoopOverlay();
		// QueueFree only frees at the end of the frame, so the fields are nulled as well, which
		// makes CoopActive false at once.
		_coopGameManager?.QueueFree();
		_coopRenderer?.QueueFree();
		_coopInputManager?.QueueFree();
		_coopBottomInput?.QueueFree();
		_coopBanner?.QueueFree();
		_coopGameManager = null;
		_coopRenderer = null;
		_coopInputManager = null;
		_coopBottomInput = null;
		_coopBanner = null;
	}

	private void UpdateSplitMode(LocalMultiplayerMode mode)
	{
		// Clear existing layout
		if (_playerContainers != null)
		{
			foreach (var container in _playerContainers)
			{
				// A Godot node can only have one parent, so each container is detached from its
				// current layout before a setup method parents it again.
				container?.GetParent()?.RemoveChild(container);
			}
		}
		
		_verticalSplitContainer.Visible = false;
		_horizontalSplitContainer.Visible = false;
		if (_gridContainer != null)
		{
			_gridContainer.Visible = false;
		}
		
		GD.Print($"UpdateSplitMode called with mode: {mode}");
		
		switch (mode)
		{
			case LocalMultiplayerMode.SplitScreenVertical:
				GD.Print($"Calling SetupVerticalSplit...");
				SetupVerticalSplit();
				break;
			case LocalMultiplayerMode.SplitScreenHorizontal:
				SetupHorizontalSplit();
				break;
			case LocalMultiplayerMode.FourPlayerGrid:
				SetupGridLayout(2, 2);
				break;
			case LocalMultiplayerMode.SixPlayerGrid:
				SetupGridLayout(3, 2);
				break;
			case LocalMultiplayerMode.EightPlayerGrid:
				SetupGridLayout(4, 2);
				break;
			case LocalMultiplayerMode.FlexibleGrid:
				SetupFlexibleGrid();
				break;
			// Note: SingleFieldDual (cooperative) is handled in StartLocalGame/StartSharedFieldCoop.
		}
	}

	private void SetupVerticalSplit()
	{
		GD.Print($"SetupVerticalSplit: {_playerCount} players");
		
		// Use HBoxContainer instead of HSplitContainer for equal space distribution
		var hbox = new HBoxContainer();
		hbox.SetFullRect();
		hbox.Name = "SplitScreenHBox";
		AddChild(hbox);
		// The new box takes the shared UI's child index, which pushes the top bar after it so the
		// bar draws on top.
		MoveChild(hbox, _sharedUIContainer.GetIndex());
		hbox.Visible = true;
		
		// Hide the HSplitContainer that we were using before
		_verticalSplitContainer.Visible = false;
		
		// Two players get equal expanding halves; three players get one full-height board on the
		// left and two stacked on the right; four players get two columns of two.
		if (_playerCount == 2)
		{
			// Add player containers directly to HBoxContainer
			GD.Print("Adding player containers to HBoxContainer for equal split");
			
			// Give containers equal expand flags for even distribution
			_playerContainers[0].SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			_playerContainers[1].SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			
			// Add directly to HBoxContainer
			hbox.AddChild(_playerContainers[0]);
			hbox.AddChild(_playerContainers[1]);
			
			// Ensure containers are visible
			_playerContainers[0].Visible = true;
			_playerContainers[1].Visible = true;
			
			// Debug: Print sizes after layout
			CallDeferred(nameof(DebugSplitScreenLayout), hbox);
			CallDeferred(nameof(RecalculateRendererLayouts));
		}
		else if (_playerCount == 3)
		{
			// 3 players: 1 left, 2 stacked right
			_playerContainers[0].SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			_playerContainers[0].Visible = true;
			hbox.AddChild(_playerContainers[0]);
			
			// Right side: VBoxContainer for the 2 other players
			var rightVBox = new VBoxContainer();
			rightVBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			
			for (int i = 1; i < 3; i++)
			{
				_playerContainers[i].SizeFlagsVertical = Control.SizeFlags.ExpandFill;
				_playerContainers[i].Visible = true;
				rightVBox.AddChild(_playerContainers[i]);
			}
			
			hbox.AddChild(rightVBox);
			CallDeferred(nameof(RecalculateRendererLayouts));
		}
		else if (_playerCount == 4)
		{
			// 4 players: 2x2 grid
			var leftVBox = new VBoxContainer();
			leftVBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			
			var rightVBox = new VBoxContainer();
			rightVBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			
			for (int i = 0; i < 4; i++)
			{
				_playerContainers[i].SizeFlagsVertical = Control.SizeFlags.ExpandFill;
				_playerContainers[i].Visible = true;
				
				if (i < 2)
					leftVBox.AddChild(_playerContainers[i]);
				else
					rightVBox.AddChild(_playerContainers[i]);
			}
			
			hbox.AddChild(leftVBox);
			hbox.AddChild(rightVBox);
			CallDeferred(nameof(RecalculateRendererLayouts));
		}
	}

	private void SetupHorizontalSplit()
	{
		// The player containers were already detached by UpdateSplitMode, so only leftover wrapper
		// splits get freed here.
		foreach (var child in _horizontalSplitContainer.GetChildren())
		{
			_horizontalSplitContainer.RemoveChild(child);
			child.QueueFree();
		}
		_horizontalSplitContainer.Visible = true;
		
		if (_playerCount == 2)
		{
			_horizontalSplitContainer.AddChild(_playerContainers[0]);
			_horizontalSplitContainer.AddChild(_playerContainers[1]);
		}
		else if (_playerCount == 3)
		{
			// 3 players: 1 top, 2 bottom
			_horizontalSplitContainer.AddChild(_playerContainers[0]);
			
			var bottomLeft = new HSplitContainer();
			bottomLeft.AddChild(_playerContainers[1]);
			bottomLeft.AddChild(_playerContainers[2]);
			_horizontalSplitContainer.AddChild(bottomLeft);
		}
		else if (_playerCount == 4)
		{
			// 4 players: 2x2 grid
			var topHSplit = new HSplitContainer();
			topHSplit.AddChild(_playerContainers[0]);
			topHSplit.AddChild(_playerContainers[1]);
			
			var bottomHSplit = new HSplitContainer();
			bottomHSplit.AddChild(_playerContainers[2]);
			bottomHSplit.AddChild(_playerContainers[3]);
			
			_horizontalSplitContainer.AddChild(topHSplit);
			_horizontalSplitContainer.AddChild(bottomHSplit);
		}
	}

	private void SetupGridLayout(int columns, int rows)
	{
		// Check if we have enough containers for the grid
		int maxSlots = columns * rows;
		// Too many players for the fixed grid falls back to the flexible grid, which always has
		// room because it sizes the grid from the player count.
		if (_playerCount > maxSlots)
		{
			GD.PrintErr($"Grid layout {columns}x{rows} supports only {maxSlots} players, but {_playerCount} requested!");
			// Fall back to flexible grid
			SetupFlexibleGrid();
			return;
		}
		
		_gridContainer.Visible = true;
		_gridContainer.Columns = columns;
		// The grid is cleared before it is filled, so rebuilding never leaves duplicate or stale
		// empty slots.
		ClearGridContainer();
		
		GD.Print($"Setting up {columns}x{rows} grid layout for {_playerCount} players");
		
		// Add player containers
		for (int i = 0; i < _playerCount; i++)
		{
			_gridContainer.AddChild(_playerContainers[i]);
		}
		
		// Add empty containers if needed for the grid
		int emptySlots = maxSlots - _playerCount;
		for (int i = 0; i < emptySlots; i++)
		{
			var emptyContainer = new Control();
			emptyContainer.Name = $"EmptySlot_{i}";
			_gridContainer.AddChild(emptyContainer);
		}
	}
	
	private void ClearGridContainer()
	{
		foreach (var child in _gridContainer.GetChildren())
		{
			_gridContainer.RemoveChild(child);
			// Player containers are only detached and kept for reuse; everything else, such as the
			// empty slot fillers, is freed.
			if (!(child is Control c && _playerContainers != null && System.Array.IndexOf(_playerContainers, c) >= 0))
			{
				child.QueueFree();
			}
		}
	}

	private void SetupFlexibleGrid()
	{
		// Create a smart grid that adapts to player count
		// Layout rules (mirroring recommended 2–4 / 5–8 player arrangements):
		// - 2–4 players: a single row (side by side, up to four)
		// - 5–8 players: two rows of four (2x4)
		int columns;
		int rows;
		if (_playerCount <= 4)
		{
			columns = _playerCount;
			rows = 1;
		}
		else if (_playerCount <= 8)
		{
			columns = 4;
			rows = 2;
		}
		else
		{
			// Above eight players the grid is near-square: ten players give ceil(sqrt(10)) = 4
			// columns and ceil(10 / 4) = 3 rows, so 12 cells.
			columns = (int)Mathf.Ceil(Mathf.Sqrt(_playerCount));
			rows = (int)Mathf.Ceil(_playerCount / (float)columns);
		}
		
		GD.Print($"Responsive grid: {_playerCount} players in {columns}x{rows} layout (1x{(_playerCount <= 4 ? _playerCount : 4)} or 2x4)");
		
		// Use responsive layout management
		SetupResponsiveGridLayout(columns, rows);
	}

	private void SetupResponsiveGridLayout(int columns, int rows)
	{
		// Without a responsive layout manager, the plain grid is used with the same column and row
		// counts.
		if (_responsiveLayoutManager == null)
		{
			SetupGridLayout(columns, rows);
			return;
		}
		
		int maxSlots = columns * rows;
		if (_playerCount > maxSlots)
		{
			GD.PrintErr($"Responsive grid layout {columns}x{rows} supports only {maxSlots} players, but {_playerCount} requested!");
			// Fall back to regular grid
			SetupGridLayout(columns, rows);
			return;
		}
		
		_gridContainer.Visible = true;
		_gridContainer.Columns = columns;
		ClearGridContainer();
		
		var currentScreenSize = _responsiveLayoutManager.CurrentScreenSize;
		var currentAspectRatio = _responsiveLayoutManager.CurrentAspectRatio;
		
		GD.Print($"Setting up responsive {columns}x{rows} grid for {_playerCount} players on {currentScreenSize} {currentAspectRatio} screen");
		
		// Calculate responsive sizes
		var viewportSize = GetViewportRect().Size;
		// Each cell is an equal share of the viewport: 1920x1080 in a four-by-two grid gives
		// 480x540, and the 0.95 factor makes the minimum size 456x513.
		var cellWidth = viewportSize.X / columns;
		var cellHeight = viewportSize.Y / rows;
		
		// Add player containers
		for (int i = 0; i < _playerCount; i++)
		{
			var container = _playerContainers[i];
			container.CustomMinimumSize = new Vector2(cellWidth * 0.95f, cellHeight * 0.95f);
			_gridContainer.AddChild(container);
		}
		
		// Add empty containers if needed
		int emptySlots = maxSlots - _playerCount;
		for (int i = 0; i < emptySlots; i++)
		{
			var emptyContainer = new Control();
			emptyContainer.Name = $"EmptySlot_{i}";
			emptyContainer.CustomMinimumSize = new Vector2(cellWidth * 0.95f, cellHeight * 0.95f);
			_gridContainer.AddChild(emptyContainer);
		}
	}
	
	private void OnScreenSizeChanged(ResponsiveLayoutManager.ScreenSize screenSize, Vector2I resolution)
	{
		GD.Print($"LocalSplitScreenManager: Screen size changed to {screenSize} ({resolution})");
		
		// Re-setup the grid layout if we're using flexible grid
		if (_playerCount > 0 && _currentMode == LocalMultiplayerMode.FlexibleGrid)
		{
			SetupFlexibleGrid();
		}
	}
	
	public void StartResponsiveLocalGame(GameMode gameMode, string[] playerNames, int playerCount)
	{
		// Start local game with flexible responsive layout
		StartLocalGame(LocalMultiplayerMode.FlexibleGrid, gameMode, playerNames, playerCount);
	}

	private void OnPlayerGameEnded(int playerNumber)
	{
		// Handling is skipped once a result has been found or the match was stopped, so later game
		// ends do nothing.
		if (!_gameActive) return;

		// Determine winner
		int winnerPlayer;
		if (_playerCount == 2)
		{
			// 1v1 mode - simple
			_gameActive = false;
			// In a two-player match the other player wins as soon as one board ends: player 1
			// ending gives winner 2.
			winnerPlayer = playerNumber == 1 ? 2 : 1;
			FinishGameWithWinner(winnerPlayer);
		}
		else
		{
			// Multi-player - find survivors
			int activeCount = 0;
			int lastSurvivor = -1;
			
			// Counts boards that have not reached GameEnded; lastSurvivor ends up as the
			// highest-numbered remaining player.
			for (int i = 0; i < _playerCount; i++)
			{
				if (_gameManagers[i].CurrentState != GameState.GameEnded)
				{
					activeCount++;
					lastSurvivor = i + 1;
				}
			}
			
			// If zero boards remain, lastSurvivor stays -1, and FinishGameWithWinner records no
			// winner.
			if (activeCount <= 1)
			{
				// One survivor left - wins
				_gameActive = false;
				FinishGameWithWinner(lastSurvivor);
			}
			else
			{
				// Continue for more players
				UpdateMatchStatus(string.Format(Tr("Spieler {0} ist ausgeschieden! {1} Spieler verbleiben."), _playerNames[playerNumber - 1], activeCount));
			}
		}
	}

	private void FinishGameWithWinner(int winnerPlayer)
	{
		// A winner number of 0 or less is shown as nobody, for example when the last boards ended
		// together.
		string winner = winnerPlayer > 0 ? _playerNames[winnerPlayer - 1] : Tr("Niemand");

		// Final stats update
		UpdateFinalStats();

		// Save match
		_statsManager.FinishMatch(winnerPlayer, _matchTime);
		GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager")?.TrackMultiplayerGame(true);

		// Gibt es einen Sieger, zählen die zurückgehaltenen Linien ALLER Spieler
		// gemeinsam in den Community-Beitrag.
		if (winnerPlayer > 0 && winnerPlayer <= _playerCount)
		{
			int combined = 0;
			for (int i = 0; i < _playerCount; i++)
			{
				var gm = _gameManagers[i];
				if (gm == null) continue;
				combined += gm.DeferredCommunityLines;
				gm.ResetDeferredCommunityLines();
			}
			if (combined > 0)
			{
				CommunityGoalManager.Instance?.AddLines(combined);
			}
		}

		UpdateMatchStatus(string.Format(Tr("Game Over! {0} gewinnt!"), winner));
		EmitSignal(SignalName.GameEnded, winnerPlayer);

		// Show game over screen after delay
		GetTree().CreateTimer(1.5).Timeout += () => ShowGameOverScreen(winnerPlayer);
	}

	private void OnPlayerScoreChanged(int playerNumber, int score)
	{
		// Update UI with scores
		if (playerNumber >= 1 && playerNumber <= _playerCount)
		{
			// Player numbers are 1-based; numbers outside the range are ignored for the score
			// array but still passed on to the stats update.
			_playerScores[playerNumber - 1] = score;
		}
		
		// Update live stats
		UpdateLiveStats(playerNumber);
	}

	private void UpdateLiveStats(int playerNumber)
	{
		// Stats stop updating once the match is no longer active.
		if (!_gameActive || _statsManager == null) return;
		
		if (playerNumber >= 1 && playerNumber <= _playerCount)
		{
			var gameManager = _gameManagers[playerNumber - 1];
			_statsManager.UpdateMatchStats(playerNumber, gameManager.Score, gameManager.Lines, gameManager.Level, gameManager.GameTime);
		}
	}
	
	private void UpdateFinalStats()
	{
		// Update stats for all players at end of match
		if (_statsManager == null) return;
		
		for (int i = 0; i < _playerCount; i++)
		{
			var gameManager = _gameManagers[i];
			_statsManager.UpdateMatchStats(i + 1, gameManager.Score, gameManager.Lines, gameManager.Level, gameManager.GameTime);
		}
	}
	
	private void ShowGameOverScreen(int winnerPlayer)
	{
		// Eigener Ergebnis-Overlay über der Split-Ansicht
		_resultOverlay?.QueueFree();

		var overlay = new ColorRect();
		overlay.Color = new Color(0.02f, 0.03f, 0.06f, 0.82f);
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		// A high ZIndex keeps the overlay drawn above the boards and the top bar.
		overlay.ZIndex = 900;
		AddChild(overlay);
		_resultOverlay = overlay;

		var center = new CenterContainer();
		center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		overlay.AddChild(center);

		var panel = new PanelContainer();
		var panelStyle = new StyleBoxFlat { BgColor = new Color(0.07f, 0.09f, 0.14f, 0.98f) };
		panelStyle.BorderColor = new Color(1f, 0.85f, 0.4f, 0.8f);
		panelStyle.SetBorderWidthAll(2);
		panelStyle.SetCornerRadiusAll(16);
		panelStyle.SetContentMarginAll(24);
		panel.AddThemeStyleboxOverride("panel", panelStyle);
		center.AddChild(panel);

		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 14);
		panel.AddChild(vbox);

		var title = new Label();
		title.Text = winnerPlayer > 0 ? string.Format(Tr("{0} gewinnt das Match!"), _playerNames[winnerPlayer - 1]) : Tr("Unentschieden!");
		title.LabelSettings = new LabelSettings { FontSize = 24, FontColor = new Color(1f, 0.9f, 0.55f, 1f) };
		title.HorizontalAlignment = HorizontalAlignment.Center;
		vbox.AddChild(title);

		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 14);
		row.Alignment = BoxContainer.AlignmentMode.Center;
		vbox.AddChild(row);

		for (int i = 0; i < _playerCount; i++)
		{
			// Sieger zuerst
			int idx = (i == 0 && winnerPlayer > 0) ? winnerPlayer - 1 : -1;
			if (idx < 0)
			{
				int seen = 0;
				for (int j = 0; j < _playerCount; j++)
				{
					if (winnerPlayer > 0 && j == winnerPlayer - 1) continue;
					// With a winner, slot i takes the (i - 1)-th non-winner, because slot 0
					// already holds the winner.
					if (seen == (winnerPlayer > 0 ? i - 1 : i)) { idx = j; break; }
					seen++;
				}
			}
			if (idx < 0) continue;
			var gm = _gameManagers[idx];
			bool isWinner = winnerPlayer > 0 && idx == winnerPlayer - 1;
			var box = new PanelContainer();
			var style = new StyleBoxFlat
			{
				BgColor = isWinner ? new Color(0.14f, 0.13f, 0.06f, 0.95f) : new Color(0.09f, 0.11f, 0.16f, 0.95f),
			};
			style.BorderColor = isWinner ? new Color(1f, 0.85f, 0.4f, 0.9f) : new Color(0.4f, 0.5f, 0.7f, 0.4f);
			style.SetBorderWidthAll(isWinner ? 2 : 1);
			style.SetCornerRadiusAll(12);
			style.SetContentMarginAll(14);
			box.AddThemeStyleboxOverride("panel", style);
			box.CustomMinimumSize = new Vector2(220, 0);
			row.AddChild(box);

			var col = new VBoxContainer();
			col.AddThemeConstantOverride("separation", 4);
			box.AddChild(col);
			var name = new Label { Text = (isWinner ? "👑 " : "") + _playerNames[idx], LabelSettings = new LabelSettings { FontSize = 18, FontColor = isWinner ? new Color(1f, 0.9f, 0.55f, 1f) : new Color(0.85f, 0.9f, 1f, 1f) }, HorizontalAlignment = HorizontalAlignment.Center };
			col.AddChild(name);
			var stats = new Label
			{
				Text = string.Format(Tr("⭐ {0:N0} Punkte"), gm?.Score ?? 0) + $"\n{string.Format(Tr("📏 {0} Linien · 🥁 Takt {1}"), gm?.Lines ?? 0, gm?.Level ?? 1)}" + $"\n{string.Format(Tr("💠 Duo-Wert {0}"), gm?.LastDuoWert ?? 0)}",
				LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.85f, 0.89f, 0.97f, 1f) },
				HorizontalAlignment = HorizontalAlignment.Center
			};
			col.AddChild(stats);
		}

		// Community teaser: total lines of all players
		int combinedLines = 0;
		// The note sums each board's Lines counter, not the deferred community lines pooled in
		// FinishGameWithWinner.
		for (int k = 0; k < _playerCount; k++)
		{
			combinedLines += _gameManagers[k]?.Lines ?? 0;
		}
		var communityNote = new Label
		{
			Text = winnerPlayer > 0
				? string.Format(Tr("🌍 Der Sieger holt die Linien ALLER: {0} Linien gehen an den Community-Beitrag dieses Geräts."), combinedLines)
				: Tr("🌍 Unentschieden — diesmal zählt keine Linie für den Community-Beitrag."),
			LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.65f, 0.72f, 0.84f, 1f) },
			HorizontalAlignment = HorizontalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(460, 0)
		};
		vbox.AddChild(communityNote);

		var btn = new Button { Text = Tr("✔ Weiter"), CustomMinimumSize = new Vector2(220, 44) };
		btn.Pressed += () => { _resultOverlay?.QueueFree(); _resultOverlay = null; EmitSignal(SignalName.BackToMenu); };
		var center2 = new CenterContainer();
		center2.AddChild(btn);
		vbox.AddChild(center2);
		// Focus is placed on the button so a keyboard or controller confirm closes the overlay
		// without a mouse.
		btn.GrabFocus();
	}

	private void OnNewRecord(string recordType, string playerName, string value)
	{
		// Show record notification
		UpdateMatchStatus($"🏆 NEW RECORD! {playerName}: {recordType} - {value}");
		GD.Print($"New record achieved: {playerName} - {recordType}: {value}");
		
		// Reset status after a few seconds
		GetTree().CreateTimer(5.0).Timeout += () =>
		{
			if (_gameActive)
			{
				string vsText = string.Join(" vs ", _playerNames);
				UpdateMatchStatus(string.Format(Tr("{0} - Spiel läuft"), vsText));
			}
		};
	}

	private void UpdateMatchStatus(string status)
	{
		_matchStatusLabel.Text = status;
	}

	private void OnPausePressed()
	{
		if (!_gameActive) return;
		
		// Player 1's state decides whether every board is resumed or paused, so all boards switch
		// together.
		if (_gameManagers[0].CurrentState == GameState.Paused)
		{
			// Resume
			for (int i = 0; i < _playerCount; i++)
			{
				_gameManagers[i].ResumeGame();
			}
			_pauseButton.Text = Tr("Pause");
			UpdateMatchStatus(Tr("Spiel läuft"));
		}
		else
		{
			// Pause
			for (int i = 0; i < _playerCount; i++)
			{
				_gameManagers[i].PauseGame();
			}
			_pauseButton.Text = Tr("Resume");
			UpdateMatchStatus(Tr("Pausiert"));
		}
	}

	private void OnExitPressed()
	{
		StopMatch();
		EmitSignal(SignalName.BackToMenu);
	}

	/// <summary>
	/// Stoppt das Match sauber, bevor die Szene ausgetauscht wird: alle Spielmanager
	/// zurück auf Menü und die Musik aus.
	/// </summary>
	public void StopMatch()
	{
		// Clearing _gameActive first makes end, pressure and pause handlers ignore any events that
		// arrive during shutdown.
		_gameActive = false;

		if (_gameManagers != null)
		{
			foreach (var gm in _gameManagers)
			{
				// Each GameManager is set straight to the menu state instead of ending its game,
				// so no GameEnded handling is started.
				if (gm != null && GodotObject.IsInstanceValid(gm))
				{
					gm.CurrentState = GameState.Menu;
				}
			}
		}

		if (_coopGameManager != null && GodotObject.IsInstanceValid(_coopGameManager))
		{
			_coopGameManager.CurrentState = GameState.Menu;
		}

		MusicManager.Instance?.Stop();
	}

	public override void _Process(double delta)
	{
		if (_gameActive)
		{
			_matchTime += (float)delta;
			
			// Update match timer
			int minutes = (int)(_matchTime / 60);
			// Whole minutes and leftover seconds: 125.4 seconds shows as 02:05.
			int seconds = (int)(_matchTime % 60);
			_matchTimerLabel.Text = string.Format(Tr("Zeit: {0:D2}:{1:D2}"), minutes, seconds);
		}
	}
	
	public override void _Input(InputEvent @event)
	{
		// Only handle input when we're visible and active (not when menu is open).
		// Pausing also works over the co-op match (which alone keeps the split view open).
		if (!Visible || (!_gameActive && !CoopActive))
			return;
			
		// Check for global pause toggle (ESC)
		if (@event is InputEventKey keyEvent && keyEvent.Pressed)
		{
			if (keyEvent.Keycode == Key.Escape)
			{
				TogglePauseAll();
				// Marking the event as handled stops ESC from reaching other nodes after the pause
				// has toggled.
				GetViewport().SetInputAsHandled();
			}
		}
	}
	
	private void OnPlayerClearedLines(int attackerIndex, int lineCount)
	{
		// Mode 0 turns pressure off; 1 opens gaps, 2 sends garbage rows, and 3 does both, as the
		// branches below show.
		int mode = GameManager.GlobalVersusAttackMode;
		if (!_gameActive || mode == 0) return;
		// Nur 2+ Zeilen auf einmal geben Druck; einzelne Linien bleiben harmlos.
		if (lineCount < 2) return;
		if (_gameManagers == null || attackerIndex >= _gameManagers.Length) return;

		var attacker = _gameManagers[attackerIndex];
		if (attacker == null || !GodotObject.IsInstanceValid(attacker) || attacker.Board == null) return;

		// A side of 0 means the clear has no half to target, so no pressure is sent.
		int side = attacker.Board.LastClearSide; // 1 = oben, 2 = unten
		// A triple clear gives a gap pressure of 2 and, in the garbage modes, two garbage rows per
		// opponent.
		int gapPressure = lineCount - 1;         // doppelt: 1, dreifach: 2
		if (side == 0) return;

		string attackerName = _playerNames != null && attackerIndex < _playerNames.Length
			? _playerNames[attackerIndex]
			: string.Format(Tr("Spieler {0}"), attackerIndex + 1);

		for (int i = 0; i < _gameManagers.Length; i++)
		{
			if (i == attackerIndex) continue;
			var target = _gameManagers[i];
			if (target == null || !GodotObject.IsInstanceValid(target)) continue;
			// Only boards still in the Playing state are hit; paused or finished boards are left
			// alone.
			if (target.CurrentState != GameState.Playing) continue;

			// Methode A: Gegner bekommt Löcher in der gegenbildlichen Hälfte
			if (mode == 1 || mode == 3)
			{
				target.Board?.ApplyLinePressure(side, gapPressure);
			}

			// Methode B: Gegner bekommt Müllreihen unten hinzugefügt
			if (mode == 2 || mode == 3)
			{
				target.ReceiveGarbage(side, lineCount - 1, lineCount);
			}

			// Ziel-Board zeigt den Angriff
			if (_gameRenderers != null && i < _gameRenderers.Length && _gameRenderers[i] != null && GodotObject.IsInstanceValid(_gameRenderers[i]))
			{
				_gameRenderers[i].ShowAttackBanner(string.Format(Tr("Druck von {0}!"), attackerName));
			}
		}

		string area = side == 1 ? Tr("oben") : Tr("unten");
		UpdateMatchStatus(string.Format(Tr("{0} erhöht den Druck ({1} +{2})!"), attackerName, area, gapPressure));
	}

	private void OnPlayerPauseRequested()
	{
		if (!Visible || (!_gameActive && !CoopActive)) return;
		TogglePauseAll();
	}
	
	private void OnAssignedControllerDisconnected(int deviceId, int playerNumber)
	{
		if (!_gameActive && !CoopActive) return;
		
		// In co-op the names come from the co-op list, because the split-match list may still hold
		// an older match's names.
		var names = CoopActive ? _coopPlayerNames : _playerNames;
		string name = playerNumber >= 1 && names != null && playerNumber <= names.Length
			? names[playerNumber - 1]
			: string.Format(Tr("Spieler {0}"), playerNumber);
		
		if (_gameManagers != null)
		{
			foreach (var gm in _gameManagers)
			{
				// Only boards that are currently playing are paused; the pause button label is
				// switched only when a split match is active.
				if (gm != null && GodotObject.IsInstanceValid(gm) && gm.CurrentState == GameState.Playing)
				{
					gm.PauseGame();
				}
			}
		}

		if (_coopGameManager != null && GodotObject.IsInstanceValid(_coopGameManager) && _coopGameManager.CurrentState == GameState.Playing)
		{
			_coopGameManager.PauseGame();
			// The co-op board also opens its pause overlay so the players can resume from it.
			ShowCoopOverlay(false);
		}
		
		if (_gameActive && _pauseButton != null)
		{
			_pauseButton.Text = Tr("Resume");
		}
		UpdateMatchStatus(string.Format(Tr("⏸ Controller {0} von {1} ist nicht mehr verbunden — Spiel pausiert"), deviceId, name));
		GD.Print($"Auto-Pause: Controller {deviceId} von {name} (Spieler {playerNumber}) getrennt");
	}
	
	private void OnAssignedControllerReconnected(int deviceId, int playerNumber)
	{
		string name = playerNumber >= 1 && _playerNames != null && playerNumber <= _playerNames.Length
			? _playerNames[playerNumber - 1]
			: string.Format(Tr("Spieler {0}"), playerNumber);
		
		// Reconnecting does not resume play; the status tells the players to resume with pause or
		// ESC.
		UpdateMatchStatus(string.Format(Tr("🎮 Controller {0} von {1} wieder verbunden — weiter mit Pause/ESC"), deviceId, name));
		GD.Print($"Controller {deviceId} von {name} wieder verbunden");
	}
	
	private void TogglePauseAll()
	{
		// While a co-op manager exists it takes priority, and the split boards are not touched; a
		// co-op run that is neither paused nor playing is left unchanged.
		if (_coopGameManager != null && GodotObject.IsInstanceValid(_coopGameManager))
		{
			if (_coopGameManager.CurrentState == GameState.Paused)
			{
				_coopGameManager.ResumeGame();
				HideCoopOverlay();
			}
			else if (_coopGameManager.CurrentState == GameState.Playing)
			{
				_coopGameManager.PauseGame();
				ShowCoopOverlay(false);
			}
			return;
		}

		if (_gameManagers == null || _gameManagers.Length == 0)
			return;
			
		// OnPausePressed only acts while _gameActive is true and switches every board based on
		// player 1's state.
		OnPausePressed();
	}

	public InputManager[] GetInputManagers()
	{
		// Returns the live array, which is replaced when the player count changes, so callers
		// should not keep it across matches.
		return _inputManagers;
	}
}
