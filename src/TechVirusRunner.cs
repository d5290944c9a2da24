using Godot;

/// <summary>
/// Läuft ein Zeit-Wettlauf, ist er über Instance erreichbar; sein Kind "Ghost" spielt den fremden Lauf ab.
/// TetrisGameStarted startet das Rennen.
/// </summary>
public partial class TechVirusRunner : Node
{
    [Signal]
    public delegate void TetrisGameStartedEventHandler();

    public static Node Instance { get; private set; }

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }
}
