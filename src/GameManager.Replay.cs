using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// GameManager: Haken für ReplayPlayerV2 und das Live-Gegnerfeld (Uhr, erzwungene Züge) und
/// das Nachspielen eines Wiedereinstiegs.
/// </summary>
public partial class GameManager
{
    private bool _restoring;

    /// <summary>Spieluhr aus der Aufnahme-Uhr (Wiedergabe); Takt-Uhr läuft mit.</summary>
    public void ReplaySetTime(float seconds)
    {
        if (CurrentState != GameState.Playing) return;
        float dt = seconds - GameTime;
        GameTime = seconds;
        if (dt > 0f) TrackMaxSpeed(dt);
        AdvanceClockTo((long)Math.Round(seconds * 1000.0));
        if (IsSprintMode) SprintTimeRemaining = Mathf.Max(0f, SprintTimeLimit - GameTime);
    }

    /// <summary>Verifikation: Drop-Punkte aus der Aufnahme (Soft +1, Hard +2 je Zeile).</summary>
    public void ReplayAddScore(int points)
    {
        Score += points;
        EmitSignal(SignalName.ScoreChanged, Score);
    }

    /// <summary>Live-Wiedergabe: Punktestand der Aufnahme übernehmen.</summary>
    public void ReplaySyncScore(int score)
    {
        if (Score == score) return;
        Score = score;
        EmitSignal(SignalName.ScoreChanged, Score);
    }

    /// <summary>Lock-Timing des nächsten Locks, wie es live gemessen wurde (Stille / Gleichklang).</summary>
    public void ReplaySetLockTiming(bool slow, bool sidePair)
    {
        _replayTiming = (slow, sidePair);
    }

    public void ReplayForceMiddleLine(int middleLine)
    {
        Board?.ApplyRecordedMiddleLine(middleLine);
    }

    /// <summary>
    /// Rastet den aktiven Stein einer Seite so ein, wie aufgenommen: Spalte, Rotation, Abstand
    /// zur Mittellinie (vor dem Schub) und Typ. false = harter Desync (LastReplayError sagt warum).
    /// </summary>
    public bool ReplayForceLock(bool isTop, int column, int rotation, int lineDistance, int type)
    {
        if (CurrentState != GameState.Playing) return true;
        var piece = isTop ? TopTetromino : BottomTetromino;
        if (piece == null || Board == null) { LastReplayError = Tr("kein aktiver Stein"); return false; }
        if ((int)piece.Type != type)
        {
            LastReplayError = string.Format(Tr("falscher Stein ({0} statt {1})"), piece.Type, (TetrominoType)Mathf.Clamp(type, 0, 6));
            return false;
        }
        var test = piece.Clone();
        test.Rotation = ((rotation % 4) + 4) % 4;
        test.UpdateShape();
        test.Position = new Vector2I(column, Board.MiddleLine - lineDistance);
        bool movable = isTop ? Board.CanPlaceInTopArea(test, test.Position) : Board.CanPlaceInBottomArea(test, test.Position);
        var inward = isTop ? Vector2I.Down : Vector2I.Up;
        bool resting = !(isTop ? Board.CanPlaceInTopArea(test, test.Position + inward) : Board.CanPlaceInBottomArea(test, test.Position + inward));
        if (!movable || !resting)
        {
            LastReplayError = !movable ? Tr("Lage nicht erreichbar") : Tr("Stein schwebt");
            return false;
        }
        // Wurde der Stein bis hierher noch bewegt (Hard Drop), zählt die letzte Drehung nicht mehr
        if (test.Position != piece.Position || test.Rotation != piece.Rotation)
        {
            if (isTop) _lastRotateTop = false; else _lastRotateBottom = false;
        }
        piece.Rotation = test.Rotation;
        piece.UpdateShape();
        piece.Position = test.Position;
        CommitLock(isTop);
        return true;
    }

    /// <summary>Wiedergabe beendet (ReplayPlayerV2.Stop).</summary>
    public void StopReplayPlayback()
    {
        if (!IsReplayPlayback) return;
        IsReplayPlayback = false;
        CurrentState = GameState.Menu;
    }

    /// <summary>
    /// Wiedereinstieg ins Live-Match: die eigenen Züge vom Server still nachspielen, dann die
    /// Aufnahme damit füllen und ihre Uhr dort verankern.
    /// </summary>
    private void RestorePendingLines()
    {
        var lines = PendingRestoreLines;
        PendingRestoreLines = null;
        PendingRestoreTotal = 0;
        var ops = new List<(long t, string code, int[] n)>();
        foreach (var line in lines)
        {
            var p = line.Split(';');
            if (p.Length < 2 || !long.TryParse(p[0], out long t)) continue;
            var n = new int[p.Length - 2];
            bool ok = true;
            for (int i = 0; i < n.Length; i++) if (!int.TryParse(p[i + 2], out n[i])) { ok = false; break; }
            if (ok) ops.Add((t, p[1], n));
        }
        _restoring = true;
        Board.ExternalShiftControl = true;
        long lastMs = 0;
        for (int i = 0; i < ops.Count && CurrentState == GameState.Playing; i++)
        {
            var (t, code, n) = ops[i];
            lastMs = t;
            ReplaySetTime(t / 1000f);
            switch (code)
            {
                case "mt": if (n.Length >= 2) MoveTopTetromino(new Vector2I(n[0], n[1])); break;
                case "mb": if (n.Length >= 2) MoveBottomTetromino(new Vector2I(n[0], n[1])); break;
                case "rt": if (n.Length >= 1) RotateTopTetromino(n[0] == 1); break;
                case "rb": if (n.Length >= 1) RotateBottomTetromino(n[0] == 1); break;
                case "st": case "sb": ReplayAddScore(1); break;
                case "ht": case "hb": if (n.Length >= 1) ReplayAddScore(n[0] * 2); break;
                case "sw": ReplayForceSwap(); break;
                case "ra": ReplayForceAreaRotate(); break;
                case "ml": if (n.Length >= 1) ReplayForceMiddleLine(n[0]); break;
                case "lk":
                    if (n.Length < 5) break;
                    if (n.Length >= 6) ReplaySetLockTiming((n[5] & 1) != 0, (n[5] & 2) != 0);
                    int dist = n[3];
                    if (i + 1 < ops.Count && ops[i + 1].code == "ml" && ops[i + 1].n.Length >= 1)
                    {
                        dist -= ops[i + 1].n[0] - Board.MiddleLine;
                        Board.PendingRecordedLine = ops[i + 1].n[0];
                        i++;
                    }
                    ReplayForceLock(n[0] == 1, n[1], n[2], dist, n[4]);
                    break;
            }
        }
        Board.ExternalShiftControl = false;
        Board.PendingRecordedLine = -1;
        _restoring = false;
        ReplayRecorderV2.RestoreFrom(lines, lastMs);
        _recordStartTicks = Time.GetTicksMsec() - (ulong)Math.Max(0L, lastMs);
        GameTime = lastMs / 1000f;
        GD.Print($"🔁 Wiedereinstieg: {ops.Count} Züge nachgespielt — Score {Score}, Linien {Lines}");
    }

    /// <summary>Versus: Müllreihen auf einer Seite einschieben.</summary>
    public void ReceiveGarbage(int side, int rows, int gaps)
    {
        if (Board == null || CurrentState != GameState.Playing) return;
        Board.InsertGarbageRows(side, rows, gaps);
        int overflow = Board.OverflowSide();
        if (overflow != 0) HandleOverflow(overflow);
    }
}
