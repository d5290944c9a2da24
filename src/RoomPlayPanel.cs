/*
 * Shows a live room panel next to a running game: a header with the room code and countdown, a
 * ranking of up to ten players, and a column of live opponent boards on the parent control.
 * _Process counts down the local time limit and, about every 1.5 s, sends the own score, lines and
 * status through LiveMatchManager.RelayRoom. Each reply rebuilds the ranking, adds opponent boards
 * and feeds them event batches. The first reply whose room state is "done" sets _finished, which
 * stops all further processing and opens the result overlay once.
 */
using System;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

/// <summary>
/// Begleitet einen Spieler durch seinen Raum-Lauf:
///  *  oben Raum-Titel und Restzeit; darunter die ersten 10 Mitspieler
///    (Platz, Name, Status, Punkte; eigene Zeile hervorgehoben).
///  *  meldet alle 1,5 s den eigenen Stand an den Server und zeigt links
///    bis zu MaxGhosts Live-Gegnerfelder.
///  *  Zeitablauf friert den eigenen Stand ein und beendet den Lauf.
///  *  beim ersten Raum-Status "done" das Raum-Ergebnis (Rang, Punkte,
///    Linien + Sieger) aufklappen; RoomMemory.Forget.
/// </summary>
public partial class RoomPlayPanel : PanelContainer
{
    private const string ApiUrl = "https://duoblock.example/api/room.php";

    /// <summary>
    /// Found lazily in _Process by searching the whole tree for a node named "GameManager"; every
    /// step waits until it exists.
    /// </summary>
    private GameManager _gm;

    /// <summary>Ein begonnenes Beacon wird erst nach der Antwort aufgeräumt.</summary>
    private bool _busy;

    /// <summary>
    /// Beacons fire once this passes 1.5, so starting at 1.2 sends the first one after about 0.3 s
    /// instead of a full interval.
    /// </summary>
    private double _accum = 1.2; // erstes Beacon kurz nach dem Start

    private string _code = "";
    private Label _title;
    private Label _timeLabel;
    private VBoxContainer _rows;
    private Control _endOverlay;

    // ---- Live-Gegnerfelder: die ersten MaxGhosts Mitspieler ----
    private const int MaxGhosts = 6;
    /// <summary>
    /// Keyed by the opponent's voter id; entries are only ever added, never removed, so the boards
    /// keep their order for the whole run.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, LiveOpponentView> _ghosts = new();
    private VBoxContainer _ghostColumn;

    // ---- Zeitlimit ----
    // Läuft rückwärts; bei 0 wird der eigene Stand sofort eingefroren —
    // der Spieler wird so gestellt wie er gerade steht.
    private double _timeLeft;
    /// <summary>
    /// Once set, every later beacon reports the frozen score and lines with status "done", even
    /// though the game itself has ended.
    /// </summary>
    private bool _timeUp;
    private int _frozenScore, _frozenLines;

    // ---- Abschluss ----
    private bool _finished;

    /// <summary>
    /// Frees itself right away when no room is active, so every other method can assume _code is
    /// non-empty.
    /// </summary>
    public override void _Ready()
    {
        _code = GameManager.ActiveRoomCode;
        if (string.IsNullOrEmpty(_code))
        {
            QueueFree();
            return;
        }
        // Keeps _Process running while the tree is paused, so beacons still reach the server after
        // the run stops.
        ProcessMode = ProcessModeEnum.Always; // muss einfrieren, wenn der Run endet
        // A limit of zero leaves _timeLeft at 0, which hides the time label and skips the
        // countdown in _Process entirely.
        _timeLeft = GameManager.ActiveRoomTimeLimitMin * 60.0;
        Theme = MenuTheme.Get();
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterRight);
        // With the CenterRight preset these offsets give a 230 × 320 panel, 10 px from the right
        // edge and centred vertically.
        OffsetLeft = -240; OffsetTop = -160; OffsetRight = -10; OffsetBottom = 160;
        MouseFilter = MouseFilterEnum.Ignore;
        SelfModulate = new Color(1f, 1f, 1f, 0.92f);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 2);
        AddChild(col);

        _title = new Label { Text = string.Format(Tr("Raum {0}"), _code) };
        _title.AddThemeFontSizeOverride("font_size", 15);
        _title.AddThemeColorOverride("font_color", new Color(1.00f, 0.84f, 0.42f));
        col.AddChild(_title);

        _timeLabel = new Label { Visible = _timeLeft > 0 };
        _timeLabel.AddThemeFontSizeOverride("font_size", 12);
        col.AddChild(_timeLabel);

        _rows = new VBoxContainer();
        _rows.AddThemeConstantOverride("separation", 0);
        col.AddChild(_rows);

        GD.Print($"🏟️ RoomPlayPanel aktiv: Raum {_code}, Zeitlimit {_timeLeft}s");
    }

    public override void _Process(double delta)
    {
        if (_finished) return;
        // FindChild is recursive and also matches nodes without an owner, so a GameManager created
        // in code is found too.
        _gm ??= GetTree().Root.FindChild("GameManager", true, false) as GameManager;
        if (_gm == null) return;
        bool over = _gm.CurrentState == GameState.GameEnded;

        // Lokales Zeitlimit — läuft nur, solange weder Baum noch Spiel
        // pausiert sind; bei Ablauf wird der Stand eingefroren und der
        // Lauf beendet.
        if (_timeLeft > 0 && !_timeUp && !over)
        {
            // The clock stops while the tree is paused or the game reports Paused, so pause time
            // does not use up the limit.
            if ((!IsInsideTree() || !GetTree().Paused) && _gm.CurrentState != GameState.Paused)
                _timeLeft -= delta;
            if (_timeLeft <= 0)
            {
                // Score and lines are captured before EndRunManually, so anything that changes
                // during the ending is not counted.
                _timeUp = true;
                _frozenScore = _gm.Score;
                _frozenLines = _gm.Lines;
                _gm.EndRunManually();
            }
            else if (_timeLabel != null)
                _timeLabel.Text = string.Format(Tr("Restzeit {0}:{1:D2}"),
                    (int)_timeLeft / 60, (int)_timeLeft % 60);
        }

        _accum += delta;
        // _accum keeps growing while a request is pending, so the next beacon goes out on the
        // first frame after the reply instead of waiting another 1.5 s.
        if (_accum < 1.5 || _busy) return;
        _accum = 0.0;
        SendBeacon(over);
    }

    private void SendBeacon(bool over)
    {
        // Falls back to 0 when the GameManager is gone.
        int score = _timeUp ? _frozenScore : (_gm?.Score ?? 0);
        int lines = _timeUp ? _frozenLines : (_gm?.Lines ?? 0);
        // done = Zeitlimit abgelaufen, dead = Lauf beendet.
        string st = _timeUp ? "done" : (over ? "dead" : "playing");
        // je Gegnerfeld der nächste erwartete Event-Index
        Dictionary eidx = new Dictionary();
        // Boards that have already been freed are left out, so the server only gets indices for
        // live boards.
        foreach (var k in _ghosts)
            if (GodotObject.IsInstanceValid(k.Value))
                eidx[k.Key] = k.Value.NextExpectedIdx;
        var live = LiveMatchManager.Instance;
        // Returns before _busy is set, so with no LiveMatchManager the next attempt comes 1.5 s
        // later.
        if (live == null) return;
        _busy = true;
        live.RelayRoom(_code, score, lines, st, eidx, (ok, full) =>
        {
            _busy = false;
            // A failed call or a reply without "room" only clears _busy; the next beacon simply
            // tries again.
            if (!ok || full == null || !full.TryGetValue("room", out var roomV)) return;
            var room = roomV.AsGodotDictionary();
            UpdateRows(room);
            UpdateGhosts(room, full);
            // _finished stops _Process at once, so no beacon follows, and together with the check
            // here the overlay and RoomMemory.Forget run only once.
            if (room.TryGetValue("state", out var sv) && sv.AsString() == "done" && !_finished)
            {
                _finished = true;
                RoomMemory.Forget();
                ShowEndOverlay(room);
            }
        });
    }

    /// <summary>
    /// Legt für die ersten MaxGhosts Mitspieler (außer dem eigenen) je ein
    /// Live-Gegnerfeld an und füttert sie mit den Events des Servers.
    /// </summary>
    private void UpdateGhosts(Dictionary room, Dictionary full)
    {
        string myVid = CommunityGoalManager.Instance?.VoterId ?? "";
        // The column is added to the parent and not to this panel, so it can sit on the opposite
        // screen edge; it is rebuilt if it was freed.
        if (_ghostColumn == null || !GodotObject.IsInstanceValid(_ghostColumn))
        {
            _ghostColumn = new VBoxContainer();
            _ghostColumn.AddThemeConstantOverride("separation", 8);
            _ghostColumn.MouseFilter = Control.MouseFilterEnum.Ignore;
            var pp = GetParent() as Control;
            if (pp == null) return;           // Scene weg (Spiel zu Ende)
            pp.AddChild(_ghostColumn);
            _ghostColumn.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterLeft); // links, vertikal mittig
            _ghostColumn.OffsetLeft = 10; _ghostColumn.OffsetRight = 240;
            _ghostColumn.OffsetTop = -330; _ghostColumn.OffsetBottom = 330;
        }
        if (room.TryGetValue("players", out var pv))
        {
            foreach (Variant pvEntry in pv.AsGodotArray())
            {
                // Slots go to players in the server's list order; once six boards exist, later
                // players never get one.
                if (_ghosts.Count >= MaxGhosts) break;
                var p = pvEntry.AsGodotDictionary();
                string whoIs = ((Variant)p["voter"]).AsString();
                // Skips the local player and entries without a voter id, which could not be
                // matched to event batches.
                if (whoIs == myVid || whoIs == "") continue;
                if (_ghosts.ContainsKey(whoIs)) continue;
                var g = new LiveOpponentView();
                _ghostColumn.AddChild(g);
                // Every board starts from the shared challenge seed, so it can replay the
                // opponent's moves from the ops alone.
                g.Setup(GameManager.GlobalChallengeSeed, 10, ((Variant)p["name"]).AsString());
                _ghosts[whoIs] = g;
                RescaleGhosts();
            }
        }
        // Events are grouped by voter id; each batch carries a start index "from" and a list of op
        // strings, and batches for players without a board are dropped.
        if (!full.TryGetValue("events", out var evVArg) || evVArg.VariantType != Variant.Type.Dictionary) return;
        var events = evVArg.AsGodotDictionary();
        foreach (var k in events)
        {
            if (!_ghosts.TryGetValue(k.Key.AsString(), out var g) || !GodotObject.IsInstanceValid(g)) continue;
            foreach (Variant bvar in k.Value.AsGodotArray())
            {
                var b = bvar.AsGodotDictionary();
                int from = (int)((Variant)b["from"]).AsDouble();
                var ops = ((Variant)b["ops"]).AsGodotArray();
                var strs = new string[ops.Count];
                for (int i = 0; i < ops.Count; i++) strs[i] = ops[i].AsString();
                g.Feed(from, strs);
            }
        }
    }

    /// <summary>
    /// Gleicht die Kachelgröße aller Gegnerfelder an deren aktuelle Anzahl an.
    /// </summary>
    private void RescaleGhosts()
    {
        // Spalte reicht von OffsetTop -330 bis OffsetBottom +330.
        const float columnHeight = 660;
        // 230 matches the column width from offset 10 to 240; the cell size is recomputed each
        // time a board is added, so all boards shrink together.
        float cell = LiveOpponentView.CellForCount(_ghosts.Count, columnHeight, 230f, 22f);
        foreach (var g in _ghosts.Values)
            if (GodotObject.IsInstanceValid(g)) g.SetCellSize(cell);
    }

    /// <summary>
    /// The ghost column belongs to the parent and would outlive this panel unless it is freed here.
    /// </summary>
    public override void _ExitTree()
    {
        // Gegner-Spalte hängt am Parent, nicht an diesem Panel — mit entfernen.
        if (_ghostColumn != null && GodotObject.IsInstanceValid(_ghostColumn)) _ghostColumn.QueueFree();
    }

    private void UpdateRows(Dictionary room)
    {
        if (_rows == null || !GodotObject.IsInstanceValid(_rows)) return;
        // QueueFree is deferred, so the old rows are still children until the end of the frame
        // while the new ones are already added.
        foreach (var c in _rows.GetChildren()) c.QueueFree();
        if (!room.TryGetValue("players", out var pv)) return;
        string myVid = CommunityGoalManager.Instance?.VoterId ?? "";
        // The rank is the position in the server's list, so the ranking trusts the server's sort
        // order.
        int rank = 0;
        foreach (Variant ppEntry in pv.AsGodotArray())
        {
            rank++;
            if (rank > 10) break;
            var p = ppEntry.AsGodotDictionary();
            string nm = p["name"].AsString();
            string pst = p["pstate"].AsString();
            // Marks dead, done and left players with a symbol; "playing" and unknown states show
            // no symbol.
            string tag = pst == "dead" ? " ✝" : pst == "done" ? " ✔" : pst == "left" ? " ↯" : "";
            // With no CommunityGoalManager myVid is "", so only a player with an empty voter id
            // would be highlighted.
            bool me = p["voter"].AsString() == myVid;
            var hb = new HBoxContainer();
            hb.AddThemeConstantOverride("separation", 6);
            var ln = new Label { Text = $"{rank}. {nm}{tag}", ClipText = true,
                                 SizeFlagsHorizontal = SizeFlags.ExpandFill };
            ln.AddThemeFontSizeOverride("font_size", 12);
            var ls = new Label { Text = p["score"].AsInt64().ToString("N0"),
                                 HorizontalAlignment = HorizontalAlignment.Right };
            ls.AddThemeFontSizeOverride("font_size", 12);
            ls.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.6f));
            if (me)
            {
                ln.AddThemeColorOverride("font_color", new Color(1.0f, 0.9f, 0.5f));
                ls.AddThemeColorOverride("font_color", new Color(1.0f, 0.9f, 0.5f));
            }
            hb.AddChild(ln);
            hb.AddChild(ls);
            _rows.AddChild(hb);
        }
    }

    private void ShowEndOverlay(Dictionary room)
    {
        // Guards against a second overlay; only hiding the panel with the close button does not
        // reset it.
        if (_endOverlay != null) return;
        var pnl = new PanelContainer { Theme = MenuTheme.Get() };
        pnl.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        pnl.OffsetLeft = -240; pnl.OffsetRight = 240; pnl.OffsetTop = -190; pnl.OffsetBottom = 190;
        _endOverlay = pnl;
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        pnl.AddChild(col);
        var head = new Label { Text = Tr("Raum-Ergebnis"), HorizontalAlignment = HorizontalAlignment.Center };
        head.AddThemeFontSizeOverride("font_size", 24);
        head.AddThemeColorOverride("font_color", new Color(1.00f, 0.84f, 0.42f));
        col.AddChild(head);
        string myVid = CommunityGoalManager.Instance?.VoterId ?? "";
        long pool = 0;
        string winnerName = "";
        string winnerVid = room.TryGetValue("winner_voter", out var wvv) ? wvv.AsString() : "";
        int rank = 0;
        if (room.TryGetValue("players", out var plv))
            foreach (Variant ppEntry in plv.AsGodotArray())
            {
                rank++;
                var p = ppEntry.AsGodotDictionary();
                // The pool adds up the lines of every player, e.g. 40 + 25 + 10 gives 75 lines
                // credited to the winner.
                pool += p["lines"].AsInt64();
                // The winner's name is looked up from winner_voter; if no player matches, the name
                // stays empty.
                if (p["voter"].AsString() == winnerVid) winnerName = p["name"].AsString();
                var l = new Label
                {
                    Text = string.Format(Tr("{0}. {1} — {2:N0} Punkte · {3} Linien"),
                        rank, p["name"].AsString(), p["score"].AsInt64(), p["lines"].AsInt64()),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // The first list entry gets a larger font, on the assumption that the server lists
                // the winner first.
                l.AddThemeFontSizeOverride("font_size", rank == 1 ? 17 : 14);
                if (p["voter"].AsString() == myVid) l.AddThemeColorOverride("font_color", new Color(1.0f, 0.9f, 0.5f));
                col.AddChild(l);
            }
        var who = new Label
        {
            Text = string.Format(Tr("Sieger: {0} — bekommt {1:N0} Linien fürs Community-Ziel gutgeschrieben"),
                winnerName, pool),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(440, 0),
        };
        who.AddThemeFontSizeOverride("font_size", 13);
        col.AddChild(who);
        var close = new Button { Text = Tr("Schließen"), CustomMinimumSize = new Vector2(160, 40) };
        var row = new CenterContainer();
        row.AddChild(close);
        col.AddChild(row);
        // Closing only hides the overlay; it stays in the tree and is not built again.
        close.Pressed += () => pnl.Visible = false;
        GetParent<Control>()?.AddChild(pnl);
    }
}
