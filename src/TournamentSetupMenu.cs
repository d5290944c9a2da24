/*
 * Drives a three-step tournament setup screen: players first, then tournament type and rules, then
 * a preview with the start button. _Ready resolves the scene nodes, creates sixteen name rows, and
 * fills in the type description and preview. It builds the step groups last, because grouping
 * needs the team and live-duel checkboxes and the known-player chips to exist already. Changing
 * the tournament name or a player name rebuilds the rich-text preview; changing type, format, game
 * mode or player count also recomputes the time estimate. Names used here are remembered in a
 * config file and offered as quick-add buttons next time. Starting validates the input, builds a
 * TournamentData, stores it in LastCreatedTournament and emits StartTournament with its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class TournamentSetupMenu : Control
{
    [Signal]
    public delegate void BackToMainEventHandler();
    
    [Signal]
    public delegate void StartTournamentEventHandler(string tournamentId);
    
    /// <summary>
    /// Set only by OnStartTournament, just before StartTournament is emitted, so a listener to that
    /// signal can read the tournament whose id it receives.
    /// </summary>
    public TournamentData LastCreatedTournament { get; private set; }
    
    private VBoxContainer _menuContainer;
    private LineEdit _tournamentNameInput;
    private OptionButton _tournamentTypeSelector;
    private OptionButton _tournamentFormatSelector;
    private OptionButton _gameTypeSelector;
    private SpinBox _playerCountSpinner;
    private VBoxContainer _playersContainer;
    /// <summary>
    /// CreatePlayerInputs fills all sixteen entries, but only the first _currentPlayerCount are
    /// shown and read; rows beyond the count keep whatever text they had.
    /// </summary>
    private LineEdit[] _playerNameInputs = new LineEdit[16]; // Max 16 players
    private Button _addPlayerButton;
    private Button _removePlayerButton;
    private Button _randomizePlayersButton;
    private RichTextLabel _tournamentPreview;
    private Button _startTournamentButton;
    private Button _backButton;
    private RichTextLabel _typeDescriptionLabel;
    private Label _estimatedTimeLabel;
    
    /// <summary>
    /// Number of active player rows; it starts at 4 and is replaced by the spinner value on each
    /// change. Loops that read names and set row visibility use it as the bound into the
    /// sixteen-entry input array.
    /// </summary>
    private int _currentPlayerCount = 4;

    // --- Step flow ---
    private int _setupStep;
    private Label _titleLabel;
    /// <summary>
    /// One list of controls per wizard step (0 players, 1 tournament and rules, 2 preview and
    /// start); SetStep makes exactly one list visible and hides the other two.
    /// </summary>
    private readonly List<Control>[] _stepGroups = { new(), new(), new() };
    private Button _stepPrevButton, _stepNextButton;
    private Label _stepDots;
    /// <summary>
    /// Godot user-data path of the config file that holds remembered player names under section
    /// "players", key "names".
    /// </summary>
    private const string KnownPlayersPath = "user://known_players.cfg";
    private HFlowContainer _chipsBox;
    private CheckBox _teamModeCheck;
    private CheckBox _liveDuelCheck;
    
    public override void _Ready()
    {
        // The order of these calls matters: LoadNodes fills the fields everything else uses,
        // ConnectButtonSignals creates the team and live-duel checkboxes that BuildStepFlow puts
        // into group 1, and CreatePlayerInputs must fill the name array before the preview reads
        // it.
        Theme = MenuTheme.Get();
        MenuTheme.EnableGamepadFocus(this);
        LoadNodes();
        ConnectButtonSignals();
        CreatePlayerInputs();
        UpdateTypeDescription();
        UpdateTournamentPreview();
        BuildStepFlow();
    }

    /// <summary>Schritt-Assistent: 1 Spieler → 2 Turnier & Regeln → 3 Übersicht & Start.</summary>
    private void BuildStepFlow()
    {
        // Looks up a direct child of the menu container by name; a missing node yields null and is
        // filtered out below, so a scene without one of these labels still builds the steps.
        Control N(string name) { return _menuContainer.GetNodeOrNull<Control>(name); }
        _titleLabel = _menuContainer.FindChild("TitleLabel", true, false) as Label;

        // Gruppe 0: Spieler (alles aus der Spielerliste)
        foreach (var c in new[] { N("PlayerCountLabel"), N("PlayerCountContainer"), N("PlayersLabel"), N("PlayersContainer") })
            if (c != null) _stepGroups[0].Add(c);
        // Called here so the chips box joins group 0 before SetStep(0) first applies visibility.
        CreateKnownPlayerChips();

        // Gruppe 1: Turnier & Regeln (inkl. Team-Schalter)
        foreach (var c in new Control[] { N("NameLabel"), _tournamentNameInput, N("TypeLabel"), _tournamentTypeSelector,
            _teamModeCheck, _liveDuelCheck,
            N("FormatLabel"), _tournamentFormatSelector,
            N("GameModeLabel"), _gameTypeSelector, _typeDescriptionLabel })
            if (c != null) _stepGroups[1].Add(c);

        // Gruppe 2: Vorschau & Start
        foreach (var c in new Control[] { N("PreviewLabel"), _tournamentPreview, _estimatedTimeLabel, N("ButtonContainer") })
            if (c != null) _stepGroups[2].Add(c);

        // Navigationsleiste (unten eingehängt)
        var nav = new HBoxContainer();
        nav.Name = "StepNav";
        nav.Alignment = BoxContainer.AlignmentMode.Center;
        nav.AddThemeConstantOverride("separation", 18);
        _stepPrevButton = new Button { Text = Tr("← Schritt zurück") };
        _stepPrevButton.CustomMinimumSize = new Vector2(170, 44);
        _stepPrevButton.Pressed += () => SetStep(_setupStep - 1);
        _stepDots = new Label { VerticalAlignment = VerticalAlignment.Center };
        _stepNextButton = new Button { Text = Tr("Weiter →") };
        _stepNextButton.CustomMinimumSize = new Vector2(170, 44);
        _stepNextButton.Pressed += () => SetStep(_setupStep + 1);
        nav.AddChild(_stepPrevButton); nav.AddChild(_stepDots); nav.AddChild(_stepNextButton);
        // The navigation bar is appended as the last child of the menu container and is never part
        // of a step group, so it stays visible on every step.
        _menuContainer.AddChild(nav);

        // Starts on the players step, which hides groups 1 and 2, including the button container
        // that holds the start button.
        SetStep(0);
    }

    private void SetStep(int step)
    {
        // Clamping keeps the step in the range 0 to 2, e.g. SetStep(-1) from the first step stays
        // on 0.
        _setupStep = Mathf.Clamp(step, 0, 2);
        for (int g = 0; g < 3; g++)
            foreach (var c in _stepGroups[g]) c.Visible = (g == _setupStep);
        var titles = new[] { Tr("Wer spielt?"), Tr("Turnier & Regeln"), Tr("Übersicht & Start") };
        if (_titleLabel != null) _titleLabel.Text = $"🏆 {Tr("Turnier")} · {_setupStep + 1}/3 — {titles[_setupStep]}";
        _stepDots.Text = _setupStep == 0 ? "●○○" : _setupStep == 1 ? "○●○" : "○○●";
        _stepPrevButton.Visible = _setupStep > 0;
        _stepNextButton.Visible = _setupStep < 2;
        // The preview and time label are refreshed when entering the last step so they reflect
        // edits from earlier steps; _Ready itself never calls UpdateEstimatedTime.
        if (_setupStep == 2) { UpdateTournamentPreview(); UpdateEstimatedTime(); }
    }

    // ---- Bekannte Spieler: bisherige Namen merken und als Schnell-Buttons anbieten ----
    private List<string> LoadKnownPlayers()
    {
        // Returns an empty list when the file cannot be loaded; blank or whitespace-only names
        // stored in the file are dropped.
        var list = new List<string>();
        var cfg = new ConfigFile();
        if (cfg.Load(KnownPlayersPath) == Error.Ok)
        {
            foreach (string n in cfg.GetValue("players", "names", new string[] { }).AsStringArray())
                if (!string.IsNullOrWhiteSpace(n)) list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// Puts the given names in front of the stored ones, then trims, removes duplicates, skips
    /// empty and default placeholder names, and stops at 24 entries. Example: current Anna, Ben
    /// plus stored Ben, Cleo are saved as Anna, Ben, Cleo.
    /// </summary>
    private void SaveKnownPlayers(IEnumerable<string> names)
    {
        var list = new List<string>();
        foreach (string n in names.Concat(LoadKnownPlayers()))
        {
            string t = n.Trim();
            // Names starting with the translated "Spieler " prefix are treated as untouched
            // defaults such as "Spieler 3" and are not remembered.
            if (t.Length == 0 || t.StartsWith(Tr("Spieler "))) continue;
            if (!list.Contains(t)) list.Add(t);
            // Every non-empty, non-placeholder name that reaches this line and is not matched by
            // GuestSession is passed to LocalPlayerRoster.EnsureExists, whether or not it was
            // already in the list.
            if (!GuestSession.MatchesAny(t)) LocalPlayerRoster.EnsureExists(t); // lokale Accounts
            // The check comes after the add, so the loop stops as soon as the list holds 24 names.
            if (list.Count >= 24) break; // nur die letzten 24 merken
        }
        var cfg = new ConfigFile();
        cfg.SetValue("players", "names", list.ToArray());
        cfg.Save(KnownPlayersPath);
    }

    private void CreateKnownPlayerChips()
    {
        // Candidates are the stored names, then roster names not yet listed; the logged-in display
        // name goes to the front if it is longer than one character and not already present.
        var known = LoadKnownPlayers();
        foreach (string rn in LocalPlayerRoster.Names())
            if (!known.Contains(rn)) known.Add(rn);
        string name = LiveMatchManager.Instance?.PlayerDisplayName() ?? "";
        if (!string.IsNullOrWhiteSpace(name) && name.Length > 1 && !known.Contains(name)) known.Insert(0, name);
        // With no candidates, no chips box is created and _chipsBox stays null.
        if (known.Count == 0) return;

        _chipsBox = new HFlowContainer();
        _chipsBox.Name = "KnownPlayersBox";
        _chipsBox.AddThemeConstantOverride("h_separation", 6);
        _chipsBox.AddThemeConstantOverride("v_separation", 6);
        var lbl = new Label { Text = Tr("Schnell hinzufügen:") };
        lbl.AddThemeFontSizeOverride("font_size", 13);
        _chipsBox.AddChild(lbl);
        // Only the first twelve candidates get a quick-add button.
        foreach (string n in known.Take(12))
        {
            var b = new Button();
            // The logged-in name is shown with a star prefix, but the handler receives the bare
            // name.
            b.Text = (n == name ? "⭐ " : "") + n;
            b.CustomMinimumSize = new Vector2(0, 34);
            string captured = n;
            b.Pressed += () => FillNextFreePlayerSlot(captured);
            _chipsBox.AddChild(b);
        }
        // In der Spielerliste vor die Eingabefelder (nach das Label), in Gruppe 0
        var after = _menuContainer.GetNodeOrNull<Control>("PlayersLabel");
        _menuContainer.AddChild(_chipsBox);
        // The box is added at the end, then moved directly after PlayersLabel when that node
        // exists; otherwise it stays last in the container.
        if (after != null) _menuContainer.MoveChild(_chipsBox, after.GetIndex() + 1);
        _stepGroups[0].Add(_chipsBox);
    }

    /// <summary>Name in den ersten leeren/Platzhalter-Slot setzen.</summary>
    private void FillNextFreePlayerSlot(string name)
    {
        // Walks the active slots in order and fills the first one that is empty or still holds its
        // own default "Spieler n" name. If the name already appears in a slot before that, nothing
        // changes; slots after the first free one are not checked. Example: Anna, "Spieler 2", Ben
        // plus a click on Cleo puts Cleo in slot 2. If every active slot holds another name, the
        // click does nothing.
        for (int i = 0; i < _currentPlayerCount && i < _playerNameInputs.Length; i++)
        {
            var box = _playerNameInputs[i];
            if (box == null) continue;
            if (box.Text == name) return; // schon vorhanden
            if (box.Text.Trim().Length == 0 || box.Text == string.Format(Tr("Spieler {0}"), i + 1))
            {
                box.Text = name;
                UpdateTournamentPreview();
                break;
            }
        }
    }

    /// <summary>
    /// Resolves scene-unique (%) nodes; later code uses these fields without null checks, so the
    /// scene must provide every one of them.
    /// </summary>
    private void LoadNodes()
    {
        // Bestehende Nodes aus der Szene verwenden
        _menuContainer = GetNode<VBoxContainer>("%MenuContainer");
        _tournamentNameInput = GetNode<LineEdit>("%TournamentNameInput");
        _tournamentTypeSelector = GetNode<OptionButton>("%TournamentTypeSelector");
        _tournamentFormatSelector = GetNode<OptionButton>("%TournamentFormatSelector");
        _gameTypeSelector = GetNode<OptionButton>("%GameTypeSelector");
        _playerCountSpinner = GetNode<SpinBox>("%PlayerCountSpinner");
        _playersContainer = GetNode<VBoxContainer>("%PlayersContainer");
        _randomizePlayersButton = GetNode<Button>("%RandomizePlayersButton");
        _typeDescriptionLabel = GetNode<RichTextLabel>("%TypeDescriptionLabel");
        _tournamentPreview = GetNode<RichTextLabel>("%TournamentPreview");
        _estimatedTimeLabel = GetNode<Label>("%EstimatedTimeLabel");
        _startTournamentButton = GetNode<Button>("%StartTournamentButton");
        _backButton = GetNode<Button>("%BackButton");
        // Back button and title styling are delegated to MenuTheme.
        MenuTheme.StandardizeBackButton(this, _backButton);
        MenuTheme.ApplyDuoTitle(this);
        
        // Button-Styles zuweisen (NACH der Initialisierung!)
        _startTournamentButton.ThemeTypeVariation = "PrimaryButton";
    }
    
    private void ConnectButtonSignals()
    {
        _tournamentNameInput.TextChanged += OnTournamentNameChanged;
        _tournamentTypeSelector.ItemSelected += OnTypeSelected;
        _tournamentFormatSelector.ItemSelected += OnFormatSelected;
        _gameTypeSelector.ItemSelected += OnGameModeSelected;
        _playerCountSpinner.ValueChanged += OnPlayerCountChanged;
        _randomizePlayersButton.Pressed += OnGenerateNames;
        _startTournamentButton.Pressed += OnStartTournament;
        _backButton.Pressed += OnBackPressed;
        // Creating the checkboxes here guarantees they exist before BuildStepFlow adds them to
        // group 1.
        CreateTeamModeToggle();
    }

    /// <summary>Team-Turnier-Schalter: gerade Spielerzahl, je 2 aufeinanderfolgende Spieler = ein Team, Koop-Feld.</summary>
    private void CreateTeamModeToggle()
    {
        _teamModeCheck = new CheckBox();
        _teamModeCheck.Text = Tr("🤝 Team-Turnier (2er-Teams spielen das Koop-Feld)");
        _teamModeCheck.TooltipText = Tr("Je zwei aufeinanderfolgende Spieler bilden ein Team.\nBeide Teams spielen nacheinander mit denselben Steinen —\nder höhere Score gewinnt das Match. Gerade Spielerzahl, mind. 4.");
        // Both checkboxes go into the format selector's parent: the team box right after the
        // selector, the live-duel box right after the team box.
        var setup = _tournamentFormatSelector.GetParent();
        setup.AddChild(_teamModeCheck);
        setup.MoveChild(_teamModeCheck, _tournamentFormatSelector.GetIndex() + 1);
        // Live-Duell-Schalter direkt unter dem Team-Schalter
        _liveDuelCheck = new CheckBox();
        _liveDuelCheck.Text = Tr("Live-Duell: beide Teams gleichzeitig (mind. 2 Controller)");
        // The tooltip names the keyboard areas taken from the Player1 key profile, with the true
        // and false arguments filling the first and second placeholders.
        _liveDuelCheck.TooltipText = string.Format(Tr("Beide Boards laufen gleichzeitig mit denselben Steinen.\nGeräteverteilung: Controller zuerst an Team 2, dann Team 1 —\nfreie Sitze übernimmt die Tastatur ({0} oben, {1} unten).\nGeht mit 2, 3 oder 4 Controllern; ohne 2 Controller läuft das Match nacheinander."), KeyLabels.AreaFromProfile("Player1", true), KeyLabels.AreaFromProfile("Player1", false));
        setup.AddChild(_liveDuelCheck);
        setup.MoveChild(_liveDuelCheck, _teamModeCheck.GetIndex() + 1);
    }
    
    /// <summary>
    /// Creates all sixteen rows up front, each with a label, a LineEdit and a roster picker;
    /// UpdatePlayerInputs then hides rows beyond the count, so changing the count never creates or
    /// frees nodes.
    /// </summary>
    private void CreatePlayerInputs()
    {
        // Alle inputs erstellen (werden erst angezeigt wenn gebraucht)
        for (int i = 0; i < 16; i++)
        {
            var playerRow = new HBoxContainer();
            playerRow.Alignment = BoxContainer.AlignmentMode.Center;
            _playersContainer.AddChild(playerRow);
            
            var playerLabel = new Label();
            playerLabel.Text = string.Format(Tr("Spieler {0}: "), i + 1);
            playerLabel.CustomMinimumSize = new Vector2(80, 0);
            playerRow.AddChild(playerLabel);
            
            _playerNameInputs[i] = new LineEdit();
            // Spieler 1 bekommt den eingeloggten Namen (falls vorhanden)
            string loggedName = LiveMatchManager.Instance?.PlayerDisplayName() ?? "";
            // Row 1 gets the logged-in display name if it is longer than one character; every
            // other row gets a default "Spieler n" that SaveKnownPlayers and
            // FillNextFreePlayerSlot treat as a placeholder.
            _playerNameInputs[i].Text = (i == 0 && loggedName.Length > 1) ? loggedName : string.Format(Tr("Spieler {0}"), i + 1);
            _playerNameInputs[i].CustomMinimumSize = new Vector2(200, 40);
            _playerNameInputs[i].TextChanged += OnPlayerNameChanged;
            playerRow.AddChild(_playerNameInputs[i]);
            var thisBox = _playerNameInputs[i];
            // The picker receives a getter for the whole input array and reports the chosen name
            // through OnPlayerNameChanged, which refreshes the preview.
            playerRow.AddChild(LocalPlayerRoster.AttachPicker(this, thisBox, () => _playerNameInputs, name => { OnPlayerNameChanged(name); }));
        }
        
        UpdatePlayerInputs();
    }
    
    private void OnTournamentNameChanged(string newText)
    {
        UpdateTournamentPreview();
    }
    
    private void OnTypeSelected(long index)
    {
        UpdateTypeDescription();
        UpdateTournamentPreview();
        UpdateEstimatedTime();
    }
    
    private void OnFormatSelected(long index)
    {
        UpdateTournamentPreview();
        UpdateEstimatedTime();
    }

    private void OnGameModeSelected(long index)
    {
        UpdateTournamentPreview();
        UpdateEstimatedTime();
    }
    
    private void OnPlayerCountChanged(double value)
    {
        // The spinner value is truncated to an int; its allowed range comes from the scene.
        _currentPlayerCount = (int)value;
        UpdatePlayerInputs();
        UpdateTournamentPreview();
        UpdateEstimatedTime();
    }
    
    private void OnPlayerNameChanged(string newText)
    {
        UpdateTournamentPreview();
    }
    
    private void OnGenerateNames()
    {
        var names = new[] { "Alex", "Blake", "Casey", "Drew", "Emery", "Finley", "Gray", "Harper", 
                           "Indigo", "Jules", "Kai", "Lane", "Morgan", "Nova", "Onyx", "Parker",
                           "Quinn", "River", "Sage", "Taylor", "Unity", "Vale", "Winter", "Zara" };
        
        var random = new Random();
        // Orders the 24-name pool by random keys and takes the first _currentPlayerCount, so the
        // names within one draw are distinct.
        var shuffled = names.OrderBy(x => random.Next()).Take(_currentPlayerCount).ToArray();
        
        for (int i = 0; i < _currentPlayerCount; i++)
        {
            _playerNameInputs[i].Text = shuffled[i];
        }
        
        UpdateTournamentPreview();
    }
    
    private void UpdateTypeDescription()
    {
        var descriptions = new[]
        {
            Tr("[center][b]K.-o.-System[/b][/center]\nKlassisches Ausscheidungsturnier. Einmal verlieren und du bist raus! Schnell und entscheidend.\n• Nur Gewinnerrunde\n• Kürzeste Turnierdauer\n• Matches unter Hochdruck"),
            Tr("[center][b]Doppel-K.-o.[/b][/center]\nJeder Spieler bekommt eine zweite Chance. Zwei Runden: Gewinner und Verlierer.\n• Fairer als einfaches K.-o.\n• Längere Turnierdauer\n• Komplexer Turnierbaum"),
            Tr("[center][b]Jeder gegen jeden[/b][/center]\nAlle spielen gegen alle. Das gründlichste Format.\n• Fairstes Format\n• Längste Turnierdauer\n• Ideal für kleinere Gruppen (4-8 Spieler)")
        };
        
        // Selected is -1 when nothing is chosen; the bounds check then leaves the previous text in
        // place. Indexes 0 to 2 pick the three descriptions in the order listed above.
        var selectedIndex = _tournamentTypeSelector.Selected;
        if (selectedIndex >= 0 && selectedIndex < descriptions.Length)
        {
            _typeDescriptionLabel.Text = descriptions[selectedIndex];
        }
    }
    
    private void UpdatePlayerInputs()
    {
        // Show/hide player inputs based on count
        for (int i = 0; i < 16; i++)
        {
            // Each input's parent is its row, so hiding the row hides the label, input and picker
            // together.
            var parentNode = (_playerNameInputs[i].GetParent() as Control);
            if (parentNode != null)
            {
                parentNode.Visible = i < _currentPlayerCount;
            }
        }
    }
    
    private void UpdateTournamentPreview()
    {
        // Selector indexes are cast directly to the enums, so the option order in the scene must
        // match the enum order.
        var type = (TournamentType)_tournamentTypeSelector.Selected;
        var format = (TournamentFormat)_tournamentFormatSelector.Selected;
        var gameMode = GetGameModeFromSelection();
        
        var playerNames = new List<string>();
        for (int i = 0; i < _currentPlayerCount; i++)
        {
            // Blank names are shown as the default "Spieler n", the same substitution
            // OnStartTournament uses.
            var name = _playerNameInputs[i].Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = string.Format(Tr("Spieler {0}"), i + 1);
            }
            playerNames.Add(name);
        }
        
        var preview = $"[center][b]{_tournamentNameInput.Text}[/b][/center]\n\n";
        preview += string.Format(Tr("[b]Typ:[/b] {0}\n"), type);
        preview += string.Format(Tr("[b]Format:[/b] {0}\n"), format);
        preview += string.Format(Tr("[b]Spielmodus:[/b] {0}\n"), gameMode);
        preview += string.Format(Tr("[b]Spieler:[/b] {0}\n\n"), _currentPlayerCount);
        
        // Example: 8 players in single elimination give 7 matches and 3 rounds; round robin gives
        // 28 matches and 7 rounds.
        var totalMatches = CalculateTotalMatches(type, _currentPlayerCount);
        var maxRounds = CalculateMaxRounds(type, _currentPlayerCount);
        
        preview += Tr("[b]Struktur:[/b]\n");
        preview += string.Format(Tr("• Matches gesamt: {0}\n"), totalMatches);
        preview += string.Format(Tr("• Maximale Runden: {0}\n"), maxRounds);
        
        if (type == TournamentType.SingleElimination)
        {
            // The ceiling of log2 covers counts that are not powers of two: 5 players give
            // ceil(2.32) = 3 rounds.
            var rounds = (int)Math.Ceiling(Math.Log2(_currentPlayerCount));
            preview += string.Format(Tr("• K.-o.-Runden: {0}\n"), rounds);
        }
        else if (type == TournamentType.RoundRobin)
        {
            var roundsPerPlayer = _currentPlayerCount - 1;
            preview += string.Format(Tr("• Matches pro Spieler: {0}\n"), roundsPerPlayer);
        }
        
        preview += "\n" + Tr("[b]Teilnehmer:[/b]\n");
        // Lists at most eight names and summarises the rest; for example, 11 players show eight
        // names and "... und 3 weitere Spieler".
        for (int i = 0; i < Math.Min(playerNames.Count, 8); i++)
        {
            preview += $"• {playerNames[i]}\n";
        }
        
        if (playerNames.Count > 8)
        {
            preview += string.Format(Tr("• ... und {0} weitere Spieler\n"), playerNames.Count - 8);
        }
        
        _tournamentPreview.Text = preview;
    }
    
    private void UpdateEstimatedTime()
    {
        var type = (TournamentType)_tournamentTypeSelector.Selected;
        var format = (TournamentFormat)_tournamentFormatSelector.Selected;
        
        // Estimate based on format and game mode
        var minutesPerMatch = GetGameModeFromSelection() switch
        {
            GameMode.Sprint => 3,
            GameMode.TimeAttack => 5,
            GameMode.Marathon => 8,
            GameMode.DirectFight1 => 6,
            _ => 5
        };
        
        // A format value not listed here counts as three games.
        var roundsPerGame = format switch
        {
            TournamentFormat.BestOf1 => 1,
            TournamentFormat.BestOf3 => 3,
            TournamentFormat.BestOf5 => 5,
            TournamentFormat.BestOf7 => 7,
            _ => 3
        };
        
        var totalMatches = CalculateTotalMatches(type, _currentPlayerCount);
        var estimatedMinutes = totalMatches * roundsPerGame * minutesPerMatch + (totalMatches * 2); // +2 min pro match für Setup
        
        // Integer division and remainder split the total into whole hours and leftover minutes;
        // below 60 minutes only the minutes form is shown.
        var hours = estimatedMinutes / 60;
        var minutes = estimatedMinutes % 60;
        
        if (hours > 0)
        {
            _estimatedTimeLabel.Text = string.Format(Tr("Geschätzte Dauer: {0} Std. {1} Min."), hours, minutes);
        }
        else
        {
            _estimatedTimeLabel.Text = string.Format(Tr("Geschätzte Dauer: {0} Minuten"), minutes);
        }
    }
    
    private int CalculateTotalMatches(TournamentType type, int playerCount)
    {
        // For 6 players: single elimination 5, double elimination 5·2 − 1 = 9, round robin 6·5/2 =
        // 15. Unknown types use the single-elimination count.
        return type switch
        {
            TournamentType.SingleElimination => playerCount - 1,
            TournamentType.DoubleElimination => (playerCount - 1) * 2 - 1, // Rough estimate
            TournamentType.RoundRobin => (playerCount * (playerCount - 1)) / 2,
            _ => playerCount - 1
        };
    }
    
    private int CalculateMaxRounds(TournamentType type, int playerCount)
    {
        // For 6 players: ceil(log2 6) = 3 rounds in single elimination, 6 in double elimination, 5
        // in round robin.
        return type switch
        {
            TournamentType.SingleElimination => (int)Math.Ceiling(Math.Log2(playerCount)),
            TournamentType.DoubleElimination => (int)Math.Ceiling(Math.Log2(playerCount)) * 2,
            TournamentType.RoundRobin => playerCount - 1,
            _ => playerCount - 1
        };
    }
    
    /// <summary>
    /// Gets the selected game mode from the dropdown
    /// </summary>
    private GameMode GetGameModeFromSelection()
    {
        // Dropdown order is Marathon, Sprint, TimeAttack, DirectFight1; any other index, including
        // -1 for no selection, falls back to Marathon.
        return _gameTypeSelector.Selected switch
        {
            0 => GameMode.Marathon,
            1 => GameMode.Sprint,
            2 => GameMode.TimeAttack,
            3 => GameMode.DirectFight1,
            _ => GameMode.Marathon
        };
    }
    
    /// <summary>
    /// Names are saved before any validation, so the remembered list is updated even when a check
    /// below refuses the start. Each failed check only prints an error and returns without emitting
    /// a signal.
    /// </summary>
    private void OnStartTournament()
    {
        // Bisherige Namen für später merken (Schnell-Buttons)
        SaveKnownPlayers(Enumerable.Range(0, _currentPlayerCount)
            .Where(i => _playerNameInputs[i] != null).Select(i => _playerNameInputs[i].Text));

        if (string.IsNullOrWhiteSpace(_tournamentNameInput.Text))
        {
            GD.PrintErr("Tournament name cannot be empty");
            return;
        }

        if (_currentPlayerCount < 2)
        {
            GD.PrintErr("Tournament needs at least 2 players");
            return;
        }

        // Collect player names
        var playerNames = new List<string>();
        for (int i = 0; i < _currentPlayerCount; i++)
        {
            var name = _playerNameInputs[i].Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = string.Format(Tr("Spieler {0}"), i + 1);
            }
            playerNames.Add(name);
        }

        // Check for duplicates
        if (playerNames.Distinct().ToList().Count != playerNames.Count)
        {
            GD.PrintErr("All player names must be unique");
            return;
        }
        
        // Team-Turnier: je zwei aufeinanderfolgende Spieler = ein Team (2er-Teams mit Koop-Feld).
        bool teamMode = _teamModeCheck != null && _teamModeCheck.ButtonPressed;
        if (teamMode)
        {
            // Team mode needs an even count of at least 4, so every player has a partner and there
            // are at least two teams.
            if (playerNames.Count < 4 || playerNames.Count % 2 != 0)
            {
                GD.PrintErr("Team-Turnier braucht eine gerade Spielerzahl (mindestens 4)");
                return;
            }
            var teams = new List<string>();
            // Consecutive pairs form teams: Anna, Ben, Cleo, Dan become "Anna & Ben" and "Cleo &
            // Dan", and these team names replace the player list.
            for (int i = 0; i < playerNames.Count; i += 2)
                teams.Add(playerNames[i] + " & " + playerNames[i + 1]);
            playerNames = teams;
        }

        var type = (TournamentType)_tournamentTypeSelector.Selected;
        var format = (TournamentFormat)_tournamentFormatSelector.Selected;
        var gameMode = GetGameModeFromSelection();

        var tournament = new TournamentData(_tournamentNameInput.Text, type, format, playerNames);
        tournament.GameMode = gameMode;
        // The live-duel flag is set only in team mode; without team mode the checkbox is ignored.
        tournament.IsTeamTournament = teamMode;
        // Live-Duell: beide Teams gleichzeitig mit denselben Steinen
        tournament.LiveTeamDuel = teamMode && _liveDuelCheck != null && _liveDuelCheck.ButtonPressed;

        GD.Print("Starting tournament: " + tournament.Name);
        GD.Print($"Type: {type}, Format: {format}, Players: {playerNames.Count}");

        LastCreatedTournament = tournament;
        // LastCreatedTournament is assigned before the emit, so handlers can fetch the full data
        // for the id they receive.
        EmitSignal(SignalName.StartTournament, tournament.TournamentId);
    }
    
    private void OnBackPressed()
    {
        EmitSignal(SignalName.BackToMain);
    }

    public override void _Input(InputEvent ev)
    {
        // Escape acts like the back button only while this menu is visible.
        if (!Visible) return;
        if (ev is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
            OnBackPressed();
    }
}
