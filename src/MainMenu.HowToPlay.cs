/*
 * Builds the main menu's dialogs in code: a paged game manual with a tutorial button and a
 * first-run opt-out, a duel "ready" prompt, and a duel join dialog that offers a board of open
 * duels and a code field. It also has a helper that turns a replay file into a duel code. Each
 * dialog is created, added as a child, styled, popped up centered, and queued for freeing once it
 * turns hidden. In the join dialog, one openDuels array and one joinByCode delegate are shared by
 * the board loader, the filter field and the start button, and short-lived DuelDialogState objects
 * do the board drawing and joining. Network requests are made only when
 * PrivacySettings.OnlineAllowed is true.
 */
using Godot;
using System;

public partial class MainMenu : Control
{
    /// <summary>
    /// Opens the paged manual. firstRun adds the "don't show again" checkbox and records the
    /// outcome on close. onClosed runs after closing unless the tutorial was picked. startPage
    /// picks the first page shown.
    /// </summary>
    private void ShowHowToPlayDialog(bool firstRun = false, Action onClosed = null, int startPage = 0)
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("Spielanleitung");
        dialog.Size = new Vector2I(640, 560);
        dialog.OkButtonText = Tr("Schließen");
        // The dialog is parented to the menu, so it lives in the menu's tree until its own close
        // handler queues it for freeing.
        AddChild(dialog);
        StyleMenuDialog(dialog);

        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(content);

        // Seiten der Reihe nach — mit Zurück/Weiter blätterbar
        string[] pages = {
            // 1 — Konzept
            Tr("[center][font_size=20]🎮 Das duale Spielfeld[/font_size][/center]\n\n" +
                "DuoFall ist ein Fall-Block-Puzzle mit einem Dreh: Du spielst [b]zwei Spielfelder gleichzeitig[/b].\n\n" +
                "• Im [color=#8cd0ff]oberen Bereich[/color] fallen die Steine nach [b]unten[/b] zur Mittellinie.\n" +
                "• Im [color=#ffb878]unteren Bereich[/color] steigen die Steine nach [b]oben[/b] zur Mittellinie.\n\n" +
                "Beide Stapel wachsen aufeinander zu. Volle Reihen werden abgebaut — egal in welchem Bereich."),
            // 2 — Mittellinie
            Tr("[center][font_size=20]⚖️ Die Mittellinie[/font_size][/center]\n\n" +
                "Die leuchtende Linie in der Mitte ist das Herz des Spiels:\n\n" +
                "• Platzierst du [b]3+ Steine mehr[/b] in einem Bereich, [b]verschiebt sich die Mittellinie[/b] — samt allen Steinen!\n" +
                "• Der überfüllte Bereich verliert Platz, der andere gewinnt.\n" +
                "• [b]Doppel-Clears und mehr[/b] gleichen deine Balance wieder aus.\n\n" +
                "[b]Die Linie warnt dich:[/b]\n" +
                "• [color=#8cd0ff]Eisblau[/color] = oben drückt, [color=#ffb878]Orange[/color] = unten drückt\n" +
                "• [b]Schnelles Pulsieren + Zittern[/b] = die nächste einseitige Platzierung verschiebt!\n" +
                "• [color=#ff5050]Rot[/color] = der Druck staut sich (kein Platz zum Verschieben)"),
            // 3 — Harmonie & Resonanz
            Tr("[center][font_size=20]✨ Harmonie & Resonanz[/font_size][/center]\n\n" +
                "[b]⚖️ Harmonie:[/b] Kläre abwechselnd oben und unten! Jeder Wechsel-Clear gibt Bonuspunkte, die Mittellinie schnappt zur Mitte zurück — und die [b]Combo wächst[/b]: x2, x3, x4 … Die pulsierende Umrandung zeigt dir, auf welcher Seite der nächste Harmonie-Bonus wartet.\n\n" +
                "[b]Wichtig — das Harmonie-Fenster:[/b] Der Gegenseiten-Clear muss innerhalb der nächsten [b]4 Steine[/b] kommen, sonst reißt die Kette. Der kleine [b]⚖️-Zähler am Ende der Mittellinie[/b] zeigt, wie viele Steine dir bleiben.\n\n" +
                "[b]🪞 Resonanz:[/b] Beim Clear zählt die [b]Spiegelreihe[/b] deiner Linie — gleiche Spalten, gleicher Abstand zur Mittellinie, andere Seite. Jede dort gefüllte Zelle ist ein [b]Resonanz-Paar[/b] und gibt Bonuspunkte (Formen egal, nur die Silhouette zählt). Erst die Spiegelreihe vorbereiten, dann drüben klären — Meister bauen spiegelbildlich!\n\n" +
                "[b]🌬️ Stille:[/b] Halte vor dem entscheidenden Stein [b]4 Sekunden[/b] inne (kein Stein setzt auf) — der Chip „🌬️ Stille“ erscheint an der Mittellinie. Klärt dein nächster Stein, gibt es [b]+20 % auf diesen Clear[/b]. Bedacht schlägt Hektik.\n\n" +
                "[b]🤝 Gleichklang:[/b] Setzen beide Seiten innerhalb von [b]1,5 Sekunden[/b] je einen Stein, gibt es sofort einen kleinen Bonus (+40 × Takt). Belohnt echtes Beidhand-Spiel.\n\n" +
                "[b]⛏️ Druckgold:[/b] Steht die Mittellinie stark gegen eine Seite (wenig Platz), ist sie [b]unter Druck[/b] — wer dort sauber setzt (ohne neue Lücke), [b]vergoldet den Stein[/b] (max. 4 pro Druck-Phase). Gold bleibt liegen; eine Linie mit Gold zählt beim Abräumen [b]doppelt[/b]. Das Risiko-Manöver für Könner: absichtlich in die Enge, präzise bauen, per Harmonie zurück — dann ernten.\n\n" +
                "[b]★ DuoClear:[/b] 4 Linien auf einmal — die Königsdisziplin."),
            // 4 — Zahlen & Takt
            Tr("[center][font_size=20]📊 Die Zahlen verstehen[/font_size][/center]\n\n" +
                "[b]Punkte = Können.[/b] Sie steigen mit dem Takt (Tempo-Multiplikator!), mit Harmonie-Ketten und Resonanz. In [b]Duellen[/b] (gleicher Seed) zählt darum der Punktestand.\n\n" +
                "[b]Linien = Fleiß.[/b] Sie zählen zum 🌍 Community-Ziel, schalten Mitsprache frei (💡 Vorschläge ab 50, 🗳️ Abstimmen ab 10 Linien) und tragen den 🗼 Duo-Turm.\n\n" +
                "[b]🥁 Takt = Tempo.[/b] Steigt alle [b]12 Linien[/b] ODER alle [b]90 Sekunden[/b] — was zuerst kommt. Die Uhr hebt dich höchstens bis [b]Takt 7[/b]; darüber zählt nur Können. Schnelles Abbauen bringt dich also früher in hohe Takte, und dort zählt jede Linie mehr. Die Mittellinie pulsiert im Takt. Höher einsteigen ([b]Start-Takt[/b]) darf, wer den Takt schon einmal erreicht hat.\n\n" +
                "[b]💠 Duo-Wert (0–1000) = Meisterschaft.[/b] Vier Disziplinen: Balance halten, Harmonien ketten, Punkte pro Stein, sauber abbauen. 900+ ist Meister-Territorium. Dein Schnitt steht im Hauptmenü — ab 5 Online-Spielern samt Welt-Vergleich."),
            // 5 — Steuerung (belegungs-bewusst: zeigt aktuelle Taste)
            BuildManualControlsPage(),
            // 6 — Profi-Taktik
            Tr("[center][font_size=20]💡 Taktik-Tipps[/font_size][/center]\n\n" +
                "[b]🔮 Die Vorschau gilt für BEIDE Felder:[/b] Es gibt EINEN Steinvorrat — der nächste Stein geht an die Seite, die zuerst setzt. Wer vorausplant, ›reserviert‹ sich den passenden Stein für das richtige Feld!\n\n" +
                "[b]⚖️ Harmonie vorbereiten:[/b] Baue BEIDE Abbauten fertig, BEVOR du den ersten klärst — das 4-Steine-Fenster läuft schneller ab, als man denkt.\n\n" +
                "[b]🪞 Resonanz planen:[/b] Fülle erst die Spiegelreihe (gleicher Abstand, andere Seite) fast voll, DANN kläre drüben — jede gespiegelte Zelle zahlt mit.\n\n" +
                "[b]🔄 Tausch als Rettung:[/b] Der Tausch wirft beide Steine frisch von den Enden ein. Perfekt, wenn ein Stein oben nutzlos, unten aber ideal wäre. Harmonien laden ihn auf.\n\n" +
                "[b]🥁 Mut zum Takt:[/b] Höherer Takt bringt mehr Punkte pro Linie — Duelle gewinnt Risiko, nicht Vorsicht.\n\n" +
                "[b]⚡ Die Linie als Werkzeug:[/b] Ein bewusster Mittellinien-Schub kann Platz schaffen, wenn die volle Seite gleich abräumt — Timing ist alles.\n\n" +
                "[b]⚔️ Geheimtipp Duell:[/b] Nach jedem Spielende kopiert ›Herausfordern‹ einen Duell-Code für Freunde — exakt dieselben Steine, wer schafft mehr Punkte?"),
            // 7 — Boni im Detail UND wie sie zusammenwirken
            Tr("[center][font_size=20]💰 Was ist was wert?[/font_size][/center]\n\n" +
                "[b]Der Clear — alles multipliziert sich:[/b]\n" +
                "• 1 Linie [b]100[/b] · 2 Linien [b]300[/b] · 3 Linien [b]500[/b] · DuoClear [b]800[/b]\n" +
                "• × Harmonie-Kette: ×1,5 / ×2 / ×2,5 … bis [b]×4[/b] (Kette 6)\n" +
                "• × [b]2[/b] bei Druckgold in der Linie\n" +
                "• × dein [b]Takt[/b] — der große Hebel: dieselbe Linie zählt auf Takt 8 achtmal so viel wie auf Takt 1\n\n" +
                "[b]Obendrauf — wird addiert, nichts verschluckt sich:[/b]\n" +
                "• 🌬️ Stille: [b]+20 %[/b] auf genau diesen Clear (nach 4 s Innehalten)\n" +
                "• 🤝 Gleichklang: [b]+40 × Takt[/b] sofort (beide Seiten binnen 1,5 s)\n" +
                "• 🪞 Resonanz: [b]+12 × Takt je Spiegel-Paar[/b] · Vollresonanz ×3\n" +
                "• Soft Drop +1, Hard Drop +2 je Zeile\n\n" +
                "[b]Beispiel (Takt 5):[/b] Doppel-Clear mit Gold in Harmonie-Kette ×2:\n" +
                "300 × 2 × 2 × 5 = [b]6.000[/b] — mit Stille davor sogar +1.200 obendrauf."),
            // 8 — Spielmodi
            Tr("[center][font_size=20]🏁 Spielmodi[/font_size][/center]\n\n" +
                "• [b]Marathon:[/b] Endlos mit steigendem Tempo. Start-Takt (erspielbar!), Level-Layout und Hintergrund wählbar.\n" +
                "• [b]Sprint:[/b] Maximale Punkte in 1-120 Minuten.\n" +
                "• [b]Daily Challenge:[/b] Jeden Tag weltweit dieselben Steine und dasselbe Ziel — mit Welt-Quote der Schaffer.\n" +
                "• [b]🧘 Zen:[/b] Ohne Game Over — eine volle Seite wird sanft geleert. Üben im Fluss; Linien zählen fürs Community-Ziel.\n" +
                "• [b]Herausforderung:[/b] Eigene Regeln + teilbarer Seed — gleicher Seed, gleiches Spiel: fordere deine Freunde heraus!\n" +
                "• [b]⚡ Live-Match:[/b] Online → Code teilen, beide BEREIT, gleichzeitig dieselben Steine — mit Live-Blick aufs Gegnerfeld!\n" +
                "• [b]👻 Geist-Duell:[/b] Nimm ein Duell oder Replay an — der fremde Lauf spielt als Mini-Feld synchron neben dir.\n" +
                "• [b]🏠 Couch-Modus:[/b] Split-Screen oder Hot Seat, 2-4 Spieler an einem Rechner.\n" +
                "• [b]⚡ Versus-Angriff:[/b] Im lokalen Mehrspieler verschieben deine Doppel-/Dreifach-Clears die [b]gegnerische[/b] Mittellinie! (im Startmenü abschaltbar)\n\n" +
                "[i]Tipp: Höherer Start-Takt bringt mehr Punkte pro Linie.[/i]")
        };
        // FitContent is off and the minimum size is fixed, so the label keeps the same area on
        // every page instead of growing or shrinking with each page's text.
        var label = new RichTextLabel();
        label.BbcodeEnabled = true;
        label.FitContent = false;
        label.CustomMinimumSize = new Vector2(590, 400);
        content.AddChild(label);

        // Out-of-range start pages are pulled into range. With the eight pages above, a startPage
        // of 12 opens page index 7 (the last) and -3 opens index 0.
        int currentPage = Mathf.Clamp(startPage, 0, pages.Length - 1);

        // Blätter-Leiste: [◀ Zurück]  Seite X / N  [Weiter ▶]
        var pager = new HBoxContainer();
        pager.AddThemeConstantOverride("separation", 12);
        pager.Alignment = BoxContainer.AlignmentMode.Center;
        content.AddChild(pager);

        var prevButton = new Button();
        prevButton.Text = Tr("◀ Zurück");
        prevButton.CustomMinimumSize = new Vector2(110, 38);
        // These starting values only matter until ShowPage runs below, which sets both buttons and
        // the page counter from currentPage. With startPage 3 the counter then reads "4 / 8".
        prevButton.Disabled = true;
        pager.AddChild(prevButton);

        var pageInfo = new Label();
        pageInfo.Text = $"1 / {pages.Length}";
        pageInfo.VerticalAlignment = VerticalAlignment.Center;
        pager.AddChild(pageInfo);

        var nextButton = new Button();
        nextButton.Text = Tr("Weiter ▶");
        nextButton.CustomMinimumSize = new Vector2(110, 38);
        pager.AddChild(nextButton);

        // Local function over captured state: both pager handlers change the same currentPage
        // variable and call this to redraw the text, the counter and the enabled state of both
        // buttons.
        void ShowPage()
        {
            label.Text = pages[currentPage];
            pageInfo.Text = $"{currentPage + 1} / {pages.Length}";
            prevButton.Disabled = currentPage <= 0;
            nextButton.Disabled = currentPage >= pages.Length - 1;
        }

        prevButton.Pressed += () =>
        {
            // The bounds check keeps the index valid even if the handler fires while the button
            // should be disabled.
            if (currentPage > 0)
            {
                currentPage--;
                ShowPage();
            }
        };
        // Mirrors the back button: it advances only while a later page exists, so currentPage
        // never passes pages.Length - 1.
        nextButton.Pressed += () =>
        {
            if (currentPage < pages.Length - 1)
            {
                currentPage++;
                ShowPage();
            }
        };
        ShowPage();

        // Captured flag, read later by the close handler to choose between starting the tutorial
        // and running onClosed.
        bool tutorialChosen = false;
        var tutorialButton = new Button();
        tutorialButton.Text = Tr("🎓 Tutorial starten (Schritt für Schritt)");
        tutorialButton.CustomMinimumSize = new Vector2(280, 42);
        var tutorialCenter = new CenterContainer();
        tutorialCenter.AddChild(tutorialButton);
        content.AddChild(tutorialCenter);
        tutorialButton.Pressed += () =>
        {
            tutorialChosen = true;
            // Hiding the dialog fires VisibilityChanged, so the tutorial path goes through the
            // same close handler as every other way of closing.
            dialog.Hide();
        };

        // Stays null unless firstRun, and the close handler treats null as "not ticked".
        CheckBox dontShow = null;
        if (firstRun)
        {
            dontShow = new CheckBox();
            dontShow.Text = Tr("Diese Anleitung beim Spielstart nicht mehr automatisch anzeigen");
            // Pre-ticked, so on a first run the manual is hidden next time unless the player
            // unticks it.
            dontShow.ButtonPressed = true;
            var dontShowCenter = new CenterContainer();
            dontShowCenter.AddChild(dontShow);
            content.AddChild(dontShowCenter);
        }

        bool confirmed = false;
        // With automatic hiding turned off, the Confirmed handler sets confirmed before it hides
        // the dialog itself, so the close handler sees the OK press. Closing through the window's
        // close button hides the dialog without Confirmed, and confirmed stays false.
        dialog.DialogHideOnOk = false;
        dialog.Confirmed += () =>
        {
            confirmed = true;
            dialog.Hide();
        };
        // This event also fires when the dialog is shown. The early return leaves only the
        // transition to hidden, where the close outcome is reported once and the dialog is freed.
        dialog.VisibilityChanged += () =>
        {
            // The validity check skips the handler once the dialog is already being freed.
            if (!GodotObject.IsInstanceValid(dialog) || dialog.Visible) return;
            bool hideNextTime = dontShow != null && dontShow.ButtonPressed;
            OnHowToPlayClosed(firstRun, hideNextTime, tutorialChosen, confirmed, onClosed);
            // Freed only after OnHowToPlayClosed has read the checkbox and the flags.
            dialog.QueueFree();
        };
        dialog.PopupCentered();
        // Focus starts on the forward button, so keyboard or gamepad confirm goes to the next page
        // right away.
        nextButton.GrabFocus();
    }

    /// <summary>
    /// Returns a new style on each call: a dark, mostly opaque card with a faint blue 1-pixel
    /// border, 10-pixel rounded corners, and padding of 14 at the sides and 10 at the top and
    /// bottom.
    /// </summary>
    private StyleBoxFlat CreateCornerCardStyle()
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.11f, 0.17f, 0.92f),
            BorderColor = new Color(0.4f, 0.6f, 1f, 0.22f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10
        };
        style.ContentMarginLeft = 14f;
        style.ContentMarginTop = 10f;
        style.ContentMarginRight = 14f;
        style.ContentMarginBottom = 10f;
        return style;
    }

    /// <summary>
    /// Builds the controls page from the live key bindings. Each placeholder gets the
    /// InputManager's current label for that action, or a fixed default key when no label is
    /// available.
    /// </summary>
    private string BuildManualControlsPage()
    {
        // The lookup searches the whole tree recursively, with owned set to false, so nodes added
        // at runtime without an owner are also found. If there is no tree or no InputManager, im
        // is null and every key uses its fallback.
        var im = GetTree()?.Root?.FindChild("InputManager", true, false) as InputManager;
        string K(InputAction action, string fallback)
        {
            string key = im?.GetKeyLabelFor(action);
            // An empty label or "?" counts as unbound and uses the fallback. Otherwise every "Kp"
            // in the label is replaced with "Num ".
            if (!string.IsNullOrEmpty(key) && key != "?")
                return key.Replace("Kp", "Num ");
            return fallback;
        }
        // The template is translated before formatting, so each translation must keep placeholders
        // {0}–{12}. The arguments follow that order: six top-field actions, six bottom-field
        // actions, then swap.
        return string.Format(Tr("[center][font_size=20]⌨️ Steuerung[/font_size][/center]\n\n" +
            "[b]Oberer Bereich:[/b]\n" +
            "• {0}/{1}: Bewegen   • {2}: Soft Drop   • {3}: Hard Drop   • {4}/{5}: Drehen\n\n" +
            "[b]Unterer Bereich:[/b]\n" +
            "• {6}/{7}: Bewegen   • {8}: Soft Drop   • {9}: Hard Drop   • {10}/{11}: Drehen\n\n" +
            "[b]Spezial:[/b]\n" +
            "• {12}: Steine tauschen — Top- und Bottom-Stein wechseln die Seite! Kostet eine [b]Tausch-Ladung[/b]: +1 pro geklärter Linie (+1 extra bei Harmonie, max 3 auf Vorrat), höchstens 1 Tausch pro Stein. Status im HUD unter Balance.\n" +
            "• ESC oder Gamepad-Start: Pause\n\n" +
            "Gamepad wird unterstützt; Tasten sind in den Settings anpassbar — diese Seite zeigt immer deine aktuelle Belegung.\n" +
            "[i]Wird ein Controller getrennt (Batterie leer), pausiert das Spiel automatisch.[/i]"),
            K(InputAction.TopMoveLeft, "A"), K(InputAction.TopMoveRight, "D"),
            K(InputAction.TopSoftDrop, "S"), K(InputAction.TopHardDrop, "W"),
            K(InputAction.TopRotateLeft, "Q"), K(InputAction.TopRotateRight, "E"),
            K(InputAction.BottomMoveLeft, "J"), K(InputAction.BottomMoveRight, "L"),
            K(InputAction.BottomSoftDrop, "K"), K(InputAction.BottomHardDrop, "I"),
            K(InputAction.BottomRotateLeft, "U"), K(InputAction.BottomRotateRight, "O"),
            K(InputAction.SwapPieces, "Space"));
    }

    private void CreateChallenge()
    {
        GD.Print("Challenge-Erstellung noch nicht implementiert");
    }

    /// <summary>
    /// Asks for confirmation before a duel. onStart runs only on the OK button, and cancelling or
    /// closing just frees the dialog without calling it.
    /// </summary>
    private void ShowDuelReadyDialog(string summary, Action onStart)
    {
        var ready = new ConfirmationDialog();
        ready.Title = Tr("⚔️ Bereit?");
        ready.OkButtonText = Tr("Bereit — los!");
        ready.CancelButtonText = Tr("Noch nicht");
        StyleMenuDialog(ready);
        AddChild(ready);
        // The summary text wraps at 380 pixels in a light blue-white color.
        var summaryLabel = MakeWrapLabel(summary, 380f, 14, new Color(0.88f, 0.92f, 1f));
        ready.AddChild(summaryLabel);
        ready.Confirmed += () => onStart?.Invoke();
        ready.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(ready) && !ready.Visible)
                ready.QueueFree();
        };
        ready.PopupCentered();
    }

    /// <summary>
    /// Reads a replay file and returns a duel code, or null. The first line must be a JSON object
    /// with "seed". "layout" defaults to 0 and "stl" defaults to 1. A later line must hold an "end"
    /// object with "score". Example: a header with seed 42 and layout 2, plus a line whose end
    /// score is 1500, gives "DUO1:42:2:1500:1".
    /// </summary>
    private static string TryBuildDuelCodeFromReplay(string path)
    {
        // Null is returned when the file cannot be opened. The using declaration closes the file
        // on every return path.
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (file == null) return null;

        // JSON numbers come back as doubles, which is why every numeric field below is read with
        // AsDouble and then cast.
        Variant header = Json.ParseString(file.GetLine());
        if (header.VariantType != Variant.Type.Dictionary) return null;
        var headerDict = header.AsGodotDictionary();
        if (!headerDict.TryGetValue("seed", out Variant seed)) return null;
        int layout = headerDict.TryGetValue("layout", out Variant layoutValue) ? (int)layoutValue.AsDouble() : 0;
        int startLevel = headerDict.TryGetValue("stl", out Variant stlValue) ? (int)stlValue.AsDouble() : 1;

        // -1 marks "no score found", because 0 is a valid final score.
        long score = -1;
        while (!file.EofReached())
        {
            string line = file.GetLine();
            // Blank lines and any line not starting with "{" are skipped before parsing.
            if (!line.StartsWith("{")) continue;
            Variant entry = Json.ParseString(line);
            if (entry.VariantType == Variant.Type.Dictionary
                && entry.AsGodotDictionary().TryGetValue("end", out Variant end)
                && end.VariantType == Variant.Type.Dictionary
                && end.AsGodotDictionary().TryGetValue("score", out Variant scoreValue))
            {
                // No break follows, so if several lines carry an end score, the last one in the
                // file wins.
                score = (long)scoreValue.AsDouble();
            }
        }
        // A replay with a header but no end score gives no code.
        if (score < 0) return null;
        return $"DUO1:{(int)seed.AsDouble()}:{layout}:{score}:{startLevel}";
    }

    /// <summary>
    /// Opens the duel join dialog. prefillCode goes into the code field, for example a code passed
    /// in from elsewhere in the menu.
    /// </summary>
    private void JoinChallenge(string prefillCode = "")
    {
        var dialog = new AcceptDialog();
        dialog.Title = Tr("⚔️ Herausforderung annehmen");
        // The only dialog button is relabelled as cancel. Pressing it just hides the dialog, and
        // the visibility handler below then frees it.
        dialog.OkButtonText = Tr("Abbrechen");
        StyleMenuDialog(dialog);
        AddChild(dialog);

        var content = new VBoxContainer();
        content.CustomMinimumSize = new Vector2(460, 0);
        content.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(content);
        content.AddChild(MakeWrapLabel(Tr("Füge den Duell-Code deines Freundes ein (aus seinem Spielende-Screen). Ihr spielt exakt dieselben Steine — schlag seine Punktzahl!"),
            430f, 13, new Color(0.8f, 0.85f, 0.95f)));

        var boardHeader = new HBoxContainer();
        boardHeader.AddThemeConstantOverride("separation", 8);
        content.AddChild(boardHeader);
        var boardTitle = MakeWrapLabel(Tr("Offene Duelle:"), 200f, 14, new Color(0.75f, 0.85f, 1f));
        boardTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        boardHeader.AddChild(boardTitle);
        var boardFilter = new LineEdit();
        boardFilter.PlaceholderText = Tr("Spieler suchen...");
        boardFilter.CustomMinimumSize = new Vector2(170, 30);
        boardHeader.AddChild(boardFilter);
        var refreshButton = new Button();
        refreshButton.Text = "🔄";
        refreshButton.CustomMinimumSize = new Vector2(36, 30);
        boardHeader.AddChild(refreshButton);

        var boardScroll = new ScrollContainer();
        boardScroll.CustomMinimumSize = new Vector2(0, 150);
        boardScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        content.AddChild(boardScroll);
        var boardList = new VBoxContainer();
        boardList.AddThemeConstantOverride("separation", 4);
        boardList.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        boardScroll.AddChild(boardList);
        var boardStatus = MakeWrapLabel("", 430f, 12, new Color(0.7f, 0.76f, 0.86f));
        content.AddChild(boardStatus);

        // One array shared by reference: LoadOpenDuelBoard refills it in place, and the filter
        // handler redraws from it, so typing filters the last loaded list without a new request.
        var openDuels = new Godot.Collections.Array();
        string myVoterForBoard = CommunityGoalManager.Instance?.VoterId ?? "";
        // Declared before the lambdas and assigned further down, so RefreshBoard and the filter
        // handler read its value when they run rather than when they are created.
        Action<string> joinByCode = null;

        void RefreshBoard() =>
            LoadOpenDuelBoard(dialog, boardList, boardStatus, boardFilter, openDuels, myVoterForBoard, joinByCode);

        // Each keystroke redraws the board from openDuels with the new filter text, and no request
        // is sent.
        boardFilter.TextChanged += filter =>
            RenderOpenDuelBoard(boardList, boardStatus, openDuels, filter, myVoterForBoard, joinByCode);
        // Every press starts a new fetch, which replaces openDuels when it succeeds.
        refreshButton.Pressed += RefreshBoard;

        content.AddChild(MakeWrapLabel(Tr("— oder Code direkt eingeben: —"), 430f, 12, new Color(0.6f, 0.66f, 0.76f)));
        var input = new LineEdit();
        input.PlaceholderText = "DUO1:...";
        input.Text = prefillCode;
        input.CustomMinimumSize = new Vector2(0, 38);
        content.AddChild(input);
        var hint = MakeWrapLabel("", 430f, 12, new Color(1f, 0.6f, 0.5f));
        content.AddChild(hint);
        var startButton = new Button();
        startButton.Text = Tr("⚔️ Duell starten");
        startButton.CustomMinimumSize = new Vector2(0, 42);
        content.AddChild(startButton);

        // Every join, from a board row or the start button, goes through JoinDuelByCode with this
        // dialog and hint, so errors appear under the code field.
        joinByCode = code => JoinDuelByCode(dialog, hint, code);
        // The first load runs once joinByCode is set, because the board's rows get its value at
        // load time. With online use turned off, no board request is ever sent, and the status
        // says why.
        if (PrivacySettings.OnlineAllowed)
            RefreshBoard();
        else
            boardStatus.Text = Tr("Online-Funktionen aus — Brett nicht verfügbar.");

        var duelsLabel = MakeWrapLabel("", 430f, 12, new Color(0.7f, 0.76f, 0.86f));
        content.AddChild(duelsLabel);
        // A second online gate, for the player's own duels list, separate from the board above.
        if (PrivacySettings.OnlineAllowed)
        {
            duelsLabel.Text = Tr("Lade deine Online-Duelle...");
            // Parenting the request to the dialog ties its lifetime to the dialog. The request
            // gives up after 12 seconds.
            var request = new HttpRequest();
            request.Timeout = 12.0;
            dialog.AddChild(request);
            request.RequestCompleted += (result, responseCode, headers, body) =>
                ShowMyDuels(duelsLabel, result, responseCode, body);
            // An empty voter id is sent when there is no CommunityGoalManager instance. The id is
            // URL-escaped before it is appended to the query.
            string voter = CommunityGoalManager.Instance?.VoterId ?? "";
            request.Request("https://duoblock.example/api/duel.php?action=my&voter=" + Uri.EscapeDataString(voter),
                null, HttpClient.Method.Get, "");
        }

        // Reads the field's text when the button is pressed, so pasted or edited codes are used as
        // they stand.
        startButton.Pressed += () => joinByCode?.Invoke(input.Text);
        dialog.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(dialog) && !dialog.Visible)
                dialog.QueueFree();
        };
        dialog.PopupCentered();
        // The code field gets focus, so a code can be pasted or typed without clicking first.
        input.GrabFocus();
    }

    /// <summary>
    /// Reports the closed manual back: on a first run it records whether the manual shows again
    /// (closing without a choice counts as seen, a choice follows the checkbox), then starts the
    /// tutorial if it was chosen, otherwise runs onClosed.
    /// </summary>
    private void OnHowToPlayClosed(bool firstRun, bool hideNextTime, bool tutorialChosen, bool confirmed, Action onClosed)
    {
        // Worked cases on a first run: closing without OK or tutorial saves "seen" whatever the
        // checkbox says. OK with the box unticked gives !(true) || false = false, so the manual
        // shows again. Tutorial with the box ticked saves "seen".
        if (firstRun)
            SetHowToSeen(!(tutorialChosen || confirmed) || hideNextTime);
        // Starting the tutorial takes the place of onClosed, so that callback is skipped on this
        // path.
        if (tutorialChosen)
            EmitSignal(SignalName.TutorialRequested);
        else
            onClosed?.Invoke();
    }

    /// <summary>
    /// Loads the open duels into openDuels (the array the filter field draws from as well) and
    /// draws the board as the duel dialog's DuelDialogState does.
    /// </summary>
    private void LoadOpenDuelBoard(AcceptDialog dialog, VBoxContainer boardList, Label boardStatus, LineEdit boardFilter,
        Godot.Collections.Array openDuels, string myVoter, Action<string> joinByCode)
    {
        // A fresh state object for each load, captured by the fetch callback and holding the
        // controls it draws into.
        var board = new DuelDialogState
        {
            menu = this, dialog = dialog, boardList = boardList, boardStatus = boardStatus, boardFilter = boardFilter,
            openDuels = openDuels, myVoterForBoard = myVoter, joinByCode = joinByCode
        };
        boardStatus.Text = Tr("Lade offene Duelle...");
        CommunityGoalManager.Instance?.FetchOpenDuels((ok, duels) =>
        {
            // A reply after the dialog closed has nothing left to draw into.
            if (!GodotObject.IsInstanceValid(dialog)) return;
            // On failure or a null list, openDuels keeps its earlier entries, so the filter still
            // works on them, and OnBoardLoaded is told nothing was loaded.
            bool loaded = ok && duels != null;
            if (loaded)
            {
                // Cleared and refilled in place instead of replaced, so the filter handler's
                // reference to the same array sees the new entries.
                openDuels.Clear();
                foreach (Variant duel in duels) openDuels.Add(duel);
            }
            board.OnBoardLoaded(loaded, loaded ? openDuels : null);
        });
    }

    /// <summary>Draws the loaded duels that match the filter text, as DuelDialogState.RebuildBoard does.</summary>
    private void RenderOpenDuelBoard(VBoxContainer boardList, Label boardStatus, Godot.Collections.Array openDuels, string filter,
        string myVoter, Action<string> joinByCode)
    {
        // RebuildBoard reads the filter from a field; this one only carries the text and is freed.
        var filterText = new LineEdit { Text = filter };
        // Built per call with only the drawing fields set, then thrown away once the board is
        // rebuilt.
        new DuelDialogState
        {
            menu = this, boardList = boardList, boardStatus = boardStatus, boardFilter = filterText,
            openDuels = openDuels, myVoterForBoard = myVoter, joinByCode = joinByCode
        }.RebuildBoard();
        // The carrier field was never added to the tree, so nothing else frees it. Free releases
        // it at once.
        filterText.Free();
    }

    /// <summary>
    /// Starts a duel from a board entry or a typed code (DUEL-XXXXXX, the bare six characters, or
    /// DUO1:...), with the checks and start of DuelDialogState.OnStartPressed. Errors go to hint.
    /// </summary>
    private void JoinDuelByCode(AcceptDialog dialog, Label hint, string code)
    {
        // OnStartPressed reads the code from a field; this one only carries the text and is freed.
        var codeText = new LineEdit { Text = code };
        // The dialog and hint are passed in, so the start logic can close the dialog or write its
        // error into the hint label.
        new DuelDialogState { menu = this, dialog = dialog, hint = hint, input = codeText }.OnStartPressed();
        // Same as above: an orphan node used only to carry text, freed right after use.
        codeText.Free();
    }

    /// <summary>Shows the reply of duel.php?action=my in duelsLabel, as DuelDialogState.OnMyDuelsLoaded does.</summary>
    private void ShowMyDuels(Label duelsLabel, long result, long code, byte[] body)
    {
        // The reply headers are not used here, so null is passed in their place.
        new DuelDialogState { menu = this, duelsLabel = duelsLabel }.OnMyDuelsLoaded(result, code, null, body);
    }
}
