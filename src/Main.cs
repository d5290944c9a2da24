/*
 * Serves as the root node of the game. On entering the tree it copies save data from a legacy
 * user-data folder. In _Ready it creates its managers and services as named children, builds the
 * menu and game screens as hidden children, wires their signals to local handlers and shows the
 * main menu. Screens are switched by the Show methods, which set the Visible flag of the panel
 * fields; the ones that open a playing field also decide which InputManager instances are active.
 * Esc, the gamepad pause key and a lost controller share one pause path on the single-player
 * GameManager, and dialogs built in code handle the first-run tutorial question, the welcome
 * questions and leaving a live match. A command-line switch starts a replay verification that
 * quits the app when it is done.
 */
using System;
using Godot;
using DuoBlock2.Scripts;

public partial class Main : Node
{
    // Menu references
    private MainMenu _mainMenu;
    /// <summary>
    /// The panel fields below are assigned in CreateScenes and are read without null checks by most
    /// Show methods, so no Show method may run before CreateScenes has finished.
    /// </summary>
    private LocalMultiplayerMenu _localMultiplayerMenu;
    /// <summary>
    /// Built in code rather than from a scene; its own InputManager instances are switched on by
    /// ShowLocalSplitScreen and switched off by reference in ShowHotSeatManager.
    /// </summary>
    private LocalSplitScreenManager _localSplitScreenManager;
    private LocalLeaderboardMenu _localLeaderboardMenu;
    private UserStatisticsMenu _userStatisticsMenu;
    private HotSeatMenu _hotSeatMenu;
    /// <summary>
    /// Built in code; its single InputManager is reached through GetInputManager and is activated
    /// only in ShowHotSeatManager.
    /// </summary>
    private HotSeatManager _hotSeatManager;
    private TournamentSetupMenu _tournamentSetupMenu;
    private TournamentManager _tournamentManager;
    /// <summary>
    /// Created in _Ready, long before CreateScenes; CreateAchievementManager only subscribes to its
    /// signals, so that order must be kept.
    /// </summary>
    private AchievementManager _achievementManager;
    private AchievementMenu _achievementMenu;
    private SteamManager _steamManager;
    private SteamMultiplayerMenu _steamMultiplayerMenu;
    private SteamAchievementIntegration _steamAchievementIntegration;
    private BackendManager _backendManager;
    private ProfileManager _profileManager;
    private ProfileMenu _profileMenu;
    /// <summary>
    /// A plain Control instantiated from a scene and added as a child named GameScene, which makes
    /// the paths GameScene/PauseMenu and GameScene/GameRenderer used throughout this class resolve.
    /// </summary>
    private Control _gameScene;
    private SettingsMenu _settingsMenu;
    /// <summary>
    /// Added as the first child in _Ready, before the core systems and every screen.
    /// </summary>
    private ResponsiveLayoutManager _responsiveLayoutManager;
    
    // Core systems
    private GameManager _gameManager;
    /// <summary>
    /// The single-player InputManager; it and _gameManager get references to each other in _Ready,
    /// and ShowGameScene switches it back on after all other input managers have been turned off.
    /// </summary>
    private InputManager _inputManager;
    private MultiplayerManager _multiplayerManager;
    /// <summary>
    /// Its Language and UiScale are read during _Ready, so the node must be created before
    /// Localization.Initialize and ApplyUiScale run.
    /// </summary>
    private Settings _settings;
    /// <summary>
    /// Stays null when the cursor scene cannot be loaded or instantiated; the game then keeps the
    /// system cursor.
    /// </summary>
    private TetromnioCursor _tetromnioCursor;
    
    // Versionsmarke und Alpha-Laufzeit
    public const string Version = "0.1.23-alpha";
    public const string BuildDateUtc = "2026-07-17";
    public const int AlphaExpiryDays = 60;
    /// <summary>Effektive UI-Skalierung, gesetzt von ApplyUiScale.</summary>
    public static float EffectiveUiScale { get; private set; } = 1.0f;
    // CLI-Verify-Modus
    private bool _cliVerifyMode = false;
    // Replay-Player
    private ReplayPlayerV2 _replayPlayerV2;
    // Entprellung der Esc-Pause
    private ulong _lastPauseToggleMs;
    // Settings
    private bool _bankBlocksEnabled = false;
    /// <summary>
    /// These five flags hold what the toggle methods last pushed to the GameManager; they start
    /// false, and ActivateEnhancementSystems switches systems off without writing to them.
    /// </summary>
    private bool _agingEnabled = false;
    private bool _elementalEnabled = false;
    private bool _fusionEnabled = false;
    private bool _zigguratEnabled = false;

    /// <summary>
    /// _EnterTree runs before this node's _Ready, so the copy finishes before any manager created
    /// there reads from the user data directory.
    /// </summary>
    public override void _EnterTree()
    {
        MigrateLegacyUserData(); // zuerst: Spielstand liegt vor jedem Laden an alter Stelle
    }

    private static void MigrateLegacyUserData()
    {
        // The whole migration sits in one try block, so any I/O error is only logged and startup
        // continues with whatever the current folder already holds.
        try
        {
            string current = OS.GetUserDataDir(); // .../DuoFall
            // Trailing separators are trimmed first; otherwise GetDirectoryName of a path ending
            // in a slash would return the folder itself instead of its parent.
            string parent = System.IO.Path.GetDirectoryName(current.TrimEnd('/', '\\'));
            if (string.IsNullOrEmpty(parent)) return;
            // The legacy folder is looked for as a sibling of the current user data folder, under
            // the same parent.
            string legacy = System.IO.Path.Combine(parent, "DuoBlock2");
            if (!System.IO.Directory.Exists(legacy)) return; // frische Installation
            // Makes sure the target exists before the marker is checked and files are copied into
            // it; CreateDirectory does nothing when the folder is already there.
            System.IO.Directory.CreateDirectory(current);
            string marker = System.IO.Path.Combine(current, "migrated_from_duoblock2.txt");
            // The marker makes the migration one-shot: once written, later starts return here even
            // though the legacy folder is still present.
            if (System.IO.File.Exists(marker)) return; // schon migriert
            // The top-level logs folder is left out, and files that already exist in the current
            // folder are never replaced, so data saved under the new location wins over the legacy
            // copies.
            CopyDirNoOverwrite(legacy, current, "logs");
            // The marker is written only after the copy has returned without throwing, so a copy
            // that failed part-way is tried again on the next start; files already copied are then
            // kept because of the no-overwrite rule.
            System.IO.File.WriteAllText(marker, "Spielstand am " + Time.GetDatetimeStringFromSystem()
                + " aus app_userdata/DuoBlock2 uebernommen (Kopie - das Original blieb unangetastet liegen).");
            GD.Print("📦 Spielstand-Migration: " + legacy + " -> " + current);
        }
        catch (Exception e) { GD.PrintErr("📦 Spielstand-Migration fehlgeschlagen: " + e.Message); }
    }

    private static void CopyDirNoOverwrite(string src, string dst, string skipTopLevel = null)
    {
        // Recursive copy of src into dst: each file is copied only when no file of that name
        // exists in dst, then each subfolder is copied into a same-named folder under dst.
        System.IO.Directory.CreateDirectory(dst);
        foreach (string file in System.IO.Directory.GetFiles(src))
        {
            string target = System.IO.Path.Combine(dst, System.IO.Path.GetFileName(file));
            if (!System.IO.File.Exists(target)) System.IO.File.Copy(file, target);
        }
        foreach (string dir in System.IO.Directory.GetDirectories(src))
        {
            string name = System.IO.Path.GetFileName(dir);
            // skipTopLevel applies only at the first level, because the recursive call below falls
            // back to the default null; a nested folder with the skipped name is still copied.
            if (skipTopLevel != null && name == skipTopLevel) continue;
            CopyDirNoOverwrite(dir, System.IO.Path.Combine(dst, name));
        }
    }

    public override void _Ready()
    {
        // ✅ DuoFall-Marke für Fenster + App-Icon (SVG-Tetromnio)
        GetWindow().Title = "DuoFall";
        GetWindow().MinSize = new Vector2I(960, 540); // nichts wird abgeschnitten
        // Only reads the command line, sets _cliVerifyMode and schedules a delayed replay start;
        // the timer fires 1.5 s later, by which time the rest of _Ready has built the menus and
        // the game scene that StartReplay needs.
        MaybeStartCliVerify(); // vor allem anderen
        // The pattern match skips setting the window icon when the resource cannot be loaded as a
        // Texture2D.
        if (GD.Load<Texture2D>("res://icon.svg") is Texture2D appIcon)
            DisplayServer.SetIcon(appIcon.GetImage());

        // Create responsive layout manager first
        _responsiveLayoutManager = new ResponsiveLayoutManager();
        _responsiveLayoutManager.Name = "ResponsiveLayoutManager";
        AddChild(_responsiveLayoutManager);

        // Create core systems
        _gameManager = new GameManager();
        _gameManager.Name = "GameManager";
        AddChild(_gameManager);

        _inputManager = new InputManager();
        _inputManager.Name = "InputManager";
        AddChild(_inputManager);
        // Controller am Einzelspieler-Feld weg → pausieren.
        // Verbinden setzt bewusst NICHT automatisch fort.
        _inputManager.AssignedControllerDisconnected += OnSinglePlayerControllerDisconnected;
        _inputManager.PauseRequested += OnGamepadPauseRequested;
        // Input-Kontext-Manager
        var contextManager = new InputContextManager();
        contextManager.Name = "InputContextManager";
        AddChild(contextManager);
        
        // Two-way link between input and game logic; both nodes exist at this point, and
        // ActivateEnhancementSystems just below also needs _gameManager.
        _inputManager.SetGameManager(_gameManager);
        _gameManager.SetInputManager(_inputManager);

        // Enhancement-Systeme: im Produkt bewusst deaktiviert
        ActivateEnhancementSystems(); 

        _multiplayerManager = new MultiplayerManager();
        _multiplayerManager.Name = "MultiplayerManager";
        AddChild(_multiplayerManager);

        _settings = new Settings();
        _settings.Name = "Settings";
        AddChild(_settings);
        // Sprache setzen + UI-Skalierung anwenden
        Localization.Initialize(_settings.Language);
        // ApplyUiScale reads _settings, which is why it runs only after the Settings node has been
        // created and added.
        ApplyUiScale();


        // Create community goal manager
        var communityGoalManager = new CommunityGoalManager();
        communityGoalManager.Name = "CommunityGoalManager";
        AddChild(communityGoalManager);
        
        // Konto + Live-Matches
        var accountManager = new AccountManager();
        accountManager.Name = "AccountManager";
        AddChild(accountManager);
        var liveMatchManager = new LiveMatchManager();
        liveMatchManager.Name = "LiveMatchManager";
        AddChild(liveMatchManager);
        var nakamaManager = new NakamaManager();
        nakamaManager.Name = "NakamaManager";
        AddChild(nakamaManager);
        var scoreDataManager = new ScoreDataManager();
        scoreDataManager.Name = "ScoreDataManager";
        AddChild(scoreDataManager);

        // Standort + Live-Wetter (WeatherManager findet LocationManager als Geschwister)
        var locationManager = new LocationManager();
        locationManager.Name = "LocationManager";
        AddChild(locationManager);
        var weatherManager = new WeatherManager();
        weatherManager.Name = "WeatherManager";
        AddChild(weatherManager);
        
        // Create achievement manager
        _achievementManager = new AchievementManager();
        _achievementManager.Name = "AchievementManager";
        AddChild(_achievementManager);

        // Create backend manager
        _backendManager = new BackendManager();
        _backendManager.Name = "BackendManager";
        AddChild(_backendManager);

        // Create profile manager
        _profileManager = new ProfileManager();
        _profileManager.Name = "ProfileManager";
        AddChild(_profileManager);

        // Create Steam integration systems
        _steamManager = new SteamManager();
        _steamManager.Name = "SteamManager";
        AddChild(_steamManager);

        _steamAchievementIntegration = new SteamAchievementIntegration();
        _steamAchievementIntegration.Name = "SteamAchievementIntegration";
        AddChild(_steamAchievementIntegration);

        // Create new Game Data Management System
        CallDeferred(nameof(InitializeGameDataSystem));
        
        // Create audio systems
        var musicManager = new MusicManager();
        musicManager.Name = "MusicManager";
        AddChild(musicManager);
        
        var sfxManager = new SfxManager();
        sfxManager.Name = "SfxManager";
        AddChild(sfxManager);

        // Create asset generator (creates blocks and music files)
        if (!ResourceLoader.Exists("res://assets/backgrounds/mountains/mountain_far_1.png")) // D1 2026-07-16: Bergfront statt alter set_a
        {
            var assetGenerator = new AssetGenerator();
            assetGenerator.Name = "AssetGenerator";
            AddChild(assetGenerator);
        }
        
        // Create Tetromnio cursor
        CreateTetromnioCursor();
        
        // Create scenes after managers are ready
        CreateScenes();
        
        // Show main menu initially
        ShowMainMenu();
        // Revanche nach Szenenwechsel: den vom Server gemeldeten Modus gleich starten
        if (NewRunSettings.PreselectModeId >= 0)
        {
            var preselected = (GameMode)NewRunSettings.PreselectModeId;
            // The static preselection is reset to -1 before the start, so it is consumed exactly
            // once; any negative value means nothing is preselected.
            NewRunSettings.PreselectModeId = -1;
            // Deferred so the run starts after _Ready has returned, replacing the main menu just
            // shown with the game scene.
            Callable.From(() => StartGameNow(preselected)).CallDeferred();
        }
    }
    
    private void InitializeGameDataSystem()
    {
        try
        {
            // Runs deferred from _Ready. Adds the statistics service, the result manager and the
            // leaderboard service in that order, then defers GameDataManager creation once more so
            // it only enters the tree after these three are children.
            GD.Print("🎮 Starting Game Data System initialization...");
            
            // Create user statistics service first
            var userStatisticsService = new UserStatisticsService();
            userStatisticsService.Name = "UserStatisticsService";
            AddChild(userStatisticsService);
            GD.Print("🎮 UserStatisticsService created");
            
            // Create game result manager
            var gameResultManager = new GameResultManager();
            gameResultManager.Name = "GameResultManager";
            AddChild(gameResultManager);
            GD.Print("🎮 GameResultManager created");
            
            
            // Create leaderboard service
            var leaderboardService = new LeaderboardService();
            leaderboardService.Name = "LeaderboardService";
            AddChild(leaderboardService);
            GD.Print("🎮 LeaderboardService created");
            
            // Create game data management manager deferred
            CallDeferred(nameof(CreateGameDataManager));
            
        }
        catch (Exception e)
        {
            // A throw from any step is only logged; nodes added before the throw stay in the tree,
            // and GameDataManager is then never scheduled because the CallDeferred comes last.
            GD.PrintErr($"Failed to initialize Game Data System: {e.Message}");
        }
    }
    
    private void CreateGameDataManager()
    {
        try
        {
            // Runs one deferred step after InitializeGameDataSystem, so the statistics, result and
            // leaderboard nodes are already children of this node when it is added.
            var gameDataManager = new DuoBlock2.Scripts.GameDataManager();
            gameDataManager.Name = "GameDataManager";
            AddChild(gameDataManager);
            GD.Print("🎮 Game Data Management System initialized successfully");
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to create GameDataManager: {e.Message}");
        }
    }
    
    private void CreateTetromnioCursor()
    {
        try
        {
            // When the scene is missing or its root is not a TetromnioCursor, the catch below
            // leaves _tetromnioCursor null and no cursor node is added.
            var cursorScene = GD.Load<PackedScene>("res://Scenes/UI/TetromnioCursor.tscn");
            _tetromnioCursor = cursorScene.Instantiate<TetromnioCursor>();
            _tetromnioCursor.Name = "TetromnioCursor";
            _tetromnioCursor.ZIndex = 1000; // Ensure cursor is always on top
            AddChild(_tetromnioCursor);
            GD.Print("🎮 TetromnioCursor loaded and initialized");
        }
        catch (Exception e)
        {
            GD.PrintErr($"❌ Failed to create TetromnioCursor: {e.Message}");
            GD.PrintErr("   Using default system cursor as fallback");
            _tetromnioCursor = null;
        }
    }
    
    /// <summary>
    /// Builds the screens in a fixed order as children of this node; the main menu is the only one
    /// not hidden at creation, and screens added later draw above earlier ones, so the game scene
    /// and the settings menu end up above most menus.
    /// </summary>
    private void CreateScenes()
    {
        // Create main menu from scene
        CreateMainMenu();
        
        // Create profile menu from scene
        CreateProfileMenu();
        
        // Create local multiplayer menu from scene
        CreateLocalMultiplayerMenu();
        
        // Create local split-screen manager
        CreateLocalSplitScreenManager();
        
        // Create local leaderboard menu from scene
        CreateLocalLeaderboardMenu();
        
        // Create new user statistics menu from scene
        CreateUserStatisticsMenu();
        
        // Create hot-seat menu from scene
        CreateHotSeatMenu();
        
        // Create hot-seat manager
        CreateHotSeatManager();
        
        // Create tournament setup menu from scene
        CreateTournamentSetupMenu();
        
        // Create tournament manager
        CreateTournamentManager();
        
        // Create achievement manager and menu
        CreateAchievementManager();
        // The menu is built after CreateAchievementManager has hooked up the manager's signals.
        CreateAchievementMenu();
        
        // Create Steam multiplayer menu
        CreateSteamMultiplayerMenu();
        
        // Create game view
        CreateGameScene();
        
        // Create settings menu from scene
        CreateSettingsMenu();
    }

    private void CreateMainMenu()
    {
        // Signals are connected before AddChild, so every handler is in place by the time the
        // menu's own _Ready runs.
        var mainMenuScene = GD.Load<PackedScene>("res://Scenes/Menus/MainMenu.tscn");
        _mainMenu = mainMenuScene.Instantiate<MainMenu>();
        _mainMenu.Name = "MainMenu";
        
        // Connect signals to local handlers
        _mainMenu.StartGame += OnStartGame;
        _mainMenu.TutorialRequested += StartTutorial;
        _mainMenu.ShowSettings += OnShowSettings;
        _mainMenu.ShowStats += OnShowStats;
        _mainMenu.ShowOnlineMenu += OnShowSteamMultiplayer;
        _mainMenu.ShowLocalMultiplayer += OnShowLocalMultiplayer;
        _mainMenu.ShowHotSeat += OnShowHotSeatMenu;
        _mainMenu.ShowTournamentSetup += OnShowTournamentMenu;
        _mainMenu.ShowAchievements += OnShowAchievements;
        _mainMenu.PlayReplayRequested += OnPlayReplayRequested;
        _mainMenu.VerifyReplayRequested += OnVerifyReplayRequested;
        _mainMenu.ShowProfileMenu += OnShowProfileMenu;
        _mainMenu.QuitGame += OnQuitGame;
        
        AddChild(_mainMenu);
        GD.Print("MainMenu loaded from scene");
    }

    private void CreateProfileMenu()
    {
        try
        {
            // Unlike most Create methods, a failure here is caught and leaves _profileMenu null;
            // ShowProfileMenu checks for that case before using it.
            var profileMenuScene = GD.Load<PackedScene>("res://Scenes/Menus/ProfileMenu.tscn");
            _profileMenu = profileMenuScene.Instantiate<ProfileMenu>();
            _profileMenu.Name = "ProfileMenu";
            _profileMenu.Visible = false;
            
            // Connect signals
            _profileMenu.BackToMainMenu += OnBackToMainMenuFromProfile;
            _profileMenu.ProfileUpdated += OnProfileUpdated;
            
            AddChild(_profileMenu);
            GD.Print("ProfileMenu loaded from scene");
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to create ProfileMenu: {e.Message}");
            _profileMenu = null;
        }
    }

    private void CreateLocalMultiplayerMenu()
    {
        var localMultiplayerScene = GD.Load<PackedScene>("res://Scenes/Menus/LocalMultiplayerMenu.tscn");
        _localMultiplayerMenu = localMultiplayerScene.Instantiate<LocalMultiplayerMenu>();
        _localMultiplayerMenu.Name = "LocalMultiplayerMenu";
        _localMultiplayerMenu.Visible = false;
        
        // Connect signals
        _localMultiplayerMenu.BackToMain += OnBackToMainFromLocal;
        _localMultiplayerMenu.StartLocalGame += OnStartLocalGame;
        _localMultiplayerMenu.ShowHotSeatMenu += OnShowHotSeatMenu;
        _localMultiplayerMenu.ShowTournamentMenu += OnShowTournamentMenu;
        
        AddChild(_localMultiplayerMenu);
        GD.Print("LocalMultiplayerMenu loaded from scene");
    }

    private void CreateLocalSplitScreenManager()
    {
        // Built in code rather than from a scene, like the hot-seat and tournament managers.
        _localSplitScreenManager = new LocalSplitScreenManager();
        _localSplitScreenManager.Name = "LocalSplitScreenManager";
        // Vollständig füllend, damit die Spielfelder nicht 0×0 gerendert werden.
        _localSplitScreenManager.SetFullRect();
        
        _localSplitScreenManager.Visible = false;
        
        // Connect signals
        _localSplitScreenManager.GameEnded += OnLocalGameEnded;
        _localSplitScreenManager.BackToMenu += OnBackToMainFromLocalGame;
        
        AddChild(_localSplitScreenManager);
    }

    private void CreateLocalLeaderboardMenu()
    {
        var leaderboardScene = GD.Load<PackedScene>("res://Scenes/Menus/LocalLeaderboardMenu.tscn");
        _localLeaderboardMenu = leaderboardScene.Instantiate<LocalLeaderboardMenu>();
        _localLeaderboardMenu.Name = "LocalLeaderboardMenu";
        _localLeaderboardMenu.Visible = false;
        
        // Connect signals
        _localLeaderboardMenu.BackToMain += OnBackToMainFromLeaderboard;
        
        AddChild(_localLeaderboardMenu);
        GD.Print("LocalLeaderboardMenu loaded from scene");
    }

    private void CreateUserStatisticsMenu()
    {
        var userStatsScene = GD.Load<PackedScene>("res://Scenes/Menus/UserStatisticsMenu.tscn");
        _userStatisticsMenu = userStatsScene.Instantiate<UserStatisticsMenu>();
        _userStatisticsMenu.Name = "UserStatisticsMenu";
        _userStatisticsMenu.Visible = false;
        
        // Connect signals
        _userStatisticsMenu.BackToMain += OnBackToMainFromUserStats;
        
        AddChild(_userStatisticsMenu);
        GD.Print("UserStatisticsMenu loaded from scene");
    }


    private void CreateHotSeatMenu()
    {
        var hotSeatScene = GD.Load<PackedScene>("res://Scenes/Menus/HotSeatMenu.tscn");
        _hotSeatMenu = hotSeatScene.Instantiate<HotSeatMenu>();
        _hotSeatMenu.Name = "HotSeatMenu";
        _hotSeatMenu.Visible = false;

        // Connect signals
        _hotSeatMenu.BackToMain += OnBackToMainFromHotSeat;
        _hotSeatMenu.StartHotSeatGame += OnStartHotSeatGame;

        AddChild(_hotSeatMenu);
        GD.Print("HotSeatMenu loaded from scene");
    }

    private void CreateHotSeatManager()
    {
        _hotSeatManager = new HotSeatManager();
        _hotSeatManager.Name = "HotSeatManager";
        
        // Vollständig füllend, damit die Spielfelder 1:1 rendern.
        _hotSeatManager.SetFullRect();
        
        _hotSeatManager.Visible = false;
        
        // Connect signals
        _hotSeatManager.GameEnded += OnHotSeatGameEnded;
        _hotSeatManager.BackToMenu += OnBackToMainFromHotSeatGame;
        
        AddChild(_hotSeatManager);
    }

    private void CreateTournamentSetupMenu()
    {
        var tournamentSetupScene = GD.Load<PackedScene>("res://Scenes/Menus/TournamentSetupMenu.tscn");
        _tournamentSetupMenu = tournamentSetupScene.Instantiate<TournamentSetupMenu>();
        _tournamentSetupMenu.Name = "TournamentSetupMenu";
        _tournamentSetupMenu.Visible = false;

        // Connect signals
        _tournamentSetupMenu.BackToMain += OnBackToMainFromTournamentSetup;
        _tournamentSetupMenu.StartTournament += OnStartTournament;

        AddChild(_tournamentSetupMenu);
        GD.Print("TournamentSetupMenu loaded from scene");
    }

    private void CreateTournamentManager()
    {
        _tournamentManager = new TournamentManager();
        _tournamentManager.Name = "TournamentManager";
        
        // Vollständig füllend, damit die Spielfelder 1:1 rendern.
        _tournamentManager.SetFullRect();
        
        _tournamentManager.Visible = false;
        
        // Connect signals
        _tournamentManager.MatchStarted += OnTournamentMatchStarted;
        _tournamentManager.MatchCompleted += OnTournamentMatchCompleted;
        _tournamentManager.TournamentCompleted += OnTournamentCompleted;
        _tournamentManager.BackToMenu += OnBackToMainFromTournament;
        
        AddChild(_tournamentManager);
    }

    private void CreateAchievementManager()
    {
        // Achievement manager is created earlier in _Ready
        _achievementManager.AchievementUnlocked += OnAchievementUnlocked;
        _achievementManager.AchievementProgress += OnAchievementProgress;
    }

    private void CreateAchievementMenu()
    {
        var achievementMenuScene = GD.Load<PackedScene>("res://Scenes/Menus/AchievementMenu.tscn");
        _achievementMenu = achievementMenuScene.Instantiate<AchievementMenu>();
        _achievementMenu.Name = "AchievementMenu";
        _achievementMenu.Visible = false;
        
        // Connect signals
        _achievementMenu.BackToMain += OnBackToMainFromAchievements;
        
        AddChild(_achievementMenu);
        GD.Print("AchievementMenu loaded from scene");
    }

    private void CreateSteamMultiplayerMenu()
    {
        _steamMultiplayerMenu = new SteamMultiplayerMenu();
        _steamMultiplayerMenu.Name = "SteamMultiplayerMenu";
        // Made full-rect like the other screens built in code, so it covers the window instead of
        // rendering at zero size.
        _steamMultiplayerMenu.SetFullRect();
        _steamMultiplayerMenu.Visible = false;
        
        // Connect signals
        _steamMultiplayerMenu.BackToMain += OnBackToMainFromSteamMultiplayer;
        _steamMultiplayerMenu.GameStartRequested += OnSteamMultiplayerGameStart;
        
        AddChild(_steamMultiplayerMenu);
    }

    private void CreateGameScene()
    {
        var gameSceneScene = GD.Load<PackedScene>("res://Scenes/Game/GameScene.tscn");
        _gameScene = gameSceneScene.Instantiate<Control>();
        _gameScene.Name = "GameScene";
        _gameScene.Visible = false;

        // The % paths are scene-unique names inside the game scene, so these lookups work wherever
        // the nodes sit within that scene's hierarchy.
        var gameRenderer = _gameScene.GetNode<GameRenderer>("%GameRenderer");
        // The game end handler leaves the game scene visible; the renderer's ReturnToMainMenu
        // signal is what hides it later.
        _gameManager.GameEnded += OnGameEnded;
        gameRenderer.ReturnToMainMenu += OnReturnToMainMenuFromGameOver;

        var pauseMenu = _gameScene.GetNode<PauseMenu>("%PauseMenu");
        pauseMenu.ResumeGame += OnResumeGame;
        // Settings opened from the pause menu share OnShowSettings; OnBackFromSettings then
        // returns to the game scene because the state is Playing or Paused.
        pauseMenu.ShowSettings += OnShowSettings;
        pauseMenu.BackToMainMenu += OnBackToMainMenu;

        // The touch overlay is created in code and added inside the game scene, so it shows and
        // hides together with it; its actions go to OnTouchActionTriggered.
        var touchControls = new TouchControlsOverlay();
        touchControls.Name = "TouchControls";
        touchControls.TouchActionTriggered += OnTouchActionTriggered;
        _gameScene.AddChild(touchControls);

        AddChild(_gameScene);
        GD.Print("GameScene loaded from scene");
    }

    private void CreateSettingsMenu()
    {
        var settingsMenuScene = GD.Load<PackedScene>("res://Scenes/Menus/SettingsMenu.tscn");
        _settingsMenu = settingsMenuScene.Instantiate<SettingsMenu>();
        _settingsMenu.Name = "SettingsMenu";
        _settingsMenu.Visible = false;
        _settingsMenu.BackToMain += OnBackFromSettings;
        
        AddChild(_settingsMenu);
        GD.Print("SettingsMenu loaded from scene");
    }

    // Menu navigation methods

    private void OnStartGame(GameMode mode)
    {
        // The first-run check consumes itself: MarkFirstRunSeen runs before the dialog, so the
        // question is offered once even when the player then picks direct play.
        if (_mainMenu != null && _mainMenu.NeedsFirstRunHowTo())
        {
            _mainMenu.MarkFirstRunSeen();
            ShowFirstRunTutorialQuestion(mode);
            return;
        }
        StartGameNow(mode);
    }

    private void ShowFirstRunTutorialQuestion(GameMode requestedMode)
    {
        // The dialog is built in code and freed when it hides; requestedMode is captured for the
        // direct-play paths below.
        var dialog = new AcceptDialog();
        dialog.Title = Tr("🎓 Zum ersten Mal hier?");
        dialog.OkButtonText = Tr("🚀 Direkt losspielen");
        dialog.Theme = MenuTheme.Get();
        AddChild(dialog);

        var content = new VBoxContainer();
        content.CustomMinimumSize = new Vector2(460, 0);
        content.AddThemeConstantOverride("separation", 12);
        dialog.AddChild(content);

        var text = new Label();
        text.Text = Tr("DuoFall spielt sich anders als alles, was du kennst:\nZWEI Felder, EINE wandernde Mittellinie.\n\nDas Tutorial führt dich in ~3 Minuten mit 6 kleinen\nAufgaben hinein — sehr empfohlen für den ersten Lauf!");
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.CustomMinimumSize = new Vector2(440, 0);
        content.AddChild(text);

        var startButton = new Button();
        startButton.Text = Tr("🎓 Tutorial starten (empfohlen)");
        startButton.CustomMinimumSize = new Vector2(300, 46);
        var buttonCenter = new CenterContainer();
        buttonCenter.AddChild(startButton);
        content.AddChild(buttonCenter);

        // Shared flag so only one of the three exits starts anything: the tutorial button hides
        // the dialog, which fires VisibilityChanged, and AcceptDialog also hides itself after
        // Confirmed, so without it a second StartGameNow would follow.
        bool started = false;
        startButton.Pressed += () =>
        {
            if (started) return;
            started = true;
            dialog.Hide();
            StartTutorial();
        };
        // OK-Button = direkt losspielen
        dialog.Confirmed += () =>
        {
            if (started) return;
            started = true;
            StartGameNow(requestedMode);
        };
        // Schließen des Dialogs per X ohne Entscheidung = auch losspielen
        dialog.VisibilityChanged += () =>
        {
            if (dialog.Visible) return;
            if (!started)
            {
                started = true;
                StartGameNow(requestedMode);
            }
            // The dialog is freed on every hide, whichever path caused it.
            dialog.QueueFree();
        };

        dialog.PopupCentered();
        // Focus starts on the tutorial button, so a plain keyboard or gamepad confirm picks the
        // recommended path.
        startButton.GrabFocus();
    }

    private void StartGameNow(GameMode mode)
    {
        // Any running tutorial director is aborted first; GetNodeOrNull returns null when none
        // exists, and the null-conditional call then does nothing.
        var director = GetNodeOrNull<TutorialDirector>("TutorialDirector");
        director?.Abort();
        // Every start through this method resets ControlledArea to Both, whatever a previous run
        // had set.
        _inputManager.ControlledArea = InputManager.AreaRestriction.Both;
        // The scene is shown before StartGame, so the main input manager is active and the
        // renderer holds the manager references when the run begins.
        ShowGameScene();
        _gameManager.StartGame(mode);
    }

    /// <summary>Geführtes Tutorial über dem normalen Marathon-Lauf.</summary>
    private void StartTutorial()
    {
        // The flag is set before StartGameNow so the run starts as a tutorial run; the director is
        // created afterwards, because StartGameNow aborts any existing director.
        GameManager.PendingTutorialRun = true;
        StartGameNow(GameMode.Marathon);
        var director = new TutorialDirector();
        director.Name = "TutorialDirector";
        AddChild(director);
        // Falls back to the whole game scene when no renderer node is found at that path.
        var gameArea = GetNodeOrNull<Control>("GameScene/GameRenderer") ?? _gameScene;
        director.Setup(_gameManager, _inputManager, gameArea);
        GD.Print("🎓 Tutorial gestartet");
    }

    private void OnShowSteamMultiplayer()
    {
        ShowSteamMultiplayerMenu();
    }

    private void OnShowLocalMultiplayer()
    {
        ShowLocalMultiplayerMenu();
    }



    private void OnBackToMainFromLocal()
    {
        ShowMainMenu();
    }

    private void OnShowSettings()
    {
        ShowSettingsMenu();
    }

    private void OnShowStats()
    {
        ShowUserStatistics();
    }

    private void OnShowAchievements()
    {
        ShowAchievementMenu();
    }

    private void OnShowProfileMenu()
    {
        ShowProfileMenu();
    }

    private void OnBackToMainMenuFromProfile()
    {
        ShowMainMenu();
    }

    private void OnProfileUpdated()
    {
        GD.Print("Profile updated");
    }

    private void OnQuitGame()
    {
        GetTree().Quit();
    }

    private void OnResumeGame()
    {
        // Resumes the logic before hiding the pause menu; the pause menu's resume button, Esc and
        // the gamepad pause key all end up here.
        _gameManager.ResumeGame();
        var pauseMenu = GetNode<Control>("GameScene/PauseMenu");
        pauseMenu.Visible = false;
    }

    /// <summary>Effektive UI-Skalierung — Settings-Wert oder, bei 0,
    /// plattformabhängiger Auto-Wert: macOS 1,0 (Retina automatisch),
    /// andere Plattformen DPI-abgeleitet.</summary>
    public void ApplyUiScale()
    {
        // A missing Settings node or a stored value of 0 or below selects the automatic scale.
        float scale = _settings?.UiScale ?? 0f;
        if (scale <= 0f)
        {
            if (OS.GetName() == "macOS")
                scale = 1.0f;
            else
            {
                // DPI relativ zur 96-dpi-Referenz, auf 0,25er-Stufen gerundet.
                scale = Mathf.Round(DisplayServer.ScreenGetDpi() / 96f * 4f) / 4f;
            }
        }
        // Example: 144 dpi gives 144/96*4 = 6, rounded 6, /4 = 1.5; 110 dpi gives 4.58, rounded 5,
        // which is 1.25; 72 dpi gives 0.75, which this clamp raises to 1.0. Stored values are
        // clamped the same way, so the result always lies between 1.0 and 2.5.
        scale = Mathf.Clamp(scale, 1.0f, 2.5f);
        // Published as a static before the window is changed, so other code can read the scale
        // that is actually in use.
        EffectiveUiScale = scale;
        var window = GetWindow();
        // Within 0.01 of 1.0, content scaling is switched off entirely; otherwise canvas items are
        // scaled by the factor, and Expand lets the visible area grow along the window's other
        // axis instead of adding black bars.
        if (Mathf.Abs(scale - 1.0f) < 0.01f)
        {
            window.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
            window.ContentScaleFactor = 1f;
        }
        else
        {
            window.ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
            window.ContentScaleAspect = Window.ContentScaleAspectEnum.Expand;
            window.ContentScaleFactor = scale;
        }
        GD.Print($"🔎 UI-Skalierung: {scale:0.00}× (Screen {DisplayServer.ScreenGetScale():0.00}, DPI {DisplayServer.ScreenGetDpi()})");
    }
    
    private void OnBackToMainMenu()
    {
        // Live-Match verlassen = Niederlage, erst nach Bestätigung.
        if (!string.IsNullOrEmpty(GameManager.ActiveLiveMatchCode)
            && _gameManager != null && _gameManager.CurrentState != GameState.GameEnded)
        {
            // A session counts as live while ActiveLiveMatchCode is non-empty; once the run has
            // reached GameEnded, leaving is a normal exit without the dialog.
            ShowLiveForfeitConfirm();
            return;
        }
        ShowMainMenu();
        // State is set to Menu after the panels switch; OnBackFromSettings and the pause handlers
        // check this state.
        _gameManager.CurrentState = GameState.Menu;
    }
    
    /// Verlassen-Schutz für Live-Matches; das Spiel bleibt dabei pausiert.
    private void ShowLiveForfeitConfirm()
    {
        // The whole tree is paused while the dialog is open; ProcessMode Always below keeps the
        // dialog itself responsive.
        GetTree().Paused = true;
        var dialog = new ConfirmationDialog();
        string opp = string.IsNullOrEmpty(GameManager.LiveOpponentName) ? Tr("dein Gegner") : GameManager.LiveOpponentName;
        // Read once when the dialog opens; when the opponent has already left, confirming ends the
        // run normally instead of forfeiting it.
        bool oppGone = GameManager.LiveOpponentLeft;
        if (oppGone)
        {
            dialog.Title = Tr("Gegner hat das Match verlassen");
            dialog.DialogText = string.Format(Tr("{0} ist gegangen und kommt nicht zurück.\nDu kannst das Spiel jetzt beenden — dein Lauf wird ganz normal gewertet und der SIEG geht an dich."), opp);
            dialog.OkButtonText = Tr("Spiel beenden — Sieg einsammeln");
            dialog.CancelButtonText = Tr("Weiterspielen");
        }
        else
        {
            dialog.Title = Tr("Live-Match aufgeben?");
            dialog.DialogText = string.Format(Tr("Wenn du jetzt gehst, bekommt {0} SOFORT den Sieg.\nWirklich aufgeben?"), opp);
            dialog.OkButtonText = Tr("Ja, aufgeben");
            dialog.CancelButtonText = Tr("Weiterspielen");
        }
        dialog.Theme = MenuTheme.Get();
        dialog.ProcessMode = ProcessModeEnum.Always;
        AddChild(dialog);
        // Lets the VisibilityChanged handler know whether Confirmed or Canceled already ran, since
        // both are followed by the dialog hiding.
        bool decided = false;
        dialog.Confirmed += () =>
        {
            decided = true;
            GetTree().Paused = false;
            if (oppGone)
            {
                // Ends the run without leaving the game scene.
                _gameManager.EndRunNow();
            }
            else
            {
                // Forfeit path: leave the match, drop the remembered match and clear the static
                // fields, so OnBackToMainMenu no longer treats the session as live.
                LiveMatchManager.Instance?.Leave(GameManager.ActiveLiveMatchCode);
                LiveMatchManager.Instance?.ForgetActiveMatch();
                GameManager.ActiveLiveMatchCode = "";
                GameManager.LiveOpponentName = "";
                ShowMainMenu();
                _gameManager.CurrentState = GameState.Menu;
            }
        };
        dialog.Canceled += () =>
        {
            decided = true;
            GetTree().Paused = false;
            // Cancel returns to the pause menu, the screen this dialog is opened from.
            GetNodeOrNull<Control>("GameScene/PauseMenu")?.Show();
        };
        dialog.VisibilityChanged += () =>
        {
            if (dialog.Visible) return;
            // Closing with the X button counts as cancel: the tree is unpaused and the pause menu
            // shown again.
            if (!decided)
            {
                GetTree().Paused = false;
                GetNodeOrNull<Control>("GameScene/PauseMenu")?.Show();
            }
            // Freed on every hide, after whichever of the handlers above ran.
            dialog.QueueFree();
        };
        dialog.PopupCentered();
    }

    /// Gamepad-Pausentaste: öffnet im Spiel die Pause, setzt eine
    /// pausierte Runde fort — wie Esc.
    private void OnGamepadPauseRequested()
    {
        // Same toggle as Esc in _Input but without its 250 ms debounce; in states other than
        // Playing and Paused the key does nothing.
        if (_gameManager == null)
            return;
        if (_gameManager.CurrentState == DuoBlock2.Logic.Core.GameState.Playing)
        {
            _gameManager.PauseGame();
            Control pauseMenu = GetNodeOrNull<Control>("GameScene/PauseMenu");
            if (pauseMenu != null)
                pauseMenu.Visible = true;
        }
        else if (_gameManager.CurrentState == DuoBlock2.Logic.Core.GameState.Paused)
            OnResumeGame();
    }

    /// <summary>Controller im Einzelspiel getrennt: Runde pausieren,
    /// damit sie nicht unbedient weiterläuft.</summary>
    private void OnSinglePlayerControllerDisconnected(int deviceId, int playerNumber)
    {
        // Only a running game is paused; a disconnect while paused or in the menus is ignored.
        if (_gameManager == null || _gameManager.CurrentState != DuoBlock2.Logic.Core.GameState.Playing)
            return;
        _gameManager.PauseGame();
        Control pauseMenu = GetNodeOrNull<Control>("GameScene/PauseMenu");
        if (pauseMenu != null)
            pauseMenu.Visible = true;
        GD.Print($"Auto-Pause (Einzelspieler): Controller {deviceId} nicht mehr verbunden");
    }

    private void OnBackFromSettings()
    {
        // Back to game if we came from gameplay, otherwise main menu
        if (_gameManager.CurrentState == DuoBlock2.Logic.Core.GameState.Playing || _gameManager.CurrentState == DuoBlock2.Logic.Core.GameState.Paused)
        {
            // Settings can be reached from the pause menu, so Playing or Paused sends the player
            // back to the game scene; any other state goes to the main menu.
            ShowGameScene();
        }
        else
        {
            ShowMainMenu();
        }
    }

    private void OnGameEnded()
    {
        GD.Print("Game ended - Game Over screen should be visible");
        // Don't hide the game scene - let the GameOverScreen be visible
    }
    
    private void OnReturnToMainMenuFromGameOver()
    {
        GD.Print("Returning to main menu from Game Over screen");
        // Hides the game scene and sets the state to Menu, so Esc and the gamepad key stop
        // toggling pause.
        _gameScene.Visible = false;
        ShowMainMenu();
        _gameManager.CurrentState = GameState.Menu;
    }

    // ─────────────────────────────────────────────
    // CLI-Verify-Modus
    // ─────────────────────────────────────────────

    /// <summary>Aufruf: DuoFall --duoverify /pfad/replay.duor
    /// Spielt das Replay mit Verifikation ab und beendet danach die App.</summary>
    private void MaybeStartCliVerify()
    {
        // The loop stops one short of the end so args[i + 1] always exists; a trailing --duoverify
        // with no path is ignored, and only the first occurrence is used.
        var args = OS.GetCmdlineArgs();
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] != "--duoverify")
                continue;
            string path = args[i + 1];
            GD.Print("🔬 CLI-Verify: " + path);
            // Verification run: StartReplay is called with verify true once the timer fires.
            GetTree().CreateTimer(1.5).Timeout += () => StartReplay(path, true);
            _cliVerifyMode = true;
            // Static hook that ReplayPlayerV2 calls when a verification finishes; while
            // _cliVerifyMode is set it quits with exit code 0 half a second later.
            ReplayPlayerV2.CliVerifyDone = () =>
            {
                if (!_cliVerifyMode)
                    return;
                GetTree().CreateTimer(0.5).Timeout += () => GetTree().Quit(0);
            };
            return;
        }
    }

    private void OnPlayReplayRequested(string path)
    {
        // normale Wiedergabe ohne Verifikation
        StartReplay(path, verify: false);
    }

    private void OnVerifyReplayRequested(string path)
    {
        StartReplay(path, verify: true);
    }

    private void StartReplay(string path, bool verify)
    {
        // A running tutorial is aborted the same way StartGameNow does it.
        GetNodeOrNull<TutorialDirector>("TutorialDirector")?.Abort();
        // The player is created on first use and reused for later replays; its Finished signal
        // returns to the main menu.
        if (_replayPlayerV2 == null)
        {
            _replayPlayerV2 = new ReplayPlayerV2();
            _replayPlayerV2.Name = "ReplayPlayerV2";
            _replayPlayerV2.Finished += OnReplayPlaybackFinished;
            AddChild(_replayPlayerV2);
        }
        // The game scene is shown first so the main input manager and the renderer are wired
        // before playback drives _gameManager; a false result from Play switches back to the main
        // menu.
        ShowGameScene();
        if (!_replayPlayerV2.Play(_gameManager, path, verify))
        {
            GD.PrintErr("🎬 Replay konnte nicht gestartet werden");
            ShowMainMenu();
        }
    }

    private void OnReplayPlaybackFinished()
    {
        ShowMainMenu();
    }
    
    // Visibility methods
    // ─────────────────────────────────────────────
    // Erster Kontakt: Begrüßen + Musik wählen
    // ─────────────────────────────────────────────

    // Erstkontakt-Fragen nur einmal pro Sitzung zeigen
    private bool _musicQuestionShown = false;

    /// <summary>Erstkontakt: vier Fragen — Name, Musik-Stil, Erfahrung,
    /// Echtwetter-Hintergrund. Alles lässt sich später in den Optionen ändern.</summary>
    private void ShowMusicStyleQuestion()
    {
        // Nothing is saved until the dialog closes; OK and cancel both run Apply, so closing
        // counts as accepting the values shown.
        var dialog = new AcceptDialog();
        dialog.Title = Tr("Willkommen bei DuoFall");
        dialog.OkButtonText = Tr("Los geht's!");
        dialog.GetOkButton().ThemeTypeVariation = "PrimaryButton";
        dialog.Theme = MenuTheme.Get();
        AddChild(dialog);

        var content = new VBoxContainer();
        content.CustomMinimumSize = new Vector2(470, 0);
        content.AddThemeConstantOverride("separation", 12);
        dialog.AddChild(content);

        var intro = new Label();
        intro.Text = Tr("Vier kurze Fragen, dann geht es los —\nalles lässt sich später in den Optionen ändern.");
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        intro.CustomMinimumSize = new Vector2(440, 0);
        content.AddChild(intro);

        // Frage 1: Name
        var nameLabel = new Label() { Text = Tr("Wie dürfen wir dich nennen?") };
        content.AddChild(nameLabel);
        // MaxLength caps typing at 20 characters; the name is only stored when it has at least two
        // characters after trimming.
        var nameEdit = new LineEdit() { PlaceholderText = Tr("Leer lassen = anonym"), MaxLength = 20, CustomMinimumSize = new Vector2(300, 40) };
        var prefName = Settings.Instance;
        // Prefills only a real stored name; the value Player is treated as unset.
        if (prefName != null && !string.IsNullOrWhiteSpace(prefName.PlayerName) && prefName.PlayerName != "Player")
            nameEdit.Text = prefName.PlayerName;
        content.AddChild(nameEdit);

        // Frage 2: Musik-Stil
        var musicLabel = new Label() { Text = Tr("Wie soll DuoFall klingen?") };
        content.AddChild(musicLabel);
        var musicChoice = new OptionButton() { CustomMinimumSize = new Vector2(300, 40) };
        // Ids 0, 1 and 2 are stored as MusicStyle; id 2 means no music.
        musicChoice.AddItem(Tr("Ruhig & meditativ (Empfehlung)"), 0);
        musicChoice.AddItem(Tr("Energisch"), 1);
        musicChoice.AddItem(Tr("Ohne Musik"), 2);
        musicChoice.Selected = 0;
        content.AddChild(musicChoice);

        // Frage 3: Erfahrung
        var expLabel = new Label() { Text = Tr("Wie viel Erfahrung hast du mit Tetris-Spielen?") };
        content.AddChild(expLabel);
        var expChoice = new OptionButton() { CustomMinimumSize = new Vector2(300, 40) };
        expChoice.AddItem(Tr("Ich bin neu dabei"), 0);
        expChoice.AddItem(Tr("Ich kenne mich aus"), 1);
        expChoice.AddItem(Tr("Turnier-/Profi-Niveau"), 2);
        // Experience defaults to id 1, the middle option.
        expChoice.Selected = 1;
        content.AddChild(expChoice);
        var proHint = new Label() { Text = Tr("Profi-Tipp: DAS/ARR stellst du unter Optionen → Steuerung millisekundengenau ein."), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(440, 0), Visible = false };
        proHint.AddThemeFontSizeOverride("font_size", 12);
        proHint.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.40f, 1f));
        content.AddChild(proHint);
        // ItemSelected passes the item index; since the ids were added as 0 to 2 in order, index 2
        // is the highest level and shows the hint.
        expChoice.ItemSelected += id => proHint.Visible = (id == 2);

        // Frage 4: Echtwetter-Hintergrund
        var weatherCheck = new CheckBox() { Text = Tr("Echtwetter-Hintergrund (nutzt grobe IP-Ortung)") };
        // Prefilled from the current privacy setting and written back in Apply through
        // SetLiveWeather.
        weatherCheck.ButtonPressed = PrivacySettings.LiveWeatherEnabled;
        weatherCheck.TooltipText = Tr("Fragt Standort (per IP) und Wetter bei externen Diensten ab,\num den Spielhintergrund ans echte Wetter anzupassen. Standard: aus.");
        content.AddChild(weatherCheck);
        var weatherNote = new Label() { Text = Tr("Dein Spielhintergrund folgt dann Tageszeit und echtem Wetter."), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(440, 0) };
        weatherNote.AddThemeFontSizeOverride("font_size", 12);
        weatherNote.AddThemeColorOverride("font_color", new Color(0.75f, 0.78f, 0.85f, 1f));
        content.AddChild(weatherNote);

        // Local function over the controls above; it reads every choice at close time, not when
        // the controls change.
        void Apply()
        {
            var pref = Settings.Instance;
            int choice = musicChoice.GetSelectedId();
            // Example: the input "  Al " trims to "Al", two characters, and is stored; "A" is
            // ignored and the stored name stays.
            string name = nameEdit.Text?.Trim() ?? "";
            if (pref != null)
            {
                // Storing a style replaces -1, the value ShowMainMenu uses to decide that the
                // welcome questions are still due.
                pref.MusicStyle = choice;
                pref.ExperienceLevel = expChoice.GetSelectedId();
                // Einsteiger: ruhiger Start
                if (pref.ExperienceLevel == 0) pref.CalmStartEnabled = true;
                // Profis: keine Entdeckungs-Karten
                if (pref.ExperienceLevel == 2) pref.DiscoveryCardsEnabled = false;
                if (name.Length >= 2) pref.PlayerName = name;
                // Saved once after all fields are set.
                pref.SaveSettings();
            }
            // Name sofort ins Profil übernehmen
            if (name.Length >= 2)
                GetNodeOrNull<ProfileManager>("ProfileManager")?.UpdateProfile(name);
            // Echtwetter-Hintergrund übernehmen
            PrivacySettings.SetLiveWeather(weatherCheck.ButtonPressed);
            // The style is set before the track call, and for id 2 no track is started at all.
            MusicManager.Instance?.SetStyle(choice);
            if (choice != 2) // Stille: Musik bewusst NICHT starten (U8)
                MusicManager.Instance?.PlayTrack("menu_theme");
        }
        // Confirm and cancel take the same path: apply the answers, then free the dialog.
        dialog.Confirmed += () => { Apply(); dialog.QueueFree(); };
        dialog.Canceled += () => { Apply(); dialog.QueueFree(); };
        dialog.PopupCentered();
        nameEdit.GrabFocus();
    }

    private void ShowMainMenu()
    {
        MusicManager.Instance?.PlayTrack("menu_theme"); // das Menü startet die Musik
        // U8: Erstkontakt-Fragen am ersten Start einmalig, nach dem Menü
        if (Settings.Instance != null && Settings.Instance.MusicStyle == -1
            && !_musicQuestionShown)
        {
            // _musicQuestionShown limits the questions to once per session even if the stored
            // style stays -1; the deferred call opens the dialog after this method has switched
            // the panels.
            _musicQuestionShown = true;
            this.CallDeferred(nameof(ShowMusicStyleQuestion));
        }
        // Every panel field except the main menu is hidden here, including the profile and
        // settings menus.
        _mainMenu.Visible = true;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _profileMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowSettingsMenu()
    {
        // Settings are shown over a hidden game scene while the game state stays as it is, so
        // OnBackFromSettings can return to the game.
        _settingsMenu.Visible = true;
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _gameScene.Visible = false;
    }

    private void ShowLocalMultiplayerMenu()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = true;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowLocalSplitScreen()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = true;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
        
        // Deactivate ALL other InputManagers first
        DeactivateAllInputManagers();
        
        // Activate LocalSplitScreenManager InputManagers
        if (_localSplitScreenManager?.GetInputManagers() != null)
        {
            foreach (var mgr in _localSplitScreenManager.GetInputManagers())
            {
                mgr?.SetActive(true);
            }
        }
        GD.Print("Activated LocalSplitScreenManager InputManagers (alle anderen deaktiviert)");
    }

    private void ShowGameScene()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = true;
        _settingsMenu.Visible = false;
        // The pause menu starts hidden each time the game scene is shown.
        GetNode<Control>("GameScene/PauseMenu").Visible = false;
        
        // Deactivate ALL other InputManagers BEFORE activating the main one
        DeactivateAllInputManagers();
        
        // Activate the InputManager for single player
        _inputManager.SetActive(true);
        
        // Ensure GameRenderer has access to the correct GameManager and InputManager
        var gameRenderer = GetNode<GameRenderer>("GameScene/GameRenderer");
        if (gameRenderer != null)
        {
            gameRenderer.SetGameManager(_gameManager);
            gameRenderer.SetInputManager(_inputManager);
            GD.Print($"GameScene shown - GameRenderer position: {gameRenderer.Position}, size: {gameRenderer.Size}, visible: {gameRenderer.Visible}");
        }
    }
    
    private void DeactivateAllInputManagers()
    {
        // Find ALL InputManager instances in the scene tree
        var root = GetTree().Root;
        // Walks the whole tree from the root, so input managers owned by the split-screen,
        // hot-seat or any other node are switched off, including _inputManager itself; callers
        // switch the needed ones back on afterwards.
        DeactivateInputManagersRecursive(root);
    }
    
    private void DeactivateInputManagersRecursive(Node node)
    {
        // Check if this node is an InputManager
        if (node is InputManager inputManager)
        {
            // Depth-first: the node itself first, then each child's subtree in child order.
            inputManager.SetActive(false);
        }
        
        // Recursively check all child nodes
        foreach (Node child in node.GetChildren())
        {
            DeactivateInputManagersRecursive(child);
        }
    }
    
    private void DeactivateOtherInputManagers()
    {
        // Switches off the split-screen and hot-seat input managers by reference, without touching
        // _inputManager.
        if (_localSplitScreenManager?.GetInputManagers() != null)
        {
            foreach (var mgr in _localSplitScreenManager.GetInputManagers())
            {
                mgr?.SetActive(false);
            }
        }
        
        _hotSeatManager?.GetInputManager()?.SetActive(false);
        
        GD.Print("Deactivated all other InputManagers - only main InputManager is active");
    }

    private void ShowLocalLeaderboard()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = true;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowUserStatistics()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _userStatisticsMenu.Visible = true;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowHotSeatMenu()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = true;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowHotSeatManager()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = true;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
        
        // Deactivate ALL other InputManagers first
        _inputManager.SetActive(false); // Deactivate main game InputManager
        // Unlike ShowGameScene, this does not walk the tree; only the main and split-screen
        // managers are switched off by reference.
        if (_localSplitScreenManager?.GetInputManagers() != null)
        {
            foreach (var mgr in _localSplitScreenManager.GetInputManagers())
            {
                mgr?.SetActive(false);
            }
        }
        
        // Activate HotSeatManager InputManager
        _hotSeatManager?.GetInputManager()?.SetActive(true);
        GD.Print("Activated HotSeatManager InputManager");
    }

    private void ShowTournamentSetupMenu()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = true;
        _tournamentManager.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowTournamentManager()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = true;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowAchievementMenu()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = true;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    private void ShowProfileMenu()
    {
        GD.Print("Main: ShowProfileMenu called");
        // _profileMenu is null when its scene failed to load in CreateProfileMenu; then nothing
        // changes on screen.
        if (_profileMenu == null)
        {
            GD.PrintErr("ProfileMenu is null! Cannot show profile menu.");
            return;
        }
        
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        if (_userStatisticsMenu != null)
        {
            _userStatisticsMenu.Visible = false;
        }
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = false;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
        // MoveChild to index GetChildCount() - 1 makes it the last child of this node, which is
        // drawn after, and so above, its siblings.
        _profileMenu.Visible = true;
        // Profilmenü über die anderen Menüs legen
        MoveChild(_profileMenu, GetChildCount() - 1);
    }

    private void ShowSteamMultiplayerMenu()
    {
        _mainMenu.Visible = false;
        _localMultiplayerMenu.Visible = false;
        _localSplitScreenManager.Visible = false;
        _localLeaderboardMenu.Visible = false;
        _userStatisticsMenu.Visible = false;
        _hotSeatMenu.Visible = false;
        _hotSeatManager.Visible = false;
        _tournamentSetupMenu.Visible = false;
        _tournamentManager.Visible = false;
        _achievementMenu.Visible = false;
        _steamMultiplayerMenu.Visible = true;
        _gameScene.Visible = false;
        _settingsMenu.Visible = false;
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh presses count; echo events generated by holding the key are ignored.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo)
        {
            // Esc schaltet die Pause um (nur im Spiel)
            if (keyEvent.Keycode == Key.Escape)
            {
                // Entprellung: erneute Drücke innerhalb von 250 ms werden ignoriert.
                const ulong esc_debounce_ms = 250;
                ulong nowMs = Time.GetTicksMsec();
                // Example: a press at 10 000 ms sets the mark, a second at 10 180 ms gives 180 <
                // 250 and is dropped, one at 10 260 ms toggles again; the first press compares
                // against 0 and always passes, and the mark also moves when the state is neither
                // Playing nor Paused.
                if (nowMs - _lastPauseToggleMs < esc_debounce_ms)
                    return;
                _lastPauseToggleMs = nowMs;
                if (_gameManager.CurrentState == DuoBlock2.Logic.Core.GameState.Playing)
                {
                    _gameManager.PauseGame();
                    GetNode<Control>("GameScene/PauseMenu").Visible = true;
                }
                else if (_gameManager.CurrentState == DuoBlock2.Logic.Core.GameState.Paused)
                {
                    OnResumeGame();
                }
                // Leaves the method for Esc; the event is not marked as handled, so other nodes
                // still receive it.
                return;
            }
        }
    }

    // Local Multiplayer Event Handlers
    private void OnStartLocalGame(LocalMultiplayerMode mode, GameMode gameMode, string[] playerNames, int playerCount)
    {
        // Panels and input managers are switched before the match starts on the split-screen
        // manager.
        ShowLocalSplitScreen();
        _localSplitScreenManager.StartLocalGame(mode, gameMode, playerNames, playerCount);
    }

    /// <summary>Team-Turnier: beide Spieler auf einem gemeinsamen Feld
    /// mit vorgegebenem Seed.</summary>
    public void StartTeamTournamentCoop(int seed, string partnerName)
    {
        ShowLocalSplitScreen();
        // Display name from the live match manager, or a localized default when that singleton is
        // absent.
        string me = LiveMatchManager.Instance?.PlayerDisplayName() ?? Tr("Spieler 1");
        // The seed is set before StartLocalGame so it applies to the match started on the next
        // line.
        _localSplitScreenManager.SetNextCoopSeed(seed);
        _localSplitScreenManager.StartLocalGame(LocalMultiplayerMode.SingleFieldDual,
            GameMode.Challenge, new[] { me, partnerName }, 2);
    }

    private void OnLocalGameEnded(int winnerPlayer)
    {
        GD.Print($"Local game ended - Player {winnerPlayer} wins!");
    }

    private void OnBackToMainFromLocalGame()
    {
        // The match is stopped before the screen is hidden. A local tournament match returns to its
        // tournament screen.
        _localSplitScreenManager?.StopMatch();
        if (_tournamentManager.Visible) ShowTournamentManager(); else ShowMainMenu();
    }

    private void OnBackToMainFromLeaderboard()
    {
        ShowMainMenu();
    }

    private void OnBackToMainFromUserStats()
    {
        ShowMainMenu();
    }

    // Hot-Seat Event Handlers
    private void OnShowHotSeatMenu()
    {
        ShowHotSeatMenu();
    }

    private void OnBackToMainFromHotSeat()
    {
        ShowMainMenu();
    }

    private void OnStartHotSeatGame(HotSeatMode mode, GameMode gameMode, string[] playerNames)
    {
        ShowHotSeatManager();
        // ShowHotSeatManager has already activated the hot-seat input manager when the game
        // starts.
        _hotSeatManager.StartHotSeatGame(mode, gameMode, playerNames);
    }

    private void OnHotSeatGameEnded(int winnerPlayer)
    {
        GD.Print($"Hot-Seat game ended - Player {winnerPlayer} wins!");
    }

    private void OnBackToMainFromHotSeatGame()
    {
        // The match is stopped before the main menu replaces the hot-seat screen.
        _hotSeatManager?.StopMatch();
        ShowMainMenu();
    }

    // Tournament Event Handlers
    private void OnShowTournamentMenu()
    {
        ShowTournamentSetupMenu();
    }

    private void OnBackToMainFromTournamentSetup()
    {
        ShowMainMenu();
    }

    private void OnStartTournament(string tournamentId)
    {
        // Only the most recently created tournament is kept by the setup menu; the id from the
        // signal must match it, otherwise an error is logged and the screen stays as it is.
        var tournamentData = _tournamentSetupMenu.LastCreatedTournament;
        
        if (tournamentData == null || tournamentData.TournamentId != tournamentId)
        {
            GD.PrintErr($"Tournament data for '{tournamentId}' not found");
            return;
        }
        
        ShowTournamentManager();
        _tournamentManager.StartTournament(tournamentData);
    }

    private void OnTournamentMatchStarted(string matchId)
    {
        GD.Print($"Tournament match started: {matchId}");
    }

    private void OnTournamentMatchCompleted(string matchId)
    {
        GD.Print($"Tournament match completed: {matchId}");
    }

    private void OnTournamentCompleted(string tournamentId)
    {
        GD.Print($"Tournament completed: {tournamentId}");
    }

    private void OnBackToMainFromTournament()
    {
        ShowMainMenu();
    }

    // Achievement Event Handlers
    private void OnBackToMainFromAchievements()
    {
        ShowMainMenu();
    }

    // Steam Multiplayer Event Handlers
    private void OnBackToMainFromSteamMultiplayer()
    {
        ShowMainMenu();
    }

    private void OnSteamMultiplayerGameStart()
    {
        // The game starts from a 0.1 s SceneTree timer so the panel switch takes effect first; the
        // null check covers the manager being gone when it fires.
        ShowGameScene();
        
        // Delay game start to ensure proper UI transition
        GetTree().CreateTimer(0.1).Timeout += () =>
        {
            if (_gameManager != null)
            {
                _gameManager.StartGame(GameMode.DirectFight1);
                GD.Print($"Steam multiplayer game started for player {_steamManager?.SteamId}");
            }
        };
    }

    // Game event handlers
    private void OnAchievementUnlocked(string achievementId)
    {
        GD.Print($"🏆 Achievement Unlocked: {achievementId}");
    }

    private void OnAchievementProgress(string achievementId)
    {
        GD.Print($"Achievement progress: {achievementId}");
    }

    // Touch input handlers
    private void OnTouchActionTriggered(int actionInt, bool pressed)
    {
        if (_inputManager != null)
        {
            // The overlay sends the action as an int; it is cast back to InputAction and fed into
            // the single-player input path only.
            var action = (InputAction)actionInt;
            _inputManager.ProcessInputAction(action, pressed);
            GD.Print($"Touch: {action} {(pressed ? "Pressed" : "Released")}");
        }
    }
    
    private T GetNodeInChildren<T>(Node parent) where T : Node
    {
        // Depth-first search below parent, excluding parent itself: each child is tested, then its
        // subtree before the next sibling, and the first match in that order is returned, or null
        // when there is none.
        foreach (Node child in parent.GetChildren())
        {
            if (child is T typedChild)
                return typedChild;
            
            var result = GetNodeInChildren<T>(child);
            if (result != null)
                return result;
        }
        return null;
    }

    // Enhanced Block Systems (archiviert)

    private void ActivateEnhancementSystems()
    {
        // Needs _gameManager, which is why _Ready calls this after creating and linking it; bank
        // blocks, aging, elemental and fusion are then switched off in the GameManager.
        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not ready for Enhancement Systems!");
            return;
        }
        
        _gameManager.EnableBankBlocks(false);
        _gameManager.EnableAging(false);
        _gameManager.EnableElemental(false);
        _gameManager.EnableFusion(false);
        
        GD.Print("Enhancement-Systeme archiviert (dormant, im Produkt deaktiviert)");
    }

    private void HandleEnhancementInput(InputEventKey keyEvent)
    {
        if (_gameManager == null) return;
        
        // Keypad keys only: Enter prints the status, 0 toggles all systems, 1 to 5 toggle one
        // system each; any other key does nothing.
        var key = keyEvent.Keycode;
        
        switch (key)
        {
            case Key.KpEnter: // System-Status
                ShowEnhancementStatus();
                return;
                
            case Key.Kp0: // Alle Systeme an/aus
                ToggleAllSystems();
                return;
                
            case Key.Kp1: // Bank-Block System
                ToggleBankBlocks();
                return;
                
            case Key.Kp2: // Aging System
                ToggleAging();
                return;
                
            case Key.Kp3: // Elemental-System
                ToggleElemental();
                return;
                
            case Key.Kp4: // Fusion-System
                ToggleFusion();
                return;

            case Key.Kp5: // Ziggurat-System
                ToggleZiggurats();
                return;
        }
    }

    private void ToggleBankBlocks()
    {
        // The flag is flipped first and then pushed, so it matches what this method last told the
        // GameManager.
        _bankBlocksEnabled = !_bankBlocksEnabled;
        _gameManager.EnableBankBlocks(_bankBlocksEnabled);
        
        GD.Print($"🏦 Bank-Blöcke: {(_bankBlocksEnabled ? "✅ AKTIVIERT" : "❌ DEAKTIVIERT")}");
        
        if (_bankBlocksEnabled)
        {
            GD.Print("   → Sammelt Punkte von gelöschten Linien in 4x4 Bereichen");
        }
    }

    private void ToggleAging()
    {
        _agingEnabled = !_agingEnabled;
        _gameManager.EnableAging(_agingEnabled);
        
        GD.Print($"⏰ Alterung: {(_agingEnabled ? "✅ AKTIVIERT" : "❌ DEAKTIVIERT")}");
        
        if (_agingEnabled)
        {
            GD.Print("   → Blöcke werden über Zeit wertvoller, aber schwerer zu löschen");
        }
    }

    private void ToggleElemental()
    {
        _elementalEnabled = !_elementalEnabled;
        _gameManager.EnableElemental(_elementalEnabled);
        
        GD.Print($"🌊 Elementar-System: {(_elementalEnabled ? "✅ AKTIVIERT" : "❌ DEAKTIVIERT")}");
        
        if (_elementalEnabled)
        {
            GD.Print("   → Blöcke haben Elemente, die miteinander reagieren");
        }
    }

    private void ToggleFusion()
    {
        _fusionEnabled = !_fusionEnabled;
        _gameManager.EnableFusion(_fusionEnabled);
        
        GD.Print($"⚡ Fusion-Blöcke: {(_fusionEnabled ? "✅ AKTIVIERT" : "❌ DEAKTIVIERT")}");
        
        if (_fusionEnabled)
        {
            GD.Print("   → Kombiniere gleiche Tetromino-Typen für massive Boni");
        }
    }

    private void ToggleZiggurats()
    {
        _zigguratEnabled = !_zigguratEnabled;
        _gameManager.EnableZiggurats(_zigguratEnabled);
        
        GD.Print($"🔺 Ziggurat-System: {(_zigguratEnabled ? "✅ AKTIVIERT" : "❌ DEAKTIVIERT")}");
        
        if (_zigguratEnabled)
        {
            GD.Print("   → Baue Pyramiden für massive Punktebonusse!");
        }
    }

    private void ToggleAllSystems()
    {
        // Adaptiver Toggle - sind alle an, alle aus, sonst alle an
        bool shouldEnable = !_bankBlocksEnabled || !_agingEnabled || 
                          !_elementalEnabled || !_fusionEnabled || !_zigguratEnabled;
        
        _bankBlocksEnabled = shouldEnable;
        _agingEnabled = shouldEnable;
        _elementalEnabled = shouldEnable;
        _fusionEnabled = shouldEnable;
        _zigguratEnabled = shouldEnable;
        
        _gameManager.EnableBankBlocks(shouldEnable);
        _gameManager.EnableAging(shouldEnable);
        _gameManager.EnableElemental(shouldEnable);
        _gameManager.EnableFusion(shouldEnable);
        _gameManager.EnableZiggurats(shouldEnable);
        
        GD.Print($"🚀 ALLE SYSTEME: {(shouldEnable ? "✅ AKTIVIERT" : "❌ DEAKTIVIERT")}");
        
        ShowEnhancementStatus();
    }
    
    private void ShowEnhancementStatus()
    {
        GD.Print("📊 AKTUELLER STATUS:");
        GD.Print($"   🏦 Bank-Blöcke: {(_bankBlocksEnabled ? "✅ AN" : "❌ AUS")}");
        GD.Print($"   ⏰ Alterung: {(_agingEnabled ? "✅ AN" : "❌ AUS")}");
        GD.Print($"   🌊 Elementar: {(_elementalEnabled ? "✅ AN" : "❌ AUS")}");
        GD.Print($"   ⚡ Fusion: {(_fusionEnabled ? "✅ AN" : "❌ AUS")}");
        GD.Print($"   🔺 Ziggurats: {(_zigguratEnabled ? "✅ AN" : "❌ AUS")}");
        GD.Print("");
        
        // Counts the flags that are true, giving a value from 0 to 5.
        int activeCount = (_bankBlocksEnabled ? 1 : 0) + 
                         (_agingEnabled ? 1 : 0) + 
                         (_elementalEnabled ? 1 : 0) + 
                         (_fusionEnabled ? 1 : 0) + 
                         (_zigguratEnabled ? 1 : 0);
        
        GD.Print($"💡 {activeCount}/5 Systeme aktiv - Perfekt zum Testen!");
    }
}
