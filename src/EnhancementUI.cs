/*
 * Builds, entirely in code, a floating panel with four check boxes and four buttons that switch
 * gameplay enhancement systems on a GameManager located at startup. _Ready finds the manager first
 * and builds the controls only if it was found; otherwise the control hides itself. Each check box
 * forwards its toggled state to the matching Enable method. The bulk buttons set all boxes
 * silently and then call the four methods directly. Every action reports through UpdateStatus to
 * the status label and the console, and the configured key flips visibility.
 */
using Godot;

/// <summary>
/// UI für die Enhancement-Systeme
/// </summary>
public partial class EnhancementUI : Control
{
    /// <summary>
    /// Applied once in _Ready after the controls are built; it has no effect when no GameManager is
    /// found, because the control is hidden then.
    /// </summary>
    [Export]
    public bool ShowOnStartup = false;
    
    /// <summary>
    /// Compared in _Input against the layout-mapped Keycode of key events, not against the physical
    /// key.
    /// </summary>
    [Export]
    public Key ToggleKey = Key.F12;
    
    /// <summary>
    /// Set once in _Ready; every handler calls it with ?., so a missing manager turns those calls
    /// into no-ops while the status text still changes.
    /// </summary>
    private GameManager _gameManager;
    /// <summary>
    /// The four check boxes are assigned in CreateUI and read by the bulk buttons, so those buttons
    /// depend on CreateUI having run.
    /// </summary>
    private CheckBox _bankBlocksCheck;
    private CheckBox _agingCheck;
    private CheckBox _elementalCheck;
    private CheckBox _fusionCheck;
    private Button _allOnButton;
    private Button _allOffButton;
    private Button _resetButton;
    /// <summary>
    /// Stays null until CreateUI runs, which is why UpdateStatus checks it.
    /// </summary>
    private Label _statusLabel;
    
    public override void _Ready()
    {
        _gameManager = FindGameManager();
        
        // Without a manager the panel is never built, so the check box, button and label fields
        // stay null.
        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not found! Enhancement UI disabled.");
            Visible = false;
            return;
        }
        
        // Create UI controls programmatically
        CreateUI();
        
        // Set initial visibility
        Visible = ShowOnStartup;
        
        GD.Print($"Enhancement UI ready. Toggle with {ToggleKey}");
    }
    
    /// <summary>
    /// Findet den GameManager
    /// </summary>
    private GameManager FindGameManager()
    {
        // Try autoload first
        var gm = GetNode<GameManager>("/root/GameManager");
        if (gm != null)
        {
            return gm;
        }
        
        // Try by path
        gm = GetNodeOrNull<GameManager>("../GameManager");
        if (gm != null)
        {
            return gm;
        }
        
        // Try by group
        gm = GetTree().GetFirstNodeInGroup("game_manager") as GameManager;
        if (gm != null)
        {
            return gm;
        }
        
        // Search in scene tree
        gm = FindChild("*GameManager*", recursive: true, owned: false) as GameManager;
        return gm;
    }
    
    /// <summary>
    /// Erstellt die UI-Controls
    /// </summary>
    private void CreateUI()
    {
        // Main panel
        var panel = new Panel();
        // Equal horizontal anchors and equal vertical anchors give the panel its own fixed size of
        // 300 by 400, instead of stretching with the parent.
        panel.AnchorLeft = 0;
        panel.AnchorRight = 0;
        panel.AnchorTop = 0.5f;
        panel.AnchorBottom = 0.5f;
        panel.Position = new Vector2(20, 0);
        panel.Size = new Vector2(300, 400);
        AddChild(panel);
        
        // Background style
        var styleBox = new StyleBoxFlat();
        styleBox.BgColor = new Color(0.1f, 0.1f, 0.2f, 0.9f);
        styleBox.BorderColor = Colors.Gold;
        styleBox.SetBorderWidth(Side.Left, 2);
        styleBox.SetBorderWidth(Side.Right, 2);
        styleBox.SetBorderWidth(Side.Top, 2);
        styleBox.SetBorderWidth(Side.Bottom, 2);
        styleBox.SetCornerRadius(Corner.TopLeft, 8);
        styleBox.SetCornerRadius(Corner.TopRight, 8);
        styleBox.SetCornerRadius(Corner.BottomLeft, 8);
        styleBox.SetCornerRadius(Corner.BottomRight, 8);
        panel.AddThemeStyleboxOverride("panel", styleBox);
        
        // Container
        var vbox = new VBoxContainer();
        // Anchors 0 to 1 with zero offsets make this box fill the whole panel, so the margin
        // container inside it spans the panel's full width.
        vbox.AnchorLeft = 0;
        vbox.AnchorRight = 1;
        vbox.AnchorTop = 0;
        vbox.AnchorBottom = 1;
        vbox.OffsetLeft = 0;
        vbox.OffsetRight = 0;
        vbox.OffsetTop = 0;
        vbox.OffsetBottom = 0;
        vbox.AddThemeConstantOverride("separation", 10);
        panel.AddChild(vbox);
        
        // Margin
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 15);
        margin.AddThemeConstantOverride("margin_right", 15);
        margin.AddThemeConstantOverride("margin_top", 15);
        margin.AddThemeConstantOverride("margin_bottom", 15);
        vbox.AddChild(margin);
        
        // Content
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);
        
        // Title
        var title = new Label();
        title.Text = "🌟 Enhancement Systems";
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var titleSettings = new LabelSettings();
        titleSettings.FontSize = 18;
        titleSettings.FontColor = Colors.Gold;
        title.LabelSettings = titleSettings;
        content.AddChild(title);
        
        // Subtitle
        var subtitle = new Label();
        subtitle.Text = "Erweitere das Gameplay mit neuen Mechaniken";
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        subtitle.AddThemeColorOverride("font_color", Colors.LightGray);
        var subtitleSettings = new LabelSettings();
        subtitleSettings.FontSize = 12;
        subtitle.LabelSettings = subtitleSettings;
        content.AddChild(subtitle);
        
        content.AddChild(new HSeparator());
        
        // Bank Blocks
        _bankBlocksCheck = CreateCheckBox("🏦 Bank-Blöcke", "Sammelt Punkte von Linien");
        _bankBlocksCheck.Toggled += OnBankBlocksToggled;
        // CreateCheckBox returns the check box, not its wrapper, so the wrapper holding the box
        // and its description is reached via GetParent. Adding the check box itself would fail
        // because it already has a parent.
        content.AddChild(_bankBlocksCheck.GetParent());
        
        // Aging
        _agingCheck = CreateCheckBox("⏰ Block-Alterung", "Blöcke werden wertvoller");
        _agingCheck.Toggled += OnAgingToggled;
        content.AddChild(_agingCheck.GetParent());
        
        // Elemental
        _elementalCheck = CreateCheckBox("🌊 Elementar-System", "Elemente reagieren miteinander");
        _elementalCheck.Toggled += OnElementalToggled;
        content.AddChild(_elementalCheck.GetParent());
        
        // Fusion
        _fusionCheck = CreateCheckBox("⚡ Fusion-Blöcke", "Kombiniere Tetromino-Typen");
        _fusionCheck.Toggled += OnFusionToggled;
        content.AddChild(_fusionCheck.GetParent());
        
        content.AddChild(new HSeparator());
        
        // Buttons
        var grid = new GridContainer();
        // Two columns place the four buttons in a two-by-two grid: all on and all off on the first
        // row, reset and close on the second.
        grid.Columns = 2;
        grid.AddThemeConstantOverride("h_separation", 5);
        grid.AddThemeConstantOverride("v_separation", 5);
        content.AddChild(grid);
        
        _allOnButton = new Button();
        _allOnButton.Text = "Alle AN";
        _allOnButton.Pressed += OnAllOnPressed;
        grid.AddChild(_allOnButton);
        
        _allOffButton = new Button();
        _allOffButton.Text = "Alle AUS";
        _allOffButton.Pressed += OnAllOffPressed;
        grid.AddChild(_allOffButton);
        
        _resetButton = new Button();
        _resetButton.Text = "Reset";
        _resetButton.Pressed += OnResetPressed;
        grid.AddChild(_resetButton);
        
        var closeButton = new Button();
        closeButton.Text = "Schließen";
        // Closing only hides the control; the toggle key shows it again.
        closeButton.Pressed += () => Visible = false;
        grid.AddChild(closeButton);
        
        // Status
        _statusLabel = new Label();
        _statusLabel.Text = "Status: Bereit";
        _statusLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _statusLabel.AddThemeColorOverride("font_color", Colors.Green);
        content.AddChild(_statusLabel);
    }
    
    /// <summary>
    /// Erstellt eine CheckBox mit Beschreibung
    /// </summary>
    private CheckBox CreateCheckBox(string title, string description)
    {
        // The vertical wrapper stacks the check box above its indented gray description; it is
        // left unparented so the caller can attach it.
        var container = new VBoxContainer();
        
        var checkbox = new CheckBox();
        checkbox.Text = title;
        container.AddChild(checkbox);
        
        var desc = new Label();
        desc.Text = "   → " + description;
        desc.AddThemeColorOverride("font_color", Colors.Gray);
        var descSettings = new LabelSettings();
        descSettings.FontSize = 11;
        desc.LabelSettings = descSettings;
        container.AddChild(desc);
        
        return checkbox;
    }
    
    /// <summary>
    /// All four toggle handlers follow one pattern: pass the new state to the matching GameManager
    /// method, then report it. For example, checking the bank box calls EnableBankBlocks(true) and
    /// shows "Status: Bank-Blöcke: AN".
    /// </summary>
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
        // SetPressedNoSignal updates the boxes without raising Toggled, so the per-box handlers do
        // not each call the manager and overwrite the status. The manager calls follow explicitly,
        // and a single summary message is shown.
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
        // The same silent update as in OnAllOnPressed, in the opposite direction.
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
        // Only the manager is reset here; this handler leaves the check boxes unchanged.
        _gameManager?.ResetAllEnhancements();
        UpdateStatus("Alle Systeme ZURÜCKGESETZT");
    }
    
    private void UpdateStatus(string message)
    {
        // The console line below is written in every case, so messages are still logged when the
        // label does not exist.
        if (_statusLabel != null)
        {
            _statusLabel.Text = $"Status: {message}";
        }
        
        GD.Print($"Enhancement UI: {message}");
    }
    
    public override void _Input(InputEvent @event)
    {
        // Toggle visibility
        if (@event is InputEventKey keyEvent)
        {
            // Only key presses of the configured key act; releases fail the Pressed check. The
            // event is not marked as handled, so other nodes still receive it.
            if (keyEvent.Pressed && keyEvent.Keycode == ToggleKey)
            {
                Visible = !Visible;
                GD.Print($"Enhancement UI: {(Visible ? "Geöffnet" : "Geschlossen")}");
            }
        }
    }
}
