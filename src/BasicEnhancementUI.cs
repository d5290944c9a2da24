/*
 * A Godot control finds the game's GameManager and builds, in code, a small panel of checkboxes
 * and buttons that switch its four enhancement systems on and off. _Ready resolves the manager
 * first and builds the panel only if it is found. Each checkbox handler and button handler calls
 * into the shared manager reference and then writes a message to the status label and the console.
 * _Input toggles the panel's visibility from the keyboard.
 */
using Godot;

public partial class BasicEnhancementUI : Control
{
    /// <summary>
    /// Set once in _Ready, and every handler calls through it with ?., so a null manager turns
    /// those calls into no-ops.
    /// </summary>
    private GameManager _gameManager;
    private VBoxContainer _mainContainer;
    private CheckBox _bankBlocksCheck;
    private CheckBox _agingCheck;
    private CheckBox _elementalCheck;
    private CheckBox _fusionCheck;
    private Label _statusLabel;
    
    /// <summary>
    /// Applied in _Ready only after the panel has been built; a missing GameManager hides the
    /// control regardless of this value.
    /// </summary>
    [Export] public bool ShowOnStartup = false;

    public override void _Ready()
    {
        // GameManager finden
        _gameManager = FindGameManager();
        
        // Returning here skips CreateBasicUI, so the checkbox and label fields stay null for the
        // lifetime of this node.
        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not found! Enhancement UI disabled.");
            Visible = false;
            return;
        }

        CreateBasicUI();
        Visible = ShowOnStartup;
        
        GD.Print("Basic Enhancement UI ready. Press ENTER to toggle.");
    }

/// <summary>
/// Checks the absolute autoload path /root/GameManager first, then a sibling named GameManager
/// under this node's parent, and returns null if neither exists.
/// </summary>
private GameManager FindGameManager()
{
    // Versuche verschiedene Pfade
    GameManager manager = null;
    
    // 1. Versuche AutoLoad
    manager = GetNodeOrNull<GameManager>("/root/GameManager");
    if (manager != null) return manager;
    
    // 2. Versuche eine Ebene höher (von UI-Scene aus)
    manager = GetNodeOrNull<GameManager>("../GameManager");
    if (manager != null) return manager;
    
return null;
}

    /// <summary>
    /// The order of the AddChild calls sets the order from top to bottom inside the VBoxContainer,
    /// and the three action buttons sit side by side in their own HBoxContainer.
    /// </summary>
    private void CreateBasicUI()
    {
        _mainContainer = new VBoxContainer();
        _mainContainer.Position = new Vector2(50, 50);
        _mainContainer.Size = new Vector2(300, 400);
        AddChild(_mainContainer);

        // Title
        var title = new Label();
        title.Text = "🌟 Enhancement Systems";
        _mainContainer.AddChild(title);

        _mainContainer.AddChild(new HSeparator());

        // Bank Blocks
        _bankBlocksCheck = new CheckBox();
        _bankBlocksCheck.Text = "🏦 Bank-Blöcke aktivieren";
        // Toggled passes the checkbox's new pressed state, and the handler forwards it unchanged
        // to the manager.
        _bankBlocksCheck.Toggled += OnBankBlocksToggled;
        _mainContainer.AddChild(_bankBlocksCheck);

        // Aging
        _agingCheck = new CheckBox();
        _agingCheck.Text = "⏰ Block-Alterung aktivieren";
        _agingCheck.Toggled += OnAgingToggled;
        _mainContainer.AddChild(_agingCheck);

        // Elemental
        _elementalCheck = new CheckBox();
        _elementalCheck.Text = "🌊 Elementar-System aktivieren";
        _elementalCheck.Toggled += OnElementalToggled;
        _mainContainer.AddChild(_elementalCheck);

        // Fusion
        _fusionCheck = new CheckBox();
        _fusionCheck.Text = "⚡ Fusion-Blöcke aktivieren";
        _fusionCheck.Toggled += OnFusionToggled;
        _mainContainer.AddChild(_fusionCheck);

        _mainContainer.AddChild(new HSeparator());

        // Buttons
        var buttonContainer = new HBoxContainer();
        _mainContainer.AddChild(buttonContainer);

        var onButton = new Button();
        onButton.Text = "Alle AN";
        onButton.Pressed += OnAllOnPressed;
        buttonContainer.AddChild(onButton);

        var offButton = new Button();
        offButton.Text = "Alle AUS";
        offButton.Pressed += OnAllOffPressed;
        buttonContainer.AddChild(offButton);

        var resetButton = new Button();
        resetButton.Text = "RESET";
        resetButton.Pressed += OnResetPressed;
        buttonContainer.AddChild(resetButton);

        // Status
		_statusLabel = new Label();
		_statusLabel.Text = "Status: Bereit zum Testen";
		_mainContainer.AddChild(_statusLabel);

		// UI Schließen Button
		var closeButton = new Button();
		closeButton.Text = "UI Schließen";
		// This only hides the control; the key shortcuts in _Input can show it again.
		closeButton.Pressed += () => { Visible = false; };
		_mainContainer.AddChild(closeButton);
	}

	/// <summary>
	/// Each of the four toggle handlers follows the same pattern: update one system, then report
	/// its new state.
	/// </summary>
	private void OnBankBlocksToggled(bool enabled)
	{
		_gameManager?.EnableBankBlocks(enabled);
		UpdateStatus($"Bank-Blöcke: {(enabled ? "AKTIVIERT" : "DEAKTIVIERT")}");
	}

	private void OnAgingToggled(bool enabled)
	{
		_gameManager?.EnableAging(enabled);
		UpdateStatus($"Alterung: {(enabled ? "AKTIVIERT" : "DEAKTIVIERT")}");
	}

	private void OnElementalToggled(bool enabled)
	{
		_gameManager?.EnableElemental(enabled);
		UpdateStatus($"Elementar: {(enabled ? "AKTIVIERT" : "DEAKTIVIERT")}");
	}

	private void OnFusionToggled(bool enabled)
	{
		_gameManager?.EnableFusion(enabled);
		UpdateStatus($"Fusion: {(enabled ? "AKTIVIERT" : "DEAKTIVIERT")}");
	}

	/// <summary>
	/// SetPressedNoSignal changes the checkboxes without raising Toggled, so the systems are not
	/// also enabled through the four handlers. Their status messages would otherwise replace one
	/// another before the final summary.
	/// </summary>
	private void OnAllOnPressed()
	{
		// Update UI
		_bankBlocksCheck.SetPressedNoSignal(true);
		_agingCheck.SetPressedNoSignal(true);
		_elementalCheck.SetPressedNoSignal(true);
		_fusionCheck.SetPressedNoSignal(true);

		// Enable systems
		_gameManager?.EnableBankBlocks(true);
		_gameManager?.EnableAging(true);
		_gameManager?.EnableElemental(true);
		_gameManager?.EnableFusion(true);

		UpdateStatus("🚀 ALLE SYSTEME AKTIVIERT!");
	}

	private void OnAllOffPressed()
	{
		// Update UI
		_bankBlocksCheck.SetPressedNoSignal(false);
		_agingCheck.SetPressedNoSignal(false);
		_elementalCheck.SetPressedNoSignal(false);
		_fusionCheck.SetPressedNoSignal(false);

		// Disable systems
		_gameManager?.EnableBankBlocks(false);
		_gameManager?.EnableAging(false);
		_gameManager?.EnableElemental(false);
		_gameManager?.EnableFusion(false);

		UpdateStatus("❌ ALLE SYSTEME DEAKTIVIERT");
	}

	/// <summary>
	/// Delegates entirely to the manager; the checkbox states are not changed here.
	/// </summary>
	private void OnResetPressed()
	{
		_gameManager?.ResetAllEnhancements();
		UpdateStatus("🔄 ALLE SYSTEME ZURÜCKGESETZT");
	}

	private void UpdateStatus(string message)
	{
		// Guards against a call made before CreateBasicUI has created the label; the console line
		// is still printed.
		if (_statusLabel != null)
		{
			_statusLabel.Text = $"Status: {message}";
		}
		
		GD.Print($"Enhancement UI: {message}");
	}

	public override void _Input(InputEvent @event)
	{
		// Only presses count, so key releases are ignored. In the condition below, && binds
		// tighter than ||, so Tab and H need Ctrl held, while F11 works alone.
		if (@event is InputEventKey keyEvent && keyEvent.Pressed)
		{
			// Toggle with F11, Ctrl+Tab or Ctrl+H
			if (keyEvent.Keycode == Key.F11 || 
				keyEvent.Keycode == Key.Tab && keyEvent.CtrlPressed ||
				keyEvent.Keycode == Key.H && keyEvent.CtrlPressed)
			{
				Visible = !Visible;
				GD.Print($"Basic Enhancement UI: {(Visible ? "Gezeigt" : "Versteckt")} - Taste: {keyEvent.Keycode}");
			}
		}
	}
}
