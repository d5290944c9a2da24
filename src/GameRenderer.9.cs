using System.Diagnostics;
using Godot;

public partial class GameRenderer : Control
{
	/// <summary>
	/// Raised to hand control back to the main menu; the renderer does not switch scenes itself.
	/// </summary>
	[Signal]
	public delegate void ReturnToMainMenuEventHandler();
	private GameManager _gameManager;
	private ThemeManager _themeManager;
	private WeatherEffects _weatherEffects;
	private HorizonBackground _backgroundRenderer;
	private SwapEffectManager _swapEffectManager;
	private EnhancedGameRenderer _enhancedRenderer;
	private bool _enhancedGraphicsEnabled = false; // Отключено для чистого дизайна
	private ResponsiveLayoutManager _responsiveLayoutManager;

	/// <summary>
	/// Starts at the model's fixed cell size and is replaced when the layout is recalculated, so
	/// drawing must read this field rather than the constant.
	/// </summary>
	private float _cellSize = Models.GameState.CELL_SIZE; // Dynamically calculated
	private float _boardOffsetX;  // Dynamically calculated
	private float _boardOffsetY;  // Dynamically calculated

	// UI Containers
	private Control _topPanel;
	private Control _leftPanel;
	private Control _rightPanel;
	private Control _gameFieldContainer;

	// UI Elements
	private BankBlockVisualizer _bankBlockVisualizer; // Только визуализация на поле

	// Score panel
	private Label _scoreLabel;
	private Label _linesLabel;
	private Label _levelLabel;
	private Label _timeLabel;

	// Next piece
	private VBoxContainer _nextPieceContainer;
	private GridContainer _nextPieceGrid;

	// Middle line indicator
	private Control _middleLineIndicator;
	private ProgressBar _middleLineProgress;

	private Label _balanceValueLabel;

	// Game over overlay
	private ColorRect _gameOverOverlay;
	private Label _gameOverLabel;

	// Debug HUD: compact label in the right panel, hidden by default.
	private Label _debugLabel;
	private Label _themeLabel;
	private Label _weatherLabel;

	// Settings State
	private int _nextPiecesCount = 3;
	private bool _showDebugHud = false;
	/// <summary>
	/// Set when a relayout is pending so that several size changes in one frame collapse into a
	/// single layout pass.
	/// </summary>
	private bool _relayoutQueued = false;

	// Bound session GameManager.
	public GameManager BoundGameManager => _gameManager;

	// Fallback pillar art, loaded lazily.
	private Texture2D _pillarTex;
	/// <summary>
	/// Guards the lazy load so a missing pillar texture is looked up once, not on every draw.
	/// </summary>
	private bool _pillarTexChecked = false;
	private readonly float PillarImageWidth = 1024;
	private readonly float PillarSpan = 104;
	private float _attackFlashUntil = 0f;

	// --- social/retention HUD ---
	private Godot.Label _hudStatsLabel;                 // the one combined HUD line
	private float _mouseIdleTime = 0f;                  // seconds without mouse motion
	/// <summary>
	/// Starts at a value no real middle line can hold, so the first observed value always counts as
	/// a shift.
	/// </summary>
	private int _lastSeenMiddleLine = -999;
	private float _mlShiftFlash = 0f;
	private bool _cursorHidden = false;

	// --- restart-hold overlay ---
	private PanelContainer _restartHoldPanel;
	private ProgressBar _restartHoldBar;
	private InputManager _restartInputRef;

	// --- inline live-rating readout ---
	private PanelContainer _livePanel;
	private Label _liveTitleLabel;
	private Label _liveScoreLabel;
	private Label _liveStatusLabel;
	private LiveOpponentView _liveOppView;
	private double _liveBeaconAccum = 0.0;
	private bool _liveDone = false;
	/// <summary>
	/// Empty until a live code is seen; a different code marks a new live session.
	/// </summary>
	private string _liveCodeSeen = "";
	private int _lastPressureSide = 0;
	private bool _lastGoldPhaseFull = false;
	// Side-stats text box under _liveOppView.
	private PanelContainer _sideStats;
	private Label _sideStatsText;
	private double _sideStatsAccum = 0.0;
	/// <summary>
	/// Side stats refresh at most twice per second; the accumulator gathers elapsed time until half
	/// a second has passed.
	/// </summary>
	private const double SideStatsHz = 2.0;
	private const float SideStatsShiftFlash = 0.75f;
	private RoomPlayPanel _roomPanel;

	// --- tournament compact panel ---
	private TournamentPlayPanel _tournamentPanel;

	// Throttled live-debug logger timestamp.
	private ulong _lastLiveDebugMs = 0;
	// Read-only view of the opponent's live mini board.
	private LiveOpponentView _ghostView;
	/// <summary>
	/// Null means no opponent board has been bound yet, so the first reference always differs.
	/// </summary>
	private string _ghostSeenRef = null;

	// --- live pause limit ---
	private int _livePausesUsed = 0;
	private float _livePauseLeft = 0f;
	private bool _livePauseTracking = false;
	/// <summary>
	/// Holds the tick of the last Finish/Exit so a repeated request in the same window is ignored.
	/// </summary>
	private ulong _livePauseExitMs = 0; // one-shot Finish/Exit guard (ms tick)
	private Label _livePauseCountdown;
	// Last whole second the pause overlay announced. -1 = nothing announced yet.
	private int _lastPauseTickSecond = -1;

	// Current score color.
	private Color _liveScoreColor = new Color(0.35f, 0.85f, 0.45f);

	// Balance style state: 0 = BALANCED, 1 = WARNING, 2 = DANGER.
	private int _balanceStyleState = 0;

	// --- balance-system visual triggers ---
	private float _resonanceFlashUntil = -1f;
	// Board jitter offset, in pixels.
	private float _shakeX, _shakeY;
	private float _midlinePulse = 0f;
	private float _taktTint = 0f;

	// --- settings state that modifies rendering ---
	public bool EffectsOn { get; } = true;
	private float _focusDimTop = 0.12f;       // top dim band height (fraction of window)
	private float _focusDimBottom = 0.14f;    // bottom dim band height
	public bool FocusAssistOn { get; } = true;
	private bool _calmToastShown = false;
	private Label _infoToast;
	private Label _swapToast;
	// --- live-result readout ---
	private string _liveResultText;
	private Label _gameOverLiveResult;

	// --- rematch ---
	private bool _rematchPolling = false;
}
