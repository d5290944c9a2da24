/*
 * Builds parts of the main menu: a top-right stack with a player strip and a Duo-Turm progress
 * card, plus pop-up dialogs for the tower floors, the leaderboard and the community-goal
 * contributors. The strip and the tower card refresh themselves whenever the menu becomes visible
 * again, and the strip also refreshes when CommunityGoalManager reports progress. Each dialog is
 * built fresh on every call and keeps its per-opening state in its own helper object, so two
 * openings never share fields. The tower dialog frees itself when hidden. The leaderboard and
 * contributors dialogs wire their handlers to a state object and load data over an HttpRequest
 * that is a child of the dialog.
 */
using Godot;
using System;
using DuoBlock2.Scripts;

public partial class MainMenu : Control
{
    #region UI Elemente
    // Hauptpanels
    private Control _mainPanel;
    private Control _multiplayerPanel;
    private Control _subMenuOverlay;

    private ColorRect _overlayRect;

    // Hauptmenü Elemente
    private VBoxContainer _menuContainer;
    private Label _welcomeLabel;

    // Hauptmenü Buttons
    private Button _marathonButton;
    private Button _sprintButton;
    private Button _challengeButton;
    private Button _multiplayerButton;
    private Button _localMultiplayerButton; // Lokaler 2-Spieler Modus
    private Button _tournamentButton;
    private Button _hotSeatButton;
    private Button _statsButton;
    private Button _moreButton;
    private Button _quitButton;
    private Label _towerProgressLabel;
    private Label _towerTaskLabel;
    private ProgressBar _towerBar;

    // Multiplayer Buttons
    private Button _directFight1Button;
    private Button _directFight2Button;
    private Button _createChallengeButton;
    private Button _joinChallengeButton;
    private Button _backToMainButton;
    private Button _settingsButton;
    private Button _helpButton;
    private Button _feedbackButton;
    private Button _achievementsButton;
    private Button _replayViewerButton;
    private Button _profileButton;
    private Button _closeButton;

    private MenuTetroBackground _tetroBackground;
    private AnimationPlayer _middleLineAnimPlayer;
    private ColorRect _middleLineGlowOuter;
    private ColorRect _middleLineGlowMiddle;
    private ColorRect _middleLineCore;
    private Control _middleLinePanel;
    private Tween _middleLineHoverTween;
    #endregion

    private const bool WarmupGameEnabled = false;
    private ulong _becameVisibleFrame = 0;

    // Dialoge
    private ConfirmationDialog _quitConfirmDialog;
    /// <summary>
    /// Static, so the flag is shared by every MainMenu instance and can be set without holding a
    /// reference to the menu.
    /// </summary>
    public static bool PendingOpenManual;

    #region News-/Feedback-Button
    private Button _newsContactButton;
    private Button _newsHeadlineButton;
    private PanelContainer _newsPanel;
    #endregion
    private const int HelpPageTips = 5;
    #region Community-Ziel-Leiste
    private int _communityMyRank;
    private ulong _communityRankFetchedMs;
    #endregion

    #region Live-Anwesenheit
    private const string PresenceUrl = "https://duoblock.example/api/presence.php";
    private Timer _presenceTimer;
    private bool _inviteDialogOpen;
    private VBoxContainer _lobbyListBox;
    private Label _lobbyCountLabel;
    private int _lobbySort;
    private bool _lobbyMin5;
    #endregion
    #region News
    private const string NewsSeenPath = "user://news_seen.cfg";
    #endregion
    #region Update-Prüfung
    private HttpRequest _newsHttp;
    private ulong _lastNewsFetchMs;
    private Button _updateNoticeButton;
    private bool _updateChecked;
    private ulong _lastUpdateCheckMs;
    #endregion
    #region Spielerstreifen
    private const string ClockAnchorPath = "user://clock_anchor.cfg";
    private Label _playerStripName;
    private Label _playerStripTitle;
    private Label _playerStripInfo;
    #endregion
    #region Raum
    private const string RoomApiUrl = "https://duoblock.example/api/room.php";
    private const string TournamentApiUrl = "https://duoblock.example/api/tournament.php";
    private Button _tipTicker;
    private Button _rivalLine;
    private ulong _rivalFetchedMs;
    #endregion

    #region Spielerstreifen + Duo-Turm
    /// <summary>
    /// Builds the top-right stack and the player strip, then fills the strip at once. It also
    /// places the tower card inside the same stack, so the card sits directly below the strip.
    /// </summary>
    private void CreatePlayerStrip()
    {
        // Anchored top-right with GrowHorizontal set to Begin, so a wider label pushes the stack
        // leftward instead of off-screen; the offsets keep a 12 px margin from the top and right
        // edges.
        var stack = new VBoxContainer { Name = "RightCornerStack" };
        stack.SetAnchorsPreset(LayoutPreset.TopRight);
        stack.GrowHorizontal = GrowDirection.Begin;
        stack.OffsetTop = 12f;
        stack.OffsetRight = -12f;
        stack.AddThemeConstantOverride("separation", 8);
        AddChild(stack);

        var strip = new PanelContainer { Name = "PlayerStrip" };
        strip.AddThemeStyleboxOverride("panel", CreateCornerCardStyle());
        stack.AddChild(strip);

        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 3);
        strip.AddChild(vb);

        _playerStripName = new Label
        {
            LabelSettings = new LabelSettings { FontSize = 15, FontColor = new Color(0.95f, 0.97f, 1f, 1f) },
            HorizontalAlignment = HorizontalAlignment.Right
        };
        vb.AddChild(_playerStripName);

        _playerStripTitle = new Label
        {
            LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(1f, 0.85f, 0.5f, 1f) },
            HorizontalAlignment = HorizontalAlignment.Right,
            Visible = false
        };
        vb.AddChild(_playerStripTitle);

        _playerStripInfo = new Label
        {
            LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.8f, 0.85f, 0.95f, 1f) },
            HorizontalAlignment = HorizontalAlignment.Right
        };
        vb.AddChild(_playerStripInfo);

        // Refreshes the strip every time the menu is shown again, for example after returning from
        // a game; hiding the menu does nothing.
        VisibilityChanged += () =>
        {
            if (Visible)
                UpdatePlayerStrip();
        };
        // The subscription happens only if the manager exists at this moment; without it the strip
        // updates only on visibility changes.
        if (CommunityGoalManager.Instance != null)
            CommunityGoalManager.Instance.ProgressChanged += UpdatePlayerStrip;

        // Needed because VisibilityChanged fires only on later changes, not for the menu's current
        // state.
        UpdatePlayerStrip();
        CreateDuoTowerWidget(stack);
    }

    private void CreateDuoTowerWidget(Container host)
    {
        var panel = new PanelContainer { Name = "DuoTowerWidget" };
        panel.AddThemeStyleboxOverride("panel", CreateCornerCardStyle());
        host.AddChild(panel);

        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 4);
        panel.AddChild(vb);

        vb.AddChild(new Label
        {
            Text = Tr("🗼 Duo-Turm"),
            LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(1f, 0.85f, 0.45f, 1f) },
            HorizontalAlignment = HorizontalAlignment.Right
        });

        // The range runs from 0 to TotalFloors, so UpdateDuoTowerWidget can assign the count of
        // finished floors directly as Value.
        _towerBar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = DuoTowerManager.TotalFloors,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(230f, 18f)
        };
        vb.AddChild(_towerBar);
        // The label returned here is the one UpdateDuoTowerWidget writes the "floor X of Y" text
        // into.
        _towerProgressLabel = PutTextInBar(_towerBar, 11);

        _towerTaskLabel = new Label
        {
            LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.8f, 0.85f, 0.95f, 1f) },
            HorizontalAlignment = HorizontalAlignment.Right,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(230f, 0f)
        };
        vb.AddChild(_towerTaskLabel);

        var floorsButton = new Button { Text = Tr("🗼 Alle Etagen ansehen"), CustomMinimumSize = new Vector2(0f, 28f) };
        floorsButton.Pressed += ShowDuoTowerDialog;
        vb.AddChild(floorsButton);

        var leaderboardButton = new Button { Text = Tr("🏆 Bestenliste"), CustomMinimumSize = new Vector2(0f, 28f) };
        leaderboardButton.Pressed += ShowLeaderboardDialog;
        vb.AddChild(leaderboardButton);

        // A second, independent VisibilityChanged handler; both this one and the strip's handler
        // run on each show.
        VisibilityChanged += () =>
        {
            if (Visible)
                UpdateDuoTowerWidget();
        };
        UpdateDuoTowerWidget();
    }

    private void UpdateDuoTowerWidget()
    {
        // Makes the method a no-op if it runs before CreateDuoTowerWidget has assigned the
        // controls.
        if (_towerProgressLabel == null)
            return;

        int done = DuoTowerManager.FloorsDone;
        _towerBar.Value = done;
        _towerProgressLabel.Text = string.Format(Tr("Etage {0} von {1}"), done, DuoTowerManager.TotalFloors);
        var next = DuoTowerManager.NextFloor;
        // A null NextFloor is treated as the tower being complete. With 3 floors done, the bar
        // shows 3 and the text reads "Etage 3 von" TotalFloors, followed by the next floor's icon
        // and title.
        _towerTaskLabel.Text = next != null
            ? string.Format(Tr("Nächste: {0} {1}"), next.Icon, Tr(next.Title))
            : Tr("🏆 Turmspitze erreicht!");
    }

    /// <summary>
    /// Opens a new modal list of every tower floor with a mark for its state. The dialog is freed
    /// as soon as it is hidden, so repeated openings do not pile up nodes.
    /// </summary>
    private void ShowDuoTowerDialog()
    {
        var dialog = new AcceptDialog
        {
            Title = Tr("🗼 Duo-Turm — Meister-Aufgaben"),
            OkButtonText = Tr("Schließen")
        };
        StyleMenuDialog(dialog);
        AddChild(dialog);

        var v = new VBoxContainer { CustomMinimumSize = new Vector2(520f, 0f) };
        v.AddThemeConstantOverride("separation", 8);
        dialog.AddChild(v);
        v.AddChild(MakeWrapLabel(Tr("Der Turm wächst Etage um Etage — immer genau EINE aktive Aufgabe. Eine starke Partie kann mehrere Etagen auf einmal erklimmen. Belohnungen (Skins & Deko) folgen in der Beta."), 490f, 13, new Color(0.75f, 0.8f, 0.9f, 1f)));

        // The list height follows the window but stays between 160 and 340. A 720 px viewport
        // gives 420, which is clamped to 340. A 400 px viewport gives 100, which is raised to 160.
        int scrollHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - 300, 160, 340);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0f, scrollHeight),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        v.AddChild(scroll);

        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(list);

        int done = DuoTowerManager.FloorsDone;
        // The expansion hint appears only while no expansion has been unlocked.
        if (DuoTowerManager.UnlockedExpansions < 1)
        {
            list.AddChild(MakeWrapLabel(Tr("☁\uFE0F Anbau (Etagen 31–40): schaltet die Community gemeinsam frei — als kommendes Community-Ziel."), 470f, 13, new Color(0.6f, 0.66f, 0.78f, 0.85f)));
        }

        // Iterates from the highest index down, so the top floor is listed first, like a tower.
        // Indices are zero-based, which makes the floor number i + 1. With done = 3, floors 1–3
        // get ✔, floor 4 gets ▶, and the rest get 🔒.
        for (int i = DuoTowerManager.TotalFloors - 1; i >= 0; i--)
        {
            var floor = DuoTowerManager.Floors[i];
            bool finished = i < done;
            bool current = i == done;
            string mark = finished ? "✔" : current ? "▶" : "🔒";
            string line = $"{mark}  {i + 1:D2}  {floor.Icon} " + Tr(floor.Title);
            // TitleForFloor takes the one-based floor number; an empty result means the floor
            // carries no title, so nothing is appended.
            string title = DuoTowerManager.TitleForFloor(i + 1);
            if (title.Length > 0)
                line = line + "  🎖\uFE0F „" + Tr(title) + "“";

            Color color = finished ? new Color(0.55f, 0.85f, 0.55f, 1f)
                : current ? new Color(1f, 0.85f, 0.45f, 1f)
                : new Color(0.55f, 0.58f, 0.66f, 0.8f);
            list.AddChild(MakeWrapLabel(line, 470f, 14, color));
        }

        // Frees the dialog once it closes; it is created anew on every call.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible)
                dialog.QueueFree();
        };
        dialog.PopupCentered();
        // Runs after PopupCentered, because the clamp adjusts the position that PopupCentered has
        // just set.
        ClampDialogToViewport(dialog);
    }
    #endregion

    #region Bestenliste + Beitragende
    private sealed partial class LeaderboardView
    {
        public MainMenu menu;
        public AcceptDialog dialog;
        public OptionButton modeSelect;
        public string[] modeKeys;
        public VBoxContainer dailyHead;
        public GridContainer list;
        public Label statusLabel;
        public HttpRequest http;
        public bool fetchingReplay;
        public bool verifyAfterFetch;
        public string pendingVerifyMode;
        public string pendingVerifyVoter;
        public bool duelAfterFetch;
        public string pendingDuelName;
        public string myVoter;
    }

    private sealed partial class ContributorsView
    {
        public MainMenu menu;
        public AcceptDialog dialog;
        public GridContainer list;
        public Label statusLabel;
        public string myVoter;
    }

    /// <summary>
    /// Builds a new leaderboard dialog per call. Its state lives in a LeaderboardDialogState (the twin of
    /// LeaderboardView that holds the methods), so several openings do not share fields.
    /// </summary>
    private void ShowLeaderboardDialog()
    {
        var view = new LeaderboardDialogState { menu = this };
        view.dialog = new AcceptDialog
        {
            Title = Tr("🏆 Bestenliste"),
            OkButtonText = Tr("Schließen")
        };
        StyleMenuDialog(view.dialog);
        AddChild(view.dialog);

        var v = new VBoxContainer { CustomMinimumSize = new Vector2(620f, 0f) };
        v.AddThemeConstantOverride("separation", 8);
        view.dialog.AddChild(v);
        v.AddChild(MakeWrapLabel(Tr("Jeder Eintrag ist durch ein nachspielbares Replay belegt — ▶ zeigt dir den Lauf."), 590f, 13, new Color(0.75f, 0.8f, 0.9f, 1f)));

        view.modeSelect = new OptionButton();
        view.modeSelect.AddItem(Tr("Marathon"), 0);
        view.modeSelect.AddItem(Tr("Sprint"), 1);
        view.modeSelect.AddItem(Tr("Daily Challenge"), 2);
        view.modeSelect.AddItem(Tr("Herausforderung"), 3);
        view.modeSelect.CustomMinimumSize = new Vector2(220f, 34f);
        v.AddChild(view.modeSelect);
        // The keys match the item ids 0–3 added above by position, so a new mode needs both an
        // item and a key at the same index.
        view.modeKeys = new[] { "Marathon", "Sprint", "DailyChallenge", "Challenge" };

        // The daily header starts hidden; UpdateDailyHead, called after wiring, is invoked before
        // the first popup.
        view.dailyHead = new VBoxContainer { Visible = false };
        view.dailyHead.AddThemeConstantOverride("separation", 4);
        v.AddChild(view.dailyHead);

        DateTime today = ServerTime.UtcToday;
        // The seed is the UTC server date packed as a yyyymmdd integer. Every client that reads
        // the same ServerTime day therefore builds the same daily objective, and the objective
        // changes once per day.
        var objective = DailyObjective.CreateForSeed(today.Year * 10000 + today.Month * 100 + today.Day);
        var goalLabel = new Label
        {
            Text = "🌟 " + string.Format(Tr("Heutiges Tagesziel: {0}"), objective.GetTitle()),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(560f, 0f)
        };
        goalLabel.AddThemeFontSizeOverride("font_size", 14);
        goalLabel.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f, 1f));
        view.dailyHead.AddChild(goalLabel);

        var playButton = new Button { Text = Tr("🌟 Heute mitspielen"), CustomMinimumSize = new Vector2(220f, 34f) };
        playButton.ThemeTypeVariation = "PrimaryButton";
        var center = new CenterContainer();
        center.AddChild(playButton);
        view.dailyHead.AddChild(center);
        playButton.Pressed += view.StartDailyFromBoard;

        // Same clamping scheme as the tower dialog, but bounded to 180–380. A 900 px viewport
        // gives 560, which is clamped to 380.
        int listHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - 340, 180, 380);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0f, listHeight),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        v.AddChild(scroll);

        // Eight columns, so each leaderboard row must be added as exactly eight cells, or later
        // rows shift out of alignment.
        view.list = new GridContainer { Columns = 8, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        view.list.AddThemeConstantOverride("h_separation", 8);
        view.list.AddThemeConstantOverride("v_separation", 4);
        scroll.AddChild(view.list);

        view.statusLabel = MakeWrapLabel(Tr("Lade Liste..."), 590f, 12, new Color(0.7f, 0.76f, 0.86f, 1f));
        v.AddChild(view.statusLabel);

        // As a child of the dialog, the request node is freed together with the dialog. Requests
        // give up after 15 seconds.
        view.http = new HttpRequest { Timeout = 15 };
        view.dialog.AddChild(view.http);

        // Resets the replay, verify and duel flags before any request. myVoter becomes an empty
        // string when no CommunityGoalManager exists.
        view.fetchingReplay = false;
        view.verifyAfterFetch = false;
        view.pendingVerifyMode = "";
        view.pendingVerifyVoter = "";
        view.duelAfterFetch = false;
        view.pendingDuelName = "";
        view.myVoter = CommunityGoalManager.Instance?.VoterId ?? "";

        // Handlers are wired before LoadList sends the first request, so its completion is not
        // missed.
        view.http.RequestCompleted += view.OnEntriesLoaded;
        view.modeSelect.ItemSelected += view.OnModeSelected;
        view.UpdateDailyHead();
        view.LoadList();
        // Attached after LoadList but before PopupCentered, so it only reacts to visibility
        // changes from the popup onward.
        view.dialog.VisibilityChanged += view.OnDialogVisibilityChanged;
        view.dialog.PopupCentered();
        ClampDialogToViewport(view.dialog);
    }

    /// <summary>
    /// Reuses the leaderboard state class for the contributors list and sends one request. The
    /// result grid has four columns and starts with a header row.
    /// </summary>
    private void ShowContributorsDialog()
    {
        var view = new LeaderboardDialogState { menu = this };
        view.dialog = new AcceptDialog
        {
            Title = Tr("🏅 Beitragende — Community-Ziel"),
            OkButtonText = Tr("Schließen")
        };
        StyleMenuDialog(view.dialog);
        AddChild(view.dialog);

        var v = new VBoxContainer { CustomMinimumSize = new Vector2(480f, 0f) };
        v.AddThemeConstantOverride("separation", 8);
        view.dialog.AddChild(v);
        v.AddChild(MakeWrapLabel(Tr("Jede geklärte Linie zahlt aufs gemeinsame Ziel ein — hier stehen die fleißigsten Helfer."), 450f, 12, new Color(0.7f, 0.76f, 0.86f, 1f)));

        var goal = CommunityGoalManager.Instance;
        if (goal != null)
        {
            var total = new Label
            {
                Text = string.Format(Tr("🌍 {0:N0} / {1:N0} Linien ({2:0.#} %) — 🟢 live"), goal.GlobalLines, 10000L, goal.Progress * 100f)
            };
            total.AddThemeFontSizeOverride("font_size", 15);
            total.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f, 1f));
            v.AddChild(total);
        }

        // Bounded to 160–300; a 720 px viewport gives 400, which is clamped to 300.
        int listHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - 320, 160, 300);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0f, listHeight),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        v.AddChild(scroll);

        view.list = new GridContainer { Columns = 4, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        view.list.AddThemeConstantOverride("h_separation", 12);
        view.list.AddThemeConstantOverride("v_separation", 4);
        scroll.AddChild(view.list);

        var headColor = new Color(0.65f, 0.7f, 0.8f, 1f);
        // These four header cells fill the first row of the four-column grid; entries added later
        // must also come in groups of four.
        view.AddCell("", headColor, 36, HorizontalAlignment.Left, false);
        view.AddCell(Tr("Name"), headColor, 150, HorizontalAlignment.Left, true);
        view.AddCell(Tr("Linien"), headColor, 80, HorizontalAlignment.Right, false);
        view.AddCell(Tr("% vom Ziel"), headColor, 90, HorizontalAlignment.Right, false);

        view.statusLabel = MakeWrapLabel(Tr("Lade Liste..."), 450f, 12, new Color(0.7f, 0.76f, 0.86f, 1f));
        v.AddChild(view.statusLabel);

        view.myVoter = CommunityGoalManager.Instance?.VoterId ?? "";
        // The request node is not stored on the view. It is reachable only as a child of the
        // dialog, and the dialog's lifetime governs it.
        var http = new HttpRequest { Timeout = 12 };
        view.dialog.AddChild(http);
        http.RequestCompleted += view.OnContributorsLoaded;
        // The voter id is appended as the last query value; it is empty when no
        // CommunityGoalManager exists.
        http.Request("https://duoblock.example/api/community_goal.php?action=contributors&voter=" + view.myVoter);

        view.dialog.VisibilityChanged += view.OnDialogVisibilityChanged;
        view.dialog.PopupCentered();
        ClampDialogToViewport(view.dialog);
    }
    #endregion
}
