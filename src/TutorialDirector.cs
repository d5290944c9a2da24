/*
 * Runs a guided five-task tutorial on top of a live match by watching the board's stone counters,
 * middle line, harmony flag and swap event. Setup builds a checklist strip and a full-screen task
 * card, then shows a control-choice card; either card button starts phase 1. Each StartPhase call
 * snapshots the stone counters, restricts input, and shows a card that pauses the SceneTree until
 * it is confirmed. While the game is playing and no card is open, _Process refreshes the HUD,
 * checks the current task and schedules the next phase after a short countdown. In phases 1 and 2
 * it also drives an AI helper on the other half.
 */
using Godot;

/// <summary>
/// Führt einen BLUTIGEN ANFÄNGER durch ein geführtes Demo-Match.
///
/// Fünf Einzel-Aufgaben (5 + 5 + sanfter Mischmodus + Harmonie + Tausch), KI-Helfer
/// übernimmt in den ersten beiden Aufgaben die jeweils andere Hälfte. Jede Phase
/// erklärt sich in einer bildschirmfüllenden Aufgabenkarte MIT PAUSE: Neue Phase ⇒
/// SceneTree pausieren, Textkarte mit „Fortfahren", Klick ⇒ weiter. Zwischen Phasen
/// kurze Feierklausel, die Karte der nächsten Aufgabe öffnet automatisch.
///
/// Ein kompakter Merk-Streifen (Ziel + Tasten) bleibt ständig sichtbar.
/// Steuerung ist wählbar: Tastatur ODER Controller (erste Karte fragt).
/// Alle Tasten kommen live aus InputManager.GetKeyLabelFor.
/// Karten können eine animierte Demo zeigen.
/// Am Ende (Hauptmenü, Spielschluss, Abbruch) Selbstzerstörung, Input danach
/// garantiert auf Both.
/// </summary>
public partial class TutorialDirector : Node
{
    // --- Aufbau -----------------------------------------------------------
    private GameManager _gameManager;
    private InputManager _inputManager;
    /// <summary>
    /// Parent of the checklist and the task card. If it is null or freed, neither is built, so
    /// ShowTaskCard falls back to SetHud, which has no strip to write to, and the game is never
    /// paused.
    /// </summary>
    private Control _overlayHost;
    private Label _hudLabel;       // kompakter Merk-Streifen
    private Control _taskLayer;    // bildschirmfüllende Aufgabenkarte
    private Label _cardHeader, _cardTitle, _cardBody;
    private MiddleLineDemo _cardDemo; // ▶-Demobox (animiert)
    private HarmonyDemo _cardDemoHarmony; // 🔗-Demo: die Harmonieregel animiert
    private SwapDemo _cardDemoSwap;   // 🔄-Demo: der Seiten-Tausch animiert
    /// <summary>
    /// Invoked by OnAltPressed only when no control choice is pending. Only the final card (phase
    /// 6) assigns it.
    /// </summary>
    private System.Action _altAction; // Aktion des zweiten Buttons
    private Button _continueButton;
    private Button _altButton;
    /// <summary>
    /// True while a card is on screen. _Process returns early, so the AI, the phase checks and the
    /// countdown all stop. ReShowLastCard also refuses to open a second card.
    /// </summary>
    private bool _awaitingContinue;
    /// <summary>
    /// While true, both card buttons answer the control question instead of doing their normal
    /// actions.
    /// </summary>
    private bool _choosingInput;   // erste Karte: Tastatur ODER Controller wählen
    /// <summary>
    /// Selects fixed controller labels in StartPhase and UpdateHud. When false, labels come live
    /// from the InputManager.
    /// </summary>
    private bool _useGamepad;

    // --- Fortschritt ------------------------------------------------------
    private bool _swapDone;
    /// <summary>
    /// StartPhase(6) stores 99 here instead of 6. CheckPhaseProgress has no case for 99, so nothing
    /// more is scheduled.
    /// </summary>
    private int _phase; // 1..5, danach 99 = freies Spiel, 0 = aus
    /// <summary>
    /// Stone-counter snapshots taken at phase start, so progress is counter minus snapshot.
    /// Example: top counter 8 with snapshot 3 means 5 stones in this task.
    /// </summary>
    private int _phaseStartTop, _phaseStartBottom;
    /// <summary>
    /// -1 means not yet recorded, and the phase 3 check only compares against values of 0 or more.
    /// </summary>
    private int _phase3StartLine = -1;
    private const int StonesPerPhase = 5;
    /// <summary>
    /// Phases 3 to 5 also advance after this many stones on both sides together, so a player who
    /// never triggers the mechanic still gets through.
    /// </summary>
    private const int FallbackStones = 10;

    // --- Feierklausel / Zwangspause --------------------------------------
    private int _pendingPhase;
    /// <summary>
    /// Countdown until _pendingPhase starts; _pendingPhase 0 means nothing is scheduled. The timer
    /// only runs while the game is Playing and no card is open.
    /// </summary>
    private float _pendingTimer;
    private const float CelebrationSeconds = 1.5f;

    // --- KI-Helfer ---------------------------------------------------------
    private float _aiTimer;

    // Lern-Sensitivität: Wie lange braucht der Spieler pro Stein?
    // Die gleitende Schätzung skaliert die KI so, dass sie bequem MITKOMMT:
    // zügig spielen ⇒ flotte KI, langsam spielen ⇒ entlastete KI.
    private float _aiStepInterval = 0.6f;
    /// <summary>
    /// Initial estimate of 3.5 s per stone. Each player lock blends the measured pause into it, and
    /// the AI interval follows it.
    /// </summary>
    private float _playerLockEma = 3.5f; // gleitende Sekunden pro Stein
    /// <summary>
    /// Seconds since the player's last lock. Reset on each lock and at every phase start.
    /// </summary>
    private float _sincePlayerLock;
    /// <summary>
    /// -1 means no anchor yet. The first frame of a phase only records the count, so earlier stones
    /// are not read as a new lock.
    /// </summary>
    private int _lastPlayerStones = -1;
    /// <summary>
    /// The piece the AI last planned for. A different reference triggers a fresh target search.
    /// </summary>
    private Tetromino _aiCurrentPiece;
    /// <summary>
    /// Target of the current AI piece, recomputed by ChooseAiTarget for every new piece.
    /// </summary>
    private int _aiTargetColumn = 6, _aiTargetRotation;
    /// <summary>
    /// True in phase 2, where the AI plays the top half; false in phase 1, where it plays the
    /// bottom half.
    /// </summary>
    private bool _aiControlsTop;

    // --- Checkliste links (höchstes Overlay) ------------------------------
    private PanelContainer _taskPanel;
    /// <summary>
    /// Mirrors the header and title of the most recent card, so the current goal stays visible
    /// after the card closes.
    /// </summary>
    private Label _taskPanelGoal;

    // -- Statischer Zustand: reduziertes HUD, solange das Tutorial läuft --
    public static bool MinimalHudActive { get; private set; }

    /// <summary>
    /// Entry point, called once. ShowTaskCard pauses through GetTree(), so the node should already
    /// be inside the scene tree when this runs with a valid overlay host.
    /// </summary>
    public void Setup(GameManager gameManager, InputManager inputManager, Control overlayHost)
    {
        _gameManager = gameManager;
        _inputManager = inputManager;
        _overlayHost = overlayHost;

        // Read elsewhere to reduce the HUD. Cleared again by StartPhase(6) and by Cleanup.
        MinimalHudActive = true;
        // Läuft auch bei pausiertem SceneTree weiter (Karten pausieren das Spiel).
        ProcessMode = ProcessModeEnum.Always;
        // Removed again in Cleanup. The handler only sets a flag, and only phase 5 reads it.
        _gameManager.PiecesSwapped += OnPiecesSwapped;

        CreateHud();
        // Built before the first card is shown, because ShowTaskCard needs the card labels and
        // buttons to exist.
        CreateTaskCard();

        // Erste Karte: Steuerung wählen
        ShowInputChoiceCard();
    }

    private void OnPiecesSwapped(Vector2I topPos, Vector2I bottomPos, int topType, int bottomType)
    {
        // Any swap sets this. StartPhase(5) clears it first, so only swaps made during task 5
        // count.
        _swapDone = true;
    }

    private void ShowInputChoiceCard()
    {
        // Must be set before the card appears, because both button handlers read it to tell a
        // control choice from a plain confirm.
        _choosingInput = true;
        ShowTaskCard(
            Tr("🎓 WILLKOMMEN ZUM TUTORIAL"),
            Tr("Womit möchtest du spielen?"),
                Tr("Fünf kurze Aufgaben, und du beherrschst das duale Spielfeld. Das Spiel pausiert bei jeder Erklärung — lies in Ruhe.\n\n" +
                "Wähle deine Steuerung, damit alle Erklärungen zu deinen Tasten passen:"),
            Tr("⌨️ Tastatur"));
        // The second button offers the controller option. It exists only if the card could be
        // built.
        if (_altButton != null)
        {
            _altButton.Text = Tr("🎮 Controller");
            _altButton.Visible = true;
        }
    }


    /// <summary>Bricht das Tutorial von außen ab.</summary>
    public void Abort() { Cleanup(); }

    // ---------------------------------------------------------------------
    // OBERFLÄCHE
    // ---------------------------------------------------------------------

    private void CreateHud()
    {
        // Without a host, the checklist, goal label and HUD strip stay null. Every later use
        // checks them for null or validity.
        if (_overlayHost == null || !GodotObject.IsInstanceValid(_overlayHost))
        {
            GD.PrintErr("TutorialDirector: kein Overlay-Host — Tutorial läuft ohne Texteinblendung");
            return;
        }

        _taskPanel = new PanelContainer();
        var chk = new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.07f, 0.14f, 0.88f),
            BorderColor = new Color(1f, 0.84f, 0.42f, 0.5f),
        };
        chk.SetBorderWidthAll(2);
        chk.SetCornerRadiusAll(10);
        chk.ContentMarginLeft = 12;
        chk.ContentMarginRight = 12;
        chk.ContentMarginTop = 10;
        chk.ContentMarginBottom = 10;
        _taskPanel.AddThemeStyleboxOverride("panel", chk);
        // The CenterLeft anchor with x offset 12 and growth in both vertical directions keeps the
        // panel vertically centred at the left edge as its text grows.
        _taskPanel.SetAnchorsPreset(Control.LayoutPreset.CenterLeft);
        _taskPanel.Position = new Vector2(12, 0);
        _taskPanel.GrowVertical = Control.GrowDirection.Both;
        // 500 sits below the task card's 600, so an open card dims the checklist as well.
        _taskPanel.ZIndex = 500; // über allem, was im Overlay-Host einblendet

        _overlayHost.AddChild(_taskPanel);

        var vb = new VBoxContainer();
        vb.CustomMinimumSize = new Vector2(230, 0);
        vb.AddThemeConstantOverride("separation", 8);
        _taskPanel.AddChild(vb);

        _taskPanelGoal = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(230, 0),
        };
        _taskPanelGoal.AddThemeFontSizeOverride("font_size", 14);
        _taskPanelGoal.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
        vb.AddChild(_taskPanelGoal);

        _hudLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(230, 0) };
        var hud = new LabelSettings
        {
            FontSize = 15,
            FontColor = new Color(1f, 0.95f, 0.7f),
            OutlineSize = 4,
            OutlineColor = new Color(0, 0, 0, 0.85f),
        };
        _hudLabel.LabelSettings = hud;
        vb.AddChild(_hudLabel);

        // Erneut lesen (Aufgabe verpasst)
        var reRead = new Button { Text = Tr("📖 Nochmal lesen") };
        reRead.CustomMinimumSize = new Vector2(0, 32);
        // Never takes focus, so keyboard or controller input cannot trigger it; it reacts to
        // clicks only.
        reRead.FocusMode = Control.FocusModeEnum.None;
        reRead.Pressed += ReShowLastCard;
        vb.AddChild(reRead);
    }

    private void ReShowLastCard()
    {
        // Does nothing while a card is already open, or before any card with a body has been
        // recorded.
        if (_awaitingContinue || string.IsNullOrEmpty(_lastCardBody))
            return;
        // Reopens the exact last card, with its button text and demo, and pauses again like every
        // card. The alt button is not shown again.
        ShowTaskCard(_lastCardHeader, _lastCardTitle, _lastCardBody, _lastCardButton, _lastCardDemo);
    }

    private void CreateTaskCard()
    {
        // Leaves _taskLayer null, which makes ShowTaskCard use its HUD fallback.
        if (_overlayHost == null || !GodotObject.IsInstanceValid(_overlayHost))
            return;

        // Bildschirmfüllende Aufgabenkarte (unsichtbar bis zur ersten Aufgabe)
        _taskLayer = new Control { Name = "TutorialTaskCard", ProcessMode = ProcessModeEnum.Always };
        // The initializer above sets ProcessMode Always on the layer, so its buttons still react
        // while the tree is paused.
        _taskLayer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _taskLayer.ZIndex = 600;
        _taskLayer.Visible = false;
        _overlayHost.AddChild(_taskLayer);

        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        dim.MouseFilter = Control.MouseFilterEnum.Stop; // Klicks treffen nur den Button
        _taskLayer.AddChild(dim);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _taskLayer.AddChild(center);

        var panel = new PanelContainer();
        var sb = new StyleBoxFlat { BgColor = new Color(0.06f, 0.08f, 0.13f, 0.98f) };
        sb.BorderColor = new Color(1f, 0.85f, 0.35f, 0.8f);
        sb.SetBorderWidthAll(2);
        sb.SetCornerRadiusAll(14);
        sb.SetContentMarginAll(22);
        panel.AddThemeStyleboxOverride("panel", sb);
        // The panel is at least 620 wide; the 570 minimum on the body below keeps wrapped text
        // inside it.
        panel.CustomMinimumSize = new Vector2(620, 0);
        center.AddChild(panel);

        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 12);
        panel.AddChild(vb);

        _cardHeader = new Label();
        var h = new LabelSettings
        {
            FontSize = 15,
            FontColor = new Color(1f, 0.85f, 0.35f),
        };
        _cardHeader.LabelSettings = h;
        vb.AddChild(_cardHeader);

        _cardTitle = new Label();
        var t = new LabelSettings
        {
            FontSize = 22,
            FontColor = new Color(0.95f, 0.97f, 1f),
        };
        _cardTitle.LabelSettings = t;
        _cardTitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        vb.AddChild(_cardTitle);

        _cardBody = new Label();
        var b = new LabelSettings
        {
            FontSize = 15,
            FontColor = new Color(0.82f, 0.87f, 0.95f),
        };
        _cardBody.LabelSettings = b;
        _cardBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _cardBody.CustomMinimumSize = new Vector2(570, 0);
        vb.AddChild(_cardBody);

        // All three demo boxes share one CenterContainer. ShowTaskCard makes at most one of them
        // visible, chosen by demo number 1, 2 or 3.
        _cardDemo = new MiddleLineDemo();
        _cardDemo.Visible = false;
        var demoCenter = new CenterContainer();
        demoCenter.AddChild(_cardDemo);
        vb.AddChild(demoCenter);
        _cardDemoHarmony = new HarmonyDemo { Visible = false };
        demoCenter.AddChild(_cardDemoHarmony);
        _cardDemoSwap = new SwapDemo { Visible = false };
        demoCenter.AddChild(_cardDemoSwap);
        var btnRow = new CenterContainer();
        vb.AddChild(btnRow);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 14);
        btnRow.AddChild(hbox);

        // Default label only. ShowTaskCard replaces it on every card, using this same text when no
        // button text is passed.
        _continueButton = new Button();
        _continueButton.Text = Tr("▶️ Fortfahren");
        _continueButton.CustomMinimumSize = new Vector2(220, 46);
        _continueButton.Pressed += OnContinuePressed;
        hbox.AddChild(_continueButton);

        // Hidden by default. Only the control-choice card and the final card make it visible.
        _altButton = new Button();
        _altButton.CustomMinimumSize = new Vector2(220, 46);
        _altButton.Visible = false;
        _altButton.Pressed += OnAltPressed;
        hbox.AddChild(_altButton);
    }

    private void OnAltPressed()
    {
        // During the control choice this button means controller; the continue button means
        // keyboard.
        if (_choosingInput) { _useGamepad = true; FinishInputChoice(); return; }
        _altAction?.Invoke();
        // Hidden after its action, so the final card's extra choice can be used once.
        if (_altButton != null) _altButton.Visible = false;
    }

    /// <summary>Clean Sheet: leert das geteilte Spielfeld und setzt die Steinzähler zurück.</summary>
    private void ResetPlayfieldForTask(bool prepareHarmonyRows)
    {
        // Clears the board and its counters, then zeroes both snapshots. StartPhase took the
        // snapshots just before this call, so zeroing keeps "counter minus snapshot" consistent
        // after the reset.
        var board = _gameManager?.Board;
        if (board == null) return;
        board.ClearBoard();
        board.ResetStoneCounters();
        _phaseStartTop = 0;
        _phaseStartBottom = 0;
        // 16 serves as the neutral centre. Phase 3 records it as the starting point the line has
        // to move away from.
        board.MiddleLine = 16; // neutral: mittig

        if (!prepareHarmonyRows) return;
        // Harmonie-Vorbereitung: eine Reihe direkt über und eine direkt unter der
        // Mittellinie, jeweils bis auf eine Lücke gefüllt.
        int topRow = board.MiddleLine, bottomRow = board.MiddleLine + 1;
        // Fills rows MiddleLine and MiddleLine+1 (16 and 17 after the reset above), J cells on top
        // and L cells below. Columns 5 and 6 stay empty in both rows, so closing that two-column
        // gap completes a row on each side.
        for (var x = 0; x < GameBoard.BOARD_WIDTH; x++)
        {
            if (x == 5 || x == 6) continue; // Lücke: hier wird HARMONISIERT
            board.FillObstacleCell(x, topRow, TetrominoType.J);
            board.FillObstacleCell(x, bottomRow, TetrominoType.L);
        }
    }

    /// <summary>
    /// Runs from either button during the choice. The choice card is not closed and the tree is not
    /// unpaused, because StartPhase(1) immediately shows the phase 1 card on the same layer.
    /// </summary>
    private void FinishInputChoice()
    {
        _choosingInput = false;
        if (_altButton != null) _altButton.Visible = false;
        StartPhase(1);
    }

    /// <summary>
    /// Snapshot of the last card for ReShowLastCard. An empty body means no card has been shown
    /// yet.
    /// </summary>
    private string _lastCardHeader = "", _lastCardTitle = "", _lastCardBody = "";
    private string _lastCardButton;
    private int _lastCardDemo;

    /// <summary>
    /// demo 0 shows no animation, 1 the middle-line demo, 2 the harmony demo, 3 the swap demo. A
    /// null buttonText gives the default continue label.
    /// </summary>
    private void ShowTaskCard(string header, string title, string body, string buttonText = null, int demo = 0)
    {
        // Fallback without a card layer: text goes to the HUD strip, and neither the pause nor
        // _awaitingContinue is set, so the game keeps running.
        if (_taskLayer == null)
        {
            // Notfall: Text auf den Merk-Streifen.
            SetHud(title + "\n" + body);
            return;
        }

        // Stored before display, so a re-read reproduces this card exactly.
        _lastCardHeader = header;
        _lastCardTitle = title;
        _lastCardBody = body;
        _lastCardButton = buttonText;
        _lastCardDemo = demo;

        if (_taskPanelGoal != null && GodotObject.IsInstanceValid(_taskPanelGoal))
            _taskPanelGoal.Text = header + "\n" + title;

        _cardHeader.Text = header;
        _cardTitle.Text = title;
        _cardBody.Text = body;
        // Each demo is visible only for its own number and is restarted, so its animation plays
        // from the beginning on every show, including re-reads.
        if (_cardDemo != null)
        {
            _cardDemo.Visible = demo == 1;
            if (demo == 1) _cardDemo.Restart();
        }
        if (_cardDemoHarmony != null)
        {
            _cardDemoHarmony.Visible = demo == 2;
            if (demo == 2) _cardDemoHarmony.Restart();
        }
        if (_cardDemoSwap != null)
        {
            _cardDemoSwap.Visible = demo == 3;
            if (demo == 3) _cardDemoSwap.Restart();
        }
        _continueButton.Text = buttonText ?? Tr("▶️ Fortfahren");

        _taskLayer.Visible = true;
        _awaitingContinue = true;
        GetTree().Paused = true; // ERZWUNGENE PAUSE, bis die Karte bestätigt ist
        // Focus on the continue button lets keyboard or controller confirm the card without a
        // mouse.
        _continueButton.GrabFocus();
    }

    private void OnContinuePressed()
    {
        // During the choice, continue means keyboard. The card stays open for phase 1, as
        // FinishInputChoice explains.
        if (_choosingInput) { _useGamepad = false; FinishInputChoice(); return; }
        _awaitingContinue = false;
        if (_taskLayer != null) _taskLayer.Visible = false;
        // Lifting the pause lets _Process resume phase checks and the AI on the next frame, since
        // _awaitingContinue is already false.
        GetTree().Paused = false;

        // Nach der Abschlusskarte blendet die Checkliste nach 9 Sekunden aus
        if (_phase == 99 && _taskPanel != null && GodotObject.IsInstanceValid(_taskPanel))
        {
            // The timer runs with processAlways, so a later pause cannot stall it. The callback
            // rechecks validity because Cleanup may have freed the panel within those 9 seconds.
            GetTree().CreateTimer(9.0, processAlways: true).Timeout +=
                () =>
                {
                    if (_taskPanel != null && GodotObject.IsInstanceValid(_taskPanel))
                        _taskPanel.Visible = false;
                };
        }
    }

    /// <summary>
    /// Resets per-phase tracking, snapshots the counters, sets the allowed input area, shows the
    /// task card and refreshes the HUD. It is called from FinishInputChoice and from the countdown
    /// in _Process.
    /// </summary>
    private void StartPhase(int phase)
    {
        // Live key label for an action, or "?" when there is no InputManager or no label.
        string K(InputAction a) => _inputManager?.GetKeyLabelFor(a) ?? "?";

        _lastPlayerStones = -1; // Vergleichsanker: Stein-Count der laufenden Phase setzt neu
        _sincePlayerLock = 0;
        _phase = phase;
        var b = _gameManager?.Board;
        // Snapshots taken before any reset. Cases 3 to 5 then zero them through
        // ResetPlayfieldForTask.
        _phaseStartTop = b?.TopPlayedStones ?? 0;
        _phaseStartBottom = b?.BottomPlayedStones ?? 0;
        // Forgetting the AI piece makes the next AiStep choose a fresh target for whatever piece
        // is active.
        _aiCurrentPiece = null;
        _aiTimer = 0;

        // Controller labels are fixed texts; keyboard labels are read live, so rebound keys appear
        // in the card.
        string topKeys = _useGamepad
            ? Tr("• Steuerkreuz ← / → = bewegen\n• LB / LT = drehen\n• Steuerkreuz ↓ = schneller · ↑ = sofort setzen")
            : string.Format(Tr("• {0} / {1} = bewegen\n• {2} / {3} = drehen\n• {4} = schneller · {5} = sofort setzen"),
                K(InputAction.TopMoveLeft), K(InputAction.TopMoveRight),
                K(InputAction.TopRotateLeft), K(InputAction.TopRotateRight),
                K(InputAction.TopSoftDrop), K(InputAction.TopHardDrop));
        string bottomKeys = _useGamepad
            ? Tr("• Aktionstasten links / rechts = bewegen\n• RB / RT = drehen\n• Aktionstaste unten = schneller · oben = sofort setzen")
            : string.Format(Tr("• {0} / {1} = bewegen\n• {2} / {3} = drehen\n• {4} = schneller · {5} = sofort setzen"),
                K(InputAction.BottomMoveLeft), K(InputAction.BottomMoveRight),
                K(InputAction.BottomRotateLeft), K(InputAction.BottomRotateRight),
                K(InputAction.BottomSoftDrop), K(InputAction.BottomHardDrop));
        string bothHalvesLine = _useGamepad
            ? Tr("Steuerkreuz = obere Hälfte · Aktionstasten = untere Hälfte (die Sticks gehen auch)")
            : Tr("deine Tasten aus Aufgabe 1 und 2 — jetzt gleichzeitig");
        string swapKey = _useGamepad ? Tr("L3 oder R3 (Stick eindrücken)") : K(InputAction.SwapPieces);

        switch (phase)
        {
            case 1:
                // The player may only steer the top half, while the AI, with _aiControlsTop false,
                // plays the bottom half.
                _inputManager.ControlledArea = InputManager.AreaRestriction.TopOnly;
                _aiControlsTop = false; // KI spielt unten
                ShowTaskCard(
                    Tr("🎓 AUFGABE 1 von 5"),
                    Tr("Spiele NUR die obere Hälfte"),
                    string.Format(Tr("Oben fallen die Steine ganz klassisch nach unten.\n\n{0}\n\n" +
                    "Die KI übernimmt solange die untere Hälfte für dich.\n\n" +
                    "Deine Aufgabe: Setze {1} Steine oben."), topKeys, StonesPerPhase));
                break;

            case 2:
                // Sides are reversed: the player steers the bottom half and the AI plays the top
                // half.
                _inputManager.ControlledArea = InputManager.AreaRestriction.BottomOnly;
                _aiControlsTop = true;
                ShowTaskCard(
                    Tr("🎓 AUFGABE 2 von 5 — ✔ die erste sitzt!"),
                    Tr("Jetzt die untere Hälfte — hier STEIGEN die Steine!"),
                    string.Format(Tr("Das ist die DuoFall-Besonderheit: Unten ist die Schwerkraft umgedreht — Steine steigen zur Mittellinie hinauf.\n\n" +
                    "{0}\n\n" +
                    "Jetzt spielt die KI oben für dich.\n\n" +
                    "Deine Aufgabe: Setze {1} Steine unten."), bottomKeys, StonesPerPhase));
                break;

            case 3:
                // Both halves are open from here on. Phases 4 and 5 leave this setting unchanged.
                _inputManager.ControlledArea = InputManager.AreaRestriction.Both;
                ResetPlayfieldForTask(prepareHarmonyRows: false);
                // Recorded after the reset, so it is normally 16. CheckPhaseProgress advances once
                // the line differs from it.
                _phase3StartLine = _gameManager.Board?.MiddleLine ?? 16;
                ShowTaskCard(
                    Tr("🎓 AUFGABE 3 von 5 — ✔ stark!"),
                    Tr("Beide Hälften gleichzeitig — und die MITTELLINIE lebt"),
                    string.Format(Tr("Ab jetzt gehören dir BEIDE Seiten ({0}).\n\n" +
                    "Die goldene Mittellinie ist der Boden BEIDER Felder: Oben fallen die Steine zu ihr HINUNTER, unten steigen sie zu ihr HINAUF.\n\n" +
                    "🔮 Wichtig: Die Stein-VORSCHAU gilt für beide Felder zusammen — es gibt EINEN Vorrat, und der nächste Stein geht an die Seite, die zuerst setzt. Wer vorausplant, reserviert sich den passenden Stein!\n\n" +
                    "Setzt du auf einer Seite 3 Steine mehr als auf der anderen, wandert die Linie zur fleißigen Seite — dort wird deine Baufläche KLEINER, drüben größer (die Demo unten zeigt es). Ihre Farbe warnt dich: eisblau = oben drückt, orange = unten drückt.\n\n" +
                    "Deine Aufgabe: Spiele eine Seite bewusst vor und SIEH ZU, wie die Linie wandert."), bothHalvesLine), demo: 1);
                break;

            case 4:
                ResetPlayfieldForTask(prepareHarmonyRows: true);
                // Clears the harmony flag, so a harmonic clear from earlier cannot finish task 4
                // the moment play resumes.
                _gameManager.Board?.ClearHarmonyFlag();
                ShowTaskCard(
                    Tr("🎓 AUFGABE 4 von 5 — ✔ die Linie gehorcht dir!"),
                    Tr("⚖️ HARMONIE: abwechselnd abbauen"),
                    Tr("Jetzt das Herzstück des Punktesystems — die HARMONIE, der größte Bonus im Spiel:\n\n" +
                    "Kläre eine Linie OBEN und innerhalb der nächsten 4 Steine eine UNTEN (oder umgekehrt) — beide Felder arbeiten zusammen, DAS belohnt DuoFall (die Demo unten zeigt den Ablauf).\n\n" +
                    "• Bonuspunkte, die sich bei jeder weiteren Harmonie AUFSUMMIEREN\n" +
                    "• Die Mittellinie schnappt zur Mitte zurück (Platz-Reset!)\n" +
                    "• Und du lädst damit den 🔄 Seiten-Tausch auf\n\n" +
                    "Deine Aufgabe: Schaffe eine Harmonie — wir haben dir oben und unten je eine Reihe mit Lücke vorbereitet: erst die eine stopfen, dann zügig die andere."), demo: 2);
                break;

            case 5:
                // Cleared before the card, so that only a swap made during this task completes it.
                _swapDone = false;
                ResetPlayfieldForTask(prepareHarmonyRows: false);
                ShowTaskCard(
                    Tr("🎓 AUFGABE 5 von 5 — ✔ Harmonie gemeistert!"),
                    Tr("🔄 SEITEN-TAUSCH: dein Joker"),
                    string.Format(Tr("Der Tausch wirft den oberen und unteren aktiven Stein in einem Schlag um — passt ein Stein oben nicht, passt er vielleicht unten perfekt (die Demo unten zeigt es).\n\n" +
                    "• Auslösen: {0}\n" +
                    "• Kostet eine Ladung: Linien-Clears und Harmonien laden auf (max. 3)\n" +
                    "• Höchstens einmal pro Stein\n\n" +
                    "Deine Aufgabe: Löse einen Seiten-Tausch aus (deine Harmonie hat dir gerade eine Ladung geschenkt)."), swapKey), demo: 3);
                break;

            case 6:
                // Stores 99 rather than 6. The AI and the phase checks stay off, and UpdateHud
                // shows the free-play line.
                _phase = 99;
                // Restores the full HUD while this node keeps running until the game ends or
                // returns to the menu.
                MinimalHudActive = false;
                // Im Tutorial gelernte Mechaniken gelten als entdeckt
                DiscoveryManager.MarkSeen(this, "linie");
                // Marks the three mechanics taught here as seen, so their first-time discovery
                // cards are not shown again.
                DiscoveryManager.MarkSeen(this, "harmonie");
                DiscoveryManager.MarkSeen(this, "tausch");
                ShowTaskCard(
                    Tr("🎉 TUTORIAL GESCHAFFT!"),
                    Tr("Du kannst jetzt frei weiterspielen"),
                    Tr("Dieser Lauf läuft jetzt ganz normal weiter — der PERFEKTE Moment, beide Seiten zum ersten Mal frei und gleichzeitig zu spielen. Ohne Druck: Hier zählt nichts für Bestenlisten.\n\n" +
                    "✨ NOCH MEHR ZU ENTDECKEN: DuoFall hat weitere Techniken mit eigenen Namen — die 🌬️ Stille, der 🤝 Gleichklang, die 🪞 Resonanz, das ⛏️ Druckgold … Sie stellen sich dir SELBST vor: Schaffst du eine zum ersten Mal, erklärt eine kurze Entdeckt-Karte, was gerade passiert ist.\n\n" +
                    "💠 DUO-WERT (0–1000): Deine DuoFall-Meisterschaft aus vier Disziplinen — Balance halten, Harmonien ketten, Punkte pro Stein, sauber abbauen. Er steht nach jedem Spiel im Ergebnis und als Schnitt im Hauptmenü. Später vergleicht er dich weltweit.\n\n" +
                    "🌍 COMMUNITY-ZIEL: JEDE Linie, die du ab jetzt klärst, zählt zum weltweiten Gemeinschaftsziel — erreicht ihr es zusammen, wird für ALLE neuer Inhalt freigeschaltet (Fortschritt links oben im Hauptmenü, abstimmen inklusive).\n\n" +
                    "📖 Alles Weitere — Punkte, Boni, Takt — steht in der ANLEITUNG im Hauptmenü. Viel Spaß — die Community zählt auf dich!"),
                    Tr("🎉 Los geht's!"),
                    demo: 0);
                // The final card gets a second button that flags the manual for later opening.
                if (_altButton != null)
                {
                    _altButton.Text = Tr("📖 Anleitung vormerken");
                    _altButton.Visible = true;
                    _altAction = () =>
                    {
                        // Sets the menu flag, then closes the card through the normal continue
                        // path (unpause, 9-second checklist timer in phase 99), and finally
                        // overwrites the strip with the hint.
                        MainMenu.PendingOpenManual = true;
                        OnContinuePressed();
                        SetHud(Tr("📖 Die Anleitung öffnet sich automatisch, sobald du ins Hauptmenü zurückkehrst (ESC → Hauptmenü)."));
                    };
                }
                break;
        }

        UpdateHud();
        GD.Print($"🎓 Tutorial: Phase {phase} gestartet (Top={_phaseStartTop}, Bottom={_phaseStartBottom})");
    }

    private void SetHud(string text)
    {
        // The label may already be freed or never built, so the text is only written when it is
        // valid.
        if (_hudLabel != null && GodotObject.IsInstanceValid(_hudLabel))
            _hudLabel.Text = text;
        // Mauszeiger im Tutorial immer sichtbar (Karten-Buttons).
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    /// <summary>
    /// Called every playing frame and after each StartPhase. It rewrites the strip for the current
    /// phase, with no text for phases without a case.
    /// </summary>
    private void UpdateHud()
    {
        string Kh(InputAction a) => _inputManager?.GetKeyLabelFor(a) ?? "?";
        var b = _gameManager?.Board;
        if (b == null) return;

        string keyTop = _useGamepad
            ? Tr("(Steuerkreuz · LB drehen · ↑ setzen)")
            : string.Format(Tr("({0}/{1} bewegen · {2}/{3} drehen · {4} setzen)"),
                Kh(InputAction.TopMoveLeft), Kh(InputAction.TopMoveRight),
                Kh(InputAction.TopRotateLeft), Kh(InputAction.TopRotateRight),
                Kh(InputAction.TopHardDrop));
        string keyBottom = _useGamepad
            ? Tr("(Aktionstasten · RB drehen · oben setzen)")
            : string.Format(Tr("({0}/{1} bewegen · {2}/{3} drehen · {4} setzen)"),
                Kh(InputAction.BottomMoveLeft), Kh(InputAction.BottomMoveRight),
                Kh(InputAction.BottomRotateLeft), Kh(InputAction.BottomRotateRight),
                Kh(InputAction.BottomHardDrop));
        string keySwap = _useGamepad ? "L3/R3" : Kh(InputAction.SwapPieces);

        switch (_phase)
        {
            case 1:
                {
                // Example: top counter 7, snapshot 3 gives "4 of 5". Min caps the display at 5 so
                // it never overshoots.
                int done = Mathf.Min(b.TopPlayedStones - _phaseStartTop, 5);
                SetHud(string.Format(Tr("🎯 Aufgabe 1/5: Setze Steine OBEN — {0} von {1} ✔  {2}"), done, 5, keyTop));
                break;
            }
            case 2:
                {
                int done = Mathf.Min(b.BottomPlayedStones - _phaseStartBottom, 5);
                SetHud(string.Format(Tr("🎯 Aufgabe 2/5: Setze Steine UNTEN (sie steigen!) — {0} von {1} ✔  {2}"), done, 5, keyBottom));
                break;
            }
            case 3:
                SetHud(Tr("🎯 Aufgabe 3/5: Bring die MITTELLINIE zum Wandern — spiele eine Seite 3 Steine vor"));
                break;
            case 4:
                SetHud(Tr("🎯 Aufgabe 4/5: HARMONIE — kläre oben und innerhalb von 4 Steinen unten (oder umgekehrt)"));
                break;
            case 5:
                SetHud(string.Format(Tr("🎯 Aufgabe 5/5: Löse einen SEITEN-TAUSCH aus — Taste {0}"), keySwap));
                break;
            // 99 is the value StartPhase(6) leaves behind once the tutorial is over.
            case 99:
                SetHud(Tr("🌍 Freies Spiel — jede Linie zählt jetzt fürs weltweite Community-Ziel!"));
                break;
        }
    }

    // ---------------------------------------------------------------------
    // TAKT
    // ---------------------------------------------------------------------

    public override void _Process(double delta)
    {
        // --- Aufräumen, wenn das Spiel endet / das Szenario verschwindet ---
        if (_gameManager == null || !GodotObject.IsInstanceValid(_gameManager))
        {
            // The GameManager is gone, so the tutorial tears itself down.
            Cleanup();
            return;
        }
        // A finished game or a return to the menu also ends the tutorial. Cleanup then unpauses
        // the tree and reopens both input areas.
        if (_gameManager.CurrentState == GameState.GameEnded || _gameManager.CurrentState == GameState.Menu)
        {
            Cleanup();
            return;
        }

        // --- Karte offen? KI pausiert, auf Klick warten. ---
        if (_awaitingContinue)
            return;

        // Any state other than Playing freezes countdown, checks and AI until play resumes.
        if (_gameManager.CurrentState != GameState.Playing)
            return;

        // --- Feierklausel zwischen zwei Phasen ---
        if (_pendingPhase != 0)
        {
            // The countdown only uses frames that pass the checks above, so time spent in menus or
            // on cards does not count.
            _pendingTimer -= (float)delta;            if (_pendingTimer <= 0)
            {
                int p = _pendingPhase;
                // Cleared before StartPhase, so SchedulePhase accepts the next phase again.
                _pendingPhase = 0;
                StartPhase(p);
            }
            // Returns here, so phase checks and the AI are skipped during the celebration and the
            // strip keeps its celebration text.
            return;
        }

        // HUD first, then progress. A SchedulePhase call in the check overwrites the strip with
        // its celebration text in the same frame.
        UpdateHud();
        CheckPhaseProgress();

        // --- KI-Helfer ---
        if (_phase == 1 || _phase == 2)
        {
            // The helper plays only in tasks 1 and 2, on the half the player does not control.
            var board = _gameManager.Board;
            // myCount is the player's own counter: top in phase 1, bottom in phase 2.
            int myCount = board == null ? 0 : (_phase == 1 ? board.TopPlayedStones : board.BottomPlayedStones);
            _sincePlayerLock += (float)delta;
            // A rise since the last frame means the player locked a stone. Example: EMA 3.5 and a
            // 2 s pause give 3.5 + (2 - 3.5) × 0.35 = 2.975.
            if (_lastPlayerStones >= 0 && myCount > _lastPlayerStones)
            {
                // Spieler hat einen Stein gelockt: Pause messen, KI-Tempo nachführen
                _playerLockEma = Mathf.Lerp(_playerLockEma, Mathf.Clamp(_sincePlayerLock, 0.8f, 12f), 0.35f);
                _sincePlayerLock = 0;
                // Interval is the estimate divided by 6, clamped to 0.30–1.4 s. Example: 2.975 / 6
                // ≈ 0.50 s between AI actions; a very slow player at 12 s is capped at 1.4 s.
                _aiStepInterval = Mathf.Clamp(_playerLockEma / 6f, 0.30f, 1.4f);
            }
            // Updated every frame, so each counter rise is measured only once.
            _lastPlayerStones = myCount;

            _aiTimer += (float)delta;
            // At most one AI action per interval; the timer restarts at zero rather than carrying
            // the remainder.
            if (_aiTimer >= _aiStepInterval)
            {
                _aiTimer = 0;
                AiStep();
            }
        }
    }

    /// <summary>Steine, die in dieser Aufgabe insgesamt gesetzt wurden (beide Seiten).</summary>
    private int StonesThisPhase()
    {
        // Sums both sides minus both snapshots. In phases 3 to 5 the snapshots are 0 after the
        // board reset, so this counts every stone since that reset.
        var b = _gameManager.Board;
        if (b == null) return 0;
        return (b.TopPlayedStones + b.BottomPlayedStones) - (_phaseStartTop + _phaseStartBottom);
    }

    /// <summary>Plant den Phasenwechsel mit kurzer Feierklausel.</summary>
    private void SchedulePhase(int phase, float seconds = -1f, string hudText = null)
    {
        // Only one phase can be pending; further requests are ignored until it has started.
        if (_pendingPhase != 0) return;
        _pendingPhase = phase;
        // Any non-positive value falls back to the 1.5 s celebration.
        _pendingTimer = seconds > 0f ? seconds : CelebrationSeconds;
        // This text stays visible for the whole countdown, because _Process skips UpdateHud while
        // a phase is pending.
        SetHud(hudText ?? Tr("✅ Geschafft!"));
    }

    private void CheckPhaseProgress()
    {
        var b = _gameManager.Board;
        if (b == null) return;
        switch (_phase)
        {
            case 1:
                // Task 1 counts only top stones; bottom stones placed by the AI do not count.
                if (b.TopPlayedStones - _phaseStartTop >= StonesPerPhase)
                    SchedulePhase(2);
                break;
            case 2:
                // Task 2 counts only bottom stones, mirroring task 1.
                if (b.BottomPlayedStones - _phaseStartBottom >= StonesPerPhase)
                    SchedulePhase(3);
                break;
            case 3:
                // Weiter, sobald die Mittellinie gewandert ist; Fallback nach FallbackStones
                if ((_phase3StartLine >= 0 && b.MiddleLine != _phase3StartLine)
                    || StonesThisPhase() >= FallbackStones)
                    SchedulePhase(4);
                // Either condition is enough: the middle line has moved from the recorded 16, or
                // 10 stones have been placed.
                break;
            case 4:
                // Weiter nach einer Harmonie; Fallback nach FallbackStones
                if (b.LastClearWasHarmonic || StonesThisPhase() >= FallbackStones)
                    SchedulePhase(5);
                break;
            case 5:
                // A swap advances after a longer 4 s pause with an explanation; otherwise the
                // 10-stone fallback advances with the default text.
                if (_swapDone)
                    SchedulePhase(6, 4.0f, Tr("✅ TAUSCH! Sieh hin: Oben und unten haben ihre aktiven Steine getauscht."));
                else if (StonesThisPhase() >= FallbackStones)
                    SchedulePhase(6); // Fallback
                break;
        }
    }

    // ---------------------------------------------------------------------
    // KI-HELFER
    // ---------------------------------------------------------------------

    /// <summary>
    /// Eine KI-Aktion pro Takt: erst drehen bis zur Zielrotation, dann in die
    /// Zielspalte bewegen, dann setzen.
    /// </summary>
    private void AiStep()
    {
        // The active piece on the AI's half. Without one (between pieces), this tick does nothing.
        var piece = _aiControlsTop ? _gameManager.TopTetromino : _gameManager.BottomTetromino;
        if (piece == null) return;

        // A new piece reference triggers the target search, and this tick is spent on it; movement
        // starts on the next tick.
        if (piece != _aiCurrentPiece)
        {
            _aiCurrentPiece = piece;
            ChooseAiTarget(piece);
            return;
        }

        // 1) Rotation
        if (piece.Rotation != _aiTargetRotation)
        {
            // Turns one step per tick in the same direction until the rotation equals the target.
            // Position is only changed after that.
            if (_aiControlsTop) _gameManager.RotateTopTetromino(true);
            else _gameManager.RotateBottomTetromino(true);
            return;
        }

        // 2) Horizontal zur Zielspalte
        int dx = _aiTargetColumn - piece.Position.X;
        if (dx != 0)
        {
            var dir = dx > 0 ? Vector2I.Right : Vector2I.Left;
            // One column per tick. If the move is blocked, the code falls through and drops the
            // piece in this same tick.
            bool moved = _aiControlsTop ? _gameManager.MoveTopTetromino(dir) : _gameManager.MoveBottomTetromino(dir);
            if (moved) return;
        }

        // 3) Setzen (sofort — oben wie unten)
        if (_aiControlsTop) _gameManager.HardDropTop();
        else _gameManager.HardDropBottom();
    }

    /// <summary>
    /// Wählt eine Ziel-(Spalte, Rotation) per Simulation: jede Rotation und Spalte
    /// wird bis zum Aufsetzen fallen gelassen; tiefe Landung und Nähe zur Mitte gewinnen.
    /// </summary>
    private void ChooseAiTarget(Tetromino piece)
    {
        // Without a board, the current column and rotation become the target, so AiStep drops the
        // piece without moving it.
        var board = _gameManager.Board;
        if (board == null)
        {
            _aiTargetColumn = piece.Position.X;
            _aiTargetRotation = piece.Rotation;
            return;
        }

        // Starting at int.MinValue means the first valid placement always wins. If none is valid,
        // the current column and rotation remain.
        int bestScore = int.MinValue;
        int bestCol = piece.Position.X;
        int bestRot = piece.Rotation;
        // Top pieces fall downward and bottom pieces rise upward, both toward the middle line.
        var dir = _aiControlsTop ? Vector2I.Down : Vector2I.Up;

        for (int rot = 0; rot < 4; rot++)
        {
            // Tests columns -2 through 14 so shapes with offsets can reach the edges; invalid ones
            // are skipped.
            for (int col = -2; col < 15; col++)
            {
                // Works on piece.Clone() rather than on piece, setting rotation, shape and
                // position on the copy only.
                var test = piece.Clone();
                test.Rotation = rot;
                test.UpdateShape();
                // Each candidate starts at the piece's current height, so depth counts the cells
                // it can still travel from there.
                test.Position = new Vector2I(col, piece.Position.Y);

                bool valid = _aiControlsTop ? board.CanPlaceInTopArea(test, test.Position)
                                            : board.CanPlaceInBottomArea(test, test.Position);
                if (!valid) continue;

                // Fall-Tiefe
                int depth = 0;
                // Steps the clone toward the middle until the next cell is blocked. depth counts
                // the successful steps.
                while (true)
                {
                    var next = test.Position + dir;
                    bool ok = _aiControlsTop ? board.CanPlaceInTopArea(test, next) : board.CanPlaceInBottomArea(test, next);
                    if (!ok) break;
                    test.Position = next;
                    depth++;
                }
                // A resting position that passes the movement test but fails the stricter
                // placement test is discarded.
                if (_aiControlsTop
                        ? !board.CanActuallyPlaceInTopArea(test, test.Position)
                        : !board.CanActuallyPlaceInBottomArea(test, test.Position))
                    continue;

                // Ten points per cell of travel minus the distance to column 6. Example: depth 12
                // at column 4 scores 118, depth 12 at column 6 scores 120, so deeper landings
                // dominate and the centre breaks near-ties.
                int score = depth * 10 - Mathf.Abs(col - 6);

                // Strictly greater, so on equal scores the first candidate found wins: lowest
                // rotation, then lowest column.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestCol = col;
                    bestRot = rot;
                }
            }
        }

        _aiTargetColumn = bestCol;
        _aiTargetRotation = bestRot;
    }

    // ---------------------------------------------------------------------
    // AUFRÄUMEN
    // ---------------------------------------------------------------------

    private void Cleanup()
    {
        // Lifts any card pause so the game does not stay frozen once the tutorial is gone.
        if (IsInsideTree() && GetTree().Paused) GetTree().Paused = false;
        MinimalHudActive = false;
        // Unsubscribes only while the GameManager is still valid.
        if (_gameManager != null && GodotObject.IsInstanceValid(_gameManager))
            _gameManager.PiecesSwapped -= OnPiecesSwapped;

        // Reopens both halves whatever phase the tutorial was in.
        if (_inputManager != null && GodotObject.IsInstanceValid(_inputManager))
            _inputManager.ControlledArea = InputManager.AreaRestriction.Both;

        // The HUD strip sits inside the checklist panel. Each node is freed only if still valid,
        // and the fields are nulled so later SetHud calls do nothing.
        if (_hudLabel != null && GodotObject.IsInstanceValid(_hudLabel))
            _hudLabel.QueueFree();
        _hudLabel = null;

        if (_taskPanel != null && GodotObject.IsInstanceValid(_taskPanel))
            _taskPanel.QueueFree();
        _taskPanel = null;

        if (_taskLayer != null && GodotObject.IsInstanceValid(_taskLayer))
            _taskLayer.QueueFree();
        _taskLayer = null;

        // Finally removes this node; _Process does not run again after the queued free takes
        // effect.
        QueueFree();
    }
}
