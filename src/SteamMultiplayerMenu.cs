/*
 * Builds a Steam lobby menu entirely in code and keeps it in step with the shared SteamManager
 * singleton. _Ready creates the widget tree, subscribes to manager events and button presses, then
 * shows the current Steam status. User actions call manager methods such as CreateLobby, JoinLobby
 * or RefreshLobbyList. The manager's events then rebuild the lobby browser, player list and chat.
 * The handlers share three pieces of state: the cached lobby list, the selected game mode and
 * whether this client is in a lobby. The menu passes control back to its parent through its two
 * signals.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Steam Multiplayer Lobby-System
/// </summary>
public partial class SteamMultiplayerMenu : Control
{
	/// <summary>
	/// Godot generates the BackToMain signal from this delegate by dropping the EventHandler
	/// suffix; OnBackPressed emits it.
	/// </summary>
	[Signal] public delegate void BackToMainEventHandler();
	/// <summary>
	/// Emitted only from OnStartGamePressed, after the host has set the lobby state to in_game;
	/// starting the game itself is left to whoever listens.
	/// </summary>
	[Signal] public delegate void GameStartRequestedEventHandler();

	// UI Container
	private VBoxContainer _mainContainer;
	/// <summary>
	/// Tabs are indexed in the order CreateTabContainer adds them: 0 quick match, 1 browser, 2
	/// create, 3 current lobby, 4 settings. The lobby handlers switch tabs by these numbers, so
	/// reordering the Create calls changes which tab they open.
	/// </summary>
	private TabContainer _tabContainer;

	// === QUICKMATCH TAB ===
	private Control _quickMatchTab;
	private VBoxContainer _quickMatchContainer;
	private Button _quickMatchButton;
	private Label _quickMatchStatus;
	private OptionButton _gameModeSelect;

	// === LOBBY BROWSER TAB ===
	private Control _browseLobbyTab;
	private VBoxContainer _lobbyBrowserContainer;
	private HBoxContainer _lobbyFilters;
	private LineEdit _lobbySearchField;
	private Button _refreshLobbiesButton;
	private ScrollContainer _lobbyListContainer;
	private VBoxContainer _lobbyList;

	// === CREATE LOBBY TAB ===
	private Control _createLobbyTab;
	private VBoxContainer _createLobbyContainer;
	private LineEdit _lobbyNameField;
	private OptionButton _lobbyTypeSelect;
	private OptionButton _maxPlayersSelect;
	private OptionButton _lobbyGameModeSelect;
	private CheckBox _privateCheckbox;
	private Button _createLobbyButton;

	// === CURRENT LOBBY TAB ===
	private Control _currentLobbyTab;
	private VBoxContainer _currentLobbyContainer;
	private Label _lobbyInfoLabel;
	private ScrollContainer _playerListContainer;
	private VBoxContainer _playerList;
	private VBoxContainer _chatContainer;
	private ScrollContainer _chatScrollContainer;
	private VBoxContainer _chatMessages;
	private HBoxContainer _chatInputContainer;
	private LineEdit _chatInput;
	private Button _chatSendButton;
	private HBoxContainer _lobbyControls;
	private Button _startGameButton;
	private Button _leaveLobbyButton;

	// === STEAM SETTINGS TAB ===
	private Control _settingsTab;
	private VBoxContainer _steamSettingsContainer;
	private Label _steamStatusLabel;
	private Label _playerInfoLabel;
	private CheckBox _autoJoinCheckbox;
	private CheckBox _friendsOnlyCheckbox;

	// === BOTTOM CONTROLS ===
	private HBoxContainer _bottomControls;
	private Button _backButton;

	// === STATE ===
	private SteamManager _steamManager;
	/// <summary>
	/// Last lobby list received from the manager. OnLobbyListReceived replaces it whole, and the
	/// browser and the quick-match timer read it. The timer may see the previous list if a refresh
	/// has not answered yet.
	/// </summary>
	private List<SteamLobbyInfo> _availableLobbies = new();
	/// <summary>
	/// Written only by OnGameModeSelected. Read when quick match filters lobbies and when
	/// OnLobbyCreated writes the game_mode lobby data.
	/// </summary>
	private GameMode _selectedGameMode = GameMode.DirectFight1;
	/// <summary>
	/// Set by the created and joined events and cleared by the left event; chat sending, the player
	/// list, the lobby info and the Back button all check it.
	/// </summary>
	private bool _isInLobby = false;
	/// <summary>
	/// Kept lower-case so UpdateLobbyList can compare it against lower-cased host names and modes;
	/// an empty value means no filtering.
	/// </summary>
	private string _searchFilter = "";

	/// <summary>
	/// The UI must be built before ConnectSignals and UpdateSteamStatus, because both read the
	/// widget fields that CreateUI fills.
	/// </summary>
	public override void _Ready()
	{
		// 1) Fullscreen
		this.SetFullRect();

		// 2) Theme anwenden – wichtig fürs einheitliche Aussehen
		Theme = MenuTheme.Get();

		// Without the manager nothing is built or connected, so the menu stays empty apart from
		// its theme and size.
		_steamManager = SteamManager.Instance;
		if (_steamManager == null)
		{
			GD.PrintErr("SteamManager not found!");
			return;
		}

		CreateUI();
		ConnectSignals();
		UpdateSteamStatus();

		// Initial lobby list refresh
		if (_steamManager.IsOnline)
		{
			// Requested here only when already online; otherwise the first refresh waits for
			// OnSteamInitialized to report success.
			_steamManager.RefreshLobbyList();
		}
	}

	private void CreateUI()
	{
		_mainContainer = new VBoxContainer();
		_mainContainer.SetFullRect();
		AddChild(_mainContainer);

		// Header, tabs and bottom bar stack top to bottom in the order they are added; only the
		// tab container expands to fill the remaining height.
		CreateHeader();
		CreateTabContainer();
		CreateBottomControls();
	}

	private void CreateHeader()
	{
		var header = new HBoxContainer();
		header.CustomMinimumSize = new Vector2(0, 60);
		_mainContainer.AddChild(header);

		// Title
		var titleLabel = new Label();
		titleLabel.Text = "🎮 Steam Multiplayer";
		titleLabel.VerticalAlignment = VerticalAlignment.Center;
		titleLabel.LabelSettings = new LabelSettings { FontSize = 24 };
		header.AddChild(titleLabel);

		// Spacer
		var spacer = new Control();
		spacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		header.AddChild(spacer);

		// Steam Status
		_steamStatusLabel = new Label();
		_steamStatusLabel.Text = "Steam: Initialisierung...";
		_steamStatusLabel.VerticalAlignment = VerticalAlignment.Center;
		header.AddChild(_steamStatusLabel);
	}

	private void CreateTabContainer()
	{
		_tabContainer = new TabContainer();
		_tabContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
		_mainContainer.AddChild(_tabContainer);

		CreateQuickMatchTab();
		CreateBrowseLobbyTab();
		CreateCreateLobbyTab();
		CreateCurrentLobbyTab();
		CreateSettingsTab();

		// Initially hide current lobby tab
		_currentLobbyTab.Visible = false;
	}

	private void CreateQuickMatchTab()
	{
		_quickMatchTab = new Control();
		// A TabContainer takes each tab's title from its child node's name, so these Name values
		// are the visible tab labels.
		_quickMatchTab.Name = "Schnelles Spiel";
		_tabContainer.AddChild(_quickMatchTab);

		_quickMatchContainer = new VBoxContainer();

		// Title
		var titleLabel = new Label();
		titleLabel.Text = "Schnelles Spiel finden";
		titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
		titleLabel.LabelSettings = new LabelSettings { FontSize = 18 };
		_quickMatchContainer.AddChild(titleLabel);

		// Spacer
		var spacer1 = new Control();
		spacer1.CustomMinimumSize = new Vector2(0, 20);
		_quickMatchContainer.AddChild(spacer1);

		// Game Mode Selection
		var modeLabel = new Label();
		modeLabel.Text = "Spielmodus:";
		_quickMatchContainer.AddChild(modeLabel);

		_gameModeSelect = new OptionButton();
		// Item order must match the index switch in OnGameModeSelected: indices 0 to 3 map to
		// DirectFight1, DirectFight2, Marathon and Sprint.
		_gameModeSelect.AddItem("Direct Fight (Top vs Bottom)");
		_gameModeSelect.AddItem("Direct Fight (Dual Field)");
		_gameModeSelect.AddItem("Marathon Race");
		_gameModeSelect.AddItem("Sprint Race");
		_quickMatchContainer.AddChild(_gameModeSelect);

		// Spacer
		var spacer2 = new Control();
		spacer2.CustomMinimumSize = new Vector2(0, 30);
		_quickMatchContainer.AddChild(spacer2);

		// Quick Match Button
		_quickMatchButton = new Button();
		_quickMatchButton.Text = "🔍 Spiel suchen";
		_quickMatchButton.CustomMinimumSize = new Vector2(200, 50);
		_quickMatchContainer.AddChild(_quickMatchButton);

		// Status
		_quickMatchStatus = new Label();
		_quickMatchStatus.Text = "";
		_quickMatchStatus.HorizontalAlignment = HorizontalAlignment.Center;
		_quickMatchContainer.AddChild(_quickMatchStatus);

		// Center the content
		var centerContainer = new CenterContainer();
		// The content box sits inside a full-size CenterContainer, so it is centred in the tab at
		// its minimum size.
		centerContainer.SetFullRect();
		_quickMatchTab.AddChild(centerContainer);
		centerContainer.AddChild(_quickMatchContainer);
	}

	private void CreateBrowseLobbyTab()
	{
		_browseLobbyTab = new Control();
		_browseLobbyTab.Name = "Lobby Browser";
		_tabContainer.AddChild(_browseLobbyTab);

		_lobbyBrowserContainer = new VBoxContainer();
		_lobbyBrowserContainer.SetFullRect();
		_browseLobbyTab.AddChild(_lobbyBrowserContainer);

		// Search and filters
		_lobbyFilters = new HBoxContainer();
		_lobbyFilters.CustomMinimumSize = new Vector2(0, 40);
		_lobbyBrowserContainer.AddChild(_lobbyFilters);

		var searchLabel = new Label();
		searchLabel.Text = "Suche:";
		searchLabel.VerticalAlignment = VerticalAlignment.Center;
		searchLabel.CustomMinimumSize = new Vector2(60, 0);
		_lobbyFilters.AddChild(searchLabel);

		_lobbySearchField = new LineEdit();
		// UpdateLobbyList matches the typed text against each lobby's host name and game mode.
		_lobbySearchField.PlaceholderText = "Lobby-Name oder Host...";
		_lobbySearchField.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_lobbyFilters.AddChild(_lobbySearchField);

		_refreshLobbiesButton = new Button();
		_refreshLobbiesButton.Text = "🔄 Aktualisieren";
		_refreshLobbiesButton.CustomMinimumSize = new Vector2(120, 0);
		_lobbyFilters.AddChild(_refreshLobbiesButton);

		// Lobby list
		_lobbyListContainer = new ScrollContainer();
		_lobbyListContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
		_lobbyBrowserContainer.AddChild(_lobbyListContainer);

		_lobbyList = new VBoxContainer();
		// UpdateLobbyList rebuilds these rows from scratch on every list update and every search
		// change.
		_lobbyListContainer.AddChild(_lobbyList);
	}

	private void CreateCreateLobbyTab()
	{
		_createLobbyTab = new Control();
		_createLobbyTab.Name = "Lobby erstellen";
		_tabContainer.AddChild(_createLobbyTab);

		var centerContainer = new CenterContainer();
		centerContainer.SetFullRect();
		_createLobbyTab.AddChild(centerContainer);

		_createLobbyContainer = new VBoxContainer();
		_createLobbyContainer.CustomMinimumSize = new Vector2(400, 0);
		centerContainer.AddChild(_createLobbyContainer);

		// Title
		var titleLabel = new Label();
		titleLabel.Text = "Neue Lobby erstellen";
		titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
		titleLabel.LabelSettings = new LabelSettings { FontSize = 18 };
		_createLobbyContainer.AddChild(titleLabel);

		// Spacer
		var spacer1 = new Control();
		spacer1.CustomMinimumSize = new Vector2(0, 20);
		_createLobbyContainer.AddChild(spacer1);

		// Lobby Name
		var nameLabel = new Label();
		nameLabel.Text = "Lobby-Name:";
		_createLobbyContainer.AddChild(nameLabel);

		_lobbyNameField = new LineEdit();
		_lobbyNameField.PlaceholderText = "Meine Lobby";
		_createLobbyContainer.AddChild(_lobbyNameField);

		// Lobby Type
		var typeLabel = new Label();
		typeLabel.Text = "Sichtbarkeit:";
		_createLobbyContainer.AddChild(typeLabel);

		// OnCreateLobbyPressed maps these indices, in this order, to Public, FriendsOnly and
		// Private.
		_lobbyTypeSelect = new OptionButton();
		_lobbyTypeSelect.AddItem("Öffentlich");
		_lobbyTypeSelect.AddItem("Nur Freunde");
		_lobbyTypeSelect.AddItem("Privat");
		_createLobbyContainer.AddChild(_lobbyTypeSelect);

		// Max Players
		var playersLabel = new Label();
		playersLabel.Text = "Maximale Spieler:";
		_createLobbyContainer.AddChild(playersLabel);

		// OnCreateLobbyPressed turns indices 0, 1 and 2 into player limits of 2, 4 and 8.
		_maxPlayersSelect = new OptionButton();
		_maxPlayersSelect.AddItem("2 Spieler");
		_maxPlayersSelect.AddItem("4 Spieler (Tournament)");
		_maxPlayersSelect.AddItem("8 Spieler (Tournament)");
		_createLobbyContainer.AddChild(_maxPlayersSelect);

		// Game Mode
		var modeLabel = new Label();
		modeLabel.Text = "Spielmodus:";
		_createLobbyContainer.AddChild(modeLabel);

		// Same four entries in the same order as the quick-match selector, so both use
		// OnGameModeSelected's index mapping.
		_lobbyGameModeSelect = new OptionButton();
		_lobbyGameModeSelect.AddItem("Direct Fight (Top vs Bottom)");
		_lobbyGameModeSelect.AddItem("Direct Fight (Dual Field)");
		_lobbyGameModeSelect.AddItem("Marathon Race");
		_lobbyGameModeSelect.AddItem("Sprint Race");
		_createLobbyContainer.AddChild(_lobbyGameModeSelect);

		// Private checkbox
		_privateCheckbox = new CheckBox();
		_privateCheckbox.Text = "Passwort-geschützt";
		_createLobbyContainer.AddChild(_privateCheckbox);

		// Spacer
		var spacer2 = new Control();
		spacer2.CustomMinimumSize = new Vector2(0, 20);
		_createLobbyContainer.AddChild(spacer2);

		// Create button
		_createLobbyButton = new Button();
		_createLobbyButton.Text = "🏠 Lobby erstellen";
		_createLobbyButton.CustomMinimumSize = new Vector2(0, 40);
		_createLobbyContainer.AddChild(_createLobbyButton);
	}

	private void CreateCurrentLobbyTab()
	{
		_currentLobbyTab = new Control();
		_currentLobbyTab.Name = "Aktuelle Lobby";
		_tabContainer.AddChild(_currentLobbyTab);

		_currentLobbyContainer = new VBoxContainer();
		_currentLobbyContainer.SetFullRect();
		_currentLobbyTab.AddChild(_currentLobbyContainer);

		// Lobby info
		_lobbyInfoLabel = new Label();
		_lobbyInfoLabel.Text = "Lobby Information";
		_lobbyInfoLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_lobbyInfoLabel.LabelSettings = new LabelSettings { FontSize = 16 };
		_currentLobbyContainer.AddChild(_lobbyInfoLabel);

		// Separator
		var separator = new HSeparator();
		_currentLobbyContainer.AddChild(separator);

		// Player list and chat split
		var splitContainer = new HSplitContainer();
		splitContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
		// The divider starts 300 pixels from the left, and the player panel stays at least 250
		// pixels wide.
		splitContainer.SplitOffset = 300;
		_currentLobbyContainer.AddChild(splitContainer);

		// Left: Player List
		var playerPanel = new VBoxContainer();
		playerPanel.CustomMinimumSize = new Vector2(250, 0);
		splitContainer.AddChild(playerPanel);

		var playerLabel = new Label();
		playerLabel.Text = "Spieler in der Lobby";
		playerLabel.HorizontalAlignment = HorizontalAlignment.Center;
		playerPanel.AddChild(playerLabel);

		_playerListContainer = new ScrollContainer();
		_playerListContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
		playerPanel.AddChild(_playerListContainer);

		_playerList = new VBoxContainer();
		_playerListContainer.AddChild(_playerList);

		// Right: Chat
		_chatContainer = new VBoxContainer();
		splitContainer.AddChild(_chatContainer);

		var chatLabel = new Label();
		chatLabel.Text = "Lobby Chat";
		chatLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_chatContainer.AddChild(chatLabel);

		_chatScrollContainer = new ScrollContainer();
		_chatScrollContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
		_chatContainer.AddChild(_chatScrollContainer);

		_chatMessages = new VBoxContainer();
		_chatScrollContainer.AddChild(_chatMessages);

		_chatInputContainer = new HBoxContainer();
		_chatInputContainer.CustomMinimumSize = new Vector2(0, 35);
		_chatContainer.AddChild(_chatInputContainer);

		_chatInput = new LineEdit();
		_chatInput.PlaceholderText = "Nachricht eingeben...";
		_chatInput.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_chatInputContainer.AddChild(_chatInput);

		_chatSendButton = new Button();
		_chatSendButton.Text = "Senden";
		_chatSendButton.CustomMinimumSize = new Vector2(80, 0);
		_chatInputContainer.AddChild(_chatSendButton);

		// Bottom controls
		var separator2 = new HSeparator();
		_currentLobbyContainer.AddChild(separator2);

		_lobbyControls = new HBoxContainer();
		_lobbyControls.CustomMinimumSize = new Vector2(0, 50);
		_currentLobbyContainer.AddChild(_lobbyControls);

		_startGameButton = new Button();
		_startGameButton.Text = "🎮 Spiel starten";
		_startGameButton.CustomMinimumSize = new Vector2(150, 0);
		// UpdateLobbyInfo sets this again each time it runs, based on host status and player
		// count.
		_startGameButton.Disabled = true; // Only enabled for host
		_lobbyControls.AddChild(_startGameButton);

		var spacer = new Control();
		spacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_lobbyControls.AddChild(spacer);

		_leaveLobbyButton = new Button();
		_leaveLobbyButton.Text = "🚪 Lobby verlassen";
		_leaveLobbyButton.CustomMinimumSize = new Vector2(150, 0);
		_lobbyControls.AddChild(_leaveLobbyButton);
	}

	private void CreateSettingsTab()
	{
		_settingsTab = new Control();
		_settingsTab.Name = "Steam Einstellungen";
		_tabContainer.AddChild(_settingsTab);

		var centerContainer = new CenterContainer();
		centerContainer.SetFullRect();
		_settingsTab.AddChild(centerContainer);

		_steamSettingsContainer = new VBoxContainer();
		_steamSettingsContainer.CustomMinimumSize = new Vector2(400, 0);
		centerContainer.AddChild(_steamSettingsContainer);

		var titleLabel = new Label();
		titleLabel.Text = "Steam Status & Einstellungen";
		titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
		titleLabel.LabelSettings = new LabelSettings { FontSize = 18 };
		_steamSettingsContainer.AddChild(titleLabel);

		var spacer = new Control();
		spacer.CustomMinimumSize = new Vector2(0, 20);
		_steamSettingsContainer.AddChild(spacer);

		_playerInfoLabel = new Label();
		_playerInfoLabel.Text = "Spieler-Informationen laden...";
		_steamSettingsContainer.AddChild(_playerInfoLabel);

		var spacer2 = new Control();
		spacer2.CustomMinimumSize = new Vector2(0, 20);
		_steamSettingsContainer.AddChild(spacer2);

		_autoJoinCheckbox = new CheckBox();
		_autoJoinCheckbox.Text = "Automatisch passende Lobbies beitreten";
		_steamSettingsContainer.AddChild(_autoJoinCheckbox);

		_friendsOnlyCheckbox = new CheckBox();
		_friendsOnlyCheckbox.Text = "Nur Freunde-Lobbies anzeigen";
		_steamSettingsContainer.AddChild(_friendsOnlyCheckbox);
	}

	private void CreateBottomControls()
	{
		_bottomControls = new HBoxContainer();
		_bottomControls.CustomMinimumSize = new Vector2(0, 50);
		_mainContainer.AddChild(_bottomControls);

		var spacer = new Control();
		spacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_bottomControls.AddChild(spacer);

		_backButton = new Button();
		_bottomControls.AddChild(_backButton);

		// Nutzt das zentrale Theme: MenuTheme.cs
		MenuTheme.StandardizeBackButton(this, _backButton);
	}

	private void ConnectSignals()
	{
		// Manager events are connected only when the manager exists, but the button wiring below
		// always runs, so CreateUI must already have filled these fields.
		if (_steamManager != null)
		{
			_steamManager.SteamInitialized += OnSteamInitialized;
			_steamManager.LobbyCreated += OnLobbyCreated;
			_steamManager.LobbyJoined += OnLobbyJoined;
			_steamManager.LobbyLeft += OnLobbyLeft;
			_steamManager.LobbyListReceived += OnLobbyListReceived;
			_steamManager.PlayerJoinedLobby += OnPlayerJoinedLobby;
			_steamManager.PlayerLeftLobby += OnPlayerLeftLobby;
			_steamManager.LobbyChatMessage += OnLobbyChatMessage;
		}

		// Quick Match
		_quickMatchButton.Pressed += OnQuickMatchPressed;
		_gameModeSelect.ItemSelected += OnGameModeSelected;

		// Browse Lobbies
		_refreshLobbiesButton.Pressed += OnRefreshLobbiesPressed;
		_lobbySearchField.TextChanged += OnSearchTextChanged;

		// Create Lobby
		_createLobbyButton.Pressed += OnCreateLobbyPressed;

		// Current Lobby
		_chatSendButton.Pressed += OnSendChatMessage;
		// Pressing Enter in the chat field sends the same way as the button. The submitted text
		// argument is ignored because OnSendChatMessage reads the field itself.
		_chatInput.TextSubmitted += (_) => OnSendChatMessage();
		_startGameButton.Pressed += OnStartGamePressed;
		_leaveLobbyButton.Pressed += OnLeaveLobbyPressed;

		// Bottom
		_backButton.Pressed += OnBackPressed;
	}

	private void UpdateSteamStatus()
	{
		if (_steamManager == null) return;

		// Maps each manager status to a German label; Ready also shows the player's name, and any
		// unlisted value falls back to the unknown text.
		var statusText = _steamManager.Status switch
		{
			SteamStatus.NotInitialized => "Steam: Nicht initialisiert",
			SteamStatus.Initializing => "Steam: Initialisierung...",
			SteamStatus.Ready => $"Steam: Online ({_steamManager.PlayerName})",
			SteamStatus.Failed => "Steam: Fehler",
			SteamStatus.Offline => "Steam: Offline-Modus",
			_ => "Steam: Unbekannt"
		};

		_steamStatusLabel.Text = statusText;
		// The colour follows IsOnline rather than Status, so every state that is not online shows
		// orange, including Initializing.
		_steamStatusLabel.Modulate = _steamManager.IsOnline ? Colors.Green : Colors.Orange;

		// Player details are filled only once the manager reports initialization; until then the
		// placeholder loading text stays.
		if (_steamManager.IsInitialized)
		{
			_playerInfoLabel.Text = $"Spieler: {_steamManager.PlayerName}\n" +
									$"Steam ID: {_steamManager.SteamId}\n" +
									$"Status: {(_steamManager.IsOnline ? "Online" : "Offline")}";
		}

		// Enable/disable controls based on Steam status
		bool steamAvailable = _steamManager.IsOnline;
		// Quick match, refresh and create all need an online manager. Their handlers check
		// IsOnline again, so a press while offline does nothing.
		_quickMatchButton.Disabled = !steamAvailable;
		_refreshLobbiesButton.Disabled = !steamAvailable;
		_createLobbyButton.Disabled = !steamAvailable;

		// The offline notice is written only here; a later quick-match or lobby status message
		// replaces it.
		if (!steamAvailable)
		{
			_quickMatchStatus.Text = "Steam nicht verfügbar - Offline-Modus";
			_quickMatchStatus.Modulate = Colors.Orange;
		}
	}

	/// <summary>
	/// Handler for the manager's SteamInitialized event: refreshes the status display and, on
	/// success while online, requests the first lobby list.
	/// </summary>
	private void OnSteamInitialized(bool success)
	{
		UpdateSteamStatus();
		if (success && _steamManager.IsOnline)
		{
			_steamManager.RefreshLobbyList();
		}
	}

	private void OnQuickMatchPressed()
	{
		// The selector is read now instead of relying on ItemSelected, so the mode is correct even
		// if the user never changed the default entry.
		if (!_steamManager.IsOnline) return;

		OnGameModeSelected(_gameModeSelect.Selected);
		_quickMatchStatus.Text = "Suche nach verfügbaren Spielen...";
		_quickMatchStatus.Modulate = Colors.Yellow;

		// Suche nach verfügbaren Lobbies
		_steamManager.RefreshLobbyList();

		// Warte kurz auf Lobby-Liste, dann trete der besten bei
		GetTree().CreateTimer(2.0).Timeout += () =>
		{
			// Runs two seconds after the refresh request, using whatever _availableLobbies holds
			// by then. A candidate must have a free slot and a GameMode string equal to the
			// selected enum's ToString, the same form OnLobbyCreated stores under game_mode.
			var candidates = _availableLobbies
				.Where(l => l.PlayerCount < l.MaxPlayers && l.GameMode == _selectedGameMode.ToString())
				.ToList();
			// With no match, a public two-player lobby is created instead. Its game_mode comes
			// from _selectedGameMode, already set above, when OnLobbyCreated fires.
			if (candidates.Count > 0)
			{
				// The lowest ping wins: with open lobbies at 80, 40 and 120 ms, the 40 ms one is
				// joined.
				var bestLobby = candidates.OrderBy(l => l.Ping).First();
				_steamManager.JoinLobby(bestLobby.LobbyId);
			}
			else
			{
				// Keine Lobbies gefunden - erstelle neue
				_steamManager.CreateLobby(SteamLobbyType.Public, 2);
			}
		};
	}

	/// <summary>
	/// Takes a long because OptionButton.ItemSelected passes the index as a long. Any index outside
	/// 0 to 3, such as -1 for no selection, falls back to DirectFight1.
	/// </summary>
	private void OnGameModeSelected(long index)
	{
		_selectedGameMode = index switch
		{
			0 => GameMode.DirectFight1,
			1 => GameMode.DirectFight2,
			2 => GameMode.Marathon,
			3 => GameMode.Sprint,
			_ => GameMode.DirectFight1
		};
	}

	private void OnRefreshLobbiesPressed()
	{
		if (_steamManager.IsOnline)
		{
			_steamManager.RefreshLobbyList();
		}
	}

	private void OnSearchTextChanged(string newText)
	{
		// Lower-cased once here so the filter ignores case: typing Spr matches a mode named
		// Sprint.
		_searchFilter = newText.ToLower();
		UpdateLobbyList();
	}

	private void OnCreateLobbyPressed()
	{
		// Returns before reading any selector while offline. An unexpected index falls back to
		// Public and to 2 players.
		if (!_steamManager.IsOnline) return;

		// Bestimme Lobby-Typ
		SteamLobbyType lobbyType = _lobbyTypeSelect.Selected switch
		{
			0 => SteamLobbyType.Public,
			1 => SteamLobbyType.FriendsOnly,
			2 => SteamLobbyType.Private,
			_ => SteamLobbyType.Public
		};

		// Bestimme Max Spieler
		int maxPlayers = _maxPlayersSelect.Selected switch
		{
			0 => 2,
			1 => 4,
			2 => 8,
			_ => 2
		};

		// Sets _selectedGameMode before creating the lobby, so OnLobbyCreated writes the mode
		// chosen on this tab rather than the one left from quick match.
		OnGameModeSelected(_lobbyGameModeSelect.Selected);

		// Erstelle Steam-Lobby
		_steamManager.CreateLobby(lobbyType, maxPlayers);
	}

	/// <summary>
	/// Runs for lobbies this client created, from either the create tab or quick match, and opens
	/// the current-lobby tab by its index 3.
	/// </summary>
	private void OnLobbyCreated(ulong lobbyId)
	{
		_isInLobby = true;
		_tabContainer.CurrentTab = 3; // Switch to "Aktuelle Lobby" tab
		UpdateLobbyInfo();
		UpdatePlayerList();

		// Setze Lobby-Daten
		string lobbyName = string.IsNullOrEmpty(_lobbyNameField.Text) ? "DuoFall Lobby" : _lobbyNameField.Text;
		_steamManager.SetLobbyData("name", lobbyName);
		_steamManager.SetLobbyData("game_mode", _selectedGameMode.ToString());
		_steamManager.SetLobbyData("version", "1.5");

		AddChatMessage("System", "Lobby erfolgreich erstellt!", Colors.Green);
	}

	/// <summary>
	/// Does the same tab switch and refresh as OnLobbyCreated, but writes no lobby data and reports
	/// the join on the quick-match tab.
	/// </summary>
	private void OnLobbyJoined(ulong lobbyId)
	{
		_isInLobby = true;
		_tabContainer.CurrentTab = 3; // Switch to "Aktuelle Lobby" tab
		UpdateLobbyInfo();
		UpdatePlayerList();

		_quickMatchStatus.Text = "Lobby beigetreten!";
		_quickMatchStatus.Modulate = Colors.Green;

		AddChatMessage("System", "Lobby beigetreten!", Colors.Green);
	}

	/// <summary>
	/// Returns to the quick-match tab (index 0) and queues every player row and chat line for
	/// deletion, so the next lobby starts with empty lists.
	/// </summary>
	private void OnLobbyLeft(ulong lobbyId)
	{
		_isInLobby = false;
		_tabContainer.CurrentTab = 0; // Switch back to Quick Match

		_quickMatchStatus.Text = "Lobby verlassen";
		_quickMatchStatus.Modulate = Colors.White;

		// Clear lobby display
		foreach (var child in _playerList.GetChildren())
		{
			child.QueueFree();
		}

		foreach (var child in _chatMessages.GetChildren())
		{
			child.QueueFree();
		}
	}

	private void OnLobbyListReceived()
	{
		// Takes the manager's list as it is, then rebuilds the browser with the current search
		// filter applied.
		_availableLobbies = _steamManager.AvailableLobbies;
		UpdateLobbyList();
	}

	/// <summary>
	/// Refreshes the player list, the info label and the start button, so the host's start button
	/// can become enabled once a second player arrives.
	/// </summary>
	private void OnPlayerJoinedLobby(ulong steamId, string playerName)
	{
		UpdatePlayerList();
		UpdateLobbyInfo();
		AddChatMessage("System", $"{playerName} ist der Lobby beigetreten", Colors.Cyan);
	}

	private void OnPlayerLeftLobby(ulong steamId, string playerName)
	{
		UpdatePlayerList();
		AddChatMessage("System", $"{playerName} hat die Lobby verlassen", Colors.Orange);
	}

	/// <summary>
	/// The sender name comes from the manager. Messages from this client's own Steam ID are light
	/// blue and all others are white.
	/// </summary>
	private void OnLobbyChatMessage(ulong steamId, string message)
	{
		string senderName = _steamManager.GetPlayerName(steamId);
		Color messageColor = steamId == _steamManager.SteamId ? Colors.LightBlue : Colors.White;
		AddChatMessage(senderName, message, messageColor);
	}

	/// <summary>
	/// Trims the input and drops blank text, or any send while not in a lobby. The field is cleared
	/// after sending, and this method does not add the text to the chat itself.
	/// </summary>
	private void OnSendChatMessage()
	{
		string message = _chatInput.Text.Trim();
		if (string.IsNullOrEmpty(message) || !_isInLobby) return;

		_steamManager.SendLobbyMessage(message);
		_chatInput.Text = "";
	}

	private void OnStartGamePressed()
	{
		// Checks host status again even though the button is disabled for non-hosts, so only the
		// host sets the state and emits the signal from here.
		if (!_steamManager.IsHost()) return;

		// The lobby state is set before the signal is emitted, so listeners run after in_game has
		// been requested.
		_steamManager.SetLobbyData("state", "in_game");
		AddChatMessage("System", "Spiel wird gestartet...", Colors.Yellow);

		EmitSignal(SignalName.GameStartRequested);
	}

	private void OnLeaveLobbyPressed()
	{
		_steamManager.LeaveLobby();
	}

	/// <summary>
	/// Asks to leave any current lobby before emitting BackToMain.
	/// </summary>
	private void OnBackPressed()
	{
		if (_isInLobby)
		{
			_steamManager.LeaveLobby();
		}
		EmitSignal(SignalName.BackToMain);
	}

	/// <summary>
	/// Rebuilds the browser from _availableLobbies. Old rows are queued for deletion, lobbies are
	/// filtered by substring on host name or game mode, and rows are added in ascending ping order.
	/// </summary>
	private void UpdateLobbyList()
	{
		// Clear existing items
		foreach (var child in _lobbyList.GetChildren())
		{
			child.QueueFree();
		}

		// Filter lobbies based on search
		var filteredLobbies = _availableLobbies;
		if (!string.IsNullOrEmpty(_searchFilter))
		{
			filteredLobbies = _availableLobbies.Where(l =>
				l.HostName.ToLower().Contains(_searchFilter) ||
				l.GameMode.ToLower().Contains(_searchFilter)
			).ToList();
		}

		// Add lobby items
		foreach (var lobby in filteredLobbies.OrderBy(l => l.Ping))
		{
			var lobbyItem = CreateLobbyItem(lobby);
			_lobbyList.AddChild(lobbyItem);
		}

		// Show "no lobbies" message if empty
		if (filteredLobbies.Count == 0)
		{
			// The empty message tells apart two cases: no lobbies at all, or lobbies that exist
			// but none of them match the search.
			var noLobbiesLabel = new Label();
			noLobbiesLabel.Text = _availableLobbies.Count == 0
				? "Keine Lobbies verfügbar"
				: "Keine Lobbies gefunden";
			noLobbiesLabel.HorizontalAlignment = HorizontalAlignment.Center;
			noLobbiesLabel.Modulate = Colors.Gray;
			_lobbyList.AddChild(noLobbiesLabel);
		}
	}

	/// <summary>
	/// Builds one browser row. The join lambda captures this lobby's ID, and the button is disabled
	/// when the lobby is full, for example at 2/2 players.
	/// </summary>
	private Control CreateLobbyItem(SteamLobbyInfo lobby)
	{
		var lobbyPanel = new MarginContainer();
		// Five pixels on each side and two above and below keep neighbouring rows apart.
		lobbyPanel.AddThemeConstantOverride("margin_left", 5);
		lobbyPanel.AddThemeConstantOverride("margin_right", 5);
		lobbyPanel.AddThemeConstantOverride("margin_top", 2);
		lobbyPanel.AddThemeConstantOverride("margin_bottom", 2);

		var panel = new Panel();
		lobbyPanel.AddChild(panel);

		var container = new HBoxContainer();
		container.AddThemeConstantOverride("separation", 10);
		panel.AddChild(container);

		// Lobby info
		var infoContainer = new VBoxContainer();
		infoContainer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		container.AddChild(infoContainer);

		var nameLabel = new Label();
		nameLabel.Text = $"🏠 {lobby.HostName}";
		nameLabel.LabelSettings = new LabelSettings { FontSize = 14 };
		infoContainer.AddChild(nameLabel);

		var detailsLabel = new Label();
		detailsLabel.Text = $"{lobby.GameMode} • {lobby.PlayerCount}/{lobby.MaxPlayers} Spieler • {lobby.Ping}ms";
		detailsLabel.Modulate = Colors.LightGray;
		detailsLabel.LabelSettings = new LabelSettings { FontSize = 11 };
		infoContainer.AddChild(detailsLabel);

		// Join button
		var joinContainer = new HBoxContainer();
		container.AddChild(joinContainer);

		// Private lobbies only get a lock icon; joining still goes through the same JoinLobby
		// call.
		if (lobby.IsPrivate)
		{
			var privateLabel = new Label();
			privateLabel.Text = "🔒";
			joinContainer.AddChild(privateLabel);
		}

		var joinButton = new Button();
		joinButton.Text = "Beitreten";
		joinButton.CustomMinimumSize = new Vector2(80, 30);
		joinButton.Disabled = lobby.PlayerCount >= lobby.MaxPlayers;
		joinButton.Pressed += () => _steamManager.JoinLobby(lobby.LobbyId);
		joinContainer.AddChild(joinButton);

		return lobbyPanel;
	}

	/// <summary>
	/// Shows Keine Lobby unless this client is flagged as in a lobby with a nonzero ID. Otherwise
	/// it reads name, mode and max_players from lobby data and the player count from the manager.
	/// </summary>
	private void UpdateLobbyInfo()
	{
		if (!_isInLobby || _steamManager.CurrentLobbyId == 0)
		{
			_lobbyInfoLabel.Text = "Keine Lobby";
			return;
		}

		var lobbyName = _steamManager.GetLobbyData("name");
		var gameMode = _steamManager.GetLobbyData("game_mode");
		var playerCount = _steamManager.GetPlayerCount();
		var maxPlayers = _steamManager.GetLobbyData("max_players");

		_lobbyInfoLabel.Text = $"🏠 {lobbyName}\n" +
							  $"Modus: {gameMode} • Spieler: {playerCount}/{maxPlayers}";

		// Starting needs both host rights and at least two players: at 1/2 the button stays
		// disabled, and at 2/2 the host can press it.
		_startGameButton.Disabled = !_steamManager.IsHost() || playerCount < 2;
	}

	/// <summary>
	/// Rows are cleared before the in-lobby check, so calling this after leaving a lobby empties
	/// the list.
	/// </summary>
	private void UpdatePlayerList()
	{
		foreach (var child in _playerList.GetChildren())
		{
			child.QueueFree();
		}

		if (!_isInLobby) return;

		var players = _steamManager.GetLobbyPlayerList();
		foreach (var player in players)
		{
			var playerItem = CreatePlayerItem(player);
			_playerList.AddChild(playerItem);
		}
	}

	/// <summary>
	/// One row per player: the name fills the width, a crown marks the host, and a tick or an
	/// hourglass shows IsReady.
	/// </summary>
	private Control CreatePlayerItem(SteamPlayerInfo player)
	{
		var container = new HBoxContainer();
		container.CustomMinimumSize = new Vector2(0, 30);

		var nameLabel = new Label();
		nameLabel.Text = player.PlayerName;
		nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		nameLabel.VerticalAlignment = VerticalAlignment.Center;
		container.AddChild(nameLabel);

		if (player.IsHost)
		{
			var hostLabel = new Label();
			hostLabel.Text = "👑";
			hostLabel.VerticalAlignment = VerticalAlignment.Center;
			container.AddChild(hostLabel);
		}

		var statusLabel = new Label();
		statusLabel.Text = player.IsReady ? "✅" : "⏳";
		statusLabel.VerticalAlignment = VerticalAlignment.Center;
		container.AddChild(statusLabel);

		return container;
	}

	/// <summary>
	/// Appends one line stamped with the local time as HH:mm. Sender and message are escaped before
	/// going inside the BBCode colour tags, so brackets in user text show literally instead of
	/// forming tags.
	/// </summary>
	private void AddChatMessage(string sender, string message, Color color)
	{
		string timestamp = DateTime.Now.ToString("HH:mm");

		var messageLabel = new RichTextLabel();
		messageLabel.CustomMinimumSize = new Vector2(0, 20);
		messageLabel.BbcodeEnabled = true;
		messageLabel.FitContent = true;
		messageLabel.Text = $"[color=gray][{timestamp}][/color] [color={color.ToHtml()}]{EscapeBbcode(sender)}:[/color] {EscapeBbcode(message)}";

		// Scrolling is deferred so it runs after the new label is in place and the scrollbar range
		// can grow. CallDeferred finds the method by name, and nameof keeps that name in step with
		// renames.
		_chatMessages.AddChild(messageLabel);

		// Auto-scroll to bottom
		CallDeferred(nameof(ScrollChatToBottom));

		// Limit chat history
		if (_chatMessages.GetChildCount() > 100)
		{
			// Once the count passes 100, the oldest line is queued for deletion, which keeps the
			// history near that length.
			_chatMessages.GetChild(0).QueueFree();
		}
	}

	/// <summary>
	/// Replaces each [ with Godot's [lb] tag, which renders as a literal bracket: [b]hi becomes
	/// [lb]b]hi. A null input gives an empty string.
	/// </summary>
	private static string EscapeBbcode(string text)
	{
		return text?.Replace("[", "[lb]") ?? string.Empty;
	}

	private void ScrollChatToBottom()
	{
		// Setting ScrollVertical to the bar's maximum keeps the newest message in view; Godot
		// clamps the value to the range that can actually scroll.
		_chatScrollContainer.ScrollVertical = (int)_chatScrollContainer.GetVScrollBar().MaxValue;
	}
}
