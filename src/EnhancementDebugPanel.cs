/*
 * Builds a debug overlay at runtime for switching the GameManager's enhancement systems on and
 * off. _Ready first looks up the manager and builds the controls only when it finds one; otherwise
 * the panel hides itself. Each checkbox passes its new state to the matching Enable method on the
 * manager and reports it through UpdateStatus, which writes both the status label and the Godot
 * log. The all-on and all-off buttons set the checkboxes silently and call the manager themselves,
 * and F12 shows or hides the panel.
 */
using Godot;
using System;

public partial class EnhancementDebugPanel : Control
{
    /// <summary>
    /// Set once in _Ready. No handler checks it for null, which holds because handlers are wired up
    /// only after the lookup has found a manager.
    /// </summary>
    private GameManager _gameManager;
    
    private CheckBox _bankBlocksCheck;
    private CheckBox _agingCheck;
    private CheckBox _elementalCheck;
    private CheckBox _fusionCheck;
    private Button _resetButton;
    private Button _allOnButton;
    private Button _allOffButton;
    private Label _statusLabel;

    public override void _Ready()
    {
        // Three places are tried in order: the autoload path, a sibling named GameManager, then a
        // recursive search of this node's descendants for a name containing GameManager. The first
        // non-null result is used.
        _gameManager = GetNode<GameManager>("/root/GameManager") ?? 
                      GetNode<GameManager>("../GameManager") ?? 
                      FindChild("*GameManager*") as GameManager;

        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not found! Enhancement Debug Panel disabled.");
            // Returning before CreateDebugUI means no controls or handlers exist when no manager
            // was found.
            Visible = false;
            return;
        }

        CreateDebugUI();
        UpdateStatusDisplay();
    }

    private void CreateDebugUI()
    {
        var container = new VBoxContainer();
        AddChild(container);

        // Titel mit eigenem Stylebox-Override
        var title = new Label();
        title.Text = "🔧 Enhancement Systems Debug";
        title.AddThemeStyleboxOverride("normal", new StyleBoxFlat());
        container.AddChild(title);
        container.AddChild(new HSeparator());

        // Enhancement Toggle-Buttons
        _bankBlocksCheck = CreateCheckBox("🏦 Bank-Blöcke", OnBankBlocksToggled);
        container.AddChild(_bankBlocksCheck);

        _agingCheck = CreateCheckBox("⏰ Block-Alterung", OnAgingToggled);
        container.AddChild(_agingCheck);

        _elementalCheck = CreateCheckBox("🌊 Elementar-System", OnElementalToggled);
        container.AddChild(_elementalCheck);

        _fusionCheck = CreateCheckBox("⚡ Fusion-Blöcke", OnFusionToggled);
        container.AddChild(_fusionCheck);

        container.AddChild(new HSeparator());

        // Action-Buttons
        var buttonContainer = new HBoxContainer();
        container.AddChild(buttonContainer);

        _allOnButton = new Button();
        _allOnButton.Text = "Alle AN";
        _allOnButton.Pressed += OnAllOnPressed;
        buttonContainer.AddChild(_allOnButton);

        _allOffButton = new Button();
        _allOffButton.Text = "Alle AUS";
        _allOffButton.Pressed += OnAllOffPressed;
        buttonContainer.AddChild(_allOffButton);

        _resetButton = new Button();
        _resetButton.Text = "RESET";
        _resetButton.Pressed += OnResetPressed;
        buttonContainer.AddChild(_resetButton);

        // Status-Display
        _statusLabel = new Label();
        _statusLabel.Text = "Status: Bereit";
        _statusLabel.AddThemeColorOverride("font_color", Colors.Green);
        container.AddChild(_statusLabel);

        // UI-Styling
        AnchorLeft = 1.0f;
        AnchorRight = 1.0f;
        AnchorTop = 0.0f;
        AnchorBottom = 0.0f;
        Position = new Vector2(Position.X - 250, Position.Y + 50);
        Size = new Vector2(240, 200);

        // Panel-Hintergrund
        var panelStyle = new StyleBoxFlat();
        panelStyle.BgColor = new Color(0, 0, 0, 0.8f);
        panelStyle.BorderColor = Colors.White;
        panelStyle.SetBorderWidth(Side.Top, 2);
        panelStyle.SetBorderWidth(Side.Bottom, 2);
        panelStyle.SetBorderWidth(Side.Left, 2);
        panelStyle.SetBorderWidth(Side.Right, 2);
        AddThemeStyleboxOverride("panel", panelStyle);
    }

    private CheckBox CreateCheckBox(string text, Action<bool> onToggled)
    {
        var checkBox = new CheckBox()
        {
            Text = text
        };
        // The lambda adapts the Toggled signal to the passed Action, so each checkbox drives
        // exactly one manager method.
        checkBox.Toggled += (pressed) => onToggled(pressed);
        return checkBox;
    }

    /// <summary>
    /// Each single-system handler has the same shape: it forwards the new state to the manager,
    /// then reports it as AN or AUS.
    /// </summary>
    private void OnBankBlocksToggled(bool enabled)
    {
        _gameManager.EnableBankBlocks(enabled);
        UpdateStatus($"Bank-Blöcke: {(enabled ? "AN" : "AUS")}");
    }

    private void OnAgingToggled(bool enabled)
    {
        _gameManager.EnableAging(enabled);
        UpdateStatus($"Alterung: {(enabled ? "AN" : "AUS")}");
    }

    private void OnElementalToggled(bool enabled)
    {
        _gameManager.EnableElemental(enabled);
        UpdateStatus($"Elementar: {(enabled ? "AN" : "AUS")}");
    }

    private void OnFusionToggled(bool enabled)
    {
        _gameManager.EnableFusion(enabled);
        UpdateStatus($"Fusion: {(enabled ? "AN" : "AUS")}");
    }

    private void OnAllOnPressed()
    {
        // SetPressedNoSignal updates the boxes without raising Toggled, so the per-box handlers do
        // not run. The manager is instead called once per system below, and the status shows one
        // summary message rather than four.
        _bankBlocksCheck.SetPressedNoSignal(true);
        _agingCheck.SetPressedNoSignal(true);
        _elementalCheck.SetPressedNoSignal(true);
        _fusionCheck.SetPressedNoSignal(true);
        
        _gameManager.EnableBankBlocks(true);
        _gameManager.EnableAging(true);
        _gameManager.EnableElemental(true);
        _gameManager.EnableFusion(true);
        
        UpdateStatus("Alle Systeme AKTIVIERT");
    }

    private void OnAllOffPressed()
    {
        _bankBlocksCheck.SetPressedNoSignal(false);
        _agingCheck.SetPressedNoSignal(false);
        _elementalCheck.SetPressedNoSignal(false);
        _fusionCheck.SetPressedNoSignal(false);
        
        _gameManager.EnableBankBlocks(false);
        _gameManager.EnableAging(false);
        _gameManager.EnableElemental(false);
        _gameManager.EnableFusion(false);
        
        UpdateStatus("Alle Systeme DEAKTIVIERT");
    }

    private void OnResetPressed()
    {
        _gameManager.ResetAllEnhancements();
        UpdateStatus("Alle Systeme ZURÜCKGESETZT");
    }

    private void UpdateStatus(string message)
    {
        // The label is null until CreateDebugUI has run. The log line below is written either way.
        if (_statusLabel != null)
        {
            _statusLabel.Text = $"Status: {message}";
        }
        GD.Print($"Enhancement Debug: {message}");
    }

    /// <summary>
    /// Called once at the end of _Ready to put the first message in the label and the log.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        UpdateStatus("Debug Panel bereit");
    }

    // Hotkey zum Ein-/Ausblenden
    public override void _Input(InputEvent @event)
    {
        // Pressed is true on key-down, so an F12 press flips visibility. This runs in _Input
        // whether or not the panel is visible, so F12 can show the panel again after it has been
        // hidden.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.F12)
            {
                Visible = !Visible;
                GD.Print($"Enhancement Debug Panel: {(Visible ? "Gezeigt" : "Versteckt")}");
            }
        }
    }
}
