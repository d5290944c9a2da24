using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

/// <summary>
/// A run of the game as Main joins it (GameManager "GameManager", InputManager,
/// ReplayPlayerV2 under /root/Main) on the engine stand-in — one test per job, then the rules
/// those jobs rest on.
/// </summary>
public class GameplayTests : IDisposable
{
    readonly GameFixture _game;
    readonly SceneTree _tree;
    readonly Node _main;
    readonly MainMenu _menu;
    readonly GameManager _gm;
    readonly InputManager _im;
    readonly string _userDir;

    public GameplayTests() : this(null) { }

    GameplayTests(string[] args)
    {
        _game = new GameFixture(null, args ?? Array.Empty<string>());
        StandIn.RethrowErrors = true;
        _userDir = StandIn.UserDir;
        _tree = _game.Tree;
        _main = _game.Main;
        _menu = _game.Get<MainMenu>("MainMenu");
        _gm = _game.Get<GameManager>("GameManager");
        _im = _game.Get<InputManager>("InputManager");
    }

    public void Dispose()
    {
        StandIn.RethrowErrors = false;
        _game.Dispose();
    }

    /// <summary>Start as the menu does (StartGame signal → Main), with a fixed seed for the piece order.</summary>
    void Start(GameMode mode, int? seed = null)
    {
        if (seed.HasValue) _gm.SetRandomSeed(seed.Value);
        _menu.MarkFirstRunSeen();
        _menu.EmitSignal(MainMenu.SignalName.StartGame, (int)mode);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        Assert.Equal(mode, _gm.CurrentMode);
    }

    // ----------------------------------------------------------------- helpers

    static IEnumerable<Node> Walk(Node n)
    {
        yield return n;
        foreach (var c in n.GetChildren()) foreach (var d in Walk(c)) yield return d;
    }

    /// <summary>Open discovery cards (DiscoveryManager puts them under /root).</summary>
    List<AcceptDialog> Cards() => _tree.Root.GetChildren().OfType<AcceptDialog>()
        .Where(d => GodotObject.IsInstanceValid(d) && d.Visible && d.Title == "✨ Entdeckt!").ToList();

    /// <summary>Runs frames like the main loop; a discovery card that pops up is closed as a player would.</summary>
    void Frames(int n, bool closeCards = true, double delta = 1.0 / 60.0)
    {
        for (int i = 0; i < n; i++)
        {
            if (closeCards) foreach (var d in Cards()) d.EmitSignal(AcceptDialog.SignalName.Confirmed);
            _tree.Step(delta);
        }
    }

    void Seconds(double s) => Frames((int)Math.Round(s * 60));

    /// <summary>Long stretches in quarter-second frames.</summary>
    void LongSeconds(double s) => Frames((int)Math.Round(s * 4), delta: 0.25);

    void Press(InputAction a)
    {
        _im.ProcessInputAction(a, true);
        _im.ProcessInputAction(a, false);
    }

    static Vector2I Landing(GameBoard b, Tetromino p, bool top)
    {
        var t = p.Clone();
        var dir = top ? Vector2I.Down : Vector2I.Up;
        while (top ? b.CanPlaceInTopArea(t, t.Position + dir) : b.CanPlaceInBottomArea(t, t.Position + dir)) t.Position += dir;
        return t.Position;
    }

    static Vector2I[] CellsAt(Tetromino p, Vector2I pos)
    {
        var t = p.Clone();
        t.Position = pos;
        return t.GetOccupiedCells();
    }

    /// <summary>Fills the rest of the rows the piece will land in, so its hard drop clears them; returns the rows.</summary>
    static List<int> FillRowsFor(GameBoard b, Tetromino p, bool top, bool onlyFullestRow = false)
    {
        var cells = CellsAt(p, Landing(b, p, top));
        var rows = cells.GroupBy(c => c.Y).OrderByDescending(g => g.Count()).ThenBy(g => top ? -g.Key : g.Key)
            .Select(g => g.Key).ToList();
        if (onlyFullestRow) rows = rows.Take(1).ToList();
        foreach (int y in rows)
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
                if (!cells.Contains(new Vector2I(x, y)) && b.GetCellValue(x, y) == 0) b.FillObstacleCell(x, y, TetrominoType.J);
        return rows;
    }

    static int MirrorCells(GameBoard b, int row)
    {
        int m = b.MiddleLine;
        int partner = row <= m ? m + 1 + (m - row) : m - (row - (m + 1));
        int n = 0;
        for (int x = 0; x < GameBoard.BOARD_WIDTH; x++) if (b.GetCellValue(x, partner) != 0) n++;
        return n;
    }

    /// <summary>Top piece: hard drop that clears one row; returns the points the rule gives (no bonus in play).</summary>
    int ClearOneTopRow()
    {
        var piece = _gm.TopTetromino;
        FillRowsFor(_gm.Board, piece, true, onlyFullestRow: true);
        int cells = Landing(_gm.Board, piece, true).Y - piece.Position.Y;
        Press(InputAction.TopHardDrop);
        return cells * 2;
    }

    void MoveFully(bool top, Vector2I dir)
    {
        for (int i = 0; i < 14; i++) Press(top ? (dir.X < 0 ? InputAction.TopMoveLeft : InputAction.TopMoveRight)
                                               : (dir.X < 0 ? InputAction.BottomMoveLeft : InputAction.BottomMoveRight));
    }

    /// <summary>
    /// A Marathon on the Fortress layout played only through InputManager: pieces are put aside at
    /// the walls until an I comes for the top, two vertical I fill the fortress gaps (columns 3
    /// and 9) and clear three rows. Returns the points of that last drop and what the rule says.
    /// </summary>
    (int got, int expected) PlayFortressRun()
    {
        GameManager.GlobalLevelLayout = LevelLayoutType.Fortress;
        Start(GameMode.Marathon, 4242);
        bool leftTop = true, leftBottom = true;
        int got = 0, expected = 0;
        foreach (int col in new[] { 3, 9 })
        {
            while (_gm.TopTetromino.Type != TetrominoType.I)
            {
                // Der nächste Stein geht an die Seite, die zuerst setzt: das I bekommt oben,
                // sonst die Seite mit weniger Steinen (die Linie bleibt ruhig)
                bool top = _gm.GetNextPiecesPreview(1)[0].Type == TetrominoType.I
                    || _gm.Board.TopPlayedStones <= _gm.Board.BottomPlayedStones;
                if (top) { MoveFully(true, leftTop ? Vector2I.Left : Vector2I.Right); leftTop = !leftTop; Press(InputAction.TopHardDrop); }
                else { MoveFully(false, leftBottom ? Vector2I.Left : Vector2I.Right); leftBottom = !leftBottom; Press(InputAction.BottomHardDrop); }
                Frames(2);
            }
            Press(InputAction.TopRotateRight);
            var cells = _gm.TopTetromino.GetOccupiedCells();
            for (int dx = cells[0].X; dx > col; dx--) Press(InputAction.TopMoveLeft);
            for (int dx = cells[0].X; dx < col; dx++) Press(InputAction.TopMoveRight);
            Seconds(1.6); // keine Gleichklang-Paarung mit dem letzten unteren Stein, noch keine Stille
            var piece = _gm.TopTetromino;
            int drop = Landing(_gm.Board, piece, true).Y - piece.Position.Y;
            int before = _gm.Score;
            int m = _gm.Board.MiddleLine;
            int resonance = col == 9 ? 12 * _gm.Level * (MirrorCells(_gm.Board, m) + MirrorCells(_gm.Board, m - 1) + MirrorCells(_gm.Board, m - 2)) : 0;
            Press(InputAction.TopHardDrop);
            got = _gm.Score - before;
            expected = drop * 2 + (col == 9 ? 500 * _gm.Level + resonance : 0);
        }
        Frames(30);
        return (got, expected);
    }

    /// <summary>The replay list's "▶ Ansehen" / "⚡" (MainMenu signal → Main.StartReplay → ReplayPlayerV2).</summary>
    ReplayPlayerV2 PlayFromList(string path, bool verify)
    {
        _menu.EmitSignal(verify ? MainMenu.SignalName.VerifyReplayRequested : MainMenu.SignalName.PlayReplayRequested, path);
        var player = _main.GetNode<ReplayPlayerV2>("ReplayPlayerV2");
        Assert.True(player.IsPlaying);
        return player;
    }

    /// <summary>Texts on the game screen (replay banner, verdict panel).</summary>
    string ScreenText() => string.Join("|", Walk(_main).OfType<Label>()
        .Where(l => GodotObject.IsInstanceValid(l) && !l.IsQueuedForDeletion()).Select(l => l.Text));

    // ----------------------------------------------------------------- jobs

    [Fact]
    public void Marathon_through_input_clears_lines_and_scores_by_the_rule()
    {
        var (got, expected) = PlayFortressRun();
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        Assert.Equal(3, _gm.Lines);
        Assert.Equal(expected, got);
        Assert.Equal(1, _gm.TriplesThisRun);
    }

    [Fact]
    public void Sprint_ends_when_the_clock_runs_out()
    {
        GameManager.SprintGlobalTimeLimit = 5f;
        int ended = 0;
        _gm.GameEnded += () => ended++;
        Start(GameMode.Sprint);
        Assert.True(_gm.IsSprintMode);
        Seconds(4);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        Assert.InRange(_gm.SprintTimeRemaining, 0.5f, 1.5f);
        Seconds(1.5);
        Assert.Equal(GameState.GameEnded, _gm.CurrentState);
        Assert.Equal(0f, _gm.SprintTimeRemaining);
        Assert.Equal(1, ended);
    }

    [Fact]
    public void Zen_clears_an_overflowing_side_instead_of_game_over()
    {
        Start(GameMode.Zen);
        int overflowSide = 0;
        _gm.ZenOverflow += s => overflowSide = s;
        for (int y = 0; y <= 14; y++) _gm.Board.FillObstacleCell(0, y, TetrominoType.L);
        var piece = _gm.BottomTetromino;
        int drop = piece.Position.Y - Landing(_gm.Board, piece, false).Y;
        Press(InputAction.BottomHardDrop);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        Assert.Equal(1, overflowSide);
        Assert.Equal(0, _gm.Board.CountFilledCells(true));
        Assert.Equal(drop * 2 - drop * 2 * 5 / 100, _gm.Score); // −5 % Punkte
        _gm.EndRunManually(); // "Lauf beenden & werten"
        Assert.Equal(GameState.GameEnded, _gm.CurrentState);

        // Ein zweiter Zen-Lauf aus dem Menü zeigt das Banner einmal
        Seconds(1);
        Click("Zum Hauptmenü");
        Start(GameMode.Zen);
        for (int y = 0; y <= 14; y++) _gm.Board.FillObstacleCell(0, y, TetrominoType.L);
        Press(InputAction.BottomHardDrop);
        Assert.Single(Walk(_main).OfType<Label>(), l => l.Text.Contains("Feld geleert") && !l.IsQueuedForDeletion());
    }

    [Fact]
    public void Pause_stops_the_run_and_resume_continues_it()
    {
        Start(GameMode.Marathon);
        Seconds(1);
        _gm.PauseGame();
        Assert.Equal(GameState.Paused, _gm.CurrentState);
        float t = _gm.GameTime;
        var pos = _gm.TopTetromino.Position;
        Press(InputAction.TopMoveLeft);
        Seconds(5);
        Assert.Equal(t, _gm.GameTime);
        Assert.Equal(pos, _gm.TopTetromino.Position);
        _gm.ResumeGame();
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        Seconds(1);
        Assert.True(_gm.GameTime > t);
    }

    [Fact]
    public void Leaving_a_run_drops_its_recording_and_ending_it_writes_the_replay()
    {
        Start(GameMode.Marathon);
        Seconds(2);
        Assert.True(ReplayRecorderV2.IsActive);
        _gm.CurrentState = GameState.Menu; // Main: zurück ins Hauptmenü
        Assert.False(ReplayRecorderV2.IsActive);

        int ended = 0;
        _gm.GameEnded += () => ended++;
        Start(GameMode.Marathon);
        for (int i = 0; i < 4; i++) { Press(InputAction.TopMoveLeft); Press(InputAction.TopHardDrop); Press(InputAction.BottomHardDrop); }
        Seconds(3);
        _gm.EndRunNow(); // Live-Gegner weg: an Ort und Stelle werten
        Assert.Equal(GameState.GameEnded, _gm.CurrentState);
        Assert.Equal(1, ended);
        Assert.StartsWith("user://replays_v2/", _gm.LastReplayPath);
        Assert.True(Godot.FileAccess.FileExists(_gm.LastReplayPath));
    }

    [Fact]
    public void In_run_controls_reach_the_pieces()
    {
        Start(GameMode.Marathon, 11);
        var top = _gm.TopTetromino;
        int x = top.Position.X, y = top.Position.Y;
        Press(InputAction.TopMoveLeft);
        Assert.Equal(x - 1, top.Position.X);
        Press(InputAction.TopRotateRight);
        Assert.Equal(1, top.Rotation);
        Press(InputAction.TopSoftDrop);
        Assert.Equal(y + 1, top.Position.Y);
        Assert.Equal(1, _gm.Score); // Soft Drop +1
        Assert.Equal(1, _gm.LastInputSide);

        string failed = null;
        _gm.SwapFailed += r => failed = r;
        Press(InputAction.SwapPieces); // keine Ladung
        Assert.False(string.IsNullOrEmpty(failed));

        Press(InputAction.HardDropBoth);
        Assert.Equal(1, _gm.Board.TopPlayedStones);
        Assert.Equal(1, _gm.Board.BottomPlayedStones);
        Assert.NotSame(top, _gm.TopTetromino);

        Press(InputAction.Restart); // R gehalten → neuer Lauf im selben Modus
        Assert.Equal(0, _gm.Score);
        Assert.Equal(0, _gm.Board.TopPlayedStones);
        Assert.Equal(GameState.Playing, _gm.CurrentState);

        // Swipes of 60 px in the top half: up hard-drops each time, down soft-drops one row as the finger lifts
        RemoveStartupDialogs();
        Frames(2); // a discovery card that came up is closed first
        Swipe(new Vector2(640, 200), new Vector2(640, 140));
        Swipe(new Vector2(640, 200), new Vector2(640, 140));
        Assert.Equal(2, _gm.Board.TopPlayedStones);
        int score = _gm.Score;
        Swipe(new Vector2(640, 140), new Vector2(640, 200));
        Seconds(1);
        Assert.Equal(score + 1, _gm.Score);
    }

    void Swipe(Vector2 from, Vector2 to)
    {
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = from, Pressed = true });
        Input.ParseInputEvent(new InputEventScreenDrag { Index = 0, Position = to });
        Frames(1);
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = to, Pressed = false });
        Frames(1);
    }

    /// <summary>A key as the host's `key` command sends it (pressed, a frame, released, a frame); held for <paramref name="hold"/> seconds.</summary>
    void Key(Key k, double hold = 0) => Hold(new InputEventKey { Keycode = k, PhysicalKeycode = k, KeyLabel = k, Pressed = true },
        new InputEventKey { Keycode = k, PhysicalKeycode = k, KeyLabel = k, Pressed = false }, hold);

    void Hold(InputEvent down, InputEvent up, double hold)
    {
        Input.ParseInputEvent(down);
        Frames(Math.Max(1, (int)Math.Round(hold * 60)));
        Input.ParseInputEvent(up);
        Frames(1);
    }

    /// <summary>Tests begin behind the alpha dialog: the startup dialogs leave the tree so the keys reach the game.</summary>
    void RemoveStartupDialogs()
    {
        foreach (var d in _main.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().ToList()) d.GetParent().RemoveChild(d);
    }

    [Fact]
    public void Keys_move_turn_drop_and_restart_the_pieces()
    {
        RemoveStartupDialogs();
        Start(GameMode.Marathon, 11);
        var top = _gm.TopTetromino;
        int x = top.Position.X, y = top.Position.Y;
        Key(Godot.Key.A);
        Assert.Equal(x - 1, top.Position.X);
        Key(Godot.Key.E);
        Assert.Equal(1, top.Rotation);
        Key(Godot.Key.S);
        Assert.Equal(y + 1, top.Position.Y);
        Assert.Equal(1, _gm.Score);
        Key(Godot.Key.W);
        Assert.Equal(1, _gm.Board.TopPlayedStones);
        Key(Godot.Key.R); // ein Tippen startet nicht neu
        Assert.Equal(1, _gm.Board.TopPlayedStones);
        Key(Godot.Key.R, 1.3); // gehalten → neuer Lauf
        Assert.Equal(0, _gm.Board.TopPlayedStones);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        // W held through a pause: the key's OS repeats drop no further piece
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.W, Pressed = true });
        Frames(1);
        _gm.PauseGame();
        _gm.ResumeGame();
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.W, Pressed = true, Echo = true });
        Frames(1);
        Assert.Equal(1, _gm.Board.TopPlayedStones);
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.W, Pressed = false });
    }

    /// <summary>A joypad button as the host's `button` command sends it; held for <paramref name="hold"/> seconds.</summary>
    void Button(JoyButton b, double hold = 0) => Hold(new InputEventJoypadButton { Device = 1, ButtonIndex = b, Pressed = true },
        new InputEventJoypadButton { Device = 1, ButtonIndex = b, Pressed = false }, hold);

    [Fact]
    public void Face_buttons_steer_the_bottom_piece_and_a_held_Y_places_one()
    {
        RemoveStartupDialogs();
        StandIn.ConnectJoypad(1);
        Start(GameMode.Marathon, 11);
        Seconds(0.5); // the InputManager takes the connected pad; the drop's debounce counts from the engine's start
        var bottom = _gm.BottomTetromino;
        int x = bottom.Position.X;
        Button(JoyButton.X);
        Assert.Equal(x - 1, bottom.Position.X);
        Button(JoyButton.A);
        Assert.Equal(1, _gm.Score);
        Button(JoyButton.Y, 1);
        Assert.Equal(1, _gm.Board.BottomPlayedStones);
        Button(JoyButton.Y);
        Assert.Equal(2, _gm.Board.BottomPlayedStones);
        Assert.Equal(0, _gm.Board.TopPlayedStones);
        var top = _gm.TopTetromino;
        int topX = top.Position.X;
        Button(JoyButton.DpadLeft, 0.6); // held while the sticks rest: repeats after the DAS delay
        Assert.True(top.Position.X < topX - 1);
        topX = top.Position.X;
        Key(Godot.Key.D, 0.6); // a held key repeats too
        Assert.True(top.Position.X > topX + 1);
        int score = _gm.Score;
        foreach (var (b, down) in new[] { (JoyButton.A, true), (JoyButton.DpadRight, true), (JoyButton.A, false), (JoyButton.DpadRight, false) })
        {
            Input.ParseInputEvent(new InputEventJoypadButton { Device = 1, ButtonIndex = b, Pressed = down });
            Frames(1);
        }
        Seconds(1); // A let go while the D-Pad was held: one soft drop, no more
        Assert.Equal(score + 1, _gm.Score);
        int turn = _gm.BottomTetromino.Rotation;
        for (int i = 0; i <= 30; i++) // a pulled trigger streams motion events, then is let go: one turn
        {
            Input.ParseInputEvent(new InputEventJoypadMotion { Device = 1, Axis = JoyAxis.TriggerRight, AxisValue = i < 30 ? 0.5f + i / 100f : 0 });
            Frames(1);
        }
        Assert.Equal((turn + 1) % 4, _gm.BottomTetromino.Rotation);
    }

    [Fact]
    public void A_key_reaches_a_split_screen_board()
    {
        RemoveStartupDialogs();
        _main.GetNode("LocalMultiplayerMenu").EmitSignal(LocalMultiplayerMenu.SignalName.StartLocalGame,
            (int)LocalMultiplayerMode.SplitScreenHorizontal, (int)GameMode.Marathon, new[] { "Anna", "Ben" }, 2);
        Frames(1);
        var p1 = _main.GetNode("LocalSplitScreenManager").GetChildren().OfType<GameManager>().First();
        Assert.Equal(GameState.Playing, p1.CurrentState);
        int y = p1.TopTetromino.Position.Y;
        Key(Godot.Key.S);
        Assert.Equal(y + 1, p1.TopTetromino.Position.Y);
        Assert.Equal(1, p1.Score);
        var p2 = _main.GetNode("LocalSplitScreenManager").GetChildren().OfType<GameManager>().Last();
        int p1Turn = p1.BottomTetromino.Rotation, p2Turn = p2.TopTetromino.Rotation;
        Key(Godot.Key.O); // player 1 turns the bottom piece; player 2's pieces stay
        Assert.NotEqual(p1Turn, p1.BottomTetromino.Rotation);
        Assert.Equal(p2Turn, p2.TopTetromino.Rotation);
        Key(Godot.Key.Key0); // player 2 turns the top piece left
        Assert.NotEqual(p2Turn, p2.TopTetromino.Rotation);
    }

    [Fact]
    public void Game_over_then_new_game_from_the_result_screen()
    {
        Start(GameMode.Marathon);
        int ended = 0;
        GameState stateAtSignal = GameState.Menu;
        _gm.GameEnded += () => { ended++; stateAtSignal = _gm.CurrentState; };
        for (int y = 0; y <= 14; y++) _gm.Board.FillObstacleCell(0, y, TetrominoType.L);
        Press(InputAction.BottomHardDrop); // oben bis in die Todeszone → Game Over
        Assert.Equal(1, ended);
        Assert.Equal(GameState.GameEnded, stateAtSignal);
        Press(InputAction.TopHardDrop); // nach dem Ende wirkt keine Eingabe mehr
        Assert.Equal(0, _gm.Board.TopPlayedStones);

        Frames(2);
        var again = Walk(_main).OfType<Button>().First(b => b.Text == "Neues Spiel" && b.IsVisibleInTree());
        again.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        Assert.Equal(GameMode.Marathon, _gm.CurrentMode);
        Assert.Equal(0, _gm.Board.CountFilledCells(true));
        Assert.Equal(0, _gm.Score);
    }

    /// <summary>Presses the visible button with this text, as a click does.</summary>
    void Click(string text) => Walk(_main).OfType<Button>().First(b => b.Text == text && b.IsVisibleInTree()).EmitSignal(BaseButton.SignalName.Pressed);

    [Fact]
    public void Tutorial_run_drives_its_tasks()
    {
        _menu.EmitSignal(MainMenu.SignalName.TutorialRequested);
        Assert.True(_gm.TutorialRunActive);
        Assert.Equal(GameState.Playing, _gm.CurrentState);
        var director = _main.GetNode<TutorialDirector>("TutorialDirector");
        Assert.True(_tree.Paused); // erste Karte: Steuerung wählen

        Click("⌨️ Tastatur");
        Assert.Equal(InputManager.AreaRestriction.TopOnly, _im.ControlledArea); // Aufgabe 1: nur oben
        Click("▶️ Fortfahren");
        Assert.False(_tree.Paused);

        Press(InputAction.BottomHardDrop); // gesperrt: unten spielt die KI
        Assert.Equal(0, _gm.Board.BottomPlayedStones);
        for (int i = 0; i < 5; i++) { Press(InputAction.TopHardDrop); Frames(3); }
        Seconds(2);
        Assert.Equal(InputManager.AreaRestriction.BottomOnly, _im.ControlledArea); // Aufgabe 2
        Assert.True(TutorialDirector.MinimalHudActive);
        director.Abort();
    }

    [Fact]
    public void Tutorial_middle_line_moves_for_a_newcomer()
    {
        Settings.Instance.ExperienceLevel = 0; // "Ich bin neu dabei"
        _menu.EmitSignal(MainMenu.SignalName.TutorialRequested);
        Click("⌨️ Tastatur");
        Click("▶️ Fortfahren");
        int line = _gm.Board.MiddleLine;
        for (int i = 0; i < 3; i++) Press(InputAction.TopHardDrop); // drei Steine mehr oben
        Assert.Equal(line - 1, _gm.Board.MiddleLine);
        _main.GetNode<TutorialDirector>("TutorialDirector").Abort();
    }

    [Fact]
    public void First_middle_line_shift_shows_its_discovery_card_once()
    {
        Start(GameMode.Marathon);
        for (int i = 0; i < 3; i++) Press(InputAction.TopHardDrop); // drei Steine mehr oben
        Assert.Equal(15, _gm.Board.MiddleLine);
        Assert.Single(Cards());
        Assert.True(_tree.Paused);
        Cards()[0].EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.False(_tree.Paused);
        var cfg = new ConfigFile();
        cfg.Load("user://discoveries.cfg");
        Assert.True((bool)cfg.GetValue("seen", "linie", false));
        Frames(2, closeCards: false);
        for (int i = 0; i < 2; i++) Press(InputAction.TopHardDrop); // Linie wandert weiter — keine zweite Karte
        Assert.Empty(Cards());
    }

    [Fact]
    public void Replay_plays_the_recorded_run_back()
    {
        PlayFortressRun();
        _gm.HardDropBottom(); // drop points after the last clear: no cl op brings the score along
        _gm.EndRunManually();
        string path = _gm.LastReplayPath;
        int score = _gm.Score, lines = _gm.Lines;
        string board = _gm.Board.CreateSnapshot();
        Assert.StartsWith("user://replays_v2/", path);

        var player = PlayFromList(path, verify: false);
        bool finished = false;
        player.Finished += () => finished = true;
        Assert.True(_gm.IsReplayPlayback);
        Press(InputAction.TopHardDrop); // Eingaben sind während der Wiedergabe gesperrt
        Seconds(8);
        Assert.Equal(lines, _gm.Lines);
        Assert.Equal(score, _gm.Score);
        Assert.Equal(board, _gm.Board.CreateSnapshot());
        Assert.Contains("Replay-Ende", ScreenText());
        player.Stop(); // ESC
        Assert.True(finished);
        Assert.False(_gm.IsReplayPlayback);
        Assert.True(_menu.Visible);
    }

    [Fact]
    public void DuoVerify_passes_a_recorded_run_and_fails_a_changed_one()
    {
        PlayFortressRun();
        _gm.EndRunManually();
        string path = _gm.LastReplayPath;
        int score = _gm.Score;

        var player = PlayFromList(path, verify: true);
        Frames(5);
        Assert.Contains("VERIFIZIERT", ScreenText());
        Assert.Equal(score, _gm.Score);
        Assert.Equal("", _gm.LastReplayError);
        player.Stop();
        Frames(1);

        // Behaupteter Endstand verändert
        string text = File.ReadAllText(Path.Combine(_userDir, path.Substring("user://".Length)));
        string changed = System.Text.RegularExpressions.Regex.Replace(text, "\"score\"\\s*:\\s*[0-9.]+", $"\"score\":{score + 5000}");
        Assert.NotEqual(text, changed);
        File.WriteAllText(Path.Combine(_userDir, "changed.duoreplay"), changed);
        PlayFromList("user://changed.duoreplay", verify: true);
        Frames(5);
        Assert.Contains("NICHT VERIFIZIERBAR", ScreenText());
        player.Stop();
        Frames(1);

        // Ein Lock an eine Lage, die der Stein so nicht erreicht (6 Reihen weiter von der Mittellinie)
        var lines = text.Split('\n').ToList();
        int lk = lines.FindIndex(l => l.Contains(";lk;"));
        var parts = lines[lk].Split(';');
        parts[5] = (int.Parse(parts[5]) + 6).ToString();
        lines[lk] = string.Join(";", parts);
        File.WriteAllText(Path.Combine(_userDir, "moved.duoreplay"), string.Join("\n", lines));
        PlayFromList("user://moved.duoreplay", verify: true);
        Frames(5);
        Assert.Contains("NICHT VERIFIZIERBAR", ScreenText());
        Assert.False(string.IsNullOrEmpty(_gm.LastReplayError));
        player.Stop();
    }

    [Fact]
    public void Command_line_verify_checks_the_file_and_quits()
    {
        PlayFortressRun();
        _gm.EndRunManually();
        string file = Path.Combine(Path.GetTempPath(), "duo-cli-" + Guid.NewGuid().ToString("N") + ".duoreplay");
        File.Copy(Path.Combine(_userDir, _gm.LastReplayPath.Substring("user://".Length)), file);
        try
        {
            using var cli = new GameplayTests(new[] { "--duoverify", file });
            cli.Seconds(3);
            Assert.True(cli._tree.QuitRequested);
            Assert.Equal(0, cli._tree.ExitCode);
            Assert.Contains("VERIFIZIERT", cli.ScreenText());
        }
        finally { File.Delete(file); StandIn.UserDir = _userDir; } // the outer fixture cleans its own folder
    }

    // ----------------------------------------------------------------- rules

    [Fact]
    public void Takt_rises_every_12_lines()
    {
        Start(GameMode.Marathon, 5);
        _gm.Board.ShiftsLocked = true; // Linie verankert
        for (int i = 0; i < 11; i++) { ClearOneTopRow(); _gm.Board.ClearBoard(); }
        Assert.Equal(11, _gm.Lines);
        Assert.Equal(1, _gm.Level);
        ClearOneTopRow();
        Assert.Equal(12, _gm.Lines);
        Assert.Equal(2, _gm.Level);
    }

    [Fact]
    public void Takt_rises_every_90_seconds_but_the_clock_only_up_to_7()
    {
        Start(GameMode.Zen);
        LongSeconds(89);
        Assert.Equal(1, _gm.Level);
        LongSeconds(2);
        Assert.Equal(2, _gm.Level);
        LongSeconds(90 * 6);
        Assert.Equal(7, _gm.Level);
        Assert.False(_gm.IsAtMaxSpeed);
    }

    [Fact]
    public void Clear_scores_base_times_Takt_with_gold_double()
    {
        GameManager.GlobalStartLevel = 3;
        Start(GameMode.Marathon, 21);
        int cleared = 0, points = 0;
        int[] rows = null;
        _gm.LineClearedSignal += (n, s, r) => { cleared = n; points = s; rows = r; };
        int dropPoints = ClearOneTopRow();
        Assert.Equal(1, cleared);
        Assert.Equal(new[] { 16 }, rows);
        Assert.Equal(100 * 3, points);
        Assert.Equal(dropPoints + 100 * 3, _gm.Score);

        _gm.TopTetromino.IsSpecial = true; // Gold in der Linie ×2
        int before = _gm.Score;
        dropPoints = ClearOneTopRow();
        Assert.Equal(dropPoints + 100 * 3 * 2, _gm.Score - before);
    }

    [Fact]
    public void Harmony_Gleichklang_and_resonance_add_as_the_help_says()
    {
        Start(GameMode.Marathon, 33);
        // Gleichklang: beide Seiten binnen 1,5 s → +40 × Takt
        int bonus = 0;
        _gm.GleichklangBonus += b => bonus = b;
        Press(InputAction.TopHardDrop);
        int before = _gm.Score;
        var bottom = _gm.BottomTetromino;
        int drop = bottom.Position.Y - Landing(_gm.Board, bottom, false).Y;
        Press(InputAction.BottomHardDrop);
        Assert.Equal(40, bonus);
        Assert.Equal(drop * 2 + 40, _gm.Score - before);

        // Harmonie: oben klären, dann binnen 4 Steinen unten → ×1,5; Resonanz +12 × Takt je Spiegel-Zelle
        Seconds(2);
        ClearOneTopRow();
        Seconds(2);
        var piece = _gm.BottomTetromino;
        var row = FillRowsFor(_gm.Board, piece, false, onlyFullestRow: true)[0];
        int mirror = MirrorCells(_gm.Board, row);
        int d = piece.Position.Y - Landing(_gm.Board, piece, false).Y;
        before = _gm.Score;
        Press(InputAction.BottomHardDrop);
        Assert.True(_gm.Board.LastClearWasHarmonic);
        Assert.Equal(d * 2 + 150 + 12 * mirror, _gm.Score - before);
    }

    [Fact]
    public void Stille_adds_20_percent_and_Drehmoment_doubles_the_clear()
    {
        Start(GameMode.Marathon, 44);
        Seconds(4.2); // kein Stein seit 4 s → Stille bereit
        Assert.True(_gm.StilleReady);
        int before = _gm.Score;
        int drop = ClearOneTopRow();
        Assert.True(_gm.LastClearHadStille);
        Assert.Equal(drop + 100 + 20, _gm.Score - before);

        // Drehmoment: ein O unter einem Überhang, zuletzt gedreht
        int seed = 1;
        do Start(GameMode.Marathon, seed++); while (_gm.TopTetromino.Type != TetrominoType.O);
        var o = _gm.TopTetromino;
        while (_gm.MoveTopTetromino(Vector2I.Down)) { }
        var cells = o.GetOccupiedCells();
        int lowRow = cells.Max(c => c.Y), highRow = cells.Min(c => c.Y);
        _gm.Board.FillObstacleCell(cells[0].X, highRow - 1, TetrominoType.T); // der Überhang
        for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            if (!cells.Contains(new Vector2I(x, lowRow))) _gm.Board.FillObstacleCell(x, lowRow, TetrominoType.J);
        Assert.True(_gm.RotateTopTetromino(true));
        before = _gm.Score;
        _gm.SoftDropTop(); // blockiert → rastet ein
        Assert.True(_gm.LastClearWasDrehmoment);
        Assert.Equal(100 * 2, _gm.Score - before);
    }

    [Fact]
    public void Swap_costs_a_charge_earned_by_clears_once_per_piece_at_most_3()
    {
        Start(GameMode.Marathon, 55);
        _gm.Board.ShiftsLocked = true;
        Assert.False(_gm.CanSwapPieces());
        ClearOneTopRow();
        Assert.Equal(1, _gm.SwapCharges);
        var top = _gm.TopTetromino;
        var bottom = _gm.BottomTetromino;
        Vector2I swappedTop = default;
        _gm.PiecesSwapped += (t, b, tt, bt) => swappedTop = t;
        Press(InputAction.SwapPieces);
        Assert.Same(bottom, _gm.TopTetromino);
        Assert.Same(top, _gm.BottomTetromino);
        Assert.Equal(new Vector2I(5, GameBoard.TOP_SPAWN_START), swappedTop); // frisch von den Enden
        Assert.Equal(0, _gm.SwapCharges);
        for (int i = 0; i < 4; i++) ClearOneTopRow();
        Assert.Equal(3, _gm.SwapCharges); // höchstens 3 auf Vorrat
        Press(InputAction.SwapPieces);
        string failed = null;
        _gm.SwapFailed += r => failed = r;
        Press(InputAction.SwapPieces); // derselbe Stein: nur ein Tausch
        Assert.NotNull(failed);
        Assert.Equal(2, _gm.SwapCharges);
    }
}
