/*
 * Builds a settings screen and keeps its controls in step with the shared Settings instance. On
 * ready it looks up the scene's controls, fills the monitor and window-size lists, and moves the
 * window controls into a new graphics tab inserted as the second tab. It embeds the input settings
 * scene in the controls tab and builds further rows and checkboxes in code. Most handlers write to
 * Settings.Instance, save, and apply the change at once, unless the _loadingValues flag shows that
 * LoadValuesFromSettings is pushing stored values into the controls. Stored values are reloaded
 * whenever the menu becomes visible, and the back button or Escape emits BackToMain.
 */
using DuoBlock2;
using Godot;

/// <summary>
/// Einstellungen-Menü mit Tabs: Allgemein (Sprache, Audio), Grafik + Steuerung (Eingabe).
/// </summary>
[ScriptPath("res://Scripts/SettingsMenu.cs")]
public partial class SettingsMenu : Control
{
    /// <summary>
    /// Emitted only by OnBackPressed, from the back button or Escape; the menu does not hide
    /// itself.
    /// </summary>
    [Signal]
    public delegate void BackToMainEventHandler();

    private TabContainer _tabContainer = null!;
    private Control _inputTab = null!;
    private Button _backButton = null!;
    private OptionButton _languageSelector = null!;
    private OptionButton _windowModeSelector = null!;
    private OptionButton _monitorSelector = null!;
    private OptionButton _windowSizeSelector = null!;
    /// <summary>
    /// Each index doubles as the item id in _windowSizeSelector. Entry 0 (0, 0) means free sizing:
    /// choosing it stores (0, 0) but never resizes the window, because the handler requires X &gt;
    /// 0.
    /// </summary>
    private static readonly Vector2I[] WindowSizePresets = new Vector2I[]
    {
        new Vector2I(0, 0), // 0: Frei — Fenster beliebig ziehen
        new Vector2I(1280, 720), new Vector2I(1600, 900),
        new Vector2I(1920, 1080), new Vector2I(2560, 1440),
    };
    private CheckBox _vsyncCheck = null!;
    private CheckBox _ghostCheck = null!;
    /// <summary>
    /// _calmStartCheck, _focusAssistCheck, _effectsCheck and _blockStyleSelector have no scene
    /// node; ConnectSignals creates them, so they stay null until it has run.
    /// </summary>
    private CheckBox _calmStartCheck = null!;
    private CheckBox _focusAssistCheck = null!;
    private CheckBox _effectsCheck = null!;
    private OptionButton _blockStyleSelector = null!;
    private CheckBox _gridCheck = null!;
    private HSlider _masterSlider = null!;
    private Label _masterValue = null!;
    private HSlider _musicSlider = null!;
    private Label _musicValue = null!;
    private HSlider _sfxSlider = null!;
    private Label _sfxValue = null!;

    private InputSettingsMenu _inputSettingsMenu = null!;

    /// <summary>
    /// True only while LoadValuesFromSettings writes into the controls. Every change handler
    /// returns early while it is set, so loading stored values neither saves them again nor
    /// reapplies window, vsync or audio state.
    /// </summary>
    private bool _loadingValues;
    /// <summary>
    /// Created in RestructureTabs; ConnectSignals later appends the effects checkbox, the block
    /// style row and the background row to it, so RestructureTabs must run first.
    /// </summary>
    private VBoxContainer _graphicsVBox = null!;

    public override void _Ready()
    {
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);
        // The order matters: LoadNodes sets _inputTab and builds the graphics tab, which
        // SetupInputSettingsTab and ConnectSignals rely on, and LoadValuesFromSettings runs last
        // so the controls built in code exist when it fills them.
        LoadNodes();
        SetupInputSettingsTab();
        ConnectSignals();
        LoadValuesFromSettings();

        // Reloads on every show, so changes made elsewhere while the menu was hidden appear here;
        // a second visibility handler in ConnectSignals refreshes the music style, which this
        // reload does not cover.
        VisibilityChanged += () =>
        {
            if (Visible)
            {
                LoadValuesFromSettings();
            }
        };
    }

    private void LoadNodes()
    {
        _tabContainer = GetNode<TabContainer>("%TabContainer");
        _inputTab = GetNode<Control>("%🎮 Steuerung");

        // Eingabe-Tab wird später dynamisch gefüllt (SetupInputSettingsTab)

        _backButton = GetNode<Button>("%BackButton");
        MenuTheme.StandardizeBackButton(this, _backButton);
        MenuTheme.ApplyDuoTitle(this);

        _languageSelector = GetNode<OptionButton>("%LanguageSelector");
        _windowModeSelector = GetNode<OptionButton>("%WindowModeSelector");
        _monitorSelector = GetNode<OptionButton>("%MonitorSelector");
        _windowSizeSelector = GetNode<OptionButton>("%WindowSizeSelector");
        _vsyncCheck = GetNode<CheckBox>("%VsyncCheck");
        // Item ids are offset by one: item 0 is automatic, and screen m gets id and index m + 1.
        // With three screens there are four items, and the second screen (index 1) is item 2.
        _monitorSelector.AddItem(Tr("Automatisch"), 0);
        for (int m = 0; m < DisplayServer.GetScreenCount(); m++)
        {
            Vector2I msize = DisplayServer.ScreenGetSize(m);
            _monitorSelector.AddItem(string.Format(Tr("Monitor {0} ({1}×{2})"), m + 1, msize.X, msize.Y), m + 1);
        }
        _windowSizeSelector.AddItem(Tr("Frei (Fenster ziehen)"), 0);
        // Starts at 1 because preset 0 is the free-size item added just above, so item index, item
        // id and preset index all match.
        for (int i = 1; i < WindowSizePresets.Length; i++)
        {
            _windowSizeSelector.AddItem($"{WindowSizePresets[i].X} × {WindowSizePresets[i].Y}", i);
        }
        _ghostCheck = GetNode<CheckBox>("%GhostCheck");
        _gridCheck = GetNode<CheckBox>("%GridCheck");
        _masterSlider = GetNode<HSlider>("%MasterSlider");
        _masterValue = GetNode<Label>("%MasterValue");
        _musicSlider = GetNode<HSlider>("%MusicSlider");
        _musicValue = GetNode<Label>("%MusicValue");
        _sfxSlider = GetNode<HSlider>("%SfxSlider");
        _sfxValue = GetNode<Label>("%SfxValue");
        // Grafik-Tab als eigener Reiter (Fenster/Anzeige raus aus "Allgemein")
        RestructureTabs();
    }

    /// <summary>Trennt die Grafik-Einstellungen (Fenster, VSync) in einen eigenen "Grafik"-Tab.</summary>
    private void RestructureTabs()
    {
        // The tab title is set again below through SetTabTitle, which is what the tab bar
        // displays.
        Control graphicsTab = new Control { Name = "🖥️ Grafik" };
        // Center + Card im bestehenden Tabs-Stil
        CenterContainer center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        graphicsTab.AddChild(center);
        PanelContainer card = new PanelContainer();
        center.AddChild(card);
        _graphicsVBox = new VBoxContainer();
        _graphicsVBox.AddThemeConstantOverride("separation", 10);
        _graphicsVBox.CustomMinimumSize = new Vector2(560, 0);
        card.AddChild(_graphicsVBox);
        Label sec = new Label { Text = Tr("🖥️ Anzeige & Grafik") };
        sec.AddThemeFontSizeOverride("font_size", 17);
        sec.AddThemeColorOverride("font_color", new Color(1.0f, 0.84f, 0.42f, 1));
        _graphicsVBox.AddChild(sec);
        _graphicsVBox.AddChild(new HSeparator());

        // Added at the end, then moved to child index 1 so it becomes the second tab; SetTabTitle
        // uses that same index.
        _tabContainer.AddChild(graphicsTab);
        _tabContainer.MoveChild(graphicsTab, 1);
        _tabContainer.SetTabTitle(1, Tr("🖥️ Grafik"));

        // Fenster-Einstellungen aus Allgemein in die Grafik-Card
        Control[] toMove = { (Control)_windowModeSelector.GetParent(),
                             (Control)_monitorSelector.GetParent(), (Control)_windowSizeSelector.GetParent(),
                             _vsyncCheck };
        // The selectors are moved with their parent rows, so each label stays beside its selector,
        // while the vsync checkbox is moved on its own. A node can have only one parent, so it is
        // removed before being added to the card. The array order becomes the order in the card.
        foreach (Control c in toMove)
        {
            c.GetParent().RemoveChild(c);
            _graphicsVBox.AddChild(c);
        }
        // GetNodeOrNull is used so a scene without this label just keeps its text instead of
        // failing.
        Label? genSec = GetNodeOrNull<Label>("%TabContainer/🎮 Allgemein/Center/Card/VBox/SectionLabel");
        if (genSec != null)
        {
            genSec.Text = Tr("🌍 Allgemein");
        }
    }

    private void SetupInputSettingsTab()
    {
        PackedScene scene = GD.Load<PackedScene>("res://Scenes/Menus/InputSettingsMenu.tscn");
        // The instance fills the steering tab and stays a child of it for the life of this menu.
        _inputSettingsMenu = scene.Instantiate<InputSettingsMenu>();
        _inputSettingsMenu.SetAnchorsPreset(LayoutPreset.FullRect);
        _inputTab.AddChild(_inputSettingsMenu);

        // The embedded menu's BackToMain is subscribed with an empty handler, so it triggers
        // nothing here.
        _inputSettingsMenu.BackToMain += () => { return; };
    }

    private void LoadValuesFromSettings()
    {
        Settings? settings = Settings.Instance;
        // With no Settings instance the controls keep whatever they already show.
        if (settings == null)
        {
            return;
        }

        _loadingValues = true;

        // Only "en" maps to item 1; any other stored language shows item 0.
        _languageSelector.Selected = settings.Language == "en" ? 1 : 0;
        _windowModeSelector.Selected = settings.Fullscreen ? 1 : 0;
        _vsyncCheck.ButtonPressed = settings.VSync;
        // A stored index of -1 shows item 0 (automatic). The clamp keeps a vanished screen in
        // range: a stored index 3 with two screens gives 4, clamped to item 2.
        _monitorSelector.Selected = Mathf.Clamp(settings.MonitorIndex + 1, 0, _monitorSelector.ItemCount - 1);
        int mapped = 0;
        // Reverse lookup of the stored size in the presets from index 1 on. A size that matches no
        // preset, including (0, 0), leaves the selector on item 0 (free).
        for (int i = 1; i < WindowSizePresets.Length; i++)
        {
            if (WindowSizePresets[i] == settings.UserWindowSize) { mapped = i; break; }
        }
        _windowSizeSelector.Selected = mapped;
        _ghostCheck.ButtonPressed = settings.ShowGhost;
        _gridCheck.ButtonPressed = settings.ShowGrid;
        if (_calmStartCheck != null)
        {
            _calmStartCheck.ButtonPressed = settings.CalmStartEnabled;
        }
        if (_focusAssistCheck != null)
        {
            _focusAssistCheck.ButtonPressed = settings.FocusAssistEnabled;
        }
        if (_effectsCheck != null)
        {
            _effectsCheck.ButtonPressed = settings.EffectsEnabled;
        }
        if (_blockStyleSelector != null)
        {
            // Clamped to 0..2 because the selector built in ConnectSignals has exactly three
            // styles.
            _blockStyleSelector.Selected = Mathf.Clamp(settings.BlockStyle, 0, 2);
        }
        // Assigning Value fires ValueChanged; those handlers update their labels but stop at the
        // _loadingValues check, so nothing is applied or saved.
        _masterSlider.Value = settings.MasterVolume;
        _musicSlider.Value = settings.MusicVolume;
        _sfxSlider.Value = settings.SfxVolume;
        // Still needed because ValueChanged does not fire when a slider already holds the stored
        // value, which would leave a label stale.
        UpdateVolumeLabels();

        _loadingValues = false;
    }

    private void UpdateVolumeLabels()
    {
        // The sliders hold linear 0..1 volumes, shown as whole percentages; 0.754 becomes "75%".
        _masterValue.Text = $"{_masterSlider.Value * 100d:F0}%";
        _musicValue.Text = $"{_musicSlider.Value * 100d:F0}%";
        _sfxValue.Text = $"{_sfxSlider.Value * 100d:F0}%";
    }

    private void ConnectSignals()
    {
        _backButton.Pressed += OnBackPressed;

        _languageSelector.ItemSelected += (long index) =>
        {
            if (_loadingValues)
            {
                return;
            }
            // Item 1 is English and any other item German. The value is saved first and then
            // applied through Localization.
            string lang = index == 1 ? "en" : "de";
            Settings? s = Settings.Instance;
            if (s != null) { s.Language = lang; s.SaveSettings(); }
            Localization.ApplyLanguage(lang);
        };
        _windowModeSelector.ItemSelected += (long index) =>
        {
            if (_loadingValues)
            {
                return;
            }
            // Item 1 is fullscreen and item 0 windowed.
            bool fs = index == 1;
            Settings? s = Settings.Instance;
            if (s != null) { s.Fullscreen = fs; s.SaveSettings(); }
            DisplayServer.WindowSetMode(fs ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
        };
        _monitorSelector.ItemSelected += (long index) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            int idx = (int)index - 1; // Item 0 = Automatisch(-1), Rest = Monitor-Index
            if (s != null) { s.MonitorIndex = idx; s.SaveSettings(); }
            // Automatic (-1) is saved but does not move the window, and neither does a screen
            // index beyond the current screen count.
            if (idx >= 0 && idx < DisplayServer.GetScreenCount())
            {
                DisplayServer.WindowSetCurrentScreen(idx);
            }
        };
        _windowSizeSelector.ItemSelected += (long index) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            // The clamp guards the array access; because item ids equal indices, the index picks
            // the matching preset directly.
            Vector2I size = WindowSizePresets[Mathf.Clamp((int)index, 0, WindowSizePresets.Length - 1)];
            if (s != null) { s.UserWindowSize = size; s.SaveSettings(); }
            // The window is resized only for a real preset and not while fullscreen; with no
            // Settings instance, s?.Fullscreen is null, so the resize still happens.
            if (size.X > 0 && s?.Fullscreen != true)
            {
                DisplayServer.WindowSetSize(size);
            }
        };
        _vsyncCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.VSync = pressed; s.SaveSettings(); }
            DisplayServer.WindowSetVsyncMode(pressed ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        };
        // Hintergrund-Qualität (für Geräte, auf denen die Animation zu stark ruckelt):
        {
            HBoxContainer bgRow = new HBoxContainer();
            bgRow.AddThemeConstantOverride("separation", 10);
            Label bgLbl = new Label { Text = Tr("Hintergrund-Qualität") };
            bgRow.AddChild(bgLbl);
            OptionButton bgChoice = new OptionButton();
            bgChoice.CustomMinimumSize = new Vector2(220, 0);
            // Item ids are the stored quality values except 99, which stands in for automatic and
            // is saved as -1. The indices run 0..4 in the order added, so they differ from the
            // ids.
            bgChoice.AddItem(Tr("Automatisch"), 99);       // → -1
            bgChoice.AddItem(Tr("Voll"), 1);
            bgChoice.AddItem(Tr("Ausgewogen"), 2);
            bgChoice.AddItem(Tr("Sparsam (für schwache Geräte)"), 4);
            bgChoice.AddItem(Tr("Möhre (Standbild, läuft auf allem)"), 0);
            // Read only once while the row is built; LoadValuesFromSettings does not refresh this
            // selector.
            int cur = Settings.Instance?.BackgroundQuality ?? -1;
            // Maps a stored quality to its item index: 4 shows index 3, 0 shows index 4, and -1 or
            // any unknown value shows automatic (index 0).
            bgChoice.Selected = cur switch { 1 => 1, 2 => 2, 4 => 3, 0 => 4, _ => 0 };
            bgChoice.ItemSelected += (long idx) =>
            {
                if (_loadingValues)
                {
                    return;
                }
                Settings? s = Settings.Instance;
                if (s != null)
                {
                    // Looks up the id behind the index: choosing the fourth item (index 3) stores
                    // 4. The value is only saved here, with no immediate apply.
                    int id = bgChoice.GetItemId((int)idx);
                    s.BackgroundQuality = id == 99 ? -1 : id;
                    s.SaveSettings();
                }
            };
            bgRow.AddChild(bgChoice);
            _vsyncCheck.GetParent().AddChild(bgRow);
            // Places the row directly under the vsync checkbox, which by this point sits in the
            // graphics card.
            _vsyncCheck.GetParent().MoveChild(bgRow, _vsyncCheck.GetIndex() + 1);
        }
        _ghostCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.ShowGhost = pressed; s.SaveSettings(); }
        };
        _gridCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.ShowGrid = pressed; s.SaveSettings(); }
        };
        // 🧪 Übungs-Flow-Hilfe — nur im Marathon wirksam, speicherbar:
        _calmStartCheck = new CheckBox();
        _calmStartCheck.Text = Tr("🌊 Ruhiger Start (Takt 1–2 langsamer, nur Marathon)");
        _calmStartCheck.TooltipText = Tr("Sanfter Einstieg: Die ersten beiden Takte fallen gemächlicher.\nSolche Läufe zählen für die Bestenliste — mit 🌊-Kennzeichen.");
        // Starts from the stored value, and LoadValuesFromSettings refreshes it on each show
        // because the field is set.
        _calmStartCheck.ButtonPressed = Settings.Instance?.CalmStartEnabled ?? false;
        _calmStartCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.CalmStartEnabled = pressed; s.SaveSettings(); }
        };
        ((Control)_gridCheck.GetParent()).AddChild(_calmStartCheck);

        CheckBox anchorCheck = new CheckBox();
        anchorCheck.Text = Tr("⚖️ Mittellinie wandert (aus = verankert, nur Marathon)");
        anchorCheck.TooltipText = Tr("Das Herz des Spiels: Einseitiges Spielen verschiebt die Linie.\n"
            + "Ausgeschaltet bleibt sie fest verankert (Übungs-Assist) —\n"
            + "solche Läufe zählen mit 🌊-Kennzeichen für die Bestenliste.\n"
            + "Bei \"Neu dabei\" sind die ersten 3 Partien automatisch verankert.");
        // Defaults to a wandering line when there is no Settings instance. This local checkbox is
        // not touched by LoadValuesFromSettings, so it shows the value read when it was built.
        anchorCheck.ButtonPressed = Settings.Instance?.MiddleLineWanders ?? true;
        anchorCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.MiddleLineWanders = pressed; s.SaveSettings(); }
        };
        ((Control)_gridCheck.GetParent()).AddChild(anchorCheck);

        CheckBox discoveryCheck = new CheckBox();
        discoveryCheck.Text = Tr("✨ Entdeckt-Karten (Systeme beim ersten Mal erklärt)");
        discoveryCheck.TooltipText = Tr("Beim ERSTEN Erfüllen eines Systems (Harmonie, Tausch, Druckgold …)\n"
            + "pausiert kurz eine bebilderte Erklär-Karte — genau einmal pro Entdeckung.\n"
            + "Profi-Stufe (Onboarding) sieht nie welche.");
        // Also local and set only here, defaulting to enabled; like anchorCheck it is not
        // refreshed on later shows.
        discoveryCheck.ButtonPressed = Settings.Instance?.DiscoveryCardsEnabled ?? true;
        discoveryCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.DiscoveryCardsEnabled = pressed; s.SaveSettings(); }
        };
        ((Control)_gridCheck.GetParent()).AddChild(discoveryCheck);
        _focusAssistCheck = new CheckBox();
        _focusAssistCheck.Text = Tr("🔦 Fokus-Assist (passive Feldseite leicht dimmen)");
        _focusAssistCheck.TooltipText = Tr("Hilft beim Blick-Wechsel: Die Seite, die du gerade NICHT steuerst,\nwird sanft abgedunkelt. Reine Optik, keine Spielwirkung.");
        // Appended after discoveryCheck in the same container as the grid checkbox; the checkboxes
        // there keep their creation order.
        _focusAssistCheck.ButtonPressed = Settings.Instance?.FocusAssistEnabled ?? false;
        _focusAssistCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.FocusAssistEnabled = pressed; s.SaveSettings(); }
        };
        ((Control)_gridCheck.GetParent()).AddChild(_focusAssistCheck);
        _effectsCheck = new CheckBox();
        _effectsCheck.Text = Tr("✨ Effekte (Partikel, Blitze, Kamera-Nick)");
        _effectsCheck.TooltipText = Tr("Clear-Blitze, Partikelsog zur Mittellinie, Lande-Staub,\nKamera-Nick bei großen Clears, Takt-Färbung. Reine Optik.");
        _effectsCheck.ButtonPressed = Settings.Instance?.EffectsEnabled ?? true;
        _effectsCheck.Toggled += (bool pressed) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s != null) { s.EffectsEnabled = pressed; s.SaveSettings(); }
        };
        // Unlike the other checkboxes, this one goes into the graphics card.
        _graphicsVBox.AddChild(_effectsCheck);
        // Stein-Stil (Duo-Farbkonzept):
        {
            HBoxContainer styleRow = new HBoxContainer();
            styleRow.AddThemeConstantOverride("separation", 10);
            Label styleLbl = new Label();
                styleLbl.Text = Tr("🎨 Stein-Stil:");
            styleRow.AddChild(styleLbl);
            // Item ids equal indices, so the handler stores the index directly as BlockStyle.
            _blockStyleSelector = new OptionButton();
            _blockStyleSelector.AddItem(Tr("Original (bunte Typen)"), 0);
            _blockStyleSelector.AddItem(Tr("Duo-Zonen (oben eisblau, unten bernstein)"), 1);
            _blockStyleSelector.AddItem(Tr("Aufblühen (wird mit dem Takt farbig)"), 2);
            _blockStyleSelector.Selected = Mathf.Clamp(Settings.Instance?.BlockStyle ?? 0, 0, 2);
            _blockStyleSelector.CustomMinimumSize = new Vector2(300, 34);
            _blockStyleSelector.ItemSelected += (long index) =>
            {
                if (_loadingValues)
                {
                    return;
                }
                Settings? s = Settings.Instance;
                if (s != null) { s.BlockStyle = (int)index; s.SaveSettings(); }
            };
            styleRow.AddChild(_blockStyleSelector);
            _graphicsVBox.AddChild(styleRow);
        }
        // UI-Größe = Zoom (Steuerelement-Größen + dynamische Schrift), unabhängig vom Monitor-DPI:
        HBoxContainer scaleRow = new HBoxContainer();
        scaleRow.AddThemeConstantOverride("separation", 10);
        Label scaleLbl = new Label();
            scaleLbl.Text = Tr("🔎 UI-Größe:");
        scaleRow.AddChild(scaleLbl);
        OptionButton uiScaleSelector = new OptionButton();
        // Item ids are percentages, with 0 meaning automatic. A stored scale of 1.25 becomes 125
        // and selects the 125 % item.
        uiScaleSelector.AddItem(Tr("Automatisch (empfohlen)"), 0);
        uiScaleSelector.AddItem("100 %", 100);
        uiScaleSelector.AddItem("125 %", 125);
        uiScaleSelector.AddItem("150 %", 150);
        uiScaleSelector.AddItem("175 %", 175);
        uiScaleSelector.AddItem("200 %", 200);
        uiScaleSelector.CustomMinimumSize = new Vector2(300, 34);
        float curScale = Settings.Instance?.UiScale ?? 0f;
        int curPercent = curScale <= 0f ? 0 : Mathf.RoundToInt(curScale * 100f);
        int curIdx = uiScaleSelector.GetItemIndex(curPercent);
        // A scale with no matching item, for example 1.1 giving 110, returns -1 and falls back to
        // automatic in the list only; the stored value is left unchanged.
        uiScaleSelector.Selected = curIdx >= 0 ? curIdx : 0;
        uiScaleSelector.ItemSelected += (long index) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s == null)
            {
                return;
            }
            int percent = uiScaleSelector.GetItemId((int)index);
            // Converts the percentage back to a factor: 150 becomes 1.5 and 0 becomes 0, meaning
            // automatic.
            s.UiScale = percent == 0 ? 0f : percent / 100f;
            s.SaveSettings();
            // Asks the Main node, if it exists at that path, to apply the new scale at once;
            // without it the value is only saved.
            GetNodeOrNull<Main>("/root/Main")?.ApplyUiScale();
        };
        scaleRow.AddChild(uiScaleSelector);
        ((Control)_languageSelector.GetParent().GetParent()).AddChild(scaleRow);
        // Musik-Stil: Stimmung live umschaltbar — Titelbildschirm/Menü springen sofort um.
        HBoxContainer musicRow = new HBoxContainer();
        musicRow.AddThemeConstantOverride("separation", 10);
        Label musicLbl = new Label();
            musicLbl.Text = Tr("🎵 Musik-Stil:");
        musicRow.AddChild(musicLbl);
        OptionButton musicStyleSelector = new OptionButton();
        musicStyleSelector.AddItem(Tr("🍃 Ruhig & meditativ"), 0);
        musicStyleSelector.AddItem(Tr("Energisch"), 1);
        musicStyleSelector.AddItem(Tr("🔇 Ohne Musik"), 2);
        musicStyleSelector.CustomMinimumSize = new Vector2(300, 34);
        int curMood = Settings.Instance?.MusicStyle ?? -1;
        // Only 1 (energetic) and 2 (silent) are shown as such; 0, the default -1 and any other
        // value show the calm item.
        musicStyleSelector.Selected = (curMood == 1 || curMood == 2) ? curMood : 0;
        // Captured so the visibility handler below can refresh this local selector.
        var musSel = musicStyleSelector;
        musicStyleSelector.ItemSelected += (long index) =>
        {
            if (_loadingValues)
            {
                return;
            }
            Settings? s = Settings.Instance;
            if (s == null)
            {
                return;
            }
            // Read before MusicStyle is overwritten, because the restart below depends on the old
            // style.
            bool wasSilent = s.MusicStyle == 2;
            s.MusicStyle = (int)index;
            s.SaveSettings();
            MusicManager.Instance?.SetStyle((int)index);
            // Zurück aus der Stille → Stimmung startet sofort.
            if (wasSilent && index != 2)
            {
                // Coming back from silence to a style with music starts the menu track
                // immediately; switching between the two music styles only calls SetStyle.
                MusicManager.Instance?.PlayTrack("menu_theme");
            }
        };
        musicRow.AddChild(musicStyleSelector);
        ((Control)_masterSlider.GetParent().GetParent()).AddChild(musicRow);
        // Bei jedem Öffnen den Stand anzeigen:
        VisibilityChanged += () =>
        {
            // Needed because LoadValuesFromSettings does not cover the music style; this handler
            // makes the selector match the stored value on each show.
            if (!Visible || Settings.Instance == null)
            {
                return;
            }
            int v = Settings.Instance.MusicStyle;
            musSel.Selected = (v == 1 || v == 2) ? v : 0;
        };

        _masterSlider.ValueChanged += (double value) =>
        {
            // Runs before the flag check, so the label follows the slider even while stored values
            // are loaded.
            UpdateVolumeLabels();
            if (_loadingValues)
            {
                return;
            }
            float v = (float)value;
            // Master volume goes straight to the bus. Values at or below 0.001 are set to -80 dB,
            // because the decibel value of 0 would be negative infinity; 0.5 gives about -6 dB.
            AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Master"), v <= 0.001f ? -80f : Mathf.LinearToDb(v));
            Settings? s = Settings.Instance;
            if (s != null) { s.MasterVolume = v; s.SaveSettings(); }
        };
        _musicSlider.ValueChanged += (double value) =>
        {
            UpdateVolumeLabels();
            if (_loadingValues)
            {
                return;
            }
            float v = (float)value;
            // Music and effects volumes go through their managers, if present, rather than through
            // a bus.
            MusicManager.Instance?.SetVolumeLinear(v);
            Settings? s = Settings.Instance;
            if (s != null) { s.MusicVolume = v; s.SaveSettings(); }
        };
        _sfxSlider.ValueChanged += (double value) =>
        {
            UpdateVolumeLabels();
            if (_loadingValues)
            {
                return;
            }
            float v = (float)value;
            SfxManager.Instance?.SetVolumeLinear(v);
            Settings? s = Settings.Instance;
            if (s != null) { s.SfxVolume = v; s.SaveSettings(); }
            // Probe-Ton beim Ziehen — wie eine echte Spielaktion
            SfxManager.Instance?.Play("move", 1f);
        };
    }

    private void OnBackPressed()
    {
        // Shared by the back button and the Escape key in _Input.
        EmitSignal(SignalName.BackToMain);
    }

    public override void _Input(InputEvent @event)
    {
        // Hidden menus ignore Escape, so it only acts while this screen is shown.
        if (!Visible)
        {
            return;
        }

        // The event is not marked as handled, so other nodes still receive the same Escape press.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && keyEvent.Keycode == Key.Escape)
        {
            OnBackPressed();
        }
    }
}
