using Godot;

/// <summary>
/// Geist eines fremden Laufs: hält den Lauf (.duoreplay-Text) und spielt seine Eingaben nach der
/// aufgezeichneten Zeit ab.
/// </summary>
public partial class Ghost : Node
{
    private readonly Replay _replay = new Replay();
    private bool _playing;
    private double _elapsedMs;
    private int _nextOp;

    public bool DeserializeFromString(string text)
    {
        _playing = false;
        _nextOp = 0;
        _elapsedMs = 0;
        return ReplayForm.TryDeserialize(text, out _, out _, _replay);
    }

    public void StartReplay()
    {
        _elapsedMs = 0;
        _nextOp = 0;
        _playing = _replay.Ops.Count > 0;
        GD.Print($"👻 Ghost: Wiedergabe gestartet ({_replay.Ops.Count} Eingaben)");
    }

    public override void _Process(double delta)
    {
        if (!_playing) return;
        _elapsedMs += delta * 1000.0;
        while (_nextOp < _replay.Ops.Count && _replay.Ops[_nextOp].Ms <= _elapsedMs)
            _nextOp++;
        if (_nextOp >= _replay.Ops.Count)
        {
            _playing = false;
            GD.Print("👻 Ghost: Lauf zu Ende");
        }
    }
}
