/*
 * Runs one match of two active pieces on a shared GameBoard: the top piece falls down and the
 * bottom piece rises up. StartGame resets every run counter, builds the board, chooses the seed,
 * assists and start Takt, spawns both pieces and, on the main instance only, starts recording.
 * After that, _Process advances the game clock, the Takt clock, the sprint limit and gravity for
 * both sides on each frame while the state is Playing. Menus set static fields before StartGame,
 * and StartGame reads them then. Only the node named "GameManager" records, plays music and
 * becomes Instance; puppet and playback instances take their clock and moves from outside.
 */
using Godot;
using DuoBlock2.Scripts;
using System;
using System.Collections.Generic;

/// <summary>
/// Führt eine Partie: zwei aktive Steine (oben fällt nach unten, unten steigt nach oben) auf
/// einem gemeinsamen <see cref="GameBoard"/>, Spieluhr und Takt, Punkte, Tausch-Ladungen,
/// Aufnahme über <see cref="ReplayRecorderV2"/> und die Haken für Wiedergabe/Verifikation.
/// Main legt die Einzelspieler-Instanz als /root/Main/GameManager an; Split-Screen, Hot Seat
/// und das Live-Gegnerfeld erzeugen weitere.
/// </summary>
public partial class GameManager : Node
{
    /// <summary>Spielmodi unter dem Namen GameManager.GameMode (MainMenu); Werte = globales GameMode.</summary>
    public enum GameMode
    {
        /// <summary>
        /// Each member takes its value from the global GameMode, so casting between the two enums
        /// keeps the mode.
        /// </summary>
        Marathon = global::GameMode.Marathon,
        Sprint = global::GameMode.Sprint,
        PointTarget = global::GameMode.PointTarget,
        Challenge = global::GameMode.Challenge,
        DirectFight1 = global::GameMode.DirectFight1,
        DirectFight2 = global::GameMode.DirectFight2,
        DailyChallenge = global::GameMode.DailyChallenge,
        TimeAttack = global::GameMode.TimeAttack,
        Zen = global::GameMode.Zen
    }

    [Signal] public delegate void ScoreChangedEventHandler(int score);
    [Signal] public delegate void LinesChangedEventHandler(int lines);
    [Signal] public delegate void LevelChangedEventHandler(int level);
    /// <summary>
    /// clearedLines carries the row indices of one clear, and lineCount is the number of rows in
    /// it.
    /// </summary>
    [Signal] public delegate void LineClearedSignalEventHandler(int lineCount, int score, int[] clearedLines);
    [Signal] public delegate void TetrominoPlacedSignalEventHandler(Tetromino tetromino, bool isTopArea);
    [Signal] public delegate void PiecesSwappedEventHandler(Vector2I topPos, Vector2I bottomPos, int topType, int bottomType);
    [Signal] public delegate void SwapFailedEventHandler(string reason);
    [Signal] public delegate void GleichklangBonusEventHandler(int amount);
    [Signal] public delegate void ZenOverflowEventHandler(int side);
    [Signal] public delegate void PieceSpawnedEventHandler();
    [Signal] public delegate void GameEndedEventHandler();

    // ---------------------------------------------------------------------
    // Statische Start-Einstellungen (von Menüs vor StartGame gesetzt)
    // ---------------------------------------------------------------------
    /// <summary>Die Einzelspieler-Instanz (Name "GameManager").</summary>
    public static GameManager Instance { get; private set; }
    /// <summary>
    /// StartGame uses this only under Challenge rules or in Marathon, and raises it to at least 1.
    /// </summary>
    public static int GlobalStartLevel = 1;
    public static LevelLayoutType GlobalLevelLayout = LevelLayoutType.Classic;
    public static bool GlobalRebalanceOnClear = true;
    /// <summary>
    /// PickSeed returns this for Challenge, for any online match and for ghost runs.
    /// ApplyMultiplayerData overwrites it.
    /// </summary>
    public static int GlobalChallengeSeed = 0;
    /// <summary>0 = keiner, sonst 1..20.</summary>
    public static int GlobalChallengeStartTakt = 0;
    /// <summary>0 = kein Ziel; das Ziel muss übertroffen werden.</summary>
    public static int GlobalChallengeTargetScore = 0;
    /// <summary>
    /// StartGame copies this into _allowSwap in every mode, not just Challenge. The other two flags
    /// below apply only under Challenge rules or playback.
    /// </summary>
    public static bool GlobalChallengeRotation = true;
    public static bool GlobalChallengeSeparateQueues = false;
    public static bool GlobalChallengeSpecialForms = false;
    /// <summary>Versus-Angriff: 0 aus, 1 Lücken, 2 Müllreihen, 3 beides.</summary>
    public static int GlobalVersusAttackMode = 3;
    public static float SprintGlobalTimeLimit = 120f;
    /// <summary>
    /// Read once: StartGame copies it into TutorialRunActive and clears it, so it affects a single
    /// run.
    /// </summary>
    public static bool PendingTutorialRun = false;
    public static string PendingLeagueUp = "";
    /// <summary>Wiedereinstieg: eigene Züge vom Server, die beim Start nachgespielt werden.</summary>
    public static List<string> PendingRestoreLines = null;
    public static int PendingRestoreTotal = 0;

    /// <summary>
    /// Returning to the menu clears the live match, room and tournament codes. The online duel code
    /// is not cleared there. InOnlineMatch treats any non-empty code among these four as an online
    /// match.
    /// </summary>
    public static string ActiveLiveMatchCode = "";
    public static string LiveOpponentName = "";
    public static bool LiveOpponentLeft = false;
    public static long LiveLaunchMs = 0;
    public static int LiveStepMs = 0;
    public static string ActiveRoomCode = "";
    public static float ActiveRoomTimeLimitMin = 0f;
    public static string ActiveTournamentCode = "";
    public static int ActiveTournamentTimeLimitMin = 0;
    public static string ActiveOnlineDuelCode = "";
    public static int ActiveOnlineDuelStake = 0;
    public static string ActiveGhostReplayText = "";
    public static string ActiveGhostName = "";

    /// <summary>Öffentlicher Spielername; leer = noch keiner gesetzt (anonym).</summary>
    public static string PublicPlayerName()
    {
        // The name is trimmed, and the default "Player" counts as no name. For example, "  Player
        // " returns "", while " Anna " returns "Anna".
        string name = Settings.Instance?.PlayerName ?? "";
        name = name.StripEdges();
        return name == "Player" ? "" : name;
    }

    // ---------------------------------------------------------------------
    // Zustand der Partie
    // ---------------------------------------------------------------------
    public GameBoard Board { get; private set; }
    private GameState _state = GameState.Menu;
    public GameState CurrentState
    {
        get => _state;
        set
        {
            // Partie ohne Ende verlassen → Aufnahme verwerfen
            if (value == GameState.Menu && _state != GameState.GameEnded && _recording) ReplayRecorderV2.Abort();
            // Zurück ins Menü: Live-Match, Raum und Turnier sind für diesen Spieler vorbei, der nächste Lauf ist solo
            if (value == GameState.Menu && !IsPuppet) ActiveLiveMatchCode = ActiveRoomCode = ActiveTournamentCode = "";
            // The state is assigned only after the checks above, because they compare against the
            // previous state. GameEnded leaves the input context as it is.
            _state = value;
            // Tasten folgen dem Lauf: Spielen → InGame, Pause → Paused, Menü → MainMenu (das Live-Gegnerfeld nicht)
            if (!IsPuppet && value != GameState.GameEnded)
                InputContextManager.Instance?.SetContext(value == GameState.Playing ? InputContext.InGame : value == GameState.Paused ? InputContext.Paused : InputContext.MainMenu);
        }
    }
    public global::GameMode CurrentMode { get; private set; } = global::GameMode.Marathon;
    public int Score { get; private set; }
    public int Lines { get; private set; }
    /// <summary>Level = Takt.</summary>
    public int Level { get; private set; } = 1;
    /// <summary>Spieluhr in Sekunden.</summary>
    public float GameTime { get; private set; }
    public Tetromino TopTetromino { get; private set; }
    public Tetromino BottomTetromino { get; private set; }
    public EnhancementManager EnhancementManager { get; private set; }
    /// <summary>
    /// StartGame copies this into Board.MiddleLine and writes it into the recording header, so it
    /// must be set before the start.
    /// </summary>
    public int MiddleLineStart { get; set; } = 16;
    public int CurrentRunSeed { get; private set; }
    public int StartTaktThisRun { get; private set; } = 1;
    public bool IsAtMaxSpeed => Level >= MaxSpeedTakt;
    public int SwapCharges { get; private set; }
    /// <summary>0 = noch keine Eingabe, 1 = oben, 2 = unten.</summary>
    public int LastInputSide { get; private set; }

    public bool IsSprintMode { get; private set; }
    public float SprintTimeLimit { get; private set; }
    public float SprintTimeRemaining { get; private set; }
    public DailyObjective CurrentDailyObjective { get; private set; }

    public bool IsReplayPlayback { get; private set; }
    public bool IsPuppet { get; set; }
    public bool MuteOwnSfx { get; set; }
    public bool TutorialRunActive { get; private set; }
    public bool CalmStartWasAuto { get; private set; }
    public bool MiddleLineLockWasAuto { get; private set; }
    /// <summary>
    /// StartGame writes this flag into the recording header, which is how a run played with assists
    /// can be identified.
    /// </summary>
    public bool AnyAssistActive => _calmStart || (Board?.ShiftsLocked ?? false);
    public string LastReplayError { get; private set; } = "";
    public string LastReplayPath { get; private set; } = "";

    /// <summary>
    /// _lastLockTime is reset to 0 at the start, so Stille is first ready 4 s into the run. After
    /// that it is ready 4 s after each lock.
    /// </summary>
    public bool StilleReady => CurrentState == GameState.Playing && GameTime - _lastLockTime >= StilleSeconds;
    public bool LastClearHadStille { get; private set; }
    public bool LastClearWasDrehmoment { get; private set; }
    public int SinglesThisRun { get; private set; }
    public int DoublesThisRun { get; private set; }
    public int TriplesThisRun { get; private set; }
    public int CurrentCombo { get; private set; }
    public int MaxComboThisRun { get; private set; }
    public int LastDuoWert { get; private set; }

    public bool DeferCommunityLines { get; set; }
    public int DeferredCommunityLines { get; private set; }
    public void ResetDeferredCommunityLines() => DeferredCommunityLines = 0;

    // Für Tagesziel & Auswertung
    internal int DuoClearsThisRun { get; private set; }
    internal int TopLinesThisRun { get; private set; }
    internal int BottomLinesThisRun { get; private set; }
    internal int PiecesPlacedThisRun { get; private set; }
    internal bool SwapUsedThisRun { get; private set; }

    // Regeln (Hilfe-Texte): Takt alle 12 Linien oder 90 s, die Uhr hebt höchstens bis Takt 7,
    // ab Takt 21 steht das Tempo; Stille nach 4 s, Gleichklang binnen 1,5 s; max. 3 Ladungen.
    private const int LinesPerTakt = 12;
    private const float SecondsPerTakt = 90f;
    private const int ClockTaktCap = 7;
    private const int MaxSpeedTakt = 21;
    private const float StilleSeconds = 4f;
    private const float GleichklangSeconds = 1.5f;
    private const int MaxSwapCharges = 3;
    /// <summary>
    /// Both pieces spawn in column 5. Their rows come from the board's spawn constants.
    /// </summary>
    private static readonly Vector2I TopSpawn = new Vector2I(5, GameBoard.TOP_SPAWN_START);
    private static readonly Vector2I BottomSpawn = new Vector2I(5, GameBoard.BOTTOM_SPAWN_START);

    private InputManager _inputManager;
    private bool _recording;
    private ulong _recordStartTicks;
    private int? _presetSeed;
    private bool _calmStart;
    private bool _allowSwap = true;
    private bool _separateQueues;
    private bool _specialForms;
    /// <summary>
    /// Seconds of gravity collected per side since the last step. _Process spends them in whole
    /// fall intervals.
    /// </summary>
    private float _fallTop, _fallBottom;
    private bool _lastRotateTop, _lastRotateBottom;
    private bool _swappedThisPiece;
    private int _round;
    private float _lastLockTime;
    private int _lastLockSide;
    private (bool slow, bool pair)? _replayTiming;
    private int _linesSinceTakt;
    /// <summary>
    /// _clockMs is the last clock time already counted. _sinceTaktMs is the time gathered toward
    /// the next clock-driven Takt raise.
    /// </summary>
    private long _clockMs, _sinceTaktMs;
    private float _maxSpeedRun, _maxSpeedBest;
    // Duo-Wert-Zutaten
    private float _balanceSum;
    private int _clearsThisRun, _harmonicClears, _maxHarmonieStreak, _keystoneClears, _drehmomentClears;
    private int _topScore, _bottomScore;

    public GameManager()
    {
        // Archivierte Erweiterungen: registriert, aber aus, bis Enable* sie einschaltet
        EnhancementManager = new EnhancementManager();
        EnhancementManager.RegisterSystem(new BankBlockSystem());
        EnhancementManager.RegisterSystem(new AgingSystem());
        EnhancementManager.RegisterSystem(new ElementalSystem());
        EnhancementManager.RegisterSystem(new FusionBlockSystem());
        EnhancementManager.RegisterSystem(new LineResonanceSystem());
        EnhancementManager.RegisterSystem(new ZigguratSystem());
    }

    /// <summary>
    /// Every instance joins the group, but only the one named "GameManager" becomes Instance.
    /// _ExitTree clears Instance only if it still points to this node.
    /// </summary>
    public override void _EnterTree()
    {
        AddToGroup("game_manager");
        if (Name == "GameManager") Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Main verbindet Eingabe und Spiel gegenseitig.</summary>
    public void SetInputManager(InputManager inputManager)
    {
        _inputManager = inputManager;
    }

    /// <summary>Fester Seed für die nächsten Starts (Split-Screen: alle bekommen dieselben Steine).</summary>
    public void SetRandomSeed(int seed)
    {
        // The preset seed stays in effect for all later starts and beats every mode in PickSeed,
        // including Daily. An explicit seed passed to StartGame still wins over it.
        _presetSeed = seed;
    }

    // ---------------------------------------------------------------------
    // Start / Pause / Ende
    // ---------------------------------------------------------------------

    /// <summary>
    /// Startet einen Lauf. <paramref name="seed"/> null = Seed aus Modus bzw. Statics;
    /// <paramref name="rules"/> &gt; 0 = Regelstufe einer Aufnahme (Wiedergabe/Puppet).
    /// </summary>
    public void StartGame(global::GameMode mode, int? seed = null, int rules = 0)
    {
        // A rules level above zero marks playback. Such a run takes its clock and moves from the
        // recording instead of from the frame loop.
        IsReplayPlayback = rules > 0;
        TutorialRunActive = PendingTutorialRun;
        PendingTutorialRun = false;
        CurrentMode = mode;
        bool main = Name == "GameManager";
        _recording = main && !IsReplayPlayback && !IsPuppet;
        // A main run that does not record aborts any recording still active from before, so no old
        // recording collects ops from this run.
        if (!_recording && main && ReplayRecorderV2.IsActive) ReplayRecorderV2.Abort();
        // Playback always uses the Challenge-style settings from the statics: separate queues,
        // special forms, layout and start Takt.
        bool challengeRules = IsReplayPlayback || mode == global::GameMode.Challenge;

        CurrentRunSeed = seed ?? PickSeed(mode);
        _allowSwap = GlobalChallengeRotation;
        _separateQueues = challengeRules && GlobalChallengeSeparateQueues;
        _specialForms = challengeRules && GlobalChallengeSpecialForms;
        // Every mode other than Marathon, Challenge or playback gets the Classic layout, whatever
        // the menu chose.
        LevelLayoutType layout = (challengeRules || mode == global::GameMode.Marathon) ? GlobalLevelLayout : LevelLayoutType.Classic;

        // Werte zurücksetzen
        Score = 0; Lines = 0; GameTime = 0f;
        SwapCharges = 0; LastInputSide = 0;
        SinglesThisRun = DoublesThisRun = TriplesThisRun = 0;
        CurrentCombo = MaxComboThisRun = 0;
        DuoClearsThisRun = TopLinesThisRun = BottomLinesThisRun = PiecesPlacedThisRun = 0;
        SwapUsedThisRun = false;
        LastDuoWert = 0; LastReplayError = ""; LastReplayPath = "";
        LastClearHadStille = LastClearWasDrehmoment = false;
        _fallTop = _fallBottom = 0f;
        _lastRotateTop = _lastRotateBottom = false;
        _swappedThisPiece = false; _round = 0;
        _lastLockTime = 0f; _lastLockSide = 0; _replayTiming = null;
        _linesSinceTakt = 0; _clockMs = 0; _sinceTaktMs = 0;
        _maxSpeedRun = _maxSpeedBest = 0f;
        _balanceSum = 0f;
        _clearsThisRun = _harmonicClears = _maxHarmonieStreak = _keystoneClears = _drehmomentClears = 0;
        _topScore = _bottomScore = 0;
        EnhancementManager.Reset();
        _inputManager?.ClearAllInputStates();

        // Brett aufbauen
        Board = new GameBoard();
        // Live runs use rules level 10. Playback and puppets take the level stored in the
        // recording.
        Board.ActiveRules = rules > 0 ? rules : 10;
        Board.RebalanceOnClear = GlobalRebalanceOnClear;
        Board.ResetStoneCounters();
        Board.MiddleLine = MiddleLineStart;
        Board.OnMiddleLineShift = OnBoardMiddleLineShift;
        // The layout draws from a Random seeded with the run seed, so the same seed produces the
        // same starting layout.
        LevelLayouts.Apply(Board, layout, new System.Random(CurrentRunSeed));

        // Assists (nur Marathon): verankerte Linie und ruhiger Start, bei "Neu dabei" automatisch
        bool marathonAssist = mode == global::GameMode.Marathon && !IsReplayPlayback && main;
        // A player counts as a newcomer at experience level 0 with fewer than 3 games. Without
        // Settings the level reads as -1, so the player is never treated as a newcomer.
        bool newcomer = marathonAssist && (Settings.Instance?.ExperienceLevel ?? -1) == 0 && GamesPlayed() < 3;
        bool wanders = Settings.Instance?.MiddleLineWanders ?? true;
        bool calmSetting = Settings.Instance?.CalmStartEnabled ?? false;
        // Die Tutorial-Aufgabe 3 braucht eine wandernde Linie: dort verankert "Neu dabei" sie nicht.
        bool autoAnchor = newcomer && !TutorialRunActive;
        MiddleLineLockWasAuto = autoAnchor && wanders;
        CalmStartWasAuto = newcomer && !calmSetting;
        // For example, if the line wanders, the player is a newcomer and no tutorial is running,
        // the line is locked and MiddleLineLockWasAuto is true. If wandering is off in Settings,
        // the line is locked and the flag stays false.
        Board.ShiftsLocked = marathonAssist && (!wanders || autoAnchor);
        _calmStart = marathonAssist && (calmSetting || newcomer);

        // Start-Takt
        if (GlobalChallengeStartTakt > 0 && (challengeRules || InOnlineMatch()))
            StartTaktThisRun = Mathf.Clamp(GlobalChallengeStartTakt, 1, 20);
        else if (challengeRules || mode == global::GameMode.Marathon)
            StartTaktThisRun = Mathf.Max(1, GlobalStartLevel);
        else
            StartTaktThisRun = 1;
        Level = StartTaktThisRun;

        IsSprintMode = mode == global::GameMode.Sprint;
        SprintTimeLimit = SprintGlobalTimeLimit;
        SprintTimeRemaining = SprintTimeLimit;
        // The daily objective is built from the same date seed that PickSeed uses for Daily.
        CurrentDailyObjective = mode == global::GameMode.DailyChallenge ? DailyObjective.CreateForSeed(DailySeed()) : null;

        // Steinvorrat und erste Steine
        ResetPieceSupply(CurrentRunSeed);
        TopTetromino = null; BottomTetromino = null;
        SpawnPiece(true);
        SpawnPiece(false);

        // Setting Playing also switches input to InGame, and this happens before the recorder
        // starts.
        CurrentState = GameState.Playing;
        if (_recording)
        {
            // The tick base is taken right before Start, so the recorder's millisecond clock
            // begins near zero together with GameTime.
            _recordStartTicks = Time.GetTicksMsec();
            ReplayRecorderV2.Start(CurrentRunSeed, mode, GameVersion.Version,
                (int)layout, Board.RebalanceOnClear, MiddleLineStart, _allowSwap, _separateQueues, _specialForms,
                AnyAssistActive, StartTaktThisRun);
        }
        // Pending moves from the server are replayed only into a recording main run.
        if (PendingRestoreLines != null && _recording)
            RestorePendingLines();

        // These signals push the reset values to the HUD, since the setters above emit nothing.
        EmitSignal(SignalName.ScoreChanged, Score);
        EmitSignal(SignalName.LinesChanged, Lines);
        EmitSignal(SignalName.LevelChanged, Level);

        if (main && !IsReplayPlayback)
        {
            MusicManager.Instance?.ResetDynamics();
            MusicManager.Instance?.PlayGameTrack();
            MusicManager.Instance?.SetTakt(Level);
            GameDataManager.Instance?.StartGame(mode);
        }
        GD.Print($"🎮 GameManager {Name}: {mode} gestartet (Seed {CurrentRunSeed}, Takt {Level}, Regeln {Board.ActiveRules}{(IsReplayPlayback ? ", Wiedergabe" : "")})");
    }

    public void PauseGame()
    {
        // Pause works only from Playing and resume only from Paused, so repeated calls change
        // nothing.
        if (CurrentState != GameState.Playing) return;
        CurrentState = GameState.Paused;
        GD.Print("⏸️ Spiel pausiert");
    }

    public void ResumeGame()
    {
        if (CurrentState != GameState.Paused) return;
        CurrentState = GameState.Playing;
        GD.Print("▶️ Spiel fortgesetzt");
    }

    /// <summary>Beendet den Lauf und wertet ihn (Zen-Knopf, Zeitlimit von Raum/Turnier).</summary>
    public void EndRunManually()
    {
        // This and EndRunNow accept Playing or Paused and take the same path into FinishRun. They
        // differ only in the log line.
        if (CurrentState != GameState.Playing && CurrentState != GameState.Paused) return;
        GD.Print("🏁 Lauf manuell beendet");
        FinishRun();
    }

    /// <summary>Der Live-Gegner ist weg: Lauf an Ort und Stelle beenden und normal werten.</summary>
    public void EndRunNow()
    {
        if (CurrentState != GameState.Playing && CurrentState != GameState.Paused) return;
        GD.Print("🏁 Lauf beendet (Gegner hat das Match verlassen)");
        FinishRun();
    }

    /// <summary>Hot Seat: Stände eines Spielers wiederherstellen.</summary>
    public void SetGameState(int score, int lines, int level, float time)
    {
        // Only the displayed values are replaced, with level floored at 1. The Takt clock and
        // gravity accumulators keep running from where they were.
        Score = score;
        Lines = lines;
        Level = Mathf.Max(1, level);
        GameTime = time;
        EmitSignal(SignalName.ScoreChanged, Score);
        EmitSignal(SignalName.LinesChanged, Lines);
        EmitSignal(SignalName.LevelChanged, Level);
    }

    /// <summary>
    /// Without a board, both stone counts are 0.
    /// </summary>
    public GameStats GetCurrentStats()
    {
        return new GameStats
        {
            Time = GameTime,
            TopStones = Board?.TopPlayedStones ?? 0,
            BottomStones = Board?.BottomPlayedStones ?? 0,
        };
    }

    public override void _Process(double delta)
    {
        if (CurrentState != GameState.Playing || Board == null) return;
        // Enhancements update even during playback, but the clock and gravity below run only in a
        // live run.
        EnhancementManager.Update(delta);
        // Wiedergabe: Uhr und Züge kommen aus der Aufnahme (ReplaySetTime / Replay*)
        if (IsReplayPlayback) return;
        float dt = (float)delta;
        GameTime += dt;
        TrackMaxSpeed(dt);
        SyncRecorderClock();
        // The state is checked again after the clock step, so sprint and gravity run only while
        // the state is still Playing.
        AdvanceClockTo(LiveClockMs());
        if (CurrentState != GameState.Playing) return;

        if (IsSprintMode)
        {
            // With a limit of 120 s, GameTime 119.98 leaves 0.02 s. The first frame at or past 120
            // clamps the remaining time to 0 and finishes the run.
            SprintTimeRemaining = Mathf.Max(0f, SprintTimeLimit - GameTime);
            if (SprintTimeRemaining <= 0f)
            {
                GD.Print("⏱️ Sprint: Zeit abgelaufen");
                FinishRun();
                return;
            }
        }

        // Schwerkraft: oben nach unten, unten nach oben
        float interval = FallInterval();
        _fallTop += dt;
        while (_fallTop >= interval && CurrentState == GameState.Playing && TopTetromino != null)
        {
            _fallTop -= interval;
            if (!MoveTopTetromino(Vector2I.Down)) { _fallTop = 0f; CommitLock(true); }
        }
        _fallBottom += dt;
        while (_fallBottom >= interval && CurrentState == GameState.Playing && BottomTetromino != null)
        {
            _fallBottom -= interval;
            if (!MoveBottomTetromino(Vector2I.Up)) { _fallBottom = 0f; CommitLock(false); }
        }
    }

    /// <summary>Sekunden pro Reihe: wird je Takt schneller, ab Takt 21 nicht mehr.</summary>
    private float FallInterval()
    {
        // The interval is 0.9 s at Takt 1 and shrinks by a factor of 0.88 per Takt, reaching about
        // 0.07 s at Takt 21. Higher levels are clamped to 21. With calm start, Takt 1 takes 1.44 s
        // per row.
        int takt = Mathf.Clamp(Level, 1, MaxSpeedTakt);
        float interval = 0.9f * Mathf.Pow(0.88f, takt - 1);
        // Ruhiger Start: Takt 1–2 langsamer
        if (_calmStart && Level <= 2) interval *= 1.6f;
        return interval;
    }

    /// <summary>
    /// Takt-Uhr in ganzen Millisekunden: alle 90 s ein Takt höher, die Uhr allein höchstens bis
    /// Takt 7. Live zählt sie auf der Aufnahme-Uhr (dieselben ms, die die Ops tragen), in der
    /// Wiedergabe auf der Zeit der Op — so steigt der Takt in beiden beim selben Zug.
    /// </summary>
    private void AdvanceClockTo(long nowMs)
    {
        // Times that do not move forward are ignored, so a repeated or older op time adds nothing.
        // For example, at 89,500 ms plus 1,000 ms, 90,000 ms are subtracted and the Takt rises
        // below 7. RaiseTakt then sets the remainder to 0. At the cap, the remainder is kept and
        // no raise happens.
        if (nowMs <= _clockMs) return;
        _sinceTaktMs += nowMs - _clockMs;
        _clockMs = nowMs;
        while (_sinceTaktMs >= (long)(SecondsPerTakt * 1000f))
        {
            _sinceTaktMs -= (long)(SecondsPerTakt * 1000f);
            if (Level < ClockTaktCap)
            {
                _linesSinceTakt = 0;
                RaiseTakt();
            }
        }
    }

    /// <summary>
    /// While recording, the recorder's tick clock drives the Takt, so the Takt changes at the same
    /// op times that playback later sees. Otherwise game time drives it.
    /// </summary>
    private long LiveClockMs() => _recording && ReplayRecorderV2.IsActive
        ? (long)(Time.GetTicksMsec() - _recordStartTicks)
        : (long)(GameTime * 1000f);

    /// <summary>Längste Zeit am Stück auf Takt 21 (Statistik, Duo-Turm).</summary>
    private void TrackMaxSpeed(float dt)
    {
        // The streak resets as soon as the level is below 21. Only the best streak survives.
        if (IsAtMaxSpeed)
        {
            _maxSpeedRun += dt;
            _maxSpeedBest = Mathf.Max(_maxSpeedBest, _maxSpeedRun);
        }
        else _maxSpeedRun = 0f;
    }

    private void RaiseTakt()
    {
        // Resetting _sinceTaktMs makes the 90 s window count from each raise, whatever caused it.
        // Music follows only on the main live instance. The discovery fires when the level reaches
        // exactly 21.
        Level++;
        _sinceTaktMs = 0;
        EmitSignal(SignalName.LevelChanged, Level);
        if (Name == "GameManager" && !IsReplayPlayback) MusicManager.Instance?.SetTakt(Level);
        if (Level == MaxSpeedTakt) DiscoveryManager.Trigger(this, "maxspeed");
        GD.Print($"🥁 Takt {Level}");
    }

    /// <summary>
    /// Die Aufnahme-Uhr läuft auf Time.GetTicksMsec, die Spieluhr nur beim Spielen: nach einer
    /// Pause wird die Aufnahme-Uhr wieder auf die Spieluhr verankert, damit die Wiedergabe
    /// dieselben Zeitpunkte sieht.
    /// </summary>
    private void SyncRecorderClock()
    {
        // Drift up to 100 ms is tolerated. For example, after a 5 s pause recMs leads gameMs by
        // about 5000. The recorder is reset to gameMs, and the tick base moves so both clocks
        // agree again. Math.Max keeps a negative value out of the ulong cast.
        if (!_recording || !ReplayRecorderV2.IsActive) return;
        long gameMs = (long)(GameTime * 1000f);
        long recMs = (long)(Time.GetTicksMsec() - _recordStartTicks);
        if (Math.Abs(recMs - gameMs) <= 100) return;
        ReplayRecorderV2.RestoreFrom(Array.Empty<string>(), gameMs);
        _recordStartTicks = Time.GetTicksMsec() - (ulong)Math.Max(0L, gameMs);
    }

    private bool InOnlineMatch() =>
        ActiveLiveMatchCode != "" || ActiveRoomCode != "" || ActiveTournamentCode != "" || ActiveOnlineDuelCode != "";

    private int PickSeed(global::GameMode mode)
    {
        // The order is preset seed, then Daily date seed, then the shared Challenge/online/ghost
        // seed, then a random seed. Masking with 0x7fffffff keeps the random seed non-negative.
        if (_presetSeed.HasValue) return _presetSeed.Value;
        if (mode == global::GameMode.DailyChallenge) return DailySeed();
        if (mode == global::GameMode.Challenge || InOnlineMatch() || ActiveGhostReplayText != "")
            return GlobalChallengeSeed;
        return (int)(GD.Randi() & 0x7fffffff);
    }

    /// <summary>Daily: weltweit derselbe Seed, das UTC-Datum als yyyymmdd.</summary>
    private static int DailySeed()
    {
        // The seed has the form Y*10000 + M*100 + D, so month 3, day 7 contribute 307. Every
        // player on the same UTC day gets the same seed.
        var d = ServerTime.UtcToday;
        return d.Year * 10000 + d.Month * 100 + d.Day;
    }

    private int GamesPlayed()
    {
        // If the statistics service node is missing, the count is 0.
        var stats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        return stats?.GetStat<int>("total_games_played", 0) ?? 0;
    }

    private void PlaySfx(string key)
    {
        // Puppets and muted instances play no sound effects, so a second board does not double the
        // sound.
        if (MuteOwnSfx || IsPuppet) return;
        SfxManager.Instance?.Play(key, 1f);
    }

    /// <summary>Op in die Aufnahme schreiben (nur der Haupt-Lauf nimmt auf).</summary>
    private void Rec(string op, params int[] args)
    {
        // Only a recording main run logs ops. Nothing is logged while _restoring is set, so
        // replaying pending server moves does not write them a second time.
        if (_recording && !_restoring) ReplayRecorderV2.Log(op, args);
    }

    // ---------------------------------------------------------------------
    // Erweiterungen (archiviert; Main schaltet sie beim Start aus)
    // ---------------------------------------------------------------------
    public void EnableBankBlocks(bool enabled) => Toggle<BankBlockSystem>(enabled);
    public void EnableAging(bool enabled) => Toggle<AgingSystem>(enabled);
    public void EnableElemental(bool enabled) => Toggle<ElementalSystem>(enabled);
    public void EnableFusion(bool enabled) => Toggle<FusionBlockSystem>(enabled);
    public void EnableZiggurats(bool enabled) => Toggle<ZigguratSystem>(enabled);
    public void ResetAllEnhancements() => EnhancementManager.Reset();

    /// <summary>
    /// Enabling and disabling go through the EnhancementManager by type. The systems registered in
    /// the constructor stay off until toggled here.
    /// </summary>
    private void Toggle<T>(bool enabled) where T : EnhancementSystem
    {
        if (enabled) EnhancementManager.EnableSystem<T>();
        else EnhancementManager.DisableSystem<T>();
    }

    private void OnBoardMiddleLineShift(int yOffset)
    {
        // The shift offset goes only to the aging and bank systems, so their stored cell positions
        // move along with the middle line. A system that is not registered is skipped.
        EnhancementManager.GetSystem<AgingSystem>()?.UpdatePositionsAfterMiddleLineShift(yOffset);
        EnhancementManager.GetSystem<BankBlockSystem>()?.UpdatePositionsAfterMiddleLineShift(yOffset);
    }

    // ---------------------------------------------------------------------
    // Altes Nakama-Live-Match (nur noch vom alten Einladungsweg benutzt)
    // ---------------------------------------------------------------------
    public List<int> StoneMap { get; } = new List<int>();
    public string LiveMatchChallengeCode { get; set; } = "";
    public ulong LiveMatchStartTime { get; set; }
    public int LiveMatchSeed { get; private set; }
    public float LiveMatchChallengeDuration { get; private set; }

    public void ApplyMultiplayerData(string stonesCsv, int seed, string mode, int startTakt, float duration)
    {
        // Empty and non-integer entries are dropped, so "3,,x,5" yields [3, 5]. The start Takt is
        // set statically and the seed is passed directly, so StartGame uses both. An unknown mode
        // name falls back to Challenge.
        StoneMap.Clear();
        foreach (var s in (stonesCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(s, out int v)) StoneMap.Add(v);
        LiveMatchSeed = seed;
        LiveMatchChallengeDuration = duration;
        GlobalChallengeSeed = seed;
        GlobalChallengeStartTakt = startTakt;
        if (!Enum.TryParse(mode, out global::GameMode m)) m = global::GameMode.Challenge;
        StartGame(m, seed);
    }

    /// <summary>
    /// Without a board, this does nothing.
    /// </summary>
    public void ClearBoard() => Board?.ClearBoard();

    public void UpdateScore(int score)
    {
        // Overwrites the score directly and notifies listeners. The per-side scores are not
        // touched.
        Score = score;
        EmitSignal(SignalName.ScoreChanged, Score);
    }
}
