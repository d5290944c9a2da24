/*
 * Runs the real game scene through GameFixture and starts each run as the menu does, by emitting
 * MainMenu's StartGame signal, then checks GameBoard placement, clears, middle-line movement and
 * harmony, DuoBlockRotation kicks, ReplayRecorderV2 hashing and rejoin, and GameManager's
 * Challenge and end rules by asserting on live state. Each test builds its own fixture in the
 * constructor and disposes it afterwards, with StandIn.RethrowErrors switched on in between.
 * Challenge tests set GameManager's static GlobalChallenge fields before Start, so the values
 * reach a run only through the start path. ScreenText flattens every live Label so on-screen
 * verdicts can be matched by substring.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

/// <summary>
/// Rules the gameplay jobs rest on beyond GameplayTests: GameBoard, DuoBlockRotation,
/// ReplayRecorderV2 and GameManager's Challenge and end branches, as Main joins them.
/// </summary>
public class BoardRulesTests : IDisposable
{
    /// <summary>
    /// The fixture owns the scene tree for one test; the menu and the manager are fetched from it
    /// by the node names MainMenu and GameManager.
    /// </summary>
    readonly GameFixture _game;
    readonly MainMenu _menu;
    readonly GameManager _gm;

    public BoardRulesTests()
    {
        _game = new GameFixture();
        StandIn.RethrowErrors = true;
        _menu = _game.Get<MainMenu>("MainMenu");
        _gm = _game.Get<GameManager>("GameManager");
    }

    public void Dispose()
    {
        // The flag is static, so it is reset before the fixture goes and cannot carry into another
        // test.
        StandIn.RethrowErrors = false;
        _game.Dispose();
    }

    /// <summary>Start as the menu does (StartGame signal → Main).</summary>
    void Start(GameMode mode)
    {
        // Calling Start again within a test begins a new run on the same manager, which the
        // Challenge tests use to compare two runs with the same or a different seed.
        _menu.MarkFirstRunSeen();
        _menu.EmitSignal(MainMenu.SignalName.StartGame, (int)mode);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
    }

    /// <summary>
    /// Board tests work on the board of a running Marathon game, not on a board built by hand.
    /// </summary>
    GameBoard Board() { Start(GameMode.Marathon); return _gm.Board; }

    /// <summary>
    /// Fills every column of row y with J obstacle cells, giving a full row that CheckAndClearLines
    /// will clear.
    /// </summary>
    static void FillRow(GameBoard b, int y) { for (int x = 0; x < GameBoard.BOARD_WIDTH; x++) b.FillObstacleCell(x, y, TetrominoType.J); }

    static Tetromino Piece(TetrominoType t, int x, int y, int rot = 0)
    {
        // UpdateShape is called after Rotation and Position are set, so the piece's shape is
        // recomputed for that rotation before the board asks for its occupied cells.
        var p = new Tetromino(t) { Rotation = rot, Position = new Vector2I(x, y) };
        p.UpdateShape();
        return p;
    }

    /// <summary>Frames; a discovery card that pauses the game is closed as a player would.</summary>
    void Frames(int n)
    {
        for (int f = 0; f < n; f++)
        {
            // Visible AcceptDialogs under the root are confirmed before each step, so a dialog
            // that pauses the game does not hold the run still during the frames.
            foreach (var d in _game.Tree.Root.GetChildren().OfType<AcceptDialog>().Where(d => d.Visible))
                d.EmitSignal(AcceptDialog.SignalName.Confirmed);
            _game.Tree.Step();
        }
    }

    /// <summary>
    /// Labels already freed or queued for deletion are skipped, so text from a screen that is being
    /// torn down cannot satisfy an assertion.
    /// </summary>
    string ScreenText() => string.Join("|", Walk(_game.Main).OfType<Label>()
        .Where(l => GodotObject.IsInstanceValid(l) && !l.IsQueuedForDeletion()).Select(l => l.Text));

    static System.Collections.Generic.IEnumerable<Node> Walk(Node n) =>
        new[] { n }.Concat(n.GetChildren().SelectMany(Walk));

    // ----------------------------------------------------------------- GameBoard

    // Horizontal I: its cells lie in row y+1, columns x..x+3; the middle line is at 16.
    [Theory]
    [InlineData(true, 5, -5, true, false)]   // in der Spawn-Zone: bewegbar, nicht setzbar
    [InlineData(true, 5, -6, false, false)]  // über der Spawn-Zone
    [InlineData(true, 5, 15, true, true)]    // auf der Mittellinie
    [InlineData(true, 5, 16, false, false)]  // jenseits der Mittellinie
    [InlineData(true, 10, 5, false, false)]  // rechts aus dem Feld
    [InlineData(true, 5, 34, false, false)]  // oben-Stein in der unteren Spawn-Zone
    [InlineData(false, 5, 16, true, true)]   // direkt unter der Mittellinie
    [InlineData(false, 5, 36, true, false)]  // unten in der Spawn-Zone
    [InlineData(false, 5, -3, false, false)] // unten-Stein in der oberen Spawn-Zone
    [InlineData(false, 5, 9, false, false)]  // auf einem Stein (Reihe 10)
    public void Placement_follows_middle_line_spawn_zones_and_stones(bool top, int x, int y, bool movable, bool lockable)
    {
        var b = Board();
        // This stone matters only in the bottom case at y 9, whose cells in row 10, columns 5 to
        // 8, include column 6.
        b.FillObstacleCell(6, 10, TetrominoType.L);
        // Moving the line up to 5 puts row 10 on the bottom side, so that case fails because of
        // the stone and not because of the side.
        if (y == 9) b.MiddleLine = 5; // Reihe 10 liegt dann unten
        var p = Piece(TetrominoType.I, x, y);
        Assert.Equal(movable, top ? b.CanPlaceInTopArea(p, p.Position) : b.CanPlaceInBottomArea(p, p.Position));
        Assert.Equal(lockable, top ? b.CanActuallyPlaceInTopArea(p, p.Position) : b.CanActuallyPlaceInBottomArea(p, p.Position));
    }

    [Fact]
    public void Clears_on_both_sides_close_up_toward_the_middle_line_and_rebalance()
    {
        var b = Board();
        var gold = Piece(TetrominoType.I, 0, 15);
        gold.IsSpecial = true;
        b.PlaceTetromino(gold, true); // goldenes I in Reihe 16
        for (int x = 4; x < GameBoard.BOARD_WIDTH; x++) b.FillObstacleCell(x, 16, TetrominoType.J);
        Assert.Equal(new[] { 16 }, b.CheckAndClearLines());
        Assert.Equal(100 * 2, b.CalculateLineScore(new() { 16 })); // Gold in der Linie ×2

        // Equal counters keep the line at 16, so rows 15 and 16 are top rows and row 20 is a
        // bottom row.
        b.SeedStoneCounters(4, 4);
        FillRow(b, 15); FillRow(b, 16); FillRow(b, 20);
        b.FillObstacleCell(0, 14, TetrominoType.T);
        b.FillObstacleCell(0, 21, TetrominoType.S);
        Assert.Equal(new[] { 15, 16, 20 }, b.CheckAndClearLines());
        Assert.Equal(16, b.MiddleLine);
        Assert.Equal(TetrominoType.T, b.GetCellType(0, 16)); // oben zwei Reihen nachgerückt
        Assert.Equal(TetrominoType.S, b.GetCellType(0, 20)); // unten eine Reihe
        // Only the two marker cells survive; every other filled cell was in a cleared row.
        Assert.Equal(2, b.CountFilledCells(true) + b.CountFilledCells(false));
        Assert.Equal((3, 3), (b.TopPlayedStones, b.BottomPlayedStones)); // 3 Linien → 2 Steine weniger

        // A difference of two stones stays under three, so the middle line keeps 16 and rows 17
        // and 18 are both bottom rows.
        b.SeedStoneCounters(5, 3);
        b.RebalanceOnClear = false; // Test-Modus: auch ein harmonischer Doppel-Clear gleicht nicht aus
        FillRow(b, 17); FillRow(b, 18);
        b.CheckAndClearLines();
        Assert.True(b.LastClearWasHarmonic);
        Assert.Equal((5, 3), (b.TopPlayedStones, b.BottomPlayedStones));
    }

    [Fact]
    public void A_full_mirror_pair_counts_once_as_Vollresonanz_times_3()
    {
        Start(GameMode.Marathon);
        var b = _gm.Board;
        var p = _gm.TopTetromino.Clone();
        while (b.CanPlaceInTopArea(p, p.Position + Vector2I.Down)) p.Position += Vector2I.Down;
        var cells = p.GetOccupiedCells();
        for (int x = 0; x < GameBoard.BOARD_WIDTH; x++) if (!cells.Contains(new Vector2I(x, 16))) b.FillObstacleCell(x, 16, TetrominoType.J);
        FillRow(b, 17); // Spiegelreihe von 16
        int points = 0;
        // Keeps the score argument of the last LineClearedSignal.
        _gm.LineClearedSignal += (n, s, r) => points = s;
        _gm.HardDropTop();
        Assert.Equal((13, true), (b.LastClearResonancePairs, b.LastClearVollresonanz));
        // 300 + 13 × 12 × 3 = 768.
        Assert.Equal(300 + 13 * 12 * 3, points);
    }

    [Theory]
    [InlineData(2, 0, 16)]  // unter 3 Steinen Unterschied: Linie in der Mitte
    [InlineData(5, 0, 13)]  // oben schwerer: je Stein über 2 eine Reihe nach oben
    [InlineData(0, 40, 30)] // Grenzen 3..30
    public void Middle_line_follows_the_stone_balance_within_3_to_30(int top, int bottom, int line)
    {
        // Traces: 5 to 0 is three stones over two, so 16 − 3 = 13; 0 to 40 moves the other way, 16
        // + 38 = 54, and is held to 30.
        var b = Board();
        b.SeedStoneCounters(top, bottom);
        Assert.Equal(line, b.MiddleLine);
    }

    [Fact]
    public void Middle_line_shift_moves_the_stones_and_stops_short_of_the_death_zone()
    {
        // The running sum of OnMiddleLineShift deltas must equal the net rows moved.
        var b = Board();
        int shifted = 0;
        b.OnMiddleLineShift += d => shifted += d;
        b.FillObstacleCell(0, 10, TetrominoType.T);
        // The cell at row 10 is expected at row 12, so the stones move with the line by the same
        // two rows.
        b.SeedStoneCounters(0, 4); // Linie 16 → 18
        Assert.Equal(18, b.MiddleLine);
        Assert.Equal(TetrominoType.T, b.GetCellType(0, 12));
        Assert.Equal(2, shifted);

        // From 18 the target 9 is nine rows up, but this Z at row 4 can go only two rows, to row
        // 2, so the line stops at 16; a partial move does not set ShiftBlockedByDeathZone.
        b.FillObstacleCell(3, 4, TetrominoType.Z);
        b.SeedStoneCounters(9, 0); // will 16 − 7 = 9 (−9 Reihen), aber Reihe 4 darf nur bis Reihe 2
        Assert.Equal(16, b.MiddleLine);
        Assert.Equal(TetrominoType.Z, b.GetCellType(3, 2));
        Assert.False(b.ShiftBlockedByDeathZone);
        b.SeedStoneCounters(10, 0); // jeder weitere Schub liefe in die Todeszone
        Assert.Equal(16, b.MiddleLine);
        Assert.True(b.ShiftBlockedByDeathZone);
    }

    [Fact]
    public void Harmony_needs_the_other_side_within_4_stones_and_chains()
    {
        var b = Board();
        // Rows step by two because each O is two rows tall; top stones go down from row 2 and
        // bottom stones go up from row 30.
        int topRow = 2, bottomRow = 30; // O-Steine in Spalte 0-1, weit weg von den Clear-Reihen
        void Stones(params bool[] sides)
        {
            foreach (bool top in sides)
            {
                Assert.True(b.PlaceTetromino(Piece(TetrominoType.O, -1, top ? topRow : bottomRow), top));
                if (top) topRow += 2; else bottomRow -= 2;
            }
        }
        // Row 16 is on the top side and row 20 on the bottom side, so the choice of row picks the
        // side of the clear.
        bool Clear(int y) { FillRow(b, y); b.CheckAndClearLines(); return b.LastClearWasHarmonic; }

        Assert.False(Clear(16));                  // erster Clear: keine Harmonie
        Stones(true, true, true, false);
        Assert.True(Clear(20));                   // andere Seite, binnen 4 Steinen
        Assert.Equal((1, 1), (b.TopPlayedStones, b.BottomPlayedStones)); // Balance ausgeglichen
        Stones(false);
        Assert.True(Clear(16));
        Assert.Equal(2, b.HarmonieStreak);
        Assert.Equal(200, b.CalculateLineScore(new() { 16 })); // Kette ×2
        Stones(true);
        Assert.False(Clear(16));                  // dieselbe Seite
        Assert.Equal(0, b.HarmonieStreak);
        // Five stones fall between the top clear above and this bottom clear, one more than the
        // four allowed.
        Stones(false, true, false, true, false);
        Assert.False(Clear(20));                  // 5 Steine: Fenster vorbei
    }

    // ----------------------------------------------------------------- DuoBlockRotation

    [Fact]
    public void Rotation_kicks_off_the_wall_and_away_from_the_middle_line_or_leaves_the_piece()
    {
        var b = Board();
        // Rotating right from 1 to 2 at the left wall would leave the board, so the piece must be
        // shifted one column right.
        var t = Piece(TetrominoType.T, -1, 5, rot: 1); // T zeigt nach rechts, an der linken Wand
        Assert.True(DuoBlockRotation.TryRotate(t, b, true, true));
        Assert.Equal((2, new Vector2I(0, 5)), (t.Rotation, t.Position)); // Kick (+1, 0)

        var i = Piece(TetrominoType.I, 5, 15); // liegt auf der Mittellinie: senkrecht nur 2 Reihen höher
        Assert.False(DuoBlockRotation.TryRotate(i, b, true, true));
        Assert.Equal((0, new Vector2I(5, 15)), (i.Rotation, i.Position));
        var cells = i.GetOccupiedCells();
        // These row-13 stones are the only difference from the successful dual rotation after
        // ClearBoard, so they are what blocks it; a failed try must leave rotation, position and
        // cells as they were.
        for (int x = 6; x <= 8; x++) b.FillObstacleCell(x, 13, TetrominoType.L);
        Assert.False(DuoBlockRotation.TryDualRotate(i, b, true, true));
        Assert.Equal((0, new Vector2I(5, 15)), (i.Rotation, i.Position));
        Assert.Equal(cells, i.GetOccupiedCells());

        b.ClearBoard();
        Assert.True(DuoBlockRotation.TryDualRotate(i, b, true, true));
        Assert.Equal((1, new Vector2I(5, 13)), (i.Rotation, i.Position));
    }

    // ----------------------------------------------------------------- ReplayRecorderV2

    [Fact]
    public void Replay_file_is_hashed_and_one_changed_line_is_flagged()
    {
        Start(GameMode.Marathon);
        _gm.HardDropTop();
        _gm.EndRunManually();
        Assert.Equal("", _gm.LastReplayPath); // unter 20 Zügen: kein Replay
        Start(GameMode.Marathon);
        // 12 left-and-right pairs give 24 moves, above the 20 the first run fell short of.
        for (int n = 0; n < 12; n++) { _gm.MoveTopTetromino(Vector2I.Left); _gm.MoveTopTetromino(Vector2I.Right); }
        _gm.EndRunManually();
        string path = _gm.LastReplayPath;
        Assert.Matches(@"^user://replays_v2/\d{8}_\d{6}_0\.duoreplay$", path);
        string file = Path.Combine(StandIn.UserDir, path.Substring("user://".Length));
        var lines = File.ReadAllLines(file);
        var header = System.Text.Json.JsonDocument.Parse(lines[0]).RootElement;
        Assert.Equal((_gm.CurrentRunSeed, "Marathon"), (header.GetProperty("seed").GetInt32(), header.GetProperty("mode").GetString()));
        Assert.StartsWith("hash=", lines[^1]);
        Assert.True(ReplayRecorderV2.VerifyFileHash(path));

        // The first recorded left move is turned into a right move; the line keeps its form but
        // the hash line stays as it was, so the copy must fail verification.
        int op = Array.FindIndex(lines, l => l.EndsWith(";mt;-1;0"));
        lines[op] = lines[op].Replace(";mt;-1;0", ";mt;1;0");
        // The copy is written under a new name beside the original, so the original file and its
        // check above stay unchanged.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(file), "changed.duoreplay"), string.Join("\n", lines) + "\n");
        Assert.False(ReplayRecorderV2.VerifyFileHash("user://replays_v2/changed.duoreplay"));
        _menu.EmitSignal(MainMenu.SignalName.PlayReplayRequested, "user://replays_v2/changed.duoreplay");
        Assert.Contains("Datei verändert", ScreenText());
    }

    [Fact]
    public void A_rejoined_challenge_run_replays_its_own_moves_and_still_verifies()
    {
        GameManager.GlobalChallengeSeed = 9;
        GameManager.GlobalChallengeStartTakt = 4;
        GameManager.GlobalChallengeSeparateQueues = true;
        GameManager.GlobalChallengeSpecialForms = true;
        var lines = new System.Collections.Generic.List<string>();
        // LiveTap collects every line the recorder streams during the run, standing for what a
        // server would hold of the live stream.
        ReplayRecorderV2.LiveTap = lines.Add; // was der Server vom Live-Strom kennt
        Start(GameMode.Challenge);
        for (int n = 0; n < 8; n++)
        {
            _gm.MoveTopTetromino(n % 2 == 0 ? Vector2I.Left : Vector2I.Right);
            _gm.MoveBottomTetromino(n % 2 == 0 ? Vector2I.Right : Vector2I.Left);
            _gm.HardDropTop(); _gm.HardDropBottom();
            Frames(30);
        }
        // The tap is detached before the second Start, so lines holds only the first run's stream.
        ReplayRecorderV2.LiveTap = null;
        var (score, board, top) = (_gm.Score, _gm.Board.CreateSnapshot(), _gm.TopTetromino.Type);

        // PendingRestoreLines is set before Start, so the new run rebuilds itself from the
        // recorded stream and must reach the same score, board snapshot and current top piece.
        GameManager.PendingRestoreLines = lines; // Wiedereinstieg
        Start(GameMode.Challenge);
        Assert.Equal((score, board, top), (_gm.Score, _gm.Board.CreateSnapshot(), _gm.TopTetromino.Type));
        _gm.EndRunManually();
        // die Regeln kommen aus dem Kopf der Aufnahme
        (GameManager.GlobalChallengeSeed, GameManager.GlobalChallengeStartTakt, GameManager.GlobalChallengeSeparateQueues, GameManager.GlobalChallengeSpecialForms) = (0, 0, false, false);
        _menu.EmitSignal(MainMenu.SignalName.VerifyReplayRequested, _gm.LastReplayPath);
        Frames(5);
        Assert.Contains("VERIFIZIERT", ScreenText());
        // Verifying the replay must not change the finished run's score.
        Assert.Equal(score, _gm.Score);
    }

    // ----------------------------------------------------------------- GameManager

    string Order(int n) => $"{_gm.TopTetromino.Type}{_gm.BottomTetromino.Type}" + string.Concat(_gm.GetNextPiecesPreview(n).Select(p => p.Type));

    [Fact]
    public void Challenge_seed_fixes_the_piece_order_and_the_start_Takt()
    {
        // A start Takt of 25 is above the cap, so the level is expected at 20; the order string
        // covers both current pieces plus 14 previews.
        GameManager.GlobalChallengeSeed = 77;
        GameManager.GlobalChallengeStartTakt = 25;
        Start(GameMode.Challenge);
        Assert.Equal(77, _gm.CurrentRunSeed);
        Assert.Equal(20, _gm.Level); // Start-Takt höchstens 20
        string first = Order(14);
        Start(GameMode.Challenge);
        Assert.Equal(first, Order(14));
        GameManager.GlobalChallengeSeed = 78;
        Start(GameMode.Challenge);
        Assert.NotEqual(first, Order(14));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Separate_queues_keep_the_bottom_pieces_out_of_the_top_queue(bool separate)
    {
        GameManager.GlobalChallengeSeed = 5;
        GameManager.GlobalChallengeSeparateQueues = separate;
        Start(GameMode.Challenge);
        var preview = _gm.GetNextPiecesPreview(3).Select(p => p.Type).ToArray();
        _gm.HardDropBottom();
        var after = _gm.GetNextPiecesPreview(3).Select(p => p.Type).ToArray();
        // With separate queues a bottom drop leaves the top preview unchanged; with a shared queue
        // the bottom takes preview[0] and the rest moves up by one.
        if (separate) Assert.Equal(preview, after);
        else { Assert.Equal(preview[0], _gm.BottomTetromino.Type); Assert.Equal(preview[1..], after[..2]); }
    }

    [Fact]
    public void Special_forms_come_only_under_challenge_rules()
    {
        // The flag is set before the Marathon run to show that Marathon ignores it; in Challenge,
        // 60 previews must hold both special and plain pieces.
        GameManager.GlobalChallengeSpecialForms = true;
        Start(GameMode.Marathon);
        Assert.DoesNotContain(_gm.GetNextPiecesPreview(60), p => p.IsSpecial);
        Start(GameMode.Challenge);
        var pieces = _gm.GetNextPiecesPreview(60);
        Assert.Contains(pieces, p => p.IsSpecial);
        Assert.Contains(pieces, p => !p.IsSpecial);
    }

    [Theory]
    [InlineData(1, "verfehlt — Ziel 1")]   // gleichauf reicht nicht
    [InlineData(2, "GESCHLAGEN! (Ziel 1)")]
    public void Challenge_target_must_be_exceeded(int softDrops, string verdict)
    {
        // One soft drop scores 1, which equals the target of 1 and counts as missed; two score 2,
        // above it.
        GameManager.GlobalChallengeTargetScore = 1;
        Start(GameMode.Challenge);
        for (int n = 0; n < softDrops; n++) _gm.SoftDropTop(); // +1 je Reihe
        _gm.EndRunManually();
        // Two frames give the end screen time to show the verdict label.
        Frames(2);
        Assert.Contains(verdict, ScreenText());
    }

    [Theory]
    [InlineData(GameMode.Marathon)]
    [InlineData(GameMode.Zen)]
    public void A_piece_that_cannot_leave_its_spawn_zone_ends_the_run_or_clears_the_side_in_Zen(GameMode mode)
    {
        Start(mode);
        int ended = 0;
        _gm.GameEnded += () => ended++;
        // Row 0 from column 3 to 10 is filled, so the top piece cannot get out of its spawn zone
        // and the hard drop cannot lock it.
        for (int x = 3; x <= 10; x++) _gm.Board.FillObstacleCell(x, 0, TetrominoType.L);
        var piece = _gm.TopTetromino;
        _gm.HardDropTop();
        Assert.Equal(0, _gm.Board.TopPlayedStones);
        if (mode == GameMode.Zen)
        {
            Assert.Equal(GameState.Playing, _gm.CurrentState);
            Assert.Equal(0, _gm.Board.CountFilledCells(true));
            // In Zen the top side is emptied and a new piece is dealt, while the run keeps
            // playing.
            Assert.NotSame(piece, _gm.TopTetromino);
        }
        else
        {
            Assert.Equal(GameState.GameEnded, _gm.CurrentState);
            Assert.Equal(1, ended);
        }
    }

    [Fact]
    public void EndRunManually_ends_a_playing_or_paused_run_once()
    {
        int ended = 0;
        _gm.GameEnded += () => ended++;
        // With no run yet the call does nothing; later it ends a paused run, and a second call
        // after the end adds no further GameEnded.
        _gm.EndRunManually(); // noch kein Lauf
        Assert.Equal(0, ended);
        Start(GameMode.Zen);
        _gm.PauseGame();
        _gm.EndRunManually();
        Assert.Equal(GameState.GameEnded, _gm.CurrentState);
        _gm.EndRunManually();
        Assert.Equal(1, ended);
    }
}
