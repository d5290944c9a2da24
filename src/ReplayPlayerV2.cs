/*
 * Replays a recorded run file, or verifies it by re-simulating it. Play reads a JSON header line,
 * then op lines of the form time;code;ints and an optional JSON end line with the claimed score
 * and lines. It saves the GameManager statics the header overrides, sets the recorded ones, and
 * starts the game with the recorded seed and rules. _Process moves a replay clock each frame and
 * sends due ops to the GameManager; in verify mode it runs ops without waiting for the clock, then
 * compares the result with the claims in ShowVerifyResult. Stop restores the saved statics,
 * removes the UI and emits Finished.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Spielt eine .duor-Datei ab: liest die Züge aus der Datei und führt sie im
/// normal laufenden Spiel zum aufgenommenen Zeitpunkt aus (oder verifiziert
/// den Lauf). ESC = zurück ins Menü.
/// </summary>
public partial class ReplayPlayerV2 : Node
{
    /// <summary>
    /// Emitted as the last step of Stop, which returns early unless a replay is playing, so it
    /// fires once per started replay.
    /// </summary>
    [Signal] public delegate void FinishedEventHandler();

    /// <summary>
    /// Wiedergabe-Geschwindigkeitsfaktor (Slider 1–5×).
    /// </summary>
    public static float PlaybackSpeed = 1.0f;

    /// <summary>
    /// Community-Runden-Meldung: Modus und Melder für das nächste Verifikations-Ergebnis.
    /// </summary>
    public static string PendingReportMode = "";
    /// <summary>
    /// The result is forwarded only when both fields are non-empty; both are cleared after each
    /// verify result and in Stop.
    /// </summary>
    public static string PendingReportVoter = "";

    /// <summary>Wird nach jedem Verifikations-Ergebnis aufgerufen (Headless-Aufruf).</summary>
    public static Action CliVerifyDone;

    /// <summary>
    /// Set by Play; every other method works on this manager.
    /// </summary>
    private GameManager _gameManager;
    /// <summary>
    /// Ops in file order: time in ms, op code, integer arguments. Playback stops at the first op
    /// whose time is above the clock, so that op holds back all later ones.
    /// </summary>
    private readonly List<(long t, string code, int[] n)> _ops = new();
    /// <summary>
    /// Index of the next op to run; setting it to _ops.Count marks the recording as used up.
    /// </summary>
    private int _nextOp;
    /// <summary>
    /// Replay clock in ms, scaled by PlaybackSpeed during playback; in verify mode it jumps to each
    /// op's recorded time.
    /// </summary>
    private double _clockMs;
    private bool _playing;
    private Label _banner;
    private Control _speedControl;
    private Control _verdictPanel;

    // Gesicherte Statics (nach dem Replay wiederhergestellt)
    private LevelLayoutType _savedLayout;
    /// <summary>
    /// True only when the header gave a layout &gt;= 0; only then does Stop write the saved layout
    /// back.
    /// </summary>
    private bool _layoutOverridden;
    /// <summary>
    /// These saved values are captured in Play before the header overrides them and are written
    /// back in Stop.
    /// </summary>
    private bool _savedRebalance = true;
    private bool _savedChallengeRot = true;
    private bool _savedChallengeQueues;
    private bool _savedChallengeSpecial;
    private int _savedMls = 16;
    private int _savedStartLevel = 1;
    private int _savedChallengeStartTakt;

    /// <summary>
    /// Header "v", default 1. It gates the score check (&gt;= 4), middle-line ops and board shift
    /// control (&gt;= 5), and the score tolerance (exactly 5).
    /// </summary>
    private int _formatVersion = 1;
    /// <summary>
    /// Header "rules", default 1. It is passed to StartGame, compared with 10 for the banner text,
    /// and gates the lock timing derived for older lock ops (&gt;= 3).
    /// </summary>
    private int _loadedRules = 1;
    private bool _verifyMode;
    /// <summary>
    /// -1 means the end line gave no score; the score check is then skipped.
    /// </summary>
    private int _expectedScore = -1;
    /// <summary>
    /// -1 means no claimed line count; the line check then passes.
    /// </summary>
    private int _expectedLines = -1;
    /// <summary>
    /// Running sum of the line counts of cl ops during verification.
    /// </summary>
    private int _expectedLinesCum;
    /// <summary>
    /// 0 means no drift yet; otherwise it holds _nextOp as it was when the first mismatching cl op
    /// ran.
    /// </summary>
    private int _firstLineDriftOp;
    /// <summary>
    /// Last logged difference between recorded and simulated score; a log line is written only when
    /// it changes.
    /// </summary>
    private long _lastScoreDelta;
    /// <summary>
    /// Previous lock time and side, used only when lock timing is derived for lk ops without a
    /// sixth argument; -1 means no lock yet.
    /// </summary>
    private long _lastLkMs = -1;
    private int _lastLkSide;
    /// <summary>
    /// Once set, _Process does nothing more until Stop clears it.
    /// </summary>
    private bool _verdictShown;

    public bool IsPlaying => _playing;

    // Parsede Header-Daten (Mode, Seed, Hash-Befund)
    public string LoadedMode { get; private set; } = "";
    public int LoadedSeed { get; private set; }
    /// <summary>
    /// Result of the separate hash check on the file path. It changes only the banner and the log;
    /// playback runs either way.
    /// </summary>
    public bool HashValid { get; private set; }

    /// <summary>Spielt eine .duor-Datei ab (bzw. verifiziert sie). Liefert false bei unlesbarer/leerer Datei.</summary>
    public bool Play(GameManager gameManager, string path, bool verify = false)
    {
        // Per-run state is reset first so one player can run several files in turn.
        _gameManager = gameManager;
        _verifyMode = verify;
        _expectedScore = -1;
        _expectedLines = -1;
        _expectedLinesCum = 0;
        _firstLineDriftOp = 0;
        _lastLkMs = -1;
        _lastLkSide = 0;
        _ops.Clear();
        _nextOp = 0;
        _clockMs = 0;

        // The file is closed when Play returns, on every path.
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null)
        {
            GD.PrintErr($"🎬 Replay nicht lesbar: {path}");
            return false;
        }
        HashValid = ReplayRecorderV2.VerifyFileHash(path);
        // Header lesen
        var headerVar = Json.ParseString(f.GetLine());
        // The first line must be a JSON object; anything else aborts before any static is touched.
        if (headerVar.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("🎬 Replay: Header unlesbar");
            return false;
        }
        var header = headerVar.AsGodotDictionary();
        // JSON numbers arrive as doubles and are cast to int. Missing keys fall back to seed 0,
        // mode Marathon, layout -1 (keep the current one), rules 1, format 1, middle-line start 16
        // and start level 1.
        LoadedSeed = header.TryGetValue("seed", out var s) ? (int)s.AsDouble() : 0;
        LoadedMode = header.TryGetValue("mode", out var m) ? m.AsString() : "Marathon";
        int layout = header.TryGetValue("layout", out var l) ? (int)l.AsDouble() : -1;
        _loadedRules = header.TryGetValue("rules", out var r) ? (int)r.AsDouble() : 1;
        _formatVersion = header.TryGetValue("v", out var f2) ? (int)f2.AsDouble() : 1;
        // rb and rot are true when absent or equal to 1, so "rb":0 gives false; sq and sf are true
        // only when present and equal to 1.
        bool rebalance = !header.TryGetValue("rb", out var rb) || (int)rb.AsDouble() == 1;
        int mlStart = header.TryGetValue("mls", out var mls) ? (int)mls.AsDouble() : 16;
        bool challengeRot = !header.TryGetValue("rot", out var rot) || (int)rot.AsDouble() == 1;
        bool challengeSq = header.TryGetValue("sq", out var sq) && (int)sq.AsDouble() == 1;
        bool challengeSf = header.TryGetValue("sf", out var sf) && (int)sf.AsDouble() == 1;
        int startLevel = header.TryGetValue("stl", out var stl) ? (int)stl.AsDouble() : 1;

        while (!f.EofReached())
        {
            string line = f.GetLine();
            // Blank lines and the hash line carry no ops.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("hash=")) continue;
            // Any line starting with "{" is taken as the end line; if it lacks an "end" object it
            // is ignored.
            if (line.StartsWith("{"))
            {
                // Endzeile { "end": {...} }
                var v = Json.ParseString(line);
                if (v.VariantType == Variant.Type.Dictionary
                    && v.AsGodotDictionary().TryGetValue("end", out var end)
                    && end.VariantType == Variant.Type.Dictionary)
                {
                    var ed = end.AsGodotDictionary();
                    if (ed.TryGetValue("score", out var es)) _expectedScore = (int)es.AsDouble();
                    if (ed.TryGetValue("lines", out var el)) _expectedLines = (int)el.AsDouble();
                }
                continue;
            }
            // Example: "1520;mt;1;0" gives t=1520, code "mt", n=[1,0]. Lines with fewer than two
            // fields, a non-numeric time or any non-integer argument are dropped silently.
            var parts = line.Split(';');
            if (parts.Length < 2) continue;
            if (!long.TryParse(parts[0], out long t)) continue;
            // Arguments start at field 2, so "100;sw" yields an empty array.
            var nums = new int[parts.Length - 2];
            bool ok = true;
            for (int i = 0; i < nums.Length; i++)
            {
                if (!int.TryParse(parts[i + 2], out nums[i])) { ok = false; break; }
            }
            if (!ok) continue;
            _ops.Add((t, parts[1], nums));
        }

        // A file with only a header fails here, before any static or game state has changed.
        if (_ops.Count == 0)
        {
            GD.PrintErr("🎬 Replay: keine Züge in der Datei");
            return false;
        }

        // Layout & Regeln des Laufs setzen (statics -> ScheduleNext liest sie)
        GameMode mode = GameMode.Marathon;
        Enum.TryParse(LoadedMode, out mode);
        // Saved before overriding, because StartGame reads these statics and Stop must put the
        // user's values back.
        _savedLayout = GameManager.GlobalLevelLayout;
        _savedRebalance = GameManager.GlobalRebalanceOnClear;
        _savedChallengeRot = GameManager.GlobalChallengeRotation;
        _savedChallengeQueues = GameManager.GlobalChallengeSeparateQueues;
        _savedChallengeSpecial = GameManager.GlobalChallengeSpecialForms;
        _savedMls = _gameManager.MiddleLineStart;
        _layoutOverridden = layout >= 0;
        if (_layoutOverridden)
            GameManager.GlobalLevelLayout = (LevelLayoutType)layout;
        GameManager.GlobalRebalanceOnClear = rebalance;
        GameManager.GlobalChallengeRotation = challengeRot;
        GameManager.GlobalChallengeSeparateQueues = challengeSq;
        GameManager.GlobalChallengeSpecialForms = challengeSf;
        // MiddleLineStart lives on the manager instance, not a static; it is saved and restored
        // the same way.
        _gameManager.MiddleLineStart = mlStart;
        // Start-Takt: beim Spielstart verbrauchte Statics werden gesichert und
        // nach dem Replay wiederhergestellt (Challenge-Aufnahmen spielen bei Takt 0).
        _savedStartLevel = GameManager.GlobalStartLevel;
        _savedChallengeStartTakt = GameManager.GlobalChallengeStartTakt;
        GameManager.GlobalStartLevel = startLevel;
        // The challenge start takt is forced to 0 while the start level comes from the header.
        GameManager.GlobalChallengeStartTakt = 0;
        // Started only after all statics are set, since starting the game reads them.
        _gameManager.StartGame(mode, LoadedSeed, _loadedRules);
        // v5: Mittellinie wird über die Zug-Aufnahme gesteuert
        if (_formatVersion >= 5 && _gameManager.Board != null)
            _gameManager.Board.ExternalShiftControl = true;
        // CreateBanner also resets PlaybackSpeed to 1.
        CreateBanner();
        if (_verifyMode)
        {
            // Verifikation: kein Sound (sonst spielen tausende SFX gleichzeitig!)
            SfxManager.Muted = true;
            if (_banner != null) _banner.Text = Tr("DuoVerify prüft den Lauf...");
        }
        // Set only after every check has passed; each earlier false return leaves _playing
        // unchanged.
        _playing = true;
        GD.Print($"🎬 {(_verifyMode ? "DuoVerify" : "Wiedergabe")}: {path} ({_ops.Count} Züge, Seed {LoadedSeed}, Hash {(HashValid ? "OK" : "UNGÜLTIG!")})");
        return true;
    }

    private void CreateBanner()
    {
        // Old UI is freed first, so a second Play does not stack banners or sliders.
        _banner?.QueueFree();
        _speedControl?.QueueFree();
        _speedControl = null;
        _banner = new Label();
        // Text priority: a failed hash wins; otherwise rules below 10 show the compatibility note,
        // above 10 the update note, and exactly 10 the plain banner.
        if (!HashValid)
            _banner.Text = Tr("🎬 REPLAY (⚠️ Datei verändert!) — ESC beendet");
        else if (_loadedRules < 10)
            _banner.Text = Tr("🎬 REPLAY — Kompatibilitätsmodus (ältere Spielregeln) — ESC beendet");
        else if (_loadedRules > 10)
            _banner.Text = Tr("🎬 REPLAY (⚠️ neuere Spielregeln — bitte Spiel aktualisieren) — ESC beendet");
        else
            _banner.Text = Tr("🎬 REPLAY — ESC beendet");
        _banner.LabelSettings = new LabelSettings
        {
            FontSize = 16,
            FontColor = HashValid ? new Color(0.7f, 0.9f, 1f) : new Color(1f, 0.55f, 0.4f),
            OutlineSize = 5,
            OutlineColor = new Color(0, 0, 0, 0.85f),
        };
        _banner.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        _banner.HorizontalAlignment = HorizontalAlignment.Center;
        _banner.Position = new Vector2(0, 28);
        _banner.ZIndex = 600;
        _banner.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Attached to the game renderer if it exists, otherwise under this node.
        var parent = GetNodeOrNull<Control>("/root/Main/GameScene/GameRenderer");
        (parent ?? (Node)this).AddChild(_banner);
        // Each new banner starts playback at 1×, matching the slider's start value.
        PlaybackSpeed = 1f;
        // Tempo-Regler (nicht im Verifikationsmodus)
        if (!_verifyMode)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            row.SetAnchorsPreset(Control.LayoutPreset.TopWide);
            row.Position = new Vector2(0, 52);
            row.Alignment = BoxContainer.AlignmentMode.Center;
            row.ZIndex = 600;
            var speedLabel = new Label();
            speedLabel.Text = string.Format(Tr("Tempo {0:0.0}×"), 1.0f);
            speedLabel.LabelSettings = new LabelSettings
            {
                FontSize = 13, FontColor = new Color(0.7f, 0.9f, 1f),
                OutlineSize = 4, OutlineColor = new Color(0, 0, 0, 0.85f),
            };
            row.AddChild(speedLabel);
            var slider = new HSlider();
            slider.MinValue = 1.0; slider.MaxValue = 5.0; slider.Step = 0.5; slider.Value = 1.0;
            slider.CustomMinimumSize = new Vector2(180, 18);
            slider.ValueChanged += (v) =>
            {
                PlaybackSpeed = (float)v;
                speedLabel.Text = string.Format(Tr("Tempo {0:0.0}×"), (float)v);
            };
            row.AddChild(slider);
            var parent2 = GetNodeOrNull<Control>("/root/Main/GameScene/GameRenderer");
            (parent2 ?? (Node)this).AddChild(row);
            _speedControl = row;
        }
    }

    public override void _Process(double delta)
    {
        if (!_playing || _gameManager == null) return;
        // Once a result is shown, the replay stays frozen until ESC.
        if (_verdictShown) return; // Ergebnis steht — nur ESC beendet noch
        // GameEnded gives a verify result with no desync, or a frozen final-score banner during
        // playback; a return to the menu stops the replay.
        if (_gameManager.CurrentState == GameState.GameEnded || _gameManager.CurrentState == GameState.Menu)
        {
            if (_gameManager.CurrentState == GameState.GameEnded)
            {
                if (_verifyMode) { ShowVerifyResult(0); return; }
                // Replay-Ende: Endstand anzeigen
                _verdictShown = true;
                if (_banner != null && IsInstanceValid(_banner))
                    _banner.Text = string.Format(Tr("🎬 Replay-Ende — Endstand {0:N0} Punkte (ESC)"), _gameManager.Score);
            }
            else
                Stop();
            return;
        }
        // Example: a 0.016 s frame at 2.5× adds 40 ms. Verify mode ignores the speed, and its
        // clock is overwritten per op anyway.
        _clockMs += delta * 1000.0 * (_verifyMode ? 1.0 : PlaybackSpeed);
        // The game receives the replay time in seconds.
        _gameManager.ReplaySetTime((float)(_clockMs / 1000.0));
        // Verification ignores the clock and runs up to 3000 ops per frame; playback has no count
        // limit but runs only ops whose time has come.
        int guard = _verifyMode ? 3000 : int.MaxValue; // Verifikation: mehrere Züge pro Frame zulässig
        while (_nextOp < _ops.Count && (_verifyMode || _ops[_nextOp].t <= (long)_clockMs) && guard-- > 0)
        {
            var (t, code, n) = _ops[_nextOp];
            _nextOp++;
            // The clock jumps to the op's recorded time, so time-based game logic sees the
            // recorded timing.
            if (_verifyMode) { _clockMs = t; _gameManager.ReplaySetTime((float)(t / 1000.0)); }
            bool okOp = true;
            switch (code)
            {
                // Move ops carry x and y and rotate ops a flag where 1 is passed as true; too few
                // arguments count as a desync.
                case "mt":
                    if (n.Length < 2) { okOp = false; break; }
                    _gameManager.MoveTopTetromino(new Vector2I(n[0], n[1])); break;
                case "mb":
                    if (n.Length < 2) { okOp = false; break; }
                    _gameManager.MoveBottomTetromino(new Vector2I(n[0], n[1])); break;
                case "rt":
                    if (n.Length < 1) { okOp = false; break; }
                    _gameManager.RotateTopTetromino(n[0] == 1); break;
                case "rb":
                    if (n.Length < 1) { okOp = false; break; }
                    _gameManager.RotateBottomTetromino(n[0] == 1); break;
                // Soft Drop: nur in der Verifikation als Punkt zählen
                case "st": case "sb": if (_verifyMode) _gameManager.ReplayAddScore(1); break;
                // In verification a hard drop adds twice its argument in points (n[0]=15 gives
                // 30); during playback the real hard drop runs instead.
                case "ht":
                    if (_verifyMode) { if (n.Length >= 1) _gameManager.ReplayAddScore(n[0] * 2); }
                    else _gameManager.HardDropTop(); break;
                case "hb":
                    if (_verifyMode) { if (n.Length >= 1) _gameManager.ReplayAddScore(n[0] * 2); }
                    else _gameManager.HardDropBottom(); break;
                case "sw": _gameManager.ReplayForceSwap(); break;
                case "ra": _gameManager.ReplayForceAreaRotate(); break;
                // Needs at least five arguments: argument 0 is the side (1 is passed as true),
                // argument 3 is the middle line and the others go straight to ReplayForceLock.
                case "lk": {
                    var lkOp = _ops[_nextOp - 1];
                    long lkMs = lkOp.t;
                    var lkArgs = lkOp.n;
                    if (lkArgs.Length < 5) { okOp = false; break; }
                    bool moveReset;
                    if (lkArgs.Length >= 6) {
                        // v4: Entscheidung in der Aufnahme festgehalten (live gemessen)
                        moveReset = (lkArgs[5] & 1) != 0;
                        bool sideSwap = (lkArgs[5] & 2) != 0;
                        _gameManager.ReplaySetLockTiming(moveReset, sideSwap);
                    } else {
                        // v3-Kompat: aus dem Timing herleiten
                        long setMs = _lastLkMs >= 0 ? lkMs - _lastLkMs : lkMs;
                        moveReset = _loadedRules >= 3 && setMs >= 4000;
                        bool sideSwap = _loadedRules >= 3
                            && _lastLkSide != 0 && lkArgs[0] != _lastLkSide && setMs <= 1500;
                        _gameManager.ReplaySetLockTiming(moveReset, sideSwap);
                        _lastLkSide = sideSwap ? 0 : lkArgs[0];
                        _lastLkMs = lkMs;
                    }
                    int lkMl = lkArgs[3];
                    // From format 5 on, an ml op directly after the lock is taken together with it
                    // rather than run on its own.
                    if (_formatVersion >= 5 && _nextOp < _ops.Count && _ops[_nextOp].code == "ml"
                        && _ops[_nextOp].n.Length >= 1 && _gameManager.Board != null)
                    {
                        // v5-Aufnahme: GETRENNT übergeben — der Ziel-Slot wird erst
                        // bei der Entscheidung gesetzt (wie live im lockStep-Moment).
                        int mlVal = _ops[_nextOp].n[0];
                        lkMl -= mlVal - _gameManager.Board.MiddleLine;
                        _gameManager.Board.PendingRecordedLine = mlVal;
                        _nextOp++; // ml-Zeile verbraucht
                    }
                    // A false result from the forced lock counts as a hard desync.
                    okOp = _gameManager.ReplayForceLock(lkArgs[0] == 1, lkArgs[1], lkArgs[2], lkMl, lkArgs[4]);
                    break; }
                // An ml op that no lock consumed sets the middle line directly.
                case "ml":
                    if (n.Length < 1) { okOp = false; break; }
                    _gameManager.ReplayForceMiddleLine(n[0]);
                    break;
                // cl arguments used here: n[0] is the cleared line count and n[2] the recorded
                // score.
                case "cl":
                    // Live: Punktestand mit der Aufnahme synchronisieren
                    if (!_verifyMode && n.Length >= 3) _gameManager.ReplaySyncScore(n[2]);
                    // Verify: Linien-Summe mitzählen, erste Abweichung merken
                    if (_verifyMode && n.Length >= 1)
                    {
                        // The drift position stored is _nextOp after the increment, the 1-based
                        // number of this cl op.
                        _expectedLinesCum += n[0];
                        if (_firstLineDriftOp == 0 && _gameManager.Lines != _expectedLinesCum)
                            _firstLineDriftOp = _nextOp;
                    }
                    // Verify-Diagnose: Sprünge in der Differenz Aufnahme-Score vs. sim-Score protokollieren
                    if (_verifyMode && n.Length >= 3) {
                        // The difference starts at 0 and is logged only on change, so each jump
                        // appears once.
                        long scoreDelta = (long)n[2] - (long)_gameManager.Score;
                        if (scoreDelta != _lastScoreDelta) {
                            GD.Print($"🔎 Score-Δ-Sprung bei Op {_nextOp}: {_lastScoreDelta} → {scoreDelta} (clLines={n[0]}, taktSim={_gameManager.Level}, simScore={_gameManager.Score})");
                            _lastScoreDelta = scoreDelta;
                        }
                    }
                    break;
            }
            // In verification a desync ends in a failed result naming the op number; during
            // playback it stops the replay.
            if (!okOp) // harter Desync
            {
                if (_verifyMode) { ShowVerifyResult(_nextOp); return; }
                GD.PrintErr("🎬 Replay-Desync — Wiedergabe wird beendet");
                Stop();
                return;
            }
        }
        // During playback the game keeps running after the last op. _verdictShown stays false
        // here, so the banner is rewritten every frame until the game ends.
        if (_nextOp >= _ops.Count)
        {
            if (_verifyMode) { ShowVerifyResult(0); return; }
            if (_banner != null && IsInstanceValid(_banner))
                _banner.Text = string.Format(Tr("🎬 Replay-Ende — Endstand {0:N0} Punkte (ESC)"), _gameManager.Score);
        }
    }

    /// <summary>Verifikations-Ergebnis nach Aufnahmeverbrauch (oder Endzustand):
    /// prüft Linien/Punkte-Endstand, schreibt ein Log-Ergebnis und zeigt es
    /// TEXTBASIERT an.</summary>
    private void ShowVerifyResult(int desyncAtOp)
    {
        // Freezes _Process and lifts the verification mute.
        _verdictShown = true;
        SfxManager.Muted = false;
        // With no claimed line count the line check passes.
        bool linesOk = _expectedLines < 0 || _gameManager.Lines == _expectedLines;
        // Punkte-Endstand erst ab Format v4 prüfen.
        bool scored = _formatVersion >= 4 && _expectedScore >= 0;
        bool scoreOk = !scored || _gameManager.Score == _expectedScore;
        // v5: geringe überzählige Punkte (bis max(600, 1 %)) werden toleriert.
        long _scoreDelta = scored ? (long)_gameManager.Score - _expectedScore : 0;
        bool mlOmitted  = scored && _formatVersion == 5 && _scoreDelta > 0
            && _scoreDelta <= Math.Max(600, _expectedScore / 100);
        // Any desync fails the run, whatever the totals.
        bool pass = desyncAtOp == 0 && linesOk && (scoreOk || mlOmitted);
        GD.Print($"⚡ VERIFY {(pass ? "PASS" : "FAIL")}: desyncOp={desyncAtOp}/{_ops.Count} lines={_gameManager.Lines}/{_expectedLines} score={_gameManager.Score}/{_expectedScore} takt={_gameManager.Level} fmt=v{_formatVersion}"
            + (string.IsNullOrEmpty(_gameManager.LastReplayError) ? "" : $" err='{_gameManager.LastReplayError}'"));
        // The headless callback fires after the log line and before any UI is built.
        CliVerifyDone?.Invoke();
        // Aufnahmen VOR Format v5 enthalten keine Mittellinien-Züge → nur
        // eingeschränkt prüfbar.
        bool limitedPrefix = _formatVersion < 5;
        // Community-Runden-Meldung: Ergebnis weitergeben.
        if (PendingReportMode.Length > 0 && PendingReportVoter.Length > 0 && (pass || _formatVersion >= 5))
        {
            string rrReason = "";
            if (!pass)
            {
                if (desyncAtOp > 0)
                    rrReason = $"Zug {desyncAtOp}: " + (string.IsNullOrEmpty(_gameManager.LastReplayError) ? "nicht ausführbar" : _gameManager.LastReplayError);
                else if (!linesOk)
                    rrReason = $"Linien {_gameManager.Lines} simuliert / {_expectedLines} behauptet";
                else
                    rrReason = $"Punkte {_gameManager.Score} simuliert / {_expectedScore} behauptet";
            }
            CommunityGoalManager.Instance?.ReportVerifyResult(
                PendingReportMode, PendingReportVoter, pass, rrReason);
        }
        // Einmal verwendet — nicht in nachfolgende Läufe übernehmen.
        PendingReportMode = ""; PendingReportVoter = "";
        string title; Color titleColor;
        // Failing runs from formats before 5 get the milder "limited" title instead of the failure
        // title.
        if (pass)
        {
            title = Tr("⚡✔ VERIFIZIERT — Lauf ist echt");
            titleColor = new Color(0.5f, 0.95f, 0.55f);
        }
        else if (limitedPrefix)
        {
            title = Tr("⚡❔ EINGESCHRÄNKT PRÜFBAR — älteres Aufnahme-Format (kein Betrugsverdacht)");
            titleColor = new Color(1f, 0.8f, 0.4f);
        }
        else
        {
            title = Tr("⚡❌ NICHT VERIFIZIERBAR");
            titleColor = new Color(1f, 0.45f, 0.4f);
        }
        var detail = new List<string>();
        // After a desync, the count shown is the op number where it stopped; otherwise all ops.
        detail.Add(string.Format(Tr("Züge geprüft: {0} von {1}"), desyncAtOp > 0 ? desyncAtOp : _ops.Count, _ops.Count));
        detail.Add(string.Format(Tr("Linien: {0} simuliert / {1} behauptet {2}"),
            _gameManager.Lines, _expectedLines < 0 ? "?" : _expectedLines.ToString(), linesOk ? "✔" : "✖"));
        // The score is shown even when it was not checked; a missing claim shows as 0.
        detail.Add(string.Format(Tr("Punkte (informativ): {0:N0} simuliert / {1:N0} im Footer"), _gameManager.Score, _expectedScore < 0 ? 0 : _expectedScore));
        detail.Add(string.Format(Tr("Format v{0} · Regeln v{1} · Seed {2} · Modus {3}"),
            _formatVersion, _loadedRules, LoadedSeed, LoadedMode));
        // The abort reason goes to the top of the list.
        if (desyncAtOp > 0) detail.Insert(0, string.Format(Tr("Abbruchgrund: {0} (Zug {1})"),
            string.IsNullOrEmpty(_gameManager.LastReplayError) ? Tr("Zug nicht ausführbar") : _gameManager.LastReplayError, desyncAtOp));
        if (_firstLineDriftOp > 0) detail.Add(string.Format(Tr("🔎 Erste Linien-Abweichung: Zug {0}"), _firstLineDriftOp));
        // Erst ab v5 ist die Mittellinie aufgezeichnet und damit die volle Prüfung belastbar.
        if (!pass && limitedPrefix)
            detail.Add(Tr("Hinweis: Erst ab Format v5 zeichnen Aufnahmen die Mittellinien-Bewegung auf — ältere Läufe sind nur eingeschränkt nachprüfbar. Neue Partien sind voll verifizierbar."));
        detail.Add(Tr("ESC = zurück ins Menü"));

        ShowVerdictPanel(title, titleColor, detail);
        // Marks the recording as used up, so the end-of-ops branch cannot run again.
        _nextOp = _ops.Count; // Aufnahme gilt als verbraucht
    }

    private void ShowVerdictPanel(string title, Color titleColor, List<string> detailLines)
    {
        // Replaces any earlier result panel.
        _verdictPanel?.QueueFree();
        var parent = GetNodeOrNull<Control>("/root/Main/GameScene/GameRenderer");
        // Without the renderer only the title reaches the banner; the details are dropped.
        if (parent == null)
        {
            if (_banner != null) _banner.Text = title;
            return;
        }
        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // ZIndex 700 places the panel above the banner and slider at 600.
        center.ZIndex = 700;
        parent.AddChild(center);
        _verdictPanel = center;

        var verdictPanel = new PanelContainer();
        var vst = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.13f, 0.97f),
        };
        // The border takes the title color, so pass, limited and fail are told apart at a glance.
        vst.BorderColor = new Color(titleColor, 0.9f);
        vst.SetBorderWidthAll(2);
        vst.SetCornerRadiusAll(14);
        vst.SetContentMarginAll(20);
        verdictPanel.AddThemeStyleboxOverride("panel", vst);
        // A 560 px minimum panel width with 520 px wrapping labels keeps long German lines
        // readable.
        verdictPanel.CustomMinimumSize = new Vector2(560, 0);
        center.AddChild(verdictPanel);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 8);
        verdictPanel.AddChild(vbox);

        var tLbl = new Label();
        tLbl.Text = title;
        tLbl.LabelSettings = new LabelSettings { FontSize = 19, FontColor = titleColor };
        tLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tLbl.CustomMinimumSize = new Vector2(520, 0);
        vbox.AddChild(tLbl);

        foreach (string dl in detailLines)
        {
            var l = new Label();
            l.Text = dl;
            l.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.85f, 0.89f, 0.97f) };
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            l.CustomMinimumSize = new Vector2(520, 0);
            vbox.AddChild(l);
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Escape, or joypad Start or B, stops the replay; the event is marked handled so other
        // nodes do not also react.
        if (!_playing) return;
        if (@event is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            GetViewport().SetInputAsHandled();
            Stop();
        }
        else if (@event is InputEventJoypadButton jb && jb.Pressed
            && (jb.ButtonIndex == JoyButton.Start || jb.ButtonIndex == JoyButton.B))
        {
            GetViewport().SetInputAsHandled();
            Stop();
        }
    }

    public void Stop()
    {
        // Calling it twice does nothing; only the first call restores state and emits Finished.
        if (!_playing) return;
        _playing = false;
        _verdictShown = false;
        // A run stopped without a result discards its pending report.
        PendingReportMode = ""; PendingReportVoter = ""; // Stop ohne Ergebnis: Meldung verwerfen
        SfxManager.Muted = false; // Verifikations-Stummschaltung zurücksetzen
        if (_gameManager?.Board != null)
        {
            // Hands middle-line control back to the board and clears any recorded line still
            // waiting.
            _gameManager.Board.ExternalShiftControl = false;
            _gameManager.Board.PendingRecordedLine = -1;
        }
        _banner?.QueueFree(); _banner = null;
        _verdictPanel?.QueueFree(); _verdictPanel = null;
        _speedControl?.QueueFree(); _speedControl = null;
        PlaybackSpeed = 1f;
        // The layout is restored only if Play overrode it; the other statics are always written
        // back.
        if (_layoutOverridden)
        {
            GameManager.GlobalLevelLayout = _savedLayout;
            _layoutOverridden = false;
        }
        GameManager.GlobalRebalanceOnClear = _savedRebalance;
        GameManager.GlobalChallengeRotation = _savedChallengeRot;
        GameManager.GlobalChallengeSeparateQueues = _savedChallengeQueues;
        GameManager.GlobalChallengeSpecialForms = _savedChallengeSpecial;
        GameManager.GlobalStartLevel = _savedStartLevel;
        GameManager.GlobalChallengeStartTakt = _savedChallengeStartTakt;
        // The manager may already be freed, so its instance property is set only when it is still
        // valid.
        if (_gameManager != null && IsInstanceValid(_gameManager))
            _gameManager.MiddleLineStart = _savedMls;
        _gameManager?.StopReplayPlayback();
        // The signal comes last, after all state has been restored.
        EmitSignal(SignalName.Finished);
    }
}
