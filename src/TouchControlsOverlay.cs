using Godot;
using System;

public partial class TouchControlsOverlay : Control
{
	// Touch Control Container
	private VBoxContainer _mainContainer;
	
	// Top Area Controls (Player 1)
	private Control _topAreaPanel;
	private Button _topLeftButton;
	private Button _topRightButton;
	private Button _topDropButton;
	private Button _topRotateLeftButton;
	private Button _topRotateRightButton;
	private Button _topHardDropButton;
	
	// Bottom Area Controls (Player 2)
	private Control _bottomAreaPanel;
	private Button _bottomLeftButton;
	private Button _bottomRightButton;
	private Button _bottomDropButton;
	private Button _bottomRotateLeftButton;
	private Button _bottomRotateRightButton;
	private Button _bottomHardDropButton;
	
	// Special Controls
	private Control _specialPanel;
	private Button _swapPiecesButton;
	private Button _pauseButton;
	
	// Gesture Recognition
	private Vector2 _gestureStartPos;
	private bool _isGesturing = false;
	private int _gestureIndex = -1;
	private float _gestureStartTime;
	private float _gestureThreshold = 80.0f; // Increased threshold for better gesture detection
	private float _touchSensitivity = 1.0f;
	
	// Tap Prevention System
	private float _lastGestureTime = 0.0f;
	private const float GESTURE_COOLDOWN = 0.15f; // Minimum time between gestures
	
	// Continuous Movement System
	private InputAction _lastTriggeredAction = InputAction.None;
	private bool _gestureProcessed = false;
	
	// Rotation cooldown
	private float _lastRotationTime = 0.0f;
	private const float ROTATION_COOLDOWN = 0.3f; // 300ms between rotations
	private int _rotationDebugCounter;
	
	// Drag detection for continuous movement
	private float _lastDragTime = 0.0f;
	private const float DRAG_TIMEOUT = 0.1f; // Stop movement after 100ms of no drag
	private bool _isDraggingContinuously = false;
	private Vector2 _lastDragPosition;
	
	// Haptic Feedback
	private bool _hapticEnabled = true;
	
	// Control Visibility
	private bool _showTouchControls = true;
	private float _buttonOpacity = 0.6f;
	private bool _enableGestures = true;
	private string _layoutMode = "Compact";
	
	// Responsive Layout
	private ResponsiveLayoutManager _responsiveLayoutManager;
	
	// Signals
	[Signal]
	public delegate void TouchActionTriggeredEventHandler(int action, bool pressed);
	
	public override void _Ready()
	{
		// Make overlay fill the entire screen
		this.SetFullRect();
		
		// Enable input processing
		SetProcessInput(true);
		SetProcess(true);
		
		// Get responsive layout manager
		_responsiveLayoutManager = GetNode<ResponsiveLayoutManager>("/root/Main/ResponsiveLayoutManager");
		if (_responsiveLayoutManager != null)
		{
			// Unsubscribed in _ExitTree so the manager does not keep calling into a freed overlay.
			_responsiveLayoutManager.ScreenSizeChanged += OnScreenSizeChanged;
		}
		
		CreateTouchControls();
		// Must run after CreateTouchControls, because it reads the button fields.
		ApplyLayoutMode();
		
		// Default: Hide on desktop, show on mobile/web
		if (!OS.HasFeature("mobile") && !OS.HasFeature("web"))
		{
			Visible = false;
		}
		
		GD.Print("Touch Controls Overlay initialized");
	}
	
	public override void _Process(double delta)
	{
		// Reset last triggered action after a delay
		float currentTime = (float)Time.GetTicksMsec() / 1000.0f;
		// Clearing the last action about 0.45 s (0.15 + 0.3) after the last swipe lets the same
		// swipe direction fire again, since ProcessDragGesture skips repeats of the remembered
		// action.
		if (!_isGesturing && currentTime - _lastGestureTime > GESTURE_COOLDOWN + 0.3f)
		{
			_lastTriggeredAction = InputAction.None;
		}
		
		// Safety: Stop continuous movement if drag has timed out
		if (_isDraggingContinuously && (currentTime - _lastDragTime > DRAG_TIMEOUT))
		{
			StopContinuousMovement();
			_isDraggingContinuously = false;
		}
	}
	
	public override void _ExitTree()
	{
		if (_responsiveLayoutManager != null)
		{
			_responsiveLayoutManager.ScreenSizeChanged -= OnScreenSizeChanged;
		}
	}
	
	private void OnScreenSizeChanged(ResponsiveLayoutManager.ScreenSize newSize, Vector2I resolution)
	{
		GD.Print($"TouchControls: Screen size changed to {newSize} ({resolution.X}x{resolution.Y})");
		ApplyResponsiveLayout();
	}
	
	private void CreateTouchControls()
	{
		// Create main container
		_mainContainer = new VBoxContainer();
		_mainContainer.SetFullRect();
		AddChild(_mainContainer);
		
		// Create top area controls (for Player 1)
		CreateTopAreaControls();
		
		// Create middle section with special buttons
		CreateMiddleSection();
		
		// Create bottom area controls (for Player 2)
		CreateBottomAreaControls();
		
		// Create special controls
		CreateSpecialControls();
	}
	
	private void CreateTopAreaControls()
	{
		// Top area panel - Larger but with margins for middle area
		_topAreaPanel = new Control();
		_topAreaPanel.SizeFlagsVertical = SizeFlags.ExpandFill;
		_mainContainer.AddChild(_topAreaPanel);
		
		// Create a grid container for top controls with more space
		var topControlsGrid = new GridContainer();
		// GridContainer fills row by row, so 10 children in 5 columns make two rows. The empty
		// Controls hold the hard drop in the centre column.
		topControlsGrid.Columns = 5; // 5 columns for 5-button grid
		topControlsGrid.AnchorLeft = 0.05f;
		topControlsGrid.AnchorTop = 0.05f;
		topControlsGrid.AnchorRight = 0.95f;
		topControlsGrid.AnchorBottom = 0.4f;
		topControlsGrid.OffsetLeft = 0;
		topControlsGrid.OffsetTop = 0;
		topControlsGrid.OffsetRight = 0;
		topControlsGrid.OffsetBottom = 0;
		_topAreaPanel.AddChild(topControlsGrid);
		
		// Create top buttons (larger)
		_topLeftButton = CreateTouchButton("←", InputAction.TopMoveLeft);
		_topRightButton = CreateTouchButton("→", InputAction.TopMoveRight);
		_topDropButton = CreateTouchButton("↓", InputAction.TopSoftDrop);
		_topRotateLeftButton = CreateTouchButton("↶", InputAction.TopRotateLeft);
		_topRotateRightButton = CreateTouchButton("↷", InputAction.TopRotateRight);
		_topHardDropButton = CreateTouchButton("⬇", InputAction.TopHardDrop);
		
		// Add buttons in grid layout (5x2 grid) - top area is always Player 1
		// First row: Rotate Left, Move Left, Drop, Move Right, Rotate Right
		topControlsGrid.AddChild(_topRotateLeftButton as Control);
		topControlsGrid.AddChild(_topLeftButton as Control);
		topControlsGrid.AddChild(_topDropButton as Control);
		topControlsGrid.AddChild(_topRightButton as Control);
		topControlsGrid.AddChild(_topRotateRightButton as Control);
		
		// Second row: Empty, Empty, Hard Drop, Empty, Empty
		topControlsGrid.AddChild(new Control()); // Empty
		topControlsGrid.AddChild(new Control()); // Empty
		topControlsGrid.AddChild(_topHardDropButton as Control);
		topControlsGrid.AddChild(new Control()); // Empty
		topControlsGrid.AddChild(new Control()); // Empty
		
		// Create invisible top swipe area for easier gesture detection
		var topSwipeArea = new Control();
		topSwipeArea.AnchorLeft = 0.0f;
		topSwipeArea.AnchorTop = 0.0f;
		topSwipeArea.AnchorRight = 1.0f;
		topSwipeArea.AnchorBottom = 1.0f;
		topSwipeArea.OffsetLeft = 0;
		topSwipeArea.OffsetTop = 0;
		topSwipeArea.OffsetRight = 0;
		topSwipeArea.OffsetBottom = 0;
		// Pass lets clicks reach the buttons underneath while the area still sees the touch.
		topSwipeArea.MouseFilter = Control.MouseFilterEnum.Pass; // Don't block button clicks
		_topAreaPanel.AddChild(topSwipeArea);
		
		// Add gesture hint label for top area - larger text
		var topHintLabel = new Label();
		topHintLabel.Text = "TOP BEREICH";
		topHintLabel.HorizontalAlignment = HorizontalAlignment.Center;
		topHintLabel.AnchorLeft = 0;
		topHintLabel.AnchorTop = 0;
		topHintLabel.AnchorRight = 1;
		topHintLabel.AnchorBottom = 0.1f;
		topHintLabel.OffsetLeft = 0;
		topHintLabel.OffsetTop = 0;
		topHintLabel.OffsetRight = 0;
		topHintLabel.OffsetBottom = 0;
		
		// Set larger font size
		var labelSettings = new LabelSettings();
		labelSettings.FontSize = 16;
		topHintLabel.LabelSettings = labelSettings;
		topHintLabel.Modulate = new Color(1, 1, 1, 0.7f);
		_topAreaPanel.AddChild(topHintLabel);
	}
	
	private void CreateMiddleSection()
	{
		// Special controls panel between the two areas (middle section)
		_specialPanel = new Control();
		// The middle panel keeps at least 80 px of height; the two ExpandFill panels share the
		// rest.
		_specialPanel.CustomMinimumSize = new Vector2(0, 80); // Reduced height since no drag areas
		_mainContainer.AddChild(_specialPanel);
		
		// Create horizontal container for special buttons
		var specialButtonsContainer = new HBoxContainer();
		specialButtonsContainer.Alignment = BoxContainer.AlignmentMode.Center;
		specialButtonsContainer.AnchorLeft = 0.1f;
		specialButtonsContainer.AnchorTop = 0.2f;
		specialButtonsContainer.AnchorRight = 0.9f;
		specialButtonsContainer.AnchorBottom = 0.8f;
		specialButtonsContainer.OffsetLeft = 0;
		specialButtonsContainer.OffsetTop = 0;
		specialButtonsContainer.OffsetRight = 0;
		specialButtonsContainer.OffsetBottom = 0;
		_specialPanel.AddChild(specialButtonsContainer);
		
		// Swap button with larger size
		_swapPiecesButton = CreateTouchButton("⇄", InputAction.SwapPieces);
		_swapPiecesButton.CustomMinimumSize = new Vector2(80, 60);
		specialButtonsContainer.AddChild(_swapPiecesButton);
		
		// Spacer between buttons
		var spacer = new Control();
		spacer.CustomMinimumSize = new Vector2(20, 0);
		specialButtonsContainer.AddChild(spacer);
		
		// Pause button with larger size
		_pauseButton = CreateTouchButton("⏸", InputAction.Pause);
		_pauseButton.CustomMinimumSize = new Vector2(80, 60);
		specialButtonsContainer.AddChild(_pauseButton);
	}
	
	private void CreateBottomAreaControls()
	{
		// Bottom area panel - Larger but with margins for middle area
		_bottomAreaPanel = new Control();
		_bottomAreaPanel.SizeFlagsVertical = SizeFlags.ExpandFill;
		_mainContainer.AddChild(_bottomAreaPanel);
		
		// Create a grid container for bottom controls with more space
		var bottomControlsGrid = new GridContainer();
		bottomControlsGrid.Columns = 5; // 5 columns for 5-button grid
		bottomControlsGrid.AnchorLeft = 0.05f;
		// Anchors 0.6–0.95 place the grid at the outer end of the bottom panel, away from the
		// middle buttons.
		bottomControlsGrid.AnchorTop = 0.6f;
		bottomControlsGrid.AnchorRight = 0.95f;
		bottomControlsGrid.AnchorBottom = 0.95f;
		bottomControlsGrid.OffsetLeft = 0;
		bottomControlsGrid.OffsetTop = 0;
		bottomControlsGrid.OffsetRight = 0;
		bottomControlsGrid.OffsetBottom = 0;
		_bottomAreaPanel.AddChild(bottomControlsGrid);
		
		// First row: Empty, Empty, Hard Drop, Empty, Empty
		bottomControlsGrid.AddChild(new Control()); // Empty
		bottomControlsGrid.AddChild(new Control()); // Empty  
		_bottomHardDropButton = CreateTouchButton("⬆", InputAction.BottomHardDrop);
		bottomControlsGrid.AddChild(_bottomHardDropButton as Control);
		bottomControlsGrid.AddChild(new Control()); // Empty
		bottomControlsGrid.AddChild(new Control()); // Empty
		
		// Create buttons (larger)
		_bottomRotateLeftButton = CreateTouchButton("↶", InputAction.BottomRotateLeft);
		_bottomLeftButton = CreateTouchButton("←", InputAction.BottomMoveLeft);
		_bottomDropButton = CreateTouchButton("↑", InputAction.BottomSoftDrop);
		_bottomRightButton = CreateTouchButton("→", InputAction.BottomMoveRight);
		_bottomRotateRightButton = CreateTouchButton("↷", InputAction.BottomRotateRight);
		
		// Second row: Rotate Left, Move Left, Drop, Move Right, Rotate Right
		bottomControlsGrid.AddChild(_bottomRotateLeftButton as Control);
		bottomControlsGrid.AddChild(_bottomLeftButton as Control);
		bottomControlsGrid.AddChild(_bottomDropButton as Control);
		bottomControlsGrid.AddChild(_bottomRightButton as Control);
		bottomControlsGrid.AddChild(_bottomRotateRightButton as Control);
		
		// Create invisible bottom swipe area for easier gesture detection
		var bottomSwipeArea = new Control();
		bottomSwipeArea.AnchorLeft = 0.0f;
		bottomSwipeArea.AnchorTop = 0.0f;
		bottomSwipeArea.AnchorRight = 1.0f;
		bottomSwipeArea.AnchorBottom = 1.0f;
		bottomSwipeArea.OffsetLeft = 0;
		bottomSwipeArea.OffsetTop = 0;
		bottomSwipeArea.OffsetRight = 0;
		bottomSwipeArea.OffsetBottom = 0;
		bottomSwipeArea.MouseFilter = Control.MouseFilterEnum.Pass; // Don't block button clicks
		_bottomAreaPanel.AddChild(bottomSwipeArea);
		
		// Add gesture hint label for bottom area - larger text
		var bottomHintLabel = new Label();
		bottomHintLabel.Text = "BOTTOM BEREICH";
		bottomHintLabel.HorizontalAlignment = HorizontalAlignment.Center;
		bottomHintLabel.AnchorLeft = 0;
		bottomHintLabel.AnchorTop = 0.9f;
		bottomHintLabel.AnchorRight = 1;
		bottomHintLabel.AnchorBottom = 1;
		bottomHintLabel.OffsetLeft = 0;
		bottomHintLabel.OffsetTop = 0;
		bottomHintLabel.OffsetRight = 0;
		bottomHintLabel.OffsetBottom = 0;
		
		// Set larger font size
		var labelSettings = new LabelSettings();
		labelSettings.FontSize = 16;
		bottomHintLabel.LabelSettings = labelSettings;
		bottomHintLabel.Modulate = new Color(1, 1, 1, 0.7f);
		_bottomAreaPanel.AddChild(bottomHintLabel);
	}
	
	private void CreateSpecialControls()
	{
		// Special controls are already created in CreateMiddleSection()
	}
	
	private Button CreateTouchButton(string text, InputAction action)
	{
		var button = new Button
		{
			Text = text
		};
		
		// Apply responsive button size
		Vector2 buttonSize = GetResponsiveButtonSize();
		button.CustomMinimumSize = buttonSize;
		
		// Semi-transparent styling with configurable opacity
		var normalStyle = new StyleBoxFlat();
		normalStyle.BgColor = new Color(0.2f, 0.2f, 0.2f, _buttonOpacity);
		normalStyle.BorderColor = new Color(0.6f, 0.6f, 0.6f, _buttonOpacity);
		normalStyle.BorderWidthLeft = 2;
		normalStyle.BorderWidthRight = 2;
		normalStyle.BorderWidthTop = 2;
		normalStyle.BorderWidthBottom = 2;
		normalStyle.CornerRadiusTopLeft = 8;
		normalStyle.CornerRadiusTopRight = 8;
		normalStyle.CornerRadiusBottomLeft = 8;
		normalStyle.CornerRadiusBottomRight = 8;
		
		var pressedStyle = new StyleBoxFlat();
		pressedStyle.BgColor = new Color(0.4f, 0.4f, 0.4f, _buttonOpacity);
		pressedStyle.BorderColor = new Color(1, 1, 1, _buttonOpacity);
		pressedStyle.BorderWidthLeft = 2;
		pressedStyle.BorderWidthRight = 2;
		pressedStyle.BorderWidthTop = 2;
		pressedStyle.BorderWidthBottom = 2;
		pressedStyle.CornerRadiusTopLeft = 8;
		pressedStyle.CornerRadiusTopRight = 8;
		pressedStyle.CornerRadiusBottomLeft = 8;
		pressedStyle.CornerRadiusBottomRight = 8;
		
		// Apply styles
		button.AddThemeStyleboxOverride("normal", normalStyle);
		// Hover reuses the normal style so touch screens do not show a leftover hover look.
		button.AddThemeStyleboxOverride("hover", normalStyle);
		button.AddThemeStyleboxOverride("pressed", pressedStyle);
		
		// Connect signals
		button.ButtonDown += () => OnTouchButtonPressed(action);
		button.ButtonUp += () => OnTouchButtonReleased(action);
		
		return button;
	}
	
	private void OnTouchButtonPressed(InputAction action)
	{
		// Button presses are handled independently of swipe gestures
		EmitSignal(SignalName.TouchActionTriggered, (int)action, true);
		TriggerHapticFeedback();
	}
	
	private void OnTouchButtonReleased(InputAction action)
	{
		EmitSignal(SignalName.TouchActionTriggered, (int)action, false);
	}
	
	public override void _Input(InputEvent @event)
	{
		// With gestures disabled, buttons still work because they fire through their own signals.
		if (!_enableGestures)
			return;
		
		// Handle touch gestures
		if (@event is InputEventScreenTouch touchEvent)
		{
			// Check if touch is on a button first - if so, ignore swipe gestures
			if (IsTouchOnButton(touchEvent.Position))
			{
				if (!touchEvent.Pressed && touchEvent.Index == _gestureIndex)
					_isGesturing = false;
				GD.Print($"Touch ignored - on button at {touchEvent.Position}");
				return;
			}
			
			HandleTouchGesture(touchEvent);
		}
		else if (@event is InputEventScreenDrag dragEvent)
		{
			HandleDragGesture(dragEvent);
		}
	}
	
	private void HandleTouchGesture(InputEventScreenTouch touchEvent)
	{
		if (touchEvent.Pressed)
		{
			if (_isGesturing && touchEvent.Index != _gestureIndex)
				return;
			// Start gesture tracking
			_gestureIndex = touchEvent.Index;
			_gestureStartPos = touchEvent.Position;
			_gestureStartTime = (float)Time.GetTicksMsec() / 1000.0f;
			_isGesturing = true;
			_gestureProcessed = false; // Reset for new gesture
			// Starts the drag clock at touch-down; otherwise _Process could see a stale drag time
			// and end continuous movement at once.
			_lastDragTime = (float)Time.GetTicksMsec() / 1000.0f; // Reset drag timeout
		}
		else
		{
			if (_isGesturing && touchEvent.Index != _gestureIndex)
				return;
			// End gesture - CRITICAL: Stop any continuous movement
			if (_isDraggingContinuously)
			{
				StopContinuousMovement();
				_isDraggingContinuously = false;
			}
			
			// Process discrete gesture only if not already processed
			if (_isGesturing && !_gestureProcessed)
			{
				ProcessTouchGesture(touchEvent.Position);
			}
			else if (_gestureProcessed)
			{
				GD.Print("Touch release ignored - gesture already processed");
			}
			_isGesturing = false;
			_gestureProcessed = false;
		}
	}
	
	private void HandleDragGesture(InputEventScreenDrag dragEvent)
	{
		if (_isGesturing && dragEvent.Index != _gestureIndex)
			return;
		float currentTime = (float)Time.GetTicksMsec() / 1000.0f;
		_lastDragTime = currentTime; // Update drag timestamp
		_lastDragPosition = dragEvent.Position;
		
		if (!_isGesturing)
			return;
		
		Vector2 dragDelta = dragEvent.Position - _gestureStartPos;
		float dragDistance = dragDelta.Length();
		
		// Check if we have enough distance to start continuous movement
		if (dragDistance > 30 && !_isDraggingContinuously)
		{
			_isDraggingContinuously = true;
		}
		
		// The swipe distance is the threshold times the sensitivity: 80 × 1.0 = 80 px by default,
		// and a sensitivity of 0.5 halves it to 40 px. Only one swipe action fires per touch,
		// because _gestureProcessed stays set until release.
		if (dragDistance > _gestureThreshold * _touchSensitivity && !_gestureProcessed)
		{
			// Check gesture cooldown
			if (currentTime - _lastGestureTime < GESTURE_COOLDOWN)
			{
				return; // Ignore this gesture due to cooldown
			}
			
			ProcessDragGesture(dragDelta);
			_gestureProcessed = true;
			_lastGestureTime = currentTime;
			// Don't stop gesture tracking for continuous movement
		}
	}
	
	private void ProcessTouchGesture(Vector2 endPos)
	{
		Vector2 gestureVector = endPos - _gestureStartPos;
		float gestureDistance = gestureVector.Length();
		// Hold time runs from touch-down to the release being processed here.
		float gestureTime = (float)Time.GetTicksMsec() / 1000.0f - _gestureStartTime;
		
		// Check cooldown to prevent double taps
		float currentTime = (float)Time.GetTicksMsec() / 1000.0f;
		if (currentTime - _lastGestureTime < GESTURE_COOLDOWN)
		{
			return;
		}
		
		// VERBESSERTE UNTERSCHEIDUNG: Tap vs Hold
		
		// KURZER TAP (< 0.3 Sekunden) = ROTATION
		if (gestureDistance < 30 && gestureTime < ROTATION_COOLDOWN)
		{
			InputAction actionToTrigger;
			
			// Check rotation cooldown to prevent double/triple tap rotations
			if (currentTime - _lastRotationTime < ROTATION_COOLDOWN)
			{
				GD.Print($"ROTATION BLOCKED: Too soon ({currentTime - _lastRotationTime:F2}s < {ROTATION_COOLDOWN}s)");
				return;
			}
			
			// Determine player by touch position
			if (_gestureStartPos.Y < GetViewport().GetVisibleRect().Size.Y / 2)
			{
				// Top area (Player 1)
				actionToTrigger = InputAction.TopRotateLeft;  // ↶ Rotate Left
			}
			else
			{
				// Bottom area (Player 2)
				actionToTrigger = InputAction.BottomRotateLeft; // ↶ Rotate Left
			}
			
			// Taps emit only a pressed signal here; this method sends no matching release.
			_rotationDebugCounter++;
			_lastRotationTime = currentTime; // Update rotation timestamp
			EmitSignal(SignalName.TouchActionTriggered, (int)actionToTrigger, true);
			_lastGestureTime = currentTime; // Update gesture timing
			TriggerHapticFeedback();
			GD.Print($"🔄 ROTATION #{_rotationDebugCounter}: {actionToTrigger} at {_gestureStartPos} (distance:{gestureDistance:F1}, holdTime:{gestureTime:F2})");
		}
		// LANGER HOLD (>= 0.3 Sekunden) = TEILE TAUSCHEN
		else if (gestureDistance < 30 && gestureTime >= ROTATION_COOLDOWN)
		{
			// Long hold swaps the pieces instead of rotating
			EmitSignal(SignalName.TouchActionTriggered, (int)InputAction.SwapPieces, true);
			_lastGestureTime = currentTime;
			TriggerHapticFeedback();
			GD.Print($"Touch Long Press: SwapPieces at {_gestureStartPos}");
		}
	}
	
	private void ProcessDragGesture(Vector2 direction)
	{
		// Determine pressure area and player
		bool isTopArea = _gestureStartPos.Y < GetViewport().GetVisibleRect().Size.Y / 2;
		
		// Normalize direction to unit vector
		direction = direction.Normalized();
		
		// Horizontal: Links-Rechts
		// Vertikal: Unterscheide zwischen Swipe-Oben und Swipe-Unten basierend auf Region
		
		InputAction actionToTrigger;
		
		// The direction is normalised first, so 0.6 is a fraction of a unit vector and does not
		// depend on swipe length.
		if (Math.Abs(direction.X) > Math.Abs(direction.Y))
		{
			// HORIZONTAL SWIPE: Links-Rechts
			if (direction.X > 0.6f)
			{
				// Wisch nach rechts = Positiv X → Rechts-Bewegung
				actionToTrigger = isTopArea ? InputAction.TopMoveRight : InputAction.BottomMoveRight;
			}
			else if (direction.X < -0.6f)
			{
				// Wisch nach links = Negativ X → Links-Bewegung
				actionToTrigger = isTopArea ? InputAction.TopMoveLeft : InputAction.BottomMoveLeft;
			}
			else
			{
				return; // Schräg - ignorieren
			}
		}
		else if (Math.Abs(direction.Y) > 0.6f)
		{
			// VERTIKAL SWIPE: perspektiv-korrekte Logik
			if (isTopArea)
			{
				// TOP REGION
				if (direction.Y > 0.6f)
				{
					// Wisch nach UNTEN (positiv Y) = von OBEN → Soft Drop
					actionToTrigger = InputAction.TopSoftDrop;
				}
				else if (direction.Y < -0.6f)
				{
					// Wisch nach OBEN (negativ Y) = von OBEN → Hard Drop
					actionToTrigger = InputAction.TopHardDrop;
				}
				else
				{
					return; // Unbedeutende Vertikalbewegung
				}
			}
			else
			{
				// BOTTOM REGION
				if (direction.Y < -0.6f)
				{
					// Wisch nach OBEN (negativ Y) = von UNTEN → Soft Drop
					actionToTrigger = InputAction.BottomSoftDrop;
				}
				else if (direction.Y > 0.6f)
				{
					// Wisch nach UNTEN (positiv Y) = von UNTEN → Hard Drop
					actionToTrigger = InputAction.BottomHardDrop;
				}
				else
				{
					return; // Unbedeutende Vertikalbewegung
				}
			}
		}
		else
		{
			return; // Diagonale Gesten vermeiden
		}
		
		// Only trigger new action if different from last one (prevent spam)
		if (actionToTrigger == _lastTriggeredAction)
		{
			return; // Skip repeated same action
		}
		
		_lastTriggeredAction = actionToTrigger;
		EmitSignal(SignalName.TouchActionTriggered, (int)actionToTrigger, true);
		TriggerHapticFeedback();
		GD.Print($"Touch Gesture: {actionToTrigger} (Direction: {direction})");
	}
	
	private void StopContinuousMovement()
	{
		// Send release signal for last action to stop continuous movement
		if (_lastTriggeredAction != InputAction.None)
		{
			EmitSignal(SignalName.TouchActionTriggered, (int)_lastTriggeredAction, false);
			GD.Print($"Stop Continuous Movement: Released {_lastTriggeredAction}");
		}
		_lastTriggeredAction = InputAction.None;
	}
	
	private void TriggerHapticFeedback()
	{
		// Short vibration (50ms) when a joypad is connected
		if (_hapticEnabled && OS.HasFeature("mobile") && Input.GetConnectedJoypads().Count > 0)
		{
			Input.StartJoyVibration(0, 0.5f, 0.5f, 0.05f);
		}
	}
	
	// Public methods for configuration
	public void SetTouchControlsVisible(bool visible)
	{
		_showTouchControls = visible;
		// Even when requested, the overlay shows only on mobile or web builds.
		Visible = visible && (OS.HasFeature("mobile") || OS.HasFeature("web"));
	}
	
	public void SetButtonOpacity(float opacity)
	{
		// Opacity is kept between 0.1 and 1.0, so buttons never become fully invisible.
		_buttonOpacity = Mathf.Clamp(opacity, 0.1f, 1.0f);
		ApplyOpacityToButtons();
	}
	
	public void SetLayoutMode(string mode)
	{
		_layoutMode = mode;
		ApplyLayoutMode();
	}
	
	public void SetGestureSettings(bool enabled, float threshold, float sensitivity)
	{
		_enableGestures = enabled;
		_gestureThreshold = threshold;
		_touchSensitivity = sensitivity;
	}
	
	public void SetHapticFeedback(bool enabled)
	{
		_hapticEnabled = enabled;
	}
	
	/// <summary>
	/// Compact and Expanded overwrite every button's minimum size with fixed values, replacing the
	/// responsive size. Minimal only hides buttons and leaves the rest as they were.
	/// </summary>
	private void ApplyLayoutMode()
	{
		switch (_layoutMode)
		{
			case "Minimal":
				// Hide precise rotation buttons, basic movement only
				_topRotateLeftButton.Visible = false;
				_bottomRotateLeftButton.Visible = false;
				_swapPiecesButton.Visible = false;
				break;
			case "Compact":
			default:
				// Current design (default)
				foreach (var button in GetAllButtons())
				{
					button.Visible = true;
					button.CustomMinimumSize = new Vector2(60, 50);
				}
				break;
			case "Expanded":
				// Larger touch areas
				foreach (var button in GetAllButtons())
				{
					button.Visible = true;
					button.CustomMinimumSize = new Vector2(80, 65);
				}
				break;
		}
	}
	
	private void ApplyOpacityToButtons()
	{
		foreach (var button in GetAllButtons())
		{
			// Modulate multiplies with the style colours, which already carry the opacity from
			// creation: at 0.6 the result is 0.6 × 0.6 = 0.36 alpha.
			button.Modulate = new Color(1, 1, 1, _buttonOpacity);
		}
	}
	
	private System.Collections.Generic.List<Button> GetAllButtons()
	{
		return new System.Collections.Generic.List<Button>
		{
			_topLeftButton, _topRightButton, _topDropButton, _topRotateLeftButton, _topRotateRightButton, _topHardDropButton,
			_bottomLeftButton, _bottomRightButton, _bottomDropButton, _bottomRotateLeftButton, _bottomRotateRightButton, _bottomHardDropButton,
			_swapPiecesButton, _pauseButton
		};
	}
	
	// Integration with InputSettings
	public void LoadSettingsFromInputSettings(InputSettings settings)
	{
		// Gestures are always enabled here, whatever the previous setting was.
		SetTouchControlsVisible(settings.TouchEnabled);
		SetGestureSettings(true, settings.GestureThreshold, settings.TouchSensitivity);
		SetHapticFeedback(settings.HapticFeedback);
	}
	
	// Responsive Layout Methods
	private Vector2 GetResponsiveButtonSize()
	{
		if (_responsiveLayoutManager == null)
			return new Vector2(60, 50);
		
		switch (_responsiveLayoutManager.CurrentScreenSize)
		{
			case ResponsiveLayoutManager.ScreenSize.Mobile:
				return new Vector2(80, 65); // Larger for mobile touch
			case ResponsiveLayoutManager.ScreenSize.Tablet:
				return new Vector2(70, 60); // Medium for tablets
			case ResponsiveLayoutManager.ScreenSize.Desktop:
				return new Vector2(60, 50); // Standard desktop size
			case ResponsiveLayoutManager.ScreenSize.Large:
				return new Vector2(55, 45); // Smaller for large screens
			default:
				return new Vector2(60, 50);
		}
	}
	
	private void ApplyResponsiveLayout()
	{
		if (_responsiveLayoutManager == null)
			return;
		
		// Update button sizes
		var allButtons = GetAllButtons();
		foreach (var button in allButtons)
		{
			if (button != null)
			{
				button.CustomMinimumSize = GetResponsiveButtonSize();
			}
		}
		
		// Update layout mode based on screen size
		string newLayoutMode = _responsiveLayoutManager.CurrentScreenSize switch
		{
			ResponsiveLayoutManager.ScreenSize.Mobile => "Expanded",
			ResponsiveLayoutManager.ScreenSize.Tablet => "Compact",
			_ => _layoutMode // Keep current mode for larger screens
		};
		
		// SetLayoutMode runs after the responsive sizes were applied, so a mode change replaces
		// those sizes.
		if (newLayoutMode != _layoutMode)
		{
			SetLayoutMode(newLayoutMode);
		}
		
		// Only show touch controls on mobile and tablet devices
		bool shouldShow = OS.HasFeature("mobile") || OS.HasFeature("web") || 
						 _responsiveLayoutManager.IsMobile || _responsiveLayoutManager.IsTablet;
		// Visibility is changed only when the computed state differs from the current one; a
		// hidden overlay on a device that should show controls stays hidden while
		// _showTouchControls is false.
		if (shouldShow != Visible)
		{
			Visible = shouldShow && _showTouchControls;
		}
	}
	
	private bool IsTouchOnButton(Vector2 touchPos)
	{
		// Check if any touch button contains the touch position
		var allButtons = GetAllButtons();
		foreach (var button in allButtons)
		{
			if (button != null && button.Visible)
			{
				// Both values are compared in global coordinates; touchEvent.Position is taken as
				// matching the global rect of these buttons.
				Rect2 buttonRect = button.GetGlobalRect();
				if (buttonRect.HasPoint(touchPos))
				{
					GD.Print($"Touch detected on button: {button.Text} at {buttonRect}");
					return true;
				}
			}
		}
		return false;
	}
}
