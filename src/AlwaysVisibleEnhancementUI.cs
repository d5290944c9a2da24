/*
 * Builds a control panel in code at startup that lets the player switch four game enhancement
 * systems on or off, and forwards each change to a game manager found in the scene tree. _Ready
 * first looks up the manager, and the panel is built only if one is found, so the checkbox and
 * label fields stay null otherwise. Each checkbox's Toggled signal calls the matching manager
 * method and then writes a status line. The bulk buttons set all checkboxes without signals and
 * call the manager themselves.
 */
using Godot;

public partial class AlwaysVisibleEnhancementUI : Control
{
    /// <summary>
    /// Resolved once in _Ready. Every handler calls it through ?., so a missing manager turns those
    /// calls into no-ops instead of exceptions.
    /// </summary>
    private GameManager _gameManager;
    private VBoxContainer _mainContainer;
    /// <summary>
    /// Kept as fields so the bulk buttons can change their checked state later without going
    /// through the toggle handlers.
    /// </summary>
    private CheckBox _bankBlocksCheck, _agingCheck, _elementalCheck, _fusionCheck;
    /// <summary>
    /// Stays null when the manager lookup fails, which is why UpdateStatus checks it before
    /// writing.
    /// </summary>
    private Label _statusLabel;
    
    public override void _Ready()
    {
        _gameManager = FindGameManager();
        // The early return means CreateAlwaysVisibleUI never runs without a manager, so on this
        // path no checkbox or button exists that could call into it.
        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not found! Enhancement UI disabled.");
            // Show only an error label instead of the controls
            var errorLabel = new Label();
            errorLabel.Text = "❌ GameManager nicht gefunden!";
            errorLabel.Position = new Vector2(50, 50);
            AddChild(errorLabel);
            return;
        }
        
        CreateAlwaysVisibleUI();
        Visible = true; // Always visible
        GD.Print("✅ Always Visible Enhancement UI ready!");
    }
    
    /// <summary>
    /// Tries four lookups in a fixed order and returns the first hit: a root-level node, a sibling
    /// named GameManager, a child of Main, then the game_manager group. GetNodeOrNull with a type
    /// argument yields null when the node exists but is not a GameManager, so a node of the wrong
    /// type at one path falls through to the next attempt.
    /// </summary>
    private GameManager FindGameManager()
    {
        // Method 1: Try absolute path
        var gm = GetNodeOrNull<GameManager>("/root/GameManager");
        if (gm != null)
        {
            return gm;
        }
        
        // Method 2: Try relative path  
        gm = GetNodeOrNull<GameManager>("../GameManager");
        if (gm != null)
        {
            return gm;
        }
        
        // Method 3: Try path below Main
        gm = GetNodeOrNull<GameManager>("/root/Main/GameManager");
        if (gm != null)
        {
            return gm;
        }
        
        // Method 4: Find via group
        var children = GetTree().GetNodesInGroup("game_manager");
        // Only the first node in the group is checked; if it is not a GameManager, later group
        // members are never examined and null is returned.
        if (children.Count > 0 && children[0] is GameManager foundGm)
        {
            return foundGm;
        }
        
        return null;
    }
    
    private void CreateAlwaysVisibleUI()
    {
        // Main container
        _mainContainer = new VBoxContainer();
        // Children added below stack top to bottom in the order of their AddChild calls, so
        // reordering those calls reorders the panel.
        _mainContainer.Position = new Vector2(20, 20);
        _mainContainer.Size = new Vector2(280, 350);
        AddChild(_mainContainer);
        
        // Background panel  
        var bg = new ColorRect();
        bg.Color = new Color(0, 0, 0, 0.7f);
        // The background starts 10 pixels up and left of the container and is 20 pixels larger
        // each way. That leaves a 10-pixel margin on every side: the container spans x 20 to 300
        // and the background spans x 10 to 310.
        bg.Position = new Vector2(10, 10);
        bg.Size = new Vector2(300, 370);
        AddChild(bg);
        // Index 0 makes it the first child, so it is drawn before (behind) the main container.
        MoveChild(bg, 0); // Send to back
        
        // Title
        var title = new Label();
        title.Text = "🌟 Enhancement Systems";
        title.AddThemeColorOverride("font_color", Colors.Gold);
        _mainContainer.AddChild(title);
        
        // Instructions
        var instructions = new Label();
        instructions.Text = "Aktiviere zusätzliche Spielmechaniken:";
        instructions.AddThemeColorOverride("font_color", Colors.White);
        _mainContainer.AddChild(instructions);
        
        _mainContainer.AddChild(new HSeparator());
        
        // Enhancement controls with descriptions
        
        _bankBlocksCheck = new CheckBox();
        _bankBlocksCheck.Text = "🏦 Bank-Blöcke";
        _bankBlocksCheck.Toggled += OnBankBlocksToggled;
        _mainContainer.AddChild(_bankBlocksCheck);
        
        var bankDesc = new Label();
        bankDesc.Text = "   → Sammelt Punkte von Linien";
        bankDesc.AddThemeColorOverride("font_color", Colors.LightGray);
        _mainContainer.AddChild(bankDesc);
        
        _agingCheck = new CheckBox();
        _agingCheck.Text = "⏰ Block-Alterung";
        _agingCheck.Toggled += OnAgingToggled;
        _mainContainer.AddChild(_agingCheck);
        
        var agingDesc = new Label();
        agingDesc.Text = "   → Blöcke werden wertvoller";
        agingDesc.AddThemeColorOverride("font_color", Colors.LightGray);
        _mainContainer.AddChild(agingDesc);
        
        _elementalCheck = new CheckBox();
        _elementalCheck.Text = "🌊 Elementar-System";
        _elementalCheck.Toggled += OnElementalToggled;
        _mainContainer.AddChild(_elementalCheck);

        var elementalDesc = new Label();
        elementalDesc.Text = "   → Elemente reagieren";
        elementalDesc.AddThemeColorOverride("font_color", Colors.LightGray);
        _mainContainer.AddChild(elementalDesc);
        
        _fusionCheck = new CheckBox();
        _fusionCheck.Text = "⚡ Fusion-Blöcke";
        _fusionCheck.Toggled += OnFusionToggled;
        _mainContainer.AddChild(_fusionCheck);
        
        var fusionDesc = new Label();
        fusionDesc.Text = "   → Kombiniere Typen";
        fusionDesc.AddThemeColorOverride("font_color", Colors.LightGray);
        _mainContainer.AddChild(fusionDesc);
        
        _mainContainer.AddChild(new HSeparator());
        
        // Quick action buttons
        var buttonContainer = new HBoxContainer();
        _mainContainer.AddChild(buttonContainer);
        
        var allOnButton = new Button();
        allOnButton.Text = "🚀 Alle AN";
        allOnButton.Pressed += OnAllOnPressed;
        buttonContainer.AddChild(allOnButton);
        
        var allOffButton = new Button();
        allOffButton.Text = "❌ Alle AUS";
        allOffButton.Pressed += OnAllOffPressed;
        buttonContainer.AddChild(allOffButton);
        
        var resetButton = new Button();
        resetButton.Text = "🔄 Reset";
        resetButton.Pressed += OnResetPressed;
        buttonContainer.AddChild(resetButton);
        
        // Status display
        _statusLabel = new Label();
        // Initial text only; every later action replaces it through UpdateStatus.
        _statusLabel.Text = "Status: Bereit zum Aktivieren";
        _statusLabel.AddThemeColorOverride("font_color", Colors.Green);
        _mainContainer.AddChild(_statusLabel);
        
        // Info label
        var infoLabel = new Label();
        infoLabel.Text = "💡 Tipp: Aktiviere 1-2 Systeme zum Testen";
        infoLabel.AddThemeColorOverride("font_color", Colors.Yellow);
        _mainContainer.AddChild(infoLabel);
    }
    
    /// <summary>
    /// Passes the checked state straight to the manager, then reports it. For example, unchecking
    /// this box calls EnableBankBlocks(false) and shows "Status: Bank-Blöcke: ❌ AUS".
    /// </summary>
    private void OnBankBlocksToggled(bool enabled)
    {
        _gameManager?.EnableBankBlocks(enabled);
        UpdateStatus("Bank-Blöcke: " + (enabled ? "✅ AN" : "❌ AUS"));
    }
    
    private void OnAgingToggled(bool enabled)
    {
        _gameManager?.EnableAging(enabled);
        UpdateStatus("Alterung: " + (enabled ? "✅ AN" : "❌ AUS"));
    }
    
    private void OnElementalToggled(bool enabled)
    {
        _gameManager?.EnableElemental(enabled);
        UpdateStatus("Elementar: " + (enabled ? "✅ AN" : "❌ AUS"));
    }
    
    private void OnFusionToggled(bool enabled)
    {
        _gameManager?.EnableFusion(enabled);
        UpdateStatus("Fusion: " + (enabled ? "✅ AN" : "❌ AUS"));
    }
    
    /// <summary>
    /// SetPressedNoSignal keeps the four toggle handlers from firing, each of which would call the
    /// manager and overwrite the status. Instead the manager is called directly, and one summary
    /// status is written last.
    /// </summary>
    private void OnAllOnPressed()
    {
        // Update checkboxes without triggering events
        _bankBlocksCheck.SetPressedNoSignal(true);
        _agingCheck.SetPressedNoSignal(true);
        _elementalCheck.SetPressedNoSignal(true);
        _fusionCheck.SetPressedNoSignal(true);
        
        // Enable all systems
        _gameManager?.EnableBankBlocks(true);
        _gameManager?.EnableAging(true);
        _gameManager?.EnableElemental(true);
        _gameManager?.EnableFusion(true);
        
        UpdateStatus("🚀 ALLE SYSTEME AKTIVIERT!");
    }
    
    /// <summary>
    /// Mirrors OnAllOnPressed with false, so the checkboxes and the manager end in the same off
    /// state.
    /// </summary>
    private void OnAllOffPressed()
    {
        // Update checkboxes without triggering events
        _bankBlocksCheck.SetPressedNoSignal(false);
        _agingCheck.SetPressedNoSignal(false);
        _elementalCheck.SetPressedNoSignal(false);
        _fusionCheck.SetPressedNoSignal(false);
        
        // Disable all systems
        _gameManager?.EnableBankBlocks(false);
        _gameManager?.EnableAging(false);
        _gameManager?.EnableElemental(false);
        _gameManager?.EnableFusion(false);
        
        UpdateStatus("❌ ALLE SYSTEME DEAKTIVIERT");
    }
    
    /// <summary>
    /// Calls only the manager's reset; the checkboxes keep whatever checked state they had.
    /// </summary>
    private void OnResetPressed()
    {
        _gameManager?.ResetAllEnhancements();
        UpdateStatus("🔄 ALLE DATEN ZURÜCKGESETZT");
    }
    
    /// <summary>
    /// Writes to the label when the panel exists, and always to the console, so status reports
    /// still appear in output when the panel was never built.
    /// </summary>
    private void UpdateStatus(string message)
    {
        if (_statusLabel != null)
        {
            _statusLabel.Text = "Status: " + message;
        }
        GD.Print("Enhancement Status: " + message);
    }
}
