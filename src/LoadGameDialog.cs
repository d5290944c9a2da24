using Godot;
using System.Collections.Generic;

/// <summary>
/// Zeigt einen heruntergeladenen Lauf (OS.GetUserDataDir()/download_game.json, .duoreplay-Text):
/// Kopfdaten und Ergebnis, dazu "▶ Ansehen". Ansehen meldet den Pfad über das Signal
/// PlayReplayRequested des Elternmenüs, wie die eigene Replay-Liste.
/// </summary>
public partial class LoadGameDialog : AcceptDialog
{
    private readonly Ghost _ghost;
    private string _path;

    public LoadGameDialog(Ghost ghost)
    {
        _ghost = ghost;
    }

    public override void _Ready()
    {
        Title = Tr("Geteilter Lauf");
        OkButtonText = Tr("▶ Ansehen");
        _path = System.IO.Path.Combine(OS.GetUserDataDir(), "download_game.json");
        string text = FileAccess.FileExists(_path) ? FileAccess.GetFileAsString(_path) : "";
        var replay = new Replay();
        bool ok = ReplayForm.TryDeserialize(text, out _, out int seed, replay);
        if (_ghost != null)
        {
            _ghost.Name = "Ghost";
            AddChild(_ghost);
            _ghost.DeserializeFromString(text);
        }
        var info = new Label();
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        if (ok)
        {
            var end = replay.End;
            info.Text = string.Format(Tr("Modus: {0}\nSeed: {1}\nPunkte: {2}\nLinien: {3}\nDuo-Wert: {4}\nEingaben: {5}"),
                replay.Header.GetValueOrDefault("mode", "").AsString(), seed,
                end.GetValueOrDefault("score", 0).AsInt32(), end.GetValueOrDefault("lines", 0).AsInt32(),
                end.GetValueOrDefault("duo", 0).AsInt32(), replay.Ops.Count);
        }
        else
        {
            info.Text = Tr("Lauf konnte nicht geladen werden.");
            GetOkButton().Disabled = true;
        }
        AddChild(info);
        Confirmed += OnWatch;
        // Nach dem Schließen wird der Dialog freigegeben; das Menü legt beim nächsten Abruf einen neuen an.
        VisibilityChanged += () => { if (!Visible) QueueFree(); };
    }

    private void OnWatch()
    {
        GD.Print($"🎬 Geteilten Lauf ansehen: {_path}");
        GetParent()?.EmitSignal("PlayReplayRequested", _path);
    }
}
