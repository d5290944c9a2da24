/*
 * Shows the player's achievements in a Godot menu with three parts: a summary header, a list of
 * achievement cards for one category, and a details pane. _Ready caches the scene nodes and builds
 * one toggle button per category. The first time the menu becomes visible it finds or creates the
 * AchievementManager, subscribes to its unlock and progress events, and draws everything; each
 * later showing redraws. _selectedCategory decides which cards the list shows, and
 * _selectedAchievement decides what the details pane shows. Manager events refresh only the parts
 * they affect, and the back button or Escape emits BackToMain.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AchievementMenu : Control
{
    /// <summary>
    /// Emitted by OnBackPressed for both the back button and Escape. This class never hides itself,
    /// so whatever connects to the signal decides what happens next.
    /// </summary>
    [Signal]
    public delegate void BackToMainEventHandler();

    /// <summary>
    /// Null until the menu is first shown. Every refresh method returns early while it is null, so
    /// nothing is drawn before then.
    /// </summary>
    private AchievementManager _achievementManager;
    private Label _titleLabel;
    private Label _progressLabel;
    private Label _pointsLabel;
    private ProgressBar _overallProgress;
    private VBoxContainer _categoryContainer;
    private VBoxContainer _achievementContainer;
    private Label _detailsTitle;
    private Label _detailsDescription;
    private Label _detailsProgress;
    private Label _detailsPoints;
    private Label _detailsUnlocked;
    private RichTextLabel _detailsInfo;
    private ProgressBar _detailsProgressBar;
    private Button _backButton;
    private Button _resetButton;
    
    /// <summary>
    /// Starts at default(AchievementCategory), so the category whose value is zero is the one shown
    /// and pressed first.
    /// </summary>
    private AchievementCategory _selectedCategory;
    /// <summary>
    /// Null until a card is clicked, and set back to null after a confirmed reset. RefreshDetails
    /// does nothing while it is null.
    /// </summary>
    private Achievement _selectedAchievement;
    /// <summary>
    /// Holds one button per enum value and is filled once in CreateCategoryButtons.
    /// OnCategorySelected walks it to keep exactly one button pressed.
    /// </summary>
    private Dictionary<AchievementCategory, Button> _categoryButtons = new();
    /// <summary>
    /// Makes the manager lookup and event subscription happen only on the first showing. Without it
    /// the handlers would be added again on every showing, and each event would trigger several
    /// redundant refreshes.
    /// </summary>
    private bool _hasLoadedData = false;

    public override void _Ready()
    {
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);
        // The % prefix looks up nodes by their scene-unique name, so these nodes can sit anywhere
        // inside this menu's scene.
        _titleLabel = GetNode<Label>("%TitleLabel");
        _progressLabel = GetNode<Label>("%ProgressLabel");
        _pointsLabel = GetNode<Label>("%PointsLabel");
        _overallProgress = GetNode<ProgressBar>("%OverallProgress");
        _categoryContainer = GetNode<VBoxContainer>("%CategoryContainer");
        _achievementContainer = GetNode<VBoxContainer>("%AchievementContainer");
        _detailsTitle = GetNode<Label>("%DetailsTitleLabel");
        _detailsDescription = GetNode<Label>("%DetailsDescription");
        _detailsProgress = GetNode<Label>("%DetailsProgress");
        _detailsPoints = GetNode<Label>("%DetailsPoints");
        _detailsUnlocked = GetNode<Label>("%DetailsUnlocked");
        _detailsInfo = GetNode<RichTextLabel>("%DetailsInfo");
        _detailsProgressBar = GetNode<ProgressBar>("%DetailsProgressBar");
        _resetButton = GetNode<Button>("%ResetButton");
        _backButton = GetNode<Button>("%BackButton");

        // Buttons und weicher Hintergrund einheitlich
        MenuTheme.StandardizeBackButton(this, _backButton);
        MenuTheme.ApplyDuoTitle(this);
        // These handlers are wired once here. The category buttons and cards wire their own
        // handlers when they are created.
        _resetButton.Pressed += OnResetPressed;
        _backButton.Pressed += OnBackPressed;

        // Widget-Abstände kompakter
        _achievementContainer.AddThemeConstantOverride("separation", 8);

        // Create category buttons
        CreateCategoryButtons();

        // Listen for visibility changed
        VisibilityChanged += OnVisibilityChanged;
    }

    private void OnVisibilityChanged()
    {
        // First showing does setup and then draws, while every later showing only redraws, so data
        // changed elsewhere still appears.
        if (Visible && !_hasLoadedData)
        {
            // Find achievement manager
            FindAchievementManager();
            
            if (_achievementManager != null)
            {
                // These subscriptions are never removed in this class, which is why _hasLoadedData
                // must keep them to a single pass.
                _achievementManager.AchievementUnlocked += OnAchievementUnlocked;
                _achievementManager.AchievementProgress += OnAchievementProgress;
            }
            
            // Refresh display
            RefreshDisplay();
            _hasLoadedData = true;
        }
        else if (Visible)
        {
            // Refresh if already loaded
            RefreshDisplay();
        }
    }

    private void CreateCategoryButtons()
    {
        // Buttons are created in the enum's declaration order, which becomes their order in the
        // category column.
        foreach (AchievementCategory category in System.Enum.GetValues<AchievementCategory>())
        {
            var button = new Button();
            button.Text = GetCategoryDisplayName(category);
            button.CustomMinimumSize = new Vector2(180, 40);
            button.ToggleMode = true;
            // Only the button for the initial _selectedCategory starts pressed.
            button.ButtonPressed = category == _selectedCategory;
            // C# gives each foreach iteration its own copy of category, so each lambda reports its
            // own button's category.
            button.Pressed += () => OnCategorySelected(category);
            
            _categoryButtons[category] = button;
            _categoryContainer.AddChild(button);
        }
    }

    /// <summary>
    /// Looks at the fixed path /root/Main/AchievementManager. If nothing is there, it creates a
    /// manager and adds it to /root/Main, so later lookups find that same instance.
    /// </summary>
    private void FindAchievementManager()
    {
        _achievementManager = GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager");
        if (_achievementManager == null)
        {
            _achievementManager = new AchievementManager();
            _achievementManager.Name = "AchievementManager";
            GetNode("/root/Main").AddChild(_achievementManager);
            GD.Print("Created AchievementManager for menu display");
        }
    }

    /// <summary>
    /// Clicking a toggle button that is already pressed unpresses it. The loop below presses it
    /// again, so one category always stays highlighted.
    /// </summary>
    private void OnCategorySelected(AchievementCategory category)
    {
        _selectedCategory = category;
        
        // Update button states
        foreach (var kvp in _categoryButtons)
        {
            kvp.Value.ButtonPressed = kvp.Key == category;
        }
        
        RefreshAchievementList();
    }

    /// <summary>
    /// Refreshes the header and the list but not the details pane. Callers that need the details
    /// refreshed call RefreshDetails themselves.
    /// </summary>
    private void RefreshDisplay()
    {
        if (_achievementManager == null) return;
        
        RefreshHeader();
        RefreshAchievementList();
    }

    private void RefreshHeader()
    {
        if (_achievementManager == null) return;
        
        float completion = _achievementManager.GetCompletionPercentage();
        int totalPoints = _achievementManager.GetTotalPoints();
        int unlocked = _achievementManager.GetUnlockedAchievements().Count;
        int total = _achievementManager.GetAllAchievements().Count;
        
        // Tr translates the German format string before the values are filled in, so every
        // translation must keep the {0}, {1} and {2} placeholders. F1 shows one decimal, so a
        // completion of 33.333 appears as "33.3%".
        _progressLabel.Text = string.Format(Tr("{0:F1}% abgeschlossen ({1}/{2})"), completion, unlocked, total);
        _pointsLabel.Text = string.Format(Tr("{0} Punkte gesamt"), totalPoints);
        // The completion value feeds the bar directly, so it is treated as a 0 to 100 percentage,
        // matching the bar's default range.
        _overallProgress.Value = completion;
    }

    private void RefreshAchievementList()
    {
        if (_achievementManager == null) return;

        // Clear existing widgets
        foreach (Node child in _achievementContainer.GetChildren())
        {
            // QueueFree only deletes at the end of the frame. The old cards stay children until
            // then, while the new cards are appended after them.
            child.QueueFree();
        }

        // Get achievements for selected category
        var achievements = _achievementManager.GetAchievementsByCategory(_selectedCategory);
        
        // Sort by unlocked status and rarity
        var sortedAchievements = achievements
            .OrderByDescending(a => a.IsUnlocked)
            .ThenBy(a => a.Rarity)
            .ToList();

        foreach (var achievement in sortedAchievements)
        {
            var widget = CreateAchievementWidget(achievement);
            _achievementContainer.AddChild(widget);
        }
    }

    private Control CreateAchievementWidget(Achievement achievement)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, 78) };

        var rarity = achievement.GetRarityColor();

        var styleBox = new StyleBoxFlat();
        if (achievement.IsUnlocked)
        {
            // Unlocked cards get 16% of the rarity colour on top of a dark bluish base. For
            // example, a pure red rarity (1, 0, 0) gives a background of (0.23, 0.08, 0.12).
            styleBox.BgColor = new Color(rarity.R * 0.16f + 0.07f, rarity.G * 0.16f + 0.08f, rarity.B * 0.16f + 0.12f, 0.97f);
            styleBox.BorderColor = new Color(rarity, 0.85f);
        }
        else
        {
            styleBox.BgColor = new Color(0.09f, 0.1f, 0.14f, 0.92f);
            styleBox.BorderColor = new Color(0.45f, 0.5f, 0.6f, 0.25f);
        }
        // The 4-pixel left border forms a coloured stripe: the rarity colour when unlocked, and a
        // faint grey when locked.
        styleBox.BorderWidthLeft = 4;
        styleBox.BorderWidthTop = 1;
        styleBox.BorderWidthRight = 1;
        styleBox.BorderWidthBottom = 1;
        styleBox.SetCornerRadiusAll(10);
        styleBox.SetContentMarginAll(10);
        panel.AddThemeStyleboxOverride("panel", styleBox);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 12);
        panel.AddChild(hbox);

        // Icon
        var iconLabel = new Label();
        iconLabel.Text = achievement.Icon;
        iconLabel.LabelSettings = new LabelSettings { FontSize = 30 };
        iconLabel.CustomMinimumSize = new Vector2(46, 0);
        iconLabel.HorizontalAlignment = HorizontalAlignment.Center;
        iconLabel.VerticalAlignment = VerticalAlignment.Center;
        // Locked icons are drawn at 35% opacity.
        iconLabel.Modulate = achievement.IsUnlocked ? Colors.White : new Color(1, 1, 1, 0.35f);
        hbox.AddChild(iconLabel);

        // Content
        var contentBox = new VBoxContainer();
        contentBox.AddThemeConstantOverride("separation", 2);
        contentBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        contentBox.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hbox.AddChild(contentBox);

        // Name
        var nameLabel = new Label();
        nameLabel.Text = achievement.GetDisplayName();
        nameLabel.LabelSettings = new LabelSettings
        {
            FontSize = 16,
            FontColor = achievement.IsUnlocked ? new Color(0.98f, 0.96f, 0.9f) : new Color(0.75f, 0.78f, 0.85f)
        };
        contentBox.AddChild(nameLabel);

        // Description
        var descLabel = new Label();
        descLabel.Text = achievement.GetDisplayDescription();
        descLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        descLabel.CustomMinimumSize = new Vector2(280, 0);
        descLabel.LabelSettings = new LabelSettings
        {
            FontSize = 13,
            FontColor = new Color(0.68f, 0.73f, 0.82f)
        };
        contentBox.AddChild(descLabel);

        // Rechte Spalte: Fortschritt + Punkte + Balken (getrennt von der Beschreibung)
        var statusBox = new VBoxContainer();
        statusBox.AddThemeConstantOverride("separation", 3);
        statusBox.CustomMinimumSize = new Vector2(104, 0);
        statusBox.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hbox.AddChild(statusBox);

        var progressLabel = new Label();
        // Unlocked cards show a fixed "unlocked" label instead of the progress text.
        progressLabel.Text = achievement.IsUnlocked ? Tr("✔ FREI") : achievement.GetProgressText();
        progressLabel.HorizontalAlignment = HorizontalAlignment.Center;
        progressLabel.LabelSettings = new LabelSettings
        {
            FontSize = 12,
            FontColor = achievement.IsUnlocked ? new Color(0.55f, 0.9f, 0.55f) : new Color(0.7f, 0.75f, 0.85f)
        };
        statusBox.AddChild(progressLabel);

        var pointsLabel = new Label();
        pointsLabel.Text = string.Format(Tr("{0} Pkt"), achievement.Points);
        pointsLabel.HorizontalAlignment = HorizontalAlignment.Center;
        pointsLabel.LabelSettings = new LabelSettings
        {
            FontSize = 12,
            FontColor = new Color(1f, 0.85f, 0.45f, achievement.IsUnlocked ? 1f : 0.55f)
        };
        statusBox.AddChild(pointsLabel);

        if (!achievement.IsUnlocked)
        {
            var progressBar = new ProgressBar();
            progressBar.CustomMinimumSize = new Vector2(90, 8);
            progressBar.ShowPercentage = false;
            // GetProgress is scaled by 100, so a value of 0.25 fills the bar to 25. Only locked
            // cards get a bar.
            progressBar.Value = achievement.GetProgress() * 100;
            statusBox.AddChild(progressBar);
        }

        // Click to view details
        var clickButton = new Button();
        // Added last, so it is drawn above the card content and catches clicks anywhere on the
        // card. Because it is flat, the card's look still shows through.
        clickButton.AnchorLeft = 0;
        clickButton.AnchorTop = 0;
        clickButton.AnchorRight = 1;
        clickButton.AnchorBottom = 1;
        clickButton.OffsetLeft = 0;
        clickButton.OffsetTop = 0;
        clickButton.OffsetRight = 0;
        clickButton.OffsetBottom = 0;
        clickButton.Flat = true;
        // The lambda keeps a reference to this Achievement object, and the details pane later
        // reads from that same object.
        clickButton.Pressed += () => OnAchievementSelected(achievement);
        panel.AddChild(clickButton);

        return panel;
    }

    private void OnAchievementSelected(Achievement achievement)
    {
        _selectedAchievement = achievement;
        RefreshDetails();
    }

    /// <summary>
    /// Rewrites every details field from _selectedAchievement. It is called on a card click and
    /// whenever a manager event names the selected id.
    /// </summary>
    private void RefreshDetails()
    {
        if (_selectedAchievement == null) return;

        var achievement = _selectedAchievement;
        
        // Title with icon
        _detailsTitle.Text = achievement.Icon + " " + achievement.GetDisplayName();
        
        // Description
        _detailsDescription.Text = achievement.GetDisplayDescription();
        
        // Progress
        _detailsProgress.Text = achievement.GetProgressText();
        _detailsProgressBar.Value = achievement.GetProgress() * 100;
        
        // Points
        _detailsPoints.Text = string.Format(Tr("Punkte: {0}"), achievement.Points);
        
        // Unlock status
        if (achievement.IsUnlocked)
        {
            // Shows the unlock time as day.month.year hour:minute, for example 05.03.2024 14:07.
            _detailsUnlocked.Text = string.Format(Tr("Freigeschaltet: {0}"), achievement.UnlockedAt.ToString("dd.MM.yyyy HH:mm"));
        }
        else
        {
            _detailsUnlocked.Text = Tr("Noch nicht freigeschaltet");
        }
        
        // Additional info
        var infoText = string.Format(Tr("[b]Kategorie:[/b] {0}"), GetCategoryDisplayName(achievement.Category)) + "\n";
        infoText += string.Format(Tr("[b]Seltenheit:[/b] {0}"), GetRarityDisplayName(achievement.Rarity)) + "\n";
        infoText += string.Format(Tr("[b]Typ:[/b] {0}"), GetTypeDisplayName(achievement.Type)) + "\n";
        
        if (!string.IsNullOrEmpty(achievement.Reward))
        {
            infoText += string.Format(Tr("[b]Belohnung:[/b] {0}"), achievement.Reward) + "\n";
        }
        
        // The tier list appears only for Progressive achievements that have at least one tier. A
        // locked tier that needs 10 is drawn as "○ name: 10".
        if (achievement.Type == AchievementType.Progressive && achievement.Tiers.Count > 0)
        {
            infoText += "\n" + Tr("[b]Stufen:[/b]") + "\n";
            for (int i = 0; i < achievement.Tiers.Count; i++)
            {
                var tier = achievement.Tiers[i];
                var tierStatus = tier.IsUnlocked ? "✓" : "○";
                infoText += $"{tierStatus} {Tr(tier.Name)}: {tier.RequiredValue}\n";
            }
        }
        
        _detailsInfo.Text = infoText;
    }

    /// <summary>
    /// An unlock changes the header's counts and points, so the whole display is redrawn, not just
    /// the list.
    /// </summary>
    private void OnAchievementUnlocked(string achievementId)
    {
        RefreshDisplay();
        
        // With no selection, ?. yields null, so the comparison fails and the details are left
        // untouched.
        if (_selectedAchievement?.Id == achievementId)
        {
            RefreshDetails();
        }
    }

    /// <summary>
    /// Progress does not change the header totals, so only the card list is rebuilt.
    /// </summary>
    private void OnAchievementProgress(string achievementId)
    {
        RefreshAchievementList();
        
        if (_selectedAchievement?.Id == achievementId)
        {
            RefreshDetails();
        }
    }

    /// <summary>
    /// Creates a new dialog on each press. It is freed once it hides, whether the player confirms,
    /// cancels or closes it.
    /// </summary>
    private void OnResetPressed()
    {
        // Show confirmation dialog
        var confirm = new ConfirmationDialog();
        confirm.Title = Tr("Erfolge zurücksetzen?");
        confirm.DialogText = Tr("Wirklich ALLE Erfolge und deren Fortschritt löschen?\nDas kann nicht rückgängig gemacht werden.");
        confirm.OkButtonText = Tr("Ja, alles zurücksetzen");
        confirm.CancelButtonText = Tr("Abbrechen");
        
        AddChild(confirm);
        
        // Confirmed fires only for the OK button, so cancelling leaves every achievement
        // untouched.
        confirm.Confirmed += () =>
        {
            // Reset all achievements
            if (_achievementManager != null)
            {
                _achievementManager.ResetAllAchievements();
                RefreshDisplay();
                // The selection is cleared and the details labels are reset to a prompt, so the
                // pane no longer shows data from before the reset.
                _selectedAchievement = null;
                _detailsTitle.Text = Tr("Wähle eine Errungenschaft");
                _detailsDescription.Text = "";
                _detailsProgress.Text = "";
                _detailsPoints.Text = "";
                _detailsUnlocked.Text = "";
                _detailsInfo.Text = "";
            }
        };
        
        confirm.VisibilityChanged += () =>
        {
            if (!confirm.Visible)
            {
                confirm.QueueFree();
            }
        };
        
        // The dialog is shown only after both handlers are attached, so neither event can fire
        // unhandled.
        confirm.PopupCentered();
    }

    private void OnBackPressed()
    {
        EmitSignal(SignalName.BackToMain);
    }

    private string GetCategoryDisplayName(AchievementCategory category)
    {
        // The German label chosen here is passed to Tr, so translations are keyed by these literal
        // strings. An unlisted value falls back to its enum name, which also goes through Tr.
        return Tr(category switch
        {
            AchievementCategory.Gameplay => "🎮 Spielverlauf",
            AchievementCategory.Scoring => "⭐ Punkte",
            AchievementCategory.Speed => "⚡ Tempo",
            AchievementCategory.Social => "👥 Mehrspieler",
            AchievementCategory.Collection => "📦 Sammlung",
            AchievementCategory.Special => "✨ Besonders",
            AchievementCategory.Hidden => "❓ Versteckt",
            _ => category.ToString()
        });
    }

    private string GetRarityDisplayName(AchievementRarity rarity)
    {
        return Tr(rarity switch
        {
            AchievementRarity.Common => "Häufig",
            AchievementRarity.Uncommon => "Ungewöhnlich",
            AchievementRarity.Rare => "Selten",
            AchievementRarity.Epic => "Episch",
            AchievementRarity.Legendary => "Legendär",
            _ => rarity.ToString()
        });
    }

    private string GetTypeDisplayName(AchievementType type)
    {
        return Tr(type switch
        {
            AchievementType.Counter => "Zähler",
            AchievementType.Milestone => "Meilenstein",
            AchievementType.Conditional => "Bedingung",
            AchievementType.Progressive => "Stufenweise",
            AchievementType.Instant => "Sofort",
            _ => type.ToString()
        });
    }

    public override void _Input(InputEvent @event)
    {
        // Input is ignored while the menu is hidden, so Escape elsewhere does not trigger
        // BackToMain.
        if (!Visible) return;

        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.Escape)
            {
                // The event is not marked as handled, so other nodes still receive the same Escape
                // press.
                OnBackPressed();
            }
        }
    }
}
