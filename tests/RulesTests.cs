using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

/// <summary>The rules the menu jobs rest on: saved settings, names, leagues, layouts, daily attempts, privacy gating.</summary>
public class RulesTests : IDisposable
{
    readonly (bool, bool, bool) _privacy = (PrivacySettings.LiveWeatherEnabled, PrivacySettings.ConsentShown, PrivacySettings.OnlineFeaturesEnabled);
    public void Dispose() => MenuJobsTests.RestorePrivacy(_privacy);

    static string UserFile(string name) => Path.Combine(StandIn.UserDir, name);

    [Fact]
    public void LowFpsCapsAreRaisedWhenTheSettingsAreRead()
    {
        using var game = new GameFixture();
        // A cap of 30 is saved, and the next start must raise it to 60.
        Settings.Instance.MaxFps = 30;
        Settings.Instance.SaveSettings();
        var (tree, _) = MenuJobsTests.StartAgain(game);
        Assert.Equal(60, Settings.Instance.MaxFps);
        tree.Finish();
    }

    [Fact]
    public void InputSettingsRoundTripRepairLegacySwapAndSurviveABrokenFile()
    {
        using var game = new GameFixture();
        var saved = new InputSettings { DasDelay = 0.09f, ArrRate = 0f, DeadZone = 0.35f, VibrationEnabled = false };
        saved.KeyboardMappings["SinglePlayer"]["TopMoveLeft"] = "Left";
        // SwapPieces for Player1 is saved as X but must be read back as Space.
        saved.KeyboardMappings["Player1"]["SwapPieces"] = "X";
        saved.SaveToFile("user://round.json");
        var read = InputSettings.LoadFromFile("user://round.json");
        Assert.Equal((0.09f, 0f, 0.35f, false), (read.DasDelay, read.ArrRate, read.DeadZone, read.VibrationEnabled));
        Assert.Equal("Left", read.KeyboardMappings["SinglePlayer"]["TopMoveLeft"]);
        Assert.Equal("Space", read.KeyboardMappings["Player1"]["SwapPieces"]);

        // Unparsable JSON falls back to the defaults, whose DasDelay is 0.167.
        File.WriteAllText(UserFile("broken.json"), "{ not json");
        Assert.Equal(0.167f, InputSettings.LoadFromFile("user://broken.json").DasDelay);
        Assert.False(File.Exists(UserFile("missing.json")));
        // Reading a file that does not exist must leave one written in its place.
        InputSettings.LoadFromFile("user://missing.json");
        Assert.True(File.Exists(UserFile("missing.json")));
    }

    [Fact]
    public void NameGuardTellsWordsFromPartsAndCountsTheCooldownsDaysLeft()
    {
        using var game = new GameFixture();
        // Mod as a whole word blocks a name, Mod inside Modulator does not, and a null name is not
        // blocked.
        Assert.True(NameGuard.IsBlocked("Der Mod Tom"));
        Assert.False(NameGuard.IsBlocked("Modulator"));
        Assert.False(NameGuard.IsBlocked(null));

        void RenamedAgo(long seconds)
        {
            var cfg = new ConfigFile();
            // Stores the last rename time as the current Unix seconds minus the given age.
            cfg.SetValue("rename", "last_utc", (long)Time.GetUnixTimeFromSystem() - seconds);
            cfg.Save("user://rename_meta.cfg");
        }
        // Ten days and one hour ago leaves 19.96 of 30 days, which is reported as 20. At exactly
        // 30 days, renaming is allowed.
        RenamedAgo(10 * 86400 + 3600);
        Assert.False(NameGuard.CanRenameNow(out int left));
        Assert.Equal(20, left);
        RenamedAgo(30 * 86400);
        Assert.True(NameGuard.CanRenameNow(out _));
    }

    [Fact]
    public void LeaguesNeedAverageAndLinesAndKeepAPlayerWithinTheGrace()
    {
        Assert.Equal((0, 1, 4), (League.FromAvg(299).Index, League.FromAvg(300).Index, League.FromAvg(1000).Index));
        Assert.Equal(2, League.Resolve(800, 500, -1));   // Gold needs 1000 lines
        Assert.Equal(3, League.Resolve(800, 1000, -1));
        Assert.Equal(2, League.Resolve(530, 500, 2));    // within 25 below Silber: stays
        Assert.Equal(1, League.Resolve(520, 500, 2));    // further below: down to what is reached
        Assert.Equal(3, League.Resolve(760, 1200, 2));   // promotion
        var next = League.NextFor(560, 300, 2).Value;
        // At an average of 560 with 300 lines in league 2, the next league is missing 190 average
        // and 700 lines, that is 750 average and 1000 lines.
        Assert.Equal((3, 190, 700), (next.Next.Index, next.AvgMissing, next.LinesMissing));
        // League 4 has no next league, so NextFor gives null.
        Assert.Null(League.NextFor(950, 3000, 4));
        using var game = new GameFixture();
        var menu = game.Get<MainMenu>("MainMenu");
        Assert.Contains("30", League.Display(menu, 900, 120, -1));
        // A held league 2 with stats far below it still displays league 2's label.
        Assert.Equal(League.LabelByIndex(menu, 2), League.Display(menu, 100, 200, 2));
    }

    [Fact]
    public void LayoutsFillMirroredObstaclesAndRandomFollowsTheSeed()
    {
        var board = new GameBoard();
        LevelLayouts.Apply(board, LevelLayoutType.Classic);
        // Classic leaves every cell of the 13 columns empty, in all rows.
        Assert.All(Enumerable.Range(0, GameBoard.BOARD_HEIGHT), y => Assert.All(Enumerable.Range(0, 13), x => Assert.Equal(0, board.GetCellValue(x, y))));
        board = new GameBoard();
        LevelLayouts.Apply(board, LevelLayoutType.Pyramid);
        int ml = board.MiddleLine;
        int[] depths = LevelLayouts.GetColumnDepths(LevelLayoutType.Pyramid);
        for (int x = 0; x < 13; x++)
            for (int d = 0; d < 6; d++)
            {
                // Each column is filled depths[x] cells deep on both sides of the middle line,
                // mirrored: from ml downwards and from ml+1 upwards.
                Assert.Equal(d < depths[x], board.GetCellValue(x, ml - d) != 0);
                Assert.Equal(d < depths[x], board.GetCellValue(x, ml + 1 + d) != 0);
            }
        // The same seed gives the same Random depths, and every Random depth lies between 0 and 3.
        Assert.Equal(LevelLayouts.GetColumnDepths(LevelLayoutType.Random, new Random(7)), LevelLayouts.GetColumnDepths(LevelLayoutType.Random, new Random(7)));
        Assert.All(LevelLayouts.GetColumnDepths(LevelLayoutType.Random, new Random(3)), d => Assert.InRange(d, 0, 3));
    }

    [Fact]
    public void DailyAttemptsAreThreePerUtcDayAndTheMenuLocksWhenSpent()
    {
        using var game = new GameFixture();
        var yesterday = new ConfigFile();
        // The key is yesterday's UTC date as yyyyMMdd holding 3 used attempts, so today still
        // counts all 3 as left.
        yesterday.SetValue(ServerTime.UtcToday.AddDays(-1).ToString("yyyyMMdd"), "used", 3);
        yesterday.Save("user://daily_attempts.cfg");
        Assert.Equal(3, DailyAttempts.GetRemainingToday());
        Assert.True(DailyAttempts.TryConsumeAttempt() && DailyAttempts.TryConsumeAttempt() && DailyAttempts.TryConsumeAttempt());
        // A fourth attempt on the same day is refused.
        Assert.False(DailyAttempts.TryConsumeAttempt());
        Assert.Equal((3, 0), (DailyAttempts.GetUsedToday(), DailyAttempts.GetRemainingToday()));

        var menu = game.Get<MainMenu>("MainMenu");
        // Hiding and showing the menu lets it pick up the spent attempts, which must leave the
        // Daily button disabled.
        menu.Visible = false; menu.Visible = true;
        var daily = menu.GetNode<Button>("%DailyButton");
        Assert.True(daily.Disabled);
        // Pressed is emitted on the disabled button anyway, and the limit dialog must still
        // appear.
        daily.EmitSignal(BaseButton.SignalName.Pressed);
        var limit = menu.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().Last(d => d.Visible && d.Title == "Daily Challenge");
        Assert.Contains("Alle 3 Versuche", limit.DialogText);
    }

    [Fact]
    public void OnlineNeedsConsentAndTheSwitchAndBothAreKept()
    {
        using var game = new GameFixture();
        var t = typeof(PrivacySettings);
        // With consent cleared, online stays off even with the switch on.
        t.GetProperty("ConsentShown").SetValue(null, false);
        PrivacySettings.SetOnlineFeatures(true);
        Assert.False(PrivacySettings.OnlineAllowed);
        PrivacySettings.MarkConsentShown();
        Assert.True(PrivacySettings.OnlineAllowed);
        PrivacySettings.SetOnlineFeatures(false);
        Assert.False(PrivacySettings.OnlineAllowed);

        var menu = game.Get<MainMenu>("MainMenu");
        menu.GetNode<Button>("%ReplayViewerButton").EmitSignal(BaseButton.SignalName.Pressed);
        var list = menu.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().Last(d => d.Visible && d.Title.Contains("Replays"));
        // With online off, the Community button in the Replays list must be disabled.
        Assert.True(list.FindChildren("*", "Button", true, false).OfType<Button>().Single(b => b.Text.Contains("Community")).Disabled);

        var cfg = new ConfigFile();
        // The file must hold what the calls above left: consent shown and online features off.
        Assert.Equal(Error.Ok, cfg.Load("user://privacy.cfg"));
        Assert.Equal((true, false), ((bool)cfg.GetValue("privacy", "consent_shown", false), (bool)cfg.GetValue("privacy", "online_features", true)));
    }
}
