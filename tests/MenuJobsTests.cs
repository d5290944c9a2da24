using System.Linq;
using Godot;
using Xunit;

/// <summary>The menu jobs and settings from Main as the host creates it, behind the alpha dialog.</summary>
public class MenuJobsTests : System.IDisposable
{
    // PrivacySettings lives in statics for the whole test process: each test leaves it as it found it.
    readonly (bool, bool, bool) _privacy = (PrivacySettings.LiveWeatherEnabled, PrivacySettings.ConsentShown, PrivacySettings.OnlineFeaturesEnabled);
    /// <summary>
    /// Puts back the privacy triple that was captured when xUnit constructed this instance, which
    /// happens before the test runs.
    /// </summary>
    public void Dispose()
    {
        RestorePrivacy(_privacy);
        GameManager.ActiveGhostReplayText = ""; // a re-challenge leaves its ghost for the next run of the process
        GameManager.ActiveGhostName = "";
    }
    /// <summary>
    /// Sets each of the three static properties by name through reflection, in the order weather,
    /// consent, online. This is the same order in which the field tuple captures them.
    /// </summary>
    internal static void RestorePrivacy((bool Weather, bool Consent, bool Online) p)
    {
        foreach (var (name, value) in new[] { ("LiveWeatherEnabled", p.Weather), ("ConsentShown", p.Consent), ("OnlineFeaturesEnabled", p.Online) })
            typeof(PrivacySettings).GetProperty(name).SetValue(null, value);
    }

    static MainMenu Menu(GameFixture g) => g.Get<MainMenu>("MainMenu");

    /// <summary>
    /// The % prefix looks the button up by its scene-unique name. Emitting Pressed directly needs
    /// no input event and no focus.
    /// </summary>
    static void Press(Node root, string name) => root.GetNode<BaseButton>("%" + name).EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>The visible button under <paramref name="root"/> whose text contains <paramref name="text"/>.</summary>
    static Button Button(Node root, string text) =>
        root.FindChildren("*", "Button", true, false).OfType<Button>().Last(b => (b.Text + b.GetNodeOrNull<Label>("TwoLineBox/Head")?.Text).Contains(text) && b.IsVisibleInTree());

    /// <summary>The newest shown dialog under <paramref name="root"/> whose title contains <paramref name="title"/>.</summary>
    static AcceptDialog Dialog(Node root, string title) =>
        root.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().Last(d => d.Title.Contains(title) && d.Visible);

    /// <summary>
    /// Joins the text of every Label, Button and RichTextLabel below root in tree order, one per
    /// line, and drops every other node. The callers test the result with Contains, so a match may
    /// come from any node in the subtree.
    /// </summary>
    static string Texts(Node root) =>
        string.Join("\n", root.FindChildren("*", "", true, false).Select(n => n switch { Label l => l.Text, Button b => b.Text, RichTextLabel r => r.Text, _ => null }).Where(t => t != null));

    [Fact]
    public void MarathonLevelDialogStartsTheRun()
    {
        using var game = new GameFixture();
        var menu = Menu(game);
        menu.MarkFirstRunSeen();
        // With a best Takt of 7, the dialog is expected to keep Takt 10 disabled while Takt 5
        // stays pickable, as the next lines check.
        game.Get<UserStatisticsService>("UserStatisticsService").SetStat("max_takt_reached", 7);
        Press(menu, "MarathonButton");
        var dialog = Dialog(menu, "Marathon");
        Assert.True(Button(dialog, "Takt 10").Disabled);
        Button(dialog, "Takt 5").EmitSignal(BaseButton.SignalName.Pressed);
        Button(dialog, "Los!").EmitSignal(BaseButton.SignalName.Pressed);
        // The start requested by Los! is given five frames before the state, mode and start Takt
        // are read.
        game.Tree.RunFrames(5);
        var gm = game.Get<GameManager>("GameManager");
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Equal(GameMode.Marathon, gm.CurrentMode);
        Assert.Equal(5, gm.StartTaktThisRun);
        Assert.False(menu.Visible);
    }

    /// <summary>
    /// Advances five frames, the count the start tests here allow, and returns the GameManager so
    /// its run state can be read.
    /// </summary>
    static GameManager Run(GameFixture g) { g.Tree.RunFrames(5); return g.Get<GameManager>("GameManager"); }

    [Fact]
    public void SprintDialogStartsATimedRun()
    {
        using var game = new GameFixture();
        var menu = Menu(game);
        menu.MarkFirstRunSeen();
        Press(menu, "SprintButton");
        // The 5 Minuten choice must come back as a SprintTimeLimit of 300 seconds.
        Button(Dialog(menu, "Sprint"), "5 Minuten").EmitSignal(BaseButton.SignalName.Pressed);
        var gm = Run(game);
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Equal(GameMode.Sprint, gm.CurrentMode);
        Assert.Equal(300f, gm.SprintTimeLimit);
    }

    [Fact]
    public void CustomChallengeRunsOnTheSharedSeedAndRules()
    {
        using var game = new GameFixture();
        var menu = Menu(game);
        menu.MarkFirstRunSeen();
        Press(menu, "ChallengeButton");
        var dialog = Dialog(menu, "Herausforderung");
        // The seed is typed into the dialog's only LineEdit; Single fails the test if there is
        // none or more than one.
        dialog.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().Single().Text = "4711";
        Button(dialog, "Level 10").EmitSignal(BaseButton.SignalName.Pressed);
        var rebalance = dialog.FindChildren("*", "CheckBox", true, false).OfType<CheckBox>().Single();
        // Unchecks the dialog's only CheckBox, which the last assert reads as the static
        // GlobalRebalanceOnClear.
        rebalance.ButtonPressed = false;
        Button(dialog, "Herausforderung starten").EmitSignal(BaseButton.SignalName.Pressed);
        var gm = Run(game);
        Assert.Equal(GameMode.Challenge, gm.CurrentMode);
        Assert.Equal(4711, gm.CurrentRunSeed);
        Assert.Equal(10, gm.StartTaktThisRun);
        Assert.False(GameManager.GlobalRebalanceOnClear);
    }

    [Fact]
    public void DailyShowsObjectiveAndQuotaAndStartsAnAttempt()
    {
        using var game = new GameFixture();
        var menu = Menu(game);
        menu.MarkFirstRunSeen();
        // One of today's attempts is used up first, so the dialog must show 2 of 3 left, and the
        // run started below brings the used count to 1 + 1 = 2.
        DailyAttempts.TryConsumeAttempt();
        Press(menu, "DailyButton");
        var dialog = Dialog(menu, "Daily Challenge");
        var today = ServerTime.UtcToday;
        // Today's seed packs the UTC date into one integer as year*10000 + month*100 + day, so
        // month 3, day 2 adds 302. The objective built from that seed must be the one the dialog
        // names.
        string title = DailyObjective.CreateForSeed(today.Year * 10000 + today.Month * 100 + today.Day).GetTitle();
        Assert.Contains(title, Texts(dialog));
        Assert.Contains("Noch 2 von 3", Texts(dialog));
        Button(dialog, "Bereit").EmitSignal(BaseButton.SignalName.Pressed);
        var gm = Run(game);
        Assert.Equal(GameMode.DailyChallenge, gm.CurrentMode);
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Equal(2, DailyAttempts.GetUsedToday());
    }

    [Fact]
    public void ZenButtonStartsAZenRun()
    {
        using var game = new GameFixture();
        var menu = Menu(game);
        menu.MarkFirstRunSeen();
        // The Zen button, found by its text, starts the run with no dialog in between.
        Button(menu, "Zen").EmitSignal(BaseButton.SignalName.Pressed);
        var gm = Run(game);
        Assert.Equal(GameMode.Zen, gm.CurrentMode);
        Assert.Equal(GameState.Playing, gm.CurrentState);
    }

    /// <summary>
    /// Presses the newest visible button whose text, or whose TwoLineBox/Head label, contains the
    /// given text.
    /// </summary>
    static void Click(Node root, string text) => Button(root, text).EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>A second start of the game on the same user:// folder (what the next launch reads back).</summary>
    internal static (SceneTree Tree, Main Main) StartAgain(GameFixture first)
    {
        // The folder is kept so it can be set again after StandIn.Reset, which lets the new tree
        // read the files the first tree wrote.
        string dir = StandIn.UserDir;
        first.Tree.Finish();
        StandIn.Reset();
        // As GameFixture does for a new start: what the game keeps for the whole process goes.
        GameStatics.Restore();
        // The privacy statics are reloaded from the saved file rather than reset to fresh-install
        // values, as a next launch reads them.
        PrivacyAsNewProcess(false);
        StandIn.UserDir = dir;
        var tree = new SceneTree();
        // Main gets the name it has in the game, so paths such as MainMenu resolve under it. The
        // single Step runs its startup.
        var main = new Main { Name = "Main" };
        tree.Root.AddChild(main);
        tree.Step();
        return (tree, main);
    }

    /// <summary>Records one short Marathon run through the game, so a replay file lies in user://replays_v2.</summary>
    static string RecordRun(GameFixture game)
    {
        var menu = Menu(game);
        menu.MarkFirstRunSeen();
        Settings.Instance.DiscoveryCardsEnabled = false; // no explanation card pausing the scripted run
        Press(menu, "MarathonButton");
        var gm = Run(game);
        // Six rounds, each with one hard drop per side and three frames, give the run moves to
        // record.
        for (int i = 0; i < 6; i++) { gm.HardDropTop(); gm.HardDropBottom(); game.Tree.RunFrames(3); }
        gm.EndRunManually();
        game.Tree.RunFrames(5);
        // After the manual end and the frames, exactly one .duoreplay file must exist; Single
        // fails on none or several.
        return System.IO.Directory.GetFiles(System.IO.Path.Combine(StandIn.UserDir, "replays_v2"), "*.duoreplay").Single();
    }

    static void BackToMenu(GameFixture game)
    {
        // Calls Main's ShowMainMenu by name through Godot's Call, then gives the switch two
        // frames.
        game.Main.Call("ShowMainMenu");
        game.Tree.RunFrames(2);
    }

    [Fact]
    public void ManualShowsThePlayersKeysAndStartsTheTutorial()
    {
        using var game = new GameFixture();
        System.IO.File.WriteAllText(System.IO.Path.Combine(StandIn.UserDir, "input_settings.json"), "{}");
        var im = game.Get<InputManager>("InputManager");
        // TopMoveLeft is mapped to Left, which the manual must list as Left/D after the restart.
        im.GetInputSettings().KeyboardMappings["SinglePlayer"]["TopMoveLeft"] = "Left";
        im.SaveSettings();
        var (tree, main) = StartAgain(game);
        var menu = main.GetNode<MainMenu>("MainMenu");
        Press(menu, "HelpButton");
        var manual = Dialog(menu, "Spielanleitung");
        // Four presses of Weiter page forward to where the move keys are listed.
        for (int i = 0; i < 4; i++) Click(manual, "Weiter");
        Assert.Contains("Left/D: Bewegen", Texts(manual));
        bool tutorial = false;
        menu.TutorialRequested += () => tutorial = true;
        Click(manual, "Tutorial starten");
        Assert.True(tutorial);
        // GetNodeOrNull and ?. cover a press that created no TutorialDirector. If a tutorial did
        // begin, it is aborted before the tree ends.
        main.GetNodeOrNull<TutorialDirector>("TutorialDirector")?.Abort();
        // The tree from StartAgain is finished here, because the using only covers the first
        // fixture.
        tree.Finish();
    }

    [Fact]
    public void CreditsOpenFromTheSubmenu()
    {
        using var game = new GameFixture();
        var menu = Menu(game);
        Click(menu, "Credits");
        Assert.Contains("Entwicklung & Design", Texts(Dialog(menu, "Credits")));
    }

    [Fact]
    public void ReChallengeOwnRunPlaysTheSameSeedWithAGhost()
    {
        using var game = new GameFixture();
        // Records a Marathon run, so the Replays list holds one run of the player's own, with the
        // seed read below.
        RecordRun(game);
        var gm = game.Get<GameManager>("GameManager");
        int seed = gm.CurrentRunSeed;
        BackToMenu(game);
        var menu = Menu(game);
        Press(menu, "ReplayViewerButton");
        // The ⚔ button of that replay opens the dialog for taking up the challenge.
        Click(Dialog(menu, "Replays"), "⚔");
        Click(Dialog(menu, "Herausforderung annehmen"), "Duell starten");
        game.Tree.RunFrames(3);
        // Confirms any confirmation dialog still shown after the duel start, so none of them holds
        // the run back.
        foreach (var d in menu.FindChildren("*", "ConfirmationDialog", true, false).OfType<ConfirmationDialog>().Where(d => d.Visible))
            d.EmitSignal(AcceptDialog.SignalName.Confirmed);
        Run(game);
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Equal(seed, gm.CurrentRunSeed);
        // A GhostView under GameScene/GameRenderer shows that the recorded run plays alongside the
        // new one.
        Assert.NotNull(game.Main.GetNodeOrNull("GameScene/GameRenderer/GhostView"));
    }

    /// <summary>
    /// Sends a press and then a release through Input, as a keyboard would, and gives two frames to
    /// handle them.
    /// </summary>
    static void Key(GameFixture game, Key key)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false });
        game.Tree.RunFrames(2);
    }

    [Fact]
    public void ATooShortPasswordKeepsTheAccountDialogOpenWithItsHint()
    {
        using var game = new GameFixture();
        Dialog(game.Main, "Deine Daten").EmitSignal(AcceptDialog.SignalName.Confirmed); // consent: accounts are online
        // Opens the profile menu through the menu's signal rather than through a button.
        Menu(game).EmitSignal(MainMenu.SignalName.ShowProfileMenu);
        game.Tree.Step();
        var profile = game.Get<ProfileMenu>("ProfileMenu");
        Button(profile, "Konto erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        var dialog = Dialog(profile, "Konto erstellen");
        var fields = dialog.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList();
        // A four-letter password is below the minimum, so the dialog must stay open and show its
        // hint.
        fields[0].Text = "duo@example.org"; fields[1].Text = "kurz"; fields[2].Text = "Duofan";
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed); // OK, as the player clicks it
        game.Tree.RunFrames(2);
        // IsInstanceValid comes first, so a dialog freed on OK fails the assert instead of
        // throwing on Visible.
        Assert.True(GodotObject.IsInstanceValid(dialog) && dialog.Visible);
        Assert.Contains("mindestens 8 Zeichen", Texts(dialog));
    }

    [Fact]
    public void QuitButtonAndEscConfirmQuit()
    {
        // Two fixtures are used: the quit button requests quitting at once, while Escape must ask
        // first.
        using (var game = new GameFixture())
        {
            Press(Menu(game), "QuitButton");
            Assert.True(game.Tree.QuitRequested);
        }
        using (var game = new GameFixture())
        {
            // Tests begin behind the alpha dialog: the startup dialogs leave the tree so the keys reach the menu.
            foreach (var d in game.Main.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().ToList())
                d.GetParent().RemoveChild(d);
            Menu(game).GetNode<Control>("%SubMenuOverlay").Visible = false; // hidden as the scene holds it
            game.Tree.RunFrames(3);
            Key(game, Godot.Key.Escape);
            var confirm = Dialog(Menu(game), "Spiel beenden");
            // Escape alone only opens the confirmation; quitting waits for Confirmed.
            Assert.False(game.Tree.QuitRequested);
            confirm.EmitSignal(AcceptDialog.SignalName.Confirmed);
            Assert.True(game.Tree.QuitRequested);
        }
    }

    [Fact]
    public void ArrowsMoveFocusAndEnterPressesTheFocusedMenuButtonOnce()
    {
        using var game = new GameFixture();
        // Takes the startup dialogs out of the tree so the arrow and Enter keys reach the menu.
        foreach (var d in game.Main.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().ToList())
            d.GetParent().RemoveChild(d);
        var menu = Menu(game);
        menu.GetNode<Control>("%MarathonButton").GrabFocus();
        game.Tree.RunFrames(2);
        var before = game.Tree.Root.GuiGetFocusOwner();
        Key(game, Godot.Key.Down);
        var focused = (Button)game.Tree.Root.GuiGetFocusOwner();
        Assert.NotSame(before, focused);
        int presses = 0;
        // Counts the Pressed signals of the newly focused button, so a single Enter must press it
        // exactly once and not twice.
        focused.Pressed += () => presses++;
        Key(game, Godot.Key.Enter);
        Assert.Equal(1, presses);
    }

    /// <summary>PrivacySettings keeps its state in statics read once per process: as on a fresh install (or, after writes, as the next process reads the file).</summary>
    static void PrivacyAsNewProcess(bool freshInstall)
    {
        var t = typeof(PrivacySettings);
        // On a fresh install, weather is off, consent is not yet shown and online is on. Otherwise
        // the private static Load reads the saved file, as a new process would.
        if (freshInstall)
            foreach (var (name, value) in new[] { ("LiveWeatherEnabled", false), ("ConsentShown", false), ("OnlineFeaturesEnabled", true) })
                t.GetProperty(name).SetValue(null, value);
        else
            t.GetMethod("Load", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
    }

    [Fact]
    public void FirstStartQuestionsAreSavedAndNotAskedAgain()
    {
        // Starts as a fresh install so the welcome questions appear.
        PrivacyAsNewProcess(true);
        using var game = new GameFixture();
        var welcome = Dialog(game.Main, "Willkommen");
        welcome.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().Single().Text = "Mia";
        var choices = welcome.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>().ToList();
        // The first choice takes its second entry and the second choice its first; after the
        // restart they come back as MusicStyle 1 and ExperienceLevel 0.
        choices[0].Select(1);
        choices[1].Select(0);
        welcome.FindChildren("*", "CheckBox", true, false).OfType<CheckBox>().Single().ButtonPressed = true;
        // Confirming applies the answers at once: the profile name and live weather are checked
        // before the restart, the rest after it.
        welcome.EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.Equal("Mia", game.Get<ProfileManager>("ProfileManager").CurrentUser.DisplayName);
        Assert.True(PrivacySettings.LiveWeatherEnabled);
        var (tree, main) = StartAgain(game);
        var s = Settings.Instance;
        Assert.Equal((1, 0, true, "Mia"), (s.MusicStyle, s.ExperienceLevel, s.CalmStartEnabled, s.PlayerName));
        // No welcome dialog in the second start shows that the answers count as given.
        Assert.DoesNotContain(main.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>(), d => d.Title.Contains("Willkommen"));
        tree.Finish();
    }

    [Fact]
    public void PrivacyConsentIsKeptForTheNextStart()
    {
        PrivacyAsNewProcess(true);
        using var game = new GameFixture();
        var menu = Menu(game);
        var consent = Dialog(menu, "Deine Daten");
        var checks = consent.FindChildren("*", "CheckBox", true, false).OfType<CheckBox>().ToList();
        // Community is turned off and Echtwetter on. After Confirmed, online is not allowed, and
        // the next start must read back consent shown, online off, weather on.
        checks.First(c => c.Text.Contains("Community")).ButtonPressed = false;
        checks.First(c => c.Text.Contains("Echtwetter")).ButtonPressed = true;
        // The privacy statement opens as a dialog of its own, and the consent dialog is still
        // confirmed afterwards.
        Click(consent, "Datenschutzerklärung lesen");
        Assert.NotNull(Dialog(menu, "Datenschutzerklärung"));
        consent.EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.False(PrivacySettings.OnlineAllowed);
        var (tree, main) = StartAgain(game);
        Assert.Equal((true, false, true), (PrivacySettings.ConsentShown, PrivacySettings.OnlineFeaturesEnabled, PrivacySettings.LiveWeatherEnabled));
        tree.Finish();
    }

    [Fact]
    public void AchievementsListAndReset()
    {
        using var game = new GameFixture();
        var manager = game.Get<AchievementManager>("AchievementManager");
        var first = manager.GetAllAchievements()[0];
        // One forced unlock makes the count read 1 of all before the reset and 0 of all after it.
        manager.ForceUnlockAchievement(first.Id);
        Press(Menu(game), "AchievementsButton");
        var screen = game.Get<AchievementMenu>("AchievementMenu");
        Assert.True(screen.Visible);
        Assert.Contains($"(1/{manager.GetAllAchievements().Count})", Texts(screen));
        Press(screen, "ResetButton");
        // The reset asks first, and only Confirmed on that dialog clears the unlocks.
        Dialog(screen, "zurücksetzen").EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.Empty(manager.GetUnlockedAchievements());
        Assert.Contains($"(0/{manager.GetAllAchievements().Count})", Texts(screen));
    }

    [Fact]
    public void PlayerStripAndDuoTowerDialog()
    {
        using var game = new GameFixture();
        var stats = game.Get<UserStatisticsService>("UserStatisticsService");
        stats.SetStat("duo_wert_avg", 640);
        stats.SetStat("total_lines_cleared", 200);
        stats.SetStat("total_score", 12345);
        var menu = Menu(game);
        // Hiding and showing the menu again is how the test gets it to display the stats set
        // above.
        menu.Visible = false;
        menu.Visible = true;
        Assert.Contains("Duo-Wert Ø 640", Texts(menu));
        // The expected label comes from the same League.Display the menu uses, so the check
        // follows the league rules rather than fixed text.
        Assert.Contains(League.Display(menu, 640, 200, -1), Texts(menu));
        Click(menu, "Alle Etagen ansehen");
        Assert.Contains(DuoTowerManager.Floors[0].Title, Texts(Dialog(menu, "Duo-Turm")));
    }

    /// <summary>
    /// The settings screen as Main created it. Without the scene file the stand-in makes its selectors direct children of
    /// the menu, so RestructureTabs moves the menu itself (the selectors' row) into its graphics tab: put back where Main added it.
    /// </summary>
    static SettingsMenu SettingsScreen(Main main)
    {
        // Main holds the screen in its private _settingsMenu field, which is read through
        // reflection.
        var menu = (SettingsMenu)typeof(Main).GetField("_settingsMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(main);
        if (menu.GetParent() != main) { menu.GetParent()?.RemoveChild(menu); main.AddChild(menu); }
        return menu;
    }

    [Fact]
    public void SettingsAreSavedAndReadBackByTheNextStart()
    {
        using var game = new GameFixture();
        var settings = SettingsScreen(game.Main);
        Press(Menu(game), "SettingsButton");
        Assert.True(settings.Visible);
        // Select does not emit ItemSelected in Godot, so the helper emits it itself, as a player's
        // pick would.
        void Select(OptionButton o, int index) { o.Select(index); o.EmitSignal(OptionButton.SignalName.ItemSelected, index); }
        Select(settings.GetNode<OptionButton>("%LanguageSelector"), 1);
        Select(settings.GetNode<OptionButton>("%WindowModeSelector"), 1);
        // The scale selector has no unique name; it is the OptionButton holding an item with id
        // 150, which is read back as a UiScale of 1.5.
        var scale = settings.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>().First(o => o.GetItemIndex(150) >= 0);
        Select(scale, scale.GetItemIndex(150));
        settings.GetNode<CheckBox>("%VsyncCheck").ButtonPressed = false;
        settings.GetNode<HSlider>("%MasterSlider").Value = 0.5;
        TranslationServer.SetLocale("de"); // the locale a new process starts with is not the saved one
        var (tree, main) = StartAgain(game);
        var s = Settings.Instance;
        // Language item 1 comes back as en and window mode item 1 as fullscreen, with vsync off
        // and the master volume at half.
        Assert.Equal(("en", 1.5f, true, false, 0.5f), (s.Language, s.UiScale, s.Fullscreen, s.VSync, s.MasterVolume));
        // The new start must also apply the locale and the window's content scale factor, not only
        // store them.
        Assert.Equal(("en", 1.5f), ((string)TranslationServer.GetLocale(), main.GetWindow().ContentScaleFactor));
        tree.Finish();
    }

    [Fact]
    public void RemappedKeyWorksAtOnceAndWithTheHandlingIsSavedForTheNextStart()
    {
        using var game = new GameFixture();
        var settings = SettingsScreen(game.Main);
        Press(Menu(game), "SettingsButton");
        var input = settings.FindChildren("*", "InputSettingsMenu", true, false).OfType<InputSettingsMenu>().Single();
        // Takes the first Button whose parent is an HBoxContainer starting with a Label, the shape
        // of a key binding row.
        var keyButton = input.FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.GetParent() is HBoxContainer row && row.GetChild(0) is Label);
        keyButton.EmitSignal(BaseButton.SignalName.Pressed);
        // With the button waiting for a key, F7 is handed straight to the menu's _Input, as the
        // next key press would be.
        input._Input(new InputEventKey { Keycode = Godot.Key.F7, Pressed = true });
        Assert.Equal("F7", keyButton.Text);
        Assert.True(game.Get<InputManager>("InputManager").GetKeyboardMappings().ContainsKey(Godot.Key.F7)); // in the next run already
        // The 90 on the slider is expected back as a DasDelay of 0.09 after the restart, and it is
        // compared to 3 decimal places.
        input.GetNode<HSlider>("%DASDelaySlider").Value = 90;
        // The screen is left through BackToMain before the restart; the key and the delay are then
        // expected in the saved input settings.
        settings.EmitSignal(SettingsMenu.SignalName.BackToMain);
        var (tree, main) = StartAgain(game);
        var im = main.GetNode<InputManager>("InputManager");
        Assert.True(im.GetKeyboardMappings().ContainsKey(Godot.Key.F7));
        Assert.Equal(0.09f, im.GetInputSettings().DasDelay, 3);
        tree.Finish();
    }
}
