/*
 * Draws slowly drifting, fading tetromino shapes behind a menu and, when toggled, turns into a
 * small playable Tetris game on a 10×20 grid. _Process runs every frame. In background mode it
 * spawns and animates floating pieces. In interactive mode it also moves one controlled piece down
 * through MoveControlledTetromino, IsValidPosition, PlaceControlledTetromino and
 * CheckAndClearLines, and it always finishes with QueueRedraw so _Draw repaints. Key and joypad
 * events reach the game only through HandleMenuInput. The keyboard is player 1, and on desktop
 * each new controller gets the next player number, but every player steers the same piece. The
 * _tetrominos list holds the floating pieces and the controlled one, which is told apart by
 * IsControlled, while _playfield holds the locked cells; signals report cleared rows and
 * achievement ids.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MenuTetroBackground : Control
{
    // Signals
    [Signal] public delegate void LinesCompletedEventHandler(int linesCount);
    /// <summary>
    /// Emitted by CheckForAchievements with an id string; every call emits each id whose threshold
    /// is already met, so the same id is sent again on later checks.
    /// </summary>
    [Signal] public delegate void MenuTetrisAchievementEventHandler(string achievementId);

    // Tetromino colors
    private readonly Godot.Color[][] TetrominoColors = new Godot.Color[][]
    {
        // I
        new Godot.Color[] { new Godot.Color(0.0f, 1.0f, 1.0f), new Godot.Color(0.4f, 0.4f, 0.8f) },
        // O
        new Godot.Color[] { new Godot.Color(1.0f, 1.0f, 0.0f), new Godot.Color(0.8f, 0.4f, 0.4f) },
        // T
        new Godot.Color[] { new Godot.Color(0.8f, 0.0f, 0.8f), new Godot.Color(0.6f, 0.3f, 0.6f) },
        // J
        new Godot.Color[] { new Godot.Color(0.0f, 0.0f, 1.0f), new Godot.Color(0.3f, 0.3f, 0.8f) },
        // L
        new Godot.Color[] { new Godot.Color(1.0f, 0.5f, 0.0f), new Godot.Color(0.8f, 0.4f, 0.2f) },
        // S
        new Godot.Color[] { new Godot.Color(0.0f, 1.0f, 0.0f), new Godot.Color(0.4f, 0.8f, 0.4f) },
        // Z
        new Godot.Color[] { new Godot.Color(1.0f, 0.0f, 0.0f), new Godot.Color(0.8f, 0.4f, 0.4f) },
    };

    // Tetromino shapes
    private readonly Vector2[][] TetrominoShapes = new Vector2[][]
    {
        // I
        new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(2, 0), new Vector2(3, 0) },
        // O
        new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
        // T
        new Vector2[] { new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(2, 1) },
        // J
        new Vector2[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(2, 1) },
        // L
        new Vector2[] { new Vector2(2, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(2, 1) },
        // S
        new Vector2[] { new Vector2(1, 0), new Vector2(2, 0), new Vector2(0, 1), new Vector2(1, 1) },
        // Z
        new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(2, 1) }
    };

    // Public API
    public bool IsInteractive => _interactiveMode;

    /// <summary>
    /// Chooses which per-frame path _Process takes and whether _Draw paints the grid; only
    /// ToggleInteractiveMode changes it.
    /// </summary>
    private bool _interactiveMode = false;
    /// <summary>
    /// Holds the floating pieces and, while one exists, the controlled piece; the update loop and
    /// _Draw skip entries with IsControlled, because the controlled piece is drawn from its grid
    /// cell.
    /// </summary>
    private List<AnimatedTetromino> _tetrominos = new();
    /// <summary>
    /// Null between a placement and the next interactive frame, which spawns a new piece; every
    /// input path checks it before moving.
    /// </summary>
    private AnimatedTetromino? _controlledTetromino = null;
    /// <summary>
    /// Seconds since the last gravity step, set back to zero after each step down.
    /// </summary>
    private float _dropTimer = 0f;
    /// <summary>
    /// One row per second normally; 0.05 s while any player holds fast drop, which is 20 rows per
    /// second.
    /// </summary>
    private const float DROP_INTERVAL = 1.0f;
    private const float FAST_DROP_INTERVAL = 0.05f;
    /// <summary>
    /// OR of all values in _playerFastDrop, recomputed by UpdateGlobalFastDrop whenever one
    /// player's state changes.
    /// </summary>
    private bool _fastDrop = false;

    // Random
    private Random _random = new();

    // Multiplayer / join state
    private Dictionary<int, int> _controllerToPlayerMapping = new();
    /// <summary>
    /// Highest registered player number, never below 1; a newly joining controller gets this value
    /// plus one.
    /// </summary>
    private int _activePlayerCount = 1;
    /// <summary>
    /// True once more than one player is registered; it switches the stats panel colour and adds
    /// player lines.
    /// </summary>
    private bool _multiplayerMenuMode = false;
    /// <summary>
    /// Per-player held state of the fast-drop key or button, keyed by player number.
    /// </summary>
    private Dictionary<int, bool> _playerFastDrop = new();
    private Dictionary<int, string> _playerNames = new();
    /// <summary>
    /// True only in interactive mode on a desktop platform; otherwise an unmapped controller gets
    /// -1 and its events are dropped.
    /// </summary>
    private bool _allowDynamicJoin = false;
    /// <summary>
    /// Counts down in ProcessInteractiveMode; while above zero the join message and a green panel
    /// border are drawn.
    /// </summary>
    private float _joinNotificationTimer = 0f;
    private const float JOIN_NOTIFICATION_DURATION = 3f;
    private HashSet<int> _registeredControllers = new();
    private string _lastJoinMessage = "";
    /// <summary>
    /// Per device, the engine time in seconds of the last event that passed the rate limit; button
    /// and motion events from one device share this entry.
    /// </summary>
    private Dictionary<int, float> _controllerLastInputTime = new();
    /// <summary>
    /// Stick motion events use half of this, 50 ms.
    /// </summary>
    private const float CONTROLLER_INPUT_RATE_LIMIT = 0.1f; // 100ms between inputs per controller

    // Playfield data
    private const int PLAYFIELD_WIDTH = 10;
    /// <summary>
    /// Cells are indexed [x, y] with y = 0 as the top row, so pieces fall toward larger y.
    /// </summary>
    private const int PLAYFIELD_HEIGHT = 20;
    /// <summary>
    /// Pixel size of one cell; several methods declare a local constant with the same value that
    /// hides this one.
    /// </summary>
    private const float BLOCK_SIZE = 25f;
    /// <summary>
    /// -1 marks an empty cell; any other value is the index of the locked piece's type, 0 to 6.
    /// </summary>
    private int[,] _playfield;
    /// <summary>
    /// Fill colour of each locked cell, the first colour of that type's pair; Transparent when
    /// empty.
    /// </summary>
    private Color[,] _playfieldColors;
    /// <summary>
    /// Pixel position of the top-left corner of cell (0, 0), used for drawing the grid, the locked
    /// cells and the controlled piece.
    /// </summary>
    private Vector2 _playfieldOffset;
    /// <summary>
    /// Set after the grid arrays exist; _Draw paints the grid only when this is true.
    /// </summary>
    private bool _playfieldInitialized = false;

    // Menu Tetris stats
    private int _linesCompleted = 0;
    private int _blocksPlaced = 0;
    private float _playTime = 0f;

    // Background spawning
    private float _spawnTimer = 0f;
    private const float SPAWN_INTERVAL = 0.2f;
    /// <summary>
    /// Compared with the whole _tetrominos count, so it also counts the controlled piece.
    /// </summary>
    private const int MAX_BACKGROUND_PIECES = 105;
    private const float MIN_DEPTH = 0.1f;
    private const float MAX_DEPTH = 1f;
    private const int MAX_TETROMINOS = 15;

    // Animation helper type
    private class AnimatedTetromino
    {
        /// <summary>
        /// Pixel position used for drawing; for the controlled piece it is recomputed from
        /// GridPosition.
        /// </summary>
        public Vector2 Position { get; set; }
        public Vector2 Velocity { get; set; }
        /// <summary>
        /// Angle in radians that grows by RotationSpeed each second and is never wrapped.
        /// </summary>
        public float Rotation { get; set; }
        public float RotationSpeed { get; set; }
        /// <summary>
        /// Scale is recomputed each frame as ScaleTarget plus a small sine wobble.
        /// </summary>
        public float Scale { get; set; }
        public float ScaleTarget { get; set; }
        /// <summary>
        /// Between 0.1 and 1; a higher depth means a bigger, more opaque piece with a smaller
        /// shadow offset, drawn later so it appears in front.
        /// </summary>
        public float Depth { get; set; }
        public int TetrominoType { get; set; }
        public float Alpha { get; set; }
        /// <summary>
        /// Pivot in cell units; DrawAnimatedTetromino rotates the piece about the point two cells
        /// right and two cells down from its shape origin.
        /// </summary>
        public Vector2 Origin { get; set; }
        /// <summary>
        /// Seconds alive; once it passes MaxLifeTime the piece is removed, and in the last 20% of
        /// that span its alpha fades out.
        /// </summary>
        public float LifeTime { get; set; }
        public float MaxLifeTime { get; set; }

        public bool IsControlled { get; set; } = false;
        /// <summary>
        /// Grid cell of the shape's (0, 0) block; only whole-number deltas are ever added, so it
        /// stays on cell boundaries.
        /// </summary>
        public Vector2 GridPosition { get; set; } = Vector2.Zero;
        /// <summary>
        /// Number of clockwise quarter turns on screen, kept in 0 to 3; adding 3 is one
        /// counter-clockwise turn.
        /// </summary>
        public int RotationState { get; set; } = 0;

        /// <summary>
        /// Sets random drift and spin and derives size, opacity and lifetime from depth. Drift is
        /// within ±15 px/s across and ±10 px/s down, and lifetime is 15 to 25 s. For example, depth
        /// 0.5 gives Scale 0.9 and Alpha 0.5.
        /// </summary>
        public AnimatedTetromino(Vector2 position, int type, float depth)
        {
            Position = position;
            TetrominoType = type;
            Depth = depth;

            var random = new Random();
            Velocity = new Vector2(
                (float)(random.NextDouble() - 0.5) * 30f,
                (float)(random.NextDouble() - 0.5) * 20f
            );

            RotationSpeed = (float)(random.NextDouble() - 0.5) * 1.0f;
            // Depth 0.1 gives 0.58 and depth 1 gives 1.3.
            Scale = 0.5f + depth * 0.8f;
            ScaleTarget = Scale;
            Alpha = 0.3f + depth * 0.4f;
            MaxLifeTime = 15f + (float)random.NextDouble() * 10f;
            LifeTime = 0f;
            Origin = new Vector2(2f, 2f);
        }
    }

    /// <summary>
    /// Lets mouse events pass through to the menu behind, allocates the grid so interactive mode
    /// can draw at once, and seeds the screen with five floating pieces.
    /// </summary>
    public override void _Ready()
    {
        this.SetFullRect();
        MouseFilter = MouseFilterEnum.Ignore;

        InitializePlayfield();

        for (int i = 0; i < 5; i++)
        {
            SpawnRandomTetromino();
        }
    }

    /// <summary>
    /// Fills every cell with -1 and Transparent, then places the grid on screen; the flag is set
    /// last so _Draw never paints a half-built field.
    /// </summary>
    private void InitializePlayfield()
    {
        _playfield = new int[PLAYFIELD_WIDTH, PLAYFIELD_HEIGHT];
        _playfieldColors = new Color[PLAYFIELD_WIDTH, PLAYFIELD_HEIGHT];

        for (int x = 0; x < PLAYFIELD_WIDTH; x++)
        {
            for (int y = 0; y < PLAYFIELD_HEIGHT; y++)
            {
                _playfield[x, y] = -1;
                _playfieldColors[x, y] = Colors.Transparent;
            }
        }

        RecalculatePlayfieldPosition();
        _playfieldInitialized = true;
    }

    /// <summary>
    /// Places the 250×500 px field to the right of the menu panel. With a 1920×1080 view and no
    /// panel node, the right edge is 1056 and the gap is 864, which is at least 274, so x = 1056 +
    /// (864 - 250)/2 = 1363. It then takes min(1363, 1658), which stays 1363, and y = max(40, 290)
    /// = 290. With an 800-wide view and a panel edge at 700, the gap is 100, so x = 712, then it is
    /// clamped to 800 - 262 = 538, which overlaps the menu.
    /// </summary>
    private void RecalculatePlayfieldPosition()
    {
        var viewportSize = GetViewport().GetVisibleRect().Size;

        const float BLOCK_SIZE = 25f;
        const float playfieldWidth = PLAYFIELD_WIDTH * BLOCK_SIZE;
        const float playfieldHeight = PLAYFIELD_HEIGHT * BLOCK_SIZE;

        // Use the visual right edge of the menu panel as reference,
        // falling back to 55% of the viewport width.
        float menuRightEdge = viewportSize.X * 0.55f;
        // Looks up a fixed absolute node path; when the node is absent this returns null and the
        // 55% fallback stands.
        var bg = GetNodeOrNull<Control>("/root/Main/MainMenu/MainPanel/ScrollContainer/MenuBackground");
        if (bg != null)
        {
            menuRightEdge = bg.GetGlobalRect().End.X;
        }

        // Place playfield in the right gap, or overlay near its left edge over the menu.
        float gapWidth = viewportSize.X - menuRightEdge;
        float playfieldX;
        // 24 px is a 12 px margin on each side of the field.
        if (gapWidth >= playfieldWidth + 24f)
        {
            playfieldX = menuRightEdge + (gapWidth - playfieldWidth) / 2f;
        }
        else
        {
            playfieldX = menuRightEdge + 12f;
        }
        // Keeps the field's right edge at least 12 px inside the viewport, even if that pushes it
        // left over the menu.
        playfieldX = Mathf.Min(playfieldX, viewportSize.X - playfieldWidth - 12f);

        // Centres the field vertically but never less than 40 px from the top; on a view shorter
        // than 580 px the bottom can go past the edge.
        float playfieldY = Mathf.Max(40f, (viewportSize.Y - playfieldHeight) / 2f);

        _playfieldOffset = new Vector2(playfieldX, playfieldY);
        GD.Print($"Playfield positioniert: {_playfieldOffset} (Menü-Rechtskante {menuRightEdge}, Lücke {gapWidth}, Feld {playfieldWidth}x{playfieldHeight})");
    }

    /// <summary>
    /// Repaints every frame because floating pieces move continuously; there is no dirty tracking.
    /// </summary>
    public override void _Process(double delta)
    {
        var deltaF = (float)delta;

        if (_interactiveMode)
        {
            ProcessInteractiveMode(deltaF);
        }
        else
        {
            ProcessBackgroundMode(deltaF);
        }

        QueueRedraw();
    }

    /// <summary>
    /// When the cap is reached the timer keeps growing, so the next piece spawns on the first frame
    /// after one is removed.
    /// </summary>
    private void ProcessBackgroundMode(float deltaF)
    {
        _spawnTimer += deltaF;
        if (_spawnTimer >= SPAWN_INTERVAL && _tetrominos.Count < MAX_BACKGROUND_PIECES)
        {
            SpawnRandomTetromino();
            _spawnTimer = 0f;
        }

        UpdateBackgroundTetrominos(deltaF);
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not shift unvisited entries and skip one.
    /// </summary>
    private void UpdateBackgroundTetrominos(float deltaF)
    {
        for (int i = _tetrominos.Count - 1; i >= 0; i--)
        {
            var tetro = _tetrominos[i];
            if (tetro.IsControlled) continue;

            tetro.LifeTime += deltaF;
            if (tetro.LifeTime > tetro.MaxLifeTime)
            {
                _tetrominos.RemoveAt(i);
                continue;
            }

            tetro.Position += tetro.Velocity * deltaF;
            tetro.Rotation += tetro.RotationSpeed * deltaF;

            // Wobbles the scale by ±0.1 around ScaleTarget, with a period of 4π s, about 12.6 s.
            float scaleVariation = Mathf.Sin(tetro.LifeTime * 0.5f) * 0.1f;
            tetro.Scale = tetro.ScaleTarget + scaleVariation;

            // A piece that goes more than 100 px past an edge re-enters 50 px outside the opposite
            // edge, so it stays near the view until its lifetime ends.
            var viewportSize = GetViewport().GetVisibleRect().Size;
            if (tetro.Position.X < -100)
                tetro.Position = new Vector2(viewportSize.X + 50, tetro.Position.Y);
            if (tetro.Position.X > viewportSize.X + 100)
                tetro.Position = new Vector2(-50, tetro.Position.Y);
            if (tetro.Position.Y < -100)
                tetro.Position = new Vector2(tetro.Position.X, viewportSize.Y + 50);
            if (tetro.Position.Y > viewportSize.Y + 100)
                tetro.Position = new Vector2(tetro.Position.X, -50);

            // Fades over the last 20% of the lifetime. With MaxLifeTime 20 s and depth 0.5, fading
            // runs from 16 s to 20 s, and at 18 s the progress is 0.5, so alpha = 0.5 × 0.5 =
            // 0.25. The base is recomputed from depth each frame rather than read from Alpha.
            const float fadeStart = 0.8f;
            if (tetro.LifeTime > tetro.MaxLifeTime * fadeStart)
            {
                float fadeDuration = tetro.MaxLifeTime * (1.0f - fadeStart);
                float fadeProgress = (tetro.LifeTime - tetro.MaxLifeTime * fadeStart) / fadeDuration;
                tetro.Alpha = (0.3f + tetro.Depth * 0.4f) * (1.0f - fadeProgress);
            }
        }
    }

    /// <summary>
    /// Counts play time, keeps a thinner background, updates floating pieces and then drives or
    /// spawns the controlled piece.
    /// </summary>
    private void ProcessInteractiveMode(float deltaF)
    {
        _playTime += deltaF;

        if (_joinNotificationTimer > 0)
        {
            _joinNotificationTimer -= deltaF;
        }

        // The count includes the controlled piece, and pieces above 8 left from background mode
        // stay until their lifetimes run out.
        if (_tetrominos.Count < 8)
        {
            _spawnTimer += deltaF;
            if (_spawnTimer >= 0.6f)
            {
                SpawnRandomTetromino();
                _spawnTimer = 0f;
            }
        }

        UpdateBackgroundTetrominos(deltaF);

        if (_controlledTetromino != null)
        {
            ProcessControlledTetromino(deltaF);
        }
        else
        {
            // Runs on the frame after a placement, so a new piece appears one frame after the old
            // one locks.
            SpawnControlledTetromino();
        }
    }

    /// <summary>
    /// If the step down is blocked, MoveControlledTetromino locks the piece and sets it to null,
    /// and the position update then returns early.
    /// </summary>
    private void ProcessControlledTetromino(float deltaF)
    {
        _dropTimer += deltaF;

        float dropSpeed = _fastDrop ? FAST_DROP_INTERVAL : DROP_INTERVAL;
        if (_dropTimer >= dropSpeed)
        {
            MoveControlledTetromino(0, 1);
            _dropTimer = 0f;
        }

        UpdateControlledTetrominoPosition();
    }

    /// <summary>
    /// Starts a random piece at column 3, row 0, unrotated.
    /// </summary>
    private void SpawnControlledTetromino()
    {
        int type = _random.Next(TetrominoShapes.Length);

        // Depth 1 gives the strongest constructor values; alpha and scale are then overwritten for
        // grid drawing.
        _controlledTetromino = new AnimatedTetromino(Vector2.Zero, type, 1.0f);
        _controlledTetromino.IsControlled = true;
        _controlledTetromino.GridPosition = new Vector2(3, 0);
        _controlledTetromino.RotationState = 0;
        _controlledTetromino.Alpha = 0.9f;
        _controlledTetromino.Scale = 1.0f;

        // Game over: next piece can't enter the playfield.
        if (!IsValidPosition(_controlledTetromino, 0, 0, 0))
        {
            ResetPlayfield();
            CheckForAchievements();
        }

        _tetrominos.Add(_controlledTetromino);
        UpdateControlledTetrominoPosition();
    }

    /// <summary>
    /// For example, grid (3, 0) with an offset of (1363, 290) gives a pixel position of (1438,
    /// 290).
    /// </summary>
    private void UpdateControlledTetrominoPosition()
    {
        if (_controlledTetromino == null) return;

        const float BLOCK_SIZE = 25f;
        _controlledTetromino.Position = _playfieldOffset + _controlledTetromino.GridPosition * BLOCK_SIZE;
    }

    /// <summary>
    /// Replaces the falling piece with a different type at the same cell, reset to rotation 0, and
    /// keeps the old piece if the new shape collides there.
    /// </summary>
    private void SwapControlledTetromino(string playerName)
    {
        if (_controlledTetromino == null)
        {
            return;
        }

        var gridPosition = _controlledTetromino.GridPosition;
        int previousType = _controlledTetromino.TetrominoType;

        // Draw a new type, never the same one.
        int newType = _random.Next(TetrominoShapes.Length - 1);
        if (newType >= previousType)
        {
            newType++;
        }

        var replacement = new AnimatedTetromino(Vector2.Zero, newType, 1.0f);
        replacement.IsControlled = true;
        replacement.GridPosition = gridPosition;
        replacement.RotationState = 0;
        replacement.Alpha = 0.9f;
        replacement.Scale = 1.0f;

        var previous = _controlledTetromino;
        // The replacement must be the current piece before the check, because IsValidPosition
        // reads only the piece it is given but the rollback restores the field.
        _controlledTetromino = replacement;

        // If the new shape does not fit here, keep the current piece.
        if (!IsValidPosition(replacement, 0, 0, 0))
        {
            _controlledTetromino = previous;
            return;
        }

        // The old instance leaves the list so _Draw and counts no longer see it.
        _tetrominos.Remove(previous);
        _tetrominos.Add(replacement);
        UpdateControlledTetrominoPosition();
        // Plays the sound only when the Instance property is non-null.
        SfxManager.Instance?.Play("swap");
        GD.Print($"{playerName} swapped warmup piece {previousType} -> {newType}");
    }

    /// <summary>
    /// Applies a shift and/or rotation only if the result fits; there is no wall kick. A blocked
    /// downward move locks the piece and returns false, which is what ends the hard-drop loops. A
    /// blocked sideways move or rotation just returns false.
    /// </summary>
    private bool MoveControlledTetromino(int deltaX, int deltaY, int rotation = 0)
    {
        if (_controlledTetromino == null)
        {
            GD.Print("MoveControlledTetromino: No controlled tetromino!");
            return false;
        }

        GD.Print($"Trying to move tetromino: deltaX={deltaX}, deltaY={deltaY}, rotation={rotation}");
        GD.Print($"Current position: {_controlledTetromino.GridPosition}");

        if (IsValidPosition(_controlledTetromino, deltaX, deltaY, rotation))
        {
            var oldPos = _controlledTetromino.GridPosition;
            _controlledTetromino.GridPosition += new Vector2(deltaX, deltaY);
            if (rotation != 0)
            {
                // RotationState stays in 0 to 3 and rotation is 0, 1 or 3, so the sum is never
                // negative; for example, 0 + 3 gives 3, one turn counter-clockwise.
                _controlledTetromino.RotationState = (_controlledTetromino.RotationState + rotation) % 4;
            }
            GD.Print($"Move successful: {oldPos} -> {_controlledTetromino.GridPosition}");
            return true;
        }
        GD.Print("Move blocked!");

        // If bottom collision, place the tetromino
        if (deltaY > 0)
        {
            GD.Print("Placing tetromino because downward movement blocked");
            PlaceControlledTetromino();
            return false;
        }

        return false;
    }

    private bool IsValidPosition(AnimatedTetromino tetro, int deltaX, int deltaY, int rotation)
    {
        var shape = GetRotatedShape(tetro.TetrominoType, tetro.RotationState + rotation);
        var testPos = tetro.GridPosition + new Vector2(deltaX, deltaY);

        foreach (var block in shape)
        {
            int x = (int)(testPos.X + block.X);
            int y = (int)(testPos.Y + block.Y);

            if (x < 0 || x >= PLAYFIELD_WIDTH || y >= PLAYFIELD_HEIGHT)
            {
                return false;
            }

            if (y >= 0 && _playfield[x, y] != -1)
            {
                return false;
            }
        }

        return true;
    }

    private Vector2[] GetRotatedShape(int tetrominoType, int rotationState)
    {
        var baseShape = TetrominoShapes[tetrominoType];
        var rotatedShape = new Vector2[baseShape.Length];

        for (int i = 0; i < baseShape.Length; i++)
        {
            var block = baseShape[i];
            for (int r = 0; r < (rotationState % 4); r++)
            {
                float temp = 3 - block.Y - 1;
                float originalX = block.X;
                block = new Vector2(temp, originalX);
            }
            rotatedShape[i] = block;
        }

        return rotatedShape;
    }

    /// <summary>
    /// Writes the piece's type and main colour into every in-bounds cell it covers, then drops the
    /// piece and checks for full rows. Any cell still above the top row is discarded.
    /// </summary>
    private void PlaceControlledTetromino()
    {
        if (_controlledTetromino == null) return;

        var shape = GetRotatedShape(_controlledTetromino.TetrominoType, _controlledTetromino.RotationState);
        var colors = TetrominoColors[_controlledTetromino.TetrominoType];

        foreach (var block in shape)
        {
            int x = (int)(_controlledTetromino.GridPosition.X + block.X);
            int y = (int)(_controlledTetromino.GridPosition.Y + block.Y);

            if (x >= 0 && x < PLAYFIELD_WIDTH && y >= 0 && y < PLAYFIELD_HEIGHT)
            {
                _playfield[x, y] = _controlledTetromino.TetrominoType;
                _playfieldColors[x, y] = colors[0];
            }
        }

        _tetrominos.Remove(_controlledTetromino);
        _controlledTetromino = null;

        // Counts pieces placed, not cells.
        _blocksPlaced++;
        CheckAndClearLines();
    }

    /// <summary>
    /// Finds full rows from top to bottom and clears them in that ascending order. Clearing row y
    /// only shifts rows above it, so larger indices still point at the right rows. With rows 17 and
    /// 19 full, clearing 17 shifts rows 0–16 down, and row 19 is still row 19 when it is cleared
    /// next.
    /// </summary>
    private void CheckAndClearLines()
    {
        var completedLines = new List<int>();

        for (int y = 0; y < PLAYFIELD_HEIGHT; y++)
        {
            bool isLineComplete = true;
            for (int x = 0; x < PLAYFIELD_WIDTH; x++)
            {
                if (_playfield[x, y] == -1)
                {
                    isLineComplete = false;
                    break;
                }
            }

            if (isLineComplete)
            {
                completedLines.Add(y);
            }
        }

        if (completedLines.Count > 0)
        {
            foreach (int line in completedLines)
            {
                ClearLine(line);
            }

            _linesCompleted += completedLines.Count;
            // Sends the number of rows cleared by this one placement.
            EmitSignal(SignalName.LinesCompleted, completedLines.Count);
            GD.Print($"Menu Tetris: {completedLines.Count} lines completed! Total: {_linesCompleted}");

            CheckForAchievements();
        }
    }

    /// <summary>
    /// Copies each row from the one above it, from lineY up to row 1, then empties row 0.
    /// </summary>
    private void ClearLine(int lineY)
    {
        for (int y = lineY; y > 0; y--)
        {
            for (int x = 0; x < PLAYFIELD_WIDTH; x++)
            {
                _playfield[x, y] = _playfield[x, y - 1];
                _playfieldColors[x, y] = _playfieldColors[x, y - 1];
            }
        }

        for (int x = 0; x < PLAYFIELD_WIDTH; x++)
        {
            _playfield[x, 0] = -1;
            _playfieldColors[x, 0] = Colors.Transparent;
        }
    }

    /// <summary>
    /// Empties the grid and zeroes the counters; the controlled piece and floating pieces are left
    /// as they are.
    /// </summary>
    private void ResetPlayfield()
    {
        for (int x = 0; x < PLAYFIELD_WIDTH; x++)
        {
            for (int y = 0; y < PLAYFIELD_HEIGHT; y++)
            {
                _playfield[x, y] = -1;
                _playfieldColors[x, y] = Colors.Transparent;
            }
        }

        _linesCompleted = 0;
        _blocksPlaced = 0;
        _playTime = 0f;
        GD.Print("Menu Tetris: Playfield reset");
    }

    /// <summary>
    /// Play time is checked only here, which runs after row clears and on game over, not on a
    /// timer.
    /// </summary>
    private void CheckForAchievements()
    {
        // PLAYFIELD_WIDTH is 10, so this is the ten-line threshold.
        if (_linesCompleted >= PLAYFIELD_WIDTH)
        {
            EmitSignal(SignalName.MenuTetrisAchievement, "menu_tetris_10_lines");
        }

        if (_linesCompleted >= 50)
        {
            EmitSignal(SignalName.MenuTetrisAchievement, "menu_tetris_50_lines");
        }

        if (_blocksPlaced >= 100)
        {
            EmitSignal(SignalName.MenuTetrisAchievement, "menu_tetris_100_blocks");
        }

        if (_playTime >= 300f)
        {
            EmitSignal(SignalName.MenuTetrisAchievement, "menu_tetris_5min_play");
        }
    }

    /// <summary>
    /// Picks one of eight spawn cases: four put the piece at a random point just past an edge, and
    /// four use fixed points just outside a corner.
    /// </summary>
    private void SpawnRandomTetromino()
    {
        var viewportSize = GetViewport().GetVisibleRect().Size;

        Vector2 spawnPos;
        int spawnSide = _random.Next(8);

        switch (spawnSide)
        {
            case 0: // Top
                spawnPos = new Vector2(_random.NextSingle() * viewportSize.X, -50);
                break;
            case 1: // Right
                spawnPos = new Vector2(viewportSize.X + 50, _random.NextSingle() * viewportSize.Y);
                break;
            case 2: // Bottom
                spawnPos = new Vector2(_random.NextSingle() * viewportSize.X, viewportSize.Y + 50);
                break;
            case 3: // Left
                spawnPos = new Vector2(-50, _random.NextSingle() * viewportSize.Y);
                break;
            case 4: // Top-left corner
                spawnPos = new Vector2(-30, -30);
                break;
            case 5: // Top-right corner
                spawnPos = new Vector2(viewportSize.X + 30, -30);
                break;
            case 6: // Bottom-right corner
                spawnPos = new Vector2(viewportSize.X + 30, viewportSize.Y + 30);
                break;
            default: // Bottom-left corner
                spawnPos = new Vector2(-30, viewportSize.Y + 30);
                break;
        }

        int type = _random.Next(TetrominoShapes.Length);
        // Depth is drawn uniformly from 0.1 to 1.
        float depth = 0.1f + _random.NextSingle() * 0.9f;

        var tetromino = new AnimatedTetromino(spawnPos, type, depth);
        // Replaces the constructor's spin with ±1 rad/s and scales the drift by 0.5 + 1.5 × depth:
        // ×0.65 at depth 0.1 and ×2 at depth 1, so nearer pieces move faster.
        tetromino.RotationSpeed = (_random.NextSingle() - 0.5f) * 2f;
        tetromino.Velocity *= (0.5f + depth * 1.5f);

        _tetrominos.Add(tetromino);
    }

    // Transient banner shown in the warmup so the shared-controls rule is understood.
    private Label _sessionBanner;

    /// <summary>
    /// Removes any earlier banner so only one exists, adds a translated label near the top, and
    /// uses a tween to wait 6 s, fade alpha to 0 over 1.2 s and then free it.
    /// </summary>
    private void ShowSessionBanner()
    {
        HideSessionBanner();
        var banner = new Label();
        banner.Text = Tr("🎮 Aufwärm-Spiel: ALLE ziehen am SELBEN Stein!\nController: beliebige Taste zum Mitspielen  •  Steuerung wie im Spiel (W / D-Pad hoch = Hard Drop)  •  F1 beendet");
        banner.HorizontalAlignment = HorizontalAlignment.Center;
        banner.LabelSettings = new LabelSettings
        {
            FontSize = 18,
            FontColor = new Color(1f, 0.95f, 0.6f),
            OutlineSize = 6,
            OutlineColor = new Color(0f, 0f, 0f, 0.85f)
        };
        banner.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        banner.Position = new Vector2(0, 92);
        banner.MouseFilter = MouseFilterEnum.Ignore;
        // A high ZIndex draws the label over the grid and pieces that this control paints.
        banner.ZIndex = 600;
        AddChild(banner);
        // The tween belongs to this node.
        var tween = CreateTween();
        tween.TweenInterval(6.0);
        tween.TweenProperty(banner, "modulate:a", 0.0f, 1.2);
        tween.TweenCallback(Callable.From(HideSessionBanner));
        _sessionBanner = banner;
    }

    /// <summary>
    /// IsInstanceValid skips a label that has already been freed; the field is cleared either way.
    /// </summary>
    private void HideSessionBanner()
    {
        if (_sessionBanner != null && GodotObject.IsInstanceValid(_sessionBanner))
        {
            _sessionBanner.QueueFree();
        }
        _sessionBanner = null;
    }

    /// <summary>
    /// Switches between background and game mode. Turning on enables controller joining only on
    /// desktop and clears all player and controller tables, so the keyboard player registers again
    /// on the first key. It also re-places the field for the current layout and spawns a piece.
    /// Turning off removes the falling piece but keeps the locked cells and counters.
    /// </summary>
    public void ToggleInteractiveMode()
    {
        _interactiveMode = !_interactiveMode;

        if (_interactiveMode)
        {
            bool isDesktop = IsDesktopPlatform();

            GD.Print("==================================================");
            GD.Print("MENU TETRIS ACTIVATED!");

            if (isDesktop)
            {
                GD.Print("PRESS ANY BUTTON TO JOIN!");
                GD.Print("Player 1: Use Keyboard (WASD/Arrow Keys)");
                GD.Print("Players 2+: Press any button on your controller to join!");
                GD.Print("ALL PLAYERS control the SAME tetromino!");
                GD.Print("Cooperation or Chaos - your choice!");
            }
            else
            {
                GD.Print("Single Player Mode (Mobile/Console)");
                GD.Print("Use touch controls or gamepad to play!");
            }

            GD.Print("Look for the YELLOW BORDER on the right side!");
            GD.Print("==================================================");

            _allowDynamicJoin = isDesktop;

            _registeredControllers.Clear();
            _controllerToPlayerMapping.Clear();
            _controllerLastInputTime.Clear();
            _joinNotificationTimer = 0f;

            _playerNames.Clear();
            _playerFastDrop.Clear();
            _activePlayerCount = 1;
            _multiplayerMenuMode = false;

            // The grid is normally allocated in _Ready; this covers a toggle that comes before it.
            if (!_playfieldInitialized)
            {
                InitializePlayfield();
            }

            RecalculatePlayfieldPosition();

            if (_controlledTetromino == null)
            {
                SpawnControlledTetromino();
                GD.Print($"Spawned tetromino type {_controlledTetromino?.TetrominoType} at: {_controlledTetromino?.GridPosition}");
            }

            ShowSessionBanner();
            QueueRedraw();
        }
        else
        {
            HideSessionBanner();
            GD.Print("Menu Tetris: Interactive mode OFF");

            if (_controlledTetromino != null)
            {
                _tetrominos.Remove(_controlledTetromino);
                _controlledTetromino = null;
            }

            _allowDynamicJoin = false;
            _registeredControllers.Clear();
            _controllerToPlayerMapping.Clear();
            _controllerLastInputTime.Clear();
            _joinNotificationTimer = 0f;
        }
    }

    /// <summary>
    /// Routes input only in game mode. Every key event goes to player 1, who is registered quietly
    /// on first use. Joypad buttons and left-stick motion are rate-limited per device and mapped to
    /// a player number.
    /// </summary>
    public void HandleMenuInput(InputEvent inputEvent)
    {
        if (!_interactiveMode)
        {
            return;
        }

        if (inputEvent is InputEventKey keyEvent)
        {
            const int KEYBOARD_PLAYER = 1;

            if (!_playerNames.ContainsKey(KEYBOARD_PLAYER))
            {
                RegisterPlayer(KEYBOARD_PLAYER, "Keyboard Player", false);
            }

            HandlePlayerInput(KEYBOARD_PLAYER, keyEvent);
            return;
        }

        if (inputEvent is InputEventJoypadButton joyEvent)
        {
            int deviceId = joyEvent.Device;
            // The time since engine start in seconds is stored as a float. Only presses are
            // rate-limited, so releases always get through.
            float currentTime = Time.GetTicksMsec() / 1000f;

            if (joyEvent.Pressed && _controllerLastInputTime.ContainsKey(deviceId))
            {
                if (currentTime - _controllerLastInputTime[deviceId] < CONTROLLER_INPUT_RATE_LIMIT)
                {
                    return;
                }
            }

            // The timestamp is also refreshed by releases, so a press within 100 ms of a release
            // on the same device is dropped.
            _controllerLastInputTime[deviceId] = currentTime;

            // Returns -1 for an unmapped device when joining is off, and the event is then
            // ignored.
            int playerNumber = GetOrRegisterControllerPlayer(deviceId);

            if (playerNumber > 0)
            {
                HandleJoypadInput(playerNumber, joyEvent);
                return;
            }
        }
        else if (inputEvent is InputEventJoypadMotion joyMotion)
        {
            int deviceId = joyMotion.Device;
            // Every motion event that passes the limit refreshes the timestamp, even on axes that
            // do nothing, and this also delays the next button press on that device.
            float currentTime = Time.GetTicksMsec() / 1000f;

            if (_controllerLastInputTime.ContainsKey(deviceId))
            {
                if (currentTime - _controllerLastInputTime[deviceId] < CONTROLLER_INPUT_RATE_LIMIT * 0.5f)
                {
                    return;
                }
            }

            _controllerLastInputTime[deviceId] = currentTime;

            int playerNumber = GetOrRegisterControllerPlayer(deviceId);

            if (playerNumber > 0)
            {
                HandleJoypadMotion(playerNumber, joyMotion);
            }
        }
    }

    /// <summary>
    /// Uses engine feature tags; only these tags enable controller joining and the join hint.
    /// </summary>
    private bool IsDesktopPlatform()
    {
        return OS.HasFeature("pc") || OS.HasFeature("macos") || OS.HasFeature("linux");
    }

    /// <summary>
    /// Returns the stored player for a known device; otherwise, when joining is on, it maps the
    /// device to _activePlayerCount + 1. Player 1 is reserved for the keyboard, so the first
    /// controller becomes player 2 even before any key is pressed.
    /// </summary>
    private int GetOrRegisterControllerPlayer(int controllerDevice)
    {
        if (_controllerToPlayerMapping.ContainsKey(controllerDevice))
        {
            return _controllerToPlayerMapping[controllerDevice];
        }

        if (_allowDynamicJoin)
        {
            int nextPlayerNumber = _activePlayerCount + 1;
            string controllerName = Input.GetJoyName(controllerDevice);

            // Names over 15 characters are cut to 12 plus "...", so the result is 15 characters;
            // for example, a 20-character name keeps its first 12.
            string shortName = controllerName.Length > 15
                ? controllerName.Substring(0, 12) + "..."
                : controllerName;

            string playerName = $"{shortName} (C{controllerDevice})";

            _controllerToPlayerMapping[controllerDevice] = nextPlayerNumber;
            RegisterPlayer(nextPlayerNumber, playerName, true);

            return nextPlayerNumber;
        }

        return -1;
    }

    /// <summary>
    /// Does nothing for a player number that already exists, so names and fast-drop state are set
    /// only once.
    /// </summary>
    private void RegisterPlayer(int playerNumber, string playerName, bool showNotification)
    {
        if (!_playerNames.ContainsKey(playerNumber))
        {
            _playerNames[playerNumber] = playerName;
            _playerFastDrop[playerNumber] = false;

            // Max keeps the count from dropping when player 1 registers after controllers have
            // joined.
            _activePlayerCount = Mathf.Max(_activePlayerCount, playerNumber);
            _multiplayerMenuMode = _activePlayerCount > 1;

            if (showNotification)
            {
                _lastJoinMessage = $"{playerName} joined the game!";
                // Starts the 3 s window in which the stats panel shows this message with a green
                // border.
                _joinNotificationTimer = JOIN_NOTIFICATION_DURATION;
                GD.Print($"MENU TETRIS: {_lastJoinMessage}");
                GD.Print($"Total players: {_activePlayerCount}");

                if (_controllerToPlayerMapping.Any())
                {
                    GD.Print("Controller mappings:");
                    foreach (var mapping in _controllerToPlayerMapping)
                    {
                        string ctrlName = Input.GetJoyName(mapping.Key);
                        GD.Print($"  Device {mapping.Key} ({ctrlName}) -> Player {mapping.Value}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Acts on key presses; the only release that matters is S/Down, which ends that player's fast
    /// drop.
    /// </summary>
    private void HandlePlayerInput(int playerNumber, InputEventKey keyEvent)
    {
        string playerName = _playerNames.ContainsKey(playerNumber) ? _playerNames[playerNumber] : $"Player {playerNumber}";

        if (keyEvent.Pressed)
        {
            GD.Print($"Menu Tetris - {playerName}: {keyEvent.Keycode}");

            switch (keyEvent.Keycode)
            {
                case Key.A:
                case Key.Left:
                    if (_controlledTetromino != null && MoveControlledTetromino(-1, 0))
                        GD.Print($"{playerName} moved left!");
                    break;

                case Key.D:
                case Key.Right:
                    if (_controlledTetromino != null && MoveControlledTetromino(1, 0))
                        GD.Print($"{playerName} moved right!");
                    break;

                case Key.S:
                case Key.Down:
                    // Fast drop is per player; the piece falls fast while any player holds it.
                    _playerFastDrop[playerNumber] = true;
                    UpdateGlobalFastDrop();
                    GD.Print($"{playerName} fast drop ON");
                    break;

                case Key.Q:
                    // Adding 3 quarter turns equals one counter-clockwise turn.
                    if (_controlledTetromino != null && MoveControlledTetromino(0, 0, 3))
                        GD.Print($"{playerName} rotated CCW!");
                    break;

                case Key.E:
                    if (_controlledTetromino != null && MoveControlledTetromino(0, 0, 1))
                        GD.Print($"{playerName} rotated!");
                    break;

                case Key.W:
                case Key.Up:
                case Key.Enter:
                    if (_controlledTetromino != null)
                    {
                        // Steps the piece down until a move fails; that failing move locks it, and
                        // steps is the number of rows fallen.
                        int steps = 0;
                        while (MoveControlledTetromino(0, 1)) steps++;
                        GD.Print($"{playerName} hard drop: {steps} blocks!");
                    }
                    break;

                case Key.Space:
                case Key.X:
                    // Swap does not check for a piece here because SwapControlledTetromino returns
                    // early on null.
                    SwapControlledTetromino(playerName);
                    break;
            }
        }
        else
        {
            if (keyEvent.Keycode == Key.S || keyEvent.Keycode == Key.Down)
            {
                _playerFastDrop[playerNumber] = false;
                UpdateGlobalFastDrop();
                GD.Print($"{playerName} fast drop OFF");
            }
        }
    }

    /// <summary>
    /// Button releases of A or D-pad down end fast drop, and all other releases are ignored.
    /// Presses do nothing without a falling piece, so unlike the keyboard, fast drop cannot be
    /// armed between pieces.
    /// </summary>
    private void HandleJoypadInput(int playerNumber, InputEventJoypadButton joyEvent)
    {
        if (!joyEvent.Pressed)
        {
            if (joyEvent.ButtonIndex == JoyButton.A || joyEvent.ButtonIndex == JoyButton.DpadDown)
            {
                _playerFastDrop[playerNumber] = false;
                UpdateGlobalFastDrop();
            }
            return;
        }

        string playerName = _playerNames.ContainsKey(playerNumber) ? _playerNames[playerNumber] : $"Player {playerNumber}";
        GD.Print($"Menu Tetris - {playerName} (Controller): {joyEvent.ButtonIndex}");

        if (_controlledTetromino == null)
        {
            return;
        }

        switch (joyEvent.ButtonIndex)
        {
            case JoyButton.DpadLeft:
                if (MoveControlledTetromino(-1, 0))
                    GD.Print($"{playerName} moved left!");
                break;

            case JoyButton.DpadRight:
                if (MoveControlledTetromino(1, 0))
                    GD.Print($"{playerName} moved right!");
                break;

            case JoyButton.A:
            case JoyButton.DpadDown:
                _playerFastDrop[playerNumber] = true;
                UpdateGlobalFastDrop();
                GD.Print($"{playerName} fast drop ON");
                break;

            case JoyButton.X:
            case JoyButton.LeftShoulder:
                if (MoveControlledTetromino(0, 0, 3))
                    GD.Print($"{playerName} rotated CCW!");
                break;

            case JoyButton.B:
            case JoyButton.Y:
            case JoyButton.RightShoulder:
                if (MoveControlledTetromino(0, 0, 1))
                    GD.Print($"{playerName} rotated!");
                break;

            case JoyButton.DpadUp:
                // Same loop as the keyboard hard drop: it ends on the blocked step that locks the
                // piece.
                int steps = 0;
                while (MoveControlledTetromino(0, 1)) steps++;
                GD.Print($"{playerName} hard drop: {steps} blocks!");
                break;
        }
    }

    /// <summary>
    /// Turns left-stick X past ±0.5 into a synthetic D-pad press, so each such motion event that
    /// passes the rate limit moves one cell; the other axes are ignored.
    /// </summary>
    private void HandleJoypadMotion(int playerNumber, InputEventJoypadMotion joyMotion)
    {
        if (joyMotion.Axis == JoyAxis.LeftX)
        {
            if (joyMotion.AxisValue < -0.5f)
            {
                var leftEvent = new InputEventJoypadButton
                {
                    ButtonIndex = JoyButton.DpadLeft,
                    Pressed = true
                };
                // Device is copied for consistency, though HandleJoypadInput uses only the player
                // number and the button.
                leftEvent.Device = joyMotion.Device;
                HandleJoypadInput(playerNumber, leftEvent);
            }
            else if (joyMotion.AxisValue > 0.5f)
            {
                var rightEvent = new InputEventJoypadButton
                {
                    ButtonIndex = JoyButton.DpadRight,
                    Pressed = true
                };
                rightEvent.Device = joyMotion.Device;
                HandleJoypadInput(playerNumber, rightEvent);
            }
        }
    }

    private void UpdateGlobalFastDrop()
    {
        // Any single held player keeps the piece in fast drop.
        _fastDrop = _playerFastDrop.Values.Any(active => active);
    }

    // ========================================
    // PUBLIC METHODS FOR LOCAL MULTIPLAYER INTEGRATION
    // ========================================

    public void SetLocalPlayers(int playerCount, string[] playerNames)
    {
        // Replaces the player table with players 1 to playerCount; a missing or empty name becomes
        // "Player n". For example, a count of 3 with names ["Red"] gives Red, Player 2 and Player
        // 3. Controller mappings are left unchanged.
        _activePlayerCount = playerCount;
        _multiplayerMenuMode = playerCount > 1;

        _playerNames.Clear();
        _playerFastDrop.Clear();

        for (int i = 0; i < playerCount; i++)
        {
            int playerNumber = i + 1;
            string name = i < playerNames.Length && !string.IsNullOrEmpty(playerNames[i])
                ? playerNames[i]
                : $"Player {playerNumber}";

            _playerNames[playerNumber] = name;
            _playerFastDrop[playerNumber] = false;
        }

        GD.Print($"Menu Tetris: Registered {playerCount} players for multiplayer mode");
        foreach (var kvp in _playerNames)
        {
            GD.Print($"  Player {kvp.Key}: {kvp.Value}");
        }
    }

    public void ClearLocalPlayers()
    {
        // Back to one player with no names; the keyboard player is registered again on the next
        // key.
        _activePlayerCount = 1;
        _multiplayerMenuMode = false;
        _playerNames.Clear();
        _playerFastDrop.Clear();
        // Clearing the per-player table alone would not stop a fast drop that is already running,
        // so the global flag is reset too.
        _fastDrop = false;
        GD.Print("Menu Tetris: Cleared all local players, back to single player mode");
    }

    public Dictionary<string, object> GetMenuTetrisStats()
    {
        // Values are boxed, so callers must cast them: int, int, float, bool, bool, int.
        var stats = new Dictionary<string, object>
        {
            {"LinesCompleted", _linesCompleted},
            {"BlocksPlaced", _blocksPlaced},
            {"PlayTime", _playTime},
            {"IsInteractive", _interactiveMode},
            {"MultiplayerMode", _multiplayerMenuMode},
            {"ActivePlayers", _activePlayerCount}
        };

        if (_multiplayerMenuMode)
        {
            // Names are added only in multiplayer, as a string array in dictionary order.
            stats["PlayerNames"] = _playerNames.Values.ToArray();
        }

        return stats;
    }

    /// <summary>
    /// Floating pieces are drawn far to near (ascending depth) so nearer ones overlap farther ones;
    /// the grid and falling piece come last, on top of all of them.
    /// </summary>
    public override void _Draw()
    {
        var sortedTetrominos = _tetrominos.Where(t => !t.IsControlled).ToList();
        sortedTetrominos.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        foreach (var tetro in sortedTetrominos)
        {
            DrawAnimatedTetromino(tetro);
        }

        if (_interactiveMode && _playfieldInitialized)
        {
            DrawPlayfield();
            DrawControlledTetromino();
        }
    }

    /// <summary>
    /// Paints a backing panel with a 5 px margin and a yellow outline, then the locked cells and
    /// grid lines (11 vertical, 21 horizontal), and finally the stats panel.
    /// </summary>
    private void DrawPlayfield()
    {
        GD.Print($"Drawing playfield at: {_playfieldOffset} (Interactive: {_interactiveMode})");

        const float BLOCK_SIZE = 25f;

        var borderRect = new Rect2(
            _playfieldOffset.X - 5,
            _playfieldOffset.Y - 5,
            PLAYFIELD_WIDTH * BLOCK_SIZE + 10,
            PLAYFIELD_HEIGHT * BLOCK_SIZE + 10
        );

        var bgColor = new Color(0.2f, 0.2f, 0.3f, 0.95f);
        DrawRect(borderRect, bgColor);

        var borderColor = new Color(1f, 1f, 0f, 1.0f);
        DrawRect(borderRect, borderColor, false, 4.0f);

        for (int x = 0; x < PLAYFIELD_WIDTH; x++)
        {
            for (int y = 0; y < PLAYFIELD_HEIGHT; y++)
            {
                if (_playfield[x, y] != -1)
                {
                    Vector2 pos = _playfieldOffset + new Vector2(x * BLOCK_SIZE, y * BLOCK_SIZE);
                    var color = _playfieldColors[x, y];
                    // Locked cells always draw at 0.9 alpha, whatever alpha is stored.
                    color.A = 0.9f;
                    DrawPlayfieldBlock(pos, BLOCK_SIZE, color);
                }
            }
        }

        var gridColor = new Color(0.5f, 0.5f, 0.6f, 0.6f);

        for (int x = 0; x <= PLAYFIELD_WIDTH; x++)
        {
            var start = _playfieldOffset + new Vector2(x * BLOCK_SIZE, 0);
            var end = _playfieldOffset + new Vector2(x * BLOCK_SIZE, PLAYFIELD_HEIGHT * BLOCK_SIZE);
            DrawLine(start, end, gridColor, 1.0f);
        }

        for (int y = 0; y <= PLAYFIELD_HEIGHT; y++)
        {
            var start = _playfieldOffset + new Vector2(0, y * BLOCK_SIZE);
            var end = _playfieldOffset + new Vector2(PLAYFIELD_WIDTH * BLOCK_SIZE, y * BLOCK_SIZE);
            DrawLine(start, end, gridColor, 1.0f);
        }

        // Before anything has been placed, grey squares in every other cell of the bottom row,
        // five in all, act as a hint; they are drawn only and never enter the grid.
        if (_linesCompleted == 0 && _blocksPlaced == 0)
        {
            for (int x = 0; x < PLAYFIELD_WIDTH; x += 2)
            {
                var emptyPos = _playfieldOffset + new Vector2(x * BLOCK_SIZE, (PLAYFIELD_HEIGHT - 1) * BLOCK_SIZE);
                var emptyRect = new Rect2(emptyPos.X, emptyPos.Y, BLOCK_SIZE, BLOCK_SIZE);
                DrawRect(emptyRect, new Color(0.5f, 0.5f, 0.5f, 0.5f), true);
            }
        }

        DrawMenuTetrisStats();
    }

    /// <summary>
    /// Draws from GridPosition and the current rotation, not from Position, so it always lines up
    /// with the cells.
    /// </summary>
    private void DrawControlledTetromino()
    {
        if (_controlledTetromino == null) return;

        const float BLOCK_SIZE = 25f;
        var shape = GetRotatedShape(_controlledTetromino.TetrominoType, _controlledTetromino.RotationState);
        var colors = TetrominoColors[_controlledTetromino.TetrominoType];

        foreach (var block in shape)
        {
            Vector2 pos = _playfieldOffset + (_controlledTetromino.GridPosition + block) * BLOCK_SIZE;
            var color = colors[0];
            color.A = 0.9f;
            DrawPlayfieldBlock(pos, BLOCK_SIZE, color);
        }
    }

    /// <summary>
    /// Draws a square with a lighter top and left edge and a darker right and bottom edge for a
    /// bevelled look.
    /// </summary>
    private void DrawPlayfieldBlock(Vector2 position, float size, Color color)
    {
        var blockRect = new Rect2(position.X, position.Y, size, size);
        DrawRect(blockRect, color);

        var highlight = color.Lightened(0.4f);
        DrawLine(new Vector2(position.X, position.Y), new Vector2(position.X + size, position.Y), highlight, 2.0f);
        DrawLine(new Vector2(position.X, position.Y), new Vector2(position.X, position.Y + size), highlight, 2.0f);

        var shadow = color.Darkened(0.3f);
        DrawLine(new Vector2(position.X + size, position.Y), new Vector2(position.X + size, position.Y + size), shadow, 2.0f);
        DrawLine(new Vector2(position.X, position.Y + size), new Vector2(position.X + size, position.Y + size), shadow, 2.0f);
    }

    /// <summary>
    /// Builds a multi-line text panel 20 px below the grid (row 20 × 25 + 20 = 520 px down) that is
    /// 300 px wide, with 20 px per line plus 10.
    /// </summary>
    private void DrawMenuTetrisStats()
    {
        if (!_interactiveMode)
            return;

        const float PLAYFIELD_HEIGHT_F = 20f;
        Vector2 statsPos = _playfieldOffset + new Vector2(0, PLAYFIELD_HEIGHT_F * 25 + 20);

        Color textColor = new Color(1.0f, 1.0f, 1.0f, 0.8f);

        String statsText = $"Lines: {_linesCompleted}  Blocks: {_blocksPlaced}  Time: {(int)_playTime}s";

        if (_allowDynamicJoin && IsDesktopPlatform())
        {
            statsText += "\nPress any button to join!";
        }

        if (_multiplayerMenuMode)
        {
            statsText += $"\nPlayers: {_activePlayerCount}";

            // Lists at most three names and sums the rest as "+n more", using the player count.
            var activePlayers = _playerNames.Values.Take(3).ToList();
            if (activePlayers.Any())
            {
                statsText += "\nActive: " + string.Join(", ", activePlayers);
                if (_activePlayerCount > 3)
                {
                    statsText += $" +{_activePlayerCount - 3} more";
                }
            }

            // Lists players holding fast drop by the first word of their name, or as Pn if they
            // have no name.
            var fastPlayers = _playerFastDrop.Where(kvp => kvp.Value)
                                           .Select(kvp => _playerNames.ContainsKey(kvp.Key) ?
                                                        _playerNames[kvp.Key].Split(' ')[0] :
                                                        $"P{kvp.Key}")
                                           .ToList();
            if (fastPlayers.Any())
            {
                statsText += "\nFast Drop: " + string.Join(", ", fastPlayers);
            }
        }

        if (_joinNotificationTimer > 0 && !string.IsNullOrEmpty(_lastJoinMessage))
        {
            statsText += $"\n{_lastJoinMessage}";
        }

        var lines = statsText.Split('\n');
        var textSize = new Vector2(300, lines.Length * 20 + 10);
        var textRect = new Rect2(statsPos.X - 5, statsPos.Y - 5, textSize.X, textSize.Y);
        Color bgColor = _multiplayerMenuMode ? new Color(0.1f, 0.2f, 0.1f, 0.8f) : new Color(0f, 0f, 0f, 0.7f);
        DrawRect(textRect, bgColor);

        var borderColor = _joinNotificationTimer > 0 ? new Color(0f, 1f, 0f, 0.9f) : new Color(0.5f, 0.5f, 0.5f, 0.8f);
        DrawRect(textRect, borderColor, false, 2.0f);

        var font = ThemeDB.FallbackFont;
        for (int i = 0; i < lines.Length; i++)
        {
            DrawString(font, statsPos + new Vector2(0, 15 + i * 20), lines[i], HorizontalAlignment.Left, -1, 16, textColor);
        }

        // While a join message shows in multiplayer, the panel text is logged every frame.
        if (_multiplayerMenuMode && _joinNotificationTimer > 0)
        {
            string logMessage = statsText.Replace('\n', ' ');
            GD.Print($"Menu Tetris: {logMessage}");
        }
    }

    /// <summary>
    /// Draws the unrotated base shape, scaled by depth, rotated about Origin and moved to Position.
    /// With Scale 0.9 and depth 0.5, scale = 0.9 × 0.6 = 0.54, so blocks are 13.5 px, and alpha =
    /// 0.5 × 0.65 = 0.325.
    /// </summary>
    private void DrawAnimatedTetromino(AnimatedTetromino tetro)
    {
        var shape = TetrominoShapes[tetro.TetrominoType];
        var colors = TetrominoColors[tetro.TetrominoType];
        float scale = tetro.Scale * (0.2f + tetro.Depth * 0.8f);

        var transform = Transform2D.Identity;
        // The order matters: shift so the pivot is at the origin, rotate about it, then move to
        // Position.
        transform = transform.Translated(-tetro.Origin * 25f * scale);
        transform = transform.Rotated(tetro.Rotation);
        transform = transform.Translated(tetro.Position);

        float depthFactor = 0.3f + tetro.Depth * 0.7f;
        float alpha = tetro.Alpha * depthFactor;

        foreach (var block in shape)
        {
            // Only block positions are transformed; each square itself is still drawn
            // axis-aligned.
            Vector2 blockPos = transform * (block * 25f * scale);
            DrawBlock(blockPos, 25f * scale, colors, alpha, tetro.Depth);
        }
    }

    /// <summary>
    /// Two shadow squares in the second colour are drawn first so they sit beneath the main square.
    /// Their offset is (1 − depth) × 5 + 2 px: 2 px at depth 1 and 6.5 px at depth 0.1, so farther
    /// pieces cast wider shadows.
    /// </summary>
    private void DrawBlock(Vector2 position, float size, Color[] colors, float alpha, float depth)
    {
        var baseColor = colors[0];
        baseColor.A = alpha;
        var lightColor = colors[1];
        lightColor.A = alpha * 0.8f;

        float shadowOffset = (1f - depth) * 5f + 2f;

        var shadowColor = lightColor;
        shadowColor.A = alpha * 0.4f;

        var darkShadow = lightColor;
        darkShadow.A = alpha * 0.2f;

        var shadow1Rect = new Rect2(position.X + shadowOffset * 0.5f, position.Y + shadowOffset * 0.5f,
                                   size, size);
        DrawRect(shadow1Rect, shadowColor);

        var shadow2Rect = new Rect2(position.X + shadowOffset, position.Y + shadowOffset,
                                   size, size);
        DrawRect(shadow2Rect, darkShadow);

        var mainRect = new Rect2(position.X, position.Y, size, size);
        DrawRect(mainRect, baseColor);

        // The highlight on the top and left edges uses the lightened base colour at 60% of the
        // block's alpha.
        var highlightColor = baseColor.Lightened(0.3f);
        highlightColor.A = alpha * 0.6f;
        DrawLine(new Vector2(position.X, position.Y),
                 new Vector2(position.X + size, position.Y),
                 highlightColor, 2.0f);
        DrawLine(new Vector2(position.X, position.Y),
                 new Vector2(position.X, position.Y + size),
                 highlightColor, 2.0f);
    }
}
