using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

public partial class InputManager : Node
{
    /// <summary>
    /// Limits which piece this manager may steer. ExecuteAction compares it with the enum name of
    /// each action, so TopOnly rejects every action whose name starts with "Bottom" and BottomOnly
    /// every one starting with "Top". Actions without either prefix, such as SwapPieces or
    /// HardDropBoth, pass under any value.
    /// </summary>
    public enum AreaRestriction
    {
        Both = 0,
        TopOnly = 1,
        BottomOnly = 2,
    }

    /// <summary>
    /// Stored as ints 0 to 2, and values outside that range are clamped on load and in
    /// SetGamepadLayout. Digital leaves only the triggers among the analog inputs, and SticksOnly
    /// drops D-Pad and face button events.
    /// </summary>
    public enum GamepadLayoutPreset
    {
        Standard = 0,
        Digital = 1,
        SticksOnly = 2,
    }

    /// <summary>
    /// Emitted by ProcessInputAction, with the action cast to int, for each press or release that
    /// gets past its latch and already-held checks; presses dropped there send nothing.
    /// </summary>
    [Signal] public delegate void InputTriggeredEventHandler(InputAction action, bool pressed);
    /// <summary>
    /// This signal and the next two are emitted from ExecuteAction for CycleTheme, CycleWeather and
    /// ToggleEnhancedGraphics; this class does nothing else for those actions.
    /// </summary>
    [Signal] public delegate void ThemeCycleRequestedEventHandler();
    [Signal] public delegate void WeatherCycleRequestedEventHandler();
    [Signal] public delegate void EnhancedGraphicsToggleRequestedEventHandler();

    /// <summary>
    /// Null until SetGameManager is called. While it is null, ExecuteAction returns false for every
    /// action and a restart hold cannot start.
    /// </summary>
    private GameManager _gameManager;
    /// <summary>
    /// When false, _Input and _Process return at once, so held actions keep their timers and go on
    /// repeating when the manager is activated again.
    /// </summary>
    private bool _isActive = true;
    /// <summary>
    /// 1 and 2 pick their own key layouts and settings sections; any other value gets the
    /// single-player layout. It is also sent with the controller connection signals.
    /// </summary>
    private int _playerNumber = 0;

    /// <summary>
    /// Rebuilt on every slot change. Each key maps to one action, while several keys may share an
    /// action (Space and X both swap).
    /// </summary>
    private Dictionary<Key, InputAction> _keyboardMappings;
    /// <summary>
    /// Filled from the saved Default section or the built-in defaults, then the shoulder and
    /// stick-click rules are applied on top.
    /// </summary>
    private Dictionary<JoyButton, InputAction> _gamepadMappings;
    /// <summary>
    /// Keys are the direction names GetAnalogDirection returns; a name missing from this table is
    /// ignored in HandleAnalogInput.
    /// </summary>
    private Dictionary<string, InputAction> _analogMappings;

    /// <summary>
    /// Axis magnitudes below this count as zero in HandleAnalogInput and as neutral in the neutral
    /// check and the stick polling; stick directions from events also need StickDirectionThreshold.
    /// </summary>
    private float _deadZone = 0.2f;
    /// <summary>
    /// Multiplies the motor strength in TriggerVibration. SetVibrationSettings clamps it to 0..1,
    /// while a value loaded from settings is taken as it is.
    /// </summary>
    private bool _vibrationEnabled = true;
    private float _vibrationStrength = 1f;

    /// <summary>
    /// Touch state for the one tracked finger: start position, start time in seconds, whether it is
    /// down, whether a drag already used this touch, and its index (-1 before the first touch).
    /// </summary>
    private Vector2 _touchStartPos = Vector2.Zero;
    private bool _isTouching;
    private float _touchStartTime;
    private bool _touchHandled;
    private int _touchIndex = -1;
    /// <summary>
    /// The action a drag of the current touch pressed; it is released when the finger lifts.
    /// </summary>
    private InputAction _touchDragAction = InputAction.None;

    /// <summary>
    /// Loaded in _Ready and replaced by LoadSettings and SetInputSettings; most setters write into
    /// it and save it to the file.
    /// </summary>
    private InputSettings _inputSettings;

    /// <summary>
    /// Seconds since a held action was pressed or last reset; ProcessHeldInputs adds each frame's
    /// delta and compares the sum with _dasDelay and _arrRate.
    /// </summary>
    private readonly Dictionary<InputAction, float> _inputTimers = new Dictionary<InputAction, float>();
    /// <summary>
    /// True while a repeatable action is auto-repeating. Keyboard, D-Pad, face buttons, sticks and
    /// touch all write the same entry for an action.
    /// </summary>
    private readonly Dictionary<InputAction, bool> _inputHeld = new Dictionary<InputAction, bool>();
    /// <summary>
    /// Time of the last accepted input per action, in seconds from Time.GetTicksMsec, read and
    /// updated by IsInputTooFast.
    /// </summary>
    private readonly Dictionary<InputAction, float> _lastInputTime = new Dictionary<InputAction, float>();
    /// <summary>
    /// Delayed Auto Shift: seconds a repeatable action must be held before its first repeat.
    /// </summary>
    private float _dasDelay = 0.25f;
    /// <summary>
    /// Auto Repeat Rate: seconds between repeats after the DAS delay. The default gives about 40
    /// repeats per second while frames last less than 0.025 s; with longer frames it repeats once
    /// per frame.
    /// </summary>
    private float _arrRate = 0.025f;
    /// <summary>
    /// Debounce windows for IsInputTooFast. The default is 0.05 s, D-Pad style moves and drops get
    /// 0.02 s, and rotations, swaps and hard drops get 0.2 s. The bottom rotations use a fixed 0.15
    /// s instead.
    /// </summary>
    private float _debounceTime = 0.05f;
    private float _dpadDebounceTime = 0.02f;
    private float _criticalActionDebounceTime = 0.2f;
    /// <summary>
    /// Edge flag per action: true after a source reported a press, until a release or reset.
    /// Handlers compare new states with it so that only changes act. Because every source shares
    /// it, an action held on one device blocks a press of the same action on another.
    /// </summary>
    private readonly Dictionary<InputAction, bool> _lastInputState = new Dictionary<InputAction, bool>();

    /// <summary>
    /// Queue of pending actions, bounded by _maxBufferSize and switched by _enableInputBuffer; both
    /// settings are saved, and EnableInputBuffer(false) and ClearAllInputStates empty it.
    /// </summary>
    private Queue<InputAction> _inputBuffer = new Queue<InputAction>();
    private bool _enableInputBuffer = true;
    private int _maxBufferSize = 3;

    /// <summary>
    /// -1 means no active pad. Pad events are matched against this id, so while it is -1 every pad
    /// button and axis event is dropped.
    /// </summary>
    private int _currentControllerDevice = -1;
    /// <summary>
    /// Only the keys (device ids) matter, and every value written is true. DetectControllers fills
    /// it and OnJoyConnectionChanged keeps it current.
    /// </summary>
    private Dictionary<int, bool> _connectedControllers = new Dictionary<int, bool>();
    /// <summary>
    /// Set only by SetCurrentController from the pad's name; ProcessGamepadStateByType switches on
    /// it.
    /// </summary>
    private ControllerType _currentControllerType;
    // -2 = automatische Zuweisung (erster verfügbarer Controller)
    private const int AutoAssignDevice = -2;
    /// <summary>
    /// -2 (AutoAssignDevice) follows whatever pad is available, -1 locks this manager to the
    /// keyboard, and 0 or more names a fixed pad. With a fixed pad, keyboard events are ignored.
    /// </summary>
    private int _assignedControllerDevice = AutoAssignDevice;

    /// <summary>
    /// Hard-drop actions pressed through ProcessInputAction and not yet released, so each press
    /// drops only once.
    /// </summary>
    private readonly HashSet<InputAction> _hardDropLatch = new HashSet<InputAction>();

    /// <summary>
    /// Actions a stick direction pressed. Only these are released when that stick returns to
    /// neutral.
    /// </summary>
    private readonly HashSet<InputAction> _stickPressed = new HashSet<InputAction>();
    // Triggers pressed past TriggerThreshold and not yet let go.
    private readonly HashSet<JoyAxis> _triggersHeld = new HashSet<JoyAxis>();

    /// <summary>
    /// Read by HandleGamepadInput and HandleAnalogInput; set from settings or SetGamepadLayout.
    /// </summary>
    private GamepadLayoutPreset _gamepadLayout;
    /// <summary>
    /// Trigger axis value (0..1) above which a trigger counts as pulled. Values below _deadZone are
    /// zeroed first, so the larger of the two applies: with the default dead zone of 0.2, a trigger
    /// at 0.15 does nothing.
    /// </summary>
    private const float TriggerThreshold = 0.08f;

    /// <summary>
    /// Settings load first because both mapping initializers read them, and the per-action tables
    /// are seeded before any input is handled.
    /// </summary>
    public override void _Ready()
    {
        _inputSettings = InputSettings.LoadFromFile("user://input_settings.json");
        ApplyLoadedSettings();
        GD.Print($"InputManager {Name}: Vibration={_vibrationEnabled}, Strength={_vibrationStrength}");

        InitializeKeyboardMappings();
        InitializeGamepadMappings();
        InitializeAnalogMappings();

        // Every InputAction gets an entry in the four state tables, so the handlers can index them
        // with [] without a missing-key exception.
        foreach (InputAction action in Enum.GetValues<InputAction>())
        {
            _inputTimers[action] = 0.0f;
            _inputHeld[action] = false;
            _lastInputTime[action] = 0.0f;
            _lastInputState[action] = false;
        }

        // Records the present pads but leaves _currentControllerDevice at -1; SetPlayerKeys or the
        // auto-assign check in _Process picks the active one.
        DetectControllers();
        // Pads plugged in or removed later update _connectedControllers and the active device
        // through this event.
        Input.JoyConnectionChanged += OnJoyConnectionChanged;

        _gameManager = null; // Will be set by GameManager after instantiation
        // Group membership lets other nodes find every InputManager through the scene tree.
        AddToGroup("input_managers");

        GD.Print("InputManager initialized with controller support");
    }

    /// <summary>
    /// Copies the loaded values into the fields; does nothing if loading produced null.
    /// </summary>
    private void ApplyLoadedSettings()
    {
        if (_inputSettings == null) return;

        _dasDelay = _inputSettings.DasDelay;
        _arrRate = _inputSettings.ArrRate;
        _deadZone = _inputSettings.DeadZone;
        // Out-of-range stored layouts are clamped: 5 becomes 2 (SticksOnly) and -1 becomes 0
        // (Standard).
        _gamepadLayout = (GamepadLayoutPreset)Mathf.Clamp((int)_inputSettings.GamepadLayout, 0, 2);
        _vibrationEnabled = _inputSettings.VibrationEnabled;
        _vibrationStrength = _inputSettings.VibrationStrength;
        _enableInputBuffer = _inputSettings.EnableInputBuffer;
        _maxBufferSize = _inputSettings.InputBufferSize;
        bool settingsChanged = false;
        // Mark settings dirty if a stored debounce time differs from the current one
        var debounceProperty = _inputSettings.GetType().GetProperty("DebounceTime");
        // Reflection looks for a DebounceTime property on the settings type; if there is none,
        // GetProperty returns null and nothing is saved. When it exists and its boxed value does
        // not equal _debounceTime, the file is rewritten, but the stored value is not copied into
        // _debounceTime.
        if (debounceProperty?.GetValue(_inputSettings) is object storedDebounce &&
            !storedDebounce.Equals(_debounceTime))
        {
            settingsChanged = true;
        }

        // Save updated settings
        if (settingsChanged)
        {
            // Writes the whole settings object back, including the values just read.
            _inputSettings.SaveToFile("user://input_settings.json");
            GD.Print("Settings updated with new defaults");
        }

        GD.Print($"Settings applied: Vibration={_vibrationEnabled}, Strength={_vibrationStrength}, DeadZone={_deadZone}");
    }

    /// <summary>
    /// Must be called before actions can reach the game, because ExecuteAction rejects everything
    /// until then.
    /// </summary>
    public void SetGameManager(GameManager gameManager)
    {
        _gameManager = gameManager;
    }

    public void SetActive(bool active)
    {
        _isActive = active;
        GD.Print($"{Name}: InputManager set to {(active ? "ACTIVE" : "INACTIVE")}");
    }

    public bool IsActive()
    {
        return _isActive;
    }


	/// <summary>
	/// Defaults to Both. ExecuteAction applies it to every action, whatever device it came from.
	/// </summary>
	public AreaRestriction ControlledArea { get; set; } = AreaRestriction.Both;
    /// <summary>
    /// Keyboard plus automatic pad: rebuilds the key layout for the slot, with saved overrides, and
    /// switches to auto-assign mode.
    /// </summary>
    public void SetPlayerKeys(int playerNumber)
    {
        _playerNumber = playerNumber;
        InitializeKeyboardMappings();
        _assignedControllerDevice = AutoAssignDevice;
        // The first id in _connectedControllers becomes active at once. With none, the auto-assign
        // check in _Process and the connect handler take the next pad that appears.
        var connected = GetConnectedControllers();
        if (connected.Count > 0)
        {
            // Start immediately with the first available controller.
            SetCurrentController(connected[0]);
        }
        else
        {
            _currentControllerDevice = -1;
        }
        GD.Print($"InputManager: Player {playerNumber} = Tastatur + Auto-Controller (aktiv: {_currentControllerDevice})");
    }

    /// <summary>
    /// An assigned id of -1 matches neither the reconnect nor the auto-assign branch, so no pad is
    /// taken later. Keys still work because HandleKeyboardInput skips them only for an assigned id
    /// of 0 or more.
    /// </summary>
    public void SetKeyboardOnly(int playerNumber)
    {
        _playerNumber = playerNumber;
        InitializeKeyboardMappings();
        // Nur Tastatur: kein Controller zugewiesen oder aktiv.
        _assignedControllerDevice = -1;
        _currentControllerDevice = -1;
        GD.Print($"InputManager: Player {playerNumber} = nur Tastatur (gesperrt)");
    }

    /// <summary>
    /// Fixed pad for this player. From here on HandleKeyboardInput ignores keys for this manager,
    /// even while the pad is not yet connected.
    /// </summary>
    public void SetPlayerKeys(int playerNumber, int controllerDeviceId)
    {
        _playerNumber = playerNumber;
        InitializeKeyboardMappings(); // Respektiert die Tastenbelegung der Einstellung
        _assignedControllerDevice = controllerDeviceId; // Store assigned controller
        
        // Prüfen, ob der zugewiesene Controller bereits verbunden ist
        if (GetConnectedControllers().Contains(controllerDeviceId))
        {
            SetCurrentController(controllerDeviceId);
            GD.Print($"InputManager: Player {playerNumber} = Controller {controllerDeviceId} ({Input.GetJoyName(controllerDeviceId)})");
        }
        else
        {
            // The assignment is kept; when this id connects, OnJoyConnectionChanged makes it
            // active and emits AssignedControllerReconnected.
            _currentControllerDevice = -1; // Controller nicht verfügbar - warte auf Reconnect
            GD.Print($"InputManager: Player {playerNumber} = Controller {controllerDeviceId} (noch nicht verbunden, wartet)");
        }
    }

    /// <summary>
    /// Builds the default key table for _playerNumber, then overlays the saved keys for that slot.
    /// Player 2's defaults have no keys for theme, weather, graphics, pause or restart, so only
    /// saved overrides can add them.
    /// </summary>
    private void InitializeKeyboardMappings()
    {
        _keyboardMappings = new Dictionary<Key, InputAction>();

        if (_playerNumber == 1)
        {
            // Player 1: WASD for the top piece, IJKL for the bottom piece
            _keyboardMappings = new Dictionary<Key, InputAction>
            {
                // Top Block Keys (W A S D) + rotation keys
                { Key.A, InputAction.TopMoveLeft },
                { Key.D, InputAction.TopMoveRight },
                { Key.S, InputAction.TopSoftDrop },
                { Key.W, InputAction.TopHardDrop },
                { Key.Q, InputAction.TopRotateLeft },    // Linke Hand
                { Key.E, InputAction.TopRotateRight },   // Linke Hand
                
                // Bottom Block Keys (I J K L) + rotation keys  
                { Key.J, InputAction.BottomMoveLeft },
                { Key.L, InputAction.BottomMoveRight },
                { Key.K, InputAction.BottomSoftDrop },
                { Key.I, InputAction.BottomHardDrop },
                { Key.U, InputAction.BottomRotateLeft }, // Rechte Hand
                { Key.O, InputAction.BottomRotateRight }, // Rechte Hand
                
                // Shared Controls
                { Key.Space, InputAction.SwapPieces },
                { Key.T, InputAction.HardDropBoth },
                { Key.X, InputAction.SwapPieces }, // Alternative
                
                // Utility keys; pause on Escape, restart on R
                { Key.F1, InputAction.CycleTheme },
                { Key.F2, InputAction.CycleWeather },
                { Key.F3, InputAction.ToggleEnhancedGraphics },
                { Key.Escape, InputAction.Pause },
                { Key.R, InputAction.Restart }
            };
        }
        else if (_playerNumber == 2)
        {
            // Player 2: arrow keys for the top piece, numpad for the bottom piece
            _keyboardMappings = new Dictionary<Key, InputAction>
            {
                // Top Block Keys (Arrow keys)
                { Key.Left, InputAction.TopMoveLeft },
                { Key.Right, InputAction.TopMoveRight },
                { Key.Down, InputAction.TopSoftDrop },
                { Key.Up, InputAction.TopHardDrop },
                { Key.Key0, InputAction.TopRotateLeft }, // not O: player 1 turns the bottom piece with it
                { Key.P, InputAction.TopRotateRight },
                
                // Bottom Block Keys (NumPad layout)
                { Key.Kp4, InputAction.BottomMoveLeft },
                { Key.Kp6, InputAction.BottomMoveRight },
                { Key.Kp5, InputAction.BottomSoftDrop },
                { Key.Kp8, InputAction.BottomHardDrop },
                { Key.Kp7, InputAction.BottomRotateLeft }, // NumPad
                { Key.Kp9, InputAction.BottomRotateRight }, // NumPad
                
                // Shared Controls
                { Key.Enter, InputAction.SwapPieces },
                { Key.Kp0, InputAction.HardDropBoth }, // NumPad 0
                { Key.Shift, InputAction.SwapPieces }
            };
        }
        else
        {
            // Single player or other player: same layout as player 1
            _keyboardMappings = new Dictionary<Key, InputAction>
            {
                { Key.A, InputAction.TopMoveLeft },
                { Key.D, InputAction.TopMoveRight },
                { Key.S, InputAction.TopSoftDrop },
                { Key.W, InputAction.TopHardDrop },
                { Key.Q, InputAction.TopRotateLeft },
                { Key.E, InputAction.TopRotateRight },
                { Key.J, InputAction.BottomMoveLeft },
                { Key.L, InputAction.BottomMoveRight },
                { Key.K, InputAction.BottomSoftDrop },
                { Key.I, InputAction.BottomHardDrop },
                { Key.U, InputAction.BottomRotateLeft },
                { Key.O, InputAction.BottomRotateRight },
                { Key.Space, InputAction.SwapPieces },
                { Key.T, InputAction.HardDropBoth },
                { Key.X, InputAction.SwapPieces },
                { Key.F1, InputAction.CycleTheme },
                { Key.F2, InputAction.CycleWeather },
                { Key.F3, InputAction.ToggleEnhancedGraphics },
                { Key.Escape, InputAction.Pause },
                { Key.R, InputAction.Restart }
            };
        }
        // Overrides run last, so they win on a key collision. They add a key rather than move one:
        // a saved TopMoveLeft=Z for player 1 leaves A bound to TopMoveLeft as well, and Z loses
        // any default action it had.
        ApplyKeyboardOverridesFromSettings();
    }
    // Gespeicherte Tastenbelegungen aus den Einstellungen überschreiben die
    // Vorgaben des Spieler-Slots.
    private void ApplyKeyboardOverridesFromSettings()
    {
        var kb = _inputSettings?.KeyboardMappings;
        if (kb == null) return;
        // Section per slot: 1 gives Player1, 2 gives Player2, any other value SinglePlayer.
        string section = _playerNumber == 1 ? "Player1"
            : _playerNumber == 2 ? "Player2" : "SinglePlayer";
        if (!kb.TryGetValue(section, out var map) || map == null) return;
        foreach (var pair in map)
        {
            if (pair.Key == "RotateAreas") continue; // RotateAreas wird nicht per Tastatur belegt
            // Both names must parse as enum members (case-sensitive by default); entries that fail
            // either parse are skipped without notice.
            if (Enum.TryParse<InputAction>(pair.Key, out var action)
                && Enum.TryParse<Key>(pair.Value, out var key))
            {
                _keyboardMappings[key] = action;
            }
        }
    }

    /// <summary>
    /// A saved Default section replaces the built-in table completely, skipping unparsable entries.
    /// The two rules after the if-else then run in both cases.
    /// </summary>
    private void InitializeGamepadMappings()
    {
        _gamepadMappings = new Dictionary<JoyButton, InputAction>();

        // Load saved gamepad mappings if available
        var savedMappings = _inputSettings?.GamepadMappings;
        if (savedMappings != null && savedMappings.ContainsKey("Default"))
        {
            // Use saved mappings
            foreach (var mapping in savedMappings["Default"])
            {
                if (Enum.TryParse<InputAction>(mapping.Key, out var action) &&
                    Enum.TryParse<JoyButton>(mapping.Value, out var button))
                {
                    _gamepadMappings[button] = action;
                }
            }
        }
        else
        {
            // Use default mappings - Xbox controller + PlayStation controller support
            _gamepadMappings = new Dictionary<JoyButton, InputAction>
            {
                // D-Pad Controls (both Xbox and PlayStation use same mapping)
                { JoyButton.DpadLeft, InputAction.TopMoveLeft },
                { JoyButton.DpadRight, InputAction.TopMoveRight },
                { JoyButton.DpadDown, InputAction.TopSoftDrop },
                { JoyButton.DpadUp, InputAction.TopHardDrop },
                
                // Shoulder Buttons (PlayStation has L1/R1)
                { JoyButton.LeftShoulder, InputAction.TopRotateLeft },
                { JoyButton.RightShoulder, InputAction.BottomRotateLeft },
                
                // Face Buttons (PlayStation: ✕, ○, □, △, Xbox: A, B, X, Y)
                { JoyButton.X, InputAction.BottomMoveLeft },
                { JoyButton.B, InputAction.BottomMoveRight },
                { JoyButton.A, InputAction.BottomSoftDrop },
                { JoyButton.Y, InputAction.BottomHardDrop },
                
                // Utility (PlayStation: Select=Share, Start=Options, L3, R3)
                { JoyButton.Back, InputAction.SwapPieces }, // Xbox Select/PlayStation Share
                { JoyButton.Start, InputAction.Pause },
                { JoyButton.LeftStick, InputAction.SwapPieces },
                { JoyButton.RightStick, InputAction.SwapPieces },
            };
        }
        
        // Shoulder buttons always rotate (L1/R1)
        _gamepadMappings[JoyButton.LeftShoulder] = InputAction.TopRotateLeft;  // PlayStation L1
        // These two assignments override whatever the saved table put on the shoulder buttons.
        _gamepadMappings[JoyButton.RightShoulder] = InputAction.BottomRotateLeft; // PlayStation R1
        
        // Swap via stick clicks if no button is mapped to it
        if (!_gamepadMappings.ContainsValue(InputAction.SwapPieces))
        {
            // Added only when no button maps to SwapPieces, so a saved table that has a swap
            // button keeps its own L3/R3 bindings.
            _gamepadMappings[JoyButton.LeftStick] = InputAction.SwapPieces;  // L3
            _gamepadMappings[JoyButton.RightStick] = InputAction.SwapPieces; // R3
        }
    }

    /// <summary>
    /// Fixed table, not read from settings: the left stick steers the top piece, the right stick
    /// the bottom piece, and the triggers rotate right.
    /// </summary>
    private void InitializeAnalogMappings()
    {
        _analogMappings = new Dictionary<string, InputAction>
        {
            { "LeftStickLeft", InputAction.TopMoveLeft },
            { "LeftStickRight", InputAction.TopMoveRight },
            { "LeftStickDown", InputAction.TopSoftDrop },
            { "LeftStickUp", InputAction.TopHardDrop },
            { "RightStickLeft", InputAction.BottomMoveLeft },
            { "RightStickRight", InputAction.BottomMoveRight },
            { "RightStickDown", InputAction.BottomSoftDrop },
            { "RightStickUp", InputAction.BottomHardDrop },
            { "LeftTrigger", InputAction.TopRotateRight },
            { "RightTrigger", InputAction.BottomRotateRight }
        };
    }

    /// <summary>
    /// Rebuilds _connectedControllers from the engine's list; the type detected here only goes into
    /// the log line.
    /// </summary>
    private void DetectControllers()
    {
        _connectedControllers.Clear();
        
        // Detect ALL connected controllers first
        for (int i = 0; i < Input.GetConnectedJoypads().Count; i++)
        {
            // GetConnectedJoypads is queried again on each pass, and each id is added as a key
            // with value true.
            var deviceId = Input.GetConnectedJoypads()[i];
            _connectedControllers[deviceId] = true;
            
            var controllerName = Input.GetJoyName(deviceId);
            var controllerType = DetectControllerType(controllerName);
            
            GD.Print($"InputManager: Controller detected: {controllerName} (Device {deviceId}) - Type: {controllerType}");
        }
        
        // Do NOT auto-set current controller - wait for SetPlayerKeys() to assign one
        _currentControllerDevice = -1;
        GD.Print($"InputManager: {_connectedControllers.Count} controller(s) detected, waiting for assignment via SetPlayerKeys()");
    }

    private void OnJoyConnectionChanged(long device, bool connected)
    {
        // Godot reports the device as long; it is cast to int for the tables.
        int deviceId = (int)device;
        if (connected)
        {
            _connectedControllers[deviceId] = true;
            var controllerName = Input.GetJoyName(deviceId);
            GD.Print($"Controller connected: {controllerName} (Device {deviceId})");
            
            // A connected pad becomes active if it is this player's fixed pad, or if this manager
            // auto-assigns and has no active pad. Any other pad is only recorded.
            if (_assignedControllerDevice == deviceId)
            {
                // Der zugewiesene Controller ist zurück - aktivieren und melden.
                SetCurrentController(deviceId);
                EmitSignal(SignalName.AssignedControllerReconnected, deviceId, _playerNumber);
            }
            else if (_assignedControllerDevice == -2 && _currentControllerDevice == -1)
            {
                // Automatische Zuweisung: kein Controller aktiv - den neuen übernehmen.
                SetCurrentController(deviceId);
            }
        }
        else
        {
            _connectedControllers.Remove(deviceId);
            GD.Print($"Controller disconnected: Device {deviceId}");
            
            // Losing the active pad: in auto mode the first remaining key of _connectedControllers
            // takes over, otherwise no pad is active. AssignedControllerDisconnected is emitted in
            // both cases, even when auto mode found a replacement. Losing a pad that is not active
            // changes nothing else.
            if (_currentControllerDevice == deviceId)
            {
                // Bei automatischer Zuweisung auf einen anderen verbundenen
                // Controller ausweichen, sonst keinen aktiven Controller.
                _currentControllerDevice = _assignedControllerDevice == -2
                    && _connectedControllers.Count > 0
                    ? _connectedControllers.Keys.First() : -1;
                EmitSignal(SignalName.AssignedControllerDisconnected, deviceId, _playerNumber);
            }
        }
    }

    /// <summary>
    /// Disconnect is emitted when the active pad is removed and reconnect when the fixed pad
    /// returns; both carry the device id and _playerNumber.
    /// </summary>
    [Signal] public delegate void AssignedControllerDisconnectedEventHandler(int deviceId, int playerNumber);
    [Signal] public delegate void AssignedControllerReconnectedEventHandler(int deviceId, int playerNumber);
    /// <summary>
    /// Emitted once per press of a pad button mapped to Pause; the Pause action itself is not
    /// executed on the pad path.
    /// </summary>
    [Signal] public delegate void PauseRequestedEventHandler();

    /// <summary>
    /// Routes each event to one handler by its type. Without an InputContextManager instance every
    /// event is handled; with one, only the game context lets all of them through.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!_isActive) return;

        // Spielzüge nur im Spiel-Kontext. Ohne Kontext-Instanz wie bisher.
        if (InputContextManager.Instance != null && !InputContextManager.Instance.ShouldProcessGameInput())
        {
            // Im Pause-Kontext darf die Pause-Taste des Controllers weiter wirken.
            if (InputContextManager.Instance.GetCurrentContext() == InputContext.Paused)
            {
                // While paused, only a pad button mapped to Pause gets through, so the player can
                // unpause from the pad. The device filter in HandleGamepadInput still applies, and
                // keyboard, stick and touch events are dropped.
                if (@event is InputEventJoypadButton jpbp
                    && _gamepadMappings != null
                    && _gamepadMappings.TryGetValue(jpbp.ButtonIndex, out var actp)
                    && actp == InputAction.Pause)
                {
                    HandleGamepadInput(jpbp);
                }
            }
            return; // Kein Tastatur-, Pad- und Touch-Spielzug im Menue
        }

        if (@event is InputEventKey keyEvent)
        {
            HandleKeyboardInput(keyEvent);
        }
        else if (@event is InputEventJoypadButton joypadEvent)
        {
            HandleGamepadInput(joypadEvent);
        }
        else if (@event is InputEventJoypadMotion motionEvent)
        {
            HandleAnalogInput(motionEvent);
        }
        else if (@event is InputEventScreenTouch touchEvent)
        {
            HandleTouchInput(touchEvent);
        }
        else if (@event is InputEventScreenDrag dragEvent)
        {
            HandleTouchDrag(dragEvent);
        }
    }

    // Neustart = HALTEN (R): Fortschritt über _restartHoldTime normiert (0..1).
    private bool _restartHolding;
    /// <summary>
    /// Seconds R has been held in the current attempt. RestartHoldProgress turns it into 0..1: 0.6
    /// s of 1.2 s gives 0.5, and it is 0 while not holding.
    /// </summary>
    private float _restartHoldTime;
    private const float RestartHoldSeconds = 1.2f;
    public float RestartHoldProgress =>
        _restartHolding ? Mathf.Clamp(_restartHoldTime / RestartHoldSeconds, 0f, 1f) : 0f;

    /// <summary>
    /// Each frame advances the restart hold, repeats held actions, then releases actions whose
    /// stick is back at neutral.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_isActive) return;

        if (InputContextManager.Instance != null && !InputContextManager.Instance.ShouldProcessGameInput())
        {
            // Outside gameplay a held restart is cancelled.
            _restartHolding = false;
            _restartHoldTime = 0f;
            return;
        }

        if (_restartHolding)
        {
            // The flag is cleared before the restart runs, so one hold restarts once; R must be
            // released and pressed again for another.
            _restartHoldTime += (float)delta;
            if (_restartHoldTime >= RestartHoldSeconds)
            {
                _restartHolding = false;
                _restartHoldTime = 0f;
                ExecuteAction(InputAction.Restart);
            }
        }

        ProcessHeldInputs((float)delta);
        // Runs after the repeats, so a stick that returned to neutral this frame can still repeat
        // once more before it is released.
        ProcessAnalogStickNeutralDetection((float)delta);
    }

    /// <summary>
    /// Keys only count when no pad is fixed for this player, and unmapped keys are ignored.
    /// </summary>
    private void HandleKeyboardInput(InputEventKey keyEvent)
    {
        // Mit fest zugewiesenem Controller wird die Tastatur ignoriert.
        if (_assignedControllerDevice >= 0)
            return;
        if (!_keyboardMappings.ContainsKey(keyEvent.Keycode)) return;

        var action = _keyboardMappings[keyEvent.Keycode];
        var pressed = keyEvent.Pressed;

        // Neustart = HALTEN, nur im laufenden Spiel ohne Live-Match.
        if (action == InputAction.Restart)
        {
            // Only the first real press starts a hold, and only while a game is Playing with an
            // empty live match code. Echo events from key repeat do not reset the timer. A press
            // in any other state still resets the time but leaves holding false.
            if (pressed && !keyEvent.Echo)
            {
                _restartHolding = _gameManager != null
                    && _gameManager.CurrentState == GameState.Playing
                    && GameManager.ActiveLiveMatchCode == "";
                _restartHoldTime = 0f;
            }
            else if (!pressed)
            {
                _restartHolding = false;
                _restartHoldTime = 0f;
            }
            // Restart never takes the one-time or repeat paths below; _Process fires it after the
            // hold.
            return;
        }

        // Check if this is a one-time action or repeatable
        if (IsOneTimeAction(action))
        {
            // One-time actions: only on press, not on release
            if (!pressed)
            {
                // Releasing re-arms the action. One-time keys are not debounced, unlike the pad
                // path.
                _lastInputState[action] = false;
                return;
            }
            
            // Skip if already pressed or an OS key echo (no auto-repeat)
            if (_lastInputState[action] || keyEvent.Echo) return;
            
            // One execution per physical press; the result of ExecuteAction is not used here.
            _lastInputState[action] = true;
            ExecuteAction(action);
        }
        else
        {
            // Repeatable actions: press-hold-release with DAS/ARR
            if (_lastInputState[action] == pressed) return; // No change
            
            // Actions in neither set, such as Pause and the theme, weather and graphics keys, also
            // take this path. ExecuteAction sends the three visual ones as signals, but Pause has
            // no case there, so a Pause key shows up only in the InputTriggered signal.
            _lastInputState[action] = pressed;
            ProcessInputAction(action, pressed);
        }
    }

    /// <summary>
    /// Handles button events from this player's active pad only, in this order: layout filter,
    /// mapping lookup, Pause, face buttons, then one-time or repeatable actions.
    /// </summary>
    private void HandleGamepadInput(InputEventJoypadButton joypadEvent)
    {
        // Nur der aktive Controller dieses Spielers zählt.
        if (joypadEvent.Device != _currentControllerDevice) return;

        // Im Layout "SticksOnly" sind D-Pad und Face-Buttons aus.
        if (_gamepadLayout == GamepadLayoutPreset.SticksOnly
            && IsDirectionalButton(joypadEvent.ButtonIndex))
        {
            // IsDirectionalButton covers face buttons too, so SticksOnly drops them even when they
            // are mapped to other actions.
            return;
        }

        // A button must be mapped to go further, even a face button whose mapped action is then
        // ignored below.
        if (!_gamepadMappings.ContainsKey(joypadEvent.ButtonIndex)) return;

        var action = _gamepadMappings[joypadEvent.ButtonIndex];

        // Pause: einmal pro Druck ein Signal senden.
        if (action == InputAction.Pause)
        {
            // Pause is edge-detected through _lastInputState and announced with PauseRequested. It
            // is not executed, not debounced and does not vibrate.
            if (joypadEvent.Pressed)
            {
                if (!_lastInputState.GetValueOrDefault(action, false))
                {
                    _lastInputState[action] = true;
                    EmitSignal(SignalName.PauseRequested);
                }
            }
            else
            {
                _lastInputState[action] = false;
            }
            return;
        }

        // Face buttons steer the bottom piece through ProcessFaceButtonsAsAlternative.
        if (IsFaceButton(joypadEvent.ButtonIndex))
        {
            // All four face buttons are read afresh and turned into the fixed bottom moves and
            // drops, whatever action this button is mapped to. The return also skips the vibration
            // below.
            ProcessFaceButtonsAsAlternative();
            return;
        }

        // Check if this is a one-time action or repeatable
        bool pressed = joypadEvent.Pressed;
        
        // One-time pad actions need a fresh press and must pass the debounce window. A press the
        // debounce rejects leaves the action armed, so the next press can fire.
        if (IsOneTimeAction(action))
        {
            // One-time actions: ONLY on press
            if (!pressed)
            {
                // Just reset state on release, no action
                _lastInputState[action] = false;
                return;
            }
            
            // Skip if already pressed (no auto-repeat)
            if (_lastInputState[action]) return;
            
            // Skip if too fast after last input (debouncing)
            if (IsInputTooFast(action)) return;
            
            _lastInputState[action] = true;
            ExecuteAction(action);
        }
        else
        {
            // Repeatable actions: press-hold-release with DAS/ARR  
            if (!pressed)
            {
                // Handle release - stop all directional movement
                _inputHeld[action] = false;
                // Releasing any D-Pad move clears every move of that piece, including ones started
                // by the keyboard or a stick, because all sources share these tables.
                _inputTimers[action] = 0f;
                _lastInputState[action] = false;
                
                // Stop directional movement on D-Pad release
                if (IsTopMovementAction(action))
                {
                    StopAllTopMovements();
                }
                else if (IsBottomMovementAction(action))
                {
                    StopAllBottomMovements();
                }
                
                GD.Print($"InputManager: D-Pad released - {action} stopped");
                return;
            }
            
            // In press: Priority checks for clean D-Pad behavior
            if (action == InputAction.TopSoftDrop || action == InputAction.BottomSoftDrop)
            {
                // Soft drop blocked when horizontal D-Pad is held (prevents conflicts)
                if (IsHorizontalDpadHeld())
                {
                    // The horizontal check reads live button state. Setting the flag false keeps
                    // the soft drop unarmed, so its next press event is checked again.
                    _lastInputState[action] = false;
                    return;
                }
            }
            
            // Auto-release opposite movement when pressing new direction
            if (IsOppositeMovement(action))
            {
                // Pressing the other direction first ends the opposite move's repeat and edge
                // flag, so the new direction replaces the old one.
                StopOppositeMovement(action);
            }
            
            // The action is already active from this or another source, so there is nothing to do.
            if (_lastInputState[action]) return;

            // Skip if too fast after last input (debouncing)
            if (IsInputTooFast(action)) return;

            // The flag is set only after the debounce passed. For example, D-Pad left at 1.000 s
            // and again at 1.015 s falls inside the 0.02 s window, so the second press is dropped
            // and the flag stays false.
            _lastInputState[action] = true;
            ProcessInputAction(action, pressed);
        }

        // Trigger vibration feedback for gameplay actions
        if (pressed && _vibrationEnabled)
        {
            // Only presses that reached an action vibrate. Releases, Pause, face buttons and
            // presses dropped above return before this.
            TriggerVibration(action);
        }
    }

    /// <summary>
    /// Handles stick and trigger motion from the active pad. Only values past a threshold act here;
    /// releases come through other paths.
    /// </summary>
    private void HandleAnalogInput(InputEventJoypadMotion motionEvent)
    {
        // Nur der aktive Controller dieses Spielers zählt.
        if (motionEvent.Device != _currentControllerDevice) return;

        float axisValue = motionEvent.AxisValue;
        JoyAxis axis = motionEvent.Axis;

        // Apply dead zone filtering
        if (Math.Abs(axisValue) < _deadZone)
            axisValue = 0f;

        string analogAction = GetAnalogDirection(axis, axisValue);
        // GetAnalogDirection returns an empty string below the stick threshold, so this handler
        // never sees a stick release. Stick releases are detected in
        // ProcessAnalogStickNeutralDetection on each frame; a trigger below its threshold is let go.
        if (string.IsNullOrEmpty(analogAction)) { _triggersHeld.Remove(axis); return; }

		// Im Layout "Digital" wirken nur die Trigger; Sticks bewegen nichts.
		if (_gamepadLayout == GamepadLayoutPreset.Digital
			&& analogAction != "LeftTrigger"
			&& analogAction != "RightTrigger")
		{
			// In Digital only the triggers pass; stick motion is ignored entirely.
			return;
		}

        if (_analogMappings.TryGetValue(analogAction, out var action))
        {
			// A direction name was found, so the value already passed the same threshold and
			// currentlyPressed is true on this path.
			bool currentlyPressed;
			if (analogAction == "LeftTrigger" || analogAction == "RightTrigger")
				currentlyPressed = axisValue > TriggerThreshold;
			else
				currentlyPressed = Math.Abs(axisValue) > StickDirectionThreshold;

			// Triggers rotate once per press: the motion events that follow while the trigger
			// stays pressed rotate no further.
			if (analogAction == "LeftTrigger" || analogAction == "RightTrigger")
			{
				// Trigger drehen einmal pro Druck (entprellt).
				if (!currentlyPressed || !_triggersHeld.Add(axis)) return;
				// The right trigger's BottomRotateRight gets the 0.15 s trigger window and the
				// left trigger's TopRotateRight the 0.2 s critical window. A pull the debounce
				// rejects still stays in _triggersHeld, so the trigger must be let go before it
				// can rotate.
				if (IsInputTooFast(action)) return;
				ExecuteAction(action);
				return;
            }

            // Stick-Richtungen verhalten sich wie D-Pad-Tasten (Flanken + DAS/ARR).
            _stickPressed.Add(action);
            // Recording the action in _stickPressed lets the neutral check release it later. Stick
            // up maps to the hard drops, which ProcessDPadDirection runs as one-time actions, so
            // one push drops once until the stick comes back to neutral.
            ProcessDPadDirection(action, currentlyPressed);
        }
    }

    public static bool IsPsController(int deviceId)
    {
        // Matches the lowercased pad name against a list of substrings; a null name counts as no
        // match.
        string name = Input.GetJoyName(deviceId)?.ToLowerInvariant() ?? string.Empty;
        return name.Contains("ps5") || name.Contains("ps4") || name.Contains("ps3") || name.Contains("dualsense") || name.Contains("dualshock") || name.Contains("sony") || name.Contains("playstation");
    }

    public static bool AnyPsControllerConnected()
    {
        // Checks every connected pad, not only this manager's active one.
        foreach (int device in Input.GetConnectedJoypads())
        {
            if (IsPsController(device)) return true;
        }

        return false;
    }

    // Anzeigesymbol einer Controller-Taste (PlayStation- oder Xbox-Beschriftung).
    public static string ButtonGlyph(JoyButton b, bool ps) => b switch
    {
        JoyButton.A => ps ? "✕" : "A",
        JoyButton.B => ps ? "○" : "B",
        JoyButton.X => ps ? "□" : "X",
        JoyButton.Y => ps ? "△" : "Y",
        JoyButton.LeftShoulder => ps ? "L1" : "LB",
        JoyButton.RightShoulder => ps ? "R1" : "RB",
        JoyButton.Back => ps ? "Share" : "Select",
        JoyButton.Start => ps ? "Options" : "Start",
        JoyButton.DpadLeft => "◀",
        JoyButton.DpadRight => "▶",
        JoyButton.DpadUp => "▲",
        JoyButton.DpadDown => "▼",
        _ => b.ToString(),
    };


    /// <summary>
    /// Live read-only view of the current table, unlike GetGamepadMappings, which returns a copy.
    /// </summary>
    public IReadOnlyDictionary<JoyButton, InputAction> GamepadMappings => _gamepadMappings;

    public void SetGamepadLayout(int preset)
    {
        // Clamped to 0..2 and written into the settings object without saving; it reaches the file
        // with the next SaveToFile call, such as from SaveSettings or SetDeadZone.
        _gamepadLayout = (GamepadLayoutPreset)Mathf.Clamp(preset, 0, 2);
        if (_inputSettings != null)
        {
            _inputSettings.GamepadLayout = (int)_gamepadLayout;
        }
        GD.Print($"🎮 Gamepad-Layout: {_gamepadLayout}");
    }

    public int GetGamepadLayout()
    {
        return (int)_gamepadLayout;
    }

    // D-Pad und Face-Buttons
    private static bool IsDirectionalButton(JoyButton b)
    {
        // Face buttons are included with the D-Pad; together they are the inputs SticksOnly turns
        // off.
        return b == JoyButton.A || b == JoyButton.B || b == JoyButton.X || b == JoyButton.Y
            || b == JoyButton.DpadUp || b == JoyButton.DpadDown
            || b == JoyButton.DpadLeft || b == JoyButton.DpadRight;
    }

    /// <summary>
    /// Never below 0.5: a dead zone of 0.2 gives 0.5 and a dead zone of 0.7 gives 0.7.
    /// </summary>
    private float StickDirectionThreshold => Math.Max(0.5f, _deadZone);

    /// <summary>
    /// Maps an axis value to a name from _analogMappings, or returns an empty string when the value
    /// is inside the threshold or the axis is not handled. Negative Y is up.
    /// </summary>
    private string GetAnalogDirection(JoyAxis axis, float value)
    {
        float threshold = StickDirectionThreshold;
        switch (axis)
        {
            case JoyAxis.LeftX:
                if (value < -threshold) return "LeftStickLeft";
                if (value > threshold) return "LeftStickRight";
                break;
            case JoyAxis.LeftY:
                if (value < -threshold) return "LeftStickUp";
                if (value > threshold) return "LeftStickDown";
                break;
            case JoyAxis.RightX:
                if (value < -threshold) return "RightStickLeft";
                if (value > threshold) return "RightStickRight";
                break;
            case JoyAxis.RightY:
                if (value < -threshold) return "RightStickUp";
                if (value > threshold) return "RightStickDown";
                break;
            case JoyAxis.TriggerLeft:
                if (value > TriggerThreshold) return "LeftTrigger";
                break;
            case JoyAxis.TriggerRight:
                if (value > TriggerThreshold) return "RightTrigger";
                break;
        }
        return "";
    }

    /// <summary>
    /// Both motors get the same strength. With strength 1, hard drops request 1.5 for 0.2 s,
    /// RotateAreas 1.2 for 0.15 s, and every other action 1.0 for 0.1 s.
    /// </summary>
    private void TriggerVibration(InputAction action)
    {
        if (!_vibrationEnabled || _currentControllerDevice == -1) return;

        float strength = _vibrationStrength;
        float duration = 0.1f;
        switch (action)
        {
            case InputAction.TopHardDrop:
            case InputAction.BottomHardDrop:
            case InputAction.HardDropBoth:
                strength *= 1.5f;
                duration = 0.2f;
                break;
            case InputAction.RotateAreas:
                strength *= 1.2f;
                duration = 0.15f;
                break;
        }
        Input.StartJoyVibration(_currentControllerDevice, strength, strength, duration);
    }

    /// <summary>
    /// Tracks one finger at a time; presses and releases of other fingers are ignored while one is
    /// down.
    /// </summary>
    private void HandleTouchInput(InputEventScreenTouch touchEvent)
    {
        if (touchEvent.Pressed)
        {
            if (_isTouching && touchEvent.Index != _touchIndex) return;
            _touchIndex = touchEvent.Index;
            _touchStartPos = touchEvent.Position;
            // Start time in seconds, compared with the release time in ProcessTouchGesture.
            _touchStartTime = (float)Time.GetTicksMsec() / 1000f;
            _isTouching = true;
            _touchHandled = false;
            return;
        }

        if (_isTouching && touchEvent.Index != _touchIndex) return;
        // A touch a drag already used is not also read as a tap or long press.
        if (_isTouching && !_touchHandled)
        {
            ProcessTouchGesture(touchEvent.Position);
        }
        _isTouching = false;
        // Releases the move or drop the drag started, which stops its repeat and clears the
        // hard-drop latch.
        if (_touchDragAction != InputAction.None)
        {
            ProcessInputAction(_touchDragAction, false);
            _touchDragAction = InputAction.None;
        }
    }

    /// <summary>
    /// A drag acts once per touch, when the finger is more than 50 px from where it went down.
    /// </summary>
    private void HandleTouchDrag(InputEventScreenDrag dragEvent)
    {
        if (!_isTouching || _touchHandled || dragEvent.Index != _touchIndex) return;

        Vector2 dragDelta = dragEvent.Position - _touchStartPos;
        if (dragDelta.Length() > 50f)
        {
            ProcessTouchDrag(dragDelta);
            _touchHandled = true;
        }
    }

    /// <summary>
    /// Classifies a touch that did not drag. Under 30 px and under 0.3 s is a tap; under 30 px and
    /// 0.3 s or longer is a long press; 30 to 50 px does nothing.
    /// </summary>
    private void ProcessTouchGesture(Vector2 endPos)
    {
        Vector2 gestureDelta = endPos - _touchStartPos;
        float distance = gestureDelta.Length();
        float duration = (float)Time.GetTicksMsec() / 1000f - _touchStartTime;

        // Kurzes Tippen: obere Hälfte dreht oben, untere Hälfte dreht unten
        if (distance < 30f && duration < 0.3f)
        {
            // The finger's lift point picks the piece: lifting at y 200 in a 720 px high view
            // rotates the top one. No release is sent, and none is needed because rotations never
            // enter the held state.
            Vector2 screenSize = GetViewport().GetVisibleRect().Size;
            if (endPos.Y < screenSize.Y / 2f)
            {
                ProcessInputAction(InputAction.TopRotateRight, true);
                return;
            }
            ProcessInputAction(InputAction.BottomRotateRight, true);
            return;
        }

        // Langes Drücken: Spielfelder drehen
        if (distance < 30f && duration >= 0.3f)
        {
            // For example, a finger held 0.5 s that moved 10 px rotates the playing areas.
            ProcessInputAction(InputAction.RotateAreas, true);
        }
    }

    private void ProcessTouchDrag(Vector2 direction)
    {
        Vector2 screenSize = GetViewport().GetVisibleRect().Size;
        // The piece follows where the drag started, not where the finger is now.
        bool isTop = _touchStartPos.Y < screenSize.Y / 2f;
        // After normalizing, the larger component is at least about 0.71, so the ±0.5 tests pick
        // the dominant direction. A drag of 60 px right and 20 px down gives (0.95, 0.32) and
        // moves right.
        direction = direction.Normalized();

        if (Math.Abs(direction.X) > Math.Abs(direction.Y))
        {
            if (direction.X > 0.5f)
            {
                // The assignment stores the action so HandleTouchInput can release it when the
                // finger lifts.
                ProcessInputAction(_touchDragAction = isTop ? InputAction.TopMoveRight : InputAction.BottomMoveRight, true);
                return;
            }
            if (direction.X < -0.5f)
            {
                ProcessInputAction(_touchDragAction = isTop ? InputAction.TopMoveLeft : InputAction.BottomMoveLeft, true);
                return;
            }
        }
        else
        {
            if (direction.Y > 0.5f)
            {
                // Drags are sent as press here; the release follows when the finger lifts, so a
                // soft drop repeats only while the finger stays down.
                ProcessInputAction(_touchDragAction = isTop ? InputAction.TopSoftDrop : InputAction.BottomSoftDrop, true);
                return;
            }
            if (direction.Y < -0.5f)
            {
                // Hard drops go through ProcessInputAction and its latch, and the release on lift
                // unlatches them.
                ProcessInputAction(_touchDragAction = isTop ? InputAction.TopHardDrop : InputAction.BottomHardDrop, true);
                return;
            }
            _hardDropLatch.Remove(isTop ? InputAction.TopHardDrop : InputAction.BottomHardDrop);
        }
    }

    private static bool IsHardDropAction(InputAction action)
    {
        return action == InputAction.TopHardDrop
            || action == InputAction.BottomHardDrop
            || action == InputAction.HardDropBoth;
    }

    /// <summary>
    /// Public entry point for repeatable actions and touch. A press runs the action once and, for a
    /// successful repeatable one, starts the DAS timer; a release stops the repeat. Both end by
    /// emitting InputTriggered.
    /// </summary>
    public void ProcessInputAction(InputAction action, bool isPressed)
    {
        // Hard drops fire once per press until released
        if (IsHardDropAction(action))
        {
            if (isPressed)
            {
                // A second press without a release in between is dropped here, before the signal.
                // In this class only touch sends hard drops through this method; keys, buttons and
                // sticks call ExecuteAction for them directly.
                if (_hardDropLatch.Contains(action)) return;
                _hardDropLatch.Add(action);
            }
            else
            {
                _hardDropLatch.Remove(action);
            }
        }

        if (isPressed)
        {
            // Pressing an action that is already repeating does nothing and sends no signal.
            if (_inputHeld.TryGetValue(action, out bool alreadyHeld) && alreadyHeld) return;

            bool success = ExecuteAction(action);
            // A blocked move returns false and does not start repeating, so pushing left against a
            // wall sets no timer. Soft drops always report success.
            if (ShouldRepeatAction(action) && success)
            {
                _inputHeld[action] = true;
                _inputTimers[action] = 0f;
            }
            else
            {
                _inputHeld[action] = false;
                _inputTimers[action] = 0f;
            }
        }
        else
        {
            _inputHeld[action] = false;
            _inputTimers[action] = 0f;
        }

        EmitSignal(SignalName.InputTriggered, (int)action, isPressed);
    }

    /// <summary>
    /// After the timer reaches _dasDelay, an action fires on each frame where the time past DAS
    /// crosses a multiple of _arrRate, which shows as a remainder below this frame's delta. With
    /// DAS 0.25, ARR 0.025 and 16 ms frames, timers of 0.256, 0.288 and 0.304 fire while 0.272 does
    /// not. If ARR is shorter than a frame, every frame fires once.
    /// </summary>
    private void ProcessHeldInputs(float delta)
    {
        foreach (var action in _inputHeld.Keys)
        {
            if (!_inputHeld[action]) continue;

            _inputTimers[action] += delta;
            if (ShouldRepeatAction(action)
                && _inputTimers[action] >= _dasDelay
                && (_inputTimers[action] - _dasDelay) % _arrRate < delta)
            {
                // Stop auto-repeat when the movement is blocked
                if (!ExecuteAction(action) && IsMovementAction(action))
                {
                    // A failed move ends its repeat. Soft drops keep repeating because they are
                    // not movement actions and always report success.
                    _inputHeld[action] = false;
                    _inputTimers[action] = 0f;
                    GD.Print($"Auto-repeat stopped for {action} - movement blocked");
                }
            }
        }
    }

    /// <summary>
    /// The six actions that auto-repeat: left, right and soft drop for each piece.
    /// </summary>
    private bool ShouldRepeatAction(InputAction action)
    {
        return action == InputAction.TopMoveLeft || action == InputAction.TopMoveRight || action == InputAction.TopSoftDrop
            || action == InputAction.BottomMoveLeft || action == InputAction.BottomMoveRight || action == InputAction.BottomSoftDrop;
    }

    private bool IsOneTimeAction(InputAction action)
    {
        // Actions that run once per press with no repeat. Pause, Restart and the visual toggles
        // are in neither this set nor ShouldRepeatAction.
        return action == InputAction.TopRotateLeft || action == InputAction.TopRotateRight
            || action == InputAction.BottomRotateLeft || action == InputAction.BottomRotateRight
            || action == InputAction.TopHardDrop || action == InputAction.BottomHardDrop
            || action == InputAction.HardDropBoth || action == InputAction.RotateAreas
            || action == InputAction.SwapPieces
            || action == InputAction.TopMoveStop || action == InputAction.BottomMoveStop;
    }

    private void StopTopMovement()
    {
        // Run by the TopMoveStop action. It clears held flags and timers but not _lastInputState,
        // so a key still down stays registered and must be released and pressed again to move.
        _inputHeld[InputAction.TopMoveLeft] = false;
        _inputHeld[InputAction.TopMoveRight] = false;
        _inputHeld[InputAction.TopSoftDrop] = false;
        _inputTimers[InputAction.TopMoveLeft] = 0f;
        _inputTimers[InputAction.TopMoveRight] = 0f;
        _inputTimers[InputAction.TopSoftDrop] = 0f;
        GD.Print("InputManager: Stopped all Top movement");
    }

    private void StopBottomMovement()
    {
        _inputHeld[InputAction.BottomMoveLeft] = false;
        _inputHeld[InputAction.BottomMoveRight] = false;
        _inputHeld[InputAction.BottomSoftDrop] = false;
        _inputTimers[InputAction.BottomMoveLeft] = 0f;
        _inputTimers[InputAction.BottomMoveRight] = 0f;
        _inputTimers[InputAction.BottomSoftDrop] = 0f;
        GD.Print("InputManager: Stopped all Bottom movement");
    }

    private bool IsMovementAction(InputAction action)
    {
        // Only sideways moves count, so a blocked soft drop does not stop its repeat.
        return action == InputAction.TopMoveLeft || action == InputAction.TopMoveRight
            || action == InputAction.BottomMoveLeft || action == InputAction.BottomMoveRight;
    }

    /// <summary>
    /// Returns true to reject an input that comes too soon after the last accepted one of the same
    /// action. The trigger check comes first, so the bottom rotations get 0.15 s although they are
    /// also critical.
    /// </summary>
    private bool IsInputTooFast(InputAction action)
    {
        float now = (float)Time.GetTicksMsec() / 1000f;
        float lastTime = _lastInputTime[action];

        float debounce;
        if (IsTriggerAction(action))
            debounce = 0.15f;
        else if (IsCriticalAction(action))
            debounce = _criticalActionDebounceTime;
        else if (IsDPadMovementAction(action))
            debounce = _dpadDebounceTime;
        else
            debounce = _debounceTime;

        // For example, a TopHardDrop accepted at 2.00 s and repeated at 2.15 s is rejected (window
        // 0.2 s), while one at 2.21 s is accepted. Rejected inputs do not move the timestamp, so
        // they do not extend the window.
        if (now - lastTime < debounce) return true;

        _lastInputTime[action] = now;
        return false;
    }

    private bool IsCriticalAction(InputAction action)
    {
        return action == InputAction.TopHardDrop || action == InputAction.BottomHardDrop
            || action == InputAction.HardDropBoth || action == InputAction.RotateAreas
            || action == InputAction.SwapPieces
            || action == InputAction.TopRotateLeft || action == InputAction.TopRotateRight
            || action == InputAction.BottomRotateLeft || action == InputAction.BottomRotateRight;
    }

    private bool IsTriggerAction(InputAction action)
    {
        // Only the bottom rotations count: R1 (BottomRotateLeft) and the right trigger
        // (BottomRotateRight). The left trigger's TopRotateRight gets the critical window.
        return action == InputAction.BottomRotateLeft || action == InputAction.BottomRotateRight;
    }

    private bool IsDPadMovementAction(InputAction action)
    {
        // The hard drops listed here are also in IsCriticalAction, which IsInputTooFast checks
        // first, so they keep the 0.2 s window.
        return action == InputAction.TopMoveLeft || action == InputAction.TopMoveRight
            || action == InputAction.TopSoftDrop || action == InputAction.TopHardDrop
            || action == InputAction.BottomMoveLeft || action == InputAction.BottomMoveRight
            || action == InputAction.BottomSoftDrop || action == InputAction.BottomHardDrop;
    }

    private bool IsOppositeMovement(InputAction action)
    {
        // True only while the opposite direction of the same piece is auto-repeating; a blocked or
        // released opposite move does not count.
        switch (action)
        {
            case InputAction.TopMoveLeft:
                return _inputHeld.GetValueOrDefault(InputAction.TopMoveRight, false);
            case InputAction.TopMoveRight:
                return _inputHeld.GetValueOrDefault(InputAction.TopMoveLeft, false);
            case InputAction.BottomMoveLeft:
                return _inputHeld.GetValueOrDefault(InputAction.BottomMoveRight, false);
            case InputAction.BottomMoveRight:
                return _inputHeld.GetValueOrDefault(InputAction.BottomMoveLeft, false);
            default:
                return false;
        }
    }

    private void StopOppositeMovement(InputAction action)
    {
        InputAction opposite;
        switch (action)
        {
            case InputAction.TopMoveLeft:
                opposite = InputAction.TopMoveRight;
                break;
            case InputAction.TopMoveRight:
                opposite = InputAction.TopMoveLeft;
                break;
            case InputAction.BottomMoveLeft:
                opposite = InputAction.BottomMoveRight;
                break;
            case InputAction.BottomMoveRight:
                opposite = InputAction.BottomMoveLeft;
                break;
            default:
                return;
        }

        // Also clears the opposite's edge flag, so that direction fires again on its next press
        // report.
        _inputHeld[opposite] = false;
        _inputTimers[opposite] = 0f;
        _lastInputState[opposite] = false;
        GD.Print($"InputManager: Stopped opposite movement {opposite} for new {action}");
    }

    private bool IsTopMovementAction(InputAction action)
    {
        return action == InputAction.TopMoveLeft || action == InputAction.TopMoveRight
            || action == InputAction.TopSoftDrop || action == InputAction.TopHardDrop;
    }

    private bool IsBottomMovementAction(InputAction action)
    {
        return action == InputAction.BottomMoveLeft || action == InputAction.BottomMoveRight
            || action == InputAction.BottomSoftDrop || action == InputAction.BottomHardDrop;
    }

    private void StopAllTopMovements()
    {
        // Used on a D-Pad release. Unlike StopTopMovement it clears the edge flags too, so the
        // next press of any of these counts as new.
        foreach (var action in new[] { InputAction.TopMoveLeft, InputAction.TopMoveRight, InputAction.TopSoftDrop })
        {
            _inputHeld[action] = false;
            _inputTimers[action] = 0f;
            _lastInputState[action] = false;
        }
        GD.Print("InputManager: All Top movements stopped (D-Pad neutral)");
    }

    private void StopAllBottomMovements()
    {
        foreach (var action in new[] { InputAction.BottomMoveLeft, InputAction.BottomMoveRight, InputAction.BottomSoftDrop })
        {
            _inputHeld[action] = false;
            _inputTimers[action] = 0f;
            _lastInputState[action] = false;
        }
        GD.Print("InputManager: All Bottom movements stopped (D-Pad neutral)");
    }

    private void ProcessAnalogStickNeutralDetection(float delta)
    {
        // Runs every frame. Without an active pad it only tries auto-assignment; with one, it
        // releases stick-pressed actions once a stick is back in the dead zone.
        if (_currentControllerDevice == -1)
        {
            // Automatische Zuweisung: ersten verbundenen Controller übernehmen
            if (_assignedControllerDevice == AutoAssignDevice)
            {
                var joypads = Input.GetConnectedJoypads();
                if (joypads.Count > 0)
                {
                    // SetCurrentController ignores an id missing from _connectedControllers; then
                    // the check repeats on the next frame.
                    SetCurrentController(joypads[0]);
                    GD.Print($"Auto-detected controller: {joypads[0]}");
                }
            }
            return;
        }

        float leftX = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.LeftX);
        float leftY = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.LeftY);
        float rightX = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.RightX);
        float rightY = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.RightY);

        // Neutral means both axes are inside _deadZone, which is lower than the 0.5 press
        // threshold. A stick pushed left to 0.8 and eased back to 0.3 is neither a new press nor
        // neutral, so the move keeps repeating until it drops below 0.2.
        bool leftNeutral = Math.Abs(leftX) < _deadZone && Math.Abs(leftY) < _deadZone;
        bool rightNeutral = Math.Abs(rightX) < _deadZone && Math.Abs(rightY) < _deadZone;

        // The held and last-state flags are shared by keyboard, D-Pad and stick. A neutral stick
        // therefore clears only the actions that stick pressed, so held keys and buttons keep
        // their auto-repeat.
        if (leftNeutral)
        {
            foreach (var action in new[] { InputAction.TopMoveLeft, InputAction.TopMoveRight, InputAction.TopSoftDrop, InputAction.TopHardDrop })
            {
                // Remove runs first, so the stick's mark is dropped either way; the action is
                // released only if the stick had pressed it and it is still active.
                if (_stickPressed.Remove(action) && _lastInputState.GetValueOrDefault(action, false))
                {
                    _lastInputState[action] = false;
                    _inputHeld[action] = false;
                    _inputTimers[action] = 0f;
                    GD.Print($"Neutral Detection: Stopped {action} (Left Stick neutral)");
                }
            }
        }

        if (rightNeutral)
        {
            foreach (var action in new[] { InputAction.BottomMoveLeft, InputAction.BottomMoveRight, InputAction.BottomSoftDrop, InputAction.BottomHardDrop })
            {
                if (_stickPressed.Remove(action) && _lastInputState.GetValueOrDefault(action, false))
                {
                    _lastInputState[action] = false;
                    _inputHeld[action] = false;
                    _inputTimers[action] = 0f;
                    GD.Print($"Neutral Detection: Stopped {action} (Right Stick neutral)");
                }
            }
        }
    }

    /// <summary>
    /// Polling form of pad handling. Every 60 frames it retries auto-assignment while no pad is
    /// active; otherwise it reads the sticks through ProcessGamepadStateByType.
    /// </summary>
    private void ProcessGamepadState(float delta)
    {
        if (_currentControllerDevice == -1)
        {
            if (_assignedControllerDevice == AutoAssignDevice && Engine.GetProcessFrames() % 60 == 0)
            {
                var joypads = Input.GetConnectedJoypads();
                if (joypads.Count > 0)
                {
                    int firstDevice = joypads[0];
                    GD.Print($"InputManager: Auto-setting first available controller: {firstDevice}");
                    SetCurrentController(firstDevice);
                }
            }
            return;
        }

        if (Engine.GetProcessFrames() % 60 == 0)
        {
            GD.Print($"InputManager: Polling active - Controller {_currentControllerDevice}, Type {_currentControllerType}");
        }

        ProcessGamepadStateByType(delta);
    }

    /// <summary>
    /// Turns a boolean direction state into edges on _lastInputState. A press runs a one-time
    /// action directly or starts a repeatable one through ProcessInputAction. A release only stops
    /// the repeat, without sending InputTriggered or touching the hard-drop latch.
    /// </summary>
    private void ProcessDPadDirection(InputAction action, bool currentlyPressed)
    {
        bool wasPressed = _lastInputState.GetValueOrDefault(action, false);
        if (currentlyPressed == wasPressed) return;

        // The flag is set before the debounce checks, so a press rejected as too fast still counts
        // as held and fires again only after a release.
        _lastInputState[action] = currentlyPressed;

        if (currentlyPressed)
        {
            if (IsOneTimeAction(action))
            {
                if (IsInputTooFast(action)) return;
                GD.Print($"InputManager: OneTime D-Pad action - {action}");
                ExecuteAction(action);
                return;
            }

            // Covers a stick flicked from left to right with no neutral frame between: the left
            // repeat stops before the right one starts, even if the debounce then rejects the
            // right.
            if (IsOppositeMovement(action))
            {
                StopOppositeMovement(action);
            }

            if (IsInputTooFast(action)) return;
            GD.Print($"InputManager: Repeatable D-Pad action - {action}");
            ProcessInputAction(action, true);
            return;
        }

        GD.Print($"InputManager: D-Pad released - {action}");
        _inputHeld[action] = false;
        _inputTimers[action] = 0f;
    }

    private bool IsHorizontalDpadHeld()
    {
        if (_currentControllerDevice < 0) return false;
        return Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.DpadLeft)
            || Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.DpadRight);
    }

    private bool IsDPadButton(JoyButton button)
    {
        return button == JoyButton.DpadLeft || button == JoyButton.DpadRight
            || button == JoyButton.DpadUp || button == JoyButton.DpadDown;
    }

    private bool IsFaceButton(JoyButton button)
    {
        return button == JoyButton.A || button == JoyButton.B
            || button == JoyButton.X || button == JoyButton.Y;
    }

    private ControllerType DetectControllerType(string controllerName)
    {
        // The first match wins, checked in this order: Xbox, PlayStation, Switch Pro, Steam, else
        // Generic.
        string name = controllerName.ToLower();
        if (name.Contains("xbox") || name.Contains("x360") || name.Contains("xinput"))
            return ControllerType.Xbox;
        if (name.Contains("playstation") || name.Contains("ps4") || name.Contains("ps5") || name.Contains("dualshock") || name.Contains("dualsense"))
            return ControllerType.PlayStation;
        if (name.Contains("switch") || name.Contains("pro controller"))
            return ControllerType.SwitchPro;
        if (name.Contains("steam"))
            return ControllerType.Steam;
        return ControllerType.Generic;
    }

    private void ProcessGamepadStateByType(float delta)
    {
        switch (_currentControllerType)
        {
            case ControllerType.Xbox:
                ProcessXboxController();
                break;
            case ControllerType.PlayStation:
                ProcessPlayStationController();
                break;
            case ControllerType.SwitchPro:
                ProcessSwitchProController();
                break;
            default:
                ProcessGenericController();
                break;
        }
    }

    /// <summary>
    /// Reads both sticks directly and feeds each direction's state into ProcessDPadDirection. Its
    /// thresholds are _deadZone itself, below the 0.5 minimum of the event path, and these presses
    /// are not added to _stickPressed.
    /// </summary>
    private void ProcessXboxController()
    {
        float leftX = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.LeftX);
        float leftY = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.LeftY);
        bool leftLeft = leftX < -_deadZone;
        bool leftRight = leftX > _deadZone;
        bool leftDown = leftY > _deadZone;
        bool leftUp = leftY < -_deadZone;

        ProcessDPadDirection(InputAction.TopMoveLeft, leftLeft);
        ProcessDPadDirection(InputAction.TopMoveRight, leftRight);
        ProcessDPadDirection(InputAction.TopSoftDrop, leftDown);
        ProcessDPadDirection(InputAction.TopHardDrop, leftUp);

        float rightX = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.RightX);
        float rightY = Input.GetJoyAxis(_currentControllerDevice, JoyAxis.RightY);
        bool rightLeft = rightX < -_deadZone;
        bool rightRight = rightX > _deadZone;
        bool rightDown = rightY > _deadZone;
        bool rightUp = rightY < -_deadZone;

        ProcessDPadDirection(InputAction.BottomMoveLeft, rightLeft);
        ProcessDPadDirection(InputAction.BottomMoveRight, rightRight);
        ProcessDPadDirection(InputAction.BottomSoftDrop, rightDown);
        ProcessDPadDirection(InputAction.BottomHardDrop, rightUp);

        if (Engine.GetProcessFrames() % 180 == 0)
        {
            GD.Print($"InputManager: Stick Values - Left:({leftX:F2},{leftY:F2}) Right:({rightX:F2},{rightY:F2}), DeadZone:{_deadZone}");
        }

        // Logs on every frame while any direction is past the dead zone.
        if (leftLeft || leftRight || leftUp || leftDown || rightLeft || rightRight || rightUp || rightDown)
        {
            GD.Print($"InputManager: ACTIVE Sticks - Left:({leftX:F2},{leftY:F2}) Right:({rightX:F2},{rightY:F2})");
        }
    }

    /// <summary>
    /// PlayStation, Switch Pro and generic pads all use the Xbox stick handling.
    /// </summary>
    private void ProcessPlayStationController()
    {
        ProcessXboxController();
    }

    private void ProcessSwitchProController()
    {
        ProcessXboxController();
    }

    private void ProcessGenericController()
    {
        ProcessXboxController();
    }

    /// <summary>
    /// Reads all four face buttons on each face button event and passes each state to
    /// ProcessDPadDirection, so one event updates the edges of all four bottom actions: X left, B
    /// right, A soft drop, Y hard drop.
    /// </summary>
    private void ProcessFaceButtonsAsAlternative()
    {
        // Face buttons steer the bottom piece only while no D-Pad button is held
        bool dpadHeld = Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.DpadLeft)
            || Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.DpadRight)
            || Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.DpadUp)
            || Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.DpadDown);
        // Face buttons act only while no D-Pad button is held, so the two cannot steer the bottom
        // piece together. While one is held they read as released, so a face button let go
        // meanwhile does not stay held.
        bool xPressed = !dpadHeld && Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.X);
        bool bPressed = !dpadHeld && Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.B);
        bool aPressed = !dpadHeld && Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.A);
        bool yPressed = !dpadHeld && Input.IsJoyButtonPressed(_currentControllerDevice, JoyButton.Y);

        ProcessDPadDirection(InputAction.BottomMoveLeft, xPressed);
        ProcessDPadDirection(InputAction.BottomMoveRight, bPressed);
        ProcessDPadDirection(InputAction.BottomSoftDrop, aPressed);
        ProcessDPadDirection(InputAction.BottomHardDrop, yPressed);
    }

    /// <summary>
    /// Returns false when there is no GameManager, during replay playback, or when ControlledArea
    /// excludes the action. Otherwise it returns true, except for moves and right rotations, which
    /// report the game's result.
    /// </summary>
    private bool ExecuteAction(InputAction action)
    {
        if (_gameManager == null) return false;
        if (_gameManager.IsReplayPlayback) return false;

        // Restrict this manager to its controlled area
        if (ControlledArea != AreaRestriction.Both)
        {
            string restrictedName = action.ToString();
            if (ControlledArea == AreaRestriction.TopOnly && restrictedName.StartsWith("Bottom")) return false;
            if (ControlledArea == AreaRestriction.BottomOnly && restrictedName.StartsWith("Top")) return false;
        }

        string actionName = action.ToString();
        // The side of each Top or Bottom action that passed the area check is reported to the
        // GameManager before the action runs, even if the move then fails.
        if (actionName.StartsWith("Top"))
            _gameManager.NoteInputSide(true);
        else if (actionName.StartsWith("Bottom"))
            _gameManager.NoteInputSide(false);

        bool success = true;
        switch (action)
        {
            case InputAction.TopMoveLeft:
                success = _gameManager.MoveTopTetromino(Vector2I.Left);
                break;
            case InputAction.TopMoveRight:
                success = _gameManager.MoveTopTetromino(Vector2I.Right);
                break;
            case InputAction.BottomMoveLeft:
                success = _gameManager.MoveBottomTetromino(Vector2I.Left);
                break;
            case InputAction.BottomMoveRight:
                success = _gameManager.MoveBottomTetromino(Vector2I.Right);
                break;
            case InputAction.TopSoftDrop:
                _gameManager.SoftDropTop();
                break;
            case InputAction.BottomSoftDrop:
                _gameManager.SoftDropBottom();
                break;
            case InputAction.TopHardDrop:
                _gameManager.HardDropTop();
                break;
            case InputAction.BottomHardDrop:
                _gameManager.HardDropBottom();
                break;
            case InputAction.TopRotateLeft:
                _gameManager.RotateTopTetromino(false);
                break;
            case InputAction.TopRotateRight:
                success = _gameManager.RotateTopTetromino(true);
                GD.Print($"🔄 InputManager: TopRotateRight executed - Success: {success}");
                break;
            case InputAction.BottomRotateLeft:
                _gameManager.RotateBottomTetromino(false);
                break;
            case InputAction.BottomRotateRight:
                success = _gameManager.RotateBottomTetromino(true);
                GD.Print($"🔄 InputManager: BottomRotateRight executed - Success: {success}");
                break;
            case InputAction.RotateAreas:
                _gameManager.RotatePlayingAreas();
                break;
            case InputAction.HardDropBoth:
                _gameManager.HardDropBoth();
                break;
            case InputAction.SwapPieces:
                _gameManager.SwapCurrentPieces();
                break;
            case InputAction.CycleTheme:
                EmitSignal(SignalName.ThemeCycleRequested);
                break;
            case InputAction.CycleWeather:
                EmitSignal(SignalName.WeatherCycleRequested);
                break;
            case InputAction.ToggleEnhancedGraphics:
                EmitSignal(SignalName.EnhancedGraphicsToggleRequested);
                break;
            case InputAction.TopMoveStop:
                StopTopMovement();
                break;
            case InputAction.BottomMoveStop:
                StopBottomMovement();
                break;
            case InputAction.Restart:
                // Restarts in the current mode with null and 0 as the other two arguments.
                _gameManager.StartGame(_gameManager.CurrentMode, null, 0);
                break;
        }

        return success;
    }

    /// <summary>
    /// With exclusive, every key already bound to the action is unbound first. The keys go into a
    /// list first because a dictionary cannot be changed while it is enumerated. The change is not
    /// written to the settings file.
    /// </summary>
    public void SetKeyboardMapping(Key key, InputAction action, bool exclusive = true)
    {
        if (exclusive)
        {
            var keysToRemove = new List<Key>();
            foreach (var kv in _keyboardMappings)
            {
                if (kv.Value == action)
                    keysToRemove.Add(kv.Key);
            }
            foreach (var oldKey in keysToRemove)
            {
                _keyboardMappings.Remove(oldKey);
            }
        }
        _keyboardMappings[key] = action;
    }

    /// <summary>
    /// Same rules as SetKeyboardMapping, for pad buttons. A face button bound here still drives the
    /// fixed bottom actions in HandleGamepadInput.
    /// </summary>
    public void SetGamepadMapping(JoyButton button, InputAction action, bool exclusive = true)
    {
        if (exclusive)
        {
            var buttonsToRemove = new List<JoyButton>();
            foreach (var kv in _gamepadMappings)
            {
                if (kv.Value == action)
                    buttonsToRemove.Add(kv.Key);
            }
            foreach (var oldButton in buttonsToRemove)
            {
                _gamepadMappings.Remove(oldButton);
            }
        }
        _gamepadMappings[button] = action;
    }

    /// <summary>
    /// Taken as given and saved only by SaveSettings. An arrRate of 0 makes the remainder in
    /// ProcessHeldInputs NaN, which fails the comparison, so held actions then run only on the
    /// first press.
    /// </summary>
    public void SetTimingSettings(float dasDelay, float arrRate)
    {
        _dasDelay = dasDelay;
        _arrRate = arrRate;
    }

    /// <summary>
    /// Returns a copy, so changing it does not change the bindings.
    /// </summary>
    public Dictionary<Key, InputAction> GetKeyboardMappings()
    {
        return new Dictionary<Key, InputAction>(_keyboardMappings);
    }

    // Liefert die Taste, die einer Aktion zugeordnet ist (für die Anzeige).
    public string GetKeyLabelFor(InputAction action)
    {
        // Returns the last key found in dictionary order (saved overrides come after the defaults),
        // or "?" when the action has no key.
        foreach (var kv in _keyboardMappings.Reverse())
            if (kv.Value == action)
                return OS.GetKeycodeString(kv.Key);
        return "?";
    }

    public Dictionary<JoyButton, InputAction> GetGamepadMappings()
    {
        return new Dictionary<JoyButton, InputAction>(_gamepadMappings);
    }

    /// <summary>
    /// Ignores ids missing from _connectedControllers; otherwise sets the active pad and takes its
    /// type from the name.
    /// </summary>
    public void SetCurrentController(int deviceId)
    {
        if (_connectedControllers.ContainsKey(deviceId))
        {
            _currentControllerDevice = deviceId;
            var controllerName = Input.GetJoyName(deviceId);
            _currentControllerType = DetectControllerType(controllerName);
            GD.Print($"Switched to controller device {deviceId} ({controllerName}) - Type: {_currentControllerType}");
        }
    }

    /// <summary>
    /// A copy of the ids in dictionary order; SetPlayerKeys takes the first.
    /// </summary>
    public List<int> GetConnectedControllers()
    {
        return new List<int>(_connectedControllers.Keys);
    }

    public string GetControllerName(int deviceId)
    {
        // Returns "Unknown" for ids not recorded as connected.
        if (_connectedControllers.ContainsKey(deviceId))
        {
            return Input.GetJoyName(deviceId);
        }
        return "Unknown";
    }

    public void SetVibrationSettings(bool enabled, float strength)
    {
        _vibrationEnabled = enabled;
        // Clamped to 0..1, so 1.4 becomes 1. When a settings object exists, both values are saved
        // to the file at once.
        _vibrationStrength = Mathf.Clamp(strength, 0f, 1f);
        
        // Save to settings
        if (_inputSettings != null)
        {
            _inputSettings.VibrationEnabled = _vibrationEnabled;
            _inputSettings.VibrationStrength = _vibrationStrength;
            _inputSettings.SaveToFile("user://input_settings.json");
            GD.Print($"Vibration settings updated: Enabled={_vibrationEnabled}, Strength={_vibrationStrength}");
        }
    }

    public void SetDeadZone(float deadZone)
    {
        // Clamped to 0..0.9, so 1.2 becomes 0.9. At 0.9 stick directions also need 0.9, since
        // StickDirectionThreshold follows the larger value.
        _deadZone = Mathf.Clamp(deadZone, 0f, 0.9f);
        
        if (_inputSettings != null)
        {
            _inputSettings.DeadZone = _deadZone;
            _inputSettings.SaveToFile("user://input_settings.json");
        }
    }

    public void EnableInputBuffer(bool enabled, int bufferSize = 3)
    {
        _enableInputBuffer = enabled;
        // Clamped to 1..10; turning the buffer off also empties it.
        _maxBufferSize = Mathf.Clamp(bufferSize, 1, 10);
        
        if (!enabled)
        {
            _inputBuffer.Clear();
        }
        
        // Save to settings
        if (_inputSettings != null)
        {
            _inputSettings.EnableInputBuffer = _enableInputBuffer;
            _inputSettings.InputBufferSize = _maxBufferSize;
            _inputSettings.SaveToFile("user://input_settings.json");
        }
    }

    public void SaveSettings()
    {
        // Writes the timing, dead zone, vibration and buffer fields into the settings object and
        // saves it. Key and button bindings changed at runtime are not copied into it.
        if (_inputSettings != null)
        {
            _inputSettings.DasDelay = _dasDelay;
            _inputSettings.ArrRate = _arrRate;
            _inputSettings.DeadZone = _deadZone;
            _inputSettings.VibrationEnabled = _vibrationEnabled;
            _inputSettings.VibrationStrength = _vibrationStrength;
            _inputSettings.EnableInputBuffer = _enableInputBuffer;
            _inputSettings.InputBufferSize = _maxBufferSize;
            
            _inputSettings.SaveToFile("user://input_settings.json");
        }
    }

    public void LoadSettings()
    {
        // Reloads from the file, re-applies timing, dead zone, vibration and buffer values, then
        // rebuilds the key and pad tables. The layout preset and the analog table keep their
        // current values.
        _inputSettings = InputSettings.LoadFromFile("user://input_settings.json");
        
        // Apply loaded settings
        _dasDelay = _inputSettings.DasDelay;
        _arrRate = _inputSettings.ArrRate;
        _deadZone = _inputSettings.DeadZone;
        _vibrationEnabled = _inputSettings.VibrationEnabled;
        _vibrationStrength = _inputSettings.VibrationStrength;
        _enableInputBuffer = _inputSettings.EnableInputBuffer;
        _maxBufferSize = _inputSettings.InputBufferSize;
        
        // Reinitialize mappings with loaded settings
        InitializeKeyboardMappings();
        InitializeGamepadMappings();
    }

    // get input settings (for external settings management)
    public InputSettings GetInputSettings()
    {
        // The same instance this manager uses, not a copy. Edits made through it are saved by the
        // next SaveToFile call and applied to the fields by LoadSettings.
        return _inputSettings;
    }

    // set input settings (for external settings management)
    public void SetInputSettings(InputSettings settings)
    {
        // LoadSettings reads the file again, so the given settings are saved to it first.
        _inputSettings = settings;
        _inputSettings.SaveToFile("user://input_settings.json");
        // Apply all loaded settings
        LoadSettings(); // This will reinitialize mappings with new settings
    }

    public void TestVibration(float duration = 0.5f)
    {
        // Runs only with an active pad and vibration on, using the configured strength on both
        // motors.
        if (_currentControllerDevice != -1 && _vibrationEnabled)
        {
            Input.StartJoyVibration(_currentControllerDevice, _vibrationStrength, _vibrationStrength, duration);
        }
    }

    public void StopVibration()
    {
        if (_currentControllerDevice != -1)
        {
            Input.StopJoyVibration(_currentControllerDevice);
        }
    }

    /// <summary>
    /// Resets held flags, timers, edge flags, trigger latches and the buffer. _hardDropLatch,
    /// _stickPressed, the debounce timestamps and the restart hold keep their values.
    /// </summary>
    public void ClearAllInputStates()
    {
        // Reset all input states and timers to prevent repeated actions after piece placement
        foreach (var action in _inputHeld.Keys.ToArray())
        {
            _inputHeld[action] = false;
            _inputTimers[action] = 0.0f;
        }
        
        foreach (var action in _lastInputState.Keys.ToArray())
        {
            _lastInputState[action] = false;
        }
        _triggersHeld.Clear();
        
        _inputBuffer.Clear();
        
        GD.Print($"InputManager {Name}: All input states cleared (piece placed)");
    }

    public void OnContextChanged(int contextValue)
    {
        // The context arrives as an int. Any context other than InGame clears all input state, so
        // nothing stays held across menus or pause.
        var newContext = (InputContext)contextValue;

        GD.Print($"InputManager {Name}: Context changed to {newContext}");

        if (newContext != InputContext.InGame)
            ClearAllInputStates();
    }
}
