using Godot;
using System;
using System.Linq;

public partial class GameRenderer : Control
{
    public void ToggleEnhancedGraphics()
    {
        _enhancedGraphicsEnabled = !_enhancedGraphicsEnabled;
        if (_enhancedRenderer != null)
            _enhancedRenderer.Visible = _enhancedGraphicsEnabled;
        GD.Print("Enhanced Graphics: " + (_enhancedGraphicsEnabled ? "ENABLED" : "DISABLED"));
        QueueRedraw();
    }
    
    // Cleanup when exiting the tree
    public override void _ExitTree()
    {
        // Restore cursor if hidden (e.g., when returning to menu)
        SetCursorHidden(false);
        
        // Each handler is removed before the node leaves the tree so the manager's events never
        // call into a freed renderer.
        if (_gameManager != null)
        {
            _gameManager.ScoreChanged -= OnScoreChanged;
            _gameManager.LinesChanged -= OnLinesChanged;
            _gameManager.LevelChanged -= OnLevelChanged;
            _gameManager.LineClearedSignal -= OnLineCleared;
            _gameManager.GameEnded -= OnGameOver;
        }
        
        if (_themeManager != null)
        {
            _themeManager.ThemeChanged -= OnThemeChanged;
        }
        
        // Unsubscribe from events
        if (_gameManager != null)
        {
            // Repeating a removal is harmless, because taking away a handler that is no longer
            // subscribed does nothing; only this block also removes PiecesSwapped.
            _gameManager.ScoreChanged -= OnScoreChanged;
            _gameManager.LinesChanged -= OnLinesChanged;
            _gameManager.LevelChanged -= OnLevelChanged;
            _gameManager.LineClearedSignal -= OnLineCleared;
            _gameManager.GameEnded -= OnGameOver;
            _gameManager.PiecesSwapped -= OnPiecesSwapped;
        }
    }
    
    private void OnThemeChanged()
    {
        // Skipped without a theme so the swap colors, UI, weather and background are never updated
        // from a null theme.
        if (_themeManager?.CurrentTheme == null)
            return;
            
        _currentTheme = _themeManager.CurrentTheme;
        
        // Update swap effect colors
        if (_swapEffectManager != null)
        {
            // The swap effect gets the current piece color table whenever the theme changes.
            _swapEffectManager.UpdatePieceColors(_tetrominoColors);
        }
        
        // Update UI elements
        UpdateUITheme();
        
        // Update weather effects
        UpdateWeatherEffects();
        
        // Update background
        UpdateBackground();
        
        // Force redraw
        QueueRedraw();
        
        GD.Print($"Theme applied: {_currentTheme.ThemeName}");
    }
    
    private void UpdateUITheme()
    {
        if (_currentTheme == null)
            return;
            
        // Update text color for UI elements
        if (_scoreLabel != null)
            _scoreLabel.AddThemeColorOverride("font_color", _currentTheme.UITextColor);
        if (_linesLabel != null)
            _linesLabel.AddThemeColorOverride("font_color", _currentTheme.UITextColor);
        if (_levelLabel != null)
            _levelLabel.AddThemeColorOverride("font_color", _currentTheme.UITextColor);
        if (_timeLabel != null)
            _timeLabel.AddThemeColorOverride("font_color", _currentTheme.UITextColor);
    }
    
    private void UpdateWeatherEffects()
    {
        if (_weatherEffects == null || _themeManager == null)
            return;
            
        var condition = _themeManager.CurrentWeatherCondition;
        var intensity = _themeManager.CurrentWeatherIntensity;
        // Falls back to white particles when no theme is set.
        var particleColor = _currentTheme?.ParticleColor ?? Colors.White;
        
        _weatherEffects.UpdateWeatherEffects(condition, intensity, particleColor);
        
        GD.Print($"Weather effects updated: {condition} ({intensity})");
    }
    
    private void UpdateBackground()
    {
        if (_backgroundRenderer == null || _themeManager == null) 
            return;
            
        var timeOfDay = _themeManager.CurrentTimeOfDay;
        var weatherCondition = _themeManager.CurrentWeatherCondition;
        var weatherIntensity = _themeManager.CurrentWeatherIntensity;
        
        _backgroundRenderer.UpdateBackground(_currentTheme, timeOfDay, weatherCondition, weatherIntensity);
        
        GD.Print($"Background updated: {timeOfDay} - {weatherCondition} ({weatherIntensity})");
    }
    
    // Method to recreate UI for split-screen containers
    private void RecreateUIForSplitScreen()
    {
        // Clear existing UI elements
        foreach (Node child in GetChildren().Where(child => 
            (child is Label || child is VBoxContainer || child is HBoxContainer || child is ProgressBar || child is Control) &&
            child.Name != "AssetBackgroundRenderer" && child.Name != "WeatherEffects" && 
            child.Name != "SwapEffectManager" && child.Name != "EnhancedGameRenderer").ToArray())
        {
            // Because the filter includes every Control, this frees all Control children other
            // than the four named effect and renderer nodes, not just the HUD labels. A new
            // persistent child must be added to this exclusion list or it will be removed on the
            // next split-screen layout.
            child.QueueFree();
        }
        
        // Reset UI references
        _scoreLabel = null;
        // The nodes are only queued for freeing, so their references are cleared right away to
        // keep updates from writing to nodes that are about to be removed.
        _linesLabel = null;
        _levelLabel = null;
        _timeLabel = null;
        _nextPieceContainer = null;
        _middleLineProgress = null;
        
        // Recreate split-screen friendly UI
        CreateSplitScreenUI();
    }
    
    private void CreateSplitScreenUI()
    {
        // All positions are taken from the current size, so this must run after the container has
        // its final size; a later resize needs another layout pass.
        var containerSize = Size;
        
        // Compact top-left stats
        var statsContainer = new HBoxContainer();
        statsContainer.Position = new Vector2(5, 5);
        // The bar spans the container width minus 5 pixels on each side, matching the x offset of
        // 5.
        statsContainer.CustomMinimumSize = new Vector2(containerSize.X - 10, 30); // Leave width for next piece
        AddChild(statsContainer);
        
        _scoreLabel = new Label();
        _scoreLabel.Text = "Score: 0";
        _scoreLabel.HorizontalAlignment = HorizontalAlignment.Left;
        // One LabelSettings instance is shared by every compact label, so changing it changes all
        // of them at once.
        var compactLabelSettings = new LabelSettings();
        compactLabelSettings.FontSize = 12; // Smaller font
        _scoreLabel.LabelSettings = compactLabelSettings;
        statsContainer.AddChild(_scoreLabel);
        
        // Center stats
        var spacer1 = new Control();
        spacer1.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        statsContainer.AddChild(spacer1);
        
        var centerStatsContainer = new VBoxContainer();
        statsContainer.AddChild(centerStatsContainer);
        
        _levelLabel = new Label();
        _levelLabel.Text = Tr("Takt: 1");
        _levelLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _levelLabel.LabelSettings = compactLabelSettings;
        centerStatsContainer.AddChild(_levelLabel);
        
        _linesLabel = new Label();
        _linesLabel.Text = "Lines: 0";
        _linesLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _linesLabel.LabelSettings = compactLabelSettings;
        centerStatsContainer.AddChild(_linesLabel);
        
        // Right side timer
        var spacer2 = new Control();
        spacer2.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        statsContainer.AddChild(spacer2);
        
        _timeLabel = new Label();
        _timeLabel.Text = "00:00";
        _timeLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _timeLabel.LabelSettings = compactLabelSettings;
        statsContainer.AddChild(_timeLabel);
        
        // Compact next piece preview in top-right
        var nextPieceContainer = new VBoxContainer();
        // This holds the preview 85 pixels from the right edge; a container narrower than 85
        // pixels would put it at a negative x.
        nextPieceContainer.Position = new Vector2(containerSize.X - 85, 40);
        AddChild(nextPieceContainer);
        
        var nextLabel = new Label();
        nextLabel.Text = "Next";
        nextLabel.HorizontalAlignment = HorizontalAlignment.Center;
        nextLabel.LabelSettings = compactLabelSettings;
        nextPieceContainer.AddChild(nextLabel);
        
        _nextPieceContainer = nextPieceContainer;
        
        // Create compact grid-based display for the next piece
        // COMPACT LAYOUT: 1 GridContainer with 4 columns (maxWidth 4) and 16 ColorRects (max height 4)
        // This reduces UI nodes from ~55 to ~17 per player, improving performance with multiple splitscreen players
        _nextPieceGrid = new GridContainer();
        // This name is kept as it is for any lookup that finds the grid by name.
        _nextPieceGrid.Name = "NextPieceGrid_0"; // Keep name for compatibility
        // Four columns with 16 cells make a 4x4 grid, so cell index = row * 4 + column.
        _nextPieceGrid.Columns = 4; // Max tetromino width is 4
        _nextPieceGrid.CustomMinimumSize = new Vector2(40, 40);
        _nextPieceGrid.AddThemeConstantOverride("h_separation", 1); // Tight spacing
        _nextPieceGrid.AddThemeConstantOverride("v_separation", 1);
        nextPieceContainer.AddChild(_nextPieceGrid);
        
        // Create 16 ColorRects (4 columns x 4 rows) - max size for any tetromino
        // These will be positioned/resized in UpdateNextPiecePreview
        for (int cell = 0; cell < 16; cell++) // 4x4 = 16 cells
        {
            var cellRect = new ColorRect();
            cellRect.Color = new Color(0.1f, 0.1f, 0.1f, 0.3f); // Default dark background
            cellRect.CustomMinimumSize = new Vector2(8, 8); // Base size
            _nextPieceGrid.AddChild(cellRect);
        }
        // The compact layout always shows exactly one upcoming piece.
        _nextPiecesCount = 1; // Single piece preview
        
        // Compact middle line progress in bottom
        var middleLineContainer = new VBoxContainer();
        middleLineContainer.Position = new Vector2(5, containerSize.Y - 50);
        AddChild(middleLineContainer);
        
        var middleLineLabel = new Label();
        middleLineLabel.Text = "Balance";
        middleLineLabel.HorizontalAlignment = HorizontalAlignment.Left;
        middleLineLabel.LabelSettings = compactLabelSettings;
        middleLineContainer.AddChild(middleLineLabel);
        
        _middleLineProgress = new ProgressBar();
        _middleLineProgress.MinValue = 0;
        _middleLineProgress.MaxValue = 100;
        _middleLineProgress.Value = 50;
        _middleLineProgress.CustomMinimumSize = new Vector2(120, 12);
        // Thin brass-lined bar on the navy panel.
        var balanceBg = new StyleBoxFlat();
        balanceBg.BgColor = new Color(0.04f, 0.06f, 0.11f, 0.85f);
        balanceBg.SetCornerRadiusAll(3);
        balanceBg.BorderColor = new Color(1f, 0.84f, 0.42f, 0.25f);
        balanceBg.SetBorderWidthAll(1);
        _middleLineProgress.AddThemeStyleboxOverride("background", balanceBg);
        middleLineContainer.AddChild(_middleLineProgress);
        
        GD.Print($"Split-Screen UI created for container size {containerSize}");
    }
    
    // Layout recalculation method called externally (e.g., from GameLayoutManager)  
    public void RecalculateLayout()
    {
        GD.Print($"GameRenderer {Name}: Recalculating layout with size {Size}");
        
        // Any renderer with a full HUD takes the maximized layout even inside split screen; only
        // split-screen renderers without a full HUD rebuild the compact UI.
        if (HasFullHud() || !IsInSplitScreenMode())
        {
            // Single player or fullscreen: Use full-screen layout
            // In panelized multiplayer: Quad layout sets _fullHudActive, so we skip split-screen cramped sizing
            GD.Print($"GameRenderer {Name}: Full-HUD layout - maximiert für Größe {Size}");
            CalculateMaximizedSinglePlayerLayout();
        }
        else
        {
            // Legacy split-screen fallback (should rarely be used with new panel system)
            GD.Print($"GameRenderer {Name}: Split-Screen fallback (keine Panels), container {Size}");
            CalculateSplitScreenLayout(Size);
            // The split-screen UI is rebuilt on every layout pass, so labels and the preview grid
            // are recreated and earlier references become invalid.
            RecreateUIForSplitScreen();
        }
        
        // Update BankBlockVisualizer with new layout
        if (_bankBlockVisualizer != null)
        {
            // The visualizer keeps its own copy of cell size and offsets, so it must be refreshed
            // after every layout pass or its overlays would stop lining up with the board.
            _bankBlockVisualizer.SetRenderSettings(_cellSize, _boardOffsetX, _boardOffsetY);
        }
        
        QueueRedraw();
    }
    
    private void CalculateMaximizedSinglePlayerLayout()
    {
        // Get full screen dimensions  
        var screenSize = GetLayoutSize();
        
        GD.Print($"GameRenderer: MAXIMIZED Single Player Layout for screen {screenSize.X}x{screenSize.Y}");
        
        // Reserve minimal space only for essential UI
        float topUIHeight = 64;    // Compact top area for score/lines/level
        float leftMargin = 40;     // Reduced left margin
        float rightUIWidth = 150;  // Reduced space for score panel
        float sideMargin = 30;     // Reduced side margin
        
        // Calculate available space for 13x34 board
        float availableWidth = screenSize.X - leftMargin - rightUIWidth - sideMargin;
        float availableHeight = screenSize.Y - topUIHeight * 2; // Reserve space top and bottom for labels
        
        // Calculate cell size for both dimensions
        float cellSizeByWidth = availableWidth / 13f;   // Board width in cells
        float cellSizeByHeight = availableHeight / 34f; // Board height in cells
        
        // The smaller of the two fits wins, so the whole 13x34 board fits both ways. Example: a
        // 1920x1080 screen gives (1920-40-150-30)/13 ≈ 130.8 by width and (1080-128)/34 = 28 by
        // height, so the cell size is 28.
        _cellSize = Mathf.Min(cellSizeByWidth, cellSizeByHeight);
        
        // More lenient cell size limits for bigger boards
        _cellSize = Mathf.Max(10, _cellSize);  // Minimum reasonable size
        _cellSize = Mathf.Min(80, _cellSize);  // Higher maximum for larger screens
        
        float boardWidth = GameBoard.BOARD_WIDTH * _cellSize;
        float boardHeight = GameBoard.BOARD_HEIGHT * _cellSize;
        
        // Center the board on the screen
        _boardOffsetX = (screenSize.X - boardWidth) * 0.5f;
        _boardOffsetY = (screenSize.Y - boardHeight) * 0.5f;
        
        // Keep the board off the left edge and below the top HUD
        _boardOffsetX = Mathf.Max(10, _boardOffsetX);
        _boardOffsetY = Mathf.Max(62, _boardOffsetY);
        
        GD.Print($"GameRenderer: MAXIMIZED Layout Result - CellSize: {_cellSize}, Board: ({_boardOffsetX}, {_boardOffsetY}), BoardSize: {boardWidth}x{boardHeight}");
        
        // Update UI positions
        UpdateLayoutPositions();
    }

    public override void _Draw()
    {
        if (_gameManager == null)
        {
            DrawRect(new Rect2(10, 10, 300, 120), Colors.Red);
            Color textColor = _currentTheme?.UITextColor ?? Colors.White;
            DrawString(GetThemeDefaultFont(), new Vector2(20, 30), "GameManager ist null", 
                      HorizontalAlignment.Left, -1, 16, textColor);
            DrawString(GetThemeDefaultFont(), new Vector2(20, 50), $"Renderer: {Name}", 
                      HorizontalAlignment.Left, -1, 14, textColor);
            DrawString(GetThemeDefaultFont(), new Vector2(20, 70), "Warte auf SetGameManager()", 
                      HorizontalAlignment.Left, -1, 14, textColor);
            DrawString(GetThemeDefaultFont(), new Vector2(20, 90), $"IsInsideTree: {IsInsideTree()}", 
                      HorizontalAlignment.Left, -1, 12, textColor);
            DrawString(GetThemeDefaultFont(), new Vector2(20, 110), $"Parent: {GetParent()?.Name}", 
                      HorizontalAlignment.Left, -1, 12, textColor);
            
            // Debug: Log that we're trying to draw but no GameManager
            if (Engine.GetProcessFrames() % 60 == 0) // Every second
                GD.Print($"GameRenderer {Name} still has null GameManager after {Engine.GetProcessFrames()} frames");
            return;
        }
        
        if (_gameManager.Board == null)
        {
            DrawRect(new Rect2(10, 10, 200, 50), Colors.Yellow);
            Color textColor = _currentTheme?.UITextColor ?? Colors.Black;
            DrawString(GetThemeDefaultFont(), new Vector2(20, 30), "Game not started", 
                      HorizontalAlignment.Left, -1, 16, textColor);
            return;
        }

        // Background gradient behind the whole table, then a dark-water
        // vignette for focus on the playfield.
        DrawSceneGrading();

        // Combo screen-shake: offset the board for this frame only.
        bool shaking = _shakeX != 0f || _shakeY != 0f;
        // The shake offset is added to the board origin for this frame only and is subtracted
        // again after the field layers, so the stored layout offsets never drift; any early return
        // placed between the two steps would leave the board permanently shifted.
        if (shaking) { _boardOffsetX += _shakeX; _boardOffsetY += _shakeY; }

        // The Enhanced 3D system draws the whole board; the legacy flat
        // rendering is the alternative. Only one may paint.
        if (!_enhancedGraphicsEnabled)
        {
            DrawBoard();
            DrawBankBlockOverlays();
            DrawFusionBlockOverlays();
            DrawLineResonanceOverlays();
            DrawZigguratOverlays();
            DrawCurrentTetromino();
            DrawMiddleLine();
            DrawResonanceFlash();
            // Juice after the level
            DrawJuice();
            DrawFocusAssistDim();
        }

        // Undoes the shake offset applied above; it must run before the daily objective and debug
        // text so those stay fixed while the board shakes.
        if (shaking) { _boardOffsetX -= _shakeX; _boardOffsetY -= _shakeY; }

        // Daily-Challenge objective — right on the field.
        if (_gameManager.CurrentMode == GameMode.DailyChallenge && _gameManager.CurrentDailyObjective != null)
        {
            DailyObjective ob = _gameManager.CurrentDailyObjective;
            // Won shows gold, Failed shows red, and every other status shows near-white.
            Color oColor = ob.Status == DailyObjectiveStatus.Won    ? Colors.Gold
                          : ob.Status == DailyObjectiveStatus.Failed ? new Color(1f, 0.45f, 0.45f)
                          : new Color(1f, 1f, 1f, 0.92f);
            DrawString(GetThemeDefaultFont(), new Vector2(Size.X / 2f - 260, 74),
                       $"🎯 {ob.GetTitle()}",
                       HorizontalAlignment.Center, 520, 16, oColor);
            DrawString(GetThemeDefaultFont(), new Vector2(Size.X / 2f - 260, 96),
                       ob.GetProgressText(_gameManager),
                       HorizontalAlignment.Center, 520, 14, oColor);
        }

        
        // Only draw debug HUD if enabled (default is off for split-screen)
        if (_showDebugHud)
        {
            Color textColor = _currentTheme?.UITextColor ?? Colors.White;
            
            // Theme debug
            if (_currentTheme != null)
            {
                DrawString(GetThemeDefaultFont(), new Vector2(10, Size.Y - 100), 
                          $"Theme: {_currentTheme.ThemeName}", 
                          HorizontalAlignment.Left, -1, 14, textColor);
                // Only the theme is null-checked here; these lines also read the theme manager.
                DrawString(GetThemeDefaultFont(), new Vector2(10, Size.Y - 80), 
                          $"Zeit: {_themeManager.CurrentTimeOfDay}", 
                          HorizontalAlignment.Left, -1, 14, textColor);
                DrawString(GetThemeDefaultFont(), new Vector2(10, Size.Y - LivePauseSeconds), 
                          $"Wetter: {_themeManager.CurrentWeatherCondition} ({_themeManager.CurrentWeatherIntensity})", 
                          HorizontalAlignment.Left, -1, 14, textColor);
                DrawString(GetThemeDefaultFont(), new Vector2(10, Size.Y - 40), 
                          "X: Steine tauschen, F1: Zeit, F2: Wetter, F3: Enhanced Graphics, F4: Debug", 
                          HorizontalAlignment.Left, -1, 12, textColor);
                DrawString(GetThemeDefaultFont(), new Vector2(10, Size.Y - 20), 
                          $"Enhanced Graphics: {(_enhancedGraphicsEnabled ? "AN" : "AUS")}", 
                          HorizontalAlignment.Left, -1, 12, _enhancedGraphicsEnabled ? Colors.Green : Colors.Red);
            }
            
            DrawString(GetThemeDefaultFont(), new Vector2(400, 100), 
                      $"State: {_gameManager.CurrentState}", 
                      HorizontalAlignment.Left, -1, 16, textColor);
            
            DrawString(GetThemeDefaultFont(), new Vector2(400, 120), 
                      $"Top: {_gameManager.TopTetromino?.Type} at {_gameManager.TopTetromino?.Position}", 
                      HorizontalAlignment.Left, -1, 16, textColor);
            
            DrawString(GetThemeDefaultFont(), new Vector2(400, 140), 
                      $"Bottom: {_gameManager.BottomTetromino?.Type} at {_gameManager.BottomTetromino?.Position}", 
                      HorizontalAlignment.Left, -1, 16, textColor);
            
            DrawString(GetThemeDefaultFont(), new Vector2(400, 160), 
                      $"MiddleLine: {_gameManager.Board.MiddleLine}", 
                      HorizontalAlignment.Left, -1, 16, textColor);
            
            // Swap budget display
            var swapColor = _gameManager.CanSwapPieces() ? Colors.Green : Colors.Red;
            DrawString(GetThemeDefaultFont(), new Vector2(400, 180), 
                      $"Swaps: {_gameManager.GetSwapsUsedThisRound()}/{_gameManager.GetMaxSwapsPerRound()} (Runde {_gameManager.GetCurrentRoundNumber()})", 
                      HorizontalAlignment.Left, -1, 14, swapColor);
        }
    }
    
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Debug HUD toggle only; gameplay actions go through the action map
        // so multiple players can share one keyboard.
        if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            if (key.Keycode == Key.F4)
            {
                _showDebugHud = !_showDebugHud;
                UpdateDebugHudVisibility();
                QueueRedraw();
            }
        }
    }
    
    // Method to show/hide debug HUD
    private void UpdateDebugHudVisibility()
    {
        if (_debugLabel != null)
            _debugLabel.Visible = _showDebugHud;
        if (_themeLabel != null)
            _themeLabel.Visible = _showDebugHud;
        if (_weatherLabel != null)
            _weatherLabel.Visible = _showDebugHud;
    }
    
    public override void _Process(double delta)
    {
        // Update UI
        if (_gameManager != null && _gameManager.CurrentState == GameState.Playing)
        {
            UpdateTimeLabel();
            UpdateMiddleLineIndicator();
            UpdateNextPiecePreview();
        }
        UpdateFocusAssist(delta);
        UpdateCalmStartToast();
        UpdateJuice(delta);
        UpdateLiveMatch(delta);
        UpdateRoomPanel();
        UpdateTournamentPanel();
        UpdatePressureGoldBanner();
        UpdateSideStatsPanel(delta);
        UpdateGhostView();
        UpdateFieldFeedback(delta);
        
        // Redraws every frame, so _Draw runs each frame even when nothing has changed.
        QueueRedraw(); // Always redraw for animations
    }
    
    // MARK: - Scene Atmosphere
    // Contrast gradient behind the board + side vignette, scaled to the
    // player's panel. Drawn before all playfield layers so field content
    // stays on top.

    private void DrawSceneGrading()
    {
        var size = Size;
        // The dividing line sits at the bottom edge of the middle-line row, which is why one row
        // is added. Without a board it falls back to half the panel height.
        float pitchBottom = (_gameManager?.Board != null)
            ? _boardOffsetY + (_gameManager.Board.MiddleLine + 1) * _cellSize
            : size.Y * 0.5f;

        // Deep navy over the upper board half
        var navyTop = new Color(0.02f, 0.04f, 0.11f, 0.5f);
        var navyClear = new Color(0.02f, 0.04f, 0.11f, 0f);
        // Vertex colors fade from half-alpha navy at the top to transparent at the dividing line,
        // so the gradient ends softly at the middle line.
        DrawPolygon(new Vector2[]
        {
            Vector2.Zero, new Vector2(size.X, 0), new Vector2(size.X, pitchBottom), new Vector2(0, pitchBottom)
        }, new[] { navyTop, navyTop, navyClear, navyClear });

        // Warm wood-brown warmth pooling over the lower board half
        var warmClear = new Color(0.3f, 0.16f, 0.03f, 0f);
        var warm = new Color(0.3f, 0.16f, 0.03f, 0.38f);
        DrawPolygon(new Vector2[]
        {
            new Vector2(0, pitchBottom), new Vector2(size.X, pitchBottom),
            new Vector2(size.X, size.Y), new Vector2(0, size.Y)
        }, new[] { warmClear, warmClear, warm, warm });

        // Side darkening vignette (left / right edges) to frame the board.
        var dark = new Color(0f, 0.01f, 0.04f, 0.42f);
        var darkClear = new Color(0f, 0.01f, 0.04f, 0f);
        // Each side vignette covers 16% of the panel width. Example: on an 800-pixel panel that is
        // 128 pixels per side.
        float edge = size.X * 0.16f;
        DrawPolygon(new Vector2[]
        {
            Vector2.Zero, new Vector2(edge, 0), new Vector2(edge, size.Y), new Vector2(0, size.Y)
        }, new[] { dark, darkClear, darkClear, dark });
        DrawPolygon(new Vector2[]
        {
            new Vector2(size.X - edge, 0), new Vector2(size.X, 0),
            new Vector2(size.X, size.Y), new Vector2(size.X - edge, size.Y)
        }, new[] { darkClear, dark, dark, darkClear });
    }

    // MARK: - Pillar Opponents

    // Width of one pillar image for layout.
    private float PillarImageWidth => Mathf.Max(14f, _cellSize * 1.05f);

    private void PositionOpponentView(LiveOpponentView view)
    {
        // The view can be freed between frames, so validity is checked before it is positioned.
        if (view is null || !GodotObject.IsInstanceValid(view)) return;
        float availableHeight = GetLayoutSize().Y - 70f - 14f;
        // Opponent views get the space to the left of the board minus one pillar span and padding,
        // but never less than 180 pixels, even when that overlaps the board.
        float availableWidth = Mathf.Max(180f, _boardOffsetX - PillarSpan - 24f);
        view.SetCellSize(LiveOpponentView.CellForCount(1, availableHeight, availableWidth, 58f));
        view.Position = new Vector2(12f, 70f);
    }

    // MARK: - 3D Block Rendering
    // Faceted block shading with top highlight, visible borders, and an
    // active-piece cue for the falling tetromino. The Effects option adds
    // extra glow behind blocks.

    private void DrawStyledCell(Rect2 cellRect, Color color, bool activePiece = false)
    {
        // The inset is at least 1 pixel, so neighbouring blocks always keep a visible gap.
        float inset = Mathf.Max(1f, _cellSize * 0.07f);
        Rect2 blockRect = cellRect.Grow(-inset);

        // Glow layers are drawn first so the block paints over them; if no settings exist, effects
        // default to on.
        if (Settings.Instance?.EffectsEnabled ?? true)
        {
            DrawRect(cellRect.Grow(_cellSize * 0.18f),
                     new Color(color.R, color.G, color.B, 0.10f));
            DrawRect(cellRect.Grow(_cellSize * 0.07f),
                     new Color(color.R, color.G, color.B, 0.16f));
        }

        // Base color
        DrawRect(blockRect, color);

        // Inner light face
        var lightRect = blockRect.Grow(-Mathf.Max(2f, blockRect.Size.X * 0.24f));
        // Each channel is raised by 0.38 and clamped, so bright colors turn almost white on the
        // inner face.
        var lightColor = new Color(
            Mathf.Clamp(color.R + 0.38f, 0f, 1f),
            Mathf.Clamp(color.G + 0.38f, 0f, 1f),
            Mathf.Clamp(color.B + 0.38f, 0f, 1f),
            0.85f);
        DrawRect(lightRect, lightColor);

        // Bevel cues: diagonal lines plus a slim top highlight strip, so
        // every block reads as a beveled piece even when adjacent colors
        // are close in hue.
        var topLine = new Color(1f, 1f, 1f, activePiece ? 0.45f : 0.30f);
        DrawLine(blockRect.Position, blockRect.End, topLine, 1.2f);
        DrawLine(new Vector2(blockRect.End.X, blockRect.Position.Y),
                 new Vector2(blockRect.Position.X, blockRect.End.Y),
                 topLine, 1.2f);
        DrawRect(new Rect2(blockRect.Position,
                           new Vector2(blockRect.Size.X, Mathf.Max(1f, blockRect.Size.Y * 0.14f))),
                 new Color(1f, 1f, 1f, 0.20f));

        // Outer border; active-piece cue.
        if (activePiece)
            DrawRect(blockRect, new Color(1f, 1f, 1f, MlShiftFlashSeconds), false, 1.5f);
        else
            DrawRect(blockRect, new Color(0f, 0f, 0f, 0.35f), false, 1.2f);

    }
}
