using Godot;

/// <summary>
/// Geist eines fremden Laufs: hält den Lauf (.duoreplay-Text).
/// </summary>
public partial class Ghost : Node
{
    private readonly Replay _replay = new Replay();

    public bool DeserializeFromString(string text)
    {
        return ReplayForm.TryDeserialize(text, out _, out _, _replay);
    }

    public void StartReplay()
    {
        GD.Print($"👻 Ghost: Wiedergabe gestartet ({_replay.Ops.Count} Eingaben)");
    }
}
