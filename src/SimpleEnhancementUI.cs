/*
 * Builds a small in-game panel in code that switches four enhancement systems on or off through a
 * GameManager found at startup. _Ready locates the manager, builds the controls and sets the
 * initial visibility. Checkbox and button handlers pass each choice to the manager and write a
 * status line to both the panel and the log. The bulk buttons set the checkboxes without raising
 * Toggled and then call the manager directly, so each system is switched once rather than twice. A
 * configurable key flips the panel's visibility through _Input.
 */
using Godot;

/// <summary>
/// Einfaches Enhancement UI für DuoBlock
/// In Pause-Menü einbauen als Kind-Node
/// </summary>
public partial class SimpleEnhancementUI : Control
{
    /// <summary>
    /// Only applied when a manager is found; otherwise the control is hidden regardless of this
    /// value.
    /// </summary>
    [Export] public bool ShowOnStartup = false;
    [Export] public Key ToggleKey = Key.F12;
    
    // UI Referenzen
    private GameManager _gameManager;
    private CheckBox _bankBlocksCheck;
    private CheckBox _agingCheck;
    private CheckBox _elementalCheck;
    private CheckBox _fusionCheck;
    private Button _allOnButton;
    private Button _allOffButton;
    private Button _resetButton;
    private Label _statusLabel;
    
    public override void _Ready()
    {
        // GameManager suchen
        _gameManager = FindGameManager();
        // Returning here skips CreateSimpleUI, so the checkbox, button and label fields stay null;
        // UpdateStatus guards against the null label.
        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not found! Enhancement UI disabled.");
            Visible = false;
            return;
        }
        
        CreateSimpleUI();
        
        // Set after the controls are built, so the panel starts hidden unless ShowOnStartup is
        // true.
        Visible = ShowOnStartup;
        
        GD.Print($"Simple Enhancement UI ready. Toggle with {ToggleKey}");
    }
    
    /// <summary>
    /// Tries four lookups in a fixed order and returns the first match: the absolute root path, a
    /// sibling named GameManager, the first node in the "game_manager" group, then descendants of
    /// this control. Returns null if all four fail.
    /// </summary>
    private GameManager FindGameManager()
    {
        // 1. Unter Root
        var manager = GetNodeOrNull<GameManager>("/root/GameManager");
        if (manager != null) return manager;
        
        // 2. Parent
        manager = GetNodeOrNull<GameManager>("../GameManager");
        if (manager != null) return manager;
        
        // 3. In Gruppe
        manager = GetTree().GetFirstNodeInGroup("game_manager") as GameManager;
        if (manager != null) return manager;
        
        // 4. Suche in Kind-Nodes
        var nodes = FindChildren("*GameManager*", "", true, false);
        foreach (var node in nodes)
        {
            // A matching name is not enough; the node must also be a GameManager to be returned.
            if (node is GameManager gm)
                return gm;
        }
        
        return null;
    }
    
    /// <summary>
    /// A Panel at (50, 50) sized 280x350 holds a VBoxContainer at (10, 10) sized 260x330, which
    /// leaves a 10-pixel margin on each side. The order of the AddChild calls sets the
    /// top-to-bottom order of the rows.
    /// </summary>
    private void CreateSimpleUI()
    {
        // Hauptpanel
        var panel = new Panel();
        panel.Position = new Vector2(50, 50);
        panel.Size = new Vector2(280, 350);
        AddChild(panel);
        
        // VBoxContainer für Layout
        var vbox = new VBoxContainer();
        vbox.Position = new Vector2(10, 10);
        vbox.Size = new Vector2(260, 330);
        panel.AddChild(vbox);
        
        // Titel
        var title = new Label();
        title.Text = "Enhancement Systems";
        title.HorizontalAlignment = HorizontalAlignment.Center;
        vbox.AddChild(title);
        
        // Separator
        vbox.AddChild(new HSeparator());
        
        // Bank-Blöcke Checkbox
        _bankBlocksCheck = new CheckBox();
        _bankBlocksCheck.Text = "Bank-Blöcke";
        // Toggled passes the new pressed state, which the handler forwards unchanged to the
        // manager.
        _bankBlocksCheck.Toggled += OnBankBlocksToggled;
        vbox.AddChild(_bankBlocksCheck);
        
        var bankDesc = new Label();
        bankDesc.Text = "  → Sammelt Punkte von Linien";
        bankDesc.AddThemeColorOverride("font_color", Colors.Gray);
        vbox.AddChild(bankDesc);
        
        // Alterung Checkbox
        _agingCheck = new CheckBox();
        _agingCheck.Text = "Block-Alterung";
        _agingCheck.Toggled += OnAgingToggled;
        vbox.AddChild(_agingCheck);
        
        var agingDesc = new Label();
        agingDesc.Text = "  → Blöcke werden wertvoller";
        agingDesc.AddThemeColorOverride("font_color", Colors.Gray);
        vbox.AddChild(agingDesc);
        
        // Elementar Checkbox
        _elementalCheck = new CheckBox();
        _elementalCheck.Text = "Elementar-System";
        _elementalCheck.Toggled += OnElementalToggled;
        vbox.AddChild(_elementalCheck);
        
        var elementalDesc = new Label();
        elementalDesc.Text = "  → Elemente reagieren";
        elementalDesc.AddThemeColorOverride("font_color", Colors.Gray);
        vbox.AddChild(elementalDesc);
        
        // Fusion Checkbox
        _fusionCheck = new CheckBox();
        _fusionCheck.Text = "Fusion-Blöcke";
        _fusionCheck.Toggled += OnFusionToggled;
        vbox.AddChild(_fusionCheck);
        
        var fusionDesc = new Label();
        fusionDesc.Text = "  → Kombiniere Typen";
        fusionDesc.AddThemeColorOverride("font_color", Colors.Gray);
        vbox.AddChild(fusionDesc);
        
        // Separator
        vbox.AddChild(new HSeparator());
        
        // Button-Container
        var buttonBox = new HBoxContainer();
        vbox.AddChild(buttonBox);
        
        // Alle AN Button
        _allOnButton = new Button();
        _allOnButton.Text = "Alle AN";
        _allOnButton.Pressed += OnAllOnPressed;
        buttonBox.AddChild(_allOnButton);
        
        // Alle AUS Button
        _allOffButton = new Button();
        _allOffButton.Text = "Alle AUS";
        _allOffButton.Pressed += OnAllOffPressed;
        buttonBox.AddChild(_allOffButton);
        
        // Reset Button
        _resetButton = new Button();
        _resetButton.Text = "Reset";
        _resetButton.Pressed += OnResetPressed;
        buttonBox.AddChild(_resetButton);
        
        // Schließen Button
        var closeButton = new Button();
        closeButton.Text = "Schließen";
        // Closing only hides the control; the toggle key shows it again.
        closeButton.Pressed += () => Visible = false;
        vbox.AddChild(closeButton);
        
        // Status Label
        _statusLabel = new Label();
        _statusLabel.Text = "Status: Bereit";
        _statusLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _statusLabel.AddThemeColorOverride("font_color", Colors.Green);
        vbox.AddChild(_statusLabel);
    }
    
    private void OnBankBlocksToggled(bool enabled)
    {
        _gameManager?.EnableBankBlocks(enabled);
        UpdateStatus($"Bank-Blöcke: {(enabled ? "AN" : "AUS")}");
    }
    
    private void OnAgingToggled(bool enabled)
    {
        _gameManager?.EnableAging(enabled);
        UpdateStatus($"Alterung: {(enabled ? "AN" : "AUS")}");
    }
    
    private void OnElementalToggled(bool enabled)
    {
        _gameManager?.EnableElemental(enabled);
        UpdateStatus($"Elementar: {(enabled ? "AN" : "AUS")}");
    }
    
    private void OnFusionToggled(bool enabled)
    {
        _gameManager?.EnableFusion(enabled);
        UpdateStatus($"Fusion: {(enabled ? "AN" : "AUS")}");
    }
    
    private void OnAllOnPressed()
    {
        // SetPressedNoSignal changes the checkbox state without emitting Toggled, so the four
        // per-system handlers do not also run and log before the direct manager calls below.
        _bankBlocksCheck.SetPressedNoSignal(true);
        _agingCheck.SetPressedNoSignal(true);
        _elementalCheck.SetPressedNoSignal(true);
        _fusionCheck.SetPressedNoSignal(true);
        
        _gameManager?.EnableBankBlocks(true);
        _gameManager?.EnableAging(true);
        _gameManager?.EnableElemental(true);
        _gameManager?.EnableFusion(true);
        
        UpdateStatus("Alle Systeme AKTIVIERT");
    }
    
    private void OnAllOffPressed()
    {
        _bankBlocksCheck.SetPressedNoSignal(false);
        _agingCheck.SetPressedNoSignal(false);
        _elementalCheck.SetPressedNoSignal(false);
        _fusionCheck.SetPressedNoSignal(false);
        
        _gameManager?.EnableBankBlocks(false);
        _gameManager?.EnableAging(false);
        _gameManager?.EnableElemental(false);
        _gameManager?.EnableFusion(false);
        
        UpdateStatus("Alle Systeme DEAKTIVIERT");
    }
    
    private void OnResetPressed()
    {
        // Only the manager is reset; the checkbox states are left as they are.
        _gameManager?.ResetAllEnhancements();
        UpdateStatus("Alle Systeme ZURÜCKGESETZT");
    }
    
    private void UpdateStatus(string message)
    {
        // The label is null when the manager was not found and the controls were never built.
        if (_statusLabel != null)
            _statusLabel.Text = $"Status: {message}";
            
        GD.Print($"Enhancement UI: {message}");
    }
    
    public override void _Input(InputEvent @event)
    {
        // Only key-down events are handled; key releases are ignored.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == ToggleKey)
            {
                // The event is not marked as handled, so other nodes still receive the key.
                Visible = !Visible;
                GD.Print($"Simple Enhancement UI: {(Visible ? "Geöffnet" : "Geschlossen")}");
            }
        }
    }
}
