/*
 * Declares the signals MainMenu emits to ask listeners to start a game mode, open a sub-menu, play
 * or verify a replay, or quit. It also declares the fields that hold its UI node references and
 * cached menu state. Node reference fields default to null until assigned. The unsigned fields
 * ending in Ms start at zero and sit beside the cached counts, arrays and strings they go with.
 */
using Godot;
using System;
using System.Text.Json;

public partial class MainMenu : Control
{
	/// <summary>
	/// Godot's C# source generator turns each [Signal] delegate into a signal named without the
	/// EventHandler suffix, such as StartGame. StartGame, PlayReplayRequested and
	/// VerifyReplayRequested are the only signals here that carry an argument, a single string.
	/// </summary>
	[Signal] public delegate void StartGameEventHandler(string mode);
	[Signal] public delegate void TutorialRequestedEventHandler();
	[Signal] public delegate void ShowSettingsEventHandler();
	[Signal] public delegate void ShowStatsEventHandler();
	[Signal] public delegate void ShowOnlineMenuEventHandler();
	[Signal] public delegate void ShowLocalMultiplayerEventHandler();
	[Signal] public delegate void ShowAchievementsEventHandler();
	[Signal] public delegate void PlayReplayRequestedEventHandler(string data);
	[Signal] public delegate void VerifyReplayRequestedEventHandler(string data);
	[Signal] public delegate void ShowProfileMenuEventHandler();
	[Signal] public delegate void ShowHotSeatEventHandler();
	[Signal] public delegate void ShowTournamentSetupEventHandler();
	[Signal] public delegate void QuitGameEventHandler();

	// Player-progress strip
	private Label _playerStripName;
	private Label _playerStripTitle;
	private Label _playerStripInfo;
	private Button _tipTicker;
	private Button _rivalLine;
	/// <summary>
	/// Unsigned millisecond value for the rival line, starting at zero like the other fields ending
	/// in Ms.
	/// </summary>
	private ulong _rivalFetchedMs = 0;

	private ProgressBar _towerBar;
	private Label _towerProgressLabel;
	private Label _towerTaskLabel;
	private Control _mainPanel;
	private Control _multiplayerPanel;
	private Control _subMenuOverlay;  // Sub-menu overlay for better UX
	private ColorRect _overlayRect;   // Semi-transparent overlay background
	private VBoxContainer _menuContainer;
	private Label _welcomeLabel;
	private Button _marathonButton;
	private Button _sprintButton;
	private Button _challengeButton;
	private Button _dailyButton;
	private Button _multiplayerButton;
	private Button _localMultiplayerButton;
	private Button _tournamentButton;
	private Button _hotSeatButton;
	private Button _statsButton;
	private Button _moreButton;
	private Button _quitButton;
	private Button _directFight1Button;
	private Button _directFight2Button;
	private Button _createChallengeButton;
	private Button _joinChallengeButton;
	private Button _backToMainButton;
	private Button _settingsButton;
	private Button _helpButton;
	private Button _feedbackButton;
	private Button _achievementsButton;
	private Button _replayViewerButton;
	private Button _profileButton;
	private Button _closeButton;

	// Animated tetris board background
	private MenuTetroBackground _tetroBackground;

	private ConfirmationDialog _quitConfirmDialog;
	private Button _voteButton;
	private Button _newsContactButton;
	private PanelContainer _newsPanel;
	private Button _newsHeadlineButton;
	private PanelContainer _dailyStamp;
	private int _dailyStatsPlayers = 0;
	private int _dailyStatsWinners = 0;
	/// <summary>
	/// Starts as an empty Godot array rather than null, so it can be read before any daily data is
	/// stored. It sits with the player and winner counts above it.
	/// </summary>
	private Godot.Collections.Array _dailyTopToday = new Godot.Collections.Array();
	private ulong _lastDailyStatsFetchMs = 0;
	private ProgressBar _communityProgressBar;
	private Label _communityProgressLabel;
	private Label _communityContributionLabel;
	private Label _communityStatusLabel;
	private Label _communityLiveDot;
	private int _communityMyRank = 0;
	private ulong _communityRankFetchedMs = 0;
	private VBoxContainer _cornerStack;
	private Timer _presenceTimer;
	/// <summary>
	/// Like _dailyTopToday, starts as an empty Godot array instead of null.
	/// </summary>
	private Godot.Collections.Array _onlineNow = new Godot.Collections.Array();

	private bool _inviteDialogOpen = false;
	private VBoxContainer _lobbyListBox;
	private Label _lobbyCountLabel;
	private int _lobbySort = 0;
	private bool _lobbyMin5 = false;
	
	private HttpRequest _newsHttp;
	private ulong _lastNewsFetchMs = 0;

	private Button _updateNoticeButton;
	private string _updateUrl = "";
	private bool _updateChecked = false;
	private ulong _lastUpdateCheckMs = 0;
	private string _serverLatest = "";
	private string _serverNote = "";

	private AnimationPlayer _middleLineAnimPlayer;
	private ColorRect _middleLineGlowOuter;
	private ColorRect _middleLineGlowMiddle;
	private ColorRect _middleLineCore;
	private Control _middleLinePanel;

	private Tween _middleLineHoverTween;
	
	/// <summary>
	/// Unsigned frame value that starts at zero.
	/// </summary>
	private ulong _becameVisibleFrame = 0;
}
