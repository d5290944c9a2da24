/*
 * Drives the local play modes end to end through a GameFixture. Tests emit the menus' signals,
 * press buttons found by their visible text, and step or run the tree. They then check what the
 * screens show and what was written to the files under StandIn.UserDir. Walk, Shown and Texts read
 * the screen, while Press, Choose, Key and Pick stand in for input. PlayMarathon, StartSplitRace,
 * StartHotSeat, SetUpTournament and OpenCoopForTwo bring a fresh fixture to a known screen. After
 * a signal, a test usually steps the tree once before asserting, and a few helpers read or write
 * private fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

/// <summary>
/// Local jobs run from Main as the host creates it, behind the alpha dialog: the menus'
/// own signals and buttons, the GameManagers they create per player, and what the screens then show.
/// </summary>
public class LocalPlayJobsTests
{
    // ---- helpers -------------------------------------------------------------------------------

    static IEnumerable<Node> Walk(Node n)
    {
        // Depth-first and parent before children. GetChildren(true) also yields internal children
        // such as a dialog's own OK button and LineEdit, which Press and Visible would otherwise
        // never reach.
        yield return n;
        // The order of this recursion matters: Texts joins lines in it, and Visible<T> picks the
        // last match in it.
        foreach (var c in n.GetChildren(true)) foreach (var d in Walk(c)) yield return d;
    }

    /// <summary>
    /// A node counts as shown only if it and every ancestor that is a CanvasItem or Window has
    /// Visible set; plain Node ancestors never hide anything.
    /// </summary>
    static bool Shown(Node n)
    {
        // Climbs until GetParent returns null past the root, so a node outside the tree is judged
        // only by itself and its detached ancestors.
        for (var x = n; x != null; x = x.GetParent())
            if (x is CanvasItem ci && !ci.Visible || x is Window w && !w.Visible) return false;
        // Reached only when no hidden CanvasItem or Window was found on the whole way up.
        return true;
    }

    /// <summary>The visible texts below a node, as the player reads them.</summary>
    static string Texts(Node node) => string.Join("\n", Walk(node).Where(Shown).Select(n => n switch
    {
        Label l => l.Text, Button b => b.Text, RichTextLabel r => r.Text, LineEdit e => e.Text,
        ItemList list => string.Join("\n", Enumerable.Range(0, list.ItemCount).Select(list.GetItemText)), _ => null
    }).Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>Presses the visible button whose text contains the given text.</summary>
    static void Press(Node root, string text)
    {
        // Contains is a case-sensitive substring match, and First takes the earliest in walk
        // order, so "Weiter" also matches "▶ Weiter" or "Weiter →". BaseButtons that are not
        // Buttons have no text and are skipped, and First throws if nothing matches.
        var button = Walk(root).OfType<BaseButton>().Where(Shown)
            .First(b => (b as Button)?.Text?.Contains(text) == true);
        // Emitting Pressed runs the connected handlers at once, with no focus, input event or
        // Disabled check involved.
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Takes the last shown match in walk order, such as a dialog most recently added under root;
    /// this throws when none is shown.
    /// </summary>
    static T Visible<T>(Node root) where T : Node => Walk(root).OfType<T>().Last(Shown);

    /// <summary>Sets up an OptionButton as its scene file would (the scenes are not in the project) and selects an item.</summary>
    static void Choose(OptionButton option, int index, params string[] items)
    {
        // Items are added only to an empty selector, so choosing twice on the same node keeps one
        // copy of the list.
        if (option.ItemCount == 0) foreach (var item in items) option.AddItem(item);
        // OptionButton.Select does not emit ItemSelected by itself, so the menu's handler is
        // reached only through the explicit emit below.
        option.Select(index);
        // The index is passed as long, the integer width Godot signals carry.
        option.EmitSignal(OptionButton.SignalName.ItemSelected, (long)index);
    }

    /// <summary>Drops the pieces of one board straight down, a frame between drops, until it ends.</summary>
    static void DropUntilEnd(GameFixture game, GameManager gm, int maxDrops = 400)
    {
        // Stops as soon as the state leaves Playing, or after maxDrops iterations. A board that
        // never ends just falls through, and the caller's assertions catch it.
        for (int i = 0; i < maxDrops && gm.CurrentState == GameState.Playing; i++)
        {
            // Both halves are dropped on each pass, so the board fills from the top and bottom
            // play areas alike.
            gm.HardDropTop();
            gm.HardDropBottom();
            // One frame between drops gives the next pieces time to spawn before they are dropped.
            game.Tree.Step();
        }
    }

    /// <summary>A Marathon run as the main menu starts it, played to its end, then back to the menu.</summary>
    static GameManager PlayMarathon(GameFixture game)
    {
        // Starts the run the way the menu's own start button would, through its StartGame signal
        // with the mode as an int.
        var menu = game.Get<MainMenu>("MainMenu");
        menu.EmitSignal(MainMenu.SignalName.StartGame, (int)GameMode.Marathon);
        game.Tree.Step();
        // The first-run dialog is optional. FirstOrDefault and ?. press its OK button only when a
        // visible AcceptDialog with that OK text exists, and do nothing otherwise.
        var firstRun = Walk(game.Main).OfType<AcceptDialog>().FirstOrDefault(d => d.Visible && d.OkButtonText.Contains("Direkt losspielen"));
        firstRun?.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var gm = game.Get<GameManager>("GameManager");
        // The state must already be Playing after the one step; the drops below would skip it
        // otherwise.
        Assert.Equal(GameState.Playing, gm.CurrentState);
        // Two seconds of game time pass before dropping.
        game.Tree.RunSeconds(2);
        DropUntilEnd(game, gm);
        // Checks that 400 drop rounds were enough to end the run.
        Assert.Equal(GameState.GameEnded, gm.CurrentState);
        // The renderer's ReturnToMainMenu signal brings the player back, so stat and menu screens
        // read afterwards show the finished run.
        game.Get<GameRenderer>("GameScene/GameRenderer").EmitSignal(GameRenderer.SignalName.ReturnToMainMenu);
        game.Tree.Step();
        // Returned so callers can compare screen numbers with this run's Score.
        return gm;
    }

    /// <summary>
    /// Each test builds its own fixture through this method, and disposes it through using.
    /// </summary>
    static GameFixture NewGame()
    {
        var game = new GameFixture();
        game.Tree.Step();
        game.Tree.Step(); // the deferred game data services
        return game;
    }

    // ---- one test per job ----------------------------------------------------------------------

    [Fact]
    public void StatisticsScreenShowsTheFinishedRun()
    {
        using var game = NewGame();
        var gm = PlayMarathon(game);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowStats);
        game.Tree.Step();
        var screen = Texts(game.Get<UserStatisticsMenu>("UserStatisticsMenu"));
        // Texts puts a label and its value on consecutive lines. The trailing newline keeps a
        // count of 1 from matching 10 or 12.
        Assert.Contains($"Spiele gespielt\n1\n", screen);
        // N0 uses the current culture's group separator, so a score of 12345 is expected as
        // "12,345" under en-US. With one run, the highest score and the total are the same number.
        Assert.Contains($"Höchster Score\n{gm.Score:N0}\n", screen);
        Assert.Contains($"Gesamtscore\n{gm.Score:N0}\n", screen);
    }

    [Fact]
    public void AchievementsScreenShowsWhatARunUnlocked()
    {
        using var game = NewGame();
        PlayMarathon(game);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowAchievements);
        game.Tree.Step();
        var screen = Texts(game.Get<AchievementMenu>("AchievementMenu"));
        // Matches the title line, exactly one further line of any text, then the unlocked mark.
        // Empty texts are dropped by Texts, so that middle line always has content.
        Assert.Matches(@"Erste Schritte\n[^\n]*\n✔ FREI", screen);
        // Takes the first line containing "abgeschlossen", which throws if there is none, and
        // requires that its counter does not start at zero.
        Assert.DoesNotContain("(0/", screen.Split('\n').First(l => l.Contains("abgeschlossen")));
    }

    [Fact]
    public void DuoTowerClimbsAFloorOnTheMenuCard()
    {
        using var game = NewGame();
        // FloorsDone is static and is read before the run. The check compares against this value
        // rather than a fixed floor, so earlier runs in the same process don't matter.
        int before = DuoTowerManager.FloorsDone;
        PlayMarathon(game);
        Assert.True(DuoTowerManager.FloorsDone > before);
        // The menu card's text is built from the same two static values the manager exposes.
        Assert.Contains($"Etage {DuoTowerManager.FloorsDone} von {DuoTowerManager.TotalFloors}", Texts(game.Get<MainMenu>("MainMenu")));
        // Spaces are stripped so both "floor": 3 and "floor":3 in the saved JSON match.
        Assert.Contains($"\"floor\":{DuoTowerManager.FloorsDone}", System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "duo_tower.json")).Replace(" ", ""));
    }

    [Fact]
    public void ProfileShowsNameAndTotals()
    {
        using var game = NewGame();
        var gm = PlayMarathon(game);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowProfileMenu);
        game.Tree.Step();
        var profile = game.Get<ProfileMenu>("ProfileMenu");
        // The profile screen must be shown after one step.
        Assert.True(profile.Visible);
        var screen = Texts(profile);
        Assert.Contains("Gast-Spieler", screen);
        // One Marathon run gives a count of exactly 1 game.
        Assert.Contains($"🎮 1 Spiele", screen);
        Assert.Contains($"{gm.Score:N0} Punkte gesamt", screen);
    }

    [Fact]
    public void RenameRefusesShortAndBlockedNamesAndAgainWithin30Days()
    {
        using var game = NewGame();
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowProfileMenu);
        game.Tree.Step();
        var profile = game.Get<ProfileMenu>("ProfileMenu");

        // Two letters with spaces around them. The refusal must keep the dialog visible and show
        // the length rule.
        var dialog = Rename(game, profile, "  Al ");   // too short or blocked: refused, the dialog stays open
        Assert.True(dialog.Visible);
        Assert.Contains("Mindestens 3 Zeichen", Texts(dialog));
        // The same dialog is reused: the text goes into its visible LineEdit, and OK is pressed
        // again.
        Visible<LineEdit>(dialog).Text = "SystemAdmin";
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        // A blocked name gets its own message in the same dialog.
        Assert.Contains("nicht erlaubt", Texts(dialog));
        // Hidden so that the dialog the next Rename opens is the one Visible<AcceptDialog> finds.
        dialog.Hide();
        Rename(game, profile, "Annika");              // the first own name replaces the guest name freely
        Rename(game, profile, "Bernadette");          // a real rename starts the 30 days
        // The stored display name is checked through ProfileManager, and the profile screen must
        // show it too.
        Assert.Equal("Bernadette", game.Get<ProfileManager>("ProfileManager").CurrentUser.DisplayName);
        Assert.Contains("Bernadette", Texts(profile));

        // A third rename right after a real one must be refused, leaving the stored name as it
        // was.
        var refused = Rename(game, profile, "Carla");
        Assert.Equal("Bernadette", game.Get<ProfileManager>("ProfileManager").CurrentUser.DisplayName);
        // The refusal text is read from the dialog that Rename returned.
        Assert.Contains("Namensänderung erst wieder in 30 Tagen", Texts(refused));
    }

    /// <summary>The profile's rename dialog: type the name, press OK; returns the dialog.</summary>
    static AcceptDialog Rename(GameFixture game, ProfileMenu profile, string name)
    {
        // Press finds the button by a substring of its text among the profile's shown buttons.
        Press(profile, "Namen ändern");
        // The last shown dialog under the profile is the one just opened, because a hidden earlier
        // dialog is skipped.
        var dialog = Visible<AcceptDialog>(profile);
        Visible<LineEdit>(dialog).Text = name;
        // Whether the dialog closes is up to the OK handler. Callers check the dialog's Visible
        // and texts afterwards.
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        // One step lets the rename handling finish before the caller checks.
        game.Tree.Step();
        return dialog;
    }

    /// <summary>Turns the top piece until its two rows nearest the middle line can be filled around it, then fills them (a two-line clear set up by hand).</summary>
    static void SetUpTwoLineClear(GameManager gm) => SetUpClear(gm, 2);

    static void SetUpClear(GameManager gm, int lines)
    {
        for (int turn = 0; turn < 4; turn++)
        {
            // A clone is moved, so the live piece keeps its position for the real hard drop.
            var landed = gm.TopTetromino.Clone();
            while (gm.Board.CanPlaceInTopArea(landed, landed.Position + Vector2I.Down)) landed.Position += Vector2I.Down;
            // The occupied cells are taken at the landing spot, so their Y values are the rows the
            // piece will fill.
            var cells = landed.GetOccupiedCells();
            // The largest Y is the row the piece reaches last while falling down in the top area.
            int low = cells.Max(c => c.Y);
            var lowCols = cells.Where(c => c.Y == low).Select(c => c.X).ToHashSet();
            var upCols = cells.Where(c => c.Y == low - 1).Select(c => c.X).ToHashSet();
            // Requiring lowCols to be a subset of upCols ensures that no cell under the upper row
            // is left open once both rows are filled around the piece.
            if (upCols.Count > 0 && lowCols.IsSubsetOf(upCols))
            {
                // The private _grid array is fetched by reflection and indexed [row, column].
                // Writing into it changes the board the GameManager plays on.
                var grid = (int[,])typeof(GameBoard).GetField("_grid", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(gm.Board);
                for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
                {
                    // Every column the piece won't cover in its lowest row gets value 1, so
                    // landing completes that row. Value 1 is not the 8 that GarbageCells counts.
                    if (!lowCols.Contains(x)) grid[low, x] = 1;
                    // The row above is filled only for a two-line set-up, following the same rule.
                    if (lines == 2 && !upCols.Contains(x)) grid[low - 1, x] = 1;
                }
                // Stops at the first fitting orientation, leaving the live piece turned that way
                // for the caller's drop.
                return;
            }
            // Turns the live piece, so the next pass clones the new orientation.
            gm.RotateTopTetromino(true);
        }
        // Reached only when none of the four orientations fit.
        throw new InvalidOperationException("no orientation for a two-line clear");
    }

    /// <summary>Anna (keyboard) against Ben (controller 0), side by side, Marathon; attackItem = the optional attack selector's item.</summary>
    static (LocalSplitScreenManager, GameManager, GameManager) StartSplitRace(GameFixture game, int attackItem = -1)
    {
        // The menu node is fetched before the main menu's signal opens it, so the visibility check
        // below applies to this instance.
        var local = game.Get<LocalMultiplayerMenu>("LocalMultiplayerMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowLocalMultiplayer);
        game.Tree.Step();
        Assert.True(local.Visible);
        StandIn.ConnectJoypad(0); // player 2 needs a controller on a PC
        // Item 0 is the side-by-side layout, and the four items mirror the selector's list.
        Choose(local.GetNode<OptionButton>("%ModeSelector"), 0, "Horizontal", "Vertikal", "Grid", "Duo-Battle");
        Choose(local.GetNode<OptionButton>("%GameTypeSelector"), 0, "Marathon", "Sprint", "Versus");
        // A negative attackItem skips the attack selector entirely, so the menu runs without one.
        if (attackItem >= 0)
        {
            // UniqueNameInOwner together with Owner = local lets the menu resolve this node as
            // %AttackModeSelector. Owner is set only after AddChild, because the node must first
            // sit under the owner.
            var attack = new OptionButton { Name = "AttackModeSelector", UniqueNameInOwner = true };
            local.GetNode("%MenuContainer").AddChild(attack);
            attack.Owner = local;
            Choose(attack, attackItem, "Löcher", "Müll", "Beides", "Aus");
        }
        var count = local.GetNode<SpinBox>("%PlayerCountSelector");
        // Min and max are set before Value, since a SpinBox clamps Value to its range.
        count.MinValue = 2; count.MaxValue = 4; count.Value = 2;
        // The name fields are taken in walk order. At least two must exist, or the indexing below
        // throws.
        var names = Walk(local.GetNode("%PlayerNamesContainer")).OfType<LineEdit>().ToList();
        names[0].Text = "Anna"; names[1].Text = "Ben";
        local.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();

        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        // The split screen must replace the menu, not lie on top of it.
        Assert.True(split.Visible && !local.Visible);
        // GameManager children are taken in child order, so the first is Anna's board and the
        // second is Ben's.
        var boards = split.GetChildren().OfType<GameManager>().ToList();
        Assert.Equal(2, boards.Count);
        return (split, boards[0], boards[1]);
    }

    /// <summary>
    /// Counts cells of value 8 on the whole board, row by row. Cells written by SetUpClear hold 1
    /// and are never counted.
    /// </summary>
    static int GarbageCells(GameManager gm) => Enumerable.Range(0, GameBoard.BOARD_HEIGHT)
        .Sum(y => Enumerable.Range(0, GameBoard.BOARD_WIDTH).Count(x => gm.Board.GetCellValue(x, y) == 8));

    [Fact]
    public void SplitScreenRaceWithOneSeedSendsPressureOnATwoLineClear()
    {
        using var game = NewGame();
        var (split, p1, p2) = StartSplitRace(game);
        // Both boards draw from one seed, so they begin with the same piece type.
        Assert.Equal(p1.CurrentRunSeed, p2.CurrentRunSeed);
        Assert.Equal(p1.TopTetromino.Type, p2.TopTetromino.Type);

        SetUpTwoLineClear(p1);
        // Ben's stone count in the top half is recorded before Anna's clear sends anything.
        int p2TopStones = p2.Board.TopPlayedStones;
        p1.HardDropTop();
        game.Tree.Step();
        // The hand-made set-up gives Anna exactly two lines on one drop.
        Assert.Equal(2, p1.Lines);
        Assert.True(p2.Board.TopPlayedStones > p2TopStones);          // gaps: pressure on the same half
        // On Ben's middle line, BOARD_WIDTH - 2 cells must hold 8; with a width of 10, that is 8
        // garbage cells and two gaps.
        Assert.Equal(GameBoard.BOARD_WIDTH - 2, Enumerable.Range(0, GameBoard.BOARD_WIDTH).Count(x => p2.Board.GetCellValue(x, p2.Board.MiddleLine) == 8)); // a garbage row with 2 gaps
        Assert.Contains("Anna erhöht den Druck", Texts(split));

        // Ben's board fills up first, so Anna wins.
        DropUntilEnd(game, p2);
        // Two seconds let the match end play out before the result text is read.
        game.Tree.RunSeconds(2);
        Assert.Contains("Anna gewinnt das Match!", Texts(split));
        var saved = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "local_matches.json"));
        Assert.Contains("Anna", saved);
        // The quotes make "Ben" match only as a whole JSON string in the stats file.
        Assert.Contains("\"Ben\"", System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "player_stats.json")));
        // The first shown button containing "Weiter" closes the result and returns to the main
        // menu.
        Press(split, "Weiter");
        game.Tree.Step();
        Assert.True(game.Get<MainMenu>("MainMenu").Visible);
    }

    /// <summary>A key press handed to one node's _Input, as the engine would (the alpha dialog holds the real keyboard).</summary>
    static void Key(GameFixture game, Node node, Key key)
    {
        // Only this node's _Input sees the event, which is a single press with no release.
        node._Input(new InputEventKey { Keycode = key, Pressed = true });
        // A step after the key lets any deferred reaction happen before the caller checks.
        game.Tree.Step();
    }

    /// <summary>The hot-seat menu as a player fills it (mode index as in the scene's selector), then start.</summary>
    static (HotSeatManager, GameManager) StartHotSeat(GameFixture game, int mode, params string[] players)
    {
        var menu = game.Get<HotSeatMenu>("HotSeatMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowHotSeat);
        game.Tree.Step();
        Assert.True(menu.Visible);
        // The mode index picks how turns pass, in the order of the four items listed.
        Choose(menu.GetNode<OptionButton>("%HotSeatModeSelector"), mode, "Jeder Stein", "Jede Reihe", "Game Over", "Zeit");
        Choose(menu.GetNode<OptionButton>("%GameTypeSelector"), 0, "Marathon", "Sprint", "Time Attack");
        var count = menu.GetNode<SpinBox>("%PlayerCountSpinner");
        // Value is clamped to 2..4, so more than four names would leave the extra names without a
        // slot.
        count.MinValue = 2; count.MaxValue = 4; count.Value = players.Length;
        var names = Walk(menu.GetNode("%PlayerNamesContainer")).OfType<LineEdit>().ToList();
        // Needs at least as many name fields as players, or the indexing throws.
        for (int i = 0; i < players.Length; i++) names[i].Text = players[i];
        menu.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var hotSeat = game.Get<HotSeatManager>("HotSeatManager");
        Assert.True(hotSeat.Visible);
        // One GameManager under the hot-seat node serves every player, and each turn swaps the
        // totals shown on it.
        return (hotSeat, hotSeat.GetNode<GameManager>("HotSeatGameManager"));
    }

    [Fact]
    public void HotSeatSwitchKeepsEachPlayersTotals()
    {
        using var game = NewGame();
        var (hotSeat, gm) = StartHotSeat(game, 0, "Anna", "Ben");
        Assert.Contains("Anna ist dran!", Texts(hotSeat));

        gm.HardDropTop();                       // Anna places a piece: the next one spawns, Ben's turn comes
        int anna = gm.Score;
        Assert.True(anna > 0);
        // The step lets the manager notice the turn change and show the handover.
        game.Tree.Step();
        Assert.Contains("Wechsel zu Ben", Texts(hotSeat));
        // During the handover the shared board is paused.
        Assert.Equal(GameState.Paused, gm.CurrentState);
        Key(game, hotSeat, Godot.Key.Space);              // skip the wait
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Contains("Ben ist dran!", Texts(hotSeat));
        Assert.Equal(0, gm.Score);               // Ben starts from his own total

        gm.HardDropBottom();
        int ben = gm.Score;
        game.Tree.RunSeconds(2.5);               // the wait runs out by itself
        Assert.Contains("Anna ist dran!", Texts(hotSeat));
        Assert.Equal(anna, gm.Score);            // Anna's total is back
        // The hot-seat screen shows the restored total, formatted with N0.
        Assert.Contains($"Punkte: {anna:N0}", Texts(hotSeat));
        // Anna's second drop ends her turn. After the wait, Ben's stored total comes back
        // unchanged.
        gm.HardDropTop();
        game.Tree.RunSeconds(2.5);
        Assert.Equal(ben, gm.Score);

        // Every row: the turn passes once the player has cleared four lines in it.
        Press(hotSeat, "Beenden");
        // After Beenden, one step passes before the hot-seat menu is opened again for the
        // row-based mode.
        game.Tree.Step();
        (hotSeat, gm) = StartHotSeat(game, 1, "Anna", "Ben");
        // Two lines in the row-based mode are not enough, so the turn must stay with Anna.
        SetUpTwoLineClear(gm);
        gm.HardDropTop();
        game.Tree.Step();
        Assert.Contains("Anna ist dran!", Texts(hotSeat));
        // A second two-line clear brings the count to 4, which passes the turn.
        SetUpTwoLineClear(gm);
        gm.HardDropTop();
        game.Tree.Step();
        Assert.Equal(4, gm.Lines);
        Assert.Contains("Wechsel zu Ben", Texts(hotSeat));
    }

    /// <summary>Fills the setup steps of the tournament menu as a player does and presses start.</summary>
    static TournamentSetupMenu SetUpTournament(GameFixture game, string name, int type, params string[] players) => SetUpTournament(game, name, type, 0, players);

    /// <summary>
    /// The short overload passes format 0, Best of 1. Format indices follow the items listed below.
    /// </summary>
    static TournamentSetupMenu SetUpTournament(GameFixture game, string name, int type, int format, params string[] players)
    {
        var setup = game.Get<TournamentSetupMenu>("TournamentSetupMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowTournamentSetup);
        game.Tree.Step();
        Assert.True(setup.Visible);
        var count = setup.GetNode<SpinBox>("%PlayerCountSpinner");
        // Min and max before Value, because of clamping. The range allows 2 to 16 players.
        count.MinValue = 2; count.MaxValue = 16; count.Value = players.Length;
        // Only shown inputs are counted, and their number must equal the player count.
        var inputs = Walk(setup.GetNode("%PlayersContainer")).OfType<LineEdit>().Where(Shown).ToList();
        Assert.Equal(players.Length, inputs.Count);
        for (int i = 0; i < players.Length; i++) inputs[i].Text = players[i];
        // The first "Weiter →" moves from the player list to the name and type step.
        Press(setup, "Weiter →");
        var nameInput = setup.GetNode<LineEdit>("%TournamentNameInput");
        nameInput.Text = name;
        // Setting Text from code does not emit TextChanged, so the menu only learns the name
        // through this explicit emit.
        nameInput.EmitSignal(LineEdit.SignalName.TextChanged, name);
        Choose(setup.GetNode<OptionButton>("%TournamentTypeSelector"), type, "K.-o.", "Doppel-K.-o.", "Jeder gegen jeden");
        Choose(setup.GetNode<OptionButton>("%TournamentFormatSelector"), format, "Best of 1", "Best of 3", "Best of 5", "Best of 7");
        Choose(setup.GetNode<OptionButton>("%GameTypeSelector"), 0, "Marathon", "Sprint", "Time Attack", "Versus");
        // The second "Weiter →" moves on to the summary, which the callers read.
        Press(setup, "Weiter →");
        return setup;
    }

    [Fact]
    public void TournamentSetupStartsTheTournamentWithItsPlayers()
    {
        using var game = NewGame();
        var setup = SetUpTournament(game, "Sofa-Cup", 0, "Anna", "Ben", "Cem", "Dana");
        // [\s\S]* spans lines. A knockout with n players has n - 1 matches, so four players give
        // 3. The players are listed as bullets in entry order.
        Assert.Matches(@"Sofa-Cup[\s\S]*Matches gesamt: 3[\s\S]*Anna\n• Ben\n• Cem\n• Dana", Texts(setup));
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();

        var tournament = game.Get<TournamentManager>("TournamentManager");
        Assert.True(tournament.Visible && !setup.Visible);
        Assert.Contains("Sofa-Cup", Texts(tournament));
        Assert.Contains("Als Nächstes: Anna gegen Ben", Texts(tournament));
        // Starting the tournament adds its players to known_players.cfg.
        Assert.Contains("Dana", System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "known_players.cfg")));
    }

    [Fact]
    public void FourPlayerKnockoutReachesAWinner()
    {
        using var game = NewGame();
        var setup = SetUpTournament(game, "Sofa-Cup", 0, "Anna", "Ben", "Cem", "Dana");
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var tournament = game.Get<TournamentManager>("TournamentManager");
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");

        // Each match: player 2's board fills up first, so player 1 goes on.
        foreach (var (p1, p2) in new[] { ("Anna", "Ben"), ("Cem", "Dana"), ("Anna", "Cem") })
        {
            // Player 1 always wins, so the order is Anna against Ben, Cem against Dana, then Anna
            // against Cem in the final.
            Assert.Contains($"Als Nächstes: {p1} gegen {p2}", Texts(tournament));
            Press(tournament, "Nächstes Match starten");
            game.Tree.Step();
            Assert.True(split.Visible);
            var boards = split.GetChildren().OfType<GameManager>().ToList();
            Assert.Equal(2, boards.Count);
            // Only the second board is played to its end, so the second-named player loses.
            DropUntilEnd(game, boards[1]);
            game.Tree.RunSeconds(2);
            Assert.Contains($"{p1} gewinnt das Match!", Texts(split));
            Press(split, "Weiter");
            game.Tree.Step();
            // Weiter must lead back to the tournament view, with the split screen hidden.
            Assert.True(tournament.Visible && !split.Visible);
        }
        var results = Texts(tournament);
        Assert.Contains("Turnierergebnisse", results);
        // Anna won both of her matches, so she is ranked first with 2-0.
        Assert.Matches(@"Anna[\s\S]*1\. Anna \(2-0\)", results);
    }

    [Fact]
    public void BestOf3MatchGoesOnToItsNextGameUntilItHasAChampion()
    {
        using var game = NewGame();
        // Format item 1 is Best of 3 for the two players.
        var setup = SetUpTournament(game, "Sofa-Cup", 0, 1, "Anna", "Ben");
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var tournament = game.Get<TournamentManager>("TournamentManager");
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        foreach (int loser in new[] { 1, 0, 1 }) // Ben, Anna, Ben: 2 - 1
        {
            Assert.Contains("Als Nächstes: Anna gegen Ben", Texts(tournament));
            Press(tournament, "Nächstes Match starten");
            game.Tree.Step();
            // The loser index picks the GameManager by child order: 0 is Anna's board and 1 is
            // Ben's. A Best of 3 ends when one player has two wins.
            DropUntilEnd(game, split.GetChildren().OfType<GameManager>().ToList()[loser]);
            game.Tree.Step();
        }
        // After 2-1 for Anna, the tournament view names her champion.
        Assert.Contains("Champion\nAnna", Texts(tournament));
    }

    /// <summary>Opens a name slot's ▾ picker and clicks the entry with this text.</summary>
    static void Pick(MenuButton picker, string entry)
    {
        // Emits AboutToPopup as opening the picker would, so the entries are in place before the
        // popup is read.
        picker.EmitSignal(MenuButton.SignalName.AboutToPopup);
        var popup = picker.GetPopup();
        // An exact text match is needed, and First throws if the entry is missing.
        int index = Enumerable.Range(0, popup.ItemCount).First(i => popup.GetItemText(i) == entry);
        popup.EmitSignal(PopupMenu.SignalName.IndexPressed, (long)index);
    }

    /// <summary>The local-multiplayer menu from the main menu, set to Duo-Battle (co-op) for two players, player 2 on a controller.</summary>
    static LocalMultiplayerMenu OpenCoopForTwo(GameFixture game)
    {
        // No step happens here, so each caller steps the tree itself before reading the menu.
        var local = game.Get<LocalMultiplayerMenu>("LocalMultiplayerMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowLocalMultiplayer);
        StandIn.ConnectJoypad(0);
        // Item 3 is Duo-Battle, the co-op layout.
        Choose(local.GetNode<OptionButton>("%ModeSelector"), 3, "Horizontal", "Vertikal", "Grid", "Duo-Battle");
        var count = local.GetNode<SpinBox>("%PlayerCountSelector");
        count.MinValue = 2; count.MaxValue = 4; count.Value = 2;
        return local;
    }

    /// <summary>
    /// Reads the private _dasDelay by reflection. The tests compare it with 0.08 for 80 ms, so the
    /// value is in seconds.
    /// </summary>
    static float Das(InputManager input) =>
        (float)typeof(InputManager).GetField("_dasDelay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(input);

    [Fact]
    public void NewRosterPlayerWithOwnTimingPlaysAndIsKnownLater()
    {
        using var game = NewGame();
        var local = OpenCoopForTwo(game);
        game.Tree.Step();
        // The second shown row of name slots belongs to player 2.
        var row2 = local.GetNode("%PlayerNamesContainer").GetChildren().OfType<HBoxContainer>().Where(Shown).ElementAt(1);

        // Choosing the new-player entry opens a dialog that asks for the name.
        Pick(row2.GetChildren().OfType<MenuButton>().Single(), "➕ Neuer Spieler …");
        var dialog = Visible<AcceptDialog>(local);
        Visible<LineEdit>(dialog).Text = "Cem";
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        // Confirming the dialog puts the new name into the slot's own LineEdit.
        Assert.Equal("Cem", row2.GetChildren().OfType<LineEdit>().Single().Text);

        // The ⏱ button in the same row opens that player's timing dialog.
        Press(row2, "⏱");
        var timing = Visible<AcceptDialog>(local);
        var spins = Walk(timing).OfType<SpinBox>().ToList();
        // The first SpinBox is DAS and the second is ARR, matching the preview line checked below.
        spins[0].Value = 80; spins[1].Value = 10;
        Assert.Contains("Wirksam für Cem: DAS 80 ms · ARR 10 ms", Texts(timing));
        timing.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var saved = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "local_players.cfg"));
        // The roster stores the timing under the player's name. Spaces are stripped before
        // matching.
        Assert.Contains("Cem_das=80", saved.Replace(" ", ""));

        local.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        Assert.Contains("Cem spielt UNTEN", Texts(split));
        // 80 ms set in the dialog arrives as 0.08 on the bottom co-op input, compared to 3
        // decimals.
        Assert.Equal(0.08f, Das(split.GetNode<InputManager>("CoopInputManager_Bottom")), 3);

        // Known later: the hot-seat menu offers Cem in its name picker.
        split.EmitSignal(LocalSplitScreenManager.SignalName.BackToMenu);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowHotSeat);
        // Takes the second row in child order, without the Shown filter.
        var hotSeatRow = game.Get<HotSeatMenu>("HotSeatMenu").GetNode("%PlayerNamesContainer").GetChildren().OfType<HBoxContainer>().ElementAt(1);
        Pick(hotSeatRow.GetChildren().OfType<MenuButton>().Single(), "Cem");
        Assert.Equal("Cem", hotSeatRow.GetChildren().OfType<LineEdit>().Single().Text);
    }

    // ---- rules and branches the jobs rest on ---------------------------------------------------

    [Fact]
    public void HotSeatTurnsByTimeUseTheActivePlayersOwnTimingOnTheHotSeatInput()
    {
        using var game = NewGame();
        LocalPlayerRoster.SetTiming("Cem", 80, 10); // as the roster's ⏱ dialog stores it
        var timeRow = game.Get<HotSeatMenu>("HotSeatMenu").GetNode<SpinBox>("%TimeSwitchSpinner");
        // MaxValue is raised before Value, since Value is clamped. This gives a 5 s turn.
        timeRow.MaxValue = 300; timeRow.Value = 5;
        // Mode 3 passes the turn after a fixed time.
        var (hotSeat, gm) = StartHotSeat(game, 3, "Anna", "Cem");
        var input = hotSeat.GetInputManager();
        // The input manager's DAS as it stands before any turn.
        float global = Das(input);

        // After 4 s of a 5 s turn, the countdown shows one second left.
        game.Tree.RunSeconds(4);
        Assert.Contains("Anna ist dran!", Texts(hotSeat));
        Assert.Contains("Wechsel in 1s", Texts(hotSeat));
        game.Tree.RunSeconds(3.5);                     // 5 s turn, then the 2 s handover
        Assert.Contains("Cem ist dran!", Texts(hotSeat));
        // During Cem's turn, the shared input manager takes Cem's 80 ms.
        Assert.Equal(0.08f, Das(input), 3);
        // Cem's turn runs from 7 s to 12 s and the handover to 14 s. At 15 s Anna plays again,
        // with the DAS from before.
        game.Tree.RunSeconds(7.5);
        Assert.Contains("Anna ist dran!", Texts(hotSeat));
        Assert.Equal(global, Das(input), 3);
    }

    [Fact]
    public void CoopOverlayPausesRestartsWithTheSameSeatsAndLeavesToTheMenu()
    {
        using var game = NewGame();
        var local = OpenCoopForTwo(game);
        var names = Walk(local.GetNode("%PlayerNamesContainer")).OfType<LineEdit>().ToList();
        names[0].Text = "Anna"; names[1].Text = "Ben";
        local.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        // The co-op run has one GameManager for both players.
        var coop = split.GetNode<GameManager>("CoopGameManager");

        // Esc, handed to the split screen's _Input, pauses the shared run.
        Key(game, split, Godot.Key.Escape);
        Assert.Equal(GameState.Paused, coop.CurrentState);
        Assert.Contains("⏸ Pause", Texts(split));
        // The ▶ sign keeps Press from taking another button that contains "Weiter".
        Press(split, "▶ Weiter");
        game.Tree.Step();
        Assert.Equal(GameState.Playing, coop.CurrentState);

        // Bens Controller (unten) geht verloren: der gemeinsame Lauf hält an
        split.GetNode<InputManager>("CoopInputManager_Bottom").EmitSignal(InputManager.SignalName.AssignedControllerDisconnected, 0, 1);
        // Emitting the input manager's disconnect signal directly must pause the shared run and
        // show the pause overlay.
        Assert.Equal(GameState.Paused, coop.CurrentState);
        Assert.Contains("⏸ Pause", Texts(split));
        Press(split, "▶ Weiter");
        game.Tree.Step();

        DropUntilEnd(game, coop);
        // The end screen lists both names and the joint score, formatted with N0.
        Assert.Contains($"Gemeinsamer Lauf beendet\nAnna + Ben\n{coop.Score:N0} Punkte", Texts(split));
        Press(split, "Nochmal");
        game.Tree.Step();
        // Nochmal adds a new GameManager, the last child. It must be a fresh instance that is
        // playing.
        var again = split.GetChildren().OfType<GameManager>().Last();
        Assert.NotSame(coop, again);
        Assert.Equal(GameState.Playing, again.CurrentState);
        // The restart keeps the seats, so Ben stays at the bottom on his controller.
        Assert.Contains("Ben spielt UNTEN (Controller 1)", Texts(split));

        DropUntilEnd(game, again);
        Press(split, "Zum Menü");
        game.Tree.Step();
        // Zum Menü must hide the split screen and show the main menu.
        Assert.True(game.Get<MainMenu>("MainMenu").Visible && !split.Visible);
    }

    [Fact]
    public void TeamTournamentPlaysBothTeamsOnTheSameRackAndTheHigherScoreWins()
    {
        using var game = NewGame();
        var setup = SetUpTournament(game, "Team-Cup", 0, "Anna", "Ben", "Cem", "Dana");
        // The team checkbox is found by its text anywhere under the setup menu.
        var team = Walk(setup).OfType<CheckBox>().First(c => c.Text.Contains("Team-Turnier"));
        team.ButtonPressed = true;
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var tournament = game.Get<TournamentManager>("TournamentManager");
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        // With the team option, four players become two pairs, listed in entry order.
        Assert.Contains("Als Nächstes: Anna & Ben gegen Cem & Dana", Texts(tournament));

        Press(tournament, "Nächstes Match starten");
        game.Tree.Step();
        var team1 = split.GetNode<GameManager>("CoopGameManager");
        Assert.Contains("Anna spielt OBEN", Texts(split));
        // Team 1's seed is kept so the check below can compare it with team 2's run.
        int seed = team1.CurrentRunSeed;
        team1.HardDropTop();                      // team 1 scores a little more than nothing, then tops out
        DropUntilEnd(game, team1);
        Assert.DoesNotContain("Nochmal", Texts(split));  // the tournament hands over instead
        // The handover dialog is the last shown AcceptDialog under the tournament view.
        var handover = Visible<AcceptDialog>(tournament);
        Assert.Contains("Jetzt seid ihr dran: Cem & Dana", handover.DialogText);
        handover.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var team2 = split.GetChildren().OfType<GameManager>().Last();
        Assert.Contains("Cem spielt OBEN", Texts(split));
        // Both teams play the same seed, so they face the same pieces.
        Assert.Equal(seed, team2.CurrentRunSeed);
        team2.EndRunManually();                   // team 2 gives up at 0 points
        game.Tree.Step();
        // Team 1 has more than 0 points, so it is named champion.
        Assert.Contains("Champion\nAnna & Ben", Texts(tournament));
    }

    [Fact]
    public void AttackModeGapsOnlySendsNoGarbageAndASingleLineSendsNothing()
    {
        using var game = NewGame();
        var (split, p1, p2) = StartSplitRace(game, attackItem: 0);   // item 0 = gaps only
        // Selector item 0 must set the static attack mode to 1.
        Assert.Equal(1, GameManager.GlobalVersusAttackMode);

        // A single line is set up and cleared, and nothing must reach Ben's board.
        SetUpClear(p1, 1);
        p1.HardDropTop();
        Assert.Equal(1, p1.Lines);
        Assert.Equal(0, p2.Board.TopPlayedStones + p2.Board.BottomPlayedStones);

        // Two more lines bring Anna to 3 in total. In this mode a two-line clear sends one stone
        // and no garbage cells.
        SetUpClear(p1, 2);
        p1.HardDropTop();
        Assert.Equal(3, p1.Lines);
        Assert.Equal(1, p2.Board.TopPlayedStones);
        Assert.Equal(0, GarbageCells(p2));
    }

    [Fact]
    public void LocalMatchesUnlockTheirAchievements()
    {
        using var game = NewGame();
        // Two players give a single match.
        var setup = SetUpTournament(game, "Duell", 0, "Anna", "Ben");
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var tournament = game.Get<TournamentManager>("TournamentManager");
        Press(tournament, "Nächstes Match starten");
        game.Tree.Step();
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        // The last GameManager is Ben's board. It ends, so Anna wins the match and the tournament.
        DropUntilEnd(game, split.GetChildren().OfType<GameManager>().Last());
        game.Tree.Step();
        Assert.Contains("Champion\nAnna", Texts(tournament));

        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowAchievements);
        game.Tree.Step();
        var achievements = game.Get<AchievementMenu>("AchievementMenu");
        // The multiplayer tab must be opened before these achievements are listed.
        Press(achievements, "Mehrspieler");
        game.Tree.Step();
        var screen = Texts(achievements);
        // Both achievements must show the unlocked mark, read the same way as the single-player
        // one earlier.
        Assert.Matches(@"Geselliger Typ\n[^\n]*\n✔ FREI", screen);
        Assert.Matches(@"Turniersieger\n[^\n]*\n✔ FREI", screen);
    }

    [Fact]
    public void SplitScreenPauseHoldsBothBoardsAndEndLeavesToTheMenu()
    {
        using var game = NewGame();
        var (split, p1, p2) = StartSplitRace(game);
        // Finds the Pause button, then climbs to its ancestor that is a direct child of the split
        // screen.
        Node bar = Walk(split).OfType<Button>().First(b => b.Text == "Pause");
        while (bar.GetParent() != split) bar = bar.GetParent();
        Assert.True(split.GetNode("SplitScreenHBox").GetIndex() < bar.GetIndex()); // the boards lie under the bar, Pause/Beenden stay clickable
        game.Tree.RunSeconds(1);
        Press(split, "Pause");
        // The game times are taken right after pausing. Two more seconds must not change either
        // one.
        float t1 = p1.GameTime, t2 = p2.GameTime;
        game.Tree.RunSeconds(2);
        Assert.Equal((GameState.Paused, GameState.Paused), (p1.CurrentState, p2.CurrentState));
        // Exact float equality is intended, since a paused board must not add any time at all.
        Assert.Equal((t1, t2), (p1.GameTime, p2.GameTime));
        Assert.Contains("Pausiert", Texts(split));
        Key(game, split, Godot.Key.Escape);          // Esc resumes all boards
        Assert.Equal((GameState.Playing, GameState.Playing), (p1.CurrentState, p2.CurrentState));

        // Beenden leaves before any board has ended.
        Press(split, "Beenden");
        game.Tree.Step();
        Assert.True(game.Get<MainMenu>("MainMenu").Visible && !split.Visible);
        // Both boards go back to Menu state, not GameEnded.
        Assert.Equal((GameState.Menu, GameState.Menu), (p1.CurrentState, p2.CurrentState));
        var matches = System.IO.Path.Combine(StandIn.UserDir, "local_matches.json");
        Assert.DoesNotContain("Anna", System.IO.File.Exists(matches) ? System.IO.File.ReadAllText(matches) : "");  // an abandoned match is no result
    }

    [Fact]
    public void VersusBoardsUseEachPlayersOwnTiming()
    {
        using var game = NewGame();
        LocalPlayerRoster.SetTiming("Ben", 120, 20);   // as the roster's ⏱ dialog stores it
        var (split, p1, p2) = StartSplitRace(game);
        // The input managers come in player order, Anna first.
        var inputs = split.GetInputManagers();
        // Anna has no stored timing, so her board uses the global value.
        Assert.Equal(LocalPlayerRoster.GlobalTiming(split).das, Das(inputs[0]), 3);
        // Ben's stored 120 ms arrives as 0.12 on his own input manager.
        Assert.Equal(0.12f, Das(inputs[1]), 3);
    }

    [Fact]
    public void RandomPlayersFillEverySlotWithDistinctNamesThatThenPlay()
    {
        using var game = NewGame();
        // The names A1 to A4 only fill the list, so the random draw has slots to replace.
        var setup = SetUpTournament(game, "Los-Cup", 0, "A1", "A2", "A3", "A4");
        setup.GetNode<Button>("%RandomizePlayersButton").EmitSignal(BaseButton.SignalName.Pressed);
        // Reads the first four name fields in walk order after the draw.
        var drawn = Walk(setup.GetNode("%PlayersContainer")).OfType<LineEdit>().Take(4).Select(e => e.Text).ToList();
        // All four drawn names must be different, and none of the typed ones may remain.
        Assert.Equal(4, drawn.Distinct().Count());
        Assert.DoesNotContain("A1", drawn);
        Assert.Contains($"• {drawn[0]}\n• {drawn[1]}\n• {drawn[2]}\n• {drawn[3]}", Texts(setup));
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        // The first pairing uses the first two drawn names.
        Assert.Contains($"Als Nächstes: {drawn[0]} gegen {drawn[1]}", Texts(game.Get<TournamentManager>("TournamentManager")));
    }

    [Fact]
    public void HotSeatOnGameOverGivesTheNextPlayerAFreshBoardAndNamesTheWinner()
    {
        using var game = NewGame();
        // Mode 2 passes the turn only when the player's board ends.
        var (hotSeat, gm) = StartHotSeat(game, 2, "Anna", "Ben");
        // Anna plays her board to its end, and her score is kept for the saved match.
        DropUntilEnd(game, gm);
        int anna = gm.Score;
        Assert.Contains("Wechsel zu Ben", Texts(hotSeat));
        Key(game, hotSeat, Godot.Key.Space);
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Contains("Ben ist dran!", Texts(hotSeat));
        // Ben gets a fresh board starting at 0 points.
        Assert.Equal(0, gm.Score);
        gm.EndRunManually();                       // Ben stops at 0 points
        // 3.5 s let the match end and return to the main menu.
        game.Tree.RunSeconds(3.5);
        Assert.True(game.Get<MainMenu>("MainMenu").Visible);
        var stats = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "local_matches.json"));
        // The indented JSON has a space after each colon, hence the spacing in the expected text.
        Assert.Contains("\"WinnerPlayer\": 1", stats);
        Assert.Contains($"\"Player1Score\": {anna}", stats);

        // A third player's turn leaves the second player's stored numbers alone.
        (hotSeat, gm) = StartHotSeat(game, 2, "Anna", "Ben", "Cem");
        // Anna gives up at once, and the Space press skips the wait to Ben's turn.
        gm.EndRunManually();
        Key(game, hotSeat, Godot.Key.Space);
        gm.HardDropTop();
        int ben = gm.Score;
        // Ben ends after one dropped piece, so his score is the points of that drop.
        gm.EndRunManually();
        Key(game, hotSeat, Godot.Key.Space);
        Assert.Contains("Cem ist dran!", Texts(hotSeat));
        // Cem plays out the last turn, which ends the match.
        DropUntilEnd(game, gm);
        game.Tree.RunSeconds(3.5);
        stats = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "local_matches.json"));
        // The trailing comma keeps Ben's score from matching only the start of a longer number.
        Assert.Contains($"\"Player2Score\": {ben},", stats);
    }
}
