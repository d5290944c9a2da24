/*
 * Overlays a running game during a tournament. It counts down an optional time limit and ends the
 * run when that limit expires, freezing the score and lines at that moment. About every 1.5 s it
 * sends a beacon through LiveMatchManager.RelayTournament, with at most one request in flight.
 * Each answer updates the title, the opponent line and the status text, and feeds the opponent's
 * move ops into a minimap that is attached once. Once the tournament or the player's match is
 * decided, _finished stops all further work.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Turnier-Partie: zeigt Runde, Restzeit und den Stand des Gegners. Alle 1,5 s
/// geht ein Beacon mit Punkten, Linien und Zustand ('playing', 'dead', 'done')
/// an den Server. Die Antwort liefert das Bracket und die Spielzüge des Gegners,
/// die in einer angedockten Minikarte nachgespielt werden.
/// </summary>
public partial class TournamentPlayPanel : PanelContainer
{
    private GameManager _gm;
    /// <summary>
    /// Starting at 1.2 instead of 0 sends the first beacon after about 0.3 s rather than a full 1.5
    /// s.
    /// </summary>
    private double _accum = 1.2;
    /// <summary>
    /// Set while a relay request is pending, so slow answers cannot pile up overlapping beacons.
    /// </summary>
    private bool _busy;
    private string _code = "", _myVoter = "";
    private VBoxContainer _ghostColumn;
    private LiveOpponentView _ghostView;
    private string _ghostVoter = "";
    private Label _title, _timeLabel, _oppLabel, _statusLabel;
    /// <summary>
    /// Seconds left in the round; zero or less means no limit, which skips the countdown entirely.
    /// </summary>
    private double _timeLeft;
    private bool _timeUp;
    /// <summary>
    /// Captured at the instant the limit expired, so points made after that are never reported.
    /// </summary>
    private int _frozenScore, _frozenLines;
    /// <summary>
    /// Once set, _Process returns immediately, so no more beacons or countdown happen.
    /// </summary>
    private bool _finished;

    public override void _Ready()
    {
        _code = GameManager.ActiveTournamentCode;
        _myVoter = CommunityGoalManager.Instance?.VoterId ?? "";
        // Without a tournament code or voter id the panel cannot beacon, so it removes itself.
        if (string.IsNullOrEmpty(_code) || _myVoter == "")
        {
            QueueFree();
            return;
        }
        // Always keeps beacons running while the tree is paused; the countdown checks pause on its
        // own.
        ProcessMode = ProcessModeEnum.Always;
        // A 5-minute limit gives 300 s; a limit of 0 gives 0, which hides the time label and
        // disables the countdown.
        _timeLeft = GameManager.ActiveTournamentTimeLimitMin * 60.0; // '> 0' guards alte Codes ohne Limit (=0)
        Theme = MenuTheme.Get();
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterRight);
        OffsetLeft = -240; OffsetTop = -110; OffsetRight = -10; OffsetBottom = 110; // rechts: links dockt der Geist an
        MouseFilter = MouseFilterEnum.Ignore;
        SelfModulate = new Color(1, 1, 1, 0.92f);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 3);
        AddChild(box);
        _title = new Label { Text = string.Format(Tr("🏆 Turnier {0}"), _code) };
        _title.AddThemeFontSizeOverride("font_size", 15);
        _title.AddThemeColorOverride("font_color", new Color(1, 0.84f, 0.42f));
        box.AddChild(_title);
        _timeLabel = new Label { Visible = _timeLeft > 0 };
        _timeLabel.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(_timeLabel);
        _oppLabel = new Label();
        _oppLabel.AddThemeFontSizeOverride("font_size", 13);
        _oppLabel.ClipText = true;
        box.AddChild(_oppLabel);
        _statusLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _statusLabel.CustomMinimumSize = new Vector2(210, 0);
        _statusLabel.AddThemeFontSizeOverride("font_size", 12);
        _statusLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.80f, 0.90f));
        box.AddChild(_statusLabel);
        GD.Print($"🏆 TournamentPlayPanel aktiv: {_code}, Zeitlimit {_timeLeft}s");
    }

    public override void _ExitTree()
    {
        // The ghost column is a child of the parent, not of this panel, so it must be freed
        // explicitly.
        if (_ghostColumn != null && GodotObject.IsInstanceValid(_ghostColumn)) _ghostColumn.QueueFree();
    }

    public override void _Process(double delta)
    {
        if (_finished) return;
        // Resolved lazily and cached: first the parent renderer's bound manager, otherwise a
        // recursive search of the tree by node name.
        _gm ??= (GetParent() as GameRenderer)?.BoundGameManager
            ?? GetTree().Root.FindChild("GameManager", true, false) as GameManager;
        if (_gm == null) return;
        bool over = _gm.CurrentState == GameState.GameEnded;
        if (_timeLeft > 0 && !_timeUp && !over)
        {
            // Time only runs when neither the scene tree nor the game itself is paused.
            if ((!IsInsideTree() || !GetTree().Paused) && _gm.CurrentState != GameState.Paused)
                _timeLeft -= delta;
            if (_timeLeft <= 0)
            {
                _timeUp = true;
                _frozenScore = _gm.Score;
                _frozenLines = _gm.Lines;
                // Whatever state this leaves behind, the frozen values above are what the beacon
                // reports.
                _gm.EndRunManually(); // Runde beenden; gemeldet wird der Stand beim Zeitlimit
            }
            else if (_timeLabel != null)
                _timeLabel.Text = string.Format(Tr("Restzeit {0}:{1:D2}"), (int)(_timeLeft / 60), (int)_timeLeft % 60);
        }
        _accum += delta;
        if (_accum < 1.5 || _busy) return;
        _accum = 0;
        SendBeacon(over);
    }

    private void SendBeacon(bool over)
    {
        // Status precedence: time-up reports "done" with frozen values, a game over reports
        // "dead", otherwise "playing".
        int sc = _timeUp ? _frozenScore : (_gm?.Score ?? 0);
        int ln = _timeUp ? _frozenLines : (_gm?.Lines ?? 0);
        string lf = _timeUp ? "done" : over ? "dead" : "playing";
        var known = new Godot.Collections.Dictionary();
        // Tells the relay which event index the ghost expects next for the tracked opponent.
        if (_ghostVoter != "" && _ghostView != null && GodotObject.IsInstanceValid(_ghostView))
            known[_ghostVoter] = _ghostView.NextExpectedIdx;
        var lm = LiveMatchManager.Instance;
        // With no manager, no beacon is sent and _busy stays false, so the next cycle tries again.
        if (lm == null) return;
        _busy = true;
        lm.RelayTournament(_code, sc, ln, lf, known, (ok, d) =>
        {
            // Cleared before the result check, so a failed request is simply retried on the next
            // cycle.
            _busy = false;
            if (!ok || d == null) return;
            HandleBeaconAnswer(d);
        });
    }

    private void HandleBeaconAnswer(Godot.Collections.Dictionary d)
    {
        if (!d.TryGetValue("tournament", out var tv)) return;
        var t = tv.AsGodotDictionary();
        string status = t["status"].AsString();
        // Numbers are read as doubles and truncated to int.
        int round = (int)t["round"].AsDouble();
        _title.Text = string.Format(Tr("🏆 Turnier {0} — Runde {1}"), _code, round);
        Godot.Collections.Dictionary match = null;
        // Takes the first match of the current round that includes this player as p1 or p2.
        foreach (var m in t["matches"].AsGodotArray())
        {
            var md = m.AsGodotDictionary();
            if ((int)md["round"].AsDouble() != round) continue;
            if (md["p1"].AsString() != _myVoter && md["p2"].AsString() != _myVoter) continue;
            match = md;
            break;
        }
        // A finished tournament wins over everything else, including a still-open match.
        if (status == "done")
        {
            string winner = t["winner_voter"].AsString();
            _statusLabel.Text = winner == _myVoter
                ? Tr("🏆 DU hast das Turnier gewonnen!")
                : Tr("Turnier beendet — Ergebnis im Hauptmenü.");
            TournamentMemory.Forget(); // Turnier vorbei
            _finished = true;
            return;
        }
        // No match in the current round is shown as the player's match being over; polling
        // continues.
        if (match == null)
        {
            _oppLabel.Text = "";
            _statusLabel.Text = Tr("Dein Match ist vorbei — Bracket im Hauptmenü verfolgen.");
            return;
        }
        bool iAmP1 = match["p1"].AsString() == _myVoter;
        string oppVoter = iAmP1 ? match["p2"].AsString() : match["p1"].AsString();
        string oppName = iAmP1 ? match["p2_name"].AsString() : match["p1_name"].AsString();
        int oppScore = (int)(iAmP1 ? match["p2_score"].AsDouble() : match["p1_score"].AsDouble());
        string oppState = iAmP1 ? match["p2_state"].AsString() : match["p1_state"].AsString();
        // An empty name or "—" means a bye.
        _oppLabel.Text = (oppName == "—" || oppName == "")
            ? Tr("Freilos — du bist eine Runde weiter!")
            : string.Format(Tr("Gegner {0}: {1:N0}"), oppName, oppScore);
        // Attaches a ghost only once; after that _ghostVoter is non-empty and the ghost is never
        // replaced.
        if (_ghostVoter == "" && oppVoter != "" && oppVoter != _myVoter && oppName != "—")
            AttachGhost(oppVoter, oppName);
        // Fed before the winner check, so the last ops still reach the minimap when the match
        // ends.
        FeedGhost(d);
        string matchWinner = match["winner"].AsString();
        if (matchWinner != "")
        {
            _statusLabel.Text = matchWinner == _myVoter
                ? Tr("✅ Match gewonnen! Nächste Runde im Hauptmenü starten.")
                : Tr("Ausgeschieden — im Hauptmenü zuschauen oder verlassen.");
            _finished = true;
            return;
        }
        _statusLabel.Text = oppState == "done"
            ? Tr("Gegner ist fertig — dein Stand zählt bei deiner Endmeldung.")
            : "";
    }

    private void AttachGhost(string voter, string name)
    {
        // Without a Control parent no ghost is created, and because _ghostVoter stays empty, the
        // next answer tries again.
        if (GetParent() is not Control parent) return;
        _ghostColumn = new VBoxContainer();
        _ghostColumn.AddThemeConstantOverride("separation", 8);
        _ghostColumn.MouseFilter = MouseFilterEnum.Ignore;
        parent.AddChild(_ghostColumn);
        // The column is docked center-left, 230 px wide and 660 px tall, opposite this panel on
        // the right.
        _ghostColumn.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterLeft);
        _ghostColumn.OffsetLeft = 10;
        _ghostColumn.OffsetRight = 240;
        _ghostColumn.OffsetTop = -330;
        _ghostColumn.OffsetBottom = 330;
        _ghostView = new LiveOpponentView();
        _ghostColumn.AddChild(_ghostView);
        // Uses the shared challenge seed, so the replayed pieces follow the same sequence the
        // opponent plays.
        _ghostView.Setup(GameManager.GlobalChallengeSeed, 10, name);
        _ghostView.SetCellSize(8f);
        _ghostVoter = voter;
        GD.Print($"👻 Turnier-Geist angedockt: {name}");
    }

    private void FeedGhost(Godot.Collections.Dictionary full)
    {
        if (_ghostVoter == "" || _ghostView == null || !GodotObject.IsInstanceValid(_ghostView)) return;
        // events maps voter ids to lists of chunks; each chunk carries a starting index "from" and
        // an "ops" array of strings.
        if (!full.TryGetValue("events", out var ev) || ev.VariantType != Variant.Type.Dictionary) return;
        if (!ev.AsGodotDictionary().TryGetValue(_ghostVoter, out var lst)) return;
        foreach (var item in lst.AsGodotArray())
        {
            var d = item.AsGodotDictionary();
            int from = (int)d["from"].AsDouble();
            var arr = d["ops"].AsGodotArray();
            var ops = new string[arr.Count];
            for (int i = 0; i < arr.Count; i++) ops[i] = arr[i].AsString();
            // Each chunk is handed over with its start index, in the order received.
            _ghostView.Feed(from, ops);
        }
    }
}
