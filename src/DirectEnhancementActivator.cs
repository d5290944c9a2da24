/*
 * Finds a GameManager node one frame after startup and turns on its four enhancement systems,
 * either all at once or each according to its exported flag, then prints a console summary. Later
 * key presses (Shift+F10, Alt+1 to Alt+4) flip these flags and send the new value to the same
 * manager. The manager reference found at startup is shared by every toggle, and each toggle does
 * nothing if no manager was found. The lookup tries three fixed paths, then the "game_manager"
 * group, then a depth-first walk of the whole scene tree.
 */
using Godot;

public partial class DirectEnhancementActivator : Node
{
    [Export] public bool EnableAllSystems = true;
    [Export] public bool EnableBankBlocks = false;
    [Export] public bool EnableAging = false;
    [Export] public bool EnableElemental = false;
    [Export] public bool EnableFusion = false;

    /// <summary>
    /// Set only once, by ActivateEnhancements. It stays null if lookup fails, which turns every
    /// toggle into a no-op.
    /// </summary>
    private GameManager _gameManager;

    public override void _Ready()
    {
        // Warte einen Frame, bis GameManager bereit ist
        CallDeferred(MethodName.ActivateEnhancements);
    }

    private void ActivateEnhancements()
    {
        // Finde GameManager
        _gameManager = FindGameManager();

        // There is no retry. Without a manager, the toggle methods return early from now on.
        if (_gameManager == null)
        {
            GD.PrintErr("GameManager not found! Cannot activate Enhancement Systems.");
            return;
        }

        // In this branch the individual flags are neither read nor changed.
        if (EnableAllSystems)
        {
            _gameManager.EnableBankBlocks(true);
            _gameManager.EnableAging(true);
            _gameManager.EnableElemental(true);
            _gameManager.EnableFusion(true);

            GD.Print("🚀 ALL ENHANCEMENT SYSTEMS ACTIVATED!");
            GD.Print("   🏦 Bank-Blöcke: Sammelt Punkte von gelöschten Linien");
            GD.Print("   ⏰ Alterung: Blöcke werden über Zeit wertvoller");
            GD.Print("   🌊 Elementar: Elemente reagieren miteinander");
            GD.Print("   ⚡ Fusion: Kombiniere Tetromino-Typen für Bonuspunkte");
        }
        else
        {
            // Individuell aktivieren basierend auf Export-Einstellungen
            if (EnableBankBlocks)
            {
                _gameManager.EnableBankBlocks(true);
                GD.Print("🏦 Bank-Blöcke System aktiviert");
            }

            if (EnableAging)
            {
                _gameManager.EnableAging(true);
                GD.Print("⏰ Alterungs-System aktiviert");
            }

            if (EnableElemental)
            {
                _gameManager.EnableElemental(true);
                GD.Print("🌊 Elementar-System aktiviert");
            }

            if (EnableFusion)
            {
                _gameManager.EnableFusion(true);
                GD.Print("⚡ Fusion-System aktiviert");
            }
        }

        // Zeige Status-Information
        GD.Print("");
        GD.Print("💡 ENHANCEMENT SYSTEMS AKTIV:");
        GD.Print("   Schaue in die Konsole für Debug-Ausgaben wie:");
        GD.Print("   'Bank block created at...'");
        GD.Print("   'Elemental reaction: Fire vs Ice!'");
        GD.Print("   'FUSION CREATED! Crystal Block at...'");
        GD.Print("");
    }

    /// <summary>
    /// The first match wins, in this order: autoload-style root path, sibling, /root/Main child,
    /// group, then a full tree search.
    /// </summary>
    private GameManager FindGameManager()
    {
        // Suche den GameManager in der Szene
        var gameManagerNode = GetNodeOrNull<GameManager>("/root/GameManager");
        if (gameManagerNode != null) return gameManagerNode;

        gameManagerNode = GetNodeOrNull<GameManager>("../GameManager");
        if (gameManagerNode != null) return gameManagerNode;

        gameManagerNode = GetNodeOrNull<GameManager>("/root/Main/GameManager");
        if (gameManagerNode != null) return gameManagerNode;

        var root = GetTree();
        // Only the first group member is checked. If it is not a GameManager, the search falls
        // through to the recursive walk.
        var foundNodes = root.GetNodesInGroup("game_manager");
        if (foundNodes.Count > 0)
        {
            if (foundNodes[0] is GameManager groupManager)
                return groupManager;
        }

        // Suche rekursiv im Szenenbaum
        return FindGameManagerRecursive(root.Root);
    }

    /// <summary>
    /// Pre-order depth-first search that returns the first GameManager found, including node
    /// itself. Returns null when no node in the subtree matches.
    /// </summary>
    private GameManager FindGameManagerRecursive(Node node)
    {
        if (node is GameManager gameManager)
            return gameManager;

        foreach (Node child in node.GetChildren())
        {
            var result = FindGameManagerRecursive(child);
            if (result != null) return result;
        }

        return null;
    }

    public override void _Input(InputEvent @event)
    {
        // Godot also reports key-repeat echoes as pressed, so holding a combination toggles
        // repeatedly.
        if (@event is InputEventKey key && key.Pressed)
        {
            // Shift + F10: Toggle alle Systeme
            if (key.Keycode == Key.F10 && key.ShiftPressed)
            {
                ToggleAllSystems();
            }
            // Alt + 1: Bank-Blöcke
            else if (key.Keycode == Key.Key1 && key.AltPressed)
            {
                ToggleBankBlocks();
            }
            // Alt + 2: Alterung
            else if (key.Keycode == Key.Key2 && key.AltPressed)
            {
                ToggleAging();
            }
            // Alt + 3: Elementar
            else if (key.Keycode == Key.Key3 && key.AltPressed)
            {
                ToggleElemental();
            }
            // Alt + 4: Fusion
            else if (key.Keycode == Key.Key4 && key.AltPressed)
            {
                ToggleFusion();
            }
        }
    }

    /// <summary>
    /// Sets all four systems to the flipped master value. For example, true becomes false and
    /// disables all four, while the individual flags keep their values.
    /// </summary>
    private void ToggleAllSystems()
    {
        if (_gameManager == null) return;

        EnableAllSystems = !EnableAllSystems;
        _gameManager.EnableBankBlocks(EnableAllSystems);
        _gameManager.EnableAging(EnableAllSystems);
        _gameManager.EnableElemental(EnableAllSystems);
        _gameManager.EnableFusion(EnableAllSystems);
        GD.Print("🔄 Alle Enhancement-Systeme: " + (EnableAllSystems ? "AKTIVIERT" : "DEAKTIVIERT"));
    }

    /// <summary>
    /// The single-system toggles flip only their own flag and leave EnableAllSystems untouched.
    /// </summary>
    private void ToggleBankBlocks()
    {
        if (_gameManager == null) return;

        // The new value is stored on the exported field before it is pushed, so the inspector
        // value and the manager stay in step.
        EnableBankBlocks = !EnableBankBlocks;
        _gameManager.EnableBankBlocks(EnableBankBlocks);
        GD.Print("🏦 Bank-Blöcke: " + (EnableBankBlocks ? "AN" : "AUS"));
    }

    private void ToggleAging()
    {
        if (_gameManager == null) return;

        EnableAging = !EnableAging;
        _gameManager.EnableAging(EnableAging);
        GD.Print("⏰ Alterung: " + (EnableAging ? "AN" : "AUS"));
    }

    private void ToggleElemental()
    {
        if (_gameManager == null) return;

        EnableElemental = !EnableElemental;
        _gameManager.EnableElemental(EnableElemental);
        GD.Print("🌊 Elementar: " + (EnableElemental ? "AN" : "AUS"));
    }

    private void ToggleFusion()
    {
        if (_gameManager == null) return;

        EnableFusion = !EnableFusion;
        _gameManager.EnableFusion(EnableFusion);
        GD.Print("⚡ Fusion: " + (EnableFusion ? "AN" : "AUS"));
    }
}
