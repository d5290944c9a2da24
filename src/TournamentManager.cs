/*
 * Runs a local tournament screen on top of the split-screen game. It shows an overview, a bracket,
 * a match header and final results, starts each pending match through LocalSplitScreenManager and
 * records winners back into TournamentData. StartTournament must be called after _Ready, which
 * finds the managers, builds all four screens and connects GameEnded. The start button fetches the
 * next match, marks it InProgress and takes one of three paths: a live team duel after seat
 * assignment, a sequential team comparison where both teams play the same seeded rack one after
 * the other, or a plain two-player game. Results come back through GameEnded or, for sequential
 * team matches, through CoopGameEnded, and both reach OnMatchGameEnded, which records the game and
 * either refreshes the overview or shows the results.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class TournamentManager : Control
{
    // Tournament state
    private TournamentData _currentTournament;
    /// <summary>
    /// Match most recently preselected or started; every result handler and both the seat and
    /// handover dialogs read it, so it must be set before a game begins.
    /// </summary>
    private TournamentMatch _currentMatch;
    private bool _tournamentActive = false;
    
    // UI Components
    private LocalSplitScreenManager _splitScreenManager;
    private LocalStatsManager _statsManager;
    private Control _mainContainer;
    private Control _tournamentOverview;
    private Control _bracketDisplay;
    private Control _matchStatus;
    private Control _resultsDisplay;
    
    // Overview UI
    private Label _tournamentTitle;
    private Label _tournamentStatus;
    private Label _currentMatchLabel;
    private RichTextLabel _bracketText;
    private Button _startNextMatchButton;
    private Button _viewBracketButton;
    private Button _viewResultsButton;
    private Button _pauseTournamentButton;
    private Button _exitTournamentButton;
    
    // Bracket UI
    private ScrollContainer _bracketScrollContainer;
    private VBoxContainer _bracketContainer;
    private Button _backToBracketButton;
    
    // Match Status UI
    private Label _matchTitleLabel;
    private Label _player1Label;
    private Label _player2Label;
    private Label _scoreLabel;
    private Label _formatLabel;
    private ProgressBar _matchProgress;
    
    // Results UI
    private VBoxContainer _resultsContainer;
    private Label _championLabel;
    private Label _runnerUpLabel;
    private ItemList _rankingsList;

    // Team tournaments: each team plays with the same rack (same seed) —
    // phase 1 = team 1, phase 2 = team 2, phase 0 = inactive.
    private int _teamMatchPhase = 0;
    /// <summary>
    /// Score of the first team's run, kept until the second team's run ends and is compared against
    /// it.
    /// </summary>
    private int _team1Score = 0;
    /// <summary>
    /// Seed shared by both runs of one sequential team match, so the second team gets the same
    /// stones; a new one is drawn at each team match start.
    /// </summary>
    private int _teamMatchSeed = 0;
    /// <summary>
    /// Guards StartTeam2Game so the second run starts only once, even though the handover dialog's
    /// confirm and cancel both call it.
    /// </summary>
    private bool _team2Started = false;
    
    // Signals
    [Signal]
    public delegate void MatchStartedEventHandler(string matchId);
    
    /// <summary>
    /// Emitted with the match id as text once a match is decided and recorded in the tournament,
    /// before the overview or results screen appears.
    /// </summary>
    [Signal]
    public delegate void MatchCompletedEventHandler(string matchId);
    
    /// <summary>
    /// Emitted with the tournament id when the last match completes, before the results screen is
    /// filled.
    /// </summary>
    [Signal]
    public delegate void TournamentCompletedEventHandler(string tournamentId);
    
    /// <summary>
    /// Emitted by the exit button and by Escape from the overview or match screen; this class only
    /// emits it, so leaving the screen is up to listeners.
    /// </summary>
    [Signal]
    public delegate void BackToMenuEventHandler();
    
    /// <summary>
    /// Order matters: the managers come first because SetupConnections needs _splitScreenManager,
    /// and the UI is built before any update because the update methods write to labels created
    /// here.
    /// </summary>
    public override void _Ready()
    {
        this.SetFullRect();
        InitializeComponents();
        CreateUI();
        SetupConnections();
        
        GD.Print("TournamentManager ready");
    }
    
    private void InitializeComponents()
    {
        // Get or create required managers
        _splitScreenManager = GetNodeOrNull<LocalSplitScreenManager>("/root/Main/LocalSplitScreenManager");
        // Absolute scene path; when it is missing, tournament games cannot start and no GameEnded
        // ever arrives, but the screens still work.
        if (_splitScreenManager == null)
        {
            GD.PrintErr("LocalSplitScreenManager not found! Tournament matches may not work properly.");
        }
        
        // The stats manager is looked up as a child of the split-screen manager; if it is absent,
        // a private instance is added under this control so one always exists.
        _statsManager = GetNodeOrNull<LocalStatsManager>("/root/Main/LocalSplitScreenManager/LocalStatsManager");
        if (_statsManager == null)
        {
            _statsManager = new LocalStatsManager();
            _statsManager.Name = "TournamentStatsManager";
            AddChild(_statsManager);
        }
    }
    
    /// <summary>
    /// All four screens are siblings in one VBoxContainer; the Show* methods make exactly one of
    /// them visible, starting with the overview.
    /// </summary>
    private void CreateUI()
    {
        // Main container
        _mainContainer = new VBoxContainer();
        _mainContainer.SetFullRect();
        AddChild(_mainContainer);
        
        // Create different UI sections
        CreateTournamentOverview();
        CreateBracketDisplay();
        CreateMatchStatus();
        CreateResultsDisplay();
        
        // Show overview by default
        ShowTournamentOverview();
    }
    
    /// <summary>
    /// Overview: title, status line, next-match line, BBCode bracket text, then a row of action
    /// buttons wired to the On* handlers.
    /// </summary>
    private void CreateTournamentOverview()
    {
        _tournamentOverview = new VBoxContainer();
        _tournamentOverview.SetFullRect();
        _mainContainer.AddChild(_tournamentOverview);
        
        // Header
        var header = new CenterContainer();
        _tournamentOverview.AddChild(header);
        
        _tournamentTitle = new Label();
        // Placeholder until StartTournament writes the tournament name here.
        _tournamentTitle.Text = Tr("Turnier");
        _tournamentTitle.LabelSettings = new LabelSettings { FontSize = 32 };
        header.AddChild(_tournamentTitle);
        
        // Status info
        var statusContainer = new VBoxContainer();
        statusContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
        _tournamentOverview.AddChild(statusContainer);
        
        _tournamentStatus = new Label();
        _tournamentStatus.Text = Tr("Kein Turnier aktiv");
        _tournamentStatus.HorizontalAlignment = HorizontalAlignment.Center;
        statusContainer.AddChild(_tournamentStatus);
        
        // Spacer
        var spacer1 = new Control();
        spacer1.CustomMinimumSize = new Vector2(0, 20);
        statusContainer.AddChild(spacer1);
        
        // Current match info
        _currentMatchLabel = new Label();
        _currentMatchLabel.Text = "";
        _currentMatchLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _currentMatchLabel.LabelSettings = new LabelSettings { FontSize = 18 };
        statusContainer.AddChild(_currentMatchLabel);
        
        // Spacer
        var spacer2 = new Control();
        spacer2.CustomMinimumSize = new Vector2(0, 30);
        statusContainer.AddChild(spacer2);
        
        // Tournament bracket text
        _bracketText = new RichTextLabel();
        // BBCode must be on because UpdateBracketDisplay writes [b], [center] and [color] tags.
        _bracketText.BbcodeEnabled = true;
        _bracketText.CustomMinimumSize = new Vector2(600, 200);
        _bracketText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        statusContainer.AddChild(_bracketText);
        
        // Action buttons
        var buttonContainer = new HBoxContainer();
        buttonContainer.Alignment = BoxContainer.AlignmentMode.Center;
        _tournamentOverview.AddChild(buttonContainer);
        
        // Enabled at first; UpdateTournamentDisplay disables it whenever no match is pending.
        _startNextMatchButton = new Button();
        _startNextMatchButton.Text = Tr("Nächstes Match starten");
        _startNextMatchButton.CustomMinimumSize = new Vector2(150, 50);
        _startNextMatchButton.Pressed += OnStartNextMatch;
        buttonContainer.AddChild(_startNextMatchButton);
        
        var spacer3 = new Control();
        spacer3.CustomMinimumSize = new Vector2(20, 0);
        buttonContainer.AddChild(spacer3);
        
        _viewBracketButton = new Button();
        _viewBracketButton.Text = Tr("Turnierbaum anzeigen");
        _viewBracketButton.CustomMinimumSize = new Vector2(120, 50);
        _viewBracketButton.Pressed += OnViewBracket;
        buttonContainer.AddChild(_viewBracketButton);
        
        var spacer4 = new Control();
        spacer4.CustomMinimumSize = new Vector2(20, 0);
        buttonContainer.AddChild(spacer4);
        
        _viewResultsButton = new Button();
        _viewResultsButton.Text = Tr("Ergebnisse");
        _viewResultsButton.CustomMinimumSize = new Vector2(100, 50);
        _viewResultsButton.Pressed += OnViewResults;
        buttonContainer.AddChild(_viewResultsButton);
        
        var spacer5 = new Control();
        spacer5.CustomMinimumSize = new Vector2(30, 0);
        buttonContainer.AddChild(spacer5);
        
        _pauseTournamentButton = new Button();
        _pauseTournamentButton.Text = Tr("Pause");
        _pauseTournamentButton.CustomMinimumSize = new Vector2(80, 50);
        _pauseTournamentButton.Pressed += OnPauseTournament;
        buttonContainer.AddChild(_pauseTournamentButton);
        
        _exitTournamentButton = new Button();
        _exitTournamentButton.Text = Tr("Beenden");
        _exitTournamentButton.CustomMinimumSize = new Vector2(80, 50);
        _exitTournamentButton.Pressed += OnExitTournament;
        buttonContainer.AddChild(_exitTournamentButton);
    }
    
    /// <summary>
    /// Detailed bracket view; its scroll content is rebuilt from scratch each time ShowBracket
    /// runs.
    /// </summary>
    private void CreateBracketDisplay()
    {
        _bracketDisplay = new VBoxContainer();
        _bracketDisplay.SetFullRect();
        _bracketDisplay.Visible = false;
        _mainContainer.AddChild(_bracketDisplay);
        
        // Header
        var header = new Label();
        header.Text = Tr("Turnierbaum");
        header.HorizontalAlignment = HorizontalAlignment.Center;
        header.LabelSettings = new LabelSettings { FontSize = 28 };
        _bracketDisplay.AddChild(header);
        
        var spacer1 = new Control();
        spacer1.CustomMinimumSize = new Vector2(0, 20);
        _bracketDisplay.AddChild(spacer1);
        
        // Scrollable bracket
        _bracketScrollContainer = new ScrollContainer();
        _bracketScrollContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
        _bracketDisplay.AddChild(_bracketScrollContainer);
        
        _bracketContainer = new VBoxContainer();
        _bracketScrollContainer.AddChild(_bracketContainer);
        
        // Back button
        var backContainer = new CenterContainer();
        _bracketDisplay.AddChild(backContainer);
        
        _backToBracketButton = new Button();
        _backToBracketButton.Text = Tr("Zurück zur Übersicht");
        _backToBracketButton.CustomMinimumSize = new Vector2(150, 40);
        _backToBracketButton.Pressed += OnBackToOverview;
        backContainer.AddChild(_backToBracketButton);
    }
    
    /// <summary>
    /// Screen shown during games: only a header bar with title and score, since the match boards
    /// lie beneath it.
    /// </summary>
    private void CreateMatchStatus()
    {
        _matchStatus = new VBoxContainer();
        _matchStatus.SetFullRect();
        _matchStatus.Visible = false;
        _mainContainer.AddChild(_matchStatus);
        
        // Match header
        var headerPanel = new PanelContainer();
        headerPanel.AnchorLeft = 0.0f;
        headerPanel.AnchorTop = 0.0f;
        headerPanel.AnchorRight = 1.0f;
        headerPanel.AnchorBottom = 0.0f;
        headerPanel.OffsetLeft = 0.0f;
        headerPanel.OffsetTop = 0.0f;
        headerPanel.OffsetRight = 0.0f;
        headerPanel.OffsetBottom = 100.0f;
        _matchStatus.AddChild(headerPanel);
        
        var headerContainer = new HBoxContainer();
        headerPanel.AddChild(headerContainer);
        
        _matchTitleLabel = new Label();
        _matchTitleLabel.Text = Tr("Match läuft");
        _matchTitleLabel.LabelSettings = new LabelSettings { FontSize = 20 };
        headerContainer.AddChild(_matchTitleLabel);
        
        var headerSpacer = new Control();
        // The expanding spacer pushes the score label to the right edge of the header.
        headerSpacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        headerContainer.AddChild(headerSpacer);
        
        _scoreLabel = new Label();
        _scoreLabel.Text = "0 - 0";
        // Shares the title's LabelSettings object, so changing the settings of one label changes
        // both.
        _scoreLabel.LabelSettings = _matchTitleLabel.LabelSettings;
        headerContainer.AddChild(_scoreLabel);
    }
    
    /// <summary>
    /// Results screen; champion, runner-up and rankings keep their placeholders until
    /// OnTournamentCompleted fills them.
    /// </summary>
    private void CreateResultsDisplay()
    {
        _resultsDisplay = new VBoxContainer();
        _resultsDisplay.SetFullRect();
        _resultsDisplay.Visible = false;
        _mainContainer.AddChild(_resultsDisplay);
        
        // Title
        var title = new Label();
        title.Text = Tr("Turnierergebnisse");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.LabelSettings = new LabelSettings { FontSize = 28 };
        _resultsDisplay.AddChild(title);
        
        var spacer1 = new Control();
        spacer1.CustomMinimumSize = new Vector2(0, 30);
        _resultsDisplay.AddChild(spacer1);
        
        // Champion display
        var championContainer = new HBoxContainer();
        championContainer.Alignment = BoxContainer.AlignmentMode.Center;
        _resultsDisplay.AddChild(championContainer);
        
        var championSection = new VBoxContainer();
        championContainer.AddChild(championSection);
        var championHeader = new Label();
        championHeader.Text = Tr("🏆 Champion");
        championHeader.HorizontalAlignment = HorizontalAlignment.Center;
        championSection.AddChild(championHeader);
        _championLabel = new Label();
        _championLabel.Text = Tr("Noch offen");
        _championLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _championLabel.LabelSettings = new LabelSettings { FontSize = 24 };
        championSection.AddChild(_championLabel);
        
        var spacer2 = new Control();
        spacer2.CustomMinimumSize = new Vector2(50, 0);
        championContainer.AddChild(spacer2);
        
        var runnerUpSection = new VBoxContainer();
        championContainer.AddChild(runnerUpSection);
        var runnerUpHeader = new Label();
        runnerUpHeader.Text = Tr("🥈 Zweiter Platz");
        runnerUpHeader.HorizontalAlignment = HorizontalAlignment.Center;
        runnerUpSection.AddChild(runnerUpHeader);
        _runnerUpLabel = new Label();
        _runnerUpLabel.Text = Tr("Noch offen");
        _runnerUpLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _runnerUpLabel.LabelSettings = new LabelSettings { FontSize = 20 };
        runnerUpSection.AddChild(_runnerUpLabel);
        
        var spacer3 = new Control();
        spacer3.CustomMinimumSize = new Vector2(0, 30);
        _resultsDisplay.AddChild(spacer3);
        
        // Full rankings
        var rankingsLabel = new Label();
        rankingsLabel.Text = Tr("Endstand:");
        rankingsLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _resultsDisplay.AddChild(rankingsLabel);
        
        _rankingsList = new ItemList();
        _rankingsList.CustomMinimumSize = new Vector2(400, 200);
        _rankingsList.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _resultsDisplay.AddChild(_rankingsList);
        
        // Back button
        var backContainer = new CenterContainer();
        _resultsDisplay.AddChild(backContainer);
        
        var backButton = new Button();
        backButton.Text = Tr("Zurück zur Übersicht");
        backButton.CustomMinimumSize = new Vector2(150, 40);
        backButton.Pressed += OnBackToOverview;
        backContainer.AddChild(backButton);
    }
    
    private void SetupConnections()
    {
        if (_splitScreenManager != null)
        {
            // Connected only when the manager was found. Without it no match result ever arrives.
            // CoopGameEnded is connected only while a sequential team match runs: any listener
            // replaces the co-op end overlay ("Nochmal" / "Zum Menü") of a normal co-op game.
            _splitScreenManager.GameEnded += OnMatchGameEnded;
        }
    }
    
    /// <summary>
    /// Entry point from outside: stores the tournament, refreshes the overview and preselects the
    /// first pending match for the match header. OnStartNextMatch fetches the next match again
    /// anyway, so this preselection only affects what the header shows.
    /// </summary>
    public void StartTournament(TournamentData tournament)
    {
        _currentTournament = tournament;
        _tournamentActive = true;
        
        UpdateTournamentDisplay();
        ShowTournamentOverview();
        
        GD.Print($"Tournament started: {tournament.Name} ({tournament.Type}, {tournament.Format})");
        
        // Preselect the first match
        var nextMatch = _currentTournament.GetNextMatch();
        if (nextMatch != null)
        {
            _currentMatch = nextMatch;
            UpdateCurrentMatchDisplay();
        }
    }
    
    /// <summary>
    /// Refreshes title, status, next-match line and start button from the tournament, then rebuilds
    /// the bracket text; does nothing before a tournament is set.
    /// </summary>
    private void UpdateTournamentDisplay()
    {
        if (_currentTournament == null) return;
        
        _tournamentTitle.Text = _currentTournament.Name;
        _tournamentStatus.Text = _currentTournament.GetTournamentStatus();
        
        var nextMatch = _currentTournament.GetNextMatch();
        if (nextMatch != null)
        {
            // The translated pattern must keep the {0} placeholder for the match description.
            _currentMatchLabel.Text = string.Format(Tr("Als Nächstes: {0}"), nextMatch.GetMatchDescription());
            _startNextMatchButton.Disabled = false;
        }
        else
        {
            _currentMatchLabel.Text = Tr("Keine ausstehenden Matches");
            _startNextMatchButton.Disabled = true;
        }
        
        UpdateBracketDisplay();
    }
    
    /// <summary>
    /// Builds one BBCode string: a heading, then for each round its name and one line per match
    /// with a status icon. The loser bracket follows only while IsLoserBracketActive.
    /// </summary>
    private void UpdateBracketDisplay()
    {
        if (_currentTournament == null) return;
        
        // Create simplified bracket text display
        var bracketText = "[center][b]" + Tr("Turnierbaum") + "[/b][/center]\n\n";
        
        // Winner bracket
        foreach (var round in _currentTournament.WinnerBracket)
        {
            bracketText += $"[b]{round.RoundName}[/b]\n";
            
            foreach (var match in round.Matches)
            {
                // Completed, InProgress and Pending get green, yellow and gray icons; any other
                // state gets no icon, leaving only the indented description.
                string status = match.State switch
                {
                    MatchState.Completed => "[color=green]✓[/color]",
                    MatchState.InProgress => "[color=yellow]⏳[/color]",
                    MatchState.Pending => "[color=gray]⏸[/color]",
                    _ => ""
                };
                
                bracketText += $"  {status} {match.GetMatchDescription()}\n";
            }
            bracketText += "\n";
        }
        
        // Loser bracket (if in double elimination)
        if (_currentTournament.IsLoserBracketActive)
        {
            bracketText += "[b]" + Tr("Verliererrunde") + "[/b]\n";
            
            foreach (var round in _currentTournament.LoserBracket)
            {
                bracketText += $"[b]{round.RoundName}[/b]\n";
                
                foreach (var match in round.Matches)
                {
                    string status = match.State switch
                    {
                        MatchState.Completed => "[color=green]✓[/color]",
                        MatchState.InProgress => "[color=yellow]⏳[/color]",
                        MatchState.Pending => "[color=gray]⏸[/color]",
                        _ => ""
                    };
                    
                    bracketText += $"  {status} {match.GetMatchDescription()}\n";
                }
                bracketText += "\n";
            }
        }
        
        // The whole text is replaced on each refresh rather than appended.
        _bracketText.Text = bracketText;
    }
    
    /// <summary>
    /// Writes round and description into the match title and the games won so far, e.g. "1 - 0"
    /// after player 1 took the first game; does nothing without a current match.
    /// </summary>
    private void UpdateCurrentMatchDisplay()
    {
        if (_currentMatch != null)
        {
            _matchTitleLabel.Text = string.Format(Tr("Runde {0}: {1}"), _currentMatch.RoundNumber, _currentMatch.GetMatchDescription());
            _scoreLabel.Text = $"{_currentMatch.GetPlayer1Wins()} - {_currentMatch.GetPlayer2Wins()}";
        }
    }
    
    /// <summary>
    /// The match is set InProgress before any game starts, which OnMatchGameEnded requires before
    /// it accepts a result.
    /// </summary>
    private void OnStartNextMatch()
    {
        if (_currentTournament == null) return;
        
        // Tournament matches run without rebalancing on clear.
        GameManager.GlobalRebalanceOnClear = false;

        var nextMatch = _currentTournament.GetNextMatch();
        if (nextMatch == null)
        {
            GD.Print("No matches available to start");
            return;
        }
        
        _currentMatch = nextMatch;
        
        // Mark match as active
        _currentMatch.State = MatchState.InProgress;
        // StartTime is reset on every start, so the game time recorded later counts from this
        // press, including both runs of a sequential team match and any time spent assigning
        // seats.
        _currentMatch.StartTime = DateTime.Now;
        
        UpdateCurrentMatchDisplay();
        
        // Start the actual game
        if (_splitScreenManager != null)
        {
            var gameMode = _currentTournament.GameMode;
            
            // The live duel needs the tournament option and at least two connected gamepads;
            // otherwise a team tournament falls back to the sequential comparison below.
            if (_currentTournament.IsTeamTournament && _currentTournament.LiveTeamDuel
                && Input.GetConnectedJoypads().Count >= 2)
            {
                ShowSeatAssignmentDialog();
            }
            else if (_currentTournament.IsTeamTournament)
            {
                // Sequential comparison: each team gets the same rack. Team 1 plays
                // now; team 2 follows with the same seed.
                _teamMatchPhase = 1;
                _team1Score = 0;
                _team2Started = false;
                // GD.Randi returns an unsigned 32-bit value; its remainder by int.MaxValue lies in
                // 0 to int.MaxValue - 1, so the cast to int never turns negative.
                _teamMatchSeed = unchecked((int)(GD.Randi() % int.MaxValue));
                // Removing before adding keeps exactly one subscription, even if an earlier team
                // match left the handler attached.
                _splitScreenManager.CoopGameEnded -= OnTeamCoopGameEnded;
                _splitScreenManager.CoopGameEnded += OnTeamCoopGameEnded;

                ShowSplitScreenMatch();
                // The seed is set right before StartLocalGame so that it applies to this run.
                _splitScreenManager.SetNextCoopSeed(_teamMatchSeed);
                // SingleFieldDual with the two members of team 1 on one board; the Player2 team
                // plays later in StartTeam2Game.
                _splitScreenManager.StartLocalGame(
                    LocalMultiplayerMode.SingleFieldDual, gameMode,
                    SplitTeamMembers(_currentMatch.Player1.Name), 2);
            }
            else
            {
                // Both players play side by side, named in Player1, Player2 order, which is the
                // order OnMatchGameEnded uses to map winner numbers 1 and 2 back to players.
                var localMultiplayerMode = LocalMultiplayerMode.SplitScreenVertical;
                
                ShowSplitScreenMatch();
                
                string[] playerNames = new string[] {
                    _currentMatch.Player1.Name,
                    _currentMatch.Player2.Name
                };
                
                _splitScreenManager.StartLocalGame(localMultiplayerMode, gameMode, playerNames, 2);
            }
        }
        
        // Emitted on all three paths, including the live duel, whose game only starts after the
        // seat dialog.
        EmitSignal(SignalName.MatchStarted, _currentMatch.MatchId.ToString());
        
        GD.Print($"Match started: {_currentMatch.GetMatchDescription()}");
    }
    
    // "A & B" -> ["A", "B"]; any other name gets a second member with the suffix " II"
    private static string[] SplitTeamMembers(string teamName)
    {
        // At most two parts, each trimmed: "A & B" gives ["A", "B"], "A & B & C" gives ["A", "B &
        // C"] and "Solo" gives ["Solo", "Solo II"], so two names always come back.
        var parts = teamName.Split(" & ", 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? parts : new string[] { teamName, teamName + " II" };
    }

    // Before a live duel each of the four seats gets its physical controller
    // (keyboard or gamepad), seat by seat.
    private void ShowSeatAssignmentDialog()
    {
        // Both dialog buttons cancel: OK is relabelled as cancel, and closing the dialog also
        // cancels, putting the match back to Pending and refreshing the overview.
        var dialog = new AcceptDialog();
        dialog.Title = Tr("Live-Duell — Sitze zuweisen");
        dialog.Size = new Vector2I(600, 460);
        dialog.OkButtonText = Tr("Abbrechen");
        Action cancelSeatAssignment = () =>
        {
            // Without this reset the match would stay InProgress with no game running.
            _currentMatch.State = MatchState.Pending;
            UpdateTournamentDisplay();
            dialog.QueueFree();
        };
        dialog.Confirmed += cancelSeatAssignment;
        dialog.Canceled += cancelSeatAssignment;
        AddChild(dialog);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(vbox);

        var hint = new Label();
        hint.Text = string.Format(
            Tr("Weise jedem Sitz ein Gerät zu. Tastatur: {0} = Oben-Sitz, {1} = Unten-Sitz."),
            KeyLabels.AreaFromProfile("Player1", isUpper: true),
            KeyLabels.AreaFromProfile("Player1", isUpper: false));
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        vbox.AddChild(hint);

        // Devices: keyboard (id -1) plus every connected gamepad.
        var joypads = Input.GetConnectedJoypads();
        // The keyboard is listed first with id -1, then each gamepad under its own joypad id, in
        // the order Godot reports them.
        var deviceIds = new List<int> { -1 };
        var deviceLabels = new List<string> { Tr("⌨️ Tastatur") };
        foreach (int id in joypads)
        {
            deviceIds.Add(id);
            deviceLabels.Add($"🎮 {Input.GetJoyName(id)} (#{id})");
        }

        var team1 = SplitTeamMembers(_currentMatch.Player1.Name);
        var team2 = SplitTeamMembers(_currentMatch.Player2.Name);
        // Initial guess only: Team 1 on the keyboard, Team 2 on the first two
        // gamepads. The user always confirms or changes this.
        var seats = new (string role, string member, int device)[]
        {
            (Tr("Team 1 — OBEN"), team1[0], -1),
            (Tr("Team 1 — UNTEN"), team1[1], -1),
            (Tr("Team 2 — OBEN"), team2[0], joypads.Count > 0 ? joypads[0] : -1),
            (Tr("Team 2 — UNTEN"), team2[1], joypads.Count > 1 ? joypads[1] : -1),
        };

        // Seat order is Team 1 top, Team 1 bottom, Team 2 top, Team 2 bottom; this index order is
        // what ValidateSeatAssignment and EnableTeamVersusInputs receive, with even indices as top
        // seats.
        var deviceSelectors = new OptionButton[4];
        for (int i = 0; i < 4; i++)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            vbox.AddChild(row);

            var label = new Label();
            label.Text = $"{seats[i].role}  ({seats[i].member})";
            label.CustomMinimumSize = new Vector2(240, 34);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(label);

            var selector = new OptionButton();
            selector.CustomMinimumSize = new Vector2(300, 34);
            for (int d = 0; d < deviceIds.Count; d++)
            {
                selector.AddItem(deviceLabels[d], deviceIds[d]);
                // Preselects the item whose device matches the seat's initial guess; when none
                // matches, the selection is left to the OptionButton.
                if (deviceIds[d] == seats[i].device)
                    selector.Selected = selector.ItemCount - 1;
            }
            row.AddChild(selector);
            deviceSelectors[i] = selector;
        }

        var startButton = new Button();
        startButton.Text = Tr("▶️ Duell starten");
        startButton.CustomMinimumSize = new Vector2(220, 44);

        // Starting requires a valid assignment: distinct devices, ≤1 keyboard half.
        var startContainer = new CenterContainer();
        startContainer.AddChild(startButton);
        vbox.AddChild(startContainer);

        // Reads the four selected ids in seat order and validates them; on failure a separate
        // warning pops up and the seat dialog stays open for correction.
        startButton.Pressed += () =>
        {
            int[] devices = new int[4];
            for (int i = 0; i < 4; i++)
                devices[i] = deviceSelectors[i].GetSelectedId();

            if (!ValidateSeatAssignment(devices, out string error))
            {
                var warn = new AcceptDialog();
                warn.DialogText = error;
                AddChild(warn);
                warn.PopupCentered();
                return;
            }

            // The seat dialog is freed only on a valid start, after which StartLiveDuel launches
            // the game.
            dialog.QueueFree();
            StartLiveDuel(devices);
        };

        dialog.PopupCentered();
        // Focus goes to the start button so Enter or a gamepad can start the duel directly.
        startButton.GrabFocus();
    }

    // Distinct devices per seat and each keyboard half at most once.
    private static bool ValidateSeatAssignment(int[] devicePerSeat, out string error)
    {
        var uniqueDevices = new HashSet<int>();
        int keyboardTop = 0, keyboardBottom = 0;

        for (int seat = 0; seat < 4; seat++)
        {
            int device = devicePerSeat[seat];
            bool isTop = seat % 2 == 0;
            // The keyboard id is exempt from the distinct check because two seats may share it,
            // one per half; its halves are counted instead.
            if (device == -1)
            {
                if (isTop) keyboardTop++; else keyboardBottom++;
            }
            else if (!uniqueDevices.Add(device))
            {
                // Returns at the first duplicate, so only that controller is named in the message.
                error = string.Format(Localization.T("Controller #{0} ist mehreren Sitzen zugewiesen."), device);
                return false;
            }
        }

        if (keyboardTop > 1 || keyboardBottom > 1)
        {
            error = string.Format(
                Localization.T("Die Tastatur kann nur einen Oben-Sitz ({0}) und einen Unten-Sitz ({1}) bedienen."),
                KeyLabels.AreaFromProfile("Player1", isUpper: true),
                KeyLabels.AreaFromProfile("Player1", isUpper: false));
            return false;
        }

        // error is null exactly when the method returns true.
        error = null;
        return true;
    }

    /// <summary>
    /// Phase 0 keeps OnTeamCoopGameEnded from reacting; the result returns through GameEnded, as in
    /// a plain match.
    /// </summary>
    private void StartLiveDuel(int[] devicePerSeat)
    {
        _teamMatchPhase = 0;
        ShowSplitScreenMatch();

        string[] playerNames = new string[] {
            _currentMatch.Player1.Name,
            _currentMatch.Player2.Name
        };

        _splitScreenManager.StartLocalGame(LocalMultiplayerMode.SplitScreenVertical,
            _currentTournament.GameMode, playerNames, 2);

        // The device mapping is applied after StartLocalGame, in seat order.
        _splitScreenManager.EnableTeamVersusInputs(devicePerSeat);
    }
    
    // Team co-op run finished: store team 1 and replay the same rack with
    // team 2, then record the match winner.
    private void OnTeamCoopGameEnded(int score)
    {
        // Co-op ends are ignored when no team comparison is running.
        if (_currentMatch == null || _teamMatchPhase == 0) return;
        
        // Phase 1 stores the score and waits for the handover. Phase 2 unsubscribes, so ordinary
        // co-op games get their end overlay back, and then reports the winner as player 1 or 2.
        if (_teamMatchPhase == 1)
        {
            _team1Score = score;
            _teamMatchPhase = 2;
            GD.Print($"Team 1 ({_currentMatch.Player1.Name}): {score} Punkte — Übergabe an Team 2");
            ShowTeamHandoverDialog();
        }
        else
        {
            // Example: team 1 scored 1200; team 2 with 1250 makes winner 2, with 1200 or less
            // winner 1.
            _teamMatchPhase = 0;
            _splitScreenManager.CoopGameEnded -= OnTeamCoopGameEnded;
            GD.Print($"Team 2 ({_currentMatch.Player2.Name}): {score} vs. {_team1Score} Punkte");
            // Ties go to team 1
            OnMatchGameEnded(score > _team1Score ? 2 : 1);
        }
    }
    
    /// <summary>
    /// Shown between the two runs; confirm and cancel both start team 2, so closing the dialog
    /// cannot skip the second run.
    /// </summary>
    private void ShowTeamHandoverDialog()
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("Teamwechsel");
        // {1:N0} formats the score with the current culture's group separators, e.g. 12345 as
        // "12,345" in English.
        dialog.DialogText = string.Format(
            Tr("{0}: {1:N0} Punkte!\n\nJetzt seid ihr dran: {2}\nIhr bekommt dieselben Steine — schlagt {1:N0} Punkte!"),
            _currentMatch.Player1.Name, _team1Score, _currentMatch.Player2.Name);
        dialog.OkButtonText = Tr("▶️ Los geht's");
        dialog.Confirmed += StartTeam2Game;
        dialog.Canceled += StartTeam2Game;
        AddChild(dialog);
        dialog.PopupCentered();
    }
    
    private void StartTeam2Game()
    {
        // Team 2 starts only in phase 2 and only once per match; the flag is cleared again at the
        // next team match start.
        if (_currentMatch == null || _teamMatchPhase != 2 || _team2Started) return;
        _team2Started = true;

        ShowSplitScreenMatch();
        _splitScreenManager.SetNextCoopSeed(_teamMatchSeed);
        _splitScreenManager.StartLocalGame(LocalMultiplayerMode.SingleFieldDual,
            _currentTournament.GameMode, SplitTeamMembers(_currentMatch.Player2.Name), 2);
    }
    
    /// <summary>
    /// winnerPlayerNumber 1 means Player1 and any other value means Player2. Results are dropped
    /// unless the current match is InProgress, which also filters out games that end after the
    /// match was decided.
    /// </summary>
    private void OnMatchGameEnded(int winnerPlayerNumber)
    {
        if (_currentMatch == null || _currentMatch.State != MatchState.InProgress)
            return;
        
        // Get the actual winner
        TournamentPlayer winner = winnerPlayerNumber == 1 ? _currentMatch.Player1 : _currentMatch.Player2;
        
        // Add this game result to the match
        int gameWinnerScore = 0;
        int gameLoserScore = 0;
        // Seconds since the last start press for this match.
        float gameTime = (float)(DateTime.Now - _currentMatch.StartTime).TotalSeconds;
        
        // AddGameResult and IsComplete decide how many games a match needs; this method only
        // reacts to the outcome.
        _currentMatch.AddGameResult(winner, gameWinnerScore, gameLoserScore, gameTime);
        
        // Update display
        UpdateCurrentMatchDisplay();
        
        // Check if match is complete
        if (_currentMatch.IsComplete())
        {
            // Complete the tournament match
            _currentTournament.CompleteMatch(_currentMatch);
            
            // Comes after CompleteMatch, so listeners already see the advanced tournament and
            // IsComplete below reflects this match.
            EmitSignal(SignalName.MatchCompleted, _currentMatch.MatchId.ToString());
            
            GD.Print($"Match completed: {_currentMatch.GetMatchDescription()}");
            
            // Check if tournament is complete
            if (_currentTournament.IsComplete)
            {
                OnTournamentCompleted();
            }
            else
            {
                // Return to overview for next match
                ShowTournamentOverview();
                // The refresh picks the following match and rebuilds the bracket text.
                UpdateTournamentDisplay();
            }
        }
        else
        {
            // Match continues: back to the overview, whose start button picks this match again
            GD.Print($"Match continues: {_currentMatch.GetMatchDescription()}");
            ShowTournamentOverview();
            UpdateTournamentDisplay();
        }
    }
    
    /// <summary>
    /// Fills the results screen from Champion, RunnerUp and GetRankings, then shows it; a missing
    /// champion or runner-up keeps its placeholder.
    /// </summary>
    private void OnTournamentCompleted()
    {
        EmitSignal(SignalName.TournamentCompleted, _currentTournament.TournamentId);
        // Achievement tracking is optional; nothing happens when the node is absent.
        GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager")?.TrackTournamentWin();
        
        // Update results display
        if (_currentTournament.Champion != null)
            _championLabel.Text = _currentTournament.Champion.Name;
        
        if (_currentTournament.RunnerUp != null)
            _runnerUpLabel.Text = _currentTournament.RunnerUp.Name;
        
        // Update rankings list
        _rankingsList.Clear();
        var rankings = _currentTournament.GetRankings();
        
        for (int i = 0; i < rankings.Count; i++)
        {
            var player = rankings[i];
            // Rank lines read like "1. Name (3-0)" in GetRankings order, numbered from 1.
            _rankingsList.AddItem($"{i + 1}. {player.Name} ({player.Wins}-{player.Losses})");
        }
        
        // Switch to results display
        ShowResults();
        
        GD.Print($"Tournament completed! Champion: {_currentTournament.Champion?.Name}");
    }
    
    private void OnViewBracket()
    {
        ShowBracket();
    }
    
    private void OnViewResults()
    {
        ShowResults();
    }
    
    private void OnPauseTournament()
    {
        GD.Print("Tournament pause not yet implemented");
    }
    
    private void OnExitTournament()
    {
        EmitSignal(SignalName.BackToMenu);
    }
    
    private void OnBackToOverview()
    {
        ShowTournamentOverview();
    }
    
    // UI Navigation Methods
    private void ShowTournamentOverview()
    {
        _tournamentOverview.Visible = true;
        _bracketDisplay.Visible = false;
        _matchStatus.Visible = false;
        _resultsDisplay.Visible = false;
    }
    
    private void ShowBracket()
    {
        _tournamentOverview.Visible = false;
        _bracketDisplay.Visible = true;
        _matchStatus.Visible = false;
        _resultsDisplay.Visible = false;
        
        UpdateDetailedBracketDisplay();
    }
    
    private void ShowSplitScreenMatch()
    {
        // The boards of the match lie under this screen; only the match header stays on top.
        if (_splitScreenManager != null) _splitScreenManager.Visible = true;
        _tournamentOverview.Visible = false;
        _bracketDisplay.Visible = false;
        _matchStatus.Visible = true;
        _resultsDisplay.Visible = false;
    }
    
    private void ShowResults()
    {
        _tournamentOverview.Visible = false;
        _bracketDisplay.Visible = false;
        _matchStatus.Visible = false;
        _resultsDisplay.Visible = true;
    }
    
    /// <summary>
    /// Old children are only queued for freeing, so they disappear at the end of the frame while
    /// the new rounds are already added. Only the winner bracket is drawn here, one box per round
    /// with one widget per match.
    /// </summary>
    private void UpdateDetailedBracketDisplay()
    {
        // Clear existing bracket display
        foreach (Node child in _bracketContainer.GetChildren())
        {
            child.QueueFree();
        }
        
        // Without a tournament the view is left empty after clearing.
        if (_currentTournament == null) return;
        
        // Create visual bracket representation
        foreach (var round in _currentTournament.WinnerBracket)
        {
            var roundContainer = new VBoxContainer();
            _bracketContainer.AddChild(roundContainer);
            
            var roundLabel = new Label();
            roundLabel.Text = round.RoundName;
            roundLabel.LabelSettings = new LabelSettings { FontSize = 20 };
            roundContainer.AddChild(roundLabel);
            
            foreach (var match in round.Matches)
            {
                var matchWidget = CreateMatchWidget(match);
                roundContainer.AddChild(matchWidget);
            }
            
            // Add spacing between rounds
            var spacer = new Control();
            spacer.CustomMinimumSize = new Vector2(0, 20);
            roundContainer.AddChild(spacer);
        }
    }
    
    /// <summary>
    /// Builds one panel per match: the match number, a players or walkover line and, for decided
    /// non-walkover matches, the winner with games won, e.g. "Sieger: X (2-1)".
    /// </summary>
    private Control CreateMatchWidget(TournamentMatch match)
    {
        var matchPanel = new PanelContainer();
        matchPanel.CustomMinimumSize = new Vector2(300, 80);
        
        var matchContainer = new VBoxContainer();
        matchPanel.AddChild(matchContainer);
        
        // Match header
        var headerLabel = new Label();
        headerLabel.Text = string.Format(Tr("Match {0}"), match.MatchNumber);
        matchContainer.AddChild(headerLabel);
        
        // Players
        var playersLabel = new Label();
        // A walkover shows only who advanced, or the bye text when no winner is set.
        if (match.IsWalkover)
        {
            playersLabel.Text = string.Format(
                Tr("{0} (kampflos weiter)"),
                match.Winner?.Name ?? Tr("Freilos"));
        }
        else
        {
            // Missing players show as still open, for matches whose entrants are not known yet.
            playersLabel.Text = (match.Player1?.Name ?? Tr("Noch offen")) + " vs " + (match.Player2?.Name ?? Tr("Noch offen"));
        }
        matchContainer.AddChild(playersLabel);
        
        // Status/Score (walkovers have no games and no result summary)
        if (match.State == MatchState.Completed && !match.IsWalkover)
        {
            var statusLabel = new Label();
            statusLabel.Text = string.Format(Tr("Sieger: {0} ({1}-{2})"), match.Winner.Name, match.GetPlayer1Wins(), match.GetPlayer2Wins());
            matchContainer.AddChild(statusLabel);
        }
        
        return matchPanel;
    }
    
    /// <summary>
    /// Acts only while this control is visible. Escape backs out of the bracket or results to the
    /// overview; from the overview or the match screen it leaves through BackToMenu.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!Visible)
            return;
        
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.Escape)
            {
                if (_bracketDisplay.Visible || _resultsDisplay.Visible)
                {
                    ShowTournamentOverview();
                }
                else
                {
                    OnExitTournament();
                }
            }
        }
    }
}
