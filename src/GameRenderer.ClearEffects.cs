/*
 * Drives the game screen's HUD and visual feedback: the live-match opponent panel, the balance bar
 * and its badge, the next-piece slots, the score, lines and level labels, and the effects that
 * follow line clears and piece placements. Event handlers react to game signals by setting labels,
 * showing banners and toasts, and adding entries to the shared `_juice` particle list,
 * `_flashRows` and the resonance flash fields. The per-frame `Update*` methods decay or ease these
 * shared values: shake, midline pulse, level tint, particle life and focus dimming. The `Draw*`
 * methods then paint them as rectangles over the board, using `_boardOffsetX`, `_boardOffsetY` and
 * `_cellSize` to map board rows and columns to pixels.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class GameRenderer : Control
{
    /// <summary>
    /// Reads the opponent's state from a dictionary. Any missing key falls back to a default, so a
    /// partial update still renders. A finished match with a winner takes an early exit that
    /// freezes the result. Otherwise the panel shows a progress line: a target score when the
    /// opponent has finished, or else left, paused, stalled or playing.
    /// </summary>
    private void ApplyLiveOpponentView(Godot.Collections.Dictionary d)
    {
        // Returns before any label is touched when the panel was never built or has already been
        // freed.
        if (_livePanel == null || !GodotObject.IsInstanceValid(_livePanel))
            return;
        string oppName = GameManager.LiveOpponentName;
        // An empty `opp_name` keeps the name already stored in `GameManager`.
        if (d.TryGetValue("opp_name", out var onv) && onv.AsString() != "")
            oppName = onv.AsString();
        // Numbers are read with `AsDouble` and truncated by the int cast, so 1234.9 becomes 1234.
        int oppScore = d.TryGetValue("opp_score", out var osv) ? (int)osv.AsDouble() : 0;
        int oppLines = d.TryGetValue("opp_lines", out var olv) ? (int)olv.AsDouble() : 0;
        string oppState = d.TryGetValue("opp_pstate", out var opsv) ? opsv.AsString() : "playing";
        // -1 means no staleness value was sent. Only values above 10 seconds show the
        // stalled-connection text.
        int staleS = d.TryGetValue("opp_stale_s", out var stv) ? (int)stv.AsDouble() : -1;
        string status = d.TryGetValue("status", out var sv) ? sv.AsString() : "running";
        int winner = d.TryGetValue("winner", out var wv) ? (int)wv.AsDouble() : 0;
        string role = d.TryGetValue("role", out var rv) ? rv.AsString() : "host";

        // Set on every update, so the flag goes back to false if a later update reports any state
        // other than `left`.
        GameManager.LiveOpponentLeft = oppState == "left"; // aktuelle Runde defensiv zu Ende bringen
        _liveTitleLabel.Text = "⚡ " + oppName;
        _liveScoreLabel.Text = string.Format(Tr("{0:N0} P · {1} L"), oppScore, oppLines);
        // Frei-Ansage — Du vor / hinter dem Gegner (grün/rot/golden).
        int myScorePFC = _gameManager?.Score ?? 0;
        // Green when the local score is higher, red when it is lower, gold on a tie. The colour is
        // kept in `_liveScoreColor` and then applied as an override.
        _liveScoreColor = myScorePFC > oppScore
            ? new Color(0.55f, 0.88f, 0.6f, 1f)
            : (myScorePFC < oppScore
                ? new Color(0.95f, 0.55f, 0.50f, 1f)
                : new Color(1.0f, 0.84f, 0.42f, 1f));
        _liveScoreLabel.AddThemeColorOverride("font_color", _liveScoreColor);
        // Winner 0 means no result yet. A `done` status with winner 0 falls through to the normal
        // progress display.
        if (status == "done" && winner != 0)
        {
            _liveDone = true;                           // Fortschritts-Tabelle fest einfrieren
            // Winner 1 belongs to the host role and winner 2 to the guest. Winner 3 is treated as
            // a draw by the headline below.
            bool iWon = (winner == 1 && role == "host") || (winner == 2 && role == "guest");
            // Counts as a forfeit whenever the match is not a draw and the opponent did not reach
            // `finished`. Only the victory text reads this flag.
            bool forfeit = (winner != 3) && (oppState != "finished"); // echtes Aufgeben ≠ Highscore
            // eindeutige, schüler-lesbare Endanzeige — Gegner immer im Klartext
            string headline = (winner == 3) ? Tr("🤝 UNENTSCHIEDEN!")
                : (iWon ? (forfeit ? Tr("🏆 SIEG — Gegner hat aufgegeben") : Tr("🏆 GEWONNEN!")) : Tr("😔 Verloren..."));
            string detail = string.Format(Tr("Du {0:N0} — {1}: {2:N0}"), myScorePFC, oppName, oppScore);
            _liveStatusLabel.Text = headline + "\n" + detail;
            // gleiche, echte Endanzeige im Highscore-/Revanche-Feld plus Toast
            _liveResultText = headline + "\n" + detail;
            // `_liveResultText` must be set before this call, because the same text is reused for
            // the game-over result field.
            UpdateGameOverLiveResult();
            // Endstand sofort für Freizeichnen & Replay konservieren
            SyncLiveInfoIntoView();
            ShowInfoToast(headline, 4.0f);
            // This branch returns early and skips the title update at the end, since
            // `SyncLiveInfoIntoView` has already run above.
            LiveMatchManager.Instance?.ForgetActiveMatch(); // Match beendet
            return;
        }
        if (oppState == "finished")
        {
            // Points still needed to beat the opponent's final score outright. With opponent 5000
            // and self 4200, ahead is 801. A value of 0 or below means the final score is already
            // beaten.
            int ahead = oppScore - myScorePFC + 1;
            _liveStatusLabel.Text = ahead > 0
                ? string.Format(Tr("🎯 Gegner fertig mit {0:N0}\nNoch {1:N0} Punkte bis zum SIEG!"), oppScore, ahead)
                : Tr("🏆 Endstand überboten — Sieg kommt!");
            _liveStatusLabel.AddThemeColorOverride("font_color", ahead > 0 ? new Color(1.0f, 0.84f, 0.42f, 1f) : new Color(0.55f, 0.88f, 0.6f, 1f));
        }
        else
        {
            // Drops the gold or green override left by the finished branch so the default theme
            // colour returns.
            _liveStatusLabel.RemoveThemeColorOverride("font_color");
            // Priority is: left, then paused, then a stall of more than 10 s, then playing. A
            // stale value of 10 still counts as playing.
            _liveStatusLabel.Text = oppState == "left" ? Tr("hat das Match verlassen")
                : (oppState == "paused" ? Tr("⏸️ macht kurz Pause")
                : (staleS > 10 ? string.Format(Tr("📡 Verbindung stockt ({0}s)"), staleS) : Tr("spielt...")));
        }
        // Keeps the opponent field view's title the same as the panel label.
        _liveOppView?.SetTitle(_liveTitleLabel.Text);
        // Gegner-Stand in das Feldobjekt schreiben
        SyncLiveInfoIntoView();
    }
    
    /// <summary>
    /// Maps the stone difference between the top and bottom halves onto a 0–100 bar. It rebuilds
    /// the badge text on every call, but restyles the fill only when the severity band changes.
    /// </summary>
    private void UpdateMiddleLineIndicator()
    {
        GameStats stats = _gameManager.GetCurrentStats();
        int balance = stats.TopStones - stats.BottomStones;

        // Full per-side capacity, used as the divisor. A balance equal to it moves the bar fully
        // to one end.
        int totalCells = 20 * GameBoard.BoardWidth; // 20 Zeilen pro Seite × 13 Spalten

        // Take/Give umkehren - Balken zeigt, wie es AUSGLEICHEN wird
        // Positiver Balken = bekommt unten gewinnen, negativer Balken = bekommt oben gewinnen
        // Position: 50% = Mitte, 0% = komplett unten, 100% = komplett oben
        float balancePos = 50f + (float)balance / totalCells * 50f;
        // With totalCells of 260, a balance of +26 gives 50 + 0.1 × 50 = 55. The clamp only
        // matters when |balance| exceeds totalCells.
        balancePos = Mathf.Clamp(balancePos, 0f, 100f);

        _middleLineProgress.Value = balancePos;

        // Balken-Badge — Balance-Zahl + Tausch-Ladung auf einen Blick.
        if (_balanceValueLabel != null)
        {
            string badge;
            // The sign picks the side label, and the magnitude is always shown as a positive
            // number.
            if (balance == 0) badge = Tr("Ausgeglichen");
            else if (balance > 0) badge = string.Format(Tr("Oben +{0}"), balance);
            else badge = string.Format(Tr("Unten +{0}"), -balance);
            // Three swap cases: swapping is possible now, no charges are left, or charges remain
            // but swapping is not yet allowed.
            if (_gameManager.CanSwapPieces())
                badge += "\n" + string.Format(Tr("🔄 Tausch ×{0}"), _gameManager.SwapCharges);
            else if (_gameManager.SwapCharges <= 0)
                badge += "\n" + Tr("🔄 leer");
            else
                badge += "\n" + string.Format(Tr("🔄 ×{0} n. Stein"), _gameManager.SwapCharges);
            // Harmonie-Fortschritt sichtbar machen
            int harmonieRest = _gameManager.Board?.HarmonieWindowRemaining ?? 0;
            // The harmony countdown line appears only while the window is open and a bonus side is
            // set.
            if (harmonieRest > 0 && (_gameManager.Board?.HarmonieBonusSide ?? 0) != 0)
                badge += "\n" + string.Format(Tr("⚖️ noch {0} Steine"), harmonieRest);
            _balanceValueLabel.Text = badge;
        }

        // Farbe NUR beim Zustandswechsel setzen (vorher jeden Frame → drehte blau)
        int ms = (balancePos < 30f || balancePos > 70f) ? 2 : ((balancePos < 40f || balancePos > 60f) ? 1 : 0);
        // Bands are ms 0 for 40–60, ms 1 for 30–40 or 60–70, and ms 2 outside 30–70. For example,
        // 65 gives ms 1. A new style box is created only when the band changes.
        if (ms != _balanceStyleState)
        {
            _balanceStyleState = ms;
            // A fresh `StyleBoxFlat` is built for each band change, so earlier overrides are
            // replaced and never modified in place.
            var sb = new StyleBoxFlat();
            sb.BgColor = ms == 1 ? new Color(0.95f, 0.62f, 0.28f, 1f)
                       : (ms == 2 ? new Color(0.85f, 0.3f, 0.26f, 1f) : new Color(1f, 0.84f, 0.42f, 1f));
            sb.SetCornerRadiusAll(3);
            _middleLineProgress.AddThemeStyleboxOverride("fill", sb);
        }
    }

    /// <summary>
    /// Fills the preview slots created by `CreateNextPieceGrids`, finding them by their
    /// `NextPieceGrid_i` names. An empty preview array returns early and leaves whatever the slots
    /// already show.
    /// </summary>
    private void UpdateNextPiecePreview()
    {
        if (_nextPieceContainer == null || _gameManager == null) return;

        Tetromino[] nextPieces = _gameManager.GetNextPiecesPreview(_nextPiecesCount);
        
        if (nextPieces.Length == 0)
            return;
        
        // Steine in die Slots zeichnen
        for (int i = 0; i < _nextPiecesCount; i++)
        {
            // Searches recursively with `owned` set to false. A missing slot, or one of another
            // type, is skipped without error.
            var previewBox = _nextPieceContainer.FindChild($"NextPieceGrid_{i}", true, false) as NextPiecePreviewBox;
            if (previewBox != null)
            {
                // Slots beyond the returned pieces, or holding null, are cleared instead of
                // keeping a stale piece.
                if (i < nextPieces.Length && nextPieces[i] != null)
                {
                    // Stein zeichnen
                    Tetromino tetromino = nextPieces[i];
                    // Special pieces get a warm gold, all others a pale grey-blue.
                    Color color = tetromino.IsSpecial ? new Color(1.0f, 0.85f, 0.5f) : new Color(0.8f, 0.82f, 0.88f);
                    
                    previewBox.SetPiece(tetromino.Shape, color);
                }
                else
                {
                    // Slot bleibt leer (keine Steine mehr da)
                    previewBox.ClearPiece();
                }
            }
        }
    }
    
    /// <summary>
    /// Setzt die Anzahl der anzuzeigenden nächsten Steine (1-5)
    /// </summary>
    public void SetNextPiecesCount(int count)
    {
        // Keeps the count in 1–5, so 7 becomes 5 and 0 becomes 1, then rebuilds the slot grids to
        // match.
        _nextPiecesCount = Mathf.Clamp(count, 1, 5);
        CreateNextPieceGrids(); // Grids neu erstellen
    }
    
    /// <summary>
    /// Colours cells of a 4 × 4 grid of `ColorRect` children, taken row-major. It only sets cells
    /// the piece covers and never resets the others.
    /// </summary>
    private void DrawTetrominoInGrid(GridContainer grid, Tetromino tetromino)
    {
        int[,] shape = tetromino.Shape;
        Color color = tetromino.IsSpecial ? new Color(1.0f, 0.85f, 0.5f) : new Color(0.8f, 0.82f, 0.88f);
        
        // Steine genau im 4×4 Grid zentrieren
        const int gridSize = 4;
        
        // Zuerst berechne die Bounding Box der sichtbaren Zellen
        int minRow = gridSize, maxRow = -1;
        // The start values are chosen so the first filled cell replaces them. An all-empty shape
        // leaves them inverted, and nothing is drawn.
        int minCol = gridSize, maxCol = -1;
        
        for (int row = 0; row < shape.GetLength(0); row++)
        {
            for (int col = 0; col < shape.GetLength(1); col++)
            {
                if (shape[row, col] != 0)
                {
                    minRow = Math.Min(minRow, row);
                    maxRow = Math.Max(maxRow, row);
                    minCol = Math.Min(minCol, col);
                    maxCol = Math.Max(maxCol, col);
                }
            }
        }
        
        // Size of the filled area only, so empty padding rows and columns in the shape array do
        // not shift the piece.
        int shapeHeight = maxRow - minRow + 1;
        int shapeWidth = maxCol - minCol + 1;
        
        // Zentriere im 4×4 Grid
        int centerRowOffset = (gridSize - shapeHeight) / 2;
        // Integer division centres the piece. A width of 2 gets offset 1. A width of 3 gets (4 −
        // 3) / 2 = 0, so odd sizes lean to the top left.
        int centerColOffset = (gridSize - shapeWidth) / 2;
        
        var children = grid.GetChildren();
        
        for (int row = 0; row < shape.GetLength(0); row++)
        {
            for (int col = 0; col < shape.GetLength(1); col++)
            {
                if (shape[row, col] != 0)
                {
                    // Position im zentrierten 4×4 Grid
                    int gridRow = centerRowOffset + (row - minRow);
                    int gridCol = centerColOffset + (col - minCol);
                    
                    // Row-major index into a grid four columns wide. The bounds check protects
                    // grids that have fewer children.
                    int index = gridRow * 4 + gridCol;
                    
                    if (index >= 0 && index < children.Count)
                    {
                        // Children that are not `ColorRect` are ignored.
                        var cell = children[index] as ColorRect;
                        if (cell != null)
                        {
                            cell.Color = color;
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Paints the piece with the preview control's own `DrawRect`, which Godot accepts only while
    /// that control is drawing. Each cell is 8 px, and the piece is centred in the control.
    /// </summary>
    private void DrawTetrominoPreview(Control preview, Tetromino tetromino)
    {
        // Uses the per-type colour, or white when the type has no entry. Special pieces are
        // blended halfway toward gold.
        Color color = _tetrominoColors.ContainsKey(tetromino.Type) ? _tetrominoColors[tetromino.Type] : Colors.White;
        if (tetromino.IsSpecial) color = color.Lerp(Colors.Gold, 0.5f);
        
        // Works on a clone moved to the origin, so occupied cells are relative to the shape and
        // the passed piece keeps its position.
        Tetromino preview_t = tetromino.Clone();
        preview_t.Position = Vector2I.Zero;
        
        var occupiedCells = preview_t.GetOccupiedCells();
        // Bounds start from the first cell. With no cells, the width becomes 1 and the draw loop
        // paints nothing.
        int minX = occupiedCells.Length > 0 ? occupiedCells[0].X : 0;
        int maxX = minX;
        int minY = occupiedCells.Length > 0 ? occupiedCells[0].Y : 0;
        int maxY = minY;
        
        foreach (var cell in occupiedCells)
        {
            minX = Mathf.Min(minX, cell.X);
            maxX = Mathf.Max(maxX, cell.X);
            minY = Mathf.Min(minY, cell.Y);
            maxY = Mathf.Max(maxY, cell.Y);
        }
        
        int width = maxX - minX + 1;
        int height = maxY - minY + 1;
        // Centres the 8 px cells. A 48 px-wide preview with a 3-wide piece gives an offset of (48
        // − 24) / 2 = 12.
        float offsetX = (preview.Size.X - width * 8) / 2;
        float offsetY = (preview.Size.Y - height * 8) / 2;
        
        foreach (var cell in occupiedCells)
        {
            Rect2 rect = new Rect2(offsetX + (cell.X - minX) * 8, offsetY + (cell.Y - minY) * 8, 8, 8);
            preview.DrawRect(rect, color, true);
            // A 1 px black outline drawn over the fill separates neighbouring cells.
            preview.DrawRect(rect, Colors.Black, false, 1);
        }
    }

    // Signal-Event-Handler
    private void OnScoreChanged(int score)
    {
        if (_scoreLabel != null)
        {
            // `N0` adds group separators to the score according to the current culture.
            _scoreLabel.Text = string.Format(Tr("Punkte: {0:N0}"), score);
        }
    }

    private void OnLinesChanged(int lines)
    {
        if (_linesLabel != null)
        {
            _linesLabel.Text = string.Format(Tr("Linien: {0}"), lines);
        }
    }
    
    private void OnLevelChanged(int level)
    {
        // Level = Takt. Bei Tempo-Cap wird der Takt sichtbar gefeiert.
        if (_levelLabel != null)
        {
            // The MAX marker appears only when the game manager reports the speed cap. Without a
            // manager, the plain text is shown.
            _levelLabel.Text = (_gameManager?.IsAtMaxSpeed ?? false)
                ? string.Format(Tr("Takt: {0} ⚡MAX"), level)
                : string.Format(Tr("Takt: {0}"), level);
        }
    }
    
    // === SCORE-POPUP ===
    // "+900" steigt am Räummittelpunkt auf — flüchtig, nur informativ (Belohnung > Verlust).
    private void ShowScorePopup(int score, int[] clearedLines, Color color)
    {
        // No popup for a zero or negative score, or when no rows were cleared.
        if (score <= 0 || clearedLines == null || clearedLines.Length == 0) return;
        // The popup's vertical position is the mean of the cleared row indices. Rows 10 and 11
        // give 10.5.
        float avg = 0f;
        foreach (int l in clearedLines) avg += l;
        avg /= clearedLines.Length;

        var label = new Label();
        label.Text = $"+{score:N0}";
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var ls = new LabelSettings();
        // Font size follows the cell size but stays within 18–34 px.
        ls.FontSize = Mathf.Clamp((int)(_cellSize * 1.1f), 18, 34);
        ls.FontColor = color;
        ls.OutlineSize = 6;
        ls.OutlineColor = new Color(0, 0, 0, 0.85f);
        label.LabelSettings = ls;
        // The label is 120 px wide, so subtracting 60 centres it horizontally on the board.
        label.Position = new Vector2(_boardOffsetX + (GameBoard.BoardWidth * _cellSize / 2f) - 60f,
                                     _boardOffsetY + avg * _cellSize - 10f);
        label.Size = new Vector2(120, 30);
        // Ignores the mouse so the floating popup never blocks clicks on controls beneath it.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.ZIndex = 400;
        AddChild(label);

        var tween = CreateTween();
        // Parallel mode lets the 2.2-cell rise and the fade run together over 1 s. `Chain` then
        // waits for both before freeing the label.
        tween.SetParallel(true);
        tween.TweenProperty(label, "position:y", label.Position.Y - _cellSize * 2.2f, 1.0).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(label, "modulate:a", 0f, 1.0).SetEase(Tween.EaseType.In);
        tween.Chain().TweenCallback(Callable.From(label.QueueFree));
    }
    
    /// <summary>
    /// Reacts to a clear in a fixed order: row effect, particles, score popup, main banner and
    /// sound, then any delayed extra banners. The extra banners are staggered at 0.25, 0.4 and 0.5
    /// s.
    /// </summary>
    private void OnLineCleared(int lineCount, int score, int[] clearedLines)
    {
        CreateLineClearEffect(lineCount);

        // Score-Pop + Schlüsselstein-Kennung.
        SpawnClearJuice(clearedLines, lineCount);
        var board = _gameManager?.Board;
        Color popColor = Colors.White;
        // Popup colour priority is keystone, then harmonic, then four or more lines, then white.
        // The banner branch below uses the same order.
        if (board != null && board.LastClearHadKeystone) popColor = new Color(1f, 0.85f, 0.20f);
        else if (board != null && board.LastClearWasHarmonic) popColor = new Color(0.5f, 0.85f, 1f);
        else if (lineCount >= 4) popColor = new Color(0.85f, 0.92f, 1f);
        ShowScorePopup(score, clearedLines, popColor);

        if (board != null && board.LastClearHadKeystone)
        {
            SfxManager.Instance?.Play("levelup", 1f);
            // At 5 or more active rules, the keystone banner shows the doubled variant.
            ShowClearBanner(board.ActiveRules >= 5 ? Tr("⛏️ DRUCKGOLD GEERNTET! ×2") : Tr("🔑 SCHLUSSSTEIN!"), new Color(1f, 0.85f, 0.20f));
        }
        else if (board != null && board.LastClearWasHarmonic)
        {
            SfxManager.Instance?.Play("levelup", 1f);
            // The multiplier appears only from a streak of 2 upward.
            string hs = board.HarmonieStreak >= 2 ? string.Format(Tr("⚖️ HARMONIE x{0}!"), board.HarmonieStreak) : Tr("⚖️ HARMONIE!");
            ShowClearBanner(hs, new Color(0.5f, 0.85f, 1f));
        }
        else
        {
            // Four or more lines swap the sound and add the DUOCLEAR banner. Smaller clears get
            // only the regular sound.
            SfxManager.Instance?.Play(lineCount >= 4 ? "tetris" : "lineclear", 1f);
            if (lineCount >= 4) ShowClearBanner("★ DUOCLEAR ★", new Color(0.85f, 0.92f, 1f));
        }

        // Stille — leerer Doppel-Raum hinter dem Räumen.
        if (_gameManager?.LastClearHadStille ?? false)
            GetTree().CreateTimer(0.25).Timeout += () =>
            {
                // The timer can fire after this renderer has been freed, so the callback checks
                // that the instance is still valid before drawing a banner.
                if (GodotObject.IsInstanceValid(this))
                    ShowClearBanner(Tr("🌬️ STILLE — +20 %"), new Color(0.6f, 0.85f, 1f));
            };

        // Drehmoment — blickdicht ×2 — Belohnung des Lesens.
        if (_gameManager?.LastClearWasDrehmoment ?? false)
        {
            SfxManager.Instance?.Play("levelup", 1f);
            GetTree().CreateTimer(0.5).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(this))
                    ShowClearBanner(Tr("🌀 DREHMOMENT ×2!"), new Color(0.8f, 0.6f, 1f));
            };
        }

        // RESONANZ im SPIEGEL — zweite, lesbare Schicht:
        // ein fadendünner Flash deutet-und-räumt die gespiegelten Reihenpaare.
        if (board != null && board.LastClearResonancePairs > 0)
        {
            // Text and colour are computed now, so the delayed callback shows this clear's values
            // even if the board changes within 0.4 s.
            string resText = board.LastClearVollresonanz ? Tr("🪞 VOLLRESONANZ!") : string.Format(Tr("🪞 RESONANZ — {0} Paare"), board.LastClearResonancePairs);
            Color resColor = new Color(0.9f, 0.72f, 1f);
            // nachgelagert zeichnen, sonst überdeckt der Druckgold-Banner/J5-Zahl den räumenden Doppelzeilen-Glow.
            GetTree().CreateTimer(0.4).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(this))
                    ShowClearBanner(resText, resColor);
            };
            // Replaces any running flash with this clear's mirrored rows instead of adding to it.
            _resonanceFlashRows.Clear();
            _resonanceFlashRows.AddRange(board.LastClearMirrorRows);
            // Deadline in seconds, 0.7 s from now. `GetTicksMsec` is divided by 1000 to match.
            _resonanceFlashUntil = Godot.Time.GetTicksMsec() / 1000f + 0.7f;
        }
    }

    // Spiegel-Flash — zartes Lichtband, überlagert ALLE geladenen
    // Spielfeldecken für diese Raum-Aktion und löscht nach kurzem Nachleben. Gefehlt hatte der sichtbare
    // Effekt in JEDER Ansicht (Kernbefund: bestätigte Doppelzeile optisch unsichtbar).
    private void DrawResonanceFlash()
    {
        // Alpha fades linearly from 0.35 to 0 over 0.7 s. With 0.35 s left, t is 0.5 and alpha is
        // 0.175.
        float now = Godot.Time.GetTicksMsec() / 1000f;
        if (now >= _resonanceFlashUntil || _resonanceFlashRows.Count == 0) return;
        float t = (_resonanceFlashUntil - now) / 0.7f;
        var c = new Color(0.9f, 0.72f, 1f, 0.35f * t);
        foreach (int r in _resonanceFlashRows)
        {
            var rect = new Rect2(_boardOffsetX, _boardOffsetY + r * _cellSize,
                                 GameBoard.BoardWidth * _cellSize, _cellSize);
            DrawRect(rect, c);
        }
    }
    // Blockstil — Harmonie (farbenblind-sicher) bzw. Takt färbt die
    // FARBFÜLLUNG; das Icon (TetrominoType → Texturkarte) bleibt identitätstragend.
    private Color ApplyBlockStyle(Color baseColor, int boardY)
    {
        // Style 0, or a missing board, returns the colour unchanged. Style 1 tints by board half.
        // Any other value uses the level-based path below.
        int style = Settings.Instance?.BlockStyle ?? 0;
        if (style == 0 || _gameManager?.Board == null) return baseColor;
        Color tint;
        if (style == 1)
        {
            // Harmonie: zwei farbenblind-sichere Hues nach Spielseite, Lo-Res via Luminanz erhalten.
            tint = boardY <= _gameManager.Board.MiddleLine
                ? new Color(0.42f, 0.72f, 1.00f)   // oben = blau
                : new Color(1.00f, 0.62f, 0.22f);  // unten = orange
            // Lightness factor from 0.55 to 1.15. A luminance of 0.5 gives 0.85, and factors above
            // 1 are capped by the clamps.
            float l = 0.55f + 0.6f * baseColor.Luminance;
            return new Color(Mathf.Clamp(tint.R * l, 0f, 1f),
                             Mathf.Clamp(tint.G * l, 0f, 1f),
                             Mathf.Clamp(tint.B * l, 0f, 1f), baseColor.A);
        }
        // Takt: gedämpftes Grau-Blau zu Beginn, mit steigendem Takt zurück zur vollen Grundfarbe.
        float t = Mathf.Clamp(((_gameManager?.Level ?? 1) - 1) / 8f, 0f, 1f);
        // t is (level − 1) / 8, clamped. Level 1 gives 12 % base colour, level 5 gives 0.12 + 0.88
        // × 0.5 = 0.56, and level 9 or higher gives the full base colour.
        tint = new Color(0.6f, 0.63f, 0.68f, baseColor.A);
        return tint.Lerp(baseColor, 0.12f + 0.88f * t);
    }

    // === GAME FEEL ===
    private bool EffectsOn => (Settings.Instance?.EffectsEnabled ?? true) && !SfxManager.Muted;

    /// <summary>
    /// Advances all effect state once per frame. Shake decays by a fixed 0.82 per call whatever the
    /// delta, while pulse, tint, particles and flashes scale with dt.
    /// </summary>
    private void UpdateJuice(double delta)
    {
        float dt = (float)delta;
        _shakeX *= 0.82f; _shakeY *= 0.82f;
        // Snaps tiny shake values to zero so they stop instead of decaying forever.
        if (Mathf.Abs(_shakeX) < 0.1f) _shakeX = 0f;
        if (Mathf.Abs(_shakeY) < 0.1f) _shakeY = 0f;

        // Mittellinien-Puls klingt ab
        _midlinePulse = Mathf.Max(0f, _midlinePulse - dt * 1.1f);
        
        // Takt-Tint wächst mit dem Level
        float targetTint = _gameManager?.CurrentState == GameState.Playing ? Mathf.Clamp(((_gameManager?.Level ?? 1) - 1) * 0.09f, 0f, 1f) : 0f;
        // Eases toward the target. Level 5 targets 0.36, and the target is 0 whenever the game is
        // not playing.
        _taktTint = Mathf.Lerp(_taktTint, targetTint, dt * 1.5f);

        // Mittellinie als Ziel für die Räum-Funken
        float mlY = _boardOffsetY + ((_gameManager?.Board?.MiddleLine ?? 16) + 1) * _cellSize;

        // Iterates backwards so `RemoveAt` does not skip the next particle.
        for (int i = _juice.Count - 1; i >= 0; i--)
        {
            // Each particle is changed in a local variable and written back by index at the end of
            // the loop.
            var p = _juice[i];
            p.Life -= dt;
            if (p.Life <= 0f) { _juice.RemoveAt(i); continue; }
            if (p.PullToLine)
            {
                // Pulled particles accelerate at 900 px/s² toward the midline while their
                // horizontal speed damps by 0.96 per frame. Within 6 px of the line, their life is
                // cut to 0.08 s so they vanish on arrival.
                float dir = Mathf.Sign(mlY - p.Pos.Y);
                p.Vel = new Vector2(p.Vel.X * 0.96f, p.Vel.Y + dir * 900f * dt);
                if (Mathf.Abs(p.Pos.Y - mlY) < 6f) p.Life = Mathf.Min(p.Life, 0.08f);
            }
            p.Pos += p.Vel * dt;
            _juice[i] = p;
        }
        for (int i = _flashRows.Count - 1; i >= 0; i--)
        {
            // Each entry is [row, intensity]. Intensity falls by 4.5 per second, so a flash
            // starting at 1 lasts about 0.22 s.
            _flashRows[i][1] -= dt * 4.5f;
            if (_flashRows[i][1] <= 0f) _flashRows.RemoveAt(i);
        }
    }

    /// <summary>
    /// Drawing order sets the layering: level tint, row flashes, particles, midline glow, then the
    /// pulse on top.
    /// </summary>
    private void DrawJuice()
    {
        if (_gameManager?.Board == null) return;
        float boardW = GameBoard.BoardWidth * _cellSize;
        float topY = _boardOffsetY;
        float bottomY = _boardOffsetY + GameBoard.BoardHeight * _cellSize;
        float mlY = _boardOffsetY + (_gameManager.Board.MiddleLine + 1) * _cellSize;
        
        // Board-Hintergrund tint bei hohem Level
        if (_taktTint > 0.01f)
        {
            // The board's orange level tint never exceeds 0.045 alpha.
            DrawRect(new Rect2(_boardOffsetX, topY, boardW, bottomY - topY), new Color(1f, 0.5f, 0.2f, 0.045f * _taktTint));
        }
        
        // Zeilenfeuer (helles Aufblitzen der räumenden Zeile)
        foreach (var fr in _flashRows)
        {
            float ry = _boardOffsetY + fr[0] * _cellSize;
            // Intensity is clamped before it scales alpha.
            DrawRect(new Rect2(_boardOffsetX, ry, boardW, _cellSize), new Color(1, 1, 1, 0.55f * Mathf.Clamp(fr[1], 0, 1)));
        }
        // Partikel (Funken + Schutt)
        foreach (var p in _juice)
        {
            // Particles fade in proportion to their remaining life.
            float a = Mathf.Clamp(p.Life / p.MaxLife, 0f, 1f);
            DrawRect(new Rect2(p.Pos.X - p.Size / 2, p.Pos.Y - p.Size / 2, p.Size, p.Size), new Color(p.Col.R, p.Col.G, p.Col.B, p.Col.A * a));
        }
        // Mittellinien-Schein (goldene Woge über der Linie).
        if (EffectsOn)
            for (int k = 4; k >= 1; k--)
            {
                // Four stacked bands: k = 4 is 32 px at alpha 0.021, down to k = 1 at 8 px and
                // 0.085. The overlap makes the centre brightest.
                float t = k * 8f;
                float a = 0.085f / k;
                DrawRect(new Rect2(_boardOffsetX - 6f, mlY - t / 2f, boardW + 12f, t), new Color(1f, 0.82f, 0.35f, a));
            }
        if (_midlinePulse > 0.01f)
        {
            // Mittellinie pulsiert im Harmonie-Rhythmus
            float thick = 3f + 9f * _midlinePulse;
            // Pulse thickness ranges from 3 px up to 12 px at full pulse.
            DrawRect(new Rect2(_boardOffsetX - 6f, mlY - thick / 2f, boardW + 12f, thick), new Color(1f, 0.85f, 0.35f, 0.55f * _midlinePulse));
        }
    }

    /// <summary>
    /// Adds a flash row and sparks for each cleared row. With effects off, nothing is added, not
    /// even the flash rows.
    /// </summary>
    private void SpawnClearJuice(int[] clearedRows, int lineCount)
    {
        if (!EffectsOn || clearedRows == null) return;
        foreach (int row in clearedRows)
        {
            _flashRows.Add(new float[] { row, 1f });
            for (int col = 0; col < GameBoard.BoardWidth; col++)
            {
                // A checkerboard skip halves the spark count: row 0 spawns in odd columns, row 1
                // in even ones.
                if ((col + row) % 2 == 0) continue; // nicht alle spawnen
                var pos = new Vector2(_boardOffsetX + (col + 0.5f) * _cellSize, _boardOffsetY + (row + 0.5f) * _cellSize);
                _juice.Add(new JuiceParticle
                {
                    Pos = pos,
                    Vel = new Vector2(GD.RandRange(-30, 30), GD.RandRange(-15, 15)),
                    Life = 0.7f, MaxLife = 0.7f,
                    Size = Mathf.Max(3f, _cellSize * 0.22f),
                    Col = new Color(1f, 0.9f, 0.6f, 1f),
                    // Räum-Funken werden zur Mittellinie gezogen
                    PullToLine = true
                });
            }
        }
        // Only three or more lines shake. The sign depends on the side the clear happened on.
        if (lineCount >= 3) _shakeY = _gameManager?.Board?.LastClearSide == 1 ? 4f : -4f;
        if (_gameManager?.Board?.LastClearWasHarmonic == true) _midlinePulse = 1f; // goldene Woge nur bei echtem Gleichgewicht
    }

    private void OnTetrominoPlacedFx(Tetromino tetromino, bool isTopArea)
    {
        // Six short puffs spread up to one cell either side of the piece's position. They drift up
        // for the top area and down otherwise.
        if (!EffectsOn || tetromino == null) return;
        var basePos = new Vector2(_boardOffsetX + (tetromino.Position.X + 0.5f) * _cellSize,
                                   _boardOffsetY + (tetromino.Position.Y + 0.5f) * _cellSize);
        for (int i = 0; i < 6; i++)
        {
            _juice.Add(new JuiceParticle
            {
                Pos = basePos + new Vector2((float)GD.RandRange(-_cellSize, _cellSize), 0f),
                Vel = new Vector2(GD.RandRange(-45, 45), (isTopArea ? -GD.RandRange(20, 55) : GD.RandRange(20, 55))),
                Life = 0.32f, MaxLife = 0.32f,
                Size = Mathf.Max(2f, _cellSize * 0.14f),
                Col = new Color(0.85f, 0.88f, 0.95f, 0.7f),
                PullToLine = false
            });
        }
    }

    private void OnGleichklangBonus(int amount)
    {
        // Skips the banner entirely while the minimal tutorial HUD is active.
        if (TutorialDirector.MinimalHudActive) return; // keine Momentum-Toasts
        ShowClearBanner(string.Format(Tr("🤝 GLEICHKLANG +{0}"), amount), new Color(0.8f, 0.95f, 0.7f));
    }

    // Zen-Überlauf.
    // Meldung ohne Fachbegriff — eine vollgelaufene Seite wird geräumt,
    // 5 % der Punkte gehen verloren.
    private void OnZenOverflow(int side)
    {
        ShowClearBanner(Tr("🧘 Feld geleert — atme weiter"), new Color(0.6f, 0.85f, 1f));
        // Side 1 shows the top-side text. Any other value shows the bottom-side text.
        ShowInfoToast(side == 1 ? Tr("Die obere Seite lief voll und wurde geräumt (−5 % Punkte).") : Tr("Die untere Seite lief voll und wurde geräumt (−5 % Punkte)."), 3.5f);
    }

    // === FOCUS-ASSIST ("Blickakzent" — Dimm-Prinzip) ===
    private bool FocusAssistOn => (Settings.Instance?.FocusAssistEnabled ?? false) || (_gameManager?.CalmStartWasAuto ?? false);

    /// <summary>
    /// Sets a dim target for one half of the board from the last input side, then eases toward it.
    /// When any condition fails, both targets are 0, so the dimming fades out instead of switching
    /// off at once.
    /// </summary>
    private void UpdateFocusAssist(double delta)
    {
        // wirkt nur bei eingeschaltetem Blickakzent oder im automatischen
        // Ruhigen Start — nicht in Replays.
        float targetTop = 0f, targetBottom = 0f;
        if (FocusAssistOn && _gameManager != null && _gameManager.CurrentState == GameState.Playing
            && !_gameManager.IsReplayPlayback && _gameManager.LastInputSide != 0)
        {
            if (_gameManager.LastInputSide == 1) targetBottom = FocusDimStrength; // aktives unteres Feld gedimmt → Blick zum oberen
            else targetTop = FocusDimStrength;
        }
        // At 60 fps, the lerp weight is about 0.067 per frame.
        float speed = (float)delta * 4f; // sanftes Nachleben statt hartem Umschalten
        _focusDimTop = Mathf.Lerp(_focusDimTop, targetTop, speed);
        _focusDimBottom = Mathf.Lerp(_focusDimBottom, targetBottom, speed);
    }

    private void DrawFocusAssistDim()
    {
        // Skips drawing while both halves are effectively undimmed.
        if (_focusDimTop < 0.01f && _focusDimBottom < 0.01f) return;
        if (_gameManager?.Board == null) return;
        float boardW = GameBoard.BoardWidth * _cellSize;
        // The split sits one row below `MiddleLine`, so the middle row belongs to the top overlay.
        float midY = _boardOffsetY + (_gameManager.Board.MiddleLine + 1) * _cellSize; // Zen-Mitte
        float botY = _boardOffsetY + GameBoard.BoardHeight * _cellSize;
        if (_focusDimTop >= 0.01f)
            DrawRect(new Rect2(_boardOffsetX, _boardOffsetY, boardW, midY - _boardOffsetY), new Color(0f, 0f, 0.02f, _focusDimTop));
        if (_focusDimBottom >= 0.01f)
            DrawRect(new Rect2(_boardOffsetX, midY, boardW, botY - midY), new Color(0f, 0f, 0.02f, _focusDimBottom));
    }

    // englischer Fachbegriff wird übersetzt.
    // Meldung nur bei automatischem Ruhigen Start bzw. verankerter Linie,
    // einmal pro Partie.
    private void UpdateCalmStartToast()
    {
        // Shows the calm-start or locked-line hint once per game. Leaving the Playing state clears
        // `_calmToastShown`, so the next game can show it again.
        if (_gameManager == null)
        {
            return;
        }

        if (_gameManager.CurrentState != GameState.Playing)
        {
            _calmToastShown = false;
            return;
        }

        if (_calmToastShown || _gameManager.IsReplayPlayback)
        {
            return;
        }
        // Auto-Calm kann die ECHTE Standardpartie umstellen — Frage aufdecken
        if (!_gameManager.CalmStartWasAuto && !_gameManager.MiddleLineLockWasAuto)
        {
            return;
        }
        // Marked as shown before the toast is displayed, so later frames of the same game do not
        // repeat it.
        _calmToastShown = true;
        // When the middle-line lock was set automatically, its message is shown instead of the
        // calm-start one.
        ShowInfoToast(_gameManager.MiddleLineLockWasAuto
            ? Tr("🔒 Die goldene Linie ist in deinen ersten Partien verankert — danach wandert sie! (abschaltbar in den Einstellungen)")
            : Tr("🌊 Ruhiger Start aktiv (erste Partien) — abschaltbar in den Einstellungen"), 4.5f);
    }

}
