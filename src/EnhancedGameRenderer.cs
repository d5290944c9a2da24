/*
 * Draws a two-sided falling-block board on a full-screen Godot control and animates what happens
 * on it. Setters hand it a game manager, a theme manager and a pixel layout. The game manager's
 * line-cleared and piece-placed signals create glow effects and particles, and _Process ages these
 * each frame before requesting a redraw. _Draw then paints, in order, the board cells, the ghost
 * and live pieces for the top and bottom areas, the particles, the middle line and the row glows,
 * so later layers cover earlier ones. The display states for the two live pieces are shared
 * between the per-frame update and the drawing code, and both of them advance the rotation.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Enhanced game renderer with realistic tetromino textures and modern aesthetics
/// </summary>
public partial class EnhancedGameRenderer : Godot.Control
{
    /// <summary>
    /// Source of the board, the two live pieces and the signals; it is null until SetGameManager is
    /// called, and while it is null _Process and _Draw do nothing.
    /// </summary>
    private GameManager _gameManager;
    private ThemeManager _themeManager;
    /// <summary>
    /// Theme last read from _themeManager; while it is null, the grid and middle-line colours fall
    /// back to fixed defaults.
    /// </summary>
    private GameTheme _currentTheme;
    
    // Animation systems
    private AnimatedTetromino _animatedTopTetromino;
    /// <summary>
    /// Smoothed display state for the bottom-area piece; the field above holds the same for the
    /// top-area piece. Both are seeded by InitializeAnimatedTetrominos and kept in step with the
    /// real pieces every frame.
    /// </summary>
    private AnimatedTetromino _animatedBottomTetromino;
    /// <summary>
    /// Active glows, one per cleared row, which UpdateLineClearEffects ages and removes.
    /// </summary>
    private List<LineClearEffect> _activeClearEffects = new();
    /// <summary>
    /// Placement sparks in control-local pixels; each is removed once its lifetime runs out or it
    /// shrinks below half a pixel.
    /// </summary>
    private List<PlacementParticle> _placementParticles = new();
    /// <summary>
    /// Lerp weight per second for position. At 60 frames per second a frame's weight is 3 × 0.0167
    /// ≈ 0.05, so each frame closes about 5% of the remaining gap.
    /// </summary>
    private const float ANIMATION_SPEED = 3.0f; // Faster, smoother animations
    
    // Layout variables
    private float _cellSize = 20.0f;
    /// <summary>
    /// Pixel layout used by every draw call: the cell at column x, row y covers the square starting
    /// at (_boardOffsetX + x·_cellSize, _boardOffsetY + y·_cellSize). The defaults hold until
    /// SetLayout is called.
    /// </summary>
    private float _boardOffsetX = 50.0f;
    private float _boardOffsetY = 50.0f;

    // Modern color palette
    private readonly Dictionary<TetrominoType, Color> _modernTetrominoColors = new()
    {
        { TetrominoType.I, new Color(0.2f, 0.8f, 0.9f, 1.0f) }, // Cyan
        { TetrominoType.O, new Color(0.9f, 0.7f, 0.2f, 1.0f) }, // Golden yellow
        { TetrominoType.T, new Color(0.7f, 0.3f, 0.9f, 1.0f) }, // Purple
        { TetrominoType.S, new Color(0.3f, 0.9f, 0.4f, 1.0f) }, // Bright green
        { TetrominoType.Z, new Color(0.9f, 0.3f, 0.4f, 1.0f) }, // Coral red
        { TetrominoType.J, new Color(0.3f, 0.5f, 0.9f, 1.0f) }, // Blue
        { TetrominoType.L, new Color(0.9f, 0.5f, 0.2f, 1.0f) }  // Orange
    };

    /// <summary>
    /// Sets up the control so that its local coordinates span the whole parent area, which is where
    /// the board offsets are measured from.
    /// </summary>
    public override void _Ready()
    {
        // Position renderer on top of everything for game element animations
        this.ZIndex = 50;
        
        // Set anchors to full screen
        this.AnchorLeft = 0.0f;
        this.AnchorTop = 0.0f;
        this.AnchorRight = 1.0f;
        this.AnchorBottom = 1.0f;
        
        // Ensure no offset
        this.OffsetLeft = 0.0f;
        // With zero offsets the rectangle matches the anchored area exactly, so nothing shifts the
        // drawn board away from the offsets given to SetLayout.
        this.OffsetTop = 0.0f;
        this.OffsetRight = 0.0f;
        this.OffsetBottom = 0.0f;
        
        GD.Print("EnhancedGameRenderer initialized with modern color palette");
    }

    /// <summary>
    /// Subscribes to the game signals of this manager, after leaving those of the one before, so a
    /// second call with the same manager does not double any effect.
    /// </summary>
    public void SetGameManager(GameManager gameManager)
    {
        if (_gameManager != null)
        {
            _gameManager.LineClearedSignal -= OnLineCleared;
            _gameManager.TetrominoPlacedSignal -= OnTetrominoPlaced;
        }
        _gameManager = gameManager;
        // A null manager only unsubscribes. The animated piece states and active effects stay as
        // they were, and _Process stops updating them.
        if (_gameManager != null)
        {
            _gameManager.LineClearedSignal += OnLineCleared;
            _gameManager.TetrominoPlacedSignal += OnTetrominoPlaced;
            // Seeds both display states at the pieces' current positions and rotations; a side
            // whose piece is null keeps its previous state.
            InitializeAnimatedTetrominos();
        }
    }

    public void SetThemeManager(ThemeManager themeManager)
    {
        _themeManager = themeManager;
        if (_themeManager != null)
        {
            _themeManager.ThemeChanged += OnThemeChanged;
            // Reads the current theme immediately rather than waiting for the first ThemeChanged
            // event.
            OnThemeChanged();
        }
    }

    /// <summary>
    /// Stores the pixel size of one cell and the board's top-left corner. Only drawing and newly
    /// spawned particles use these values, so existing particles keep their old pixel positions.
    /// </summary>
    public void SetLayout(float cellSize, float boardOffsetX, float boardOffsetY)
    {
        _cellSize = cellSize;
        _boardOffsetX = boardOffsetX;
        _boardOffsetY = boardOffsetY;
    }

    private void OnThemeChanged()
    {
        // A manager without a current theme leaves the previous theme in place and requests no
        // redraw.
        if (_themeManager?.CurrentTheme != null)
        {
            _currentTheme = _themeManager.CurrentTheme;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Builds fresh display states that match each live piece exactly, with no animation pending.
    /// Rotation is stored in degrees as Rotation × 90, so rotation 3 becomes 270. IsInitialized is
    /// left unset here, so the first update pass seeds the states again from the pieces.
    /// </summary>
    private void InitializeAnimatedTetrominos()
    {
        if (_gameManager?.TopTetromino != null)
        {
            _animatedTopTetromino = new AnimatedTetromino
            {
                CurrentPosition = _gameManager.TopTetromino.Position,
                TargetPosition = _gameManager.TopTetromino.Position,
                CurrentRotation = _gameManager.TopTetromino.Rotation * 90.0f,
                TargetRotation = _gameManager.TopTetromino.Rotation * 90.0f,
                Type = _gameManager.TopTetromino.Type,
                IsAnimating = false,
                AnimationSpeed = ANIMATION_SPEED
            };
        }
        
        if (_gameManager?.BottomTetromino != null)
        {
            _animatedBottomTetromino = new AnimatedTetromino
            {
                CurrentPosition = _gameManager.BottomTetromino.Position,
                TargetPosition = _gameManager.BottomTetromino.Position,
                CurrentRotation = _gameManager.BottomTetromino.Rotation * 90.0f,
                TargetRotation = _gameManager.BottomTetromino.Rotation * 90.0f,
                Type = _gameManager.BottomTetromino.Type,
                IsAnimating = false,
                AnimationSpeed = ANIMATION_SPEED
            };
        }
    }

    /// <summary>
    /// Per-frame driver: advances piece animations, glows and particles by the frame time. It
    /// requests a redraw every frame because the middle-line pulse and the effects change
    /// continuously.
    /// </summary>
    public override void _Process(double delta)
    {
        // Without a manager nothing ages, so effects freeze until one is set.
        if (_gameManager == null) return;
        
        float dt = (float)delta;
        
        // Update animated tetromino positions and rotations
        UpdateTetrominoAnimations(dt);
        
        // Update line clearing effects
        UpdateLineClearEffects(dt);
        
        // Update placement particles
        UpdatePlacementParticles(dt);
        
        QueueRedraw();
    }
    
    private void UpdateTetrominoAnimations(float delta)
    {
        if (_gameManager.TopTetromino != null)
        {
            // The field itself is passed by ref so the update lands in the stored state; a side
            // whose piece is null is left untouched.
            UpdateSingleTetrominoAnimation(ref _animatedTopTetromino, _gameManager.TopTetromino, delta);
        }
        
        if (_gameManager.BottomTetromino != null)
        {
            UpdateSingleTetrominoAnimation(ref _animatedBottomTetromino, _gameManager.BottomTetromino, delta);
        }
    }

    /// <summary>
    /// Moves one display state toward its piece, with position following a lerp and rotation
    /// following the shortest angle. If the piece type changed, or the state was never flagged
    /// initialized, the state snaps to the piece and the rest is skipped, so a new piece appears in
    /// place instead of sliding from the previous piece's spot.
    /// </summary>
    private void UpdateSingleTetrominoAnimation(ref AnimatedTetromino animated, Tetromino target, float delta)
    {
        // Reinitialize when the piece type changes or it was never initialized
        if (animated.Type != target.Type || !animated.IsInitialized)
        {
            animated.Type = target.Type;
            animated.CurrentPosition = target.Position;
            animated.TargetPosition = target.Position;
            animated.CurrentRotation = target.Rotation * 90.0f;
            animated.TargetRotation = target.Rotation * 90.0f;
            animated.IsAnimating = false;
            animated.IsInitialized = true;
            animated.AnimationSpeed = ANIMATION_SPEED;
            return; // Skip animation this frame since we just reinitialized
        }
        
        // Update target position only if it actually changed
        Vector2 newTargetPos = target.Position;
        // Only a real change of grid position starts an animation; an unchanged target leaves
        // IsAnimating as it is.
        if (animated.TargetPosition != newTargetPos)
        {
            animated.TargetPosition = newTargetPos;
            animated.IsAnimating = true;
        }
        
        // Smooth position interpolation - only if actually animating
        if (animated.IsAnimating)
        {
            // Lerps toward the target by AnimationSpeed × delta. For example, with one cell to go
            // and delta 0.0167, 0.95 of a cell remains after the frame.
            animated.CurrentPosition = animated.CurrentPosition.Lerp(
                animated.TargetPosition, 
                animated.AnimationSpeed * delta
            );
            
            // Check if animation is complete
            float distance = animated.CurrentPosition.DistanceTo(animated.TargetPosition);
            // Snaps once within 0.1 cell, because the lerp only ever closes a fraction of the gap
            // and would never reach the target exactly.
            if (distance < 0.1f)
            {
                animated.CurrentPosition = animated.TargetPosition;
                animated.IsAnimating = false;
            }
        }
        
        // Update target rotation only if it actually changed
        float newTargetRotation = target.Rotation * 90.0f;
        // A rotation change also sets IsAnimating, which lets the position branch run on the next
        // frame. Rotation itself is driven by the inequality check below, not by this flag.
        if (animated.TargetRotation != newTargetRotation)
        {
            animated.TargetRotation = newTargetRotation;
            animated.IsAnimating = true;
        }
        
        // Smooth rotation interpolation
        if (animated.CurrentRotation != animated.TargetRotation)
        {
            // Degrees are converted to radians so that Mathf.AngleDifference can return the
            // shortest signed turn. From 270 to 0 degrees it gives +π/2, so the piece turns
            // forward 90 degrees rather than back 270.
            float currentAngle = animated.CurrentRotation * Mathf.Pi / 180.0f;
            float targetAngle = animated.TargetRotation * Mathf.Pi / 180.0f;
            
            // Use Godot's AngleDifference for proper wraparound handling
            float angleDiff = Mathf.AngleDifference(currentAngle, targetAngle);
            
            // Apply smooth rotation
            animated.CurrentRotation += Mathf.RadToDeg(angleDiff) * animated.AnimationSpeed * delta;
            
            // Check if rotation animation is complete
            if (Mathf.Abs(angleDiff) < 0.1f)
            {
                // Snaps when the remaining turn is under 0.1 radian, about 5.7 degrees. In the
                // 270-to-0 example, CurrentRotation climbs toward 360 and is then set to exactly
                // 0, which is the same angle.
                animated.CurrentRotation = animated.TargetRotation;
            }
        }
    }

    /// <summary>
    /// Ages each glow and derives its brightness from its remaining life. Iterating backward lets
    /// RemoveAt drop an item without skipping the next one.
    /// </summary>
    private void UpdateLineClearEffects(float delta)
    {
        for (int i = _activeClearEffects.Count - 1; i >= 0; i--)
        {
            var effect = _activeClearEffects[i];
            effect.LifeTime -= delta;
            
            // Glow animation
            float t = effect.LifeTime / 0.8f;
            // With t = LifeTime / 0.8 the intensity is sin(t·π)·0.8 + 0.2. It is 0.2 at the start
            // (t = 1), 1.0 halfway (t = 0.5) and 0.2 again at the end. The first update replaces
            // the 1.0 set at creation.
            effect.GlowIntensity = Mathf.Sin(t * Mathf.Pi) * 0.8f + 0.2f;
            
            if (effect.LifeTime <= 0)
            {
                _activeClearEffects.RemoveAt(i);
            }
            else
            {
                // Writing the updated effect back at index i keeps the changed lifetime and glow
                // in the list.
                _activeClearEffects[i] = effect;
            }
        }
    }

    /// <summary>
    /// Adds one 0.8-second glow per row index in clearedLines; a row listed twice gets two
    /// overlapping glows.
    /// </summary>
    private void OnLineCleared(int lineCount, int score, int[] clearedLines)
    {
        // Create a glow effect for each cleared line
        foreach (var lineY in clearedLines)
        {
            var clearEffect = new LineClearEffect
            {
                LineY = lineY,
                GlowIntensity = 1.0f,
                LifeTime = 0.8f,
                IsActive = true
            };
            _activeClearEffects.Add(clearEffect);
        }
    }

    /// <summary>
    /// Spawns 5 to 8 sparks at the centre of each in-board cell of the placed piece, tinted with
    /// the piece's colour.
    /// </summary>
    private void OnTetrominoPlaced(Tetromino tetromino, bool isTopArea)
    {
        var cells = tetromino.GetOccupiedCells();
        // Indexing the colour map throws KeyNotFoundException for any type outside its seven
        // entries.
        var blockColor = _modernTetrominoColors[tetromino.Type];
        
        int particlesCreated = 0;
        foreach (var cell in cells)
        {
            // Cells outside columns 0–12 and rows 0–33 get no sparks.
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                // Create fewer particles per block
                int particleCount = GD.RandRange(5, 8);
                for (int i = 0; i < particleCount; i++)
                {
                    // Start at the center of the block
                    var placementParticle = new PlacementParticle
                    {
                        Position = new Vector2(
                            _boardOffsetX + cell.X * _cellSize + _cellSize / 2.0f,
                            _boardOffsetY + cell.Y * _cellSize + _cellSize / 2.0f
                        ),
                        Velocity = new Vector2(
                            GD.Randf() * 120 - 60, // -60 to 60 px/s horizontal (less aggressive)
                            GD.Randf() * -100 - 30 // -30 to -130 px/s upward (less dramatic)
                        ),
                        Color = blockColor,
                        Size = GD.Randf() * 4.0f + 3.0f, // 3-7 px (bigger for visibility)
                        LifeTime = GD.Randf() * 1.5f + 1.0f, // 1-2.5 seconds (longer for visibility)
                        MaxLifeTime = 0,
                        IsActive = true
                    };
                    // MaxLifeTime copies the random starting lifetime, so the alpha ratio in
                    // UpdatePlacementParticles starts at exactly 1.
                    placementParticle.MaxLifeTime = placementParticle.LifeTime;
                    
                    _placementParticles.Add(placementParticle);
                    particlesCreated++;
                }
            }
        }
    }

    /// <summary>
    /// Moves each spark with its current velocity, then applies gravity and drag, fades its alpha
    /// with its remaining life and shrinks it.
    /// </summary>
    private void UpdatePlacementParticles(float delta)
    {
        for (int i = _placementParticles.Count - 1; i >= 0; i--)
        {
            var particle = _placementParticles[i];
            
            // Update position
            particle.Position += particle.Velocity * delta;
            
            // Update velocity (gravity and air resistance)
            particle.Velocity += new Vector2(0.0f, 200.0f) * delta; // Less gravity for longer visibility
            // Gravity is 200 px/s² downward, since positive y points down in Godot. The 0.98 drag
            // and the 0.995 shrink below are applied once per call and are not scaled by delta.
            particle.Velocity *= 0.98f; // Less air resistance to keep particles visible longer
            
            // Update lifetime
            particle.LifeTime -= delta;
            
            // Update color alpha
            float lifeRatio = particle.LifeTime / particle.MaxLifeTime;
            // Alpha equals the remaining fraction of life; for example, 0.5 seconds left of 2.0
            // gives 0.25.
            particle.Color = new Color(
                particle.Color.R,
                particle.Color.G,
                particle.Color.B,
                lifeRatio
            );
            
            // Shrink particle
            particle.Size *= 0.995f; // Less shrinkage over time
            
            // Remove dead particles
            if (particle.LifeTime <= 0 || particle.Size < 0.5f)
            {
                // Shrinking from the 3 px minimum to 0.5 px takes about 357 calls, roughly six
                // seconds at 60 frames per second, so the lifetime (at most 2.5 s) normally ends a
                // spark first.
                _placementParticles.RemoveAt(i);
            }
            else
            {
                _placementParticles[i] = particle;
            }
        }
    }


    /// <summary>
    /// Paints layers back to front: board, ghosts and live pieces, sparks, middle line, then row
    /// glows. The row glows are therefore drawn over everything before them.
    /// </summary>
    public override void _Draw()
    {
        // Nothing is drawn until a manager with a board is set.
        if (_gameManager?.Board == null) return;

        DrawEnhancedBoard();
        DrawEnhancedTetrominos();
        DrawPlacementParticles();
        DrawEnhancedMiddleLine();
        DrawLineClearEffects();
    }

    /// <summary>
    /// Draws a 3 px white frame 2 px outside the board, then each cell's grid outline and, for each
    /// non-zero cell, a textured block.
    /// </summary>
    private void DrawEnhancedBoard()
    {
        var board = _gameManager.Board;
        
        // Draw beautiful board border
        var boardRect = new Rect2(
            _boardOffsetX - 2,
            _boardOffsetY - 2,
            GameBoard.BOARD_WIDTH * _cellSize + 4,
            GameBoard.BOARD_HEIGHT * _cellSize + 4
        );
        DrawRect(boardRect, Colors.White, false, 3.0f);

        // Draw board grid and filled cells with beautiful textures
        for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
        {
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                var rect = new Rect2(
                    _boardOffsetX + x * _cellSize,
                    _boardOffsetY + y * _cellSize,
                    _cellSize,
                    _cellSize
                );

                // Draw grid
                var gridColor = _currentTheme?.GridColor ?? new Color(0.3f, 0.3f, 0.3f, 0.3f);
                DrawRect(rect, gridColor, false, 1.0f);

                // Draw filled cells with enhanced textures
                if (board.GetCellValue(x, y) != 0)
                {
                    var cellType = board.GetCellType(x, y);
                    // A filled cell with no recorded type is drawn plain gray, and
                    // DrawEnhancedBlock then skips the texture for it.
                    var blockColor = cellType.HasValue ? _modernTetrominoColors[cellType.Value] : Colors.Gray;
                    
                    DrawEnhancedBlock(rect, blockColor, cellType);
                }
            }
        }
    }

    /// <summary>
    /// Builds one bevelled block: a flat fill, an optional type texture, then a lighter top and
    /// left edge and a darker bottom and right edge. The edges are drawn last so they sit over the
    /// texture.
    /// </summary>
    private void DrawEnhancedBlock(Rect2 rect, Color baseColor, TetrominoType? type = null)
    {
        // Base fill
        DrawRect(rect, baseColor);
        
        // Add texture based on tetromino type
        if (type.HasValue)
        {
            DrawTetrominoTexture(rect, baseColor, type.Value);
        }
        
        // Bright highlight on top and left edges
        var highlightColor = baseColor.Lerp(Colors.White, 0.3f);
        DrawLine(rect.Position, rect.Position + new Vector2(rect.Size.X, 0), highlightColor);
        DrawLine(rect.Position, rect.Position + new Vector2(0, rect.Size.Y), highlightColor);
        
        // Darker shade on bottom and right edges
        var shadowColor = baseColor.Darkened(0.3f);
        DrawLine(rect.Position + new Vector2(0, rect.Size.Y), rect.Position + rect.Size, shadowColor);
        DrawLine(rect.Position + new Vector2(rect.Size.X, 0), rect.Position + rect.Size, shadowColor);
    }
    
    /// <summary>
    /// Texture offsets are fixed pixel distances around the cell centre (up to 6 px), so they do
    /// not scale with _cellSize. At the default 20 px cell they stay inside the block.
    /// </summary>
    private void DrawTetrominoTexture(Rect2 rect, Color baseColor, TetrominoType type)
    {
        // Add subtle texture patterns based on tetromino type
        var center = rect.Position + rect.Size / 2;
        var texColor = baseColor.Lerp(Colors.White, 0.5f);
        var darkColor = baseColor.Darkened(0.4f);
        
        switch (type)
        {
            case TetrominoType.I: // Straight line texture
                // Horizontal lines
                for (int i = 1; i < 4; i++)
                {
                    // Draws three lines at quarter, half and three-quarter height, each inset 2 px
                    // from both sides.
                    float y = rect.Position.Y + rect.Size.Y / 4 * i;
                    DrawLine(new Vector2(rect.Position.X + 2, y), 
                           new Vector2(rect.Position.X + rect.Size.X - 2, y), 
                           texColor);
                }
                break;
                
            case TetrominoType.O: // Square texture
                // Inner square
                var innerRect = new Rect2(rect.Position + Vector2.One * 4, 
                                        rect.Size - Vector2.One * 8);
                // The outer ring is inset 4 px on each side and the inner ring a further 2 px;
                // with a 20 px cell these are 12 px and 8 px squares.
                DrawRect(innerRect, texColor, false, 1.0f);
                DrawRect(new Rect2(innerRect.Position + Vector2.One * 2, 
                                 innerRect.Size - Vector2.One * 4), darkColor, false, 1.0f);
                break;
                
            case TetrominoType.T: // T-shape texture
                // T pattern
                DrawLine(center + new Vector2(-6, -2), center + new Vector2(6, -2), texColor, 2);
                DrawLine(center + new Vector2(0, -2), center + new Vector2(0, 6), texColor, 2);
                break;
                
            case TetrominoType.S: // S-shape texture
                // S and Z draw mirrored three-segment steps 12 px wide and 4 px tall; J and L
                // below mirror each other in the same way.
                DrawLine(center + new Vector2(-6, 2), center + new Vector2(0, 2), texColor, 2);
                DrawLine(center + new Vector2(0, 2), center + new Vector2(0, -2), texColor, 2);
                DrawLine(center + new Vector2(0, -2), center + new Vector2(6, -2), texColor, 2);
                break;
                
            case TetrominoType.Z: // Z-shape texture
                DrawLine(center + new Vector2(-6, -2), center + new Vector2(0, -2), texColor, 2);
                DrawLine(center + new Vector2(0, -2), center + new Vector2(0, 2), texColor, 2);
                DrawLine(center + new Vector2(0, 2), center + new Vector2(6, 2), texColor, 2);
                break;
                
            case TetrominoType.J: // J-shape texture
                DrawLine(center + new Vector2(-4, -6), center + new Vector2(-4, 2), texColor, 2);
                DrawLine(center + new Vector2(-4, 2), center + new Vector2(4, 2), texColor, 2);
                break;
                
            case TetrominoType.L: // L-shape texture
                DrawLine(center + new Vector2(4, -6), center + new Vector2(4, 2), texColor, 2);
                DrawLine(center + new Vector2(4, 2), center + new Vector2(-4, 2), texColor, 2);
                break;
        }
        
        // Add subtle surface reflection
        var reflectionRect = new Rect2(rect.Position + new Vector2(2, 2), 
                                     new Vector2(rect.Size.X - 4, 3));
        // A 3 px strip, 2 px inside the top edge, 60% of the way toward white at 40% alpha, reads
        // as a highlight over whatever texture was drawn.
        var reflectionColor = baseColor.Lerp(Colors.White, 0.6f);
        reflectionColor.A = 0.4f;
        DrawRect(reflectionRect, reflectionColor);
    }

    /// <summary>
    /// Ghosts go first, so each live piece is painted over its own ghost where they overlap.
    /// </summary>
    private void DrawEnhancedTetrominos()
    {
        // Draw ghost pieces with enhanced transparency
        if (_gameManager.TopTetromino != null)
        {
            DrawEnhancedGhostPiece(_gameManager.TopTetromino, true);
        }
        if (_gameManager.BottomTetromino != null)
        {
            DrawEnhancedGhostPiece(_gameManager.BottomTetromino, false);
        }
        
        // Draw animated tetrominos with rotation animation
        if (_gameManager.TopTetromino != null)
        {
            // The stored state is passed by value here; DrawRotationAnimatedTetromino writes its
            // changes back into the matching field.
            DrawRotationAnimatedTetromino(_animatedTopTetromino, _gameManager.TopTetromino);
        }
        if (_gameManager.BottomTetromino != null)
        {
            DrawRotationAnimatedTetromino(_animatedBottomTetromino, _gameManager.BottomTetromino);
        }
    }

    /// <summary>
    /// Draws a piece at its animated position truncated to whole cells. It uses a clone so the real
    /// piece keeps its position, and a state that is not yet initialized draws the piece at its
    /// real position instead.
    /// </summary>
    private void DrawAnimatedTetromino(AnimatedTetromino animated, Tetromino tetromino)
    {
        var blockColor = _modernTetrominoColors[animated.Type];
        
        if (!animated.IsInitialized)
        {
            // Draw normal tetromino if not animated yet
            DrawSimpleTetromino(tetromino);
            return;
        }
        
        // Create a temporary tetromino with animated position
        var animatedTetromino = tetromino.Clone();
        // The cast truncates toward zero, so a piece at 4.7 rows, on its way from row 4 to row 5,
        // is drawn at row 4 until the lerp snaps it to 5.
        animatedTetromino.Position = new Vector2I((int)animated.CurrentPosition.X, (int)animated.CurrentPosition.Y);
        
        var cells = animatedTetromino.GetOccupiedCells();
        
        foreach (var cell in cells)
        {
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                var rect = new Rect2(
                    _boardOffsetX + cell.X * _cellSize,
                    _boardOffsetY + cell.Y * _cellSize,
                    _cellSize,
                    _cellSize
                );

                DrawEnhancedBlock(rect, blockColor, tetromino.Type); // Keep normal size and alpha for consistency
            }
        }
    }

    private void DrawEnhancedMiddleLine()
    {
        int middleLine = _gameManager.Board.MiddleLine;
        // The line sits on the bottom edge of row MiddleLine: with MiddleLine 16 and 20 px cells
        // it is 340 px below the board's top.
        float lineY = _boardOffsetY + (middleLine + 1) * _cellSize;
        
        var startPoint = new Vector2(_boardOffsetX, lineY);
        var endPoint = new Vector2(_boardOffsetX + GameBoard.BOARD_WIDTH * _cellSize, lineY);
        
        // Pulsating middle line
        float pulse = (Mathf.Sin(Time.GetTicksMsec() / 1000.0f * 2.0f) + 1.0f) / 2.0f;
        var lineColor = _currentTheme?.MiddleLineColor ?? new Color(0.9f, 0.2f, 0.3f, 1.0f);
        // pulse = (sin(2·seconds) + 1) / 2 cycles from 0 to 1 about every 3.14 seconds, so the
        // line's alpha swings between 0.6 and 1.0.
        lineColor.A = 0.6f + pulse * 0.4f;
        
        DrawLine(startPoint, endPoint, lineColor, 3.0f);
        
        // Add subtle glow
        var glowColor = lineColor;
        // The wider glow takes 30% of the pulsing alpha and is drawn after the 3 px line, so it
        // lies over it.
        glowColor.A *= 0.3f;
        DrawLine(startPoint, endPoint, glowColor, 6.0f);
    }

    /// <summary>
    /// Each active glow fills its whole row with gold at the effect's intensity, then overlays a
    /// rectangle 2 px larger on every side at 60% of that alpha.
    /// </summary>
    private void DrawLineClearEffects()
    {
        foreach (var effect in _activeClearEffects)
        {
            if (effect.IsActive)
            {
                // Draw simple gold glow on cleared line
                float lineY = _boardOffsetY + effect.LineY * _cellSize;
                var startPoint = new Vector2(_boardOffsetX, lineY);
                var endPoint = new Vector2(_boardOffsetX + GameBoard.BOARD_WIDTH * _cellSize, lineY);
                
                // Simple gold glow
                var goldColor = new Color(1.0f, 0.8f, 0.2f, effect.GlowIntensity);
                // LineY is a row index, so the fill starts at the row's top edge and spans one
                // cell height.
                DrawRect(new Rect2(startPoint.X, lineY, GameBoard.BOARD_WIDTH * _cellSize, _cellSize), goldColor);
                
                var glowColor = goldColor;
                glowColor.A *= 0.6f;
                DrawRect(new Rect2(startPoint.X - 2, lineY - 2, GameBoard.BOARD_WIDTH * _cellSize + 4, _cellSize + 4), glowColor);
            }
        }
    }

    private void DrawPlacementParticles()
    {
        // Prints the spark count to the log once every 60 engine frames while any sparks exist.
        if (_placementParticles.Count > 0 && Engine.GetProcessFrames() % 60 == 0) // Only log every 60 frames
        {
            GD.Print($"DEBUG: Drawing {_placementParticles.Count} particles");
        }
        
        foreach (var particle in _placementParticles)
        {
            if (particle.IsActive)
            {
                // Draw simple circular particle with glow
                DrawCircle(particle.Position, particle.Size, particle.Color);
                
                // Add subtle glow
                var glowColor = particle.Color;
                glowColor.A *= 0.3f;
                // A second circle, 1.5 times the radius at 30% alpha, gives the halo; it is drawn
                // after the solid circle.
                DrawCircle(particle.Position, particle.Size * 1.5f, glowColor);
            }
        }
    }

    /// <summary>
    /// Draws the piece at its real grid cells with no animation.
    /// </summary>
    private void DrawSimpleTetromino(Tetromino tetromino)
    {
        var blockColor = _modernTetrominoColors[tetromino.Type];
        var cells = tetromino.GetOccupiedCells();
        
        
        foreach (var cell in cells)
        {
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                var rect = new Rect2(
                    _boardOffsetX + cell.X * _cellSize,
                    _boardOffsetY + cell.Y * _cellSize,
                    _cellSize,
                    _cellSize
                );

                DrawEnhancedBlock(rect, blockColor, tetromino.Type); // Keep normal size for solid tetrominos
            }
        }
    }
    
    /// <summary>
    /// Advances the rotation display state by 8 × delta of the shortest remaining turn, on top of
    /// the advance made in UpdateSingleTetrominoAnimation, then draws the piece. The cells come
    /// from the piece's own grid position, so only the rotation animation shows here.
    /// </summary>
    private void DrawRotationAnimatedTetromino(AnimatedTetromino animated, Tetromino tetromino)
    {
        var blockColor = _modernTetrominoColors[tetromino.Type];
        
        // When the type changed or the state was never initialized, this re-seeds rotation only
        // and leaves position untouched.
        if (!animated.IsInitialized || animated.Type != tetromino.Type)
        {
            animated.Type = tetromino.Type;
            animated.CurrentRotation = tetromino.Rotation * 90.0f;
            animated.TargetRotation = tetromino.Rotation * 90.0f;
            animated.IsInitialized = true;
        }
        
        // Update target rotation from tetromino
        float newTargetRotation = tetromino.Rotation * 90.0f;
        if (animated.TargetRotation != newTargetRotation)
        {
            animated.TargetRotation = newTargetRotation;
        }
        
        // Smooth rotation interpolation with proper angle wrapping
        if (animated.CurrentRotation != animated.TargetRotation)
        {
            float angleDiff = Mathf.AngleDifference(
                animated.CurrentRotation * Mathf.Pi / 180.0f, 
                animated.TargetRotation * Mathf.Pi / 180.0f
            );
            // GetProcessDeltaTime gives the last frame's time; at 60 frames per second, 8 × 0.0167
            // closes about 13% of the remaining turn per draw.
            animated.CurrentRotation += Mathf.RadToDeg(angleDiff) * 8.0f * (float)GetProcessDeltaTime(); // 8x speed
            
            // Snap when very close
            if (Mathf.Abs(angleDiff) < 0.1f)
            {
                animated.CurrentRotation = animated.TargetRotation;
            }
        }
        
        // Update the animated state
        if (tetromino == _gameManager.TopTetromino)
        {
            // Reference comparison with the manager's pieces picks which field receives the
            // updated copy; a piece matching neither leaves both fields unchanged.
            _animatedTopTetromino = animated;
        }
        else if (tetromino == _gameManager.BottomTetromino)
        {
            _animatedBottomTetromino = animated;
        }
        
        // Draw with rotation-based visual effects
        DrawTetrominoWithRotation(tetromino, blockColor, animated.CurrentRotation);
    }
    
    /// <summary>
    /// Draws each in-board cell, enlarging blocks about their centres while the displayed rotation
    /// lies between multiples of 90 degrees.
    /// </summary>
    private void DrawTetrominoWithRotation(Tetromino tetromino, Color blockColor, float currentRotation)
    {
        var cells = tetromino.GetOccupiedCells();
        
        // Draw blocks
        foreach (var cell in cells)
        {
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                var rect = new Rect2(
                    _boardOffsetX + cell.X * _cellSize,
                    _boardOffsetY + cell.Y * _cellSize,
                    _cellSize,
                    _cellSize
                );

                // Apply subtle rotation effect during animation
                float rotationAngle = Mathf.Abs(currentRotation % 90.0f) / 90.0f;
                // rotationAngle is the fraction of the way through the current quarter turn; C# %
                // keeps the sign of the dividend, hence the Abs. For example, 45 degrees gives 0.5
                // and a scale of 1 + sin(π/2)·0.2 = 1.2, so at 20 px cells the block moves 2 px up
                // and left and grows to 24 px. Within about 0.9 degrees of a multiple of 90, the
                // block is drawn at normal size.
                if (rotationAngle > 0.01f) // During rotation animation
                {
                    // Slightly scale blocks during rotation for visual feedback
                    float rotationScale = 1.0f + Mathf.Sin(rotationAngle * Mathf.Pi) * 0.2f;
                    var scaledRect = new Rect2(
                        rect.Position - Vector2.One * (rotationScale - 1.0f) * _cellSize * 0.5f,
                        rect.Size * rotationScale
                    );
                    DrawEnhancedBlock(scaledRect, blockColor, tetromino.Type);
                }
                else
                {
                    DrawEnhancedBlock(rect, blockColor, tetromino.Type);
                }
            }
        }
    }

    /// <summary>
    /// Finds where the piece would come to rest by stepping a clone one row at a time toward the
    /// middle line, down for the top area and up for the bottom area. Stepping stops before any
    /// cell would leave columns 0–12, cross the middle line or land on a filled board cell.
    /// </summary>
    private void DrawEnhancedGhostPiece(Tetromino tetromino, bool isTopArea)
    {
        // Calculate enhanced ghost position
        var tempTetromino = tetromino.Clone();
        tempTetromino.Rotation = tetromino.Rotation;
        // The clone gets the piece's rotation and rebuilds its shape before any cells are read.
        tempTetromino.UpdateShape();
        
        var ghostPos = tempTetromino.Position;
        
        // Move down until collision (respecting middle line)
        if (isTopArea)
        {
            while (true)
            {
                var nextPos = ghostPos + Vector2I.Down;
                tempTetromino.Position = nextPos;
                var cells = tempTetromino.GetOccupiedCells();
                
                bool wouldCollide = false;
                foreach (var cell in cells)
                {
                    // The column test runs first, so GetCellValue is only reached with a column in
                    // 0–12 and a row in 0–33, and rows above the board (negative) count as free.
                    // The loop ends, at the latest, when a cell passes row MiddleLine.
                    if (cell.X < 0 || cell.X >= 13 || cell.Y > _gameManager.Board.MiddleLine || 
                        (cell.Y >= 0 && cell.Y < 34 && _gameManager.Board.GetCellValue(cell.X, cell.Y) != 0))
                    {
                        wouldCollide = true;
                        break;
                    }
                }
                
                if (wouldCollide)
                    break;
                    
                ghostPos = nextPos;
            }
            
            tempTetromino.Position = ghostPos;
        }
        else
        {
            while (true)
            {
                var nextPos = ghostPos + Vector2I.Up;
                tempTetromino.Position = nextPos;
                var cells = tempTetromino.GetOccupiedCells();
                
                bool wouldCollide = false;
                foreach (var cell in cells)
                {
                    // Bottom-area cells must stay strictly below the middle line, so a cell
                    // reaching row MiddleLine or above stops the climb.
                    if (cell.X < 0 || cell.X >= 13 || cell.Y <= _gameManager.Board.MiddleLine || 
                        (cell.Y >= 0 && cell.Y < 34 && _gameManager.Board.GetCellValue(cell.X, cell.Y) != 0))
                    {
                        wouldCollide = true;
                        break;
                    }
                }
                
                if (wouldCollide)
                    break;
                    
                ghostPos = nextPos;
            }
            
            tempTetromino.Position = ghostPos;
        }

        // Only draw if ghost position is different
        if (tempTetromino.Position == tetromino.Position)
            return;

        // Reached only when the clone moved at least one row; a piece that is already resting
        // draws no ghost.
        var cells2 = tempTetromino.GetOccupiedCells();
        var ghostColor = _modernTetrominoColors[tetromino.Type];
        // Uses the live piece's colour at 30% alpha; the fill and the 1 px outline below both use
        // it, so the border shows only where the two alphas overlap.
        ghostColor.A = 0.3f; // Enhanced transparency

        foreach (var cell in cells2)
        {
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                var rect = new Rect2(
                    _boardOffsetX + cell.X * _cellSize,
                    _boardOffsetY + cell.Y * _cellSize,
                    _cellSize,
                    _cellSize
                );

                // Enhanced ghost block with glow effect
                DrawRect(rect, ghostColor, true); // Fill with transparency
                DrawRect(rect, ghostColor, false, 1.0f); // Subtle border
            }
        }
    }
}
