/*
 * Settings screen for input: keyboard and gamepad bindings, DAS/ARR timing, dead zone, vibration
 * and touch options, all read from and written into the InputSettings object held by the
 * InputManager. _Ready finds the manager, builds one mapping row per action, wires every control
 * to a handler and then copies the current settings into the controls. Slider and checkbox changes
 * take effect immediately, and most of them are also forwarded to the manager. A rebinding click
 * arms a shared wait flag, which _Input consumes on the next key or joypad press. Settings are
 * saved whenever the menu is hidden or leaves the tree, because the save and back buttons are
 * hidden.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class InputSettingsMenu : Control
{
    [Signal]
    public delegate void BackToMainEventHandler();

    // === UI References ===
    private TabContainer _tabContainer;
    
    // Keyboard Settings
    private VBoxContainer _keyboardContainer;
    private OptionButton _playerSelect;
    private ScrollContainer _keyMappingContainer;
    private VBoxContainer _keyMappingList;
    
    // Controller Settings
    private VBoxContainer _controllerContainer;
    private OptionButton _controllerSelect;
    private OptionButton _layoutSelect;
    private ScrollContainer _controllerMappingContainer;
    private VBoxContainer _controllerMappingList;
    
    // General Settings
    private VBoxContainer _settingsContainer;
    private HSlider _dasDelaySlider;
    private Label _dasDelayLabel;
    private HSlider _arrRateSlider;
    private Label _arrRateLabel;
    private HSlider _deadZoneSlider;
    private Label _deadZoneLabel;
    private CheckBox _vibrationCheckbox;
    private HSlider _vibrationSlider;
    private Label _vibrationLabel;
    private Button _testVibrationButton;
    
    // Touch Settings
    private VBoxContainer _touchContainer;
    private CheckBox _touchEnabledCheckbox;
    private HSlider _touchSensitivitySlider;
    private Label _touchSensitivityLabel;
    private HSlider _gestureThresholdSlider;
    private Label _gestureThresholdLabel;
    private CheckBox _hapticFeedbackCheckbox;
    
    // Buttons
    private Button _resetButton;
    private Button _saveButton;
    private Button _backButton;
    
    // === Manager Reference ===
    private InputManager _inputManager;
    private InputSettings _inputSettings;
    
    // === Key Mapping State ===
    private InputAction _currentlyMappingAction = InputAction.TopMoveLeft;
    /// <summary>
    /// Shared by keyboard and controller rebinding, so after either row is clicked, whichever
    /// device delivers a press first completes the binding.
    /// </summary>
    private bool _isWaitingForInput = false;
    /// <summary>
    /// Key into KeyboardMappings; set from the player dropdown, where index 0 gives "SinglePlayer",
    /// 1 gives "Player1" and 2 gives "Player2".
    /// </summary>
    private string _currentPlayerConfig = "SinglePlayer";
    /// <summary>
    /// Key into GamepadMappings; set from the layout dropdown, where 0 gives "Default", 1 gives
    /// "Digital" and 2 gives "SticksOnly".
    /// </summary>
    private string _currentControllerLayout = "Default";
    
    // === Button References ===
    private Dictionary<InputAction, Button> _keyMappingButtons = new();
    private Dictionary<InputAction, Button> _controllerMappingButtons = new();

    public override void _Ready()
    {
        // The manager is looked up first as an autoload and then as a child of the Main scene.
        _inputManager = GetNodeOrNull<InputManager>("/root/InputManager");
        if (_inputManager == null)
        {
            // Try getting it from current scene
            var mainScene = GetNodeOrNull<Node>("/root/Main");
            if (mainScene != null)
            {
                _inputManager = mainScene.GetNodeOrNull<InputManager>("InputManager");
            }
        }
        
        // Without a manager nothing below runs, so no mapping rows or signal handlers exist and
        // the menu stays inert.
        if (_inputManager == null)
        {
            GD.PrintErr("InputManager not found!");
            return;
        }
        
        // Every handler reads this field rather than caching the object, so they pick up the
        // replacement that ApplyMappings fetches.
        _inputSettings = _inputManager.GetInputSettings();
        
        // Load UI elements
        LoadNodes();
        
        // Create dynamic UI
        CreateDynamicKeyMappings();
        
        // Connect signals
        ConnectSignals();
        
        // Update UI with current settings
        RefreshUI();
    }

    private void LoadNodes()
    {
        // Unique-name (%) lookups throw if the scene lacks the node, so every named control must
        // exist in the scene.
        _tabContainer = GetNode<TabContainer>("%TabContainer");

        // Am Desktop gibt es kein Finger-Profil — das Register "Touch"
        // aus der Szene ausblenden.
        if (OS.HasFeature("pc") || OS.HasFeature("macos") || OS.HasFeature("linux"))
            for (int i = 0; i < _tabContainer.GetTabCount(); i++)
                if (_tabContainer.GetTabTitle(i).Contains("Touch"))
                { _tabContainer.SetTabHidden(i, true); break; }
        
        // Keyboard
        _keyboardContainer = GetNode<VBoxContainer>("%KeyboardContainer");
        // Hides only the first tab whose title contains "Touch", and only on builds with the pc,
        // macos or linux feature.
        _playerSelect = GetNode<OptionButton>("%PlayerSelect");
        _keyMappingContainer = GetNode<ScrollContainer>("%KeyMappingContainer");
        _keyMappingList = GetNode<VBoxContainer>("%KeyMappingList");
        
        // Controller
        _controllerContainer = GetNode<VBoxContainer>("%ControllerContainer");
        _controllerSelect = GetNode<OptionButton>("%ControllerSelect");
        _layoutSelect = GetNode<OptionButton>("%LayoutSelect");
        // Layout-Optionen (bewusst per Code, nicht in der .tscn verdrahten):
        // alle Steuerungsarten gleichzeitig, nur Steuerkreuz + Tasten
        // oder nur Sticks.
        _layoutSelect.Clear();
        // The item ids 0, 1 and 2 match the indices that OnLayoutSelectChanged maps to layout
        // names and that RefreshUI clamps to.
        _layoutSelect.AddItem(Tr("Standard (alles aktiv)"), 0);
        _layoutSelect.AddItem(Tr("Digital — D-Pad + Tasten (Sticks aus)"), 1);
        _layoutSelect.AddItem(Tr("Nur Sticks (Richtungs-Knöpfe aus)"), 2);
        // Gamepad-Diagramm direkt unter der Layout-Auswahl
        var _diagBox = new CenterContainer();
        _diagBox.AddChild(new GamepadDiagram());
        // The diagram is added to the layout dropdown's grandparent and then moved to the index
        // just after the dropdown's parent. If the parent's index is 2, for example, the diagram
        // lands at index 3, directly below that row.
        var _layoutParent = _layoutSelect.GetParent()?.GetParent();
        if (_layoutParent != null)
        {
            _layoutParent.AddChild(_diagBox);
            _layoutParent.MoveChild(_diagBox, _layoutSelect.GetParent().GetIndex() + 1);
        }
        _controllerMappingContainer = GetNode<ScrollContainer>("%ControllerMappingContainer");
        _controllerMappingList = GetNode<VBoxContainer>("%ControllerMappingList");
        
        // Settings
        _settingsContainer = GetNode<VBoxContainer>("%SettingsContainer");
        _dasDelaySlider = GetNode<HSlider>("%DASDelaySlider");
        _dasDelayLabel = GetNode<Label>("%DASDelayLabel");
        _arrRateSlider = GetNode<HSlider>("%ARRRateSlider");
        _arrRateLabel = GetNode<Label>("%ARRRateLabel");
        _deadZoneSlider = GetNode<HSlider>("%DeadZoneSlider");
        _deadZoneLabel = GetNode<Label>("%DeadZoneLabel");
        _vibrationCheckbox = GetNode<CheckBox>("%VibrationCheckbox");
        _vibrationSlider = GetNode<HSlider>("%VibrationSlider");
        _vibrationLabel = GetNode<Label>("%VibrationLabel");
        _testVibrationButton = GetNode<Button>("%TestVibrationButton");
        
        // Touch
        _touchContainer = GetNode<VBoxContainer>("%TouchContainer");
        _touchEnabledCheckbox = GetNode<CheckBox>("%TouchEnabledCheckbox");
        _touchSensitivitySlider = GetNode<HSlider>("%TouchSensitivitySlider");
        _touchSensitivityLabel = GetNode<Label>("%TouchSensitivityLabel");
        _gestureThresholdSlider = GetNode<HSlider>("%GestureThresholdSlider");
        _gestureThresholdLabel = GetNode<Label>("%GestureThresholdLabel");
        _hapticFeedbackCheckbox = GetNode<CheckBox>("%HapticFeedbackCheckbox");
        
        // Buttons
        _resetButton = GetNode<Button>("%ResetButton");
        _saveButton = GetNode<Button>("%SaveButton");
        _backButton = GetNode<Button>("%BackButton");
        // "Zurück" und "Übernehmen" werden nicht gebraucht (alles wirkt
        // sofort). Beide Buttons werden hier unsichtbar gemacht — statt sie
        // in der .tscn zu editieren, bleibt die Datei unverändert und der
        // Zustand wird im Code gesetzt.
        _saveButton.Visible = false;
        // Both lambdas save settings and push timing. Hiding the menu and then freeing it
        // therefore saves twice, which is harmless because the same values are written.
        _backButton.Visible = false;

        // einheitliches Menü-Design
        Theme = MenuTheme.Get();
        MenuTheme.ApplyDuoTitle(this);

        // Einstellungen beim Verlassen des Menüs speichern. Die Buttons "Zurück"/
        // "Übernehmen" sind unsichtbar gemacht (siehe oben) — ohne Auto-Speicherung
        // ginge jede Eingabeänderung beim Schließen verloren.
        VisibilityChanged += () => { if (!Visible) { _inputManager?.SaveSettings(); PushTimingToAccount(); } };
        TreeExiting += () => { _inputManager?.SaveSettings(); PushTimingToAccount(); };

        // Info-Text, was DAS/ARR bedeuten, direkt vor dem DAS-Regler
        var _dasInfo = new Label {
            Text = Tr("Was ist das? DAS = Wartezeit, bis ein GEHALTENER Stein seitlich " +
                "losrutscht. ARR = wie schnell er dann weiterrutscht. Kleinere Werte = " +
                "flotteres Handling (Turnier-Spieler mögen DAS 100-170 ms, ARR 0-35 ms)."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(430, 0)
        };
        // The label goes into the DAS slider's parent at one index before the slider. With the
        // slider at index 3, the label is moved to index 2, ahead of whatever sat just before the
        // slider, such as its caption. At index 0, Max keeps it at 0.
        _dasInfo.AddThemeFontSizeOverride("font_size", 12);
        _dasInfo.AddThemeColorOverride("font_color", new Color(0.72f, 0.78f, 0.88f));
        var _dasParent = _dasDelaySlider?.GetParent();
        if (_dasParent != null)
        {
            _dasParent.AddChild(_dasInfo);
            _dasParent.MoveChild(_dasInfo, Mathf.Max(0, _dasDelaySlider.GetIndex() - 1));
        }
    }
    
    /// <summary>Eingestellte Handling-Zeiten (DAS/ARR) in Millisekunden an den Server melden.</summary>
    private void PushTimingToAccount()
    {
        // Settings store seconds; the server receives whole milliseconds. For example, DasDelay
        // 0.1666 becomes 166.6, which rounds to 167.
        if (_inputSettings == null) return;
        AccountManager.Instance?.PushTimingToServer(
            (int)Math.Round(_inputSettings.DasDelay * 1000.0f),
            (int)Math.Round(_inputSettings.ArrRate * 1000.0f));
    }
    
    private void CreateDynamicKeyMappings()
    {
        // Each call only appends rows and clears the lookup dictionary, so calling it again would
        // duplicate the rows in the lists.
        CreateKeyMappingUI();
        CreateControllerMappingUI();
    }
    
    private void CreateKeyMappingUI()
    {
        _keyMappingButtons.Clear();
        
        // The display labels are German UI text, and the action list is fixed. Its order is the
        // row order on screen.
        var actions = new[] {
            (InputAction.TopMoveLeft, "Top: Links bewegen"),
            (InputAction.TopMoveRight, "Top: Rechts bewegen"),
            (InputAction.TopSoftDrop, "Top: Soft Drop"),
            (InputAction.TopHardDrop, "Top: Hard Drop"),
            (InputAction.TopRotateLeft, "Top: Links drehen"),
            (InputAction.TopRotateRight, "Top: Rechts drehen"),
            (InputAction.BottomMoveLeft, "Bottom: Links bewegen"),
            (InputAction.BottomMoveRight, "Bottom: Rechts bewegen"),
            (InputAction.BottomSoftDrop, "Bottom: Soft Drop"),
            (InputAction.BottomHardDrop, "Bottom: Hard Drop"),
            (InputAction.BottomRotateLeft, "Bottom: Links drehen"),
            (InputAction.BottomRotateRight, "Bottom: Rechts drehen"),
            (InputAction.HardDropBoth, "Beide Hard Drop"),
            (InputAction.SwapPieces, "Steine tauschen"),
            (InputAction.Pause, "Pause"),
            (InputAction.Restart, "Neustart")
        };
        
        foreach (var (action, displayName) in actions)
        {
            var hbox = new HBoxContainer();
            hbox.CustomMinimumSize = new Vector2(0, 35);
            _keyMappingList.AddChild(hbox);
            
            var label = new Label();
            label.Text = displayName;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.CustomMinimumSize = new Vector2(200, 0);
            hbox.AddChild(label);
            
            var button = new Button();
            button.Text = GetKeyDisplayName(action);
            button.CustomMinimumSize = new Vector2(120, 30);
            // The lambda captures this iteration's action, so each button starts rebinding for its
            // own row.
            button.Pressed += () => StartKeyMapping(action);
            hbox.AddChild(button);
            
            // The indexer overwrites, so a repeated action would keep only the last button in the
            // dictionary.
            _keyMappingButtons[action] = button;
        }
    }
    
    private void CreateControllerMappingUI()
    {
        _controllerMappingButtons.Clear();
        
        // The controller list omits HardDropBoth, SwapPieces and Restart, so those actions cannot
        // be rebound from this tab.
        var actions = new[] {
            (InputAction.TopMoveLeft, "Top: Links bewegen"),
            (InputAction.TopMoveRight, "Top: Rechts bewegen"),
            (InputAction.TopSoftDrop, "Top: Soft Drop"),
            (InputAction.TopHardDrop, "Top: Hard Drop"),
            (InputAction.TopRotateLeft, "Top: Links drehen"),
            (InputAction.TopRotateRight, "Top: Rechts drehen"),
            (InputAction.BottomMoveLeft, "Bottom: Links bewegen"),
            (InputAction.BottomMoveRight, "Bottom: Rechts bewegen"),
            (InputAction.BottomSoftDrop, "Bottom: Soft Drop"),
            (InputAction.BottomHardDrop, "Bottom: Hard Drop"),
            (InputAction.BottomRotateLeft, "Bottom: Links drehen"),
            (InputAction.BottomRotateRight, "Bottom: Rechts drehen"),
            (InputAction.Pause, "Pause")
        };
        
        foreach (var (action, displayName) in actions)
        {
            var hbox = new HBoxContainer();
            hbox.CustomMinimumSize = new Vector2(0, 35);
            _controllerMappingList.AddChild(hbox);
            
            var label = new Label();
            label.Text = displayName;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.CustomMinimumSize = new Vector2(200, 0);
            hbox.AddChild(label);
            
            var button = new Button();
            button.Text = GetControllerButtonDisplayName(action);
            button.CustomMinimumSize = new Vector2(120, 30);
            button.Pressed += () => StartControllerMapping(action);
            hbox.AddChild(button);
            
            _controllerMappingButtons[action] = button;
        }
    }
    
    private void ConnectSignals()
    {
        _resetButton.Pressed += OnResetPressed;
        _playerSelect.ItemSelected += OnPlayerSelectChanged;
        _controllerSelect.ItemSelected += OnControllerSelectChanged;
        _layoutSelect.ItemSelected += OnLayoutSelectChanged;
        
        // The slider works in milliseconds and settings store seconds: 150 becomes 0.15. The label
        // shows "150ms". The manager receives the new pair of DAS and ARR values.
        _dasDelaySlider.ValueChanged += (value) => {
            _dasDelayLabel.Text = $"{value:F0}ms";
            if (_inputSettings != null)
                _inputSettings.DasDelay = (float)value / 1000.0f;
            if (_inputSettings != null) _inputManager?.SetTimingSettings(_inputSettings.DasDelay, _inputSettings.ArrRate);
        };
        
        // The same millisecond-to-second conversion as DAS, for example 33 becomes 0.033. The
        // current DasDelay is passed alongside it.
        _arrRateSlider.ValueChanged += (value) => {
            _arrRateLabel.Text = $"{value:F0}ms";
            if (_inputSettings != null)
                _inputSettings.ArrRate = (float)value / 1000.0f;
            if (_inputSettings != null) _inputManager?.SetTimingSettings(_inputSettings.DasDelay, _inputSettings.ArrRate);
        };
        
        // The dead-zone value is used unscaled; only the label multiplies it, so 0.2 is shown as
        // "20%". The manager is updated even when _inputSettings is null.
        _deadZoneSlider.ValueChanged += (value) => {
            _deadZoneLabel.Text = $"{value * 100:F0}%";
            if (_inputSettings != null)
                _inputSettings.DeadZone = (float)value;
            _inputManager?.SetDeadZone((float)value);
        };
        
        // Greys out the strength slider while vibration is off. The stored strength is kept and
        // passed along, so it returns when vibration is re-enabled.
        _vibrationCheckbox.Toggled += (pressed) => {
            _vibrationSlider.Editable = pressed;
            if (_inputSettings != null)
                _inputSettings.VibrationEnabled = pressed;
            if (_inputSettings != null) _inputManager?.SetVibrationSettings(pressed, _inputSettings.VibrationStrength);
        };
        
        _vibrationSlider.ValueChanged += (value) => {
            _vibrationLabel.Text = $"{value * 100:F0}%";
            if (_inputSettings != null)
                _inputSettings.VibrationStrength = (float)value;
            if (_inputSettings != null) _inputManager?.SetVibrationSettings(_inputSettings.VibrationEnabled, (float)value);
        };
        
        _testVibrationButton.Pressed += OnTestVibrationPressed;
        
        // The touch options only write into _inputSettings and do not call the manager. They reach
        // it through the next save, or through whatever reads the shared settings object.
        _touchEnabledCheckbox.Toggled += (pressed) => {
            if (_inputSettings != null)
                _inputSettings.TouchEnabled = pressed;
        };
        
        _touchSensitivitySlider.ValueChanged += (value) => {
            _touchSensitivityLabel.Text = $"{value:F1}x";
            if (_inputSettings != null)
                _inputSettings.TouchSensitivity = (float)value;
        };
        
        _gestureThresholdSlider.ValueChanged += (value) => {
            _gestureThresholdLabel.Text = $"{value:F0}px";
            if (_inputSettings != null)
                _inputSettings.GestureThreshold = (float)value;
        };
        
        _hapticFeedbackCheckbox.Toggled += (pressed) => {
            if (_inputSettings != null)
                _inputSettings.HapticFeedback = pressed;
        };
    }
    
    private void RefreshUI()
    {
        if (_inputSettings == null)
            return;
        
        // Update sliders
        _dasDelaySlider.Value = _inputSettings.DasDelay * 1000.0f;
        _arrRateSlider.Value = _inputSettings.ArrRate * 1000.0f;
        _deadZoneSlider.Value = _inputSettings.DeadZone;

        // The ItemCount guard keeps the selection from pointing at a missing item. The clamp maps
        // out-of-range stored layouts, for example 5 becomes 2 and -1 becomes 0.
        if (_layoutSelect != null && _layoutSelect.ItemCount >= 3)
            _layoutSelect.Selected = Mathf.Clamp(_inputSettings.GamepadLayout, 0, 2);
        
        // Update vibration
        _vibrationCheckbox.ButtonPressed = _inputSettings.VibrationEnabled;
        _vibrationSlider.Value = _inputSettings.VibrationStrength;
        _vibrationSlider.Editable = _inputSettings.VibrationEnabled;
        
        // Update touch
        _touchEnabledCheckbox.ButtonPressed = _inputSettings.TouchEnabled;
        _touchSensitivitySlider.Value = _inputSettings.TouchSensitivity;
        _gestureThresholdSlider.Value = _inputSettings.GestureThreshold;
        _hapticFeedbackCheckbox.ButtonPressed = _inputSettings.HapticFeedback;
        
        // Update mapping buttons
        RefreshKeyMappingButtons();
        RefreshControllerMappingButtons();
    }
    
    private void RefreshKeyMappingButtons()
    {
        foreach (var kvp in _keyMappingButtons)
        {
            var action = kvp.Key;
            var button = kvp.Value;
            button.Text = GetKeyDisplayName(action);
        }
    }
    
    private void RefreshControllerMappingButtons()
    {
        foreach (var kvp in _controllerMappingButtons)
        {
            var action = kvp.Key;
            var button = kvp.Value;
            button.Text = GetControllerButtonDisplayName(action);
        }
    }

    /// <summary>
    /// Returns the stored key name for the current player profile. It returns "---" when there are
    /// no settings, when the profile is absent or when the action has no entry.
    /// </summary>
    private string GetKeyDisplayName(InputAction action)
    {
        if (_inputSettings == null)
            return "---";
        
        // Mappings are keyed by the enum name as a string, for example "TopMoveLeft".
        var actionKey = action.ToString();
        if (_inputSettings.KeyboardMappings.ContainsKey(_currentPlayerConfig))
        {
            var mapping = _inputSettings.KeyboardMappings[_currentPlayerConfig];
            if (mapping.ContainsKey(actionKey))
                return mapping[actionKey];
        }
        return "---";
    }
    
    /// <summary>
    /// Mirrors GetKeyDisplayName, but for the selected controller layout in GamepadMappings.
    /// </summary>
    private string GetControllerButtonDisplayName(InputAction action)
    {
        if (_inputSettings == null)
            return "---";
        
        var actionKey = action.ToString();
        if (_inputSettings.GamepadMappings.ContainsKey(_currentControllerLayout))
        {
            var mapping = _inputSettings.GamepadMappings[_currentControllerLayout];
            if (mapping.ContainsKey(actionKey))
                return mapping[actionKey];
        }
        return "---";
    }

    /// <summary>
    /// Only arms the wait flag and shows a prompt; the binding itself is written in _Input.
    /// </summary>
    private void StartKeyMapping(InputAction action)
    {
        _currentlyMappingAction = action;
        _isWaitingForInput = true;
        
        // Update button text to show "waiting" state
        if (_keyMappingButtons.ContainsKey(action))
        {
            _keyMappingButtons[action].Text = "Drücke Taste...";
        }
    }
    
    private void StartControllerMapping(InputAction action)
    {
        _currentlyMappingAction = action;
        _isWaitingForInput = true;
        
        // Update button text to show "waiting" state
        if (_controllerMappingButtons.ContainsKey(action))
        {
            _controllerMappingButtons[action].Text = "Drücke Button...";
        }
    }

    /// <summary>
    /// Runs for every input event but acts only while a rebinding is pending. Key and joypad
    /// releases are ignored, so only a press completes a binding.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!_isWaitingForInput)
            return;
        
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            // Escape cancels
            if (keyEvent.Keycode == Key.Escape)
            {
                _isWaitingForInput = false;
                RefreshKeyMappingButtons();
                return;
            }
            
            // Set the key mapping
            if (_inputSettings != null && _inputSettings.KeyboardMappings.ContainsKey(_currentPlayerConfig))
            {
                var actionKey = _currentlyMappingAction.ToString();
                // The keycode's enum name is stored, for example Key.A becomes "A". An absent
                // profile stores nothing, but the save and reload below still run.
                _inputSettings.KeyboardMappings[_currentPlayerConfig][actionKey] = keyEvent.Keycode.ToString();
            }
            
            ApplyMappings();
            _isWaitingForInput = false;
            RefreshKeyMappingButtons();
            
            // Mark event as handled
            GetViewport().SetInputAsHandled();
        }
        else if (@event is InputEventJoypadButton joypadEvent && joypadEvent.Pressed)
        {
            // Set the controller mapping
            if (_inputSettings != null && _inputSettings.GamepadMappings.ContainsKey(_currentControllerLayout))
            {
                var actionKey = _currentlyMappingAction.ToString();
                // The button index's enum name is stored as text. There is no joypad cancel, so
                // any button press completes the binding.
                _inputSettings.GamepadMappings[_currentControllerLayout][actionKey] = joypadEvent.ButtonIndex.ToString();
            }
            
            ApplyMappings();
            _isWaitingForInput = false;
            RefreshControllerMappingButtons();
            
            // Mark event as handled
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Saves the new mapping and has the InputManager rebuild its key and button tables from it,
    /// so the mapping works in the next run, as it does after a restart.
    /// </summary>
    private void ApplyMappings()
    {
        // Save must come before Load, or the reload would discard the binding just written. The
        // settings object is then re-fetched because the reload may replace it. This method is
        // only reachable after _Ready found the manager, since mapping rows exist only then.
        _inputManager.SaveSettings();
        _inputManager.LoadSettings();
        _inputSettings = _inputManager.GetInputSettings();
    }

    private void OnPlayerSelectChanged(long index)
    {
        // index 0..2 aus der Anzeige ("Einzelspieler"/"Spieler 1"/"Spieler 2")
        _currentPlayerConfig = index switch { 0 => "SinglePlayer", 1 => "Player1", 2 => "Player2", _ => "SinglePlayer" };
        RefreshUI();
    }
    
    /// <summary>
    /// The controller choice is not stored anywhere; it only redraws the controls from the current
    /// settings.
    /// </summary>
    private void OnControllerSelectChanged(long index)
    {
        RefreshUI();
    }
    
    private void OnLayoutSelectChanged(long index)
    {
        // index 0..2 aus der Anzeige
        _currentControllerLayout = index switch { 0 => "Default", 1 => "Digital", 2 => "SticksOnly", _ => "Default" };
        _inputManager?.SetGamepadLayout((int)index); // wirkt sofort (Eingabe-Abfrage)
        if (_inputSettings != null) _inputSettings.GamepadLayout = (int)index;
        RefreshUI();
    }
    
    /// <summary>
    /// Vibrates through the manager's current settings. Those already reflect the checkbox and
    /// slider, because their handlers push changes immediately.
    /// </summary>
    private void OnTestVibrationPressed()
    {
        GD.Print("Testing vibration...");
        _inputManager?.TestVibration();
    }
    
    private void OnResetPressed()
    {
        if (_inputSettings != null)
        {
            // After the reset, RefreshUI updates the sliders and checkboxes, whose handlers push
            // the default timing, dead zone and vibration to the manager. The save then writes the
            // defaults out.
            _inputSettings.ResetToDefaults();
            RefreshUI();
            _inputManager?.SaveSettings();
        }
    }
}
