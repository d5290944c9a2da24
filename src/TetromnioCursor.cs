using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Animated Tetronimo Cursor - DuoBlock2
/// Replaces default cursor with CUTE animated tetromino that follows mouse and focus
/// </summary>
public partial class TetromnioCursor : Node2D
{
    #region Configuration
    
    [ExportGroup("Movement")]
    [Export] public float FollowSpeed = 30.0f;
    [Export] public float SnapSpeed = 25.0f;
    [Export] public float HoverBobSpeed = 2.0f;
    [Export] public float HoverBobAmount = 3.0f;
    
    [ExportGroup("Visual Effects")]
    [Export] public bool EnableTrail = true;
    [Export] public bool EnableGlow = true;
    [Export] public bool EnableShadow = true;
    
    [ExportGroup("Easter Eggs")]
    [Export] public bool EnableEasterEggs = true;
    [Export] public int RotationsForGolden = 10;
    [Export] public int ClicksForShapeChange = 10;
    
    #endregion
    
    #region Node References
    
    private Sprite2D _cursorSprite;
    private Sprite2D _glowSprite;
    private Sprite2D _shadowSprite;
    private AnimationPlayer _animPlayer;
    private GpuParticles2D _trailParticles;
    private GpuParticles2D _glowParticles;
    
    #endregion
    
    #region State
    
    public enum CursorState
    {
        Idle,           // Resting at normal mouse position
        FollowingMouse, // Following mouse movement
        Hovering,       // Hovering over button
        Clicking,       // Click animation playing
        SnappingToButton, // Snapping to button center
        Spawning        // Initial spawn animation
    }
    
    public enum TetrominoShape
    {
        T,  // Purple - default
        I,  // Cyan - line piece
        O,  // Yellow - square piece
        L,  // Orange
        J,  // Blue
        S,  // Green
        Z   // Red
    }
    
    private Vector2 _targetPosition = Vector2.Zero;
    private Button _hoveredButton = null;
    private Button _focusedButton = null;
    private CursorState _currentState = CursorState.FollowingMouse;
    private TetrominoShape _currentShape = TetrominoShape.T;
    private Color _baseColor = Colors.Purple;
    private Color _currentColor = Colors.Purple;
    
    // Hardware cursor textures (one per shape)
    private readonly Dictionary<TetrominoShape, string> _shapeTexturePaths = new()
    {
        { TetrominoShape.T, "res://assets/ui/cursor/tetromino_t.png" },
        { TetrominoShape.I, "res://assets/ui/cursor/tetromino_i.png" },
        { TetrominoShape.O, "res://assets/ui/cursor/tetromino_o.png" },
        { TetrominoShape.L, "res://assets/ui/cursor/tetromino_l.png" },
        { TetrominoShape.J, "res://assets/ui/cursor/tetromino_j.png" },
        { TetrominoShape.S, "res://assets/ui/cursor/tetromino_s.png" },
        { TetrominoShape.Z, "res://assets/ui/cursor/tetromino_z.png" }
    };
    
    private Dictionary<TetrominoShape, Texture2D> _shapeTextures = new();
    
    private bool _isInitialized = false;
    private int _clickCount = 0;
    private int _rotationCount = 0;
    private float _idleTime = 0f;
    private bool _isGolden = false;
    private bool _isRainbow = false;
    private float _rainbowHue = 0f;
    private List<Vector2> _mouseTrail = new();

    #endregion

    #region Godot Lifecycle

    /// <summary>
    /// Procedural cursor: a solid square block drawn from the top-left corner,
    /// with a small gold wedge laid over that corner so the cursor has a
    /// distinct mouse-pointer tip. Drawn at the final display size => crisp.
    /// </summary>
    private ImageTexture BuildCursorTexture(Color blockColor, int blockSize = 21)
    {
        // SCALABLE size. The square block is a fraction of the cursor canvas so growing
        // the canvas grows the whole cursor (block + wedge), not just empty transparent
        // space. Sized purely by the UI scale setting:
        //   200% (2.0) -> 48px canvas, 42px block
        //   175% (1.75)-> 42px canvas, 37px block
        // Clamp to [1.0, 2.5] -- small floor is safe for legibility; large ceiling
        // caps the cursor size.
        float k = Mathf.Clamp(Main.EffectiveUiScale, 1.0f, 2.5f);
        // Canvas is 24px at scale 1.0 and the block is blockSize px. With the default of 21 at 2.0
        // that gives a 48px canvas and a 42px block. The 15px click block at 2.0 comes out at 30px
        // on the same 48px canvas.
        int canvas = Mathf.RoundToInt(24 * k);
        int block = Mathf.RoundToInt(blockSize * k);

        int thick = Mathf.Max(2, Mathf.RoundToInt(2 * k)); // outline thickness scales too

        var img = Image.CreateEmpty(canvas, canvas, false, Image.Format.Rgba8);
        var outline = new Color(0.08f, 0.06f, 0.02f, 1f);
        var gold = new Color(1.0f, 0.84f, 0.42f, 1f);
        var goldHi = new Color(1.0f, 0.95f, 0.72f, 1f);

        // --- Base: solid square body from the top-left corner, with a darkened
        // 1px border, a lighter top band and a darker bottom band.
        for (int py = 0; py <= block && py < canvas; py++)
        {
            // Both loops are inclusive of block, so the square covers block+1 pixels per side. The
            // "< canvas" bound keeps SetPixel inside the image if block ever reaches the canvas
            // width.
            for (int px = 0; px <= block && px < canvas; px++)
            {
                // The edge test is against index block, not canvas-1. When the square is cut off
                // by the canvas, its right and bottom border rows are never drawn.
                bool edge = px == 0 || py == 0 || px == block || py == block;

                Color c;
                if (edge)
                    c = blockColor.Darkened(0.55f);
                else if (py <= thick)
                    c = blockColor.Lightened(0.35f);
                else if (py >= block - thick)
                    c = blockColor.Darkened(0.25f);
                else
                    c = blockColor; // Plain square body
                // Pixels outside the square stay as created by CreateEmpty, so the rest of the
                // canvas is left as it starts out, not painted with the block colour.
                img.SetPixel(px, py, c);
            }
        }

        // --- Wedge: triangle in the top-left corner forming the pointer tip.
        int n = Mathf.Min(Mathf.RoundToInt(10 * k), block);
        int mouth = Mathf.RoundToInt(3 * k); // Highlight size stays proportionate
        // Wedge row y has n - y pixels, so the rows form a right triangle whose hypotenuse runs
        // from (n-1, 0) to (0, n-1). At scale 2.0, n is 20, so row 0 is 20px wide and row 19 is
        // 1px.
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n - y; x++)
            {
                // The outline sits only on the hypotenuse pixel of each row. Inside it, pixels
                // with x + y <= mouth get the lighter gold, and the rest get plain gold.
                bool onOutline = (x == n - 1 - y);
                bool onMouth = (x + y <= mouth);
                Color c = onOutline ? outline : (onMouth ? goldHi : gold);
                img.SetPixel(x, y, c);
            }
        }

        return ImageTexture.CreateFromImage(img);
    }

    private void SetCursor(Texture2D tex)
    {
        // The hotspot at (1,1) puts the click point at the wedge tip, one pixel in from the
        // corner. Moving the wedge away from the top-left corner would split the visible tip from
        // the real click point.
        Input.SetCustomMouseCursor((Resource)tex, Input.CursorShape.Arrow, new Vector2(1f, 1f));
    }

    public override void _Ready()
    {
        try
        {
            GD.Print("🎮 TetromnioCursor: Initializing with HARDWARE cursor...");
            // The hardware cursor is the only visual that _Ready sets up. InitializeNodes and
            // LoadShapeTextures are not called from here, so the sprite and particle fields stay
            // null, and every path that uses them checks for null first.
            SetCursor(BuildCursorTexture(Colors.Purple));
            // _Input ignores all events until this flag is set. If building the texture throws,
            // the flag stays false and the exception is rethrown.
            _isInitialized = true;
            GD.Print("✅ TetromnioCursor: Hardware cursor activated!");
            GD.Print("   Performance: Perfect - 0% CPU usage for cursor rendering!");
        }
        catch (Exception e)
        {
            GD.PrintErr($"❌ TetromnioCursor._Ready() failed: {e.Message}");
            GD.PrintErr($"   Stack: {e.StackTrace}");
            throw;
        }
    }

    public override void _Process(double delta)
    {
        // Hardware cursor needs no per-frame work.
    }

    public override void _Input(InputEvent @event)
    {
        if (!_isInitialized)
            return;

        // Mouse clicks trigger the click feedback.
        if (@event is InputEventMouseButton mb && mb.Pressed)
        {
            // Any of the three main buttons counts as a click. Only a press counts, because the
            // release arrives with Pressed false.
            if (mb.ButtonIndex == MouseButton.Left ||
                mb.ButtonIndex == MouseButton.Right ||
                mb.ButtonIndex == MouseButton.Middle)
            {
                OnCursorClick();
            }
            // Every mouse-button event ends here, including wheel and side buttons. None of them
            // reach the focus and accept handling below.
            return;
        }
        
        // Keys go through the gamepad path so that Tab or arrow focus moves and ui_accept are
        // picked up. The R-key rotate handler is not wired into _Input.
        if (@event is InputEventJoypadButton || @event is InputEventJoypadMotion ||
            @event is InputEventKey)
        {
            HandleGamepadInput(@event);
        }
    }

    public override void _ExitTree()
    {
        // Passing null restores the system arrow, so the custom cursor does not outlive this node.
        Input.SetCustomMouseCursor((Resource)null);
        GD.Print("🎮 TetromnioCursor: Cleanup complete");
    }
    
    #endregion
    
    #region Initialization
    
    private void InitializeNodes()
    {
        try
        {
            GD.Print("   InitializeNodes: Starting...");
            
            // CRITICAL: Make cursor a top-level node so it renders in screen space
            // This prevents it from inheriting parent transforms
            this.TopLevel = true;
            
            // Set process mode to ALWAYS so cursor works even when game is paused
            this.ProcessMode = ProcessModeEnum.Always;
            
            // Create Sprite2D node
            _cursorSprite = new Sprite2D();
            _cursorSprite.Name = "CursorSprite";
            // CRITICAL: Center the sprite on the node position so block is centered on mouse
            _cursorSprite.Centered = true;
            // INCREASED SIZE: 2x scale for better visibility
            _cursorSprite.Scale = new Vector2(2.0f, 2.0f);
            // Set texture filter for pixel-perfect rendering
            _cursorSprite.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
            AddChild(_cursorSprite);
            GD.Print("   ✅ CursorSprite created");
            
            // Get existing visual nodes from scene (glow, shadow)
            _glowSprite = GetNodeOrNull<Sprite2D>("GlowSprite");
            _shadowSprite = GetNodeOrNull<Sprite2D>("ShadowSprite");
            
            // Get existing animation player from scene if exists
            _animPlayer = GetNodeOrNull<AnimationPlayer>("AnimationPlayer");
            
            // Get particle effects from scene
            _trailParticles = GetNodeOrNull<GpuParticles2D>("TrailParticles");
            _glowParticles = GetNodeOrNull<GpuParticles2D>("GlowParticles");
            
            // Set z-index to render on top of everything
            this.ZIndex = 1000;
            GD.Print("   InitializeNodes: Complete");
        }
        catch (Exception e)
        {
            GD.PrintErr($"❌ InitializeNodes failed: {e.Message}");
            GD.PrintErr($"   Stack: {e.StackTrace}");
            throw;
        }
    }
    
    private void LoadShapeTextures()
    {
        try
        {
            GD.Print("   LoadShapeTextures: Starting...");
            
            // NOTE: Cursor assets not yet created in assets/ui/cursor/
            GD.Print("   ⚠️ Using placeholder textures (assets not yet created)");
            
            // Every shape gets a null entry. That makes ChangeShape build and cache the procedural
            // texture on first use instead of loading the listed png paths.
            foreach (TetrominoShape shape in Enum.GetValues(typeof(TetrominoShape)))
            {
                _shapeTextures[shape] = null; // Generated on demand if texture missing
            }
            
            GD.Print("   LoadShapeTextures: Complete");
        }
        catch (Exception e)
        {
            GD.PrintErr($"❌ LoadShapeTextures failed: {e.Message}");
            // Don't throw - assets are optional
        }
    }
    
    #endregion
    
    #region Movement System

    private void UpdateCursorPosition(double delta)
    {
        switch (_currentState)
        {
            case CursorState.FollowingMouse:
                FollowMousePosition(delta);
                break;
                
            case CursorState.SnappingToButton:
                SnapToFocusedButton(delta);
                break;
                
            case CursorState.Idle:
                // Position already at mouse from FollowingMouse state
                break;
                
            case CursorState.Hovering:
                ApplyHoverFloat(delta);
                break;

            case CursorState.Spawning:
                // Spawning is an animation that controls scale
                break;

            case CursorState.Clicking:
                // Clicking is an animation that controls scale
                break;
        }
    }
    
    private void FollowMousePosition(double delta)
    {
        var viewport = GetViewport();
        if (viewport == null)
            return;
        
        _targetPosition = viewport.GetMousePosition();
        GlobalPosition = _targetPosition; // No offset - positioned directly at mouse
        _idleTime = 0f;
    }
    
    private void SnapToFocusedButton(double delta)
    {
        if (_focusedButton == null || !GodotObject.IsInstanceValid(_focusedButton) || !_focusedButton.Visible)
        {
            _currentState = CursorState.FollowingMouse;
            return;
        }
        
        // Calculate target position (button center)
        Vector2 buttonCenter = GetButtonCenter(_focusedButton);
        // The distance is measured before this frame's move, so the switch to Hovering happens one
        // frame after the cursor comes within 5px.
        float distanceToTarget = GlobalPosition.DistanceTo(buttonCenter);
        
        // Smoothly interpolate to button center
        GlobalPosition = GlobalPosition.Lerp(buttonCenter, (float)(SnapSpeed * delta));
        
        // When close enough, switch to hovering state
        if (distanceToTarget < 5f)
        {
            _currentState = CursorState.Hovering;
            PlayAnimation("hover");
        }
    }
    
    private void ApplyHoverFloat(double delta)
    {
        // INCREASED: Larger, more visible floating motion
        if (_cursorSprite == null)
            return;
            
        // This is an absolute time-based sine, so every bobbing cursor is in phase. The offset
        // ranges over ±HoverBobAmount (default ±3px) with a period of 2π/HoverBobSpeed seconds,
        // about 3.1s at the default.
        float bobOffset = Mathf.Sin((float)Time.GetTicksMsec() * 0.001f * HoverBobSpeed) * HoverBobAmount;
        _cursorSprite.Position = new Vector2(0f, bobOffset);
        
        // Magnetic pull toward button center
        if (_focusedButton != null && GodotObject.IsInstanceValid(_focusedButton))
        {
            Vector2 targetPos = GetButtonCenter(_focusedButton);
            GlobalPosition = GlobalPosition.Lerp(targetPos, (float)(SnapSpeed * 0.5f * delta));
        }
    }
    
    private Vector2 GetButtonCenter(Button button)
    {
        if (button == null || !GodotObject.IsInstanceValid(button))
            return Vector2.Zero;
            
        // Position at upper part of button (not center)
        // This makes the cursor point DOWN at the button like a click indicator
        Rect2 buttonRect = button.GetGlobalRect();
        Vector2 center = buttonRect.GetCenter();
        
        // Shift cursor UP so it's positioned at upper part of button
        return center + new Vector2(0, -10f);
    }
    
    #endregion
    
    #region Input Handling

    private void HandleMouseInput(InputEvent @event)
    {
        // Mouse movement - switch back to following
        if (@event is InputEventMouseMotion)
        {
            if (_currentState != CursorState.FollowingMouse)
                _currentState = CursorState.FollowingMouse;
        }
        
        // Left click triggers the click feedback
        if (@event is InputEventMouseButton mouseBtn && mouseBtn.Pressed)
        {
            if (mouseBtn.ButtonIndex == MouseButton.Left)
            {
                OnCursorClick();
            }
        }
    }
    
    private void HandleGamepadInput(InputEvent @event)
    {
        // Focus detection via viewport
        var newFocus = GetViewport().GuiGetFocusOwner() as Button;
        // A null focus owner, or one that is not a Button, is ignored. The last focused button is
        // kept until another Button takes focus.
        if (newFocus != null && newFocus != _focusedButton)
        {
            OnFocusChanged(newFocus);
        }
        
        // Accept button = click (UI convention)
        if (@event.IsActionPressed("ui_accept"))
        {
            OnCursorClick();
        }
    }
    
    private void HandleKeyboardInput(InputEvent @event)
    {
        // 'R' key = rotate easter egg
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && 
            !keyEvent.Echo && keyEvent.Keycode == Key.R)
        {
            OnRotatePressed();
        }
    }
    
    private void UpdateHoverDetection()
    {
        // Only check for hover when mouse is in FollowingMouse state
        if (_currentState != CursorState.FollowingMouse)
            return;
        
        var viewport = GetViewport();
        Vector2 mousePos = viewport.GetMousePosition();
        
        // Find button under cursor (will be connected via signals)
        // This is a fallback for buttons without specific hover signals
    }
    
    #endregion
    
    #region Button Integration

    /// <summary>
    /// Called by menus to connect to buttons' hover signals
    /// </summary>
    public void ConnectButtonHoverSignals(Button button)
    {
        if (button == null)
            return;

        // Connect hover signals
        button.MouseEntered += () => OnButtonHovered(button);
        // Unhover does not check which button was left. If buttons overlap, leaving one clears
        // _hoveredButton even while another is still under the mouse.
        button.MouseExited += OnButtonUnhovered;
    }
    
    private void OnButtonHovered(Button button)
    {
        _hoveredButton = button;
        
        if (_currentState == CursorState.FollowingMouse)
        {
            PlayAnimation("hover");
        }
    }
    
    private void OnButtonUnhovered()
    {
        _hoveredButton = null;
        
        if (_currentState == CursorState.FollowingMouse)
        {
            PlayAnimation("idle");
        }
    }
    
    #endregion
    
    #region Animation

    private void PlayAnimation(string animName)
    {
        if (_animPlayer != null && _animPlayer.HasAnimation(animName))
        {
            _animPlayer.Play(animName);
        }
        else
        {
            // Fallback: manual animation if no AnimationPlayer
            ManualAnimation(animName);
        }
    }
    
    private void ManualAnimation(string animName)
    {
        if (_cursorSprite == null)
            return;
            
        var tween = CreateTween();
        
        switch (animName)
        {
            case "click":
                tween.TweenProperty(_cursorSprite, "scale", Vector2.One * 0.8f, 0.1f);
                tween.TweenProperty(_cursorSprite, "scale", Vector2.One, 0.1f);
                break;
                
            case "hover":
                tween.TweenProperty(_cursorSprite, "scale", Vector2.One * 1.1f, 0.2f);
                break;
                
            case "idle":
                tween.TweenProperty(_cursorSprite, "scale", Vector2.One, 0.2f);
                break;
                
            case "rotate":
                // Each rotate adds a quarter turn relative to the current rotation. A rotate
                // pressed mid-tween therefore starts from the partly turned angle.
                tween.TweenProperty(_cursorSprite, "rotation", _cursorSprite.Rotation + (float)Math.PI / 2, 0.2f);
                break;
                
            case "spawn":
                // Scale starts at zero and overshoots with a Back transition. The state goes back
                // to FollowingMouse only when the tween finishes.
                _cursorSprite.Scale = Vector2.Zero;
                tween.TweenProperty(_cursorSprite, "scale", Vector2.One, 0.3f)
                     .SetTrans(Tween.TransitionType.Back)
                     .SetEase(Tween.EaseType.Out);
                tween.Finished += () =>
                {
                    _currentState = CursorState.FollowingMouse;
                };
                break;
        }
    }
    
    private void OnCursorClick()
    {
        _clickCount++;
        SimulateClickEffect();

        // Easter egg: every few clicks = next shape
        if (EnableEasterEggs && _clickCount % ClicksForShapeChange == 0)
        {
            CycleShape();
        }

        // Gold is reached with exactly 100 clicks. Once the count passes 100 it is never checked
        // again until ResetEasterEggs clears the count.
        if (EnableEasterEggs && _clickCount == 100)
        {
            MakeGolden();
        }
    }

    private async void SimulateClickEffect()
    {
        // Briefly show a smaller block, then restore the current shape
        SetCursor(BuildCursorTexture(_currentColor, 15));
        // This is a one-shot 0.1s timer. The flag arguments let it keep running while the tree is
        // paused.
        await ToSignal(GetTree().CreateTimer(0.1, true, false, false), SceneTreeTimer.SignalName.Timeout);
        // Restoring uses the shape texture, not _currentColor. A golden or custom colour is
        // therefore replaced by the shape's own colour after the first click.
        ChangeShape(_currentShape);
    }

    private void OnRotatePressed()
    {
        _rotationCount++;
        PlayAnimation("rotate");
        
        // Easter egg: Rotate 10 times = Golden cursor
        if (EnableEasterEggs && _rotationCount >= RotationsForGolden)
        {
            MakeGolden();
        }
    }
    
    private void OnFocusChanged(Button newButton)
    {
        if (newButton == _focusedButton)
            return;
            
        _focusedButton = newButton;
        _currentState = CursorState.SnappingToButton;
        
        // Tetronimo cursor stays consistent - no shape/color changes on focus
    }
    
    #endregion
    
    #region Visual Effects

    private void UpdateTrailEffect()
    {
        if (_trailParticles == null)
            return;

        // Show trail when cursor is moving
        bool isMoving = _currentState == CursorState.FollowingMouse &&
                        GlobalPosition.DistanceTo(_targetPosition) > 5f;

        _trailParticles.Emitting = EnableTrail && isMoving;
    }

    private void UpdateIdleTimer(double delta)
    {
        _idleTime += (float)delta;
        
        // Easter egg: Idle for 30+ seconds
        if (EnableEasterEggs && _idleTime > 30f)
        {
            TriggerIdleEasterEgg();
            _idleTime = 0f; // Reset
        }
    }
    
    #endregion
    
    #region Shape System

    public void ChangeShape(TetrominoShape shape)
    {
        _currentShape = shape;
        if (_shapeTextures.TryGetValue(shape, out Texture2D tex) && tex != null)
            SetCursor(tex);
        else
        {
            var generated = BuildCursorTexture(GetShapeColor(shape));
            // Generated textures are cached per shape, so later calls reuse the first texture
            // built. That texture keeps the UI scale that was in effect when it was built.
            _shapeTextures[shape] = generated;
            SetCursor(generated);
        }
    }
    
    private Color GetShapeColor(TetrominoShape shape)
    {
        return shape switch
        {
            TetrominoShape.T => Colors.Purple,
            TetrominoShape.I => Colors.Cyan,
            TetrominoShape.O => Colors.Yellow,
            TetrominoShape.L => Colors.Orange,
            TetrominoShape.J => Colors.Blue,
            TetrominoShape.S => Colors.Green,
            TetrominoShape.Z => Colors.Red,
            _ => Colors.White
        };
    }
    
    public void CycleShape()
    {
        int currentIndex = (int)_currentShape;
        // The modulo of 7 matches the seven enum members. Z (index 6) wraps back to T (index 0).
        int nextIndex = (currentIndex + 1) % 7;
        ChangeShape((TetrominoShape)nextIndex);
    }
    
    public void ChangeColor(Color color)
    {
        _currentColor = color;
        // A new texture is built on every call and is not cached. CycleRainbowColor calls this
        // each frame it runs.
        SetCursor(BuildCursorTexture(color));
    }
    
    #endregion
    
    #region Easter Egg System

    private void TrackEasterEggInputs(InputEvent @event)
    {
        // Track mouse movement
        if (@event is InputEventMouseMotion mouseMotion)
        {
            _mouseTrail.Add(mouseMotion.Position);
            
            // Keep trail to reasonable size
            if (_mouseTrail.Count > 50)
            {
                _mouseTrail.RemoveAt(0);
            }
        }
    }
    
    private void MakeGolden()
    {
        // This guard makes gold one-way until ResetEasterEggs clears the flag.
        if (_isGolden)
            return;
            
        _isGolden = true;
        _baseColor = new Color(1f, 0.84f, 0f, 1f); // Gold
        ChangeColor(_baseColor);
        
        // Epic glow effect
        if (_glowParticles != null)
            _glowParticles.Emitting = true;
    }
    
    private void MakeRainbow()
    {
        if (_isRainbow)
            return;
            
        _isRainbow = true;
    }
    
    private void CycleRainbowColor(double delta)
    {
        // HSV hue cycle
        _rainbowHue += (float)delta * 0.5f; // Speed of rainbow
        // This keeps the hue in [0, 1). At 0.5 per second a full cycle takes 2 seconds.
        if (_rainbowHue > 1f)
            _rainbowHue -= 1f;
            
        _currentColor = Color.FromHsv(_rainbowHue, 1f, 1f, 1f);
        ChangeColor(_currentColor);
    }
    
    private void TriggerIdleEasterEgg()
    {
    }
    
    #endregion
    
    #region Public API

    public void Enable()
    {
        Visible = true;
        // Visible mode shows the custom hardware cursor set with SetCustomMouseCursor, which is
        // the cursor's only visual.
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    public void Disable()
    {
        Visible = false;
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }
    
    public void ResetEasterEggs()
    {
        _clickCount = 0;
        _rotationCount = 0;
        _isGolden = false;
        _isRainbow = false;
        // The reset colour is cyan, but the ChangeShape call right after it replaces the texture
        // with the T shape's purple. _baseColor still stays cyan.
        _baseColor = Colors.Cyan;
        ChangeColor(_baseColor);
        ChangeShape(TetrominoShape.T);
    }
    
    public CursorState GetState() => _currentState;
    public TetrominoShape GetCurrentShape() => _currentShape;
    public bool IsGolden() => _isGolden;
    public bool IsRainbow() => _isRainbow;
    
    #endregion
}
