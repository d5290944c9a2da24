/*
 * Shows the current profile's statistics on three tab pages, building labels from lists that a
 * statistics service returns per category. The first time the control becomes visible, it looks up
 * the statistics, profile and backend nodes under /root/Main, fills every page and sets a flag.
 * After that, later showings only update the player and connection labels. The refresh button
 * repeats the full rebuild. The sync button asks the service to sync, waits two seconds, then
 * rebuilds. The back button and Escape both emit BackToMain.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Menu for displaying user statistics and achievements
/// </summary>
public partial class UserStatisticsMenu : Control
{
    /// <summary>
    /// Raised by the back button and by Escape while visible; this control does not hide itself.
    /// </summary>
    [Signal]
    public delegate void BackToMainEventHandler();
    
    /// <summary>
    /// Resolved on the first showing by FindServices and may stay null. RefreshStatistics and
    /// OnSyncPressed stop when the statistics service is missing, and UpdateUserInfo null-checks
    /// the other two.
    /// </summary>
    private UserStatisticsService _statisticsService;
    private ProfileManager _profileManager;
    private BackendManager _backendManager;
    
    // UI References
    private TabContainer _tabContainer;
    private Button _backButton;
    private Button _refreshButton;
    private Button _syncButton;
    private Label _userInfoLabel;
    private Label _syncStatusLabel;
    private VBoxContainer _generalStatsContainer;
    private VBoxContainer _gameplayStatsContainer;
    private VBoxContainer _achievementStatsContainer;
    
    // State
    private bool _hasLoadedData = false;
    
    public override void _Ready()
    {
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);

        // Get references
        _backButton = GetNode<Button>("%BackButton");
        MenuTheme.StandardizeBackButton(this, _backButton);
        MenuTheme.ApplyDuoTitle(this);
        // The % prefix looks nodes up by scene-unique name, so each of these names must be marked
        // unique in the scene.
        _syncButton = GetNode<Button>("%SyncButton");
        _refreshButton = GetNode<Button>("%RefreshButton");
        _tabContainer = GetNode<TabContainer>("%TabContainer");
        _userInfoLabel = GetNode<Label>("%UserInfoLabel");
        _syncStatusLabel = GetNode<Label>("%SyncStatusLabel");
        _generalStatsContainer = GetNode<VBoxContainer>("%GeneralStatsContainer");
        _gameplayStatsContainer = GetNode<VBoxContainer>("%GameplayStatsContainer");
        _achievementStatsContainer = GetNode<VBoxContainer>("%AchievementStatsContainer");
        
        // Connect signals
        _backButton.Pressed += () => EmitSignal(SignalName.BackToMain);
        _syncButton.Pressed += OnSyncPressed;
        _refreshButton.Pressed += OnRefreshPressed;
        // Data loading waits for visibility instead of running here, so the service lookups happen
        // only once the menu is shown.
        VisibilityChanged += OnVisibilityChanged;
    }
    
    public override void _Input(InputEvent @event)
    {
        // A hidden menu reacts to no key, so Escape only leaves this menu while it is shown.
        if (!Visible)
        {
            return;
        }

        if (@event is InputEventKey keyEvent
            && keyEvent.Pressed
            && keyEvent.Keycode == Key.Escape)
        {
            // The event is not marked handled, so other nodes still receive the same Escape press.
            EmitSignal(SignalName.BackToMain);
        }
    }

    private void OnVisibilityChanged()
    {
        // First showing: look up services, do a full rebuild, set the flag. Later showings only
        // call UpdateUserInfo, so the statistics stay as last built until Refresh or Sync. The
        // flag is set even if a service was not found, so the lookup is never retried.
        if (Visible && !_hasLoadedData)
        {
            FindServices();
            RefreshStatistics();
            _hasLoadedData = true;
        }
        else if (Visible)
        {
            UpdateUserInfo();
        }
    }
    
    private void FindServices()
    {
        // Absolute paths tie this menu to a Main node at the root; GetNodeOrNull yields null
        // instead of failing when a node is absent.
        _statisticsService = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        _profileManager = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
        _backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
        
        if (_statisticsService == null)
        {
            GD.PrintErr("UserStatisticsMenu: UserStatisticsService not found");
        }
        
        if (_profileManager == null)
        {
            GD.PrintErr("UserStatisticsMenu: ProfileManager not found");
        }
        
        if (_backendManager == null)
        {
            GD.PrintErr("UserStatisticsMenu: BackendManager not found");
        }
    }
    
    private void UpdateUserInfo()
    {
        if (_profileManager?.CurrentUser != null)
        {
            _userInfoLabel.Text = string.Format(Tr("Spieler: {0}"), _profileManager.CurrentUser.DisplayName);
            // Both conditions must hold for "Online"; IsOnline is only read when the user is
            // logged in.
            if (_backendManager?.IsLoggedIn == true && _backendManager.IsOnline)
            {
                _syncStatusLabel.Text = "Online";
                // A new LabelSettings is created on every call, replacing the previous one.
                _syncStatusLabel.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.5f, 1f, 0.5f, 1f) };
            }
            else
            {
                _syncStatusLabel.Text = Tr("💾 Alpha: Spielstand lokal (Konten folgen)");
                _syncStatusLabel.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.72f, 0.78f, 0.88f, 1f) };
            }
        }
        else
        {
            // With no current profile, the local-save notice is shown whatever the backend state.
            _userInfoLabel.Text = Tr("Kein Profil gewählt");
            _syncStatusLabel.Text = Tr("💾 Alpha: Spielstand lokal (Konten folgen)");
            _syncStatusLabel.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.72f, 0.78f, 0.88f, 1f) };
        }
    }
    
    private void RefreshStatistics()
    {
        // Without the service nothing is cleared or rebuilt, and the user info is not updated by
        // this path.
        if (_statisticsService == null)
        {
            GD.PrintErr("UserStatisticsMenu: Cannot refresh - statistics service not available");
            return;
        }
        
        UpdateUserInfo();
        PopulateGeneralStats();
        PopulateGameplayStats();
        PopulateAchievementStats();
    }
    
    private void PopulateGeneralStats()
    {
        // QueueFree defers deletion, so the old children are still present this frame while the
        // new ones are added after them.
        ClearContainer(_generalStatsContainer);
        
        // Basic player stats
        var generalStats = _statisticsService.GetStatsByCategory("Allgemein");
        // Sections appear in call order. CreateStatSection adds nothing for an empty list, so a
        // page can end up with fewer panels.
        CreateStatSection(_generalStatsContainer, Tr("🎮 Spielerstatistiken"), generalStats);
        
        // Game mode stats
        var modeStats = _statisticsService.GetStatsByCategory("Modi");
        CreateStatSection(_generalStatsContainer, Tr("🎯 Spielmodi"), modeStats);
        
        // Score stats
        var scoreStats = _statisticsService.GetStatsByCategory("Punkte");
        CreateStatSection(_generalStatsContainer, Tr("🎯 Punkte & Scores"), scoreStats);
    }
    
    private void PopulateGameplayStats()
    {
        ClearContainer(_gameplayStatsContainer);
        
        // Line stats
        var lineStats = _statisticsService.GetStatsByCategory("Linien");
        CreateStatSection(_gameplayStatsContainer, Tr("📏 Linien-Statistiken"), lineStats);
        
        // Block stats
        var blockStats = _statisticsService.GetStatsByCategory("Steine");
        CreateStatSection(_gameplayStatsContainer, Tr("🧩 Stein-Statistiken"), blockStats);
        
        // Combo stats
        var comboStats = _statisticsService.GetStatsByCategory("Combos");
        CreateStatSection(_gameplayStatsContainer, Tr("🔥 Combo-Statistiken"), comboStats);
        
        // DuoFall stats
        var duoStats = _statisticsService.GetStatsByCategory("DuoFall");
        // This title is passed to Tr like the others but carries no icon prefix.
        CreateStatSection(_gameplayStatsContainer, Tr("DuoFall-Spezial"), duoStats);
    }
    
    private void PopulateAchievementStats()
    {
        ClearContainer(_achievementStatsContainer);
        
        // Win/Loss stats
        var winLossStats = _statisticsService.GetStatsByCategory("Siege");
        // The achievements page is built from the single "Siege" category.
        CreateStatSection(_achievementStatsContainer, Tr("🏆 Siege & Niederlagen"), winLossStats);
    }
    
    private void CreateStatSection(VBoxContainer parent, string title, List<(string key, object value, StatisticDefinition definition)> stats)
    {
        // An empty category produces neither a panel nor the spacer below it.
        if (stats.Count == 0)
        {
            return;
        }

        // The centering container keeps the fixed-width panel centered within the vertical box.
        var sectionCenter = new CenterContainer();
        parent.AddChild(sectionCenter);

        var section = new PanelContainer();
        // The width fits the grid: name column 340 + separation 30 + value column 240 = 610, plus
        // margins 24 + 24 = 658, just under 660.
        section.CustomMinimumSize = new Vector2(660, 0);
        section.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.11f, 0.17f, 0.95f),
            BorderColor = new Color(0.4f, 0.6f, 1.0f, 0.2f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 12,
            CornerRadiusTopRight = 12,
            CornerRadiusBottomLeft = 12,
            CornerRadiusBottomRight = 12,
            ContentMarginLeft = 24,
            ContentMarginTop = 18,
            ContentMarginRight = 24,
            ContentMarginBottom = 18
        });

        sectionCenter.AddChild(section);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 10);
        section.AddChild(vbox);
        
        // Section title
        var titleLabel = new Label();
        titleLabel.Text = title;
        titleLabel.LabelSettings = new LabelSettings
        {
            FontSize = 18,
            FontColor = new Color(0.65f, 0.78f, 1.0f, 1.0f)
        };
        vbox.AddChild(titleLabel);
        
        // Separator
        vbox.AddChild(new HSeparator());
        
        // Stats grid
        var grid = new GridContainer();
        // With two columns, children fill row by row. Each stat must add exactly its name label
        // and then its value label, or every later row shifts by one cell.
        grid.Columns = 2;
        grid.AddThemeConstantOverride("h_separation", 30);
        grid.AddThemeConstantOverride("v_separation", 9);
        vbox.AddChild(grid);
        
        foreach (var (key, value, definition) in stats)
        {
            // Stat name
            var nameLabel = new Label();
            // The display name is localized here, while the value text comes from the service's
            // own formatter keyed by the stat key.
            nameLabel.Text = Tr(definition.DisplayName);
            nameLabel.CustomMinimumSize = new Vector2(340, 0);
            nameLabel.LabelSettings = new LabelSettings
            {
                FontSize = 15,
                FontColor = new Color(0.82f, 0.86f, 0.95f, 1.0f)
            };
            grid.AddChild(nameLabel);
            
            // Stat value
            var valueLabel = new Label();
            // Formatting is delegated to the service, which receives both the key and the raw
            // value.
            valueLabel.Text = _statisticsService.FormatStatistic(key, value);
            valueLabel.CustomMinimumSize = new Vector2(240, 0);
            valueLabel.HorizontalAlignment = HorizontalAlignment.Right;
            valueLabel.LabelSettings = new LabelSettings
            {
                FontSize = 16,
                FontColor = new Color(0.88f, 0.94f, 1.0f, 1.0f)
            };
            grid.AddChild(valueLabel);
        }

        // Add some bottom spacing
        var spacer = new Control();
        spacer.CustomMinimumSize = new Vector2(0, 14);
        // The spacer goes into the parent rather than the panel, so it sits below the centered
        // panel and is removed by ClearContainer along with it.
        parent.AddChild(spacer);
    }
    
    private void ClearContainer(Container container)
    {
        foreach (Node child in container.GetChildren())
        {
            // Deletion happens at the end of the frame, so GetChildren still returns these nodes
            // until then.
            child.QueueFree();
        }
    }
    
    private void OnRefreshPressed()
    {
        GD.Print("UserStatisticsMenu: Refreshing statistics...");
        RefreshStatistics();
    }
    
    /// <summary>
    /// Being async void, the method returns to the signal at the await. The button stays disabled
    /// meanwhile, which blocks a second press.
    /// </summary>
    private async void OnSyncPressed()
    {
        if (_statisticsService == null)
        {
            GD.PrintErr("UserStatisticsMenu: Cannot sync - statistics service not available");
            return;
        }
        
        _syncButton.Disabled = true;
        _syncButton.Text = Tr("Synchronisiere...");
        
        try
        {
            // The call is not awaited, so the refresh after the fixed two-second timer shows
            // whatever the service holds at that moment.
            _statisticsService.SyncStatsWithBackend();
            
            // Wait a bit for sync to complete
            await ToSignal(GetTree().CreateTimer(2.0), SceneTreeTimer.SignalName.Timeout);
            
            RefreshStatistics();
            GD.Print("UserStatisticsMenu: Sync completed");
        }
        finally
        {
            // Runs even if syncing or refreshing throws, so the button is always re-enabled with
            // its normal caption.
            _syncButton.Disabled = false;
            _syncButton.Text = Tr("🔄 Synchronisieren");
        }
    }
    
    public override void _ExitTree()
    {
    }
}
