using System.Collections.Generic;

/// <summary>
/// Ein geladener Lauf im .duoreplay-Textformat (ReplayRecorderV2): Kopfzeile, Eingabe-Zeilen
/// "ms;op;args" und die Endzeile. Wird von ReplayForm.TryDeserialize gefüllt.
/// </summary>
public class Replay
{
    public Godot.Collections.Dictionary Header = new Godot.Collections.Dictionary();
    public List<(long Ms, string Op, int[] Args)> Ops = new List<(long, string, int[])>();
    public Godot.Collections.Dictionary End = new Godot.Collections.Dictionary();
}
