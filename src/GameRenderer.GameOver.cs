/*
 * Builds the transient overlays of the game screen and the end-of-round panel. Two toast kinds
 * each keep at most one live label through a field. Banners float up, fade and free themselves.
 * OnGameOver builds a layered overlay whose summary reads GameManager, UserStatisticsService,
 * League, CommunityGoalManager and DuoTowerManager, and it consumes the pending league-up text.
 * The duel dialog posts a participation request and writes the result into nodes owned by the
 * caller.
 */
using Godot;

public partial class GameRenderer : Control
{
    /// <summary>
    /// Shows a blue info label under the board's middle line for holdSeconds, then fades its alpha
    /// to zero over 0.6 s and frees it. Only one info toast exists at a time: any earlier one still
    /// alive is freed before the new one is stored in _infoToast.
    /// </summary>
    private void ShowInfoToast(string text, float holdSeconds)
    {
        if (_infoToast != null && GodotObject.IsInstanceValid(_infoToast))
            _infoToast.QueueFree();

        var label = new Label
        {
            Text = text,
            ZIndex = 400,
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = new LabelSettings { FontSize = 15, FontColor = new Color(0.6f, 0.85f, 1f, 1f), OutlineSize = 5, OutlineColor = new Color(0, 0, 0, 0.85f) }
        };
        float middleY = _boardOffsetY + ((_gameManager?.Board?.MiddleLine ?? 16) + 1) * _cellSize;
        label.Position = new Vector2(_boardOffsetX, middleY + 34f);
        label.Size = new Vector2(GameBoard.BOARD_WIDTH * _cellSize, 24);
        AddChild(label, false, Node.InternalMode.Disabled);
        _infoToast = label;

        var tween = CreateTween();
        // Process pause mode keeps the hold, fade and free running while the scene tree is paused,
        // so a toast cannot get stuck on screen.
        tween.SetPauseMode(Tween.TweenPauseMode.Process);
        tween.TweenInterval(holdSeconds);
        tween.TweenProperty(label, "modulate:a", 0f, 0.6);
        tween.TweenCallback(Callable.From(() =>
        {
            // The label may already have been freed by a newer toast replacing it, so validity is
            // checked before freeing.
            if (GodotObject.IsInstanceValid(label))
                label.QueueFree();
        }));
    }

    /// <summary>
    /// Shows the swap-failure reason in red-orange, 24 px higher than the info toast so both can be
    /// visible together. It holds for 1.1 s and fades over 0.4 s. It is tracked separately in
    /// _swapToast, so it replaces only an earlier swap toast.
    /// </summary>
    private void OnSwapFailed(string reason)
    {
        if (_swapToast != null && GodotObject.IsInstanceValid(_swapToast))
            _swapToast.QueueFree();

        var label = new Label
        {
            Text = reason,
            ZIndex = 400,
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = new LabelSettings { FontSize = 16, FontColor = new Color(1f, 0.55f, 0.45f, 1f), OutlineSize = 5, OutlineColor = new Color(0, 0, 0, 0.85f) }
        };
        float middleY = _boardOffsetY + ((_gameManager?.Board?.MiddleLine ?? 16) + 1) * _cellSize;
        label.Position = new Vector2(_boardOffsetX, middleY + 10f);
        label.Size = new Vector2(GameBoard.BOARD_WIDTH * _cellSize, 24);
        AddChild(label, false, Node.InternalMode.Disabled);
        _swapToast = label;

        var tween = CreateTween();
        tween.SetPauseMode(Tween.TweenPauseMode.Process);
        tween.TweenInterval(1.1);
        tween.TweenProperty(label, "modulate:a", 0f, 0.4);
        tween.TweenCallback(Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(label))
                label.QueueFree();
        }));
    }

    /// <summary>
    /// Large floating banner, drawn below the toasts (ZIndex 200 against 400) and 40 px wider than
    /// the board on each side. Banners are not tracked in a field, so several can overlap while
    /// they animate.
    /// </summary>
    private void ShowClearBanner(string text, Color color)
    {
        var label = new Label
        {
            Text = text,
            ZIndex = 200,
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = new LabelSettings { FontSize = 34, FontColor = color, OutlineSize = 6, OutlineColor = new Color(0, 0, 0, 0.8f) }
        };
        label.Position = new Vector2(_boardOffsetX - 40f, _boardOffsetY + 120f);
        label.Size = new Vector2(GameBoard.BOARD_WIDTH * _cellSize + 80f, 40f);
        // Ignoring the mouse keeps a banner from swallowing clicks aimed at controls beneath it
        // while it fades.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(label, false, Node.InternalMode.Disabled);

        var tween = CreateTween();
        // Rise and fade run together for 0.9 s, and the easing applies only to the fade. Chain
        // makes the free callback wait until both tracks end.
        tween.SetParallel(true);
        tween.TweenProperty(label, "position:y", label.Position.Y - 50f, 0.9);
        tween.TweenProperty(label, "modulate:a", 0f, 0.9).SetEase(Tween.EaseType.In);
        tween.Chain().TweenCallback(Callable.From(() => label.QueueFree()));
    }

    public void ShowAttackBanner(string text)
    {
        ShowClearBanner(text, new Color(1, 0.45f, 0.25f, 1));
        // Stores a deadline in seconds: current engine time in milliseconds divided by 1000, plus
        // AttackFlashDuration. Later code can compare it against the clock.
        _attackFlashUntil = (float)Time.GetTicksMsec() / 1000f + AttackFlashDuration;
    }

    private void OnGameOver()
    {
        // Replay playback never shows the game-over screen. Otherwise the existing overlay is
        // cleared before a new one is built.
        if (_gameManager != null && _gameManager.IsReplayPlayback) return;
        ClearGameOverOverlay();
        CreateGameOverScreen();
    }

    /// <summary>
    /// Node tree is overlay → CenterContainer → PanelContainer (minimum width 560) →
    /// MarginContainer → VBoxContainer. The title, divider, optional live-match line, summary and
    /// navigation buttons are appended to the VBox in that order.
    /// </summary>
    private void CreateGameOverScreen()
    {
        _gameOverOverlay = new ColorRect { Color = new Color(0.01f, 0.015f, 0.04f, 0.82f) };
        // The full-rect dimmed overlay covers the whole control, and its MenuTheme is inherited by
        // every descendant.
        _gameOverOverlay.SetFullRect();
        _gameOverOverlay.Theme = MenuTheme.Get();
        AddChild(_gameOverOverlay, false, Node.InternalMode.Disabled);

        var center = new CenterContainer();
        center.SetFullRect();
        _gameOverOverlay.AddChild(center, false, Node.InternalMode.Disabled);
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.055f, 0.07f, 0.12f, 0.97f),
            BorderColor = new Color(1f, 0.84f, 0.42f, 0.35f),
            ShadowColor = new Color(1f, 0.84f, 0.42f, 0.10f),
            ShadowSize = 18,
            CornerRadiusTopLeft = 14, CornerRadiusTopRight = 14,
            CornerRadiusBottomLeft = 14, CornerRadiusBottomRight = 14,
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1
        });
        panel.CustomMinimumSize = new Vector2(560, 0);
        center.AddChild(panel, false, Node.InternalMode.Disabled);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 44);
        margin.AddThemeConstantOverride("margin_right", 44);
        margin.AddThemeConstantOverride("margin_top", 30);
        margin.AddThemeConstantOverride("margin_bottom", 30);
        panel.AddChild(margin, false, Node.InternalMode.Disabled);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 12);
        margin.AddChild(vbox, false, Node.InternalMode.Disabled);

        var title = new Label
        {
            Text = Tr("Runde vorbei"),
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = new LabelSettings
            {
                Font = MenuTheme.DisplayFontBold,
                FontSize = 30,
                FontColor = new Color(0.95f, 0.97f, 1f, 1f)
            }
        };
        // In sprint mode a remaining time of zero or below means the clock ran out, so the title
        // is swapped for the time-up text. A sprint ended some other way keeps the default title.
        if (_gameManager != null && _gameManager.IsSprintMode && _gameManager.SprintTimeRemaining <= 0f)
            title.Text = Tr("Zeit abgelaufen");
        vbox.AddChild(title, false, Node.InternalMode.Disabled);

        var divider = new HBoxContainer();
        divider.AddThemeConstantOverride("separation", 6);
        divider.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        var dividerLeft = new ColorRect
        {
            Color = new Color(0.38f, 0.66f, 1f, 0.8f),
            CustomMinimumSize = new Vector2(120, 2)
        };
        dividerLeft.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var dividerDiamond = new Label { Text = "◆" };
        dividerDiamond.AddThemeFontSizeOverride("font_size", 11);
        dividerDiamond.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f, 1f));
        var dividerRight = new ColorRect
        {
            Color = new Color(1.0f, 0.62f, 0.28f, 0.8f),
            CustomMinimumSize = new Vector2(120, 2)
        };
        dividerRight.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        divider.AddChild(dividerLeft, false, Node.InternalMode.Disabled);
        divider.AddChild(dividerDiamond, false, Node.InternalMode.Disabled);
        divider.AddChild(dividerRight, false, Node.InternalMode.Disabled);
        vbox.AddChild(divider, false, Node.InternalMode.Disabled);

        // The live result line exists only while a live match code is set. It is kept in
        // _gameOverLiveResult so UpdateGameOverLiveResult can fill it in once the opponent's
        // result arrives.
        if (GameManager.ActiveLiveMatchCode != "")
        {
            _gameOverLiveResult = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(360, 0),
                LabelSettings = new LabelSettings
                {
                    Font = MenuTheme.DisplayFontBold,
                    FontSize = 20,
                    FontColor = new Color(1f, 0.84f, 0.42f, 1f)
                }
            };
            // Shows the known result if one is already stored, otherwise a waiting placeholder.
            _gameOverLiveResult.Text = _liveResultText != ""
                ? _liveResultText : Tr("⚡ Warte auf den Endstand des Gegners...");
            vbox.AddChild(_gameOverLiveResult, false, Node.InternalMode.Disabled);
        }

        CreateGameSummary(vbox);
        CreateNavigationButtons(vbox);
    }


    /// <summary>
    /// Does nothing if the live line was never built or has been freed, or if no result text is
    /// stored, so the placeholder stays until real text arrives.
    /// </summary>
    private void UpdateGameOverLiveResult()
    {
        if (_gameOverLiveResult != null && GodotObject.IsInstanceValid(_gameOverLiveResult)
            && _liveResultText != "")
            _gameOverLiveResult.Text = _liveResultText;
    }

    /// <summary>
    /// Adds score, stats, duo/league lines and a two-column stats grid to parent. It adds nothing
    /// at all when there is no game manager.
    /// </summary>
    private void CreateGameSummary(VBoxContainer parent) {
        if (_gameManager == null) return;
        int score = _gameManager.Score, lines = _gameManager.Lines, level = _gameManager.Level;
        // GameTime is split by LivePauseSeconds into a quotient and a remainder, both truncated to
        // int and printed as two zero-padded fields.
        int min = (int)(_gameManager.GameTime / LivePauseSeconds), sec = (int)(_gameManager.GameTime % LivePauseSeconds);

        var scoreHeader = new Label { 
            Text = Tr("PUNKTE"), 
            HorizontalAlignment = HorizontalAlignment.Center, 
            LabelSettings = new LabelSettings { FontSize = 11, FontColor = new Color(0.55f, 0.62f, 0.75f, 1f) } 
        };
        parent.AddChild(scoreHeader, false, Node.InternalMode.Disabled);
        var scoreLabel = new Label { 
            Text = score.ToString("N0"), 
            HorizontalAlignment = HorizontalAlignment.Center, 
            LabelSettings = new LabelSettings { Font = MenuTheme.DisplayFontBold, FontSize = 46, FontColor = new Color(1f, 0.84f, 0.42f, 1f) } 
        };
        parent.AddChild(scoreLabel, false, Node.InternalMode.Disabled);
        var statsLabel = new Label {
            Text = string.Format(Tr("{0} Linien · Takt {1} · {2:D2}:{3:D2}"), lines, level, min, sec),
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.75f, 0.8f, 0.9f, 1f) }
        };
        parent.AddChild(statsLabel, false, Node.InternalMode.Disabled);

        // The duo block appears only after a positive duo value. The percentile suffix is left out
        // when no CommunityGoalManager exists or it reports a negative value.
        if (_gameManager.LastDuoWert > 0)
        {
            int pct = CommunityGoalManager.Instance?.DuoPercentile ?? -1;
            var duo = new Label
            {
                Text = string.Format(Tr("Duo-Wert {0} / 1000"), _gameManager.LastDuoWert)
                    + (pct >= 0 ? string.Format(Tr(" · besser als {0} %"), pct) : ""),
                HorizontalAlignment = HorizontalAlignment.Center,
                LabelSettings = new LabelSettings { FontSize = 15, FontColor = new Color(0.55f, 0.8f, 1f, 1f) }
            };
            parent.AddChild(duo, false, Node.InternalMode.Disabled);
            // The statistics service is looked up at an absolute path. If it is missing, the
            // defaults 0, 0 and -1 apply, which makes duoAvg 0 and skips the league line.
            var explainer = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
            int duoAvg = explainer?.GetStat<int>("duo_wert_avg", 0) ?? 0;
            int totalLines = explainer?.GetStat<int>("total_lines_cleared", 0) ?? 0;
            int catIdx = explainer?.GetStat<int>("league_index", -1) ?? -1;
            if (duoAvg > 0)
            {
                // Whether the player is placed depends only on total lines. The effective league
                // comes from the average plus the stored index. NextFor returns the next league
                // with the duo and line gaps still missing, or nothing.
                bool placed = League.IsPlaced(totalLines);
                int effectiveIdx = League.EffectiveIndex(duoAvg, catIdx);
                var cur = League.ByIndex(effectiveIdx);
                var next = League.NextFor(duoAvg, totalLines, effectiveIdx);
                string liga = League.Display(this, duoAvg, totalLines, catIdx);
                // Picks one of four suffixes based on which gaps are still positive. For example,
                // 12 duo and 0 lines missing produces the duo-only message. Placed players with no
                // next league get the top-tier suffix, and unplaced players get none.
                if (placed && next.HasValue)
                {
                    var (nextInfo, duoMissing, linesMissing) = next.Value;
                    string target = nextInfo.Icon + " " + Tr(nextInfo.Name);
                    if (duoMissing > 0 && linesMissing > 0)
                        liga += string.Format(Tr(" · noch {0} Duo + {1} Linien bis {2}"), duoMissing, linesMissing, target);
                    else if (duoMissing > 0)
                        liga += string.Format(Tr(" · noch {0} Duo bis {1}"), duoMissing, target);
                    else if (linesMissing > 0)
                        liga += string.Format(Tr(" · noch {0} Linien bis {1}"), linesMissing, target);
                    else
                        liga += string.Format(Tr(" · {0} zum Greifen nah!"), target);
                }
                else if (placed)
                    liga += Tr(" · die Spitze!");
                var ligaLabel = new Label
                {
                    Text = liga,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    LabelSettings = new LabelSettings { FontSize = 14,
                        FontColor = placed ? cur.Color : new Color(0.7f, 0.76f, 0.86f, 1f) }
                };
                parent.AddChild(ligaLabel, false, Node.InternalMode.Disabled);
            }
            // The pending promotion text is shown once and then cleared, so a later summary does
            // not repeat it. Because it sits inside the duo block, it is only consumed when a
            // positive duo value exists.
            if (GameManager.PendingLeagueUp != "")
            {
                var up = new Label
                {
                    Text = string.Format(Tr("🏅 AUFSTIEG: {0}!"), GameManager.PendingLeagueUp),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    LabelSettings = new LabelSettings { FontSize = 20, FontColor = new Color(1, 0.88f, 0.45f, 1f), OutlineSize = 6, OutlineColor = new Color(0.25f, 0.15f, 0, 0.85f) }
                };
                parent.AddChild(up, false, Node.InternalMode.Disabled);
                GameManager.PendingLeagueUp = "";
            }
        }
        // The grid has two columns, and AddStatRow always adds exactly two children, so each call
        // fills one label/value row.
        var statsGrid = new GridContainer {
            Columns = 2
        };
        statsGrid.AddThemeConstantOverride("h_separation", 46);
        statsGrid.AddThemeConstantOverride("v_separation", 5);
        statsGrid.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        parent.AddChild(statsGrid, false, Node.InternalMode.Disabled);

        // Per-minute rates divide by the minutes field, falling back to the raw totals when it is
        // zero to avoid dividing by zero. For example, score 12,000 and 30 lines over 4 minutes
        // give 3000 P/Min (integer division) and 7.5 L/Min.
        int scorePerMinute = min > 0 ? score / min : score;
        float linesPerMinute = min > 0 ? (float)lines / min : lines;
        AddStatRow(statsGrid, Tr("Tempo"), string.Format(Tr("{0:F0} P/Min · {1:F1} L/Min"), scorePerMinute, linesPerMinute));
        if (_gameManager.IsSprintMode)
        {
            // The sprint limit is split the same way as GameTime. The remaining-time row is added
            // only while time is left.
            int lm = (int)(_gameManager.SprintTimeLimit / LivePauseSeconds), ls = (int)(_gameManager.SprintTimeLimit % LivePauseSeconds);
            AddStatRow(statsGrid, Tr("Sprint-Zeit"), $"{lm:D2}:{ls:D2}");
            float remain = _gameManager.SprintTimeRemaining;
            if (remain > 0f)
                AddStatRow(statsGrid, Tr("Verbleibend"), $"{(int)(remain / LivePauseSeconds):D2}:{(int)(remain % LivePauseSeconds):D2}");
        }
        // Adds one row for each climb returned by DuoTowerManager.ConsumeRecentClimbs.
        foreach (var (icon, floorTitle) in DuoTowerManager.ConsumeRecentClimbs())
            AddStatRow(statsGrid, Tr("Neue Etage"), icon + " " + Tr(floorTitle));

        if (_gameManager.CurrentMode == GameMode.Challenge && GameManager.GlobalChallengeTargetScore > 0)
        {
            int target = GameManager.GlobalChallengeTargetScore;
            // Only a strictly higher score counts as beating the target. Score 50,000 against
            // target 50,000 is reported as missed.
            AddStatRow(statsGrid, Tr("Duell"), _gameManager.Score > target
                ? string.Format(Tr("GESCHLAGEN! (Ziel {0:N0})"), target)
                : string.Format(Tr("verfehlt — Ziel {0:N0}"), target));
        }
        // Tutorial and assist notes are mutually exclusive here. A tutorial run hides the assist
        // note even when assists are active.
        if (_gameManager.TutorialRunActive)
            AddStatRow(statsGrid, Tr("🎓 Tutorial-Lauf"), Tr("zählt — außer für Bestenliste & Duo-Wert"));
        else if (_gameManager.AnyAssistActive)
            AddStatRow(statsGrid, Tr("🌊 Einsteiger-Assist"), Tr("zählt für die Bestenliste — mit 🌊-Kennzeichen"));

        // The next tower goal is shown only for the node named "GameManager", outside replay
        // playback and outside Zen mode.
        if (_gameManager.Name == "GameManager" && !_gameManager.IsReplayPlayback
            && _gameManager.CurrentMode != GameMode.Zen)
        {
            var next = DuoTowerManager.NextFloor;
            if (next != null)
                AddStatRow(statsGrid, Tr("🗼 Nächstes Ziel"), next.Icon + " " + Tr(next.Title));
        }
    }
    /// <summary>
    /// Needs an archived replay id before a duel can be created. Until one exists, it changes the
    /// button text and retries every 1.5 s, giving up only when one of the three caller nodes has
    /// been freed.
    /// </summary>
    private void ShowCreateDuelDialog(Button sourceButton, LineEdit codeBox, Label howToLabel)
    {
        long replayId = CommunityGoalManager.Instance?.LastArchivedReplayId ?? 0L;
        if (replayId <= 0L)
        {
            sourceButton.Text = Tr("⏳ Beleg lädt noch...");
            GetTree().CreateTimer(1.5).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(sourceButton)) return;
                if (!GodotObject.IsInstanceValid(codeBox)) return;
                if (!GodotObject.IsInstanceValid(howToLabel)) return;
                ShowCreateDuelDialog(sourceButton, codeBox, howToLabel);
            };
            return;
        }
        // The dialog's only built-in button serves as cancel. Pressing a stake button is what
        // actually starts the request.
        var dialog = new AcceptDialog
        {
            Title = Tr("Online-Duell erstellen"),
            OkButtonText = Tr("Abbrechen")
        };
        AddChild(dialog);
        var box = new VBoxContainer();
        box.CustomMinimumSize = new Vector2(420, 0);
        box.AddThemeConstantOverride("separation", 10);
        dialog.AddChild(box);

        var intro = new Label
        {
            Text = string.Format(Tr(
                "Dein Lauf: {0:N0} Punkte · {1} Linien.\n"
                + "Wähle den Einsatz — der SIEGER bekommt ihn als Prämie aufs Community-Ziel,\n"
                + "aber nur, wenn sein Lauf ihn deckt: mindestens 2× Einsatz an Linien."),
                _gameManager.Score, _gameManager.Lines),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(400, 0),
            LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.85f, 0.89f, 0.97f, 1f) }
        };
        box.AddChild(intro);

        var stakeRow = new HBoxContainer();
        stakeRow.AddThemeConstantOverride("separation", 10);
        stakeRow.Alignment = BoxContainer.AlignmentMode.Center;
        box.AddChild(stakeRow);

        var publicCheck = new CheckBox { Text = Tr("Öffentlich aushängen (jeder kann antreten)"), ButtonPressed = true };
        box.AddChild(publicCheck);
        var hint = new Label
        {
            LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(1, 0.6f, 0.5f, 1f) },
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(400, 0)
        };
        box.AddChild(hint);

        // Offers stakes of 5, 10 and 25 lines. Each button shows the required coverage, twice the
        // stake, e.g. 25 → 50 lines.
        foreach (int stake in new[] { 5, 10, 25 })
        {
            var b = new Button
            {
                Text = string.Format(Tr("⚔️ {0} Linien\n(Deckung: {1})"), stake, stake * 2),
                CustomMinimumSize = new Vector2(120, 52)
            };
            // Each button's handler captures its own stake through s, together with replayId and
            // the public checkbox state read at press time.
            int s = stake;
            b.Pressed += () =>
            {
                GD.Print("[Duel] creating on service, replay #", replayId, " bet ", s);
                var request = CommunityGoalManager.Instance.ActiveCommunityGoalRunParticipateAsync(
                    replayId, "duel", publicCheck.ButtonPressed, s);
                // On success the participation card and code are written into the caller's label
                // and code box, and the dialog is freed. On failure the source button text is
                // reset and the hint shows the service's reason, or a generic message when the
                // reason is null.
                request.Completed += (_, ok) =>
                {
                    if (ok)
                    {
                        howToLabel.Text = Tr(CommunityGoalManager.Instance.LastParticipationCard);
                        codeBox.Text = CommunityGoalManager.Instance.LastParticipationCode;
                        dialog.QueueFree();
                        return;
                    }
                    var reason = CommunityGoalManager.Instance.LastParticipationReason;
                    if (GodotObject.IsInstanceValid(sourceButton))
                        sourceButton.Text = Tr("⚔️ ONLINE-DUELL");
                    if (GodotObject.IsInstanceValid(hint))
                        hint.Text = Tr(reason ?? "Duell konnte nicht angelegt werden (Dienst nicht erreichbar?)");
                };
            };
            stakeRow.AddChild(b);
        }
        // Freeing the dialog when it is hidden removes it after cancel or close, so repeated opens
        // do not pile up hidden dialogs.
        dialog.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(dialog) && !dialog.Visible)
                dialog.QueueFree();
        };
        dialog.PopupCentered();
    }

    /// <summary>
    /// Only the winner values "you" and "creator" are distinguished; anything else is treated as a
    /// draw. For a win, premium 1 reports the stake as bonus lines, and any other value shows only
    /// the premium note.
    /// </summary>
    private void OnDuelResolved(string winner, int premium, string premiumNote,
        int stake, string creatorName, int creatorScore)
    {
        string txt;
        if (winner == "you")
            txt = premium == 1
                ? string.Format(Tr("⚔️ DUELL GEWONNEN gegen {0}! 🏅 +{1} Linien Prämie ({2})"),
                    creatorName, stake, Tr(premiumNote))
                : string.Format(Tr("⚔️ Duell gewonnen gegen {0} — Prämie {1}"), creatorName, Tr(premiumNote));
        else if (winner == "creator")
            txt = string.Format(Tr("⚔️ Duell verloren — {0} hält {1:N0} Punkte"), creatorName, creatorScore);
        else
            txt = Tr("⚔️ Duell: Unentschieden — keine Prämie");
        // Win is green, loss is red-orange and draw is amber. The same text then goes to both a
        // floating banner and a six-second info toast.
        var c = winner == "you" ? new Color(0.5f, 0.95f, 0.55f, 1f)
            : (winner == "creator" ? new Color(1f, 0.6f, 0.45f, 1f) : new Color(1f, 0.85f, 0.45f, 1f));
        ShowClearBanner(txt, c);
        ShowInfoToast(txt, 6f);
    }

    /// <summary>
    /// Adds a left-aligned grey label and a right-aligned gold value as consecutive children, which
    /// form one row of a two-column grid.
    /// </summary>
    private void AddStatRow(GridContainer container, string label, string value)
    {
        var labelNode = new Label
        {
            Text = label,
            HorizontalAlignment = HorizontalAlignment.Left,
            LabelSettings = new LabelSettings
            {
                FontSize = 14,
                FontColor = new Color(0.62f, 0.68f, 0.8f, 1f)
            }
        };
        container.AddChild(labelNode, false, Node.InternalMode.Disabled);
        var valueNode = new Label
        {
            Text = value,
            HorizontalAlignment = HorizontalAlignment.Right,
            LabelSettings = new LabelSettings
            {
                FontSize = 14,
                FontColor = new Color(1f, 0.88f, 0.6f, 1f)
            }
        };
        container.AddChild(valueNode, false, Node.InternalMode.Disabled);
    }
}
