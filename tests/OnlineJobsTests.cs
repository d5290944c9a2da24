/*
 * Exercises the game's online features end to end through its real menus and dialogs. Most tests
 * start a ServerFixture, create one or more GameFixture games pointed at its URL and give consent.
 * Each test then presses buttons or emits signals found by title and text, and steps frames with
 * Until until the expected text appears, so every server reply is checked as the player would see
 * it. A second player is played from the same process: AsOther temporarily adopts another voter id
 * on the CommunityGoalManager singleton. Private menu methods and fields are reached by
 * reflection. With ONLINE_TEST_LOG set to 1, console output is captured for failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

/// <summary>
/// The online jobs from Main as the host creates it, against the server
/// stand-in (stubs/Server), through the menus' own methods and signals behind the alpha dialog.
/// </summary>
public class OnlineJobsTests
{
    // ---------- helpers (this file only) ----------

    static readonly System.IO.StringWriter LogWriter = new();
    /// <summary>
    /// Holds everything written to the console since the class was first used. It stays empty
    /// unless the static constructor redirected the console, so failure messages that append Log
    /// then add nothing.
    /// </summary>
    static string Log => LogWriter.ToString();
    /// <summary>
    /// Runs once, before the first test of the class. It redirects both standard output and
    /// standard error, so the game's and the server's console messages end up in one buffer for the
    /// tests' assertion messages.
    /// </summary>
    static OnlineJobsTests() { if (Environment.GetEnvironmentVariable("ONLINE_TEST_LOG") == "1") { Console.SetOut(LogWriter); Console.SetError(LogWriter); } }

    /// <summary>Gives consent the way the game's first-start dialog does (its Confirmed), or turns online back on.</summary>
    static void Consent(GameFixture game)
    {
        // Looks for the first-start data dialog anywhere under Main and only takes it while it is
        // visible. It is null when the dialog was not shown, and then the fallback below is used
        // instead.
        var dialog = All<AcceptDialog>(game.Main).FirstOrDefault(d => d.Title.Contains("Deine Daten") && d.Visible);
        // Emitting Confirmed runs the dialog's own handler, just as the player's click would,
        // rather than setting the flag directly.
        if (dialog != null) dialog.EmitSignal(AcceptDialog.SignalName.Confirmed);
        else PrivacySettings.SetOnlineFeatures(true);
        // Both paths must end with online features allowed. If they do not, every later step of
        // the test would be refused, so the test stops here.
        Assert.True(PrivacySettings.OnlineAllowed);
    }

    /// <summary>
    /// Walks the tree depth first, yielding each node before its descendants; the root itself is
    /// not yielded. First and Last in the helpers below therefore mean first and last in this
    /// order.
    /// </summary>
    static IEnumerable<T> All<T>(Node root) where T : Node
    {
        // GetChildren is re-read at each level as the enumeration advances. A lookup made after a
        // step therefore sees dialogs that were added in that step.
        foreach (var child in root.GetChildren())
        {
            if (child is T t) yield return t;
            foreach (var n in All<T>(child)) yield return n;
        }
    }

    /// <summary>Runs frames until the condition holds (each frame waits for the HTTP requests in flight).</summary>
    static void Until(GameFixture game, Func<bool> done, Func<string> what = null, double seconds = 10)
    {
        // Steps at most seconds × 60 frames and stops as soon as done holds. With the 10-second
        // default that is up to 600 steps, and each step also lets the pending HTTP replies be
        // handled.
        for (int i = 0; i < seconds * 60 && !done(); i++) game.Tree.Step();
        // The condition is checked once more after the loop, so a result that arrived on the last
        // step still passes. On failure, the optional what text (usually the dialog's texts or
        // Log) becomes the assertion message.
        Assert.True(done(), what?.Invoke() ?? "");
    }

    /// <summary>
    /// Calls a member by name, private or static included, so the tests can open dialogs the way
    /// the menu's own buttons do.
    /// </summary>
    static object Call(object target, string method, params object[] args)
    {
        // A method is matched by its name and number of parameters only. When two overloads have
        // the same count, the first one returned wins. Null arguments must be passed in an
        // explicit object[] so that they count as one argument.
        var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        // Exceptions thrown by the called method arrive wrapped in a TargetInvocationException, as
        // MethodInfo.Invoke does.
        return m.Invoke(target, args);
    }

    /// <summary>
    /// Searches from the tree's root, not from Main, so that dialogs added at any level are found.
    /// It takes the last visible dialog whose title contains the part, which is the latest in tree
    /// order when several match, and null when none does.
    /// </summary>
    static AcceptDialog Dialog(GameFixture game, string titlePart) =>
        All<AcceptDialog>(game.Tree.Root).LastOrDefault(d => d.Visible && d.Title.Contains(titlePart));

    /// <summary>
    /// First throws when no button text contains the part, which fails the test at that step.
    /// </summary>
    static Button ButtonIn(Node root, string textPart) =>
        All<Button>(root).First(b => b.Text.Contains(textPart));

    /// <summary>
    /// Joins the texts of labels, buttons and line edits in tree order, one per line, and skips
    /// empty ones. Hidden controls are included, and TextEdit contents are not. Assertions on text
    /// such as "name\n5\n" depend on this order and this separator.
    /// </summary>
    static string Texts(Node root) =>
        string.Join("\n", All<Control>(root).Select(c => c is Label l ? l.Text : c is Button b ? b.Text : c is LineEdit e ? e.Text : null).Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>Plays one Marathon run to its end, started from the menu (the run is archived and ranked by CommunityGoalManager).</summary>
    static void PlayRun(GameFixture game, int drops)
    {
        // Starts the run the way the menu does, by emitting its StartGame signal with the mode as
        // an int. The Step lets the game react before any first-run dialog is answered.
        var gm = game.Get<GameManager>("GameManager");
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.StartGame, (int)GameMode.Marathon);
        game.Tree.Step();
        StartFirstRunDirectly(game);
        // The run must actually be playing before the drops, or the drops would do nothing and the
        // run would end empty.
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Drop(game, drops);
        gm.EndRunManually();
        // The manual end is followed by five frames, so that the end-of-run handling has run
        // before the caller inspects the result screen.
        game.Tree.RunFrames(5);
    }

    static void Drop(GameFixture game, int drops)
    {
        var gm = game.Get<GameManager>("GameManager");
        // The loop stops early if the run ends before the requested count. Even turns drop on the
        // top board and odd turns on the bottom one, so 30 drops are 15 on each board.
        for (int i = 0; i < drops && gm.CurrentState == GameState.Playing; i++)
        {
            if (i % 2 == 0) gm.HardDropTop(); else gm.HardDropBottom();
            game.Tree.Step();
        }
    }

    // ---------- global leaderboard and rival line ----------

    [Fact]
    public void LeaderboardShowsAnotherPlayersRunAndTheRivalLine()
    {
        using var server = new ServerFixture();
        string otherName;
        // The first player's game is disposed at the end of this block, before the second is
        // created, so only one GameFixture exists at a time. Both still share the same server.
        using (var other = new GameFixture(server.Url))
        {
            Consent(other);
            // The name is read while this game is the active one, because
            // LiveMatchManager.Instance belongs to the current fixture.
            otherName = LiveMatchManager.Instance.PlayerDisplayName();
            PlayRun(other, 30);
        }
        using var game = new GameFixture(server.Url);
        Consent(game);
        // The rival assertion at the end needs the other player ranked above this one. This test
        // relies on the 30-drop run scoring above this 10-drop one.
        PlayRun(game, 10);
        var menu = game.Get<MainMenu>("MainMenu");
        ButtonIn(menu, "Bestenliste").EmitSignal(BaseButton.SignalName.Pressed);
        var dialog = Dialog(game, "Bestenliste");
        // The own rank line only appears once the list has loaded. On failure, the message shows
        // the dialog's texts and the captured log.
        Until(game, () => Texts(dialog).Contains("Dein Rang"), () => Texts(dialog) + "\n----\n" + Log);
        Assert.Contains(otherName, Texts(dialog));

        // A row's ▶ and at once another mode (no Sprint runs yet): that mode's list still loads.
        All<Button>(dialog).First(b => b.Text == "▶").EmitSignal(BaseButton.SignalName.Pressed);
        // The row's ▶ button and the mode change are sent back to back without stepping between
        // them. Their requests therefore overlap, and the new mode's list must still finish
        // loading.
        var modes = All<OptionButton>(dialog).First();
        // OptionButton.Select only changes the shown item and emits no signal. ItemSelected is
        // therefore emitted by hand, with the index as a long to match Godot's 64-bit integer
        // argument.
        modes.Select(1);
        modes.EmitSignal(OptionButton.SignalName.ItemSelected, 1L);
        // Both conditions are needed: the loading text must be gone, and the empty-list message
        // must be shown for the mode that has no runs yet.
        Until(game, () => !Texts(dialog).Contains("Lade") && Texts(dialog).Contains("Noch keine Einträge"), () => Texts(dialog));

        // Back in the menu, the rival line names the player ranked above.
        dialog.Hide();
        game.Tree.RunSeconds(91);
        // Hiding and showing the menu again runs its visibility handling, as if the player came
        // back from a game. This is where the rival line is requested.
        menu.Visible = false;
        menu.Visible = true;
        // The rival button is found by its tooltip, because its text holds the other player's
        // name.
        var rival = All<Button>(menu).First(b => b.TooltipText.Contains("Platz holen"));
        Until(game, () => rival.Visible, () => rival.Text);
        Assert.Contains(otherName, rival.Text);
    }

    // ---------- live match ----------

    /// <summary>The second player's calls: the game's own client with the other player's voter id.</summary>
    static void AsOther(string voter, Action calls)
    {
        // The swap only affects code that runs inside calls. Replies that arrive on later frame
        // steps run after the own id has been restored. calls is not wrapped in try/finally.
        var goal = CommunityGoalManager.Instance;
        string me = goal.VoterId;
        goal.AdoptVoterId(voter);
        calls();
        goal.AdoptVoterId(me);
    }

    static void StartFirstRunDirectly(GameFixture game)
    {
        // The first-run dialog only appears on some starts, so ?. makes this a no-op when it is
        // absent. The Step lets the confirmed handler start the run.
        var first = Dialog(game, "Zum ersten Mal");
        first?.EmitSignal(AcceptDialog.SignalName.Confirmed);
        game.Tree.Step();
    }

    /// <summary>The live match's path: create from the online dialog, the opponent joins and is ready, own ready, countdown, start.</summary>
    static string StartLiveMatchAgainst(GameFixture game, string opp)
    {
        var menu = game.Get<MainMenu>("MainMenu");
        // Opens the online dialog through the menu's own private method, as its button would.
        Call(menu, "ShowLiveMatchDialog");
        ButtonIn(Dialog(game, "Online spielen"), "Live-Match erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Dialog(game, "Live-Match Lobby") != null);
        // Waiting for the lobby above means the create request has returned.
        var lobby = Dialog(game, "Live-Match Lobby");
        string code = All<LineEdit>(lobby).First().Text;
        // The match code shown in the lobby's first field must be five characters long. The
        // opponent joins with it below.
        Assert.Equal(5, code.Length);

        bool joined = false;
        // The join is sent as the opponent's voter id through the game's own client. Its callback
        // sets joined once the server accepts.
        AsOther(opp, () => LiveMatchManager.Instance.JoinMatch(code, (ok, d) => joined = ok));
        Until(game, () => joined);
        // The host's lobby shows the opponent only after its own poll sees the join, so the test
        // waits for that text as well as for the callback.
        Until(game, () => Texts(lobby).Contains("ist da"), () => Texts(lobby));
        bool oppReady = false;
        AsOther(opp, () => LiveMatchManager.Instance.Ready(code, (ok, d) => oppReady = ok));
        Until(game, () => oppReady);
        var ready = ButtonIn(lobby, "BEREIT!");
        // The ready button stays disabled until the lobby allows it, so pressing it earlier would
        // do nothing.
        Until(game, () => !ready.Disabled);
        ready.EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Texts(lobby).Contains("START IN"), () => Texts(lobby));
        // Either the match starts directly, or the first-run dialog appears first.
        // StartFirstRunDirectly then confirms that dialog.
        Until(game, () => GameManager.ActiveLiveMatchCode == code || Dialog(game, "Zum ersten Mal") != null);
        StartFirstRunDirectly(game);
        var gm = game.Get<GameManager>("GameManager");
        // A live match is played in Challenge mode.
        Until(game, () => gm.CurrentState == GameState.Playing && gm.CurrentMode == GameMode.Challenge);
        return code;
    }

    [Fact]
    public void LiveMatchCreateJoinReadyCountdownAndOpponentLive()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        const string opp = "0pp0nent0000aaaa";
        string code = StartLiveMatchAgainst(game, opp);

        // The opponent plays: its relayed score shows live beside the own board.
        bool relayed = false;
        // 1234 is the score the next wait looks for on the screen.
        AsOther(opp, () => LiveMatchManager.Instance.Beacon(code, 1234, 3, 1, "playing", 0, (ok, d) => relayed = ok));
        Until(game, () => relayed);
        // The score is accepted with either digit grouping, comma or period, as both are checked.
        Until(game, () => Texts(game.Main).Contains("1,234 P") || Texts(game.Main).Contains("1.234 P"), () => Texts(game.Main));
        Assert.NotEmpty(All<LiveOpponentView>(game.Main));

        // Esc, "Aufgeben & Hauptmenü", then "Weiterspielen": back in the pause menu, the game runs on.
        game.Main._Input(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        var pause = game.Main.GetNode<PauseMenu>("GameScene/PauseMenu");
        ButtonIn(pause, "Aufgeben & Hauptmenü").EmitSignal(BaseButton.SignalName.Pressed);
        // Leaving a live match asks for confirmation. The last visible dialog with that title is
        // taken.
        var forfeit = All<ConfirmationDialog>(game.Main).Last(d => d.Visible && d.Title.Contains("Live-Match aufgeben?"));
        // Pressing Cancel is the "Weiterspielen" choice. The next two asserts require the pause
        // menu still shown and the tree not paused.
        forfeit.GetCancelButton().EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        Assert.True(pause.Visible);
        Assert.False(game.Tree.Paused);
    }

    // ---------- resume an unfinished live match ----------

    [Fact]
    public void UnfinishedLiveMatchIsOfferedAndTheBoardRestored()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        string code = StartLiveMatchAgainst(game, "0pp0nent0000ffff");
        Drop(game, 12);
        game.Tree.RunSeconds(3);   // the beacons carry the moves to the server

        // The app is left mid-match; at the next menu start the match is offered again.
        var gm = game.Get<GameManager>("GameManager");
        // Recorded before leaving, so that the restored board can be compared with the score the
        // beacons reported.
        int scoreBefore = gm.Score;
        // Setting the state to Menu plays the part of leaving mid-match. CheckOpenLiveMatch is
        // then called the way the menu's start calls it.
        gm.CurrentState = GameState.Menu;
        var menu = game.Get<MainMenu>("MainMenu");
        Call(menu, "CheckOpenLiveMatch");
        Until(game, () => Dialog(game, "Offenes Live-Match gefunden") != null);
        ButtonIn(Dialog(game, "Offenes Live-Match gefunden"), "Wieder einsteigen").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => gm.CurrentState == GameState.Playing, () => Texts(game.Main));
        Assert.Equal(code, GameManager.ActiveLiveMatchCode);
        // A positive score makes the next equality meaningful: a fresh board would restart from
        // zero.
        Assert.True(scoreBefore > 0);
        Assert.Equal(scoreBefore, gm.Score);
    }

    [Fact]
    public void AfterALiveMatchTheMenusNextMarathonIsSolo()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        StartLiveMatchAgainst(game, "0pp0nent0000hhhh");
        var gm = game.Get<GameManager>("GameManager");
        // Read while the match runs, to show that the next Marathon does not reuse the match's
        // seed.
        int matchSeed = gm.CurrentRunSeed;
        gm.EndRunManually();
        game.Tree.Step();
        // The result screen's button to the main menu clears the match before the next game is
        // started.
        ButtonIn(game.Main, "Zum Hauptmenü").EmitSignal(BaseButton.SignalName.Pressed);
        game.Get<MainMenu>("MainMenu").EmitSignal(MainMenu.SignalName.StartGame, (int)GameMode.Marathon);
        game.Tree.RunSeconds(2);
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.NotEqual(matchSeed, gm.CurrentRunSeed);
        // No opponent view may remain beside the board in the solo run.
        Assert.Empty(All<LiveOpponentView>(game.Main));
    }

    // ---------- match history and ghost rematch, rematch ----------

    [Fact]
    public void FinishedMatchInHistoryGhostRematchAndRematch()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        game.Tree.CurrentScene = game.Main;
        const string opp = "0pp0nent0000gggg";
        string code = StartLiveMatchAgainst(game, opp);
        var gm = game.Get<GameManager>("GameManager");
        Drop(game, 12);
        gm.EndRunManually();
        // The opponent's run is archived too (here: a copy of the same pieces' run) and reported finished.
        long oppRun = 0;
        // The opponent needs an archived run id to report. The own replay file is uploaded under
        // the opponent's voter id, and oppRun receives the server's id.
        AsOther(opp, () => CommunityGoalManager.Instance.UploadReplayFile(gm.LastReplayPath, "Challenge", 5, 0, 0, false, (ok, id) => oppRun = id));
        Until(game, () => oppRun > 0);
        // Sent through RelayAsOther so that it waits until the game's own relay is idle, and it
        // then reports the opponent as finished with that run.
        RelayAsOther(game, opp, cb => LiveMatchManager.Instance.Relay(code, 5, 0, 1, "finished", oppRun, 0, cb));
        // Twelve drops against the opponent's reported 5 make this player the winner.
        Until(game, () => Texts(game.Main).Contains("GEWONNEN"), () => Texts(game.Main));

        // Both ask for a rematch; the same code starts the next round, with fresh pieces.
        int firstSeed = gm.CurrentRunSeed;
        // FirstOrDefault plus Assert.True puts the screen texts into the failure message when the
        // button is missing.
        var rematch = All<Button>(game.Main).FirstOrDefault(b => b.Text == "Revanche");
        Assert.True(rematch != null, Texts(game.Main));
        rematch.EmitSignal(BaseButton.SignalName.Pressed);
        bool asked = false;
        // Only after both sides have asked does the next round start, under the same code.
        AsOther(opp, () => LiveMatchManager.Instance.Rematch(code, (ok, d) => asked = ok));
        Until(game, () => asked);
        game.Tree.RunSeconds(3);
        // After the rematch starts, the current scene is a new Main instance, so the old node
        // references no longer describe the game in play.
        var main = (Main)game.Tree.CurrentScene;
        Assert.NotSame(game.Main, main);
        var newGm = main.GetNode<GameManager>("GameManager");
        Until(game, () => newGm.CurrentState == GameState.Playing, () => Log);
        Assert.Equal(code, GameManager.ActiveLiveMatchCode);
        // The new round must use fresh pieces, so the seed must differ from the first round's.
        Assert.NotEqual(firstSeed, newGm.CurrentRunSeed);
        // gm now points at the rematch's GameManager, which the history's "Nochmal" run below
        // uses.
        gm = newGm;
        newGm.EndRunManually();
        game.Tree.Step();

        // The history lists the match; "Nochmal" plays the same pieces again.
        var menu = main.GetNode<MainMenu>("MainMenu");
        Call(menu, "ShowMatchHistoryDialog");
        var history = Dialog(game, "Meine Online-Matches");
        // The history names the opponent by a short tag. "#0PP0NE" is the first six characters of
        // opp in upper case.
        Until(game, () => Texts(history).Contains("#0PP0NE"), () => Texts(history));
        All<Button>(history).First(b => b.Text.Contains("Nochmal")).EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        // The replay reuses the first round's seed, not the rematch's.
        Assert.Equal(firstSeed, gm.CurrentRunSeed);   // the finished first round; the rematch is still open
        Assert.Equal(GameState.Playing, gm.CurrentState);
    }

    // ---------- presence lobby and challenge, answer the challenge ----------

    /// <summary>The challenge's path: the other player is seen in the lobby and challenged; then his next beat (as him) brings the invite.</summary>
    static (string host, ConfirmationDialog invite) ChallengeUntilInviteArrives(GameFixture game, string opp)
    {
        var menu = game.Get<MainMenu>("MainMenu");
        // One beat as the opponent registers it as online. The menu method takes a single
        // argument, passed here as null.
        AsOther(opp, () => Call(menu, "PresenceBeat", new object[] { null }));
        game.Tree.Step();

        Call(menu, "ShowLobbyDialog");
        var lobby = Dialog(game, "Online-Lobby");
        // Exactly one other player must be listed before the challenge button is used.
        Until(game, () => Texts(lobby).Contains("Gerade online: 1"), () => Texts(lobby));
        ButtonIn(lobby, "Herausfordern").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Dialog(game, "Live-Match Lobby") != null);

        // Unlike AsOther, the opponent's id stays adopted after this method returns. Its beat then
        // brings the invite, and its answer is sent as the opponent too.
        var goal = CommunityGoalManager.Instance;
        // The host's id is returned so the caller can switch back to it when needed.
        string host = goal.VoterId;
        goal.AdoptVoterId(opp);
        Call(menu, "PresenceBeat", new object[] { null });
        Until(game, () => All<ConfirmationDialog>(menu).Any(d => d.Visible && d.Title.Contains("Herausforderung")));
        return (host, All<ConfirmationDialog>(menu).First(d => d.Visible && d.Title.Contains("Herausforderung")));
    }

    [Fact]
    public void LobbyShowsWhoIsOnlineChallengeArrivesAndIsAccepted()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var (host, invite) = ChallengeUntilInviteArrives(game, "0pp0nent0000bbbb");
        // Accepting joins the match; both lobbies are open and the host sees the opponent.
        invite.EmitSignal(AcceptDialog.SignalName.Confirmed);
        var menu = game.Get<MainMenu>("MainMenu");
        Until(game, () => All<AcceptDialog>(menu).Count(d => d.Visible && d.Title.Contains("Live-Match Lobby")) == 2);
        // Back to the host's id before reading the host lobby. Dialog takes the last visible
        // lobby.
        CommunityGoalManager.Instance.AdoptVoterId(host);
        var hostLobby = Dialog(game, "Live-Match Lobby");
        Until(game, () => Texts(hostLobby).Contains("#0PP0NE ist da"), () => Texts(hostLobby));
    }

    [Fact]
    public void DecliningClearsTheInvite()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var (_, invite) = ChallengeUntilInviteArrives(game, "0pp0nent0000hhhh");
        // Emitting Canceled runs the decline handler, but it does not close the window, so the
        // dialog is hidden by hand.
        invite.EmitSignal(ConfirmationDialog.SignalName.Canceled);
        invite.Hide();
        Until(game, () => Dialog(game, "Hinweis") != null);
        Assert.Contains("Du hast eine Herausforderung abgelehnt.", Texts(Dialog(game, "Hinweis")));
        game.Tree.Step();
        var menu = game.Get<MainMenu>("MainMenu");
        // A further beat after the decline must not bring the same invite back.
        Call(menu, "PresenceBeat", new object[] { null });
        game.Tree.RunFrames(3);
        Assert.DoesNotContain(All<ConfirmationDialog>(menu), d => d.Visible && d.Title.Contains("Herausforderung"));
    }

    // ---------- online duel from the result screen, open duels and duel codes ----------

    [Fact]
    public void DuelFromTheResultScreenIsOnTheBoardAndIsTakenByAnotherPlayer()
    {
        using var server = new ServerFixture();
        string duelCode, creator;
        using (var a = new GameFixture(server.Url))
        {
            Consent(a);
            creator = LiveMatchManager.Instance.PlayerDisplayName();
            // The 40 drops give the creator a score that the second player's 12 drops are expected
            // to lose to at the end.
            PlayRun(a, 40);
            // Only a visible "Online-Duell" button counts. On failure, the message lists every
            // button text and the log.
            var duel = All<Button>(a.Main).FirstOrDefault(b => b.Visible && b.Text == "Online-Duell");
            Assert.True(duel != null, string.Join("|", All<Button>(a.Main).Select(b => b.Text)) + Log);
            duel.EmitSignal(BaseButton.SignalName.Pressed);
            Until(a, () => Dialog(a, "Online-Duell erstellen") != null);
            // The duel is created with the "5 Linien" option, and the code appears in a field
            // starting with "DUEL-".
            ButtonIn(Dialog(a, "Online-Duell erstellen"), "5 Linien").EmitSignal(BaseButton.SignalName.Pressed);
            Until(a, () => All<LineEdit>(a.Main).Any(e => e.Text.StartsWith("DUEL-")), () => Log);
            duelCode = All<LineEdit>(a.Main).First(e => e.Text.StartsWith("DUEL-")).Text;
        }

        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");
        // An empty code opens the join dialog without a prefilled code. It still lists the open
        // duels, so the creator's name must appear there.
        Call(menu, "JoinChallenge", "");
        var dialog = Dialog(game, "Herausforderung annehmen");
        Until(game, () => Texts(dialog).Contains(creator), () => Texts(dialog));
        // The code field is found by its placeholder, which differs from the typed "DUEL-" form.
        var input = All<LineEdit>(dialog).First(e => e.PlaceholderText == "DUO1:...");
        input.Text = duelCode;
        ButtonIn(dialog, "Duell starten").EmitSignal(BaseButton.SignalName.Pressed);
        // The duel's goal text on the main screen confirms that the code was accepted.
        Until(game, () => Texts(game.Main).Contains("Ziel:"), () => Texts(dialog));
        Assert.Contains(creator, Texts(game.Main));

        // Ready: the same pieces; the finished run settles the duel against the creator's score.
        All<ConfirmationDialog>(menu).Last(d => d.Visible && d.Title.Contains("Bereit?")).EmitSignal(AcceptDialog.SignalName.Confirmed);
        game.Tree.Step();
        StartFirstRunDirectly(game);
        var gm = game.Get<GameManager>("GameManager");
        // The active code is the typed code without its five-character "DUEL-" prefix.
        Assert.Equal(duelCode.Substring(5), GameManager.ActiveOnlineDuelCode);
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Drop(game, 12);
        gm.EndRunManually();
        // The run's end settles the duel, and this run's 12 drops lose against the creator's run.
        Until(game, () => Texts(game.Main).Contains("Duell verloren"), () => Log);
    }

    // ---------- account ----------

    /// <summary>Reads the server's log up to the mail it "sends" with the reset code.</summary>
    static string MailedResetCode(ServerFixture server)
    {
        // Reads the private _process field of the fixture and then its standard output, line by
        // line.
        var process = (System.Diagnostics.Process)typeof(ServerFixture).GetField("_process", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server);
        // Blocks until the server prints the reset line. It returns "" if the output ends before
        // such a line appears.
        while (process.StandardOutput.ReadLine() is string line)
            if (line.Contains("reset code for")) return line.Substring(line.LastIndexOf(' ') + 1);
        return "";
    }

    static void FillAndConfirm(AcceptDialog dialog, params (string placeholder, string text)[] fields)
    {
        // Each field is found by the prefix of its placeholder, and First throws if a field is
        // missing. All fields are filled before one Confirmed is emitted.
        foreach (var (placeholder, text) in fields)
            All<LineEdit>(dialog).First(e => e.PlaceholderText.StartsWith(placeholder)).Text = text;
        dialog.EmitSignal(AcceptDialog.SignalName.Confirmed);
    }

    [Fact]
    public void AccountRegisterLogoutResetAndLogin()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var profile = game.Get<ProfileMenu>("ProfileMenu");
        var account = AccountManager.Instance;

        ButtonIn(profile, "Konto erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        FillAndConfirm(Dialog(game, "Konto erstellen"), ("E-Mail", "duo@example.org"), ("Passwort", "erstes-passwort"), ("Anzeigename", "Duofan"));
        // Registering also logs in, so the profile only shows the name after the reply.
        Until(game, () => account.IsLoggedIn, () => Texts(profile));
        Until(game, () => Texts(profile).Contains("Angemeldet als Duofan"), () => Texts(profile));

        ButtonIn(profile, "Abmelden").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        Assert.False(account.IsLoggedIn);

        ButtonIn(profile, "Anmelden").EmitSignal(BaseButton.SignalName.Pressed);
        All<LinkButton>(Dialog(game, "Anmelden")).First(b => b.Text.Contains("Passwort vergessen")).EmitSignal(BaseButton.SignalName.Pressed);
        var reset = Dialog(game, "Passwort zurücksetzen");
        FillAndConfirm(reset, ("E-Mail", "duo@example.org"));
        // The code field only becomes visible after the reset request was accepted. The same
        // dialog then takes its second step.
        Until(game, () => All<LineEdit>(reset).Any(e => e.Visible && e.PlaceholderText.StartsWith("Code")), () => Texts(reset));
        // Reading the mailed code blocks on the server's output until it has printed it.
        FillAndConfirm(reset, ("Code", MailedResetCode(server)), ("Neues Passwort", "zweites-passwort"));
        // A successful reset opens the login dialog.
        Until(game, () => Dialog(game, "Anmelden") != null, () => Texts(reset));
        FillAndConfirm(Dialog(game, "Anmelden"), ("E-Mail", "duo@example.org"), ("Passwort", "zweites-passwort"));
        Until(game, () => account.IsLoggedIn, () => Texts(profile));
        Assert.Equal("Duofan", account.AccountName);

        // A second player who registers on this device starts with statistics of their own.
        var stats = game.Get<UserStatisticsService>("UserStatisticsService");
        // Set while the first account is logged in. The second account's registration below must
        // not carry this value over.
        stats.SetStat("total_lines_cleared", 42);
        ButtonIn(profile, "Abmelden").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        ButtonIn(profile, "Konto erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        FillAndConfirm(Dialog(game, "Konto erstellen"), ("E-Mail", "zweite@example.org"), ("Passwort", "drittes-passwort"), ("Anzeigename", "Zweitfan"));
        Until(game, () => Texts(profile).Contains("Angemeldet als Zweitfan"), () => Texts(profile));
        // The new player's counter starts at 0, not at the 42 set for the first account.
        Assert.Equal(0, stats.GetStat<int>("total_lines_cleared"));
    }

    // ---------- share a replay, community replays ----------

    [Fact]
    public void SharedReplayIsListedForOthersAndOpensToWatch()
    {
        using var server = new ServerFixture();
        string sharer;
        using (var a = new GameFixture(server.Url))
        {
            Consent(a);
            sharer = LiveMatchManager.Instance.PlayerDisplayName();
            // Sharing needs the community service seen online (its report runs each minute).
            a.Tree.RunSeconds(61);
            // The sharer must be online before the run ends, or the share button below would not
            // work.
            Assert.True(CommunityGoalManager.Instance.IsOnline);
            PlayRun(a, 30);
            var share = All<Button>(a.Main).First(b => b.Text == "Replay teilen");
            share.EmitSignal(BaseButton.SignalName.Pressed);
            // The button's text changes once the server has accepted the replay.
            Until(a, () => share.Text == "Geteilt!", () => share.Text);
        }

        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");
        Call(menu, "ShowCommunityReplaysDialog");
        var dialog = Dialog(game, "Community-Replays");
        Until(game, () => Texts(dialog).Contains(sharer), () => Texts(dialog));
        ButtonIn(dialog, "Ansehen").EmitSignal(BaseButton.SignalName.Pressed);
        // Watching creates a ProfileLoadDialog child under the menu once the replay has been
        // downloaded.
        Until(game, () => menu.GetNodeOrNull("ProfileLoadDialog") != null, () => Texts(dialog));
        // The downloaded run is written to download_game.json in the user data folder, and its
        // contents must include "hash=".
        Assert.Contains("hash=", System.IO.File.ReadAllText(System.IO.Path.Combine(OS.GetUserDataDir(), "download_game.json")));

        // Closed again; after re-sorting the list, Ansehen opens the run once more.
        menu.GetNode<AcceptDialog>("ProfileLoadDialog").EmitSignal(Window.SignalName.CloseRequested);
        game.Tree.Step();
        var sort = All<OptionButton>(dialog).First();
        sort.Select(1);
        // As elsewhere, Select alone emits nothing, so ItemSelected is emitted with a long index.
        sort.EmitSignal(OptionButton.SignalName.ItemSelected, 1L);
        game.Tree.Step();
        // Re-sorting must not reopen the watch dialog by itself.
        Assert.Null(menu.GetNodeOrNull("ProfileLoadDialog"));
        // Only an enabled "Ansehen" button is pressed after the list is rebuilt.
        All<Button>(dialog).First(b => b.Text == "Ansehen" && !b.Disabled).EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => menu.GetNodeOrNull("ProfileLoadDialog") != null, () => Texts(dialog));
    }

    // ---------- group room ----------

    /// <summary>The second player's in-game beacon through LiveMatchManager, sent once its relay is free.</summary>
    static Godot.Collections.Dictionary RelayAsOther(GameFixture game, string voter, Action<Action<bool, Godot.Collections.Dictionary>> relay)
    {
        // Reads the private _relayBusy flag of LiveMatchManager. A relay is only sent while the
        // game's own relay is idle.
        var busy = typeof(LiveMatchManager).GetField("_relayBusy", BindingFlags.Instance | BindingFlags.NonPublic);
        Godot.Collections.Dictionary reply = null;
        bool sent = false;
        Until(game, () =>
        {
            // sent makes sure the relay goes out once, even though Until keeps polling until a
            // reply arrives.
            if (!sent && !(bool)busy.GetValue(LiveMatchManager.Instance))
            {
                sent = true;
                // A failed relay yields an empty dictionary instead of null. The wait therefore
                // ends on failure too, and the caller receives that empty reply.
                AsOther(voter, () => relay((ok, d) => reply = ok ? d : new Godot.Collections.Dictionary()));
            }
            return reply != null;
        });
        return reply;
    }

    [Fact]
    public void GroupRoomLobbyStartLiveRowsAndResult()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");
        Call(menu, "ShowRoomHubDialog");
        ButtonIn(Dialog(game, "Gruppen-Raum"), "Raum erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Dialog(game, "Raum-Lobby") != null);
        var lobby = Dialog(game, "Raum-Lobby");
        // The room code is shown in the lobby's first label.
        string code = All<Label>(lobby).First().Text;

        const string opp = "0pp0nent0000cccc";
        bool joined = false;
        // The lambda is cast to the exact delegate type so that reflection can pass it to RoomPost
        // as an object argument.
        AsOther(opp, () => Call(menu, "RoomPost", new Godot.Collections.Dictionary { ["action"] = "join", ["code"] = code, ["name"] = "Mitspielerin" },
            (Action<bool, Godot.Collections.Dictionary>)((ok, d) => joined = ok)));
        Until(game, () => joined);
        var go = ButtonIn(lobby, "Los geht's!");
        // The start button must be enabled and the guest's name shown before pressing it.
        Until(game, () => !go.Disabled && Texts(lobby).Contains("Mitspielerin"), () => Texts(lobby));
        go.EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => GameManager.ActiveRoomCode == code || Dialog(game, "Zum ersten Mal") != null);
        StartFirstRunDirectly(game);
        var gm = game.Get<GameManager>("GameManager");
        Assert.Equal(GameState.Playing, gm.CurrentState);

        // The other player's beacon shows in the room panel beside the board.
        RelayAsOther(game, opp, cb => LiveMatchManager.Instance.RelayRoom(code, 4321, 5, "playing", null, cb));
        // The other player's name and score 4321 must both appear beside the board.
        Until(game, () => Texts(game.Main).Contains("Mitspielerin") && Texts(game.Main).Contains("4,321"), () => Texts(game.Main));
        // The "dead" state ends the other player's run, so the room's result can be decided once
        // this run ends.
        RelayAsOther(game, opp, cb => LiveMatchManager.Instance.RelayRoom(code, 4321, 5, "dead", null, cb));
        Drop(game, 4);
        gm.EndRunManually();
        Until(game, () => Texts(game.Main).Contains("Raum-Ergebnis"), () => Texts(game.Main));

        // The winner's credit is booked to his community contribution: the contributors list shows it.
        Assert.Contains("Sieger: Mitspielerin — bekommt 5 Linien", Texts(game.Main));
        Call(menu, "ShowContributorsDialog");
        var contributors = Dialog(game, "Beitragende");
        // The contributors list places each name and its lines on adjacent lines of Texts, so the
        // guest's row reads "Mitspielerin\n5\n".
        Until(game, () => Texts(contributors).Contains("Mitspielerin\n5\n"), () => Texts(contributors));
    }

    // ---------- online knockout tournament ----------

    [Fact]
    public void TournamentCreateJoinDrawPlayAndWin()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        // A tournament needs a public name: the first-start welcome asks for it.
        var welcome = Dialog(game, "Willkommen");
        All<LineEdit>(welcome).First().Text = "Turnierfan";
        welcome.EmitSignal(AcceptDialog.SignalName.Confirmed);
        var menu = game.Get<MainMenu>("MainMenu");
        // A partner remembered from an earlier team entry: the player clears the team field and plays alone.
        TournamentMemory.RememberPartner("Altpartner");
        Call(menu, "ShowTournamentHubDialog");
        var teamField = All<LineEdit>(Dialog(game, "Online-Turnier")).Last();
        Assert.Equal("Altpartner", teamField.Text);
        // Emptying the field makes this a solo entry.
        teamField.Text = "";
        ButtonIn(Dialog(game, "Online-Turnier"), "Turnier erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        // The trailing space in "Turnier " keeps the hub dialog "Online-Turnier" from matching the
        // board's title.
        Until(game, () => Dialog(game, "Turnier ") != null, () => Log);
        var board = Dialog(game, "Turnier ");
        // The code is the last word of the board's title, for example "Turnier ABCDE" gives
        // "ABCDE".
        string code = board.Title.Substring(board.Title.LastIndexOf(' ') + 1);

        const string opp = "0pp0nent0000dddd";
        bool joined = false;
        // Joins as the opponent with its own voter id and name, with the callback delegate cast as
        // for RoomPost.
        AsOther(opp, () => Call(menu, "TournamentPost", new Godot.Collections.Dictionary { ["action"] = "join", ["code"] = code, ["voter_id"] = opp, ["player_name"] = "Gegnerin" },
            (Action<bool, Godot.Collections.Dictionary>)((ok, d) => joined = ok)));
        Until(game, () => joined);
        Until(game, () => Texts(board).Contains("Gegnerin"), () => Texts(board));
        ButtonIn(board, "Auslosen & starten").EmitSignal(BaseButton.SignalName.Pressed);
        // The draw adds a play button for this player's match once the board has been refreshed.
        Until(game, () => All<Button>(board).Any(b => b.Text.Contains("Dein Match spielen")), () => Texts(board));
        ButtonIn(board, "Dein Match spielen").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.Step();
        StartFirstRunDirectly(game);
        var gm = game.Get<GameManager>("GameManager");
        Assert.Equal(GameState.Playing, gm.CurrentState);
        Assert.Equal(code, GameManager.ActiveTournamentCode);

        // The opponent reports 10 points, then the "dead" state, so its run is over with that
        // score.
        RelayAsOther(game, opp, cb => LiveMatchManager.Instance.RelayTournament(code, 10, 0, "playing", null, cb));
        RelayAsOther(game, opp, cb => LiveMatchManager.Instance.RelayTournament(code, 10, 0, "dead", null, cb));
        // The screen must show the opponent's final 10 before this run ends.
        Until(game, () => Texts(game.Main).Contains("Gegner Gegnerin: 10"), () => Texts(game.Main));
        Drop(game, 12);
        gm.EndRunManually();
        // The 12 drops are expected to beat the 10 points and, with two players, to win the
        // tournament.
        Until(game, () => Texts(game.Main).Contains("DU hast das Turnier gewonnen"), () => Texts(game.Main));
    }

    // ---------- vote, feedback ----------

    [Fact]
    public void VotesOfTwoPlayersCountForTheirCandidate()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");
        // Each vote opens the dialog, votes for the first candidate offered and waits for the
        // thanks text.
        void Vote()
        {
            Call(menu, "ShowVotingDialog");
            var dialog = Dialog(game, "Community-Ziel wählen");
            Until(game, () => All<Button>(dialog).Any(b => b.Text.Contains("Abstimmen")), () => Texts(dialog));
            All<Button>(dialog).First(b => b.Text.Contains("Abstimmen")).EmitSignal(BaseButton.SignalName.Pressed);
            Until(game, () => Texts(dialog).Contains("Danke für deine Stimme"), () => Texts(dialog));
            dialog.Hide();
        }
        // The first vote is cast under the other voter id. The second vote uses the own id, so the
        // server counts two distinct voters.
        AsOther("0pp0nent0000eeee", Vote);
        Vote();
        Call(menu, "ShowVotingDialog");
        var again = Dialog(game, "Community-Ziel wählen");
        // The reopened dialog must show both votes for the same candidate.
        Until(game, () => Texts(again).Contains("2 Stimmen"), () => Texts(again));
    }

    [Fact]
    public void FeedbackIsSentAndTheFieldEmptied()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        // Opens the submit dialog through the menu's private method, with true as its one
        // argument.
        Call(game.Get<MainMenu>("MainMenu"), "ShowSubmitDialog", true);
        var dialog = Dialog(game, "Feedback senden");
        var text = All<TextEdit>(dialog).First();
        text.Text = "Die Mittellinie ist super.";
        ButtonIn(dialog, "Absenden").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Texts(dialog).Contains("Dein Feedback ist angekommen"), () => Texts(dialog));
        // The field is emptied after the server confirms receipt.
        Assert.Equal("", text.Text);
    }

    // ---------- version and updates, news ----------

    [Fact]
    public void VersionCheckAndNewsFromTheServersDataFiles()
    {
        // The operator's data folder: a newer alpha is out, and one news item.
        string data = System.IO.Directory.CreateTempSubdirectory("duo-data-").FullName;
        // Writes a file into the data folder that the server fixture was started with. Overwriting
        // a file later changes the server's answer.
        void Publish(string file, string json) => System.IO.File.WriteAllText(System.IO.Path.Combine(data, file), json);
        Publish("version.json", """{"latest": "0.2.0-alpha", "min_supported": "0.1.0"}""");
        Publish("announcements.json", """{"messages": [{"title": "Turnier am Sonntag", "text": "Anmeldung im Menü.", "date": "2026-12-13"}]}""");
        using var server = new ServerFixture(data);
        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");
        // The check is started directly with true, as the menu's own call does.
        Call(menu, "CheckForUpdate", true);
        Until(game, () => All<Button>(menu).Any(b => b.Visible && b.Text == "⬆️ Neue Alpha v0.2.0-alpha verfügbar!"), () => Texts(menu));
        // The version button's label begins with this build's version. Pressing it opens the
        // version dialog, which compares the build with the published latest.
        All<Button>(menu).First(b => b.Text.StartsWith("v0.1.23-alpha")).EmitSignal(BaseButton.SignalName.Pressed);
        var version = Dialog(game, "Version");
        Assert.Contains("Aktuelle Alpha: v0.2.0-alpha — ⬆️ Update verfügbar!", Texts(version));
        version.Hide();

        // The operator raises the minimum: the next check stops this build, with no restart of the server.
        Publish("version.json", """{"latest": "0.2.0-alpha", "min_supported": "0.2.0"}""");
        Call(menu, "CheckForUpdate", true);
        // The message names both this build's version and the new minimum.
        Until(game, () => Texts(menu).Contains("Diese Version (v0.1.23-alpha) wird vom Server nicht mehr unterstützt (mindestens: v0.2.0)."), () => Texts(menu));

        // Back in the menu the news are fetched; the headline opens the archive.
        menu.Visible = false;
        menu.Visible = true;
        // The headline button is found by its tooltip, because its text changes when the news
        // arrive.
        var headline = All<Button>(menu).First(b => b.TooltipText == "Anklicken: alle Neuigkeiten lesen");
        Until(game, () => headline.Text.Contains("Turnier am Sonntag"), () => headline.Text);
        headline.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Contains("Anmeldung im Menü.", Texts(Dialog(game, "Alle Neuigkeiten")));
        System.IO.Directory.Delete(data, true);
    }

    // ---------- contributors ----------

    [Fact]
    public void ContributorsListRanksTheLinesOfAllPlayers()
    {
        using var server = new ServerFixture();
        string helper;
        using (var a = new GameFixture(server.Url))
        {
            Consent(a);
            helper = LiveMatchManager.Instance.PlayerDisplayName();
            // The helper's 25 lines are added, and the block waits until the community service is
            // online before the fixture is disposed.
            CommunityGoalManager.Instance.AddLines(25);
            Until(a, () => CommunityGoalManager.Instance.IsOnline);
        }
        using var game = new GameFixture(server.Url);
        Consent(game);
        CommunityGoalManager.Instance.AddLines(5);
        // The global total must reach 30, the helper's 25 plus this player's 5.
        Until(game, () => CommunityGoalManager.Instance.GlobalLines == 30, () => CommunityGoalManager.Instance.GlobalLines.ToString());
        Call(game.Get<MainMenu>("MainMenu"), "ShowContributorsDialog");
        var dialog = Dialog(game, "Beitragende");
        // With 5 lines against the helper's 25, this player must be ranked second.
        Until(game, () => Texts(dialog).Contains("Dein Platz: #2"), () => Texts(dialog));
        Assert.Contains(helper + "\n25\n0.3 %", Texts(dialog));
    }

    // ---------- timing pushed to the account, guest login and guest link ----------

    [Fact]
    public void TimingFollowsTheAccountToAGuestLoginAndTheQrLink()
    {
        using var server = new ServerFixture();
        using (var a = new GameFixture(server.Url))
        {
            Consent(a);
            bool registered = false;
            // The account is registered directly through AccountManager. The login it brings lets
            // the saved settings be pushed to the account.
            AccountManager.Instance.Register("gast@example.org", "gast-passwort", "Gastfreund", (ok, _) => registered = ok);
            Until(a, () => registered);
            // The handling tab saves when it is left; a logged-in account gets DAS/ARR.
            // (Instanced as SettingsMenu's controls tab does; under the stand-in SettingsMenu leaves the tree, see report.)
            var input = GD.Load<PackedScene>("res://Scenes/Menus/InputSettingsMenu.tscn").Instantiate<InputSettingsMenu>();
            a.Main.AddChild(input);
            input.Visible = true;
            // The DAS value of 85 is what the guest login on the second device must receive.
            All<HSlider>(input).First(sl => sl.Name == "DASDelaySlider").Value = 85;
            // Hiding the tab counts as leaving it. The Step lets its save and upload run.
            input.Visible = false;
            a.Tree.Step();
        }

        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");
        // The guest login writes the signed-in name into this field.
        var slot = new LineEdit();
        menu.AddChild(slot);
        // The roster's private static method is invoked with the menu as parent, the slot field
        // and null as its third argument.
        typeof(LocalPlayerRoster).GetMethod("ShowGuestLoginDialog", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { menu, slot, null });
        var login = Dialog(game, "Gast-Anmeldung");
        // The first two line edits in tree order are the email and the password field.
        var edits = All<LineEdit>(login).ToList();
        edits[0].Text = "gast@example.org";
        edits[1].Text = "gast-passwort";
        ButtonIn(login, "Anmelden").EmitSignal(BaseButton.SignalName.Pressed);
        // The guest's DAS must match the 85 saved from the first device.
        Until(game, () => GuestSession.DasMs == 85, () => Texts(login) + " das=" + GuestSession.DasMs);
        Assert.Contains("Gastfreund", slot.Text);

        // The QR link: a guest signs in on the phone with the same account and shows up here.
        typeof(LocalPlayerRoster).GetMethod("ShowQrJoinDialog", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { menu });
        var qr = Dialog(game, "Gäste per QR");
        Until(game, () => Texts(qr).Contains("Code: "), () => Texts(qr));
        // The code is the rest of the "Code: " line after its six characters.
        string code = Texts(qr).Split('\n').First(l => l.StartsWith("Code: ")).Substring(6);
        // Exactly one texture rect must be present, and it must hold the QR image.
        Assert.NotNull(All<TextureRect>(qr).Single().Texture);
        // Plays the phone's part with a plain HttpClient that posts the code and credentials
        // straight to the server's join endpoint. Wait blocks until the request has completed.
        using (var phone = new System.Net.Http.HttpClient())
            phone.PostAsync(server.Url + "/api/join.php", new System.Net.Http.StringContent(
                "{\"code\":\"" + code + "\",\"email\":\"gast@example.org\",\"password\":\"gast-passwort\"}")).Wait();
        // The dialog lists the joined guest by account name, with the count of one.
        Until(game, () => Texts(qr).Contains("Angemeldet (1): Gastfreund"), () => Texts(qr));
    }

    // ---------- the client's error paths ----------

    /// <summary>Opens the live-match, leaderboard and contributors dialogs and returns what each says after the answer.</summary>
    static (string live, string board, string contributors) OpenOnlineDialogs(GameFixture game)
    {
        // Each dialog is opened by its menu method and given three frames, in the same order for
        // both error tests. The texts are then returned as they stand.
        var menu = game.Get<MainMenu>("MainMenu");
        Call(menu, "ShowLiveMatchDialog");
        var online = Dialog(game, "Online spielen");
        ButtonIn(online, "Live-Match erstellen").EmitSignal(BaseButton.SignalName.Pressed);
        game.Tree.RunFrames(3);
        Call(menu, "ShowLeaderboardDialog");
        var board = Dialog(game, "Bestenliste");
        game.Tree.RunFrames(3);
        Call(menu, "ShowContributorsDialog");
        var contributors = Dialog(game, "Beitragende");
        game.Tree.RunFrames(3);
        return (Texts(online), Texts(board), Texts(contributors));
    }

    [Fact]
    public void ServerDownEachDialogSaysSoAndAccountLoginFails()
    {
        // A closed port: every request fails to connect.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var game = new GameFixture($"http://127.0.0.1:{port}");
        Consent(game);
        var (live, board, contributors) = OpenOnlineDialogs(game);
        Assert.Contains("Server nicht erreichbar", live);
        Assert.Contains("Bestenliste derzeit nicht erreichbar.", board);
        Assert.Contains("Beitragende derzeit nicht erreichbar.", contributors);
        string error = null;
        AccountManager.Instance.Login("duo@example.org", "irgendwas-langes", (ok, e) => error = ok ? "" : e);
        Until(game, () => error != null);
        // A refused connection gives the login's "not reachable" message.
        Assert.Equal("Server nicht erreichbar — später erneut versuchen.", error);
    }

    [Fact]
    public void BadJsonIsTreatedAsNoAnswer()
    {
        // A local HttpListener answers every request with status 200 and an HTML body, so that
        // each reply fails to parse as JSON.
        var listener = new System.Net.HttpListener();
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // The loop serves requests until the listener is stopped in the finally block
                // below.
                var ctx = await listener.GetContextAsync();
                var bytes = System.Text.Encoding.UTF8.GetBytes("<html>Wartungsarbeiten</html>");
                ctx.Response.StatusCode = 200;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        try
        {
            using var game = new GameFixture($"http://127.0.0.1:{port}");
            Consent(game);
            var (live, board, contributors) = OpenOnlineDialogs(game);
            Assert.Contains("Server nicht erreichbar", live);
            // Unlike the other two dialogs, the leaderboard's expected text after three frames is
            // still its loading line.
            Assert.Contains("Lade Liste...", board);
            Assert.Contains("Beitragende derzeit nicht erreichbar.", contributors);
            string error = null;
            AccountManager.Instance.Login("duo@example.org", "irgendwas-langes", (ok, e) => error = ok ? "" : e);
            Until(game, () => error != null);
            // A non-JSON reply gives the general failure message rather than the "not reachable"
            // one.
            Assert.Equal("Das hat nicht geklappt — später erneut versuchen.", error);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void ServerRefusalsShowTheirReason()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var menu = game.Get<MainMenu>("MainMenu");

        Call(menu, "ShowLiveMatchDialog");
        var online = Dialog(game, "Online spielen");
        // "ZZZZZ" is a five-character code that this fresh server has never issued.
        All<LineEdit>(online).First().Text = "ZZZZZ";
        ButtonIn(online, "Beitreten").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Texts(online).Contains("Match nicht gefunden, schon voll oder vorbei."), () => Texts(online));
        online.Hide();

        Call(menu, "ShowRoomHubDialog");
        var room = Dialog(game, "Gruppen-Raum");
        All<LineEdit>(room).First().Text = "ZZZZZ";
        ButtonIn(room, "Beitreten").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Texts(room).Contains("Kein Raum mit diesem Code gefunden."), () => Texts(room));
        room.Hide();

        // The duel code is passed in directly, so the dialog opens with it already filled in.
        Call(menu, "JoinChallenge", "DUEL-ZZZZZZ");
        var duel = Dialog(game, "Herausforderung annehmen");
        ButtonIn(duel, "Duell starten").EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => Texts(duel).Contains("Duell nicht gefunden"), () => Texts(duel));

        string error = null;
        // The server refuses unknown credentials, and the login's error reports that reason.
        AccountManager.Instance.Login("niemand@example.org", "falsches-passwort", (ok, e) => error = ok ? "" : e);
        Until(game, () => error != null);
        Assert.Equal("E-Mail oder Passwort stimmen nicht.", error);
    }

    [Fact]
    public void WithoutConsentNothingIsSent()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        // This test skips Consent, so online features start off.
        Assert.False(PrivacySettings.OnlineAllowed);
        var menu = game.Get<MainMenu>("MainMenu");
        Call(menu, "ShowLiveMatchDialog");
        Assert.Contains("Online-Funktionen sind in den Einstellungen (Datenschutz) deaktiviert.", Texts(Dialog(game, "Online spielen")));
        // The nullable flags stay null if a callback never runs. xUnit's Assert.False fails on
        // null, so both callbacks must have run with false within three frames.
        bool? created = null;
        LiveMatchManager.Instance.CreateMatch((ok, d) => created = ok);
        bool? duels = null;
        CommunityGoalManager.Instance.FetchOpenDuels((ok, a) => duels = ok);
        game.Tree.RunFrames(3);
        Assert.False(created);
        Assert.False(duels);
        Assert.False(CommunityGoalManager.Instance.IsOnline);
    }

    // ---------- live weather and location ----------

    [Fact]
    public void LiveWeatherOptInFetchesLocationThenWeather()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        // The weather opt-in is ticked in the first-start dialog itself before confirming.
        var consent = Dialog(game, "Deine Daten");
        All<CheckBox>(consent).First(c => c.Text.Contains("Echtwetter")).ButtonPressed = true;
        consent.EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.True(PrivacySettings.LiveWeatherEnabled);

        var location = game.Get<LocationManager>("LocationManager");
        var weather = game.Get<WeatherManager>("WeatherManager");
        location.RequestLocationUpdate();   // the half-hourly tick
        // The forecast's wind is kept only from a real answer (the fallback leaves it at -1).
        Until(game, () => location.IsLocationAvailable && WeatherManager.LatestWindKmh >= 0);
        Assert.False(string.IsNullOrEmpty(location.CurrentLocation.City));
        Assert.True(weather.CurrentWeather.IsValid);
    }

    // ---------- saved login ----------

    [Fact]
    public void SavedLoginIsKeptAndVerifiedAtTheNextStart()
    {
        using var server = new ServerFixture();
        using var game = new GameFixture(server.Url);
        Consent(game);
        var backend = game.Get<BackendManager>("BackendManager");
        // Registering through BackendManager logs in and stores the login.
        backend.RegisterUser("wiederda", "saved@example.org", "saved-passwort", "Wiederda");
        Until(game, () => backend.IsLoggedIn);
        // The new session knows when its token ends (in an hour), which the minutely refresh check reads.
        var expiresAt = typeof(BackendManager).GetField("_tokenExpiresAt", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.InRange((DateTime)expiresAt.GetValue(backend), DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(65));
        // A new start of the backend reads the saved login while its first ping is still running.
        var restarted = new BackendManager { Name = "RestartedBackend" };
        game.Main.AddChild(restarted);
        Until(game, () => restarted.IsLoggedIn);
        game.Tree.RunSeconds(1);
        Assert.Equal(backend.AuthToken, restarted.AuthToken);
        Assert.True(Godot.FileAccess.FileExists("user://backend_data.json"));

        // Three hours east of UTC, a token that ends in an hour is not refreshed at the minutely check.
        string token = restarted.AuthToken;
        // The previous TZ value is kept so the finally block can restore it.
        string zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Etc/GMT-3");
        // ClearCachedData makes .NET read the changed TZ again. Without it, the local zone would
        // stay cached.
        TimeZoneInfo.ClearCachedData();
        try { Call(restarted, "CheckTokenRefresh"); game.Tree.RunFrames(5); }
        finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
        // Unchanged means the local clock offset did not make the token look close to its end.
        Assert.Equal(token, restarted.AuthToken);

        // Two minutes before its end, the token is refreshed at the next minutely check (the ping runs in the same frame).
        expiresAt.SetValue(restarted, DateTime.UtcNow.AddMinutes(2));
        game.Tree.RunSeconds(60);
        Until(game, () => restarted.AuthToken != token);
    }

    // ---------- statistics sync ----------

    [Fact]
    public void StatisticsSyncCarriesStatsToAnotherDevice()
    {
        using var server = new ServerFixture();
        using (var a = new GameFixture(server.Url))
        {
            Consent(a);
            var backend = a.Get<BackendManager>("BackendManager");
            // A statistic and an achievement queued before the login are both sent after it.
            string unlocked = null;
            // The handler is attached before the unlock, so an event raised once the queued unlock
            // is sent after the login is seen.
            backend.AchievementUnlocked += key => unlocked = key;
            // The statistic and the achievement are both queued while no one is logged in.
            backend.UpdateStatistic("total_games_played", 3);
            backend.UnlockAchievement("first_clear");
            backend.RegisterUser("duofan", "stats@example.org", "stats-passwort", "Duofan");
            Until(a, () => backend.IsLoggedIn);
            a.Tree.RunSeconds(1);
            var stats = a.Get<UserStatisticsService>("UserStatisticsService");
            // The 42 lines are what the second device must receive after its login.
            stats.IncrementStat("total_lines_cleared", 42);
            // What the statistics screen's sync button runs (the screen itself finds no service).
            stats.SyncStatsWithBackend();
            a.Tree.RunSeconds(3);
            // A faster sprint time beats the slower one already on the server.
            stats.UpdateMinStat("best_sprint_time", 95);
            stats.SyncStatsWithBackend();
            a.Tree.RunSeconds(3);
            stats.UpdateMinStat("best_sprint_time", 80);
            stats.SyncStatsWithBackend();
            a.Tree.RunSeconds(3);
            // 80 must survive the sync, because the lower time wins.
            Assert.Equal(80, stats.GetStat<int>("best_sprint_time"));
            Assert.Equal("first_clear", unlocked);
            // Signing in again to the same account keeps the profile's totals on this device.
            var profiles = a.Get<ProfileManager>("ProfileManager");
            // Records one game with score 500 on the profile before logging in again.
            profiles.UpdateGameStats(new() { ["score"] = 500 });
            backend.LoginUser("stats@example.org", "stats-passwort");
            a.Tree.RunSeconds(3);
            // Logging in again to the same account must leave one game played and the best score
            // of 500 on this device.
            Assert.Equal((1, 500), (profiles.CurrentUser.TotalGamesPlayed, profiles.CurrentUser.BestScore));
        }
        using var game = new GameFixture(server.Url);
        Consent(game);
        var backend2 = game.Get<BackendManager>("BackendManager");
        // No sync call is made on this device. The login alone must bring the 42 lines from the
        // server.
        backend2.LoginUser("stats@example.org", "stats-passwort");
        // Logging in syncs on its own, while the profile and leaderboards load beside it.
        Until(game, () => backend2.IsLoggedIn);
        game.Tree.RunSeconds(3);
        // The failure message of this assertion is the captured log.
        Assert.True(42 == game.Get<UserStatisticsService>("UserStatisticsService").GetStat<int>("total_lines_cleared"), Log);
    }
}
