/*
 * Manages the piece supply and everything one active piece on each side (top and bottom) goes
 * through: moving, rotating, soft and hard drops, the side swap, locking, and scoring the lines it
 * clears. Pieces come from seeded seven-piece bags, in one shared queue or in one queue per side,
 * and SpawnPiece places the next one at its side's spawn point. Each input checks for the Playing
 * state, an active piece and a Board, asks the Board whether the target cells are free, records a
 * short op code through Rec, and plays a sound. A hard drop, or a soft drop that is blocked, ends
 * in CommitLock. CommitLock works out the timing flags, places the piece, scores any clears in
 * ScoreClear, handles overflow and spawns that side's next piece. During replay playback, scoring
 * and recording are mostly skipped, because the recorded lock events drive the locking.
 */
using Godot;
using DuoBlock2.Scripts;
using System;
using System.Collections.Generic;

/// <summary>
/// GameManager: Steinvorrat, Bewegen/Drehen/Fallen, Tausch, Einrasten und die Punkte je Clear.
/// </summary>
public partial class GameManager
{
    // EIN Steinvorrat für beide Seiten — außer bei getrennten Vorräten (Challenge-Regel)
    private readonly List<Tetromino> _queue = new List<Tetromino>();
    /// <summary>
    /// The bottom queue is only filled and used when _separateQueues is set; otherwise both sides
    /// draw from _queue.
    /// </summary>
    private readonly List<Tetromino> _queueBottom = new List<Tetromino>();
    /// <summary>
    /// The bottom generator is seeded with seed*31+7, so with seed 5 it gets 162. The two supplies
    /// differ but each can still be reproduced from the one seed.
    /// </summary>
    private System.Random _rng, _rngBottom;
    private const int PreviewDepth = 6;
    // Sonderformen: etwa jeder achte Stein kommt als Gold-Stein
    private const int SpecialChance = 8;

    /// <summary>
    /// Must run before pieces are drawn; until it does, _rng is null and GetNextPiecesPreview
    /// returns an empty array.
    /// </summary>
    private void ResetPieceSupply(int seed)
    {
        _queue.Clear();
        _queueBottom.Clear();
        _rng = new System.Random(seed);
        // unchecked lets a large seed wrap around instead of throwing in a checked context.
        _rngBottom = new System.Random(unchecked(seed * 31 + 7));
        FillQueue(_queue, _rng, PreviewDepth);
        if (_separateQueues) FillQueue(_queueBottom, _rngBottom, PreviewDepth);
    }

    /// <summary>7er-Beutel aus dem Seed: gleicher Seed, gleiche Steinfolge.</summary>
    private void FillQueue(List<Tetromino> queue, System.Random rng, int count)
    {
        // Adds whole bags of seven, so the queue can overshoot count by up to six. An empty queue
        // filled to 6 ends with 7 pieces, one of each type.
        while (queue.Count < count)
        {
            var bag = new List<int> { 0, 1, 2, 3, 4, 5, 6 };
            // Fisher–Yates shuffle: j is drawn from 0..i inclusive, so every ordering of the bag
            // is equally likely.
            for (int i = bag.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (bag[i], bag[j]) = (bag[j], bag[i]);
            }
            foreach (int t in bag)
            {
                // The one-in-SpecialChance roll draws from the same generator as the shuffle.
                // Turning _specialForms on or off therefore changes every later bag, even with the
                // same seed.
                bool special = _specialForms && rng.Next(SpecialChance) == 0;
                queue.Add(new Tetromino((TetrominoType)t, special));
            }
        }
    }

    private Tetromino TakeNext(bool isTop)
    {
        // With a shared queue, the two sides take turns drawing from the same sequence, in the
        // order their pieces lock.
        var queue = _separateQueues && !isTop ? _queueBottom : _queue;
        var rng = _separateQueues && !isTop ? _rngBottom : _rng;
        // Filling to PreviewDepth+1 before removing the front piece leaves at least PreviewDepth
        // pieces for the preview.
        FillQueue(queue, rng, PreviewDepth + 1);
        var piece = queue[0];
        queue.RemoveAt(0);
        return piece;
    }

    /// <summary>Die nächsten Steine des (gemeinsamen) Vorrats.</summary>
    public Tetromino[] GetNextPiecesPreview(int count)
    {
        if (_rng == null || count <= 0) return Array.Empty<Tetromino>();
        // The preview always reads the shared queue, even when the bottom side has its own.
        // Extending it here draws from the same generator TakeNext would use, so the order of
        // pieces does not change.
        FillQueue(_queue, _rng, count);
        return _queue.GetRange(0, count).ToArray();
    }

    private void SpawnPiece(bool isTop)
    {
        var piece = TakeNext(isTop);
        // Only the piece's position is set here; its rotation is whatever the piece was created
        // with.
        piece.Position = isTop ? TopSpawn : BottomSpawn;
        // A new piece starts without a pending rotation, which matters for Drehmoment, and with
        // its side's fall timer at zero.
        if (isTop) { TopTetromino = piece; _lastRotateTop = false; _fallTop = 0f; }
        else { BottomTetromino = piece; _lastRotateBottom = false; _fallBottom = 0f; }
        // There is one swap flag for both sides, so a spawn on either side allows the next swap.
        _swappedThisPiece = false;
        // Counts spawns on both sides; GetCurrentRoundNumber returns this count.
        _round++;
        EmitSignal(SignalName.PieceSpawned);
    }

    public void NoteInputSide(bool isTop)
    {
        // 1 means top and 2 means bottom, the same numbering CommitLock and HandleOverflow use for
        // sides.
        LastInputSide = isTop ? 1 : 2;
    }

    // ---------------------------------------------------------------------
    // Bewegen und Drehen
    // ---------------------------------------------------------------------

    /// <summary>Verschiebt den oberen Stein; false, wenn blockiert.</summary>
    public bool MoveTopTetromino(Vector2I direction) => MovePiece(true, direction);

    /// <summary>Verschiebt den unteren Stein; false, wenn blockiert.</summary>
    public bool MoveBottomTetromino(Vector2I direction) => MovePiece(false, direction);

    /// <summary>
    /// Returns false without changing anything if the target cells are not free; otherwise it
    /// commits the move and records it as "mt"/"mb" with the direction.
    /// </summary>
    private bool MovePiece(bool isTop, Vector2I direction)
    {
        var piece = isTop ? TopTetromino : BottomTetromino;
        if (CurrentState != GameState.Playing || piece == null || Board == null) return false;
        var target = piece.Position + direction;
        bool ok = isTop ? Board.CanPlaceInTopArea(piece, target) : Board.CanPlaceInBottomArea(piece, target);
        if (!ok) return false;
        piece.Position = target;
        // Jede Bewegung nach einer Drehung nimmt das Drehmoment wieder weg
        if (isTop) _lastRotateTop = false; else _lastRotateBottom = false;
        Rec(isTop ? "mt" : "mb", direction.X, direction.Y);
        // Only horizontal moves play a sound, so soft-drop steps are silent.
        if (direction.X != 0) PlaySfx("move");
        return true;
    }

    public bool RotateTopTetromino(bool clockwise) => RotatePiece(true, clockwise);
    public bool RotateBottomTetromino(bool clockwise) => RotatePiece(false, clockwise);

    /// <summary>
    /// Wall kicks and the fit check are left to DuoBlockRotation.TryDualRotate. On success this
    /// side's rotation flag is set, and CommitLock reads it for Drehmoment.
    /// </summary>
    private bool RotatePiece(bool isTop, bool clockwise)
    {
        var piece = isTop ? TopTetromino : BottomTetromino;
        if (CurrentState != GameState.Playing || piece == null || Board == null) return false;
        if (!DuoBlockRotation.TryDualRotate(piece, Board, clockwise, isTop)) return false;
        if (isTop) _lastRotateTop = true; else _lastRotateBottom = true;
        Rec(isTop ? "rt" : "rb", clockwise ? 1 : 0);
        PlaySfx("rotate");
        // Rotations count toward player data only in live play.
        if (!IsReplayPlayback) GameDataManager.Instance?.OnRotationUsed();
        return true;
    }

    // ---------------------------------------------------------------------
    // Soft / Hard Drop
    // ---------------------------------------------------------------------

    /// <summary>Ein Schritt Richtung Mittellinie (+1 Punkt); blockiert → der Stein rastet ein.</summary>
    public void SoftDropTop() => SoftDrop(true);
    public void SoftDropBottom() => SoftDrop(false);

    /// <summary>
    /// The top piece steps down and the bottom piece steps up, each toward the middle line.
    /// </summary>
    private void SoftDrop(bool isTop)
    {
        if (CurrentState != GameState.Playing) return;
        if (MovePiece(isTop, isTop ? Vector2I.Down : Vector2I.Up))
        {
            // During playback the step still moves the piece (and MovePiece still records it), but
            // the point comes from the recorded "st"/"sb" through ReplayAddScore.
            if (IsReplayPlayback) return;
            AddScore(1, isTop);
            Rec(isTop ? "st" : "sb");
            // Resetting the fall timer makes gravity wait a full interval after a manual step.
            if (isTop) _fallTop = 0f; else _fallBottom = 0f;
        }
        else if (!IsReplayPlayback)
        {
            // A blocked step locks the piece at once. During playback, locks come only from
            // recorded "lk" events.
            CommitLock(isTop);
        }
    }

    /// <summary>Sofort bis zum Aufsetzen (+2 je Zeile) und einrasten.</summary>
    public void HardDropTop() => HardDrop(true);
    public void HardDropBottom() => HardDrop(false);

    /// <summary>Beide Steine auf einmal setzen.</summary>
    public void HardDropBoth()
    {
        // The top side goes first. If its lock ends the game, the bottom HardDrop returns at its
        // state check. With a shared queue, the top side also takes the earlier piece.
        HardDrop(true);
        HardDrop(false);
    }

    private void HardDrop(bool isTop)
    {
        var piece = isTop ? TopTetromino : BottomTetromino;
        if (CurrentState != GameState.Playing || piece == null || Board == null) return;
        var dir = isTop ? Vector2I.Down : Vector2I.Up;
        int cells = 0;
        // Moves one cell at a time until the next cell is blocked. For example, 5 free cells give
        // cells = 5 and 10 points.
        while (isTop ? Board.CanPlaceInTopArea(piece, piece.Position + dir) : Board.CanPlaceInBottomArea(piece, piece.Position + dir))
        {
            piece.Position += dir;
            cells++;
        }
        // A hard drop that moved no cells keeps a preceding rotation, so the piece can still lock
        // as Drehmoment.
        if (cells > 0) { if (isTop) _lastRotateTop = false; else _lastRotateBottom = false; }
        // These points are added even during playback, before the early return below.
        AddScore(cells * 2, isTop);
        // Wiedergabe: fallen lassen und zählen — das folgende lk setzt den Stein
        if (IsReplayPlayback) return;
        // Recorded before CommitLock, so the "ht"/"hb" entry comes before the "lk" it leads to.
        Rec(isTop ? "ht" : "hb", cells);
        PlaySfx("harddrop");
        CommitLock(isTop);
    }

    /// <summary>
    /// Keeps Score equal to the sum of the two side totals, which feed UpdateGameProgress.
    /// </summary>
    private void AddScore(int points, bool isTop)
    {
        if (points == 0) return;
        Score += points;
        if (isTop) _topScore += points; else _bottomScore += points;
        EmitSignal(SignalName.ScoreChanged, Score);
    }

    // ---------------------------------------------------------------------
    // Tausch
    // ---------------------------------------------------------------------

    public bool CanSwapPieces()
    {
        // Runs the same checks as SwapCurrentPieces, but emits no failure signal.
        return CurrentState == GameState.Playing && _allowSwap && SwapCharges > 0 && !_swappedThisPiece
            && TopTetromino != null && BottomTetromino != null;
    }

    /// <summary>
    /// Seiten-Tausch: kostet eine Ladung (+1 je geklärter Linie, +1 bei Harmonie, max. 3) und ist
    /// höchstens einmal pro Stein erlaubt.
    /// </summary>
    public void SwapCurrentPieces()
    {
        if (CurrentState != GameState.Playing || TopTetromino == null || BottomTetromino == null) return;
        // The checks run in order and return before any charge is spent; each failure sends its
        // own translated message through SwapFailed.
        if (!_allowSwap) { EmitSignal(SignalName.SwapFailed, Tr("🔄 Tausch ist in diesem Spiel ausgeschaltet")); return; }
        if (SwapCharges <= 0) { EmitSignal(SignalName.SwapFailed, Tr("🔄 Keine Tausch-Ladung — kläre Linien zum Aufladen")); return; }
        if (_swappedThisPiece) { EmitSignal(SignalName.SwapFailed, Tr("🔄 Nur ein Tausch pro Stein")); return; }
        // The charge is spent and the per-piece flag set before DoSwap, so the swap cannot be
        // repeated until a new piece spawns.
        SwapCharges--;
        SwapUsedThisRun = true;
        _swappedThisPiece = true;
        DoSwap();
        Rec("sw");
        // Only the node named "GameManager" reports the swap to achievements, and only in live
        // play.
        if (!IsReplayPlayback && Name == "GameManager")
            GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager")?.TrackAreaSwap();
    }

    /// <summary>Touch (langes Drücken): die Spielfelder drehen — beide Steine wechseln die Seite.</summary>
    public void RotatePlayingAreas()
    {
        if (CurrentState != GameState.Playing || TopTetromino == null || BottomTetromino == null) return;
        // The area rotation costs no charge and has no per-piece limit. If there is no Settings
        // instance, it is allowed.
        if (!(Settings.Instance?.AllowAreaRotation ?? true)) return;
        DoSwap();
        Rec("ra");
    }

    /// <summary>
    /// Skips the allowance and charge checks so a recorded swap always plays back; the charge only
    /// drops if it is above zero, so it never goes negative.
    /// </summary>
    public void ReplayForceSwap()
    {
        if (CurrentState != GameState.Playing) return;
        _swappedThisPiece = true;
        if (SwapCharges > 0) SwapCharges--;
        SwapUsedThisRun = true;
        DoSwap();
    }

    public void ReplayForceAreaRotate()
    {
        if (CurrentState != GameState.Playing) return;
        // Unlike RotatePlayingAreas, this ignores the settings check, so recorded rotations play
        // back regardless of local settings.
        DoSwap();
    }

    /// <summary>Beide Steine wechseln die Seite und fallen frisch von den Enden ein.</summary>
    private void DoSwap()
    {
        // The pieces trade sides first; the loop then puts each one at its new side's spawn point.
        var oldTop = TopTetromino;
        TopTetromino = BottomTetromino;
        BottomTetromino = oldTop;
        foreach (var (piece, spawn) in new[] { (TopTetromino, TopSpawn), (BottomTetromino, BottomSpawn) })
        {
            if (piece == null) continue;
            // Rotation goes back to 0 and UpdateShape rebuilds the cells to match, so each piece
            // enters its new side in spawn orientation.
            piece.Rotation = 0;
            piece.UpdateShape();
            piece.Position = spawn;
        }
        // Both rotation flags and fall timers are cleared, so neither swapped piece can lock as
        // Drehmoment from a rotation made before the swap.
        _lastRotateTop = _lastRotateBottom = false;
        _fallTop = _fallBottom = 0f;
        PlaySfx("swap");
        // Sends the new positions and type indexes, with -1 for a side that has no piece.
        EmitSignal(SignalName.PiecesSwapped, TopTetromino?.Position ?? TopSpawn, BottomTetromino?.Position ?? BottomSpawn,
            TopTetromino != null ? (int)TopTetromino.Type : -1, BottomTetromino != null ? (int)BottomTetromino.Type : -1);
        DiscoveryManager.Trigger(this, "tausch");
    }

    /// <summary>
    /// Returns 0 or 1, since a swap is allowed at most once per piece.
    /// </summary>
    public int GetSwapsUsedThisRound() => _swappedThisPiece ? 1 : 0;
    public int GetMaxSwapsPerRound() => 1;
    public int GetCurrentRoundNumber() => _round;

    // ---------------------------------------------------------------------
    // Einrasten, Abräumen, Punkte
    // ---------------------------------------------------------------------

    /// <summary>
    /// Setzt den aktiven Stein einer Seite an seiner jetzigen Lage. Hängt er noch in der
    /// Spawn-Zone, ist die Seite voll (Zen: Seite räumen, sonst Game Over).
    /// </summary>
    private void CommitLock(bool isTop)
    {
        // Does nothing unless the game is Playing and both the piece and the Board exist.
        var piece = isTop ? TopTetromino : BottomTetromino;
        if (piece == null || Board == null || CurrentState != GameState.Playing) return;
        int side = isTop ? 1 : 2;
        // The recorder clock is only synced in live play outside a restore; playback and restore
        // set the time through ReplaySetTime.
        if (!IsReplayPlayback && !_restoring)
        {
            // Takt-Uhr auf den Zeitpunkt bringen, den das lk in der Aufnahme trägt
            SyncRecorderClock();
            AdvanceClockTo(LiveClockMs());
        }

        // Lock-Timing: Stille (≥ 4 s seit dem letzten Stein), Gleichklang (andere Seite binnen 1,5 s)
        bool slow, pair;
        // Recorded timing flags are used once and cleared, so the following lock is measured live
        // again.
        if (_replayTiming.HasValue)
        {
            (slow, pair) = _replayTiming.Value;
            _replayTiming = null;
        }
        else
        {
            // slow is true when the time since the last lock, from either side, is at least
            // StilleSeconds. pair is true when the previous lock came from the other side within
            // GleichklangSeconds.
            float gap = GameTime - _lastLockTime;
            slow = gap >= StilleSeconds;
            pair = _lastLockSide != 0 && _lastLockSide != side && gap <= GleichklangSeconds;
        }
        // After a pair, the last side is reset to 0. So after top-then-bottom, a quick third lock
        // on top is not a second pair.
        _lastLockSide = pair ? 0 : side;
        _lastLockTime = GameTime;
        // Bit 1 marks a slow lock and bit 2 a pair. RestorePendingLines decodes them from the
        // sixth "lk" value.
        int flags = (slow ? 1 : 0) | (pair ? 2 : 0);

        // If the piece cannot actually be placed where it is, its side counts as full.
        bool placeable = isTop ? Board.CanActuallyPlaceInTopArea(piece, piece.Position)
                               : Board.CanActuallyPlaceInBottomArea(piece, piece.Position);
        if (!placeable)
        {
            // The lock is recorded even when the side is full, so playback sees the same event.
            Rec("lk", side, piece.Position.X, piece.Rotation, Board.MiddleLine - piece.Position.Y, (int)piece.Type, flags);
            GD.Print($"💥 {(isTop ? "Oben" : "Unten")} kein Platz mehr — Seite voll");
            HandleOverflow(side);
            // Only Zen stays Playing after an overflow, and then this side gets a new piece.
            if (CurrentState == GameState.Playing) SpawnPiece(isTop);
            return;
        }

        // Drehmoment: zuletzt gedreht und von außen kein gerader Weg hinein (Überhang)
        var outward = isTop ? Vector2I.Up : Vector2I.Down;
        // Drehmoment requires that the last action was a rotation and that the piece cannot move
        // one cell outward, away from the middle line.
        bool drehmoment = (isTop ? _lastRotateTop : _lastRotateBottom)
            && !(isTop ? Board.CanPlaceInTopArea(piece, piece.Position + outward) : Board.CanPlaceInBottomArea(piece, piece.Position + outward));

        Board.ClearHarmonyFlag();
        // The old middle line is kept to detect a shift caused by this placement. The "lk"
        // distance is measured after the shift and followed by "ml", which RestorePendingLines
        // uses to correct the distance.
        int oldLine = Board.MiddleLine;
        // If placement fails, the method returns without scoring or spawning.
        if (!Board.PlaceTetromino(piece, isTop)) return;
        PiecesPlacedThisRun++;
        // Adds up the stone imbalance after each placement; ComputeDuoWert averages this sum over
        // all placed pieces.
        _balanceSum += Mathf.Abs(Board.TopPlayedStones - Board.BottomPlayedStones);
        EnhancementManager.OnTetrominoPlaced(Board, piece, piece.Position, isTop);
        // lk: Seite, Spalte, Rotation, Abstand zur Mittellinie (nach dem Schub), Typ, Timing
        Rec("lk", side, piece.Position.X, piece.Rotation, Board.MiddleLine - piece.Position.Y, (int)piece.Type, flags);
        if (Board.MiddleLine != oldLine)
        {
            Rec("ml", Board.MiddleLine);
            if (!IsReplayPlayback) GameDataManager.Instance?.OnMiddleLineMoved();
            DiscoveryManager.Trigger(this, "linie");
        }
        if (!IsReplayPlayback)
        {
            GameDataManager.Instance?.OnPiecePlaced();
            if (piece.IsSpecial) GameDataManager.Instance?.OnSpecialPieceUsed();
        }
        EmitSignal(SignalName.TetrominoPlacedSignal, piece, isTop);
        PlaySfx("lock");

        if (pair)
        {
            // The Gleichklang bonus scales with Level: at Level 3 it is 120, credited to the side
            // that locked.
            int bonus = 40 * Level;
            AddScore(bonus, isTop);
            EmitSignal(SignalName.GleichklangBonus, bonus);
            DiscoveryManager.Trigger(this, "gleichklang");
        }
        if (Board.GoldJustCreated)
        {
            Board.GoldJustCreated = false;
            DiscoveryManager.Trigger(this, "druckgold");
        }

        // A lock that clears nothing ends the combo.
        var cleared = Board.CheckAndClearLines();
        if (cleared.Count > 0) ScoreClear(cleared, slow, drehmoment, isTop);
        else CurrentCombo = 0;

        // Overflow is checked after clearing, so a clear can still save a side.
        int overflow = Board.OverflowSide();
        if (overflow != 0) HandleOverflow(overflow);
        if (CurrentState != GameState.Playing) return;

        // Only the side that locked gets a new piece.
        SpawnPiece(isTop);
        UpdateMusicDynamics();
        CurrentDailyObjective?.Evaluate(this, false);
    }

    /// <summary>
    /// Punkte eines Clears: Basis 100/300/500/800 mit Gold ×2 und Harmonie (GameBoard), × Takt,
    /// Drehmoment ×2, Stille +20 %, Resonanz +12 × Takt je Spiegel-Paar (Vollresonanz ×3).
    /// </summary>
    private void ScoreClear(List<int> cleared, bool stille, bool drehmoment, bool isTop)
    {
        int count = cleared.Count;
        // The Board's base score is multiplied by Level. For example, a base of 300 at Level 2
        // gives 600.
        int clear = Board.CalculateLineScore(cleared) * Level;
        clear = EnhancementManager.ModifyLineScore(Board, cleared, clear);
        // Drehmoment doubles the score after any enhancement change; 600 becomes 1200.
        if (drehmoment) clear *= 2;
        // Stille adds a fifth of that, rounded down by integer division: 1200 adds 240.
        int stilleBonus = stille ? clear / 5 : 0;
        // Resonance is 12 × Level per mirror pair, tripled for Vollresonanz: 2 pairs at Level 2
        // give 48, or 144.
        int resonance = Board.LastClearResonancePairs * 12 * Level * (Board.LastClearVollresonanz ? 3 : 1);
        int total = clear + stilleBonus + resonance;

        LastClearHadStille = stille;
        LastClearWasDrehmoment = drehmoment;
        // Score is changed directly rather than through AddScore; ScoreChanged is sent after Takt
        // is updated.
        Score += total;
        if (isTop) _topScore += total; else _bottomScore += total;
        Lines += count;
        int topLines = 0;
        // Cleared rows at or above the current middle-line index count for the top side, the rest
        // for the bottom.
        foreach (int y in cleared) if (y <= Board.MiddleLine) topLines++;
        TopLinesThisRun += topLines;
        BottomLinesThisRun += count - topLines;
        // Clears of four or more lines count as DuoClears.
        if (count == 1) SinglesThisRun++;
        else if (count == 2) DoublesThisRun++;
        else if (count == 3) TriplesThisRun++;
        else DuoClearsThisRun++;
        CurrentCombo++;
        MaxComboThisRun = Mathf.Max(MaxComboThisRun, CurrentCombo);
        _clearsThisRun++;
        if (Board.LastClearWasHarmonic) _harmonicClears++;
        _maxHarmonieStreak = Mathf.Max(_maxHarmonieStreak, Board.HarmonieStreak);
        if (Board.LastClearHadKeystone) _keystoneClears++;
        if (drehmoment) _drehmomentClears++;

        // Tausch-Ladung: +1 je Linie, +1 bei Harmonie, höchstens 3
        SwapCharges = Mathf.Min(MaxSwapCharges, SwapCharges + count + (Board.LastClearWasHarmonic ? 1 : 0));

        Rec("cl", count, total, Score);
        GD.Print($"✨ {count} Linie(n): +{total} (Takt {Level}{(Board.LastClearWasHarmonic ? ", Harmonie" : "")}{(stille ? ", Stille" : "")}{(drehmoment ? ", Drehmoment" : "")}{(resonance > 0 ? $", Resonanz {resonance}" : "")})");

        _linesSinceTakt += count;
        // The remainder carries over, so one large clear can raise Takt more than once. This clear
        // was already scored at the old Level.
        while (_linesSinceTakt >= LinesPerTakt)
        {
            _linesSinceTakt -= LinesPerTakt;
            RaiseTakt();
        }

        EmitSignal(SignalName.LinesChanged, Lines);
        EmitSignal(SignalName.ScoreChanged, Score);
        EmitSignal(SignalName.LineClearedSignal, count, total, cleared.ToArray());

        if (Board.LastClearWasHarmonic) DiscoveryManager.Trigger(this, "harmonie");
        if (stille) DiscoveryManager.Trigger(this, "stille");
        if (Board.LastClearResonancePairs > 0) DiscoveryManager.Trigger(this, "resonanz");
        if (drehmoment) DiscoveryManager.Trigger(this, "drehmoment");

        // Community goals and player data are updated only in live play and not on a puppet.
        if (IsReplayPlayback || IsPuppet) return;
        if (DeferCommunityLines) DeferredCommunityLines += count;
        else if (Name == "GameManager") CommunityGoalManager.Instance?.AddLines(count);
        var gdm = GameDataManager.Instance;
        if (gdm != null && Name == "GameManager")
        {
            gdm.UpdateGameProgress(_topScore, _bottomScore, TopLinesThisRun, BottomLinesThisRun, Level);
            if (count >= 4) gdm.OnTetrisCleared();
            if (CurrentCombo >= 2) gdm.OnComboAchieved(CurrentCombo);
        }
    }

    /// <summary>Überlauf einer Seite: Zen räumt sie sanft (−5 % Punkte), sonst ist das Spiel aus.</summary>
    private void HandleOverflow(int side)
    {
        if (CurrentMode == global::GameMode.Zen)
        {
            Board.ZenClearSide(side == 1);
            // −5 % auch auf den Seiten-Ständen, aus denen Sitzung und Statistik den Lauf lesen
            int cut = Score * 5 / 100, topCut = _topScore * 5 / 100;
            Score -= cut; _topScore -= topCut; _bottomScore -= cut - topCut;
            EmitSignal(SignalName.ScoreChanged, Score);
            EmitSignal(SignalName.ZenOverflow, side);
            GD.Print($"🧘 Zen: Seite {(side == 1 ? "oben" : "unten")} geräumt");
            return;
        }
        GD.Print($"💀 Game Over — Seite {(side == 1 ? "oben" : "unten")} übergelaufen");
        // Outside Zen, any overflow ends the run.
        FinishRun();
    }

    private void UpdateMusicDynamics()
    {
        if (Name != "GameManager" || IsReplayPlayback || MusicManager.Instance == null) return;
        // Free rows per side are the rows in that area minus its filled cells divided by the board
        // width, rounded down.
        int topFree = Board.MiddleLine + 1 - Board.CountFilledCells(true) / GameBoard.BOARD_WIDTH;
        int bottomFree = GameBoard.BOARD_HEIGHT - 1 - Board.MiddleLine - Board.CountFilledCells(false) / GameBoard.BOARD_WIDTH;
        // Tension turns on when either side has four or fewer free rows.
        MusicManager.Instance.SetTension(Mathf.Min(topFree, bottomFree) <= 4);
        // The stone difference is scaled to 0–1: a difference of 5 gives 0.5, and 10 or more gives
        // 1.
        MusicManager.Instance.SetImbalance(Mathf.Clamp(Mathf.Abs(Board.TopPlayedStones - Board.BottomPlayedStones) / 10f, 0f, 1f));
    }
}
