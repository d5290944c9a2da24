using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Echtzeit-Live-Feld des Gegners — ein lautloses Puppet spielt die gestreamten Ops so
/// live ab wie der Gegner spielt. Die Ops tragen die Zeitpunkte aus dem Wettlauf. Der
/// Anzeige-Takt = letzter vollständig erhaltener Zeitpunkt minus einem kleinen konstanten
/// Puffer, der nur die Funk-Schwankung glättet (1,5 s). Kommt ein Zeitpunkt nicht, bleibt die
/// Vorschau stehen — echte Position schlägt Vorschau, Desyncs frieren das Feld ein.
/// Verbindungspause (Stream-Gap) friert das Feld genauso ein, bis wieder ein Zeitpunkt da ist.
/// Kopfzeilen mit Titel, Score-Zeile und Status-Zeile.
/// </summary>
public partial class LiveOpponentView : Control
{
    /// <summary>Nächste noch nicht empfangene Op-Zeile des Gegners (Player-Seite).</summary>
    public int NextExpectedIdx { get; private set; }

    private readonly List<(long ms, string op, int[] a)> _queue = new();
    private GameManager _puppet;
    private int _applied;
    const double BufferMs = 1500;           // nur Funk-Schwankung glätten — kein Warteraum mehr

    // Geister-Modus (Insel-Challenge): deterministisches Zurückspielen des gesicherten Stromes
    private double _ghostClockMs = -1;      // < 0 = noch nicht gestartet
    private bool _ghostMode;
    private long _lastLkMs = -1;
    private int _lastLkSide;

    private bool _desynced;
    private string _title = "";
    public float Cell = 6f;
    private string _scoreLine = "", _statusLine = "";
    private Color _scoreColor = new(1f, 0.84f, 0.42f);
    const float HeaderH = 22f;
    /// <summary>
    /// The header grows by 19 px for the score line and 14 px for the status line. These match the
    /// line offsets used in _Draw.
    /// </summary>
    private float HeaderHNow => HeaderH + (_scoreLine != "" ? 19f : 0f) + (_statusLine != "" ? 14f : 0f);

    int _gapRounds;
    double _redrawAccum;                       // redet-throttle für nicht applizierende Frames

    public void SetInfo(string scoreLine, string statusLine, Color scoreColor)
    {
        _scoreLine = scoreLine ?? "";
        _statusLine = statusLine ?? "";
        _scoreColor = scoreColor;
        SetCellSize(Cell);     // Header & Mindestgröße neu
    }

    public void SetTitle(string title)
    {
        // An empty title is ignored so the existing title is kept.
        if (title == "" || title == _title) return;
        _title = title;
        QueueRedraw();
    }

    public void SetCellSize(float cell)
    {
        Cell = Mathf.Max(2f, cell);
        // The board is 13 columns by 34 rows, with 10 px horizontal and 8 px vertical padding.
        CustomMinimumSize = new Vector2(GameBoard.BOARD_WIDTH * Cell + 10, HeaderHNow + GameBoard.BOARD_HEIGHT * Cell + 8);
        Size = CustomMinimumSize;
        QueueRedraw();
    }

    /// <summary>Zellgröße so wählen, dass perSide Felder der Zone einspaltig in den Platz passen; ≥ 2 px.</summary>
    public static float CellForCount(int perSide, float availableHeight, float availableWidth, float headerH)
    {
        perSide = Mathf.Max(1, perSide);
        // Each view needs its header plus 34 rows plus 16 px of margin. For example, 600 px for 2
        // views with a 22 px header gives (300 − 22 − 16) / 34 ≈ 7.7 px per cell.
        float byHeight = (availableHeight / perSide - headerH - 16f) / 34f;   // 8 px Luft pro Feld
        float byWidth = (availableWidth - 10f) / 13f;
        // The cell size is clamped to 2..24 px even when neither the height nor the width allows
        // 2.
        return Mathf.Clamp(Mathf.Min(byHeight, byWidth), 2f, 24f);
    }

    public void Setup(int seed, int rules, string opponentName)
    {
        _title = "⚡ " + opponentName;
        _puppet = new GameManager();
        _puppet.Name = "LiveOpponentPuppet";
        _puppet.MuteOwnSfx = true;                   // still: Puppet macht keinen Lärm
        _puppet.IsPuppet = true;                     // der Gegner-SIEG im Puppet feiert nicht den Chip
        AddChild(_puppet);
        _puppet.StartGame(GameMode.Challenge, seed, rules);
        if (_puppet.Board != null)
            _puppet.Board.ExternalShiftControl = true;   // gleicher Zug wie for-both
        // When Setup runs from SetupGhost the queue is already filled, so the puppet starts
        // running right away.
        if (_queue.Count == 0) _puppet.ProcessMode = ProcessModeEnum.Disabled;  // bis Ops kommen
        CustomMinimumSize = new Vector2(GameBoard.BOARD_WIDTH * Cell + 10, HeaderH + GameBoard.BOARD_HEIGHT * Cell + 8);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Geister-Modus (Insel-Challenge): spielt einen gesicherten Stream AUTONOM ab — Seed und
    /// Regeln kommen aus dem Replay-Text, die Zeit ist die Spuluhr des Geister-Laufs (kein
    /// Auto-Ausgleich, kein Puffer-Takt-Ausgleich): identischer Replay + identische Uhr ⇒
    /// identischer Verlauf (Replay-Garantie), unabhängig vom Gegner — nur das KI-Timing
    /// ist echt. Gleiche bytes ⇒ gleiche Vorschau; Seed-Abweichung → false.
    /// </summary>
    public bool SetupGhost(string replayText, string opponentName)
    {
        _ghostMode = true;
        int seed = GameManager.GlobalChallengeSeed;
        // This default rules value is used when the replay header has no "rules" key.
        int rules = 10;
        var splits = replayText.Split('\n');
        foreach (var raw in splits)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("hash=")) continue;
            if (line.StartsWith("{"))
            {
                var jsonVar = Json.ParseString(line);
                if (jsonVar.VariantType == Variant.Type.Dictionary)
                {
                    var dict = jsonVar.AsGodotDictionary();
                    // JSON numbers are parsed as doubles, so they are converted to int here.
                    if (dict.TryGetValue("seed", out var v)) seed = (int)v.AsDouble();
                    if (dict.TryGetValue("rules", out var r)) rules = (int)r.AsDouble();
                }
            }
            else
            {
                var p = line.Split(';');
                if (p.Length < 2) continue;
                if (long.TryParse(p[0], out long ms))
                {
                    // Field 0 is the timestamp and field 1 the op code. The rest are integer
                    // arguments, and one bad argument drops the whole line.
                    int[] a = new int[p.Length - 2];
                    bool ok = true;
                    for (int k = 0; k < a.Length; k++)
                        if (!int.TryParse(p[k + 2], out a[k])) { ok = false; break; }
                    if (ok) _queue.Add((ms, p[1], a));
                }
            }
        }
        if (_queue.Count == 0) return false;
        // A replay recorded for a different seed would diverge right away, so playback is refused.
        if (seed != GameManager.GlobalChallengeSeed) return false;   // falscher Geist → Wiedergabe nicht starten
        Setup(seed, rules, opponentName);
        _title = "👻 " + opponentName;
        return true;
    }

    /// <summary>Geister-Uhr exakt auf die gestoppte Geisterlaufzeit setzen — spätere Ops
    /// laufen dann NICHT zu früh hinein; was bis zur Terminalzeit nicht kam, ist Verband.</summary>
    public void SetGhostTime(float seconds)
    {
        // This only takes effect in ghost mode; otherwise the clock is set from the stream
        // timestamps in _Process.
        if (_ghostMode) _ghostClockMs = seconds * 1000.0;
    }

    /// <summary>Ops ab Rundenindex from empfangen (ohne Lücke anfügen; von from an dedupliziert).</summary>
    public void Feed(int from, string[] lines)
    {
        if (_queue.Count == 0 && lines.Length > 0 && _puppet != null && GodotObject.IsInstanceValid(_puppet)
            && _puppet.ProcessMode == ProcessModeEnum.Disabled)
        {
            // The puppet stays disabled from Setup until the first ops arrive, so its game clock
            // does not run ahead of the opponent's first timestamp.
            _puppet.ProcessMode = ProcessModeEnum.Inherit;   // erste Ops da — Puppet startet jetzt sauber am 1.-Lock-Zeitpunkt
            GD.Print($"⚡ Live-Gegnerfeld: erste {lines.Length} Ops empfangen (ab #{from}) — Puppet läuft");
        }
        // Stream-Gap ab 3 Aufrufen: auf die gemeldete Wegmarke vorspringen, statt ewig vereist
        // zu bleiben — das Gap beendet die dauerhafte Vereisung.
        if (lines.Length > 0 && from > NextExpectedIdx)
        {
            _gapRounds++;
            // A gap is accepted only after three calls that start ahead of the expected index.
            // Then the missing rows are given up and the stream continues from the reported index.
            if (_gapRounds >= 3)
            {
                GD.Print($"⚡ Live-Gegnerfeld: Strom-Lücke {NextExpectedIdx}→{from} — springe vor");
                NextExpectedIdx = from;
                _gapRounds = 0;
            }
        }
        for (int k = 0; k < lines.Length; k++)
        {
            int idx = from + k;
            // Indices below NextExpectedIdx were already taken, so an overlapping resend is
            // skipped without any side effect.
            if (idx < NextExpectedIdx) continue;                 // Duplikat
            // Stops at the first index past the expected one. The rest of this batch is dropped
            // and must be sent again after the gap closes.
            if (idx > NextExpectedIdx) break;                    // Lücke — nichts mehr anfügen
            // The index advances even for malformed lines, so a bad line counts as received and
            // never blocks the stream.
            NextExpectedIdx++;
            _gapRounds = 0;
            var p = lines[k].Split(';');
            if (p.Length < 2) continue;
            if (long.TryParse(p[0], out long ms))
            {
                int[] a = new int[p.Length - 2];
                bool ok = true;
                for (int i = 0; i < a.Length; i++) if (!int.TryParse(p[i + 2], out a[i])) { ok = false; break; }
                if (ok) _queue.Add((ms, p[1], a));
            }
        }
        // Queue bleibt zeitgeordnet (Einfüge-Sort nicht nötig: Ops der Gegner-Strom-Reihenfolge kommen in ms-Folge)
    }

    public override void _Process(double delta)
    {
        if (_puppet == null || !GodotObject.IsInstanceValid(_puppet)) return;
        if (_desynced) return;                          // eingefrorene Vorschau — kein Nachspielen
        if (_queue.Count == 0) return;
        
        if (!_ghostMode)
        {
            // Unabhängiger Zeitstempel-Takt: display = letzter vollständig empfangener Zeitpunkt − Funk-Puffer.
            if (_ghostClockMs < 0)
                _ghostClockMs = Math.Max(0, (_queue.Count <= 50 ? _queue[0].ms : _queue[^1].ms) - BufferMs);
            _ghostClockMs += delta * 1000.0;
            // Stream-Gap (Funk überschlafen): ≥ 3 s Vorsprung zur nächsten Op — Vereisung statt Blitzfolge;
            // echte, genau gepufferte Lags werden nie angefasst
            if (_applied < _queue.Count && _queue[_applied].ms - _ghostClockMs > 3000)
                _ghostClockMs = _queue[_applied].ms - 200;
            // An den letzten empfangenen Zeitpunkt gepresst: der Puppet hält dort (vereist)
            // bis der nächste Zeitpunkt des Gegners kommt — kein Zeitraffer mehr.
            bool frozen = _ghostClockMs >= _queue[^1].ms;
            // The clock is held at the newest received timestamp. The puppet pauses there until
            // more ops extend the queue.
            if (frozen) _ghostClockMs = _queue[^1].ms;
            // Immer erst den Puppet-Modus setzen, DANACH applizieren.
            var wantedMode = frozen ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
            // The mode is set before the ops are applied, so a frozen puppet never advances its
            // own timers past the newest received op.
            if (_puppet.ProcessMode != wantedMode) _puppet.ProcessMode = wantedMode;
        }
        _puppet.ReplaySetTime((float)(Math.Max(0, _ghostClockMs) / 1000.0));
        bool applied = false;
        // Applies every queued op whose timestamp has been reached, in queue order. The first
        // rejected op sets _desynced, so no later frame replays anything and the board stays on
        // the last good state.
        while (_applied < _queue.Count && _queue[_applied].ms <= (long)_ghostClockMs)
        {
            var (ms, op, a) = _queue[_applied];
            _applied++;
            applied = true;
            if (!ApplyOp(ms, op, a))
            {
                _desynced = true;
                GD.Print("⚡ Live-Gegnerfeld: Desync, Vorschau eingefroren");
                break;
            }
        }
        // Redet-Rate: volles Nachzeichnen bei applizierenden Frames; sonst gedrosselt,
        // solange noch Ops ausstehen oder der Puppet läuft.
        bool liveTick = (_applied < _queue.Count) || (_puppet.ProcessMode != ProcessModeEnum.Disabled && _puppet.CurrentState == GameState.Playing);
        _redrawAccum += delta;
        if (applied || (liveTick && _redrawAccum >= 0.08)) { _redrawAccum = 0; QueueRedraw(); }
    }

    bool ApplyOp(long ms, string op, int[] a)
    {
        // Nachlaufende Ops eines bereits beendeten Puppets sind inert.
        if (_puppet.CurrentState != GameState.Playing)
            return true;
        int need = op switch
        {
            "mt" or "mb" => 2,
            "rt" or "rb" or "ml" => 1,
            "lk" => 5,
            _ => 0,
        };
        // Ops with too few arguments return false, which freezes the view just like a mismatch.
        if (a.Length < need) return false;                // unvollständige Op — wie Desync behandeln
        switch (op)
        {
            case "mt": _puppet.MoveTopTetromino(new Vector2I(a[0], a[1])); break;
            case "mb": _puppet.MoveBottomTetromino(new Vector2I(a[0], a[1])); break;
            case "rt": _puppet.RotateTopTetromino(a[0] == 1); break;
            case "rb": _puppet.RotateBottomTetromino(a[0] == 1); break;
            case "ht": _puppet.HardDropTop(); break;
            case "hb": _puppet.HardDropBottom(); break;
            case "sw": _puppet.ReplayForceSwap(); break;
            case "ra": _puppet.ReplayForceAreaRotate(); break;
            case "lk":
                {
                    // zum Lock-Zeitpunkt das echte Lock-Timing aus dem Abstand zum
                    // vorigen Lock ableiten (langsamer Zug bzw. Lock-Paar beider Seiten).
                    long gapMs = _lastLkMs >= 0 ? ms - _lastLkMs : ms;
                    bool slowReal = gapMs >= 4000;
                    // A lock is paired when the previous lock came from the other side within 1.5
                    // s. A paired lock resets _lastLkSide to 0, so a third lock can never join
                    // that pair.
                    bool lkPair = _lastLkSide != 0 && a[0] != _lastLkSide && gapMs <= 1500;
                    _puppet.ReplaySetLockTiming(slowReal, lkPair);
                    _lastLkSide = lkPair ? 0 : a[0];
                    _lastLkMs = ms;
                    int extra = a[3];
                    // ml;<middleLine> geht unmittelbar voraus: ML zuerst anziehen, dann lock
                    // mit um die Verschiebung korrigiertem extra Drop.
                    if (_applied < _queue.Count && _queue[_applied].op == "ml" && _queue[_applied].a.Length >= 1 && _puppet.Board != null)
                    {
                        int newM = _queue[_applied].a[0];
                        // The recorded extra drop was measured against the middle line after the
                        // shift, so it is reduced by the shift. For example, extra 4 with the line
                        // moving from 16 to 18 becomes 2.
                        extra -= newM - _puppet.Board.MiddleLine;
                        _puppet.Board.PendingRecordedLine = newM;   // ML-für-ML gescriptet (Chip-neutral)
                        // Consumes the "ml" op here so the main loop does not apply the same
                        // middle-line change a second time.
                        _applied++;
                    }
                    return _puppet.ReplayForceLock(a[0] == 1, a[1], a[2], extra, a[4]);
                }
            case "ml": _puppet.ReplayForceMiddleLine(a[0]); break;
            // cl;…;score: Score des Gegners in den Puppet übernehmen
            case "cl":
                // The score is taken only when the "cl" op has at least three arguments.
                if (a.Length >= 3) _puppet.ReplaySyncScore(a[2]);
                break;
        }
        return true;
    }

    public override void _Draw()
    {
        float zoneW = GameBoard.BOARD_WIDTH * Cell, bodyH = GameBoard.BOARD_HEIGHT * Cell;
        float headerHeight = HeaderHNow;
        var bg = new Rect2(0, 0, zoneW + 10, headerHeight + bodyH + 8);
        DrawRect(bg, new Color(0.04f, 0.06f, 0.11f, 0.92f));
        DrawRect(bg, new Color(1f, 0.84f, 0.42f, 0.35f), false, 1f);
        var font = GetThemeDefaultFont();
        DrawString(font, new Vector2(6, 15), _title, HorizontalAlignment.Left, -1, 12, new Color(1f, 0.84f, 0.42f));
        float textY = 15f;
        if (_scoreLine != "") { textY += 19f; DrawString(font, new Vector2(6, textY), _scoreLine, HorizontalAlignment.Left, -1, 14, _scoreColor); }
        if (_statusLine != "") { textY += 14f; DrawString(font, new Vector2(6, textY), _statusLine, HorizontalAlignment.Left, -1, 10, new Color(0.62f, 0.68f, 0.8f)); }
        if (_puppet == null || !GodotObject.IsInstanceValid(_puppet) || _puppet.Board == null) return;
        var b = _puppet.Board;
        float ox = 5, oy = headerHeight;
        // The boundary is drawn below the middle-line row, so that row counts as part of the top
        // zone, just as y <= MiddleLine does when coloring cells.
        float boundaryY = oy + (b.MiddleLine + 1) * Cell;
        DrawRect(new Rect2(ox, oy, zoneW, boundaryY - oy), new Color(0.2f, 0.4f, 0.7f, 0.06f));
        DrawRect(new Rect2(ox, boundaryY, zoneW, oy + bodyH - boundaryY), new Color(0.8f, 0.5f, 0.2f, 0.06f));
        for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                if (b.GetCellValue(x, y) == 0) continue;
                DrawRect(new Rect2(ox + x * Cell, oy + y * Cell, Cell - 1, Cell - 1),
                    y <= b.MiddleLine ? ZoneTop : ZoneBottom);
            }
        DrawActive(_puppet.TopTetromino, ox, oy, b.MiddleLine);
        DrawActive(_puppet.BottomTetromino, ox, oy, b.MiddleLine);
        DrawLine(new Vector2(ox, boundaryY), new Vector2(ox + zoneW, boundaryY), new Color(1f, 0.84f, 0.42f, 0.9f), 2f);
        if (_desynced) DrawString(font, new Vector2(6, oy + bodyH - 4), Tr("Vorschau pausiert"), HorizontalAlignment.Left, -1, 10, new Color(0.95f, 0.62f, 0.28f));
        else if (_puppet.CurrentState != GameState.Playing) DrawString(font, new Vector2(6, oy + bodyH - 4), Tr("🏁"), HorizontalAlignment.Left, -1, 12, new Color(1f, 0.84f, 0.42f));
    }

    void DrawActive(Tetromino piece, float ox, float oy, int middleLine)
    {
        if (piece == null) return;
        foreach (var c in piece.GetOccupiedCells())
        {
            // Piece cells outside the 13×34 grid are skipped, so pieces that are still spawning do
            // not draw into the header.
            if (c.Y < 0 || c.Y >= 34 || c.X < 0 || c.X >= 13) continue;
            var col = (c.Y <= middleLine ? ZoneTop : ZoneBottom).Lightened(0.3f);
            DrawRect(new Rect2(ox + c.X * Cell, oy + c.Y * Cell, Cell - 1, Cell - 1), col);
        }
    }

    static readonly Color ZoneTop = new(0.45f, 0.68f, 0.9f), ZoneBottom = new(0.9f, 0.6f, 0.28f);

    public override void _ExitTree()
    {
        // The puppet is a child node created here, and this view frees it.
        if (_puppet != null && GodotObject.IsInstanceValid(_puppet)) _puppet.QueueFree();
        _puppet = null;
    }
}
