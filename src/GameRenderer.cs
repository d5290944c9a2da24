using Godot;
using System;
using System.Linq;

/// <summary>
/// VISUAL Layer (matches GameRenderer.tscn structure)
/// Layout-Nodes kommen aus der .tscn; funktionale Nodes (Effekte, Vorschau-Slots) werden zur Laufzeit ergänzt.
/// </summary>
[Godot.ScriptPath("res://Scripts/GameRenderer.cs")]
public partial class GameRenderer : Godot.Control
{
	// GameManager reference
	private GameManager _gameManager;

	// Theme-System — hier nur die Konsum-Seite
	private ThemeManager _themeManager;
	private GameTheme _currentTheme;

	// Weather effects
	private WeatherEffects _weatherEffects;

	// Background elements
	private HorizonBackground _backgroundRenderer;

	// Swap effect manager
	private SwapEffectManager _swapEffectManager;

	// Enhanced graphics renderer
	private EnhancedGameRenderer _enhancedRenderer;
	private bool _enhancedGraphicsEnabled = false;

	// --- Responsive Layout ---
	private ResponsiveLayoutManager _responsiveLayoutManager;
	private Godot.Control _topPanel;
	private Godot.Control _leftPanel;
	private Godot.Control _rightPanel;
	private Godot.Control _gameFieldContainer;

	// UI References — nur GetNode verwenden!
	private BankBlockVisualizer _bankBlockVisualizer;
	private Godot.Label _scoreLabel;
	private Godot.Label _linesLabel;
	private Godot.Label _levelLabel;
	private Godot.Label _timeLabel;
	private Godot.VBoxContainer _nextPieceContainer;
	private Godot.GridContainer _nextPieceGrid;
	private Godot.Control _middleLineIndicator;
	private Godot.ProgressBar _middleLineProgress;
	private Godot.Label _balanceValueLabel;
	private Godot.ColorRect _gameOverOverlay;
	private Godot.Label _gameOverLabel;
	private Godot.Label _debugLabel;
	private Godot.Label _themeLabel;
	private Godot.Label _weatherLabel;
	private bool _showDebugHud = false;

	/// <summary>
	/// Set when a relayout is pending so that several size changes in one frame collapse into a
	/// single layout pass.
	/// </summary>
	private bool _relayoutQueued = false;

	// Orientierung — ein Farbband pro Spieler neben dem Spielfeld.
	private Godot.Texture2D _pillarTex;
	/// <summary>
	/// Guards the lazy load so a missing pillar texture is looked up once, not on every draw.
	/// </summary>
	private bool _pillarTexChecked;

	// Stress-Feedback — Angriff getroffen = rote Flash.
	private float _attackFlashUntil = 0f;
	private const float AttackFlashDuration = 0.8f;

	// HUD-Stats-Label im RightPanel (Level/Lines/Zeit).
	private Godot.Label _hudStatsLabel;

	// Atmosphäre — Maus verschwindet nach Stillstand, Midline-Flash.
	private float _mouseIdleTime = 0f;
	private float _mlShiftFlash = 0f;
	private const float MlShiftFlashSeconds = 0.6f;
	private bool _cursorHidden = false;
	private static Godot.Image _blankCursor;

	// Rematch-Hold-Balken am Game-Over und eine Kopie des NEW-GAME-Bindings.
	private Godot.PanelContainer _restartHoldPanel;
	private Godot.ProgressBar _restartHoldBar;
	private InputManager _restartInputRef;
	// Live Duel Panel
	private Godot.PanelContainer _livePanel;
	private Godot.Label _liveTitleLabel;
	private Godot.Label _liveScoreLabel;
	private Godot.Label _liveStatusLabel;
	// Gegnerisches Feld im Duell
	private LiveOpponentView _liveOppView;
	private bool _liveDone = false;

	// Ausschlag-Meter
	private int _lastPressureSide = 0;
	private bool _lastGoldPhaseFull = false;

	// Side-Stats — linker Seitenstreifen
	private Godot.PanelContainer _sideStats;
	private Godot.Label _sideStatsText;
	private double _sideStatsAccum = 0;

	// Multiplayer-/Turnier-Panel
	private RoomPlayPanel _roomPanel;
	// Turnier-Brücke
	private TournamentPlayPanel _tournamentPanel;
	private ulong _lastLiveDebugMs = 0;

	// Ghost-Replay-Duell — im selben LiveOpponentView-Frame wie die Live-Gegner.
	private LiveOpponentView _ghostView;
	private string _ghostSeenRef;

	// Netzwerk-Pausen — bis zu 3 Pausen × 60s.
	private int _livePausesUsed = 0;
	private float _livePauseLeft = 0f;
	private bool _livePauseTracking = false; // nur der angesteuerte Renderer tickt
	/// <summary>
	/// Holds the tick of the last Finish/Exit so a repeated request in the same window is ignored.
	/// </summary>
	private ulong _livePauseExitMs = 0; // one-shot Finish/Exit guard (ms tick)
	private const int LivePauseMax = 3;
	private const float LivePauseSeconds = 60f;
	// Countdown-Anzeige der laufenden Pause
	private Godot.Label _livePauseCountdown;

	// Live-Juice — Treffer-Flash, Combo-Shake, Midline-Puls und Takt-Atmen.
	private float _resonanceFlashUntil = 0f;
	private float _shakeX = 0f;
	private float _shakeY = 0f;
	private float _midlinePulse = 0f;
	private float _taktTint = 0f;

	// Focus-Dimmer — obere und untere Hälfte des Spielfelds
	private float _focusDimTop = 0f;
	private float _focusDimBottom = 0f;
	private const float FocusDimStrength = 0.22f;

	private bool _calmToastShown = false;
	private Godot.Label _infoToast;
	private Godot.Label _swapToast;
	private Godot.Label _gameOverLiveResult;
	private bool _rematchPolling;

	// Duell→Menü — bringt Main wieder zum MainMenu.
	/// <summary>
	/// Raised to hand control back to the main menu; the renderer does not switch scenes itself.
	/// Godot generates the ReturnToMainMenu signal from this delegate; the name must keep the
	/// EventHandler suffix.
	/// </summary>
	[Signal]
	public delegate void ReturnToMainMenuEventHandler();

	// Board settings — werden jedes Mal neu berechnet!
	/// <summary>
	/// Starts at the model's fixed cell size and is replaced when the layout is recalculated, so
	/// drawing must read this field rather than the constant.
	/// </summary>
	private float _cellSize = 20f;
	private float _boardOffsetX = 50f;
	private float _boardOffsetY = 50f;

	// Next pieces preview count
	private int _nextPiecesCount = 6;
	/// <summary>
	/// The 36px is added to the right-panel X in the desktop and tablet layouts so the panel sits
	/// past the player pillar. It is 0 when no pillar texture is loaded.
	/// </summary>
	private float PillarSpan => _pillarTex != null ? 36f : 0f; // 24px + 12px Luft

	public override void _Ready()
	{
		ZIndex = 0;

		// Nodes aus Szene suchen — die Layout-Nodes kommen alle aus GameRenderer.tscn.
		LoadNodes();

		// WICHTIG: ResponsiveLayoutManager finden und events verbinden
		_responsiveLayoutManager = GetNode<ResponsiveLayoutManager>("/root/Main/ResponsiveLayoutManager");
		if (_responsiveLayoutManager != null)
		{
			_responsiveLayoutManager.ScreenSizeChanged += OnScreenSizeChanged;
		}

		// For single-player mode (full HUD): always use maximized layout
		// For split-screen mode: use responsive layout
		if (HasFullHud() || !IsInSplitScreenMode())
		{
			GD.Print($"GameRenderer {Name}: _Ready - Forcing maximized layout (full HUD)");
			CalculateMaximizedSinglePlayerLayout();
		}
		else
		{
			CalculateResponsiveLayout();
		}

		CreateNextPieceGrids();

		// Bank-Block Visualizer hinzufügen
		_bankBlockVisualizer = new BankBlockVisualizer();
		AddChild(_bankBlockVisualizer);
		// This must run after the layout calculation above, so the visualizer gets the computed
		// cell size and offsets, not the field defaults.
		_bankBlockVisualizer.SetRenderSettings(_cellSize, _boardOffsetX, _boardOffsetY);

		// Initialize Theme-System
		_themeManager = new ThemeManager();
		AddChild(_themeManager);
		// The subscription comes before the initial OnThemeChanged call below, so a theme set
		// during construction is not missed.
		_themeManager.ThemeChanged += OnThemeChanged;

		// Initialize background elements
		_backgroundRenderer = new HorizonBackground();
		_backgroundRenderer.Name = "HorizonBackground";
		((Godot.CanvasItem)_backgroundRenderer).ZIndex = -1000;
		AddChild(_backgroundRenderer);

		var vignette = new VignetteOverlay();
		vignette.Name = "VignetteOverlay";
		AddChild(vignette);
		// Moving the vignette to child index 0 makes it draw before the other children added here.
		MoveChild(vignette, 0);

		// Ein gemeinsames Panel hinter dem Inhalt des RightPanel.
		if (_rightPanel != null)
		{
			var card = new Godot.Panel();
			card.Name = "RightPanelCard";
			var style = new Godot.StyleBoxFlat();
			style.BgColor = new Godot.Color(0.04f, 0.06f, 0.11f, 0.85f);
			style.SetCornerRadiusAll(12);
			style.BorderColor = new Godot.Color(1.00f, 0.84f, 0.42f, 0.22f);
			style.SetBorderWidthAll(1);
			card.AddThemeStyleboxOverride("panel", style);
			card.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
			card.OffsetLeft = -10;
			card.OffsetTop = -10;
			card.OffsetRight = 10;
			card.OffsetBottom = 10;
			card.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
			_rightPanel.AddChild(card);
			_rightPanel.MoveChild(card, 0);

			// Hud-Stats in den VBox, der die existierenden Labels hält
			var vbox = _rightPanel.GetNodeOrNull<Godot.VBoxContainer>(
				"RightPanelContent/Background/Container");
			if (vbox != null)
			{
				_hudStatsLabel = new Godot.Label();
				_hudStatsLabel.Name = "HudStatsLabel";
				_hudStatsLabel.HorizontalAlignment = Godot.HorizontalAlignment.Center;
				_hudStatsLabel.LabelSettings = new Godot.LabelSettings
				{
					FontSize = 16,
					FontColor = new Godot.Color(0.92f, 0.94f, 1f, 1f),
					LineSpacing = 6
				};
				// Luft über dem Stats-Label
				var gap = new Godot.Control();
				gap.CustomMinimumSize = new Godot.Vector2(0, 8);
				vbox.AddChild(gap);
				vbox.MoveChild(gap, 0);
				vbox.AddChild(_hudStatsLabel);
				vbox.MoveChild(_hudStatsLabel, 1);
				var midLine = vbox.GetNodeOrNull<Godot.Label>(
					"MiddleLineContainer/BalanceLabel");
				midLine?.AddThemeFontSizeOverride("font_size", 13);
			}

			// alle Labels zentriert ausrichten
			CenterLabelsIn(_rightPanel);
		}

		// Initialize swap effect manager
		_swapEffectManager = new SwapEffectManager();
		_swapEffectManager.Name = "SwapEffectManager";
		((Godot.CanvasItem)_swapEffectManager).ZIndex = 100;
		AddChild(_swapEffectManager);

		// Initialize enhanced graphics renderer (disabled by default)
		_enhancedRenderer = new EnhancedGameRenderer();
		_enhancedRenderer.Name = "EnhancedGameRenderer";
		// 50 is above the board and below the swap effects at 100.
		_enhancedRenderer.ZIndex = 50;
		((Godot.CanvasItem)_enhancedRenderer).Visible = _enhancedGraphicsEnabled;
		AddChild(_enhancedRenderer);

		// Applies the theme once at startup. Without a current theme nothing is applied until
		// ThemeChanged fires.
		if (_themeManager.CurrentTheme != null)
		{
			OnThemeChanged();
		}

		// No game is bound until SetGameManager is called. Handlers that use _gameManager have to
		// allow for null until then.
		_gameManager = null;
		Resized += OnRendererResized;
	}

	/// <summary>Neu-Layout nach Größenänderung zusammenfassen.</summary>
	private void OnRendererResized()
	{
		// Several Resized signals in one frame collapse into one deferred relayout; the flag stays
		// set until DeferredRelayout runs.
		if (_relayoutQueued) return;
		_relayoutQueued = true;
		CallDeferred(MethodName.DeferredRelayout);
	}

	private void DeferredRelayout()
	{
		// The flag is cleared before recalculating, so a resize caused by the relayout itself
		// queues another pass instead of being dropped.
		_relayoutQueued = false;
		RecalculateLayout();
	}

	/// <summary>Fläche für das Layout: die eigene Size; solange sie noch nicht gesetzt ist
	/// (vor dem Layout-Pass), die sichtbare Viewport-Fläche.</summary>
	private Godot.Vector2 GetLayoutSize()
	{
		Godot.Vector2 s = Size;
		// Below 50px on either axis the control has not been laid out yet, so the visible viewport
		// is used, or 1920x1080 when there is no viewport.
		if (s.X < 50f || s.Y < 50f)
			s = GetViewport()?.GetVisibleRect().Size ?? new Godot.Vector2(1920f, 1080f);
		return s;
	}

	/// <summary>
	/// Lädt alle Node-Referenzen aus der .tscn
	/// </summary>
	private void LoadNodes()
	{
		// Hauptpanel-Referenzen (aus .tscn)
		_topPanel = GetNode<Control>("%TopPanel");
		_leftPanel = GetNode<Control>("%LeftPanel");
		_rightPanel = GetNode<Control>("%RightPanel");
		_gameFieldContainer = GetNode<Control>("%GameFieldContainer");

		// UI-Labels direkt aus .tscn übernehmen
		_scoreLabel = GetNode<Label>("%ScoreLabel");
		_linesLabel = GetNode<Label>("%LinesLabel");
		_levelLabel = GetNode<Label>("%LevelLabel");
		_timeLabel = GetNode<Label>("%TimeLabel");
		_middleLineProgress = GetNode<ProgressBar>("%MiddleLineProgress");
		_balanceValueLabel = GetNode<Label>("%BalanceValueLabel");
		if (_balanceValueLabel != null)
		{
			// den längsten Entscheidungstext umbrechen, statt die Spalte zu sprengen.
			_balanceValueLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_balanceValueLabel.AddThemeFontSizeOverride("font_size", 12);
		}
		_nextPieceContainer = GetNode<VBoxContainer>("%NextPieceContainer");
		_gameOverOverlay = GetNode<ColorRect>("%GameOverOverlay");
		_gameOverLabel = GetNode<Label>("%GameOverLabel");
		_debugLabel = GetNode<Label>("%DebugLabel");
		_themeLabel = GetNode<Label>("%ThemeLabel");
		_weatherLabel = GetNode<Label>("%WeatherLabel");

		UpdateDebugHudVisibility();

		// Build-Kennung unten rechts
		var buildTag = new Label();
		buildTag.Text = "v0.1.23-alpha";
		buildTag.Modulate = new Color(1f, 1f, 1f, 0.38f);
		buildTag.MouseFilter = Control.MouseFilterEnum.Ignore;
		var tagLabel = buildTag;
		tagLabel.AddThemeFontSizeOverride("font_size", 11);
		tagLabel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight, Control.LayoutPresetMode.Minsize);
		tagLabel.OffsetLeft = -150;
		tagLabel.OffsetTop = -22;
		tagLabel.OffsetRight = -8;
		tagLabel.OffsetBottom = -6;
		tagLabel.HorizontalAlignment = Godot.HorizontalAlignment.Right;
		AddChild(tagLabel);

		GD.Print("GameRenderer: Loaded all nodes from .tscn");
	}

	private void OnScreenSizeChanged(ResponsiveLayoutManager.ScreenSize newSize, Godot.Vector2I resolution)
	{
		GD.Print($"GameRenderer: Screen size changed to {newSize} ({resolution.X}x{resolution.Y})");
		CalculateResponsiveLayout();
		UpdateLayoutPositions();
	}

	private void CalculateResponsiveLayout()
	{
		var viewport = GetViewport();
		if (viewport == null)
		{
			// Fallback: Use default layout
			GD.Print($"GameRenderer {Name}: Viewport is null, using fallback layout");
			_cellSize = 20f;
			_boardOffsetX = 50f;
			_boardOffsetY = 50f;
			return;
		}

		var screenSize = viewport.GetVisibleRect().Size;

		// Calculate based on screen size category
		if (_responsiveLayoutManager != null)
		{
			CalculateResponsiveLayoutWithManager(screenSize);
		}
		else
		{
			// Fallback layout calculation
			if (screenSize.X < 800 || screenSize.X < screenSize.Y)
			{
				CalculateMobileLayout(screenSize);
			}
			else
			{
				CalculateDesktopLayout(screenSize);
			}
		}
	}

	private void CalculateResponsiveLayoutWithManager(Godot.Vector2 screenSize)
	{
		var screenCategory = _responsiveLayoutManager.CurrentScreenSize;
		var aspectRatio = _responsiveLayoutManager.CurrentAspectRatio;

		GD.Print($"GameRenderer: Layout calculation for {screenCategory} ({aspectRatio}) - {screenSize.X}x{screenSize.Y}");

		float availableWidth;
		float availableHeight;
		float leftMargin;
		float topMargin;
		switch (screenCategory)
		{
			case ResponsiveLayoutManager.ScreenSize.Mobile:
				topMargin = 40f;
				leftMargin = 10f;
				availableWidth = screenSize.X - (2f * leftMargin);
				availableHeight = screenSize.Y - topMargin - 60f;
				break;

			case ResponsiveLayoutManager.ScreenSize.Tablet:
				topMargin = 50f;
				// Tablets get a narrower side margin in portrait (60px) than in landscape (120px).
				leftMargin = aspectRatio == ResponsiveLayoutManager.AspectRatio.Portrait ? 60f : 120f;
				availableWidth = screenSize.X - (2f * leftMargin);
				availableHeight = screenSize.Y - topMargin - 80f;
				break;

			default: // Desktop, Large
				topMargin = 60f;
				leftMargin = 60f;
				const float SidePadding = 40f;
				const float RightPanelWidth = 150f;
				// The width reserves side padding plus the right panel plus a 40px gutter, 230px
				// in total. The left margin is not subtracted here.
				availableWidth = screenSize.X - (SidePadding + RightPanelWidth + 40f);
				availableHeight = screenSize.Y - topMargin - 64f; // + Watch-Strip unter dem Feld
				break;
		}

		// Calculate cell size to fit available space
		float maxCellWidth = availableWidth / 13f; // 13 columns
		// The field is 13 columns by 34 rows, and the smaller fit wins. Example on desktop at
		// 1920x1080: width 1690/13 = 130, height 956/34 ≈ 28.1, so the cell is 28.1.
		float maxCellHeight = availableHeight / 34f; // 34 rows

		// Use the smaller dimension to ensure everything fits
		_cellSize = Godot.Mathf.Max(15f, Godot.Mathf.Min(maxCellWidth, maxCellHeight));

		// Ensure minimum playability but allow reasonable maximum
		_cellSize = Godot.Mathf.Min(_cellSize, 60f);

		// Center the game field horizontally
		float gameFieldWidth = 13f * _cellSize;
		float gameFieldHeight = 34f * _cellSize;
		float rightMargin = (screenCategory == ResponsiveLayoutManager.ScreenSize.Desktop
			|| screenCategory == ResponsiveLayoutManager.ScreenSize.Large) ? 170f : 0f;
		// Desktop centres between leftMargin and the 170px right reserve. Example: 60 + (1920 - 60
		// - 170 - 365.6) * 0.5 ≈ 722. Other categories centre on the full width.
		_boardOffsetX = (screenCategory == ResponsiveLayoutManager.ScreenSize.Desktop
			|| screenCategory == ResponsiveLayoutManager.ScreenSize.Large)
			? leftMargin + (screenSize.X - leftMargin - rightMargin - gameFieldWidth) * 0.5f
			: (screenSize.X - gameFieldWidth) * 0.5f;
		// The 20px floor stops the field from sliding off the left edge when it is wider than the
		// space.
		_boardOffsetX = Godot.Mathf.Max(20f, _boardOffsetX); // Minimum padding from left edge

		// Center the game field vertically in available space
		_boardOffsetY = topMargin + (availableHeight - gameFieldHeight) * 0.5f;

		GD.Print($"GameRenderer: {screenCategory} layout - CellSize: {_cellSize}, Board: ({_boardOffsetX}, {_boardOffsetY}), Size: {gameFieldWidth}x{gameFieldHeight}");
	}

	private void UpdateLayoutPositions()
	{
		// Positions are only updated when the manager exists. Without it the cell and offset
		// values change but the panels stay put.
		if (_responsiveLayoutManager == null)
			return;

		// Only update layout if we have full HUD elements
		if (_topPanel == null || _leftPanel == null || _rightPanel == null || _gameFieldContainer == null)
			return;

		var screenSize = GetLayoutSize();

		switch (_responsiveLayoutManager.CurrentScreenSize)
		{
			case ResponsiveLayoutManager.ScreenSize.Mobile:
				UpdateMobileLayoutPositions(screenSize);
				break;

			case ResponsiveLayoutManager.ScreenSize.Tablet:
				UpdateTabletLayoutPositions(screenSize);
				break;

			default: // Desktop, Large
				UpdateDesktopLayoutPositions(screenSize);
				break;
		}
	}

	private void UpdateDesktopLayoutPositions(Godot.Vector2 screenSize)
	{
		// Top panel
		_topPanel.Position = new Godot.Vector2(0, 0);
		_topPanel.Size = new Godot.Vector2(screenSize.X, 50);

		// Calculate game field dimensions
		float gameFieldWidth = 13f * _cellSize;
		float gameFieldHeight = 34f * _cellSize;

		// Left panel wird im Desktop-Layout nicht angezeigt.
		_leftPanel.Visible = false;

		// Right panel — volle Panel-Breite und Spielfeld-Höhe.
		float rightWidth = 132f;
		float rightHeight = gameFieldHeight;
		// The panel sits 12px after the field plus the pillar span. Example: 722 + 365.6 + 12 + 36
		// ≈ 1136.
		float rightX = _boardOffsetX + gameFieldWidth + 12f + PillarSpan; // neben dem Pfeiler
		// In a narrow window the panel is pinned 10px inside the right edge, even if that makes it
		// overlap the field.
		if (rightX + rightWidth > screenSize.X - 10f)
			rightX = screenSize.X - rightWidth - 10f; // bei schmalem Fenster am rechten Rand halten
		var rightY = _boardOffsetY;
		_rightPanel.Position = new Godot.Vector2(rightX, rightY);
		_rightPanel.Size = new Godot.Vector2(rightWidth, rightHeight);

		PositionOpponentView(_liveOppView);
		PositionOpponentView(_ghostView);

		// Game field
		_gameFieldContainer.Position = new Godot.Vector2(_boardOffsetX - 5f, _boardOffsetY - 5f);
		_gameFieldContainer.Size = new Godot.Vector2(gameFieldWidth + 10, gameFieldHeight + 10);

		GD.Print($"Desktop Layout: Game field at ({_boardOffsetX}, {_boardOffsetY}), Next pieces directly adjacent at ({rightX}, {rightY})");
	}

	private void UpdateTabletLayoutPositions(Godot.Vector2 screenSize)
	{
		// Top panel
		_topPanel.Position = new Godot.Vector2(0, 0);
		_topPanel.Size = new Godot.Vector2(screenSize.X, 50);

		if (_responsiveLayoutManager.CurrentAspectRatio == ResponsiveLayoutManager.AspectRatio.Portrait)
		{
			// Portrait: Game field on top, panels below
			float gameFieldHeight = 34f * _cellSize + 40f;
			_gameFieldContainer.Position = new Godot.Vector2(0, 60);
			_gameFieldContainer.Size = new Godot.Vector2(screenSize.X, gameFieldHeight);

			float panelY = 60f + gameFieldHeight + 10f;
			// Each panel is half the width minus 15. With the 10px left inset and the 20px start
			// of the right panel, the right panel ends 10px before the edge.
			float panelWidth = screenSize.X * 0.5f - 15f;

			// Panels side by side below
			_leftPanel.Position = new Godot.Vector2(10, panelY);
			_leftPanel.Size = new Godot.Vector2(panelWidth, screenSize.Y - panelY - 10f);
			_rightPanel.Position = new Godot.Vector2(panelWidth + 20f, panelY);
			_rightPanel.Size = new Godot.Vector2(panelWidth, screenSize.Y - panelY - 10f);
		}
		else
		{
			// Landscape: Panels on sides, game field in middle
			float panelWidth = 140f;
			float gameFieldWidth = 13f * _cellSize;
			float gameFieldHeight = 34f * _cellSize;

			_leftPanel.Position = new Godot.Vector2(10, 60);
			_leftPanel.Size = new Godot.Vector2(panelWidth, screenSize.Y - 70f);

			float rightWidth = 80f;
			float rightX = _boardOffsetX + gameFieldWidth + 8f + PillarSpan; // neben dem Pfeiler
			_rightPanel.Position = new Godot.Vector2(rightX, _boardOffsetY);
			_rightPanel.Size = new Godot.Vector2(rightWidth, gameFieldHeight);

			_gameFieldContainer.Position = new Godot.Vector2(_boardOffsetX - 5f, _boardOffsetY - 5f);
			_gameFieldContainer.Size = new Godot.Vector2(gameFieldWidth + 10, gameFieldHeight + 10);
		}
	}

	private void UpdateMobileLayoutPositions(Godot.Vector2 screenSize)
	{
		// Top panel
		_topPanel.Position = new Godot.Vector2(0, 0);
		_topPanel.Size = new Godot.Vector2(screenSize.X, 40);

		// Game field on top occupying most of the screen
		float gameFieldHeight = 34f * _cellSize + 20f;
		float topMargin = 50f;
		_gameFieldContainer.Position = new Godot.Vector2(0, topMargin);
		_gameFieldContainer.Size = new Godot.Vector2(screenSize.X, gameFieldHeight);

		// Panels below game field
		float panelY = topMargin + gameFieldHeight + 5f;
		// The same split as tablet with 5px gutters: the right panel starts at panelWidth+10 and
		// ends 5px before the edge.
		float panelWidth = screenSize.X * 0.5f - 7.5f;
		// This can go negative when the field already fills the screen height. The size is not
		// clamped.
		float panelHeight = screenSize.Y - panelY - 5f;

		_leftPanel.Position = new Godot.Vector2(5, panelY);
		_leftPanel.Size = new Godot.Vector2(panelWidth, panelHeight);
		_rightPanel.Position = new Godot.Vector2(panelWidth + 10f, panelY);
		_rightPanel.Size = new Godot.Vector2(panelWidth, panelHeight);

		GD.Print($"Mobile Layout: Game({_gameFieldContainer.Size}), UI panels at bottom");
	}

	/// <summary>
	/// Alle Labels rekursiv zentrieren; in BoxContainern füllen sie die Breite.
	/// </summary>
	private static void CenterLabelsIn(Godot.Node root)
	{
		foreach (var child in root.GetChildren(false))
		{
			if (child is Godot.Label label)
			{
				label.HorizontalAlignment = Godot.HorizontalAlignment.Center;
				// ExpandFill is only applied inside BoxContainers, where size flags govern width.
				// Elsewhere only the text alignment changes.
				if (label.GetParent() is Godot.BoxContainer)
					label.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
			}
			else if (child is Godot.ProgressBar bar && bar.GetParent() is Godot.BoxContainer)
			{
				// Fortschrittsbalken mittig statt gestreckt (Shrink-Center).
				bar.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
			}
			// Recursion covers every descendant, including children of labels and bars.
			CenterLabelsIn(child);
		}
	}

	/// <summary>
	/// Erstellt die Next-Piece-Slots im NextPieceContainer (Kind 0 ist die Überschrift).
	/// </summary>
	private void CreateNextPieceGrids()
	{
		if (_nextPieceContainer == null)
			return;

		// Alte Slot-Reste weg (Header ist Kind 0 und bleibt).
		var cached = _nextPieceContainer.GetChildren(false);
		// Iterating down to index 1 keeps the header at child 0. QueueFree removes the nodes only
		// at the end of the frame, so until then the new slots follow the old ones.
		for (int i = cached.Count - 1; i >= 1; i--)
			cached[i].QueueFree();

		// Header zentriert
		if (_nextPieceContainer.GetChildCount(false) > 0 &&
				_nextPieceContainer.GetChild(0, false) is Godot.Label hdrLbl)
		{
			hdrLbl.HorizontalAlignment = Godot.HorizontalAlignment.Center;
			hdrLbl.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
		}

		_nextPieceContainer.AddThemeConstantOverride("separation", 8);
		// This builds _nextPiecesCount slots (6). Each is a styled PanelContainer holding one
		// preview box.
		for (int i = 0; i < _nextPiecesCount; i++)
		{
			// Slot bekommt ein eigenes Chrome
			var slot = new Godot.PanelContainer();
			slot.Name = $"NextSlot_{i}";
			var slotStyle = new Godot.StyleBoxFlat();
			slotStyle.BgColor = new Godot.Color(0.03f, 0.05f, 0.1f, 0.75f);
			slotStyle.SetCornerRadiusAll(8);
			slotStyle.BorderColor = new Godot.Color(1, 1, 1, 0.07f);
			slotStyle.SetBorderWidthAll(1);
			((Godot.StyleBox)slotStyle).SetContentMarginAll(5);
			slot.AddThemeStyleboxOverride("panel", slotStyle);
			slot.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
			_nextPieceContainer.AddChild(slot);

			var gridNode = new NextPiecePreviewBox();
			gridNode.Name = $"NextPieceGrid_{i}";
			// The 60x60 minimum keeps a preview visible even before it has content to size it.
			gridNode.CustomMinimumSize = new Godot.Vector2(60, 60);
			slot.AddChild(gridNode);
		}
	}

	private void CalculateDesktopLayout(Godot.Vector2 screenSize)
	{
		GD.Print("GameRenderer: Using fallback desktop layout (ResponsiveLayoutManager not available)");

		float topMargin = 60f;
		float leftPanelWidth = 180f;
		float rightPanelWidth = 120f;
		float horizontalPadding = leftPanelWidth + rightPanelWidth + 40f;

		float availableWidth = screenSize.X - horizontalPadding;
		float availableHeight = screenSize.Y - topMargin - 20f;

		float maxCellWidth = availableWidth / 13f;
		float maxCellHeight = availableHeight / 34f;
		_cellSize = Godot.Mathf.Max(15f, Godot.Mathf.Min(maxCellWidth, maxCellHeight));
		_cellSize = Godot.Mathf.Min(_cellSize, 60f);

		float gameFieldWidth = 13f * _cellSize;
		float gameFieldHeight = 34f * _cellSize;

		// Spielfeld zwischen linkem Panel und rechtem Rand zentrieren
		float fieldAreaLeft = leftPanelWidth + 20f;
		// The field is centred between the left panel plus 20px and a 140px right reserve. This
		// reserve differs from the 120px right panel used for sizing.
		float fieldAreaWidth = screenSize.X - leftPanelWidth - 140f;
		_boardOffsetX = fieldAreaLeft + (fieldAreaWidth - gameFieldWidth) * 0.5f;
		_boardOffsetY = topMargin + (availableHeight - gameFieldHeight) * 0.5f;

		GD.Print($"GameRenderer: Fallback Desktop layout - CellSize: {_cellSize}, Board: ({_boardOffsetX}, {_boardOffsetY}), Size: {gameFieldWidth}x{gameFieldHeight}");
		GD.Print($"DESKTOP Layout: Screen {screenSize}, CellSize {_cellSize}, Board bei ({_boardOffsetX}, {_boardOffsetY})");
	}

	private void CalculateMobileLayout(Godot.Vector2 screenSize)
	{
		float availableWidth = screenSize.X * 0.9f;
		float availableHeight = screenSize.Y * 0.65f;

		float maxCellWidth = availableWidth / 13f;
		float maxCellHeight = availableHeight / 34f;
		// The fallback mobile and split-screen layouts use a 12px floor and no upper cap, unlike
		// the 15..60 range above.
		_cellSize = Godot.Mathf.Max(12f, Godot.Mathf.Min(maxCellWidth, maxCellHeight));

		float gameFieldWidth = 13f * _cellSize;
		float gameFieldHeight = 34f * _cellSize;

		// Horizontal zentriert, oben mit kleinem Abstand
		_boardOffsetX = (screenSize.X - gameFieldWidth) * 0.5f;
		_boardOffsetY = 30f;
		_boardOffsetX = Godot.Mathf.Max(10f, _boardOffsetX);

		GD.Print($"MOBILE Layout: Screen {screenSize}, CellSize {_cellSize}, Board bei ({_boardOffsetX}, {_boardOffsetY})");
		GD.Print($"Mobile: Spielfeld {gameFieldWidth}x{gameFieldHeight}, UI-Bereich ab Y={_boardOffsetY + gameFieldHeight + 20f}");
	}

	private void CalculateSplitScreenLayout(Godot.Vector2 containerSize)
	{
		float availableWidth = containerSize.X * 0.9f;
		float availableHeight = containerSize.Y * 0.85f;

		float maxCellWidth = availableWidth / 13f;
		float maxCellHeight = availableHeight / 34f;
		_cellSize = Godot.Mathf.Max(12f, Godot.Mathf.Min(maxCellWidth, maxCellHeight));

		float gameFieldWidth = 13f * _cellSize;
		float gameFieldHeight = 34f * _cellSize;

		// Im Container zentriert
		_boardOffsetX = (containerSize.X - gameFieldWidth) / 2f;
		_boardOffsetY = (containerSize.Y - gameFieldHeight) / 2f;

		GD.Print($"SPLIT-SCREEN Layout: Container {containerSize}, CellSize {_cellSize}, Board bei ({_boardOffsetX}, {_boardOffsetY})");
		GD.Print($"Split-Screen: Spielfeld {gameFieldWidth}x{gameFieldHeight}");
	}

	private bool IsInSplitScreenMode()
	{
		// Split-screen is decided only by the node name containing "GameRenderer_P".
		bool isPlayerRenderer = Name.ToString().Contains("GameRenderer_P");
		GD.Print($"GameRenderer {Name}: Split-Screen detection - IsPlayerRenderer: {isPlayerRenderer}");
		return isPlayerRenderer;
	}

	private bool HasFullHud()
	{
		return _leftPanel != null && _rightPanel != null && _gameFieldContainer != null;
	}

	// -----------------------------------------------------------------
	// GameManager binding
	// -----------------------------------------------------------------
	public GameManager BoundGameManager => _gameManager;

	public void SetGameManager(GameManager gameManager)
	{
		GD.Print($"GameRenderer: SetGameManager called with {gameManager}");
		// The previous manager's handlers are removed first, so rebinding does not leave the old
		// game driving this display.
		if (_gameManager != null)
		{
			_gameManager.ScoreChanged -= OnScoreChanged;
			_gameManager.LinesChanged -= OnLinesChanged;
			_gameManager.LevelChanged -= OnLevelChanged;
			_gameManager.LineClearedSignal -= OnLineCleared;
			_gameManager.GameEnded -= OnGameOver;
			_gameManager.PiecesSwapped -= OnPiecesSwapped;
			_gameManager.SwapFailed -= OnSwapFailed;
			_gameManager.TetrominoPlacedSignal -= OnTetrominoPlacedFx;
			_gameManager.ZenOverflow -= OnZenOverflow;
			_gameManager.GleichklangBonus -= OnGleichklangBonus;
		}

		_gameManager = gameManager;
		GD.Print($"GameRenderer {Name}: GameManager assigned: {_gameManager != null}");

		if (Name == "EmbeddedGameRenderer")
		{
			// Deferred so the embedded layout runs after the current call stack, once the node has
			// its final size.
			CallDeferred(nameof(CalculateEmbeddedLayoutDeferred));
		}

		if (_gameManager != null)
		{
			_gameManager.ScoreChanged += OnScoreChanged;
			_gameManager.LinesChanged += OnLinesChanged;
			_gameManager.LevelChanged += OnLevelChanged;
			_gameManager.LineClearedSignal += OnLineCleared;
			_gameManager.GameEnded += OnGameOver;
			_gameManager.PiecesSwapped += OnPiecesSwapped;
			_gameManager.SwapFailed += OnSwapFailed;
			// Placement-Feedback auf dem Haupt-Renderer
			_gameManager.TetrominoPlacedSignal += OnTetrominoPlacedFx;
			// Zen-Überlauf + Gleichklang-Bonus
			_gameManager.ZenOverflow += OnZenOverflow;
			_gameManager.GleichklangBonus += OnGleichklangBonus;

			// Duell-Ergebnis der Community-Ziele (nur Main-Renderer)
			if (Name == "GameRenderer" && CommunityGoalManager.Instance != null)
			{
				// Removing before adding keeps at most one subscription when SetGameManager is
				// called repeatedly.
				CommunityGoalManager.Instance.DuelResolved -= OnDuelResolved;
				CommunityGoalManager.Instance.DuelResolved += OnDuelResolved;
			}

			// A new binding starts without the previous game's game-over overlay.
			ClearGameOverOverlay();

			if (_enhancedRenderer != null)
			{
				_enhancedRenderer.SetGameManager(_gameManager);
				// The enhanced renderer receives the layout as it is now. Later layout changes
				// need to be passed again.
				_enhancedRenderer.SetLayout(_cellSize, _boardOffsetX, _boardOffsetY);
			}

			// The visualizer is connected only when the manager already has a Board. Otherwise it
			// keeps its previous components.
			if (_bankBlockVisualizer != null && _gameManager.Board != null)
			{
				_bankBlockVisualizer.SetGameComponents(_gameManager, _gameManager.Board);
				_bankBlockVisualizer.SetRenderSettings(_cellSize, _boardOffsetX, _boardOffsetY);
				GD.Print("🏦 BankBlockVisualizer connected to GameManager");
			}
			GD.Print($"GameRenderer: Connected to GameManager. Board: {_gameManager.Board}, Current State: {_gameManager.CurrentState}");
		}
	}

	// -----------------------------------------------------------------
	// Input connection
	// -----------------------------------------------------------------
	public void SetInputManager(InputManager inputManager)
	{
		if (inputManager != null)
		{
			inputManager.ThemeCycleRequested += OnThemeCycleRequested;
			inputManager.WeatherCycleRequested += OnWeatherCycleRequested;
			inputManager.EnhancedGraphicsToggleRequested += OnEnhancedGraphicsToggleRequested;
		}

		// Pass theme manager to enhanced renderer
		if (_enhancedRenderer != null && _themeManager != null)
		{
			// The theme manager is passed here rather than in _Ready, so it is handed over each
			// time an input manager is set.
			_enhancedRenderer.SetThemeManager(_themeManager);
		}
	}

	private void OnThemeCycleRequested()
	{
		_themeManager?.CycleToNextTheme();
	}

	private void OnWeatherCycleRequested()
	{
		_themeManager?.CycleToNextWeather();
	}

	private void OnEnhancedGraphicsToggleRequested()
	{
		ToggleEnhancedGraphics();
	}
}
