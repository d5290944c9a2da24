using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;


/// <summary>
/// Local jobs (J31-J43) run from Main as the host creates it, behind the alpha dialog: the menus'
/// own signals and buttons, the GameManagers they create per player, and what the screens then show.
/// </summary>
public class LocalPlayJobsTests
{
    // ---- helpers -------------------------------------------------------------------------------

    static IEnumerable<Node> Walk(Node n)
    {
        yield return n;
        foreach (var c in n.GetChildren(true)) foreach (var d in Walk(c)) yield return d;
    }

    static bool Shown(Node n)
    {
        for (var x = n; x != null; x = x.GetParent())
            if (x is CanvasItem ci && !ci.Visible || x is Window w && !w.Visible) return false;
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
        var button = Walk(root).OfType<BaseButton>().Where(Shown)
            .First(b => (b as Button)?.Text?.Contains(text) == true);
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    static T Visible<T>(Node root) where T : Node => Walk(root).OfType<T>().Last(Shown);

    /// <summary>Sets up an OptionButton as its scene file would (the scenes are not in the project) and selects an item.</summary>
    static void Choose(OptionButton option, int index, params string[] items)
    {
        if (option.ItemCount == 0) foreach (var item in items) option.AddItem(item);
        option.Select(index);
        option.EmitSignal(OptionButton.SignalName.ItemSelected, (long)index);
    }

    /// <summary>Drops the pieces of one board straight down, a frame between drops, until it ends.</summary>
    static void DropUntilEnd(GameFixture game, GameManager gm, int maxDrops = 400)
    {
        for (int i = 0; i < maxDrops && gm.CurrentState == GameState.Playing; i++)
        {
            gm.HardDropTop();
            gm.HardDropBottom();
            game.Tree.Step();
        }
    }

    /// <summary>A Marathon run as the main menu starts it, played to its end, then back to the menu.</summary>
    static GameManager PlayMarathon(GameFixture game)
    {
        var menu = game.Get<MainMenu>("MainMenu");
        menu.EmitSignal(MainMenu.SignalName.StartGame, (int)GameMode.Marathon);
        game.Tree.Step();
        var firstRun = Walk(game.Main).OfType<AcceptDialog>().FirstOrDefault(d => d.Visible && d.OkButtonText.Contains("Direkt losspielen"));
        firstRun?.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var gm = game.Get<GameManager>("GameManager");
        Assert.Equal(GameState.Playing, gm.CurrentState);
        game.Tree.RunSeconds(2);
        DropUntilEnd(game, gm);
        Assert.Equal(GameState.GameEnded, gm.CurrentState);
        game.Get<GameRenderer>("GameScene/GameRenderer").EmitSignal(GameRenderer.SignalName.ReturnToMainMenu);
        game.Tree.Step();
        return gm;
    }

    static GameFixture NewGame()
    {
        // The tower and the roster are static: a fresh process would load them from the fresh user:// folder.
        typeof(DuoTowerManager).GetProperty("CurrentFloor").SetValue(null, -1);
        typeof(LocalPlayerRoster).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        var game = new GameFixture();
        game.Tree.Step();
        game.Tree.Step(); // the deferred game data services
        return game;
    }

    // ---- one test per job ----------------------------------------------------------------------

    [Fact]
    public void J34_StatisticsScreenShowsTheFinishedRun()
    {
        using var game = NewGame();
        var gm = PlayMarathon(game);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowStats);
        game.Tree.Step();
        var screen = Texts(game.Get<UserStatisticsMenu>("UserStatisticsMenu"));
        Assert.Contains($"Spiele gespielt\n1\n", screen);
        Assert.Contains($"Höchster Score\n{gm.Score:N0}\n", screen);
        Assert.Contains($"Gesamtscore\n{gm.Score:N0}\n", screen);
    }

    [Fact]
    public void J35_AchievementsScreenShowsWhatARunUnlocked()
    {
        using var game = NewGame();
        PlayMarathon(game);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowAchievements);
        game.Tree.Step();
        var screen = Texts(game.Get<AchievementMenu>("AchievementMenu"));
        Assert.Matches(@"Erste Schritte[\s\S]*✔ FREI", screen);
        Assert.DoesNotContain("(0/", screen.Split('\n').First(l => l.Contains("abgeschlossen")));
    }

    [Fact]
    public void J37_DuoTowerClimbsAFloorOnTheMenuCard()
    {
        using var game = NewGame();
        int before = DuoTowerManager.FloorsDone;
        PlayMarathon(game);
        Assert.True(DuoTowerManager.FloorsDone > before);
        Assert.Contains($"Etage {DuoTowerManager.FloorsDone} von {DuoTowerManager.TotalFloors}", Texts(game.Get<MainMenu>("MainMenu")));
        Assert.Contains($"\"floor\":{DuoTowerManager.FloorsDone}", System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "duo_tower.json")).Replace(" ", ""));
    }

    [Fact]
    public void J31_ProfileShowsNameAndTotals()
    {
        using var game = NewGame();
        var gm = PlayMarathon(game);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowProfileMenu);
        game.Tree.Step();
        var profile = game.Get<ProfileMenu>("ProfileMenu");
        Assert.True(profile.Visible);
        var screen = Texts(profile);
        Assert.Contains("Gast-Spieler", screen);
        Assert.Contains($"🎮 1 Spiele", screen);
        Assert.Contains($"{gm.Score:N0} Punkte gesamt", screen);
    }

    [Fact]
    public void J32_RenameIsRefusedWithin30Days()
    {
        using var game = NewGame();
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowProfileMenu);
        game.Tree.Step();
        var profile = game.Get<ProfileMenu>("ProfileMenu");

        void Rename(string name)
        {
            Press(profile, "Namen ändern");
            var dialog = Visible<AcceptDialog>(profile);
            Visible<LineEdit>(dialog).Text = name;
            dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
            game.Tree.Step();
        }

        Rename("Annika");
        Assert.Equal("Annika", game.Get<ProfileManager>("ProfileManager").CurrentUser.DisplayName);
        Assert.Contains("Annika", Texts(profile));

        Rename("Bernadette");
        Assert.Equal("Annika", game.Get<ProfileManager>("ProfileManager").CurrentUser.DisplayName);
        var refused = Visible<AcceptDialog>(profile);
        Assert.Contains("Namensänderung erst wieder in 30 Tagen", Texts(refused));
    }

    /// <summary>Turns the top piece until its two rows nearest the middle line can be filled around it, then fills them (a two-line clear set up by hand).</summary>
    static void SetUpTwoLineClear(GameManager gm)
    {
        for (int turn = 0; turn < 4; turn++)
        {
            var landed = gm.TopTetromino.Clone();
            while (gm.Board.CanPlaceInTopArea(landed, landed.Position + Vector2I.Down)) landed.Position += Vector2I.Down;
            var cells = landed.GetOccupiedCells();
            int low = cells.Max(c => c.Y);
            var lowCols = cells.Where(c => c.Y == low).Select(c => c.X).ToHashSet();
            var upCols = cells.Where(c => c.Y == low - 1).Select(c => c.X).ToHashSet();
            if (upCols.Count > 0 && lowCols.IsSubsetOf(upCols))
            {
                var grid = (int[,])typeof(GameBoard).GetField("_grid", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(gm.Board);
                for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
                {
                    if (!lowCols.Contains(x)) grid[low, x] = 1;
                    if (!upCols.Contains(x)) grid[low - 1, x] = 1;
                }
                return;
            }
            gm.RotateTopTetromino(true);
        }
        throw new InvalidOperationException("no orientation for a two-line clear");
    }

    [Fact]
    public void J39_SplitScreenRaceWithOneSeedSendsPressureOnATwoLineClear()
    {
        using var game = NewGame();
        var local = game.Get<LocalMultiplayerMenu>("LocalMultiplayerMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowLocalMultiplayer);
        game.Tree.Step();
        Assert.True(local.Visible);
        StandIn.ConnectJoypad(0); // player 2 needs a controller on a PC
        Choose(local.GetNode<OptionButton>("%ModeSelector"), 0, "Horizontal", "Vertikal", "Grid", "Duo-Battle");
        Choose(local.GetNode<OptionButton>("%GameTypeSelector"), 0, "Marathon", "Sprint", "Versus");
        var count = local.GetNode<SpinBox>("%PlayerCountSelector");
        count.MinValue = 2; count.MaxValue = 4; count.Value = 2;
        var names = Walk(local.GetNode("%PlayerNamesContainer")).OfType<LineEdit>().ToList();
        names[0].Text = "Anna"; names[1].Text = "Ben";
        local.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();

        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        Assert.True(split.Visible && !local.Visible);
        var boards = split.GetChildren().OfType<GameManager>().ToList();
        Assert.Equal(2, boards.Count);
        var (p1, p2) = (boards[0], boards[1]);
        Assert.Equal(p1.CurrentRunSeed, p2.CurrentRunSeed);
        Assert.Equal(p1.TopTetromino.Type, p2.TopTetromino.Type);

        SetUpTwoLineClear(p1);
        int p2TopStones = p2.Board.TopPlayedStones;
        p1.HardDropTop();
        game.Tree.Step();
        Assert.Equal(2, p1.Lines);
        Assert.True(p2.Board.TopPlayedStones > p2TopStones);          // gaps: pressure on the same half
        Assert.Equal(GameBoard.BOARD_WIDTH - 2, Enumerable.Range(0, GameBoard.BOARD_WIDTH).Count(x => p2.Board.GetCellValue(x, p2.Board.MiddleLine) == 8)); // a garbage row with 2 gaps
        Assert.Contains("Anna erhöht den Druck", Texts(split));

        DropUntilEnd(game, p2);
        game.Tree.RunSeconds(2);
        Assert.Contains("Anna gewinnt das Match!", Texts(split));
        var saved = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "local_matches.json"));
        Assert.Contains("Anna", saved);
        Assert.Contains("\"Ben\"", System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "player_stats.json")));
        Press(split, "Weiter");
        game.Tree.Step();
        Assert.True(game.Get<MainMenu>("MainMenu").Visible);
    }

    /// <summary>A key press handed to one node's _Input, as the engine would (the alpha dialog holds the real keyboard).</summary>
    static void Key(GameFixture game, Node node, Key key)
    {
        node._Input(new InputEventKey { Keycode = key, Pressed = true });
        game.Tree.Step();
    }

    /// <summary>The hot-seat menu as a player fills it (mode index as in the scene's selector), then start.</summary>
    static (HotSeatManager, GameManager) StartHotSeat(GameFixture game, int mode, params string[] players)
    {
        var menu = game.Get<HotSeatMenu>("HotSeatMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowHotSeat);
        game.Tree.Step();
        Assert.True(menu.Visible);
        Choose(menu.GetNode<OptionButton>("%HotSeatModeSelector"), mode, "Jeder Stein", "Jede Reihe", "Game Over", "Zeit");
        Choose(menu.GetNode<OptionButton>("%GameTypeSelector"), 0, "Marathon", "Sprint", "Time Attack");
        var count = menu.GetNode<SpinBox>("%PlayerCountSpinner");
        count.MinValue = 2; count.MaxValue = 4; count.Value = players.Length;
        var names = Walk(menu.GetNode("%PlayerNamesContainer")).OfType<LineEdit>().ToList();
        for (int i = 0; i < players.Length; i++) names[i].Text = players[i];
        menu.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var hotSeat = game.Get<HotSeatManager>("HotSeatManager");
        Assert.True(hotSeat.Visible);
        return (hotSeat, hotSeat.GetNode<GameManager>("HotSeatGameManager"));
    }

    [Fact]
    public void J41_HotSeatSwitchKeepsEachPlayersTotals()
    {
        using var game = NewGame();
        var (hotSeat, gm) = StartHotSeat(game, 0, "Anna", "Ben");
        Assert.Contains("Anna ist dran!", Texts(hotSeat));

        gm.HardDropTop();                       // Anna places a piece: the next one spawns, Ben's turn comes
        int anna = gm.Score;
        Assert.True(anna > 0);
        game.Tree.Step();
        Assert.Contains("Wechsel zu Ben", Texts(hotSeat));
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
        Assert.Contains($"Punkte: {anna:N0}", Texts(hotSeat));
        gm.HardDropTop();
        game.Tree.RunSeconds(2.5);
        Assert.Equal(ben, gm.Score);
    }

    /// <summary>Fills the setup steps of the tournament menu as a player does and presses start.</summary>
    static TournamentSetupMenu SetUpTournament(GameFixture game, string name, int type, params string[] players)
    {
        var setup = game.Get<TournamentSetupMenu>("TournamentSetupMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowTournamentSetup);
        game.Tree.Step();
        Assert.True(setup.Visible);
        var count = setup.GetNode<SpinBox>("%PlayerCountSpinner");
        count.MinValue = 2; count.MaxValue = 16; count.Value = players.Length;
        var inputs = Walk(setup.GetNode("%PlayersContainer")).OfType<LineEdit>().Where(Shown).ToList();
        Assert.Equal(players.Length, inputs.Count);
        for (int i = 0; i < players.Length; i++) inputs[i].Text = players[i];
        Press(setup, "Weiter →");
        var nameInput = setup.GetNode<LineEdit>("%TournamentNameInput");
        nameInput.Text = name;
        nameInput.EmitSignal(LineEdit.SignalName.TextChanged, name);
        Choose(setup.GetNode<OptionButton>("%TournamentTypeSelector"), type, "K.-o.", "Doppel-K.-o.", "Jeder gegen jeden");
        Choose(setup.GetNode<OptionButton>("%TournamentFormatSelector"), 0, "Best of 1", "Best of 3", "Best of 5", "Best of 7");
        Choose(setup.GetNode<OptionButton>("%GameTypeSelector"), 0, "Marathon", "Sprint", "Time Attack", "Versus");
        Press(setup, "Weiter →");
        return setup;
    }

    [Fact]
    public void J42_TournamentSetupStartsTheTournamentWithItsPlayers()
    {
        using var game = NewGame();
        var setup = SetUpTournament(game, "Sofa-Cup", 0, "Anna", "Ben", "Cem", "Dana");
        Assert.Matches(@"Sofa-Cup[\s\S]*Matches gesamt: 3[\s\S]*Anna\n• Ben\n• Cem\n• Dana", Texts(setup));
        setup.GetNode<Button>("%StartTournamentButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();

        var tournament = game.Get<TournamentManager>("TournamentManager");
        Assert.True(tournament.Visible && !setup.Visible);
        Assert.Contains("Sofa-Cup", Texts(tournament));
        Assert.Contains("Als Nächstes: Anna gegen Ben", Texts(tournament));
        Assert.Contains("Dana", System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "known_players.cfg")));
    }

    [Fact]
    public void J43_FourPlayerKnockoutReachesAWinner()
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
            Assert.Contains($"Als Nächstes: {p1} gegen {p2}", Texts(tournament));
            Press(tournament, "Nächstes Match starten");
            game.Tree.Step();
            Assert.True(split.Visible);
            var boards = split.GetChildren().OfType<GameManager>().ToList();
            Assert.Equal(2, boards.Count);
            DropUntilEnd(game, boards[1]);
            game.Tree.RunSeconds(2);
            Assert.Contains($"{p1} gewinnt das Match!", Texts(split));
            Press(split, "Weiter");
            game.Tree.Step();
            Assert.True(tournament.Visible && !split.Visible);
        }
        var results = Texts(tournament);
        Assert.Contains("Turnierergebnisse", results);
        Assert.Matches(@"Anna[\s\S]*1\. Anna \(2-0\)", results);
    }

    /// <summary>Opens a name slot's ▾ picker and clicks the entry with this text.</summary>
    static void Pick(MenuButton picker, string entry)
    {
        picker.EmitSignal(MenuButton.SignalName.AboutToPopup);
        var popup = picker.GetPopup();
        int index = Enumerable.Range(0, popup.ItemCount).First(i => popup.GetItemText(i) == entry);
        popup.EmitSignal(PopupMenu.SignalName.IndexPressed, (long)index);
    }

    static float Das(InputManager input) =>
        (float)typeof(InputManager).GetField("_dasDelay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(input);

    [Fact]
    public void J40_NewRosterPlayerWithOwnTimingPlaysAndIsKnownLater()
    {
        using var game = NewGame();
        var local = game.Get<LocalMultiplayerMenu>("LocalMultiplayerMenu");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowLocalMultiplayer);
        StandIn.ConnectJoypad(0);
        Choose(local.GetNode<OptionButton>("%ModeSelector"), 3, "Horizontal", "Vertikal", "Grid", "Duo-Battle");
        var count = local.GetNode<SpinBox>("%PlayerCountSelector");
        count.MinValue = 2; count.MaxValue = 4; count.Value = 2;
        game.Tree.Step();
        var row2 = local.GetNode("%PlayerNamesContainer").GetChildren().OfType<HBoxContainer>().Where(Shown).ElementAt(1);

        Pick(row2.GetChildren().OfType<MenuButton>().Single(), "➕ Neuer Spieler …");
        var dialog = Visible<AcceptDialog>(local);
        Visible<LineEdit>(dialog).Text = "Cem";
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        Assert.Equal("Cem", row2.GetChildren().OfType<LineEdit>().Single().Text);

        Press(row2, "⏱");
        var timing = Visible<AcceptDialog>(local);
        var spins = Walk(timing).OfType<SpinBox>().ToList();
        spins[0].Value = 80; spins[1].Value = 10;
        Assert.Contains("Wirksam für Cem: DAS 80 ms · ARR 10 ms", Texts(timing));
        timing.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var saved = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIn.UserDir, "local_players.cfg"));
        Assert.Contains("Cem_das=80", saved.Replace(" ", ""));

        local.GetNode<Button>("%StartGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        var split = game.Get<LocalSplitScreenManager>("LocalSplitScreenManager");
        Assert.Contains("Cem spielt UNTEN", Texts(split));
        Assert.Equal(0.08f, Das(split.GetNode<InputManager>("CoopInputManager_Bottom")), 3);

        // Known later: the hot-seat menu offers Cem in its name picker.
        split.EmitSignal(LocalSplitScreenManager.SignalName.BackToMenu);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.ShowHotSeat);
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
        timeRow.MaxValue = 300; timeRow.Value = 5;
        var (hotSeat, gm) = StartHotSeat(game, 3, "Anna", "Cem");
        var input = hotSeat.GetInputManager();
        float global = Das(input);

        game.Tree.RunSeconds(4);
        Assert.Contains("Anna ist dran!", Texts(hotSeat));
        Assert.Contains("Wechsel in 1s", Texts(hotSeat));
        game.Tree.RunSeconds(3.5);                     // 5 s turn, then the 2 s handover
        Assert.Contains("Cem ist dran!", Texts(hotSeat));
        Assert.Equal(0.08f, Das(input), 3);
        game.Tree.RunSeconds(7.5);
        Assert.Contains("Anna ist dran!", Texts(hotSeat));
        Assert.Equal(global, Das(input), 3);
    }
}
