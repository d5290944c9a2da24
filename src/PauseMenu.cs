/*
 * Builds a pause overlay whose buttons report choices through signals, leaving the response to
 * whatever listens. Show and Hide tie visibility to pausing the whole scene tree, so every path
 * that closes the menu also resumes the game. The end-run button is created in code and inserted
 * next to the main-menu button. Each time the menu becomes visible, the main-menu label and the
 * end-run button's visibility are recomputed from the current match and mode.
 */
using Godot;

/// <summary>
/// Pause-Menü mit Optionen wie Fortsetzen, Einstellungen anzeigen.
/// </summary>
public partial class PauseMenu : Control
{
    #region Signale

    [Signal]
    public delegate void ResumeGameEventHandler();

    [Signal]
    public delegate void ShowSettingsEventHandler();

    [Signal]
    public delegate void BackToMainMenuEventHandler();

    #endregion

    #region UI-Referenzen

    private Button _resumeButton;
    private Button _settingsButton;
    private Button _mainMenuButton;
    private Label _titleLabel;

    // Im Zen-Modus: laufenden Lauf beenden.
    private Button _endRunButton;

    #endregion

    #region Godot-Lifecycle

    public override void _Ready()
    {
        _resumeButton = GetNode<Button>("%ResumeButton");
        _settingsButton = GetNode<Button>("%SettingsButton");
        _mainMenuButton = GetNode<Button>("%MainMenuButton");
        _titleLabel = GetNode<Label>("%TitleLabel");

        _resumeButton.Pressed += OnResumePressed;
        _settingsButton.Pressed += OnSettingsPressed;
        _mainMenuButton.Pressed += OnMainMenuPressed;

        // "Lauf beenden & werten" vor dem Hauptmenü-Button einfuegen.
        _endRunButton = new Button
        {
            Text = Tr("Lauf beenden & werten"),
            Visible = false,
            CustomMinimumSize = new Vector2(240, 44),
        };
        var parent = _mainMenuButton.GetParent();
        parent.AddChild(_endRunButton);
        // The end-run button takes the main-menu button's index, which places it directly before
        // that button and moves the main-menu button down one slot.
        parent.MoveChild(_endRunButton, _mainMenuButton.GetIndex());
        _endRunButton.Pressed += () =>
        {
            // GameManager is looked up by name, recursively from the root, on each press; if none
            // is found, the menu still closes and unpauses.
            var gm = GetTree().Root.FindChild("GameManager", true, false) as GameManager;
            // Hide runs first, so the tree is unpaused before the run is ended.
            Hide();
            gm?.EndRunManually();
        };

        // Im Online-Spiel bedeutet "Zurück ins Hauptmenü" praktisch Aufgeben.
        VisibilityChanged += () =>
        {
            // The handler fires on both showing and hiding, but it only acts when the menu becomes
            // visible.
            if (!Visible || _mainMenuButton == null) return;
            bool online = !string.IsNullOrEmpty(GameManager.ActiveLiveMatchCode);
            _mainMenuButton.Text = online
                ? Tr("Aufgeben & Hauptmenü")
                : Tr("Hauptmenü");

            // Lauf-Beenden erscheint nur im Zen-Modus.
            var gm = GetTree().Root.FindChild("GameManager", true, false) as GameManager;
            _endRunButton.Visible = gm != null
                && gm.CurrentMode == GameMode.Zen;
        };
    }

    #endregion

    #region Button-Handler

    private void OnResumePressed()
    {
        EmitSignal(nameof(ResumeGame));
        Hide();
    }

    private void OnSettingsPressed()
    {
        // The menu stays visible and the tree stays paused.
        EmitSignal(nameof(ShowSettings));
    }

    private void OnMainMenuPressed()
    {
        EmitSignal(nameof(BackToMainMenu));
        Hide();
    }

    #endregion

    #region Anzeigen / Verbergen

    /// <summary>
    /// This hides Control.Show rather than overriding it, so the tree is paused only when the call
    /// goes through a PauseMenu-typed reference.
    /// </summary>
    public new void Show()
    {
        Visible = true;
        GetTree().Paused = true;
    }

    public new void Hide()
    {
        Visible = false;
        GetTree().Paused = false;
    }

    #endregion
}
