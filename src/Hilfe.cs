/*
 * Tracks which of nine one-time discovery keys the player has seen, stores them under the "seen"
 * section of a per-user config file, and shows each key's card at most once. Trigger first filters
 * out unsuitable contexts, then marks the key, saves it and pushes the count to the statistics
 * service before building the card. MarkSeen records the same progress silently. The card pauses
 * the scene tree, and its dialog and demo run with ProcessMode Always so they stay live during the
 * pause. Closing the card clears the shared _cardOpen flag and unpauses. The two demo controls
 * replay a seven-second animation whose frames are computed purely from elapsed time.
 */
using Godot;

/// <summary>
/// Die interaktiven Entdeckungskarten: kurze Demo-Animationen, die einmalig
/// pausierend bei echten Erstvorkommen erscheinen — "im Moment statt im Menü".
/// </summary>
public static class DiscoveryManager
{
    private const string SavePath = "user://discoveries.cfg";
    /// <summary>
    /// Null means not yet loaded; after the first EnsureLoaded the file is never read again, so all
    /// later reads and writes go through this in-memory copy.
    /// </summary>
    private static ConfigFile _cfg;
    /// <summary>
    /// True while a card is on screen; Trigger refuses new cards meanwhile, so only one card and
    /// one pause exist at a time.
    /// </summary>
    private static bool _cardOpen = false;

    /// <summary>
    /// Recounted from the file on first load, then raised by one for each newly seen key.
    /// </summary>
    public static int FoundCount { get; private set; } = 0;
    /// <summary>
    /// Equals the number of entries in AllKeys and is shown as the denominator on cards and in log
    /// lines.
    /// </summary>
    public const int TotalCount = 9;
    /// <summary>
    /// Only these keys are counted on load; each has its own demo in ShowCard and its own text in
    /// TextFor.
    /// </summary>
    private static readonly string[] AllKeys = { "linie", "harmonie", "tausch", "stille", "gleichklang", "resonanz", "druckgold", "maxspeed", "drehmoment" };

    private static void EnsureLoaded()
    {
        if (_cfg != null) return;
        _cfg = new ConfigFile();
        // The load result is ignored; with nothing loaded, every GetValue below returns its
        // default false, so the count starts at 0.
        _cfg.Load(SavePath); // fehlende Datei = alles ungesehen
        FoundCount = 0;
        foreach (string k in AllKeys)
            if ((bool)_cfg.GetValue("seen", k, false)) FoundCount++;
    }

    /// <summary>
    /// With no Settings instance the defaults apply (cards on, level 1), so cards are enabled;
    /// experience level 2 always turns them off.
    /// </summary>
    private static bool Enabled =>
        (Settings.Instance?.DiscoveryCardsEnabled ?? true)
        && (Settings.Instance?.ExperienceLevel ?? 1) != 2;

    /// <summary>Erstvorkommen melden. Zeigt die Karte genau einmal je Schlüssel.</summary>
    public static void Trigger(GameManager gm, string key)
    {
        // Only a node named exactly "GameManager" that is neither replaying nor a puppet may show
        // cards.
        if (gm == null || gm.Name != "GameManager" || gm.IsReplayPlayback || gm.IsPuppet) return;
        // Keine Karte in Live-, Raum- oder Turnier-Matches.
        if (GameManager.ActiveLiveMatchCode != "" || GameManager.ActiveRoomCode != ""
            || GameManager.ActiveTournamentCode != "") return;
        // Returning here leaves the key unseen, so the same occurrence can trigger a card later
        // once the minimal HUD is gone.
        if (TutorialDirector.MinimalHudActive) return;
        // Checked before loading; a trigger blocked by an open card is not recorded and can fire
        // again.
        if (_cardOpen || !Enabled) return;
        EnsureLoaded();
        if ((bool)_cfg.GetValue("seen", key, false)) return; // schon gesehen
        // Marking happens before showing, so a key counts as seen even if ShowCard bails out on a
        // missing tree.
        MarkSeenInternal(gm, key);
        ShowCard(gm, key);
    }

    /// <summary>Fortschritt still übernehmen (Tutorial behandelt das Vorkommen
    /// als gesehen) — kein Popup, kein Pausieren.</summary>
    public static void MarkSeen(Node host, string key)
    {
        // No gameplay filters here; only the seen check prevents counting the same key twice.
        EnsureLoaded();
        if ((bool)_cfg.GetValue("seen", key, false)) return;
        MarkSeenInternal(host, key);
        GD.Print($"✨ Entdeckung übernommen (Tutorial): {key} ({FoundCount}/{TotalCount})");
    }

    /// <summary>
    /// Callers must have loaded the file and confirmed the key is unseen, otherwise FoundCount
    /// would be raised twice for one key.
    /// </summary>
    private static void MarkSeenInternal(Node host, string key)
    {
        _cfg.SetValue("seen", key, true);
        // The whole file is written on every new discovery, so progress survives even if the game
        // is closed right after.
        _cfg.Save(SavePath);
        FoundCount++;
        // Statistik-Datensatz aktuell halten
        host?.GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService")
             ?.SetStat("discoveries_found", FoundCount);
    }

    /// <summary>
    /// Builds the card's node tree, pauses the game and wires both close paths to undo the pause.
    /// </summary>
    private static void ShowCard(GameManager gm, string key)
    {
        SceneTree tree = gm.GetTree();
        if (tree == null) return;
        (string title, string text) = TextFor(key);
        // The flag is set before pausing; both close handlers reset the flag and unpause together.
        _cardOpen = true;
        tree.Paused = true;
        // Makes the cursor visible so the player can reach the OK button even if gameplay had
        // captured or hidden it.
        Input.MouseMode = Input.MouseModeEnum.Visible;
        AcceptDialog dialog = new AcceptDialog();
        dialog.Title = Localization.T("✨ Entdeckt!");
        dialog.OkButtonText = Localization.T("Weiter!");
        dialog.Exclusive = true;
        dialog.ProcessMode = Node.ProcessModeEnum.Always; // Karte reagiert trotz Pause
        dialog.Theme = MenuTheme.Get();
        // OK-Button im Primär-Stil
        dialog.GetOkButton().ThemeTypeVariation = "PrimaryButton";
        // Parented to the tree root rather than to gm, so the card does not depend on the game
        // manager's place in the scene.
        tree.Root.AddChild(dialog);
        VBoxContainer col = new VBoxContainer();
        // 450 px minimum width leaves room for the 440 px wrapped body text below.
        col.CustomMinimumSize = new Vector2(450, 0);
        col.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(col);
        Label head = new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center };
        head.AddThemeFontSizeOverride("font_size", 22);
        head.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f, 1f));
        col.AddChild(head);
        // A key without a demo maps to null, and the card then shows only heading, text and
        // progress.
        Control demo = key switch
        {
            "linie" => new MiddleLineDemo(),
            "harmonie" => new HarmonyDemo(),
            "tausch" => new SwapDemo(),
            "stille" => new StilleDemo(),
            "gleichklang" => new GleichklangDemo(),
            "resonanz" => new ResonanzDemo(),
            "druckgold" => new DruckgoldDemo(),
            "maxspeed" => new MaxSpeedDemo(),
            "drehmoment" => new DrehmomentDemo(),
            _ => null
        };
        if (demo != null)
        {
            // Keeps the demo's _Process running while the tree is paused, otherwise the animation
            // would freeze.
            demo.ProcessMode = Node.ProcessModeEnum.Always;
            CenterContainer center = new CenterContainer();
            center.AddChild(demo);
            col.AddChild(center);
        }
        Label body = new Label { Text = text,
                                 AutowrapMode = TextServer.AutowrapMode.WordSmart,
                                 CustomMinimumSize = new Vector2(440, 0) };
        body.AddThemeFontSizeOverride("font_size", 14);
        col.AddChild(body);
        // FoundCount already includes this key because marking ran first, so the very first
        // discovery reads "1 of 9".
        Label prog = new Label { Text = string.Format(Localization.T("Entdeckung {0} von {1}"), FoundCount, TotalCount),
                                 HorizontalAlignment = HorizontalAlignment.Center };
        prog.AddThemeFontSizeOverride("font_size", 12);
        prog.AddThemeColorOverride("font_color", new Color(0.62f, 0.68f, 0.8f, 1f));
        col.AddChild(prog);
        // Schließen (OK oder Abbrechen) hebt die Pause wieder auf.
        dialog.Confirmed += () =>
        {
            if (!_cardOpen) return;
            _cardOpen = false;
            tree.Paused = false;
            if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
        };
        dialog.Canceled += () =>
        {
            if (!_cardOpen) return;
            _cardOpen = false;
            tree.Paused = false;
            if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
        };
        dialog.PopupCentered();
        GD.Print($"✨ Entdeckung gezeigt: {key} ({FoundCount}/{TotalCount})");
    }

    /// <summary>
    /// Unknown keys fall through to default and get a sparkle title with the raw key as unlocalized
    /// body text.
    /// </summary>
    private static (string title, string text) TextFor(string key)
    {
        switch (key)
        {
            case "linie":
                return (Localization.T("⚖️ Die wandernde Linie"), Localization.T("Du hast mehrere Steine mehr auf EINER Seite gesetzt — darum ist die goldene Linie gewandert und hat der vollen Seite Platz genommen. Sie ist das Herz des Spiels: Spiele beide Seiten im Wechsel, dann bleibt sie ruhig. Mehrfach-Abbau gleicht deine Balance wieder aus."));
            case "harmonie":
                return (Localization.T("✨ Harmonie"), Localization.T("Oben geklärt, dann unten (oder umgekehrt) — das ist eine Harmonie! Sie gibt Bonuspunkte, holt die Linie Richtung Mitte zurück, und jede weitere in Folge erhöht die Combo (×2, ×3 …). Aber bleib dran: Der Gegenzug muss innerhalb der nächsten 4 Steine kommen."));
            case "tausch":
                return (Localization.T("🔄 Der Seiten-Tausch"), Localization.T("Beide aktiven Steine haben die Seite gewechselt! Perfekt, wenn ein Stein oben nutzlos, unten aber ideal wäre. Der Tausch kostet eine Ladung: +1 pro geklärter Linie (+1 extra bei Harmonie, maximal 3 auf Vorrat) — höchstens einmal pro Stein."));
            case "stille":
                return (Localization.T("🌬️ Die Stille"), Localization.T("Vor deinem letzten Clear hast du 4 Sekunden lang keinen Stein gesetzt — und dafür gerade +20 % Bonus kassiert! Bedacht schlägt Hektik: Wer vor dem entscheidenden Stein kurz innehält, klärt wertvoller. Der 🌬️-Chip an der Mittellinie zeigt dir, wann die Stille bereit ist."));
            case "gleichklang":
                return (Localization.T("🤝 Der Gleichklang"), Localization.T("Beide Seiten haben innerhalb von 1,5 Sekunden je einen Stein gesetzt — dafür gab es soeben einen Sofort-Bonus (+40 × Takt). Echtes Beidhand-Spiel zahlt sich aus: Je höher dein Takt, desto wertvoller wird jeder Gleichklang."));
            case "resonanz":
                return (Localization.T("🪞 Die Resonanz"), Localization.T("Deine geklärte Linie hatte gefüllte Zellen in ihrer SPIEGELREIHE — gleiche Spalten, gleicher Abstand zur Mittellinie, andere Seite. Jedes Spiegel-Paar gibt Bonuspunkte (× Takt!). Meister bauen spiegelbildlich: erst die Spiegelreihe füllen, dann drüben klären."));
            case "druckgold":
                return (Localization.T("⛏️ Druckgold"), Localization.T("Deine Seite stand unter Druck (wenig Baufläche) — und du hast trotzdem sauber gesetzt, ohne neue Lücke: Der Stein ist vergoldet! Gold bleibt liegen und wandert mit der Linie; eine Linie mit Gold zählt beim Abräumen DOPPELT. Unter Druck entsteht Gold — maximal 4 pro Druck-Phase."));
            case "maxspeed":
                return (Localization.T("⚡ MAX SPEED"), Localization.T("Takt 21 — schneller wird es nicht mehr! Ab hier steht das Tempo, aber die Punkte steigen mit jedem weiteren Takt ungebremst. Jetzt zählt nur noch eins: Wie lange hältst du das aus? Deine längste MAX-Zeit steht in der Statistik — und im Duo-Turm wartet die Tempo-Legende."));
            case "drehmoment":
                return (Localization.T("🌀 Das Drehmoment"), Localization.T("Du hast einen Stein in seine Nische GEDREHT — er passte nicht von oben hinein, nur die Drehung im letzten Moment brachte ihn unter den Überhang. Genau das ist ein Drehmoment: Der komplette Clear zählt DOPPELT. Wichtig ist nur die letzte Aktion — drehst du ihn hinein und lässt ihn einrasten, gehört der Bonus dir. Mehrfaches Nachdrehen ist erlaubt."));
            default:
                return ("✨", key);
        }
    }
}

/// <summary>
/// Mini-Animation (159 × 148): Steine fallen mit steigendem Takt immer
/// schneller, bis Takt 21 erreicht ist — dann steht das Tempo.
/// </summary>
public partial class MaxSpeedDemo : Control
{
    /// <summary>
    /// 11 px cells on a 13 × 10 grid give 143 × 110 px; with margins this becomes the 159 × 148
    /// size stated above.
    /// </summary>
    private const float Cell = 11f;
    private const int Cols = 13, Rows = 10;
    private const float LoopSeconds = 7f;
    private double _t = 0;

    public override void _Ready()
    {
        // 16 px of horizontal margin (8 on each side) and 38 px extra height leave room for the
        // caption under the grid.
        CustomMinimumSize = new Vector2(Cols * Cell + 16, Rows * Cell + 38);
        // Ignore lets clicks pass through so the demo never blocks the dialog's buttons.
        MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // While hidden, time stands still and nothing is redrawn.
        if (!IsVisibleInTree()) return;
        _t += delta;
        // Subtracting rather than zeroing keeps the overshoot, e.g. 7.02 becomes 0.02; this
        // assumes a single frame shorter than the loop.
        if (_t > LoopSeconds) _t -= LoopSeconds;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8, oy = 8;
        // Draws one cell inset by 1 px on each side, leaving a 2 px gap between neighbours.
        void CellRect(float col, float row, Color c)
        {
            DrawRect(new Rect2(ox + col * Cell + 1, oy + row * Cell + 1, Cell - 2, Cell - 2), c, true);
        }
        float w = Cols * Cell, h = Rows * Cell;
        // The gold line sits on row 5, so each stone falls from row 0 to row 4 and lands just
        // above it.
        int floorRow = 5;
        float floorY = oy + floorRow * Cell;
        DrawRect(new Rect2(ox - 4, oy - 4, w + 8, h + 8), new Color(0.03f, 0.05f, 0.09f, 0.95f), true);

        // Ab 3,3 s ist Takt 21 erreicht: jeder Stein fällt gleich schnell
        bool paused = t >= 3.3f;
        // Tempo label: 19 until 1.5 s, 20 until 2.6 s, then 21 for the rest of the loop.
        int topic = t < 1.5f ? 19 : t < 2.6f ? 20 : 21;
        // Start time of the current fall; after 3.3 s falls repeat every 0.7 s, e.g. t = 4.5 gives
        // floor(1.2 / 0.7) = 1 and a start of 4.0 s.
        float sStart = t < 1.5f ? 0f : t < 2.6f ? 1.5f : t < 3.3f ? 2.6f : 3.3f + Mathf.Floor((t - 3.3f) / 0.7f) * 0.7f;
        // Fall durations shrink from 1.5 s to 1.1 s to 0.7 s, then stay at 0.7 s, which shows
        // speed capping at tempo 21.
        float sDur = t < 1.5f ? 1.5f : t < 2.6f ? 1.1f : 0.7f;
        // Fraction 0–1 of the current fall; the clamp holds the stone on the floor if a phase ends
        // before the fall does.
        float prog = Mathf.Clamp((t - sStart) / sDur, 0f, 1f);
        // Start times map to columns 2–10: 0 s gives 2, 1.5 s gives floor(5.55) = 5 and column 7,
        // 2.6 s gives floor(9.62) % 9 = 0 and column 2, 3.3 s gives 12 % 9 = 3 and column 5.
        float col0 = 2 + Mathf.Floor(sStart * 3.7f) % 9f;   // variiert je Stein

        CellRect(col0, Mathf.Lerp(0, floorRow - 1, prog), TopColor);
        DrawLine(new Vector2(ox, floorY), new Vector2(ox + w, floorY), Gold, 3f);
        DrawString(ThemeDB.FallbackFont, new Vector2(ox + 4, oy + 14),
            string.Format(Tr("Takt {0}"), topic), HorizontalAlignment.Left, -1, 14,
            paused ? Gold : new Color(0.8f, 0.85f, 0.95f));

        if (paused)
        {
            // Oscillates between 0.4 and 1.0 and drives both the frame alpha and the "MAX" text
            // alpha.
            float pulse = 0.7f + 0.3f * Mathf.Sin(t * 10f);
            // The false fill flag draws only a 2.5 px outline around the grid.
            DrawRect(new Rect2(ox - 4, oy - 4, w + 8, h + 8), new Color(Gold, 0.25f * pulse), false, 2.5f);
            DemoText.Center(this, "⚡ MAX", ox, w, floorY - 10f, 20, new Color(Gold, pulse));
            DemoText.Center(this, Tr("Tempo steht — Punkte steigen weiter"),
                ox, w, floorY + 16, 11, new Color(0.85f, 0.89f, 0.97f));
        }
        DemoText.Center(this, Tr("Takt 21 = Deckel: Wie lange hältst du das aus?"),
            ox, w, oy + h + 16, 12, new Color(0.7f, 0.76f, 0.86f));
    }

    private static readonly Color TopColor = new Color(0.45f, 0.68f, 0.9f);
    private static readonly Color Gold = new Color(1.0f, 0.85f, 0.35f);
}

/// <summary>
/// Mini-Animation für das Drehmoment (159 × 148): Der Stein fällt, bleibt am
/// Überhang hängen und kommt erst mit einer Drehung in die Nische darunter.
/// </summary>
public partial class DrehmomentDemo : Control
{
    private const float Cell = 11f;
    private const int Cols = 13, Rows = 10;
    private const float LoopSeconds = 7f;
    private double _t = 0;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(Cols * Cell + 16, Rows * Cell + 38);
        MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        _t += delta;
        if (_t > LoopSeconds) _t -= LoopSeconds;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8, oy = 8;
        void CellRect(float col, float row, Color c)
        {
            DrawRect(new Rect2(ox + col * Cell + 1, oy + row * Cell + 1, Cell - 2, Cell - 2), c, true);
        }
        float w = Cols * Cell, h = Rows * Cell;
        // Here the gold line is on row 7; the row above it is the one the clear removes.
        int floor = 7; // Mittellinie auf Zeile 7
        float floorY = oy + floor * Cell;
        DrawRect(new Rect2(ox - 4, oy - 4, w + 8, h + 8), new Color(0.03f, 0.05f, 0.09f, 0.95f), true);

        // Phase 1: Stein fällt (0,0–1,6) und wackelt am Überhang (1,6–2,4)
        float rot = Mathf.Clamp(t / 1.6f, 0f, 1f);
        // Over the 0.8 s wobble window the sine argument runs from 0 to 2π, giving one full
        // left-right swing.
        float wobble = (t >= 1.6f && t < 2.4f) ? Mathf.Sin((t - 1.6f) * Mathf.Pi / 0.8f * 2f) : 0f;
        // Phase 2: Drehung in die Nische (2,4–3,4), Aufleuchten (3,4–4,2), Clear ab 4,2
        float wipe = Mathf.Clamp((t - 2.4f) / 1.0f, 0f, 1f);
        bool held = t >= 3.4f && t < 4.2f;
        bool done = t >= 4.2f;
        // Fades the "×2!" text in over half a second after the clear.
        float big = done ? Mathf.Clamp((t - 4.2f) / 0.5f, 0f, 1f) : 0f;

        if (!done)
            for (int c = 0; c < Cols; c++)
            {
                // Column 6 of row 6 stays empty as the niche the stone must end up in.
                if (c == 6) continue; // Nische unter dem Überhang bleibt frei
                CellRect(c, floor - 1, held ? Colors.White : new Color(TopColor, 0.55f));
            }
        // The overhang at row 5, column 6 is drawn in every phase, even after the clear.
        CellRect(6, floor - 2, Overhang); // der Überhang

        // Der Stein: fällt, wackelt am Überhang und dreht sich dann in die Nische.
        if (!done)
        {
            // Grid coordinates: start at (8, 1), pause at (8, 5) beside the overhang, end in the
            // niche at (6, 6).
            Vector2 nicheCell = new Vector2(8, floor - 6);   // Startposition oben
            Vector2 topCell = new Vector2(8, floor - 2);   // neben dem Überhang
            Vector2 holeCell = new Vector2(6, floor - 1);   // Nische unter dem Überhang
            Vector2 cellPos;
            float rot4 = 0f;
            if (wipe <= 0f)
            {
                // During the fall and wobble, wipe is 0 and the stone shifts sideways by at most
                // 0.18 cells.
                cellPos = nicheCell.Lerp(topCell, rot); cellPos.X += wobble * -0.18f;
            }
            else
            {
                float e = Mathf.SmoothStep(0, 1, wipe);
                // X uses e while Y uses e²; at e = 0.5 the stone is already at column 7 but only
                // at row 5.25, so it slides under the overhang before dropping.
                cellPos = new Vector2(Mathf.Lerp(topCell.X, holeCell.X, e), Mathf.Lerp(topCell.Y, holeCell.Y, e * e));
                rot4 = e * Mathf.Pi; // dreht sich mit dem Weg um 180°
            }
            // Pixel centre of the stone's cell, the pivot for the rotation below.
            Vector2 pos = new Vector2(ox + (cellPos.X + 0.5f) * Cell, oy + (cellPos.Y + 0.5f) * Cell);
            // The rectangle is drawn around the origin, so this transform rotates it about its own
            // centre; it is reset afterwards so the gold line and texts stay unrotated.
            DrawSetTransform(pos, rot4, Vector2.One);
            DrawRect(new Rect2(-(Cell - 2) / 2, -(Cell - 2) / 2, Cell - 2, Cell - 2), held ? Colors.White : Piece, true);
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            // The swirl marker appears only while the rotation is in progress, not before or after
            // it.
            if (wipe > 0f && wipe < 1f) // während der Drehung
                DrawString(ThemeDB.FallbackFont, pos + new Vector2(-8, -14), "🌀",
                    HorizontalAlignment.Left, -1, 14, new Color(Colors.White, 0.9f));
        }

        // Drawn after the stone so the gold line stays visible on top of it.
        DrawLine(new Vector2(ox, floorY), new Vector2(ox + w, floorY), Gold, 3f);

        if (big > 0f)
        {
            float pulse = 0.75f + 0.25f * Mathf.Sin(t * 9f);
            DemoText.Center(this, "×2!", ox, w, floorY - 12, 18, new Color(Gold, big * pulse));
        }
        DemoText.Center(this, Tr("Passt nicht von oben? REINDREHEN — der Clear zählt ×2"),
            ox, w, oy + h + 16, 12, new Color(0.7f, 0.76f, 0.86f));
    }

    private static readonly Color TopColor = new Color(0.45f, 0.68f, 0.9f);
    private static readonly Color Overhang = new Color(0.30f, 0.45f, 0.62f);
    private static readonly Color Piece = new Color(0.8f, 0.6f, 1.0f);
    private static readonly Color Gold = new Color(1.0f, 0.85f, 0.35f);
}
