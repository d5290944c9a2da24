/*
 * Shows local multiplayer statistics in a tabbed menu with rankings, recent matches, session
 * totals and a detail view for one player. Its data comes from a LocalStatsManager that is found
 * the first time the menu becomes visible, and every time it is shown RefreshData rebuilds all
 * views. The ranking lists are cleared and refilled, while the session and detail panels drop
 * their old child nodes and build new labels. The back button and Escape both emit BackToMain and
 * leave the owner to react. Export and clear hand the work to the stats manager.
 */
using Godot;
using System.Collections.Generic;

[ScriptPath("res://Scripts/LocalLeaderboardMenu.cs")]
public partial class LocalLeaderboardMenu : Control
{
    /// <summary>
    /// Only announces the request to leave; the menu never hides itself, so whatever listens must
    /// switch screens.
    /// </summary>
    [Signal]
    public delegate void BackToMainEventHandler();
    
    /// <summary>
    /// Set on the first show, either to the shared manager in the main scene or to a temporary
    /// child created here.
    /// </summary>
    private LocalStatsManager _statsManager;
    
    private TabContainer _tabContainer;
    private ItemList _topPlayersList;
    private ItemList _highScoresList;
    private ItemList _playTimeList;
    private ItemList _recentMatchesList;
    private VBoxContainer _sessionStatsContainer;
    private OptionButton _playerSelector;
    private VBoxContainer _playerDetailsContainer;
    private Button _backButton;
    private Button _refreshButton;
    private Button _exportButton;
    private Button _clearDataButton;
    
    /// <summary>
    /// Stays false until the first show, so the manager lookup runs once and later shows only
    /// refresh.
    /// </summary>
    private bool _hasLoadedData = false;

    public override void _Ready()
    {
        // The "%" prefix looks up scene-unique names, so each of these nodes must be marked unique
        // in the scene or GetNode fails here.
        _tabContainer = GetNode<TabContainer>("%TabContainer");
        _topPlayersList = GetNode<ItemList>("%TopPlayersList");
        _highScoresList = GetNode<ItemList>("%HighScoresList");
        _playTimeList = GetNode<ItemList>("%PlayTimeList");
        _recentMatchesList = GetNode<ItemList>("%RecentMatchesList");
        _sessionStatsContainer = GetNode<VBoxContainer>("%SessionStatsContainer");
        _playerSelector = GetNode<OptionButton>("%PlayerSelector");
        _playerDetailsContainer = GetNode<VBoxContainer>("%PlayerDetailsContainer");
        _refreshButton = GetNode<Button>("%RefreshButton");
        _exportButton = GetNode<Button>("%ExportButton");
        _clearDataButton = GetNode<Button>("%ClearDataButton");
        _backButton = GetNode<Button>("%BackButton");

        // Standardized Back
        MenuTheme.StandardizeBackButton(this, _backButton);
        
        // Theme neu anwenden
        Theme = MenuTheme.Get(); 
        MenuTheme.EnableGamepadFocus(this);
        MenuTheme.ApplyDuoTitle(this);
        
        // The refresh button reuses the same rebuild that runs on every show.
        _refreshButton.Pressed += RefreshData;
        _exportButton.Pressed += OnExportPressed;
        _clearDataButton.Pressed += OnClearDataPressed;
        _backButton.Pressed += () => EmitSignal(SignalName.BackToMain);
        
        _playerSelector.ItemSelected += OnPlayerSelected;
        // Data loading waits until the menu is visible instead of happening in _Ready.
        VisibilityChanged += OnVisibilityChanged;
    }

    public override void _Input(InputEvent @event)
    {
        // Hidden menus ignore input so Escape does not emit BackToMain while another screen is
        // active.
        if (!Visible) return;

        if (@event is InputEventKey eventKey && eventKey.Pressed)
        {
            if (eventKey.Keycode == Key.Escape)
            {
                EmitSignal(SignalName.BackToMain);
            }
        }
    }

    private void OnVisibilityChanged()
    {
        // On the first show the manager must be looked up before RefreshData, which returns early
        // while it is null.
        if (Visible && !_hasLoadedData)
        {
            FindStatsManager();
            RefreshData();
            _hasLoadedData = true;
        }
        else if (Visible)
        {
            RefreshData();
        }
    }

    private void FindStatsManager()
    {
        // Absolute path, so it only resolves when the menu runs inside a tree whose root holds
        // Main with this manager beneath it.
        _statsManager = GetNodeOrNull<LocalStatsManager>("/root/Main/LocalSplitScreenManager/LocalStatsManager");
        
        if (_statsManager == null)
        {
            // Fallback so the menu can still display whatever a new manager provides; added as a
            // child, it is freed together with the menu.
            _statsManager = new LocalStatsManager();
            _statsManager.Name = "TempLocalStatsManager";
            AddChild(_statsManager);
            GD.Print("Created temporary LocalStatsManager for leaderboard display");
        }
    }

    private void RefreshData()
    {
        if (_statsManager == null) return;
        RefreshLeaderboards();
        RefreshRecentMatches();
        RefreshSessionStats();
        // Runs last because it also fills the detail panel for the first player.
        RefreshPlayerSelector();
    }

    private void RefreshLeaderboards()
    {
        _topPlayersList.Clear();
        // Each row shows rank, win rate to one decimal, and wins over matches, e.g. rank 1 with 2
        // of 3 won reads "1. Name - 66.7% (2/3)".
        List<PlayerStatistics> topWinners = _statsManager.GetTopPlayers(10);
        for (int i = 0; i < topWinners.Count; i++)
        {
            PlayerStatistics player = topWinners[i];
            string text = $"{i + 1}. {player.PlayerName} - {player.WinRate:F1}% ({player.Wins}/{player.TotalMatches})";
            _topPlayersList.AddItem(text);
        }
        
        _highScoresList.Clear();
        // N0 adds group separators with no decimals in the current culture, e.g. 12345 shows as
        // "12,345" under English.
        List<PlayerStatistics> highScorers = _statsManager.GetPlayersByScore(10);
        for (int i = 0; i < highScorers.Count; i++)
        {
            PlayerStatistics player = highScorers[i];
            string text = $"{i + 1}. {player.PlayerName} - {player.HighScore:N0}";
            _highScoresList.AddItem(text);
        }
        
        _playTimeList.Clear();
        List<PlayerStatistics> mostActive = _statsManager.GetPlayersByPlayTime(10);
        for (int i = 0; i < mostActive.Count; i++)
        {
            PlayerStatistics player = mostActive[i];
            string text = $"{i + 1}. {player.PlayerName} - {player.GetPlayTimeFormatted()}";
            _playTimeList.AddItem(text);
        }
    }
    
    private void RefreshRecentMatches()
    {
        _recentMatchesList.Clear();
        // Up to 20 entries in the order the manager returns them, each rendered by the match's own
        // summary text.
        List<LocalMatchData> recentMatches = _statsManager.GetRecentMatches(20);
        foreach (LocalMatchData match in recentMatches)
        {
            _recentMatchesList.AddItem(match.GetMatchSummary());
        }
    }

    private void RefreshSessionStats()
    {
        // QueueFree deletes the old rows at the end of the frame, so they are gone before the
        // rebuilt panel is drawn again.
        foreach (Node child in _sessionStatsContainer.GetChildren())
        {
            child.QueueFree();
        }
        
        Dictionary<string, object> sessionStats = _statsManager.GetSessionStats();
        Label titleLabel = new Label();
        titleLabel.Text = Tr("Session Statistiken");
        titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
        titleLabel.LabelSettings = new LabelSettings { FontSize = 20 };
        _sessionStatsContainer.AddChild(titleLabel);
        
        Control spacer = new Control();
        spacer.CustomMinimumSize = new Vector2(0, 20);
        _sessionStatsContainer.AddChild(spacer);
        
        // One label per dictionary entry, with a translated name and a type-dependent value
        // format.
        foreach (KeyValuePair<string, object> stat in sessionStats)
        {
            Label label = new Label();
            label.Text = GetStatDisplayName(stat.Key) + ": " + FormatStatValue(stat.Value);
            _sessionStatsContainer.AddChild(label);
        }
    }

    private void RefreshPlayerSelector()
    {
        _playerSelector.Clear();
        List<PlayerStatistics> allPlayers = _statsManager.GetAllPlayerStats();
        foreach (PlayerStatistics player in allPlayers)
        {
            _playerSelector.AddItem(player.PlayerName);
        }
        // With no players the selector stays empty and the detail panel keeps its previous
        // content.
        if (_playerSelector.ItemCount > 0)
        {
            // Setting Selected in code does not emit ItemSelected, so the handler is called
            // directly to fill the details.
            _playerSelector.Selected = 0;
            OnPlayerSelected(0);
        }
    }

    private void OnPlayerSelected(long index)
    {
        // The signal delivers a long, so the range is checked before narrowing it to int for
        // GetItemText.
        if (index < 0 || index >= _playerSelector.ItemCount) return;
        // Stats are looked up by the item's text, which is the player name added in
        // RefreshPlayerSelector.
        string playerName = _playerSelector.GetItemText((int)index);
        PlayerStatistics stats = _statsManager.GetPlayerStats(playerName);
        if (stats == null) return;
        ShowPlayerDetails(stats);
    }

    private void ShowPlayerDetails(PlayerStatistics stats)
    {
        foreach (Node child in _playerDetailsContainer.GetChildren())
        {
            child.QueueFree();
        }

        Label nameLabel = new Label();
        nameLabel.Text = stats.PlayerName;
        nameLabel.HorizontalAlignment = HorizontalAlignment.Center;
        nameLabel.LabelSettings = new LabelSettings { FontSize = 24 };
        _playerDetailsContainer.AddChild(nameLabel);
        
        Control spacer1 = new Control();
        spacer1.CustomMinimumSize = new Vector2(0, 20);
        _playerDetailsContainer.AddChild(spacer1);

        // Dates are shown as day.month.year, with no time part.
        AddStatistic(Tr("Erste Partie"), stats.FirstPlayed.ToString("dd.MM.yyyy"));
        AddStatistic(Tr("Letzte Partie"), stats.LastPlayed.ToString("dd.MM.yyyy"));
        AddStatistic(Tr("Gesamt Partien"), stats.TotalMatches.ToString());
        AddStatistic(Tr("Siege"), $"{stats.Wins} ({stats.WinRate:F1}%)");
        AddStatistic(Tr("Niederlagen"), stats.Losses.ToString());
        
        Control spacer2 = new Control();
        spacer2.CustomMinimumSize = new Vector2(0, 10);
        _playerDetailsContainer.AddChild(spacer2);
        
        AddStatistic(Tr("Gesamt Punkte"), stats.TotalScore.ToString("N0"));
        AddStatistic(Tr("Höchste Punkte"), stats.HighScore.ToString("N0"));
        AddStatistic(Tr("Durchschnitt Punkte"), stats.AverageScore.ToString("N0"));
        AddStatistic(Tr("Gesamt Linien"), stats.TotalLines.ToString());
        AddStatistic(Tr("Höchstes Level"), stats.HighestLevel.ToString());
        AddStatistic(Tr("Gesamte Spielzeit"), stats.GetPlayTimeFormatted());
        AddStatistic(Tr("Beste Sprint-Zeit"), stats.GetBestTimeFormatted());
        
        Control spacer3 = new Control();
        spacer3.CustomMinimumSize = new Vector2(0, 10);
        _playerDetailsContainer.AddChild(spacer3);
        
        Label modeHeader = new Label();
        modeHeader.Text = Tr("Modus-spezifische Statistiken:");
        modeHeader.LabelSettings = new LabelSettings { FontSize = 16 };
        _playerDetailsContainer.AddChild(modeHeader);
        // One indented row per mode played, e.g. 4 played with 1 win and a rate of 25 reads "1/4
        // (25.0%)".
        foreach (KeyValuePair<GameMode, int> modeData in stats.ModePlayed)
        {
            GameMode mode = modeData.Key;
            int played = modeData.Value;
            string winRate = stats.GetModeWinRate(mode).ToString("F1");
            AddStatistic($"  {mode}", $"{stats.ModeWins[mode]}/{played} ({winRate}%)");
        }
    }
    
    /// <summary>
    /// Each statistic becomes a row appended to the end of the detail panel, so call order decides
    /// display order.
    /// </summary>
    private void AddStatistic(string name, string value)
    {
        HBoxContainer container = new HBoxContainer();
        _playerDetailsContainer.AddChild(container);
        
        Label nameLabel = new Label();
        nameLabel.Text = name + ":";
        // The fixed 200 px name column lines up the values of every row.
        nameLabel.CustomMinimumSize = new Vector2(200, 0);
        container.AddChild(nameLabel);
        
        Label valueLabel = new Label();
        valueLabel.Text = value;
        container.AddChild(valueLabel);
    }

    /// <summary>
    /// Known keys map to German source strings, and unknown keys go through Tr unchanged, so new
    /// session entries still show up.
    /// </summary>
    private string GetStatDisplayName(string key)
    {
        string translateKey;
        switch (key)
        {
            case "TodaysMatches":
                translateKey = "Heutige Spiele";
                break;
            case "ThisWeekMatches":
                translateKey = "Diese Woche";
                break;
            case "TotalMatches":
                translateKey = "Gesamt Spiele";
                break;
            case "TotalPlayers":
                translateKey = "Gesamt Spieler";
                break;
            case "LastMatch":
                translateKey = "Letztes Spiel";
                break;
            case "MostPlayedMode":
                translateKey = "Beliebtester Modus";
                break;
            case "AverageMatchDuration":
                translateKey = "Durchschn. Spieldauer";
                break;
            default:
                translateKey = key;
                break;
        }
        return Tr(translateKey);
    }

    private string FormatStatValue(object value)
    {
        switch (value)
        {
            // Ints print plainly, floats get one decimal and a seconds suffix, e.g. 95.27f becomes
            // "95.3s", and DateTime adds hours and minutes.
            case int intValue: return intValue.ToString();
            case float floatValue: return $"{floatValue:F1}s";
            case System.DateTime dateTime: return dateTime.ToString("dd.MM.yyyy HH:mm");
            // Null becomes "N/A"; any other type uses its own ToString.
            default: return value?.ToString() ?? "N/A";
        }
    }

    private void OnExportPressed()
    {
        string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string filename = $"user://duoblocks_stats_{timestamp}.json";
        _statsManager.ExportStats(filename);
        GD.Print("Stats exported to: " + filename);
    }

    private void OnClearDataPressed()
    {
        // The views are rebuilt right after so they show the cleared state instead of the old
        // lists.
        _statsManager.ClearAllData();
        RefreshData();
        GD.Print("All local stats cleared");
    }
}
