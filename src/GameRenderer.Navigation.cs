/*
 * Builds the game-over navigation and the helpers around it. The primary button either starts a
 * new game locally or, when a live-match code is active, asks for a rematch. Below it sit a menu
 * button and an optional share row with a duel code, an online duel dialog and a replay upload.
 * The rematch flow enters through StartRematchPoll, and RematchPollOnce re-arms itself on 2.5
 * second scene-tree timers until a ready match arrives. The shared _rematchPolling flag blocks
 * parallel poll loops and lets OnReturnToMenu end them. The remaining methods clear the overlay,
 * flash on line clears, forward swap signals and fit the board into its parent container.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class GameRenderer : Control
{
    /// <summary>
    /// Navigation aus dem Game-Over-Overlay: Neues Spiel bzw. Revanche im Live-Match,
    /// Hauptmenü und optional Lauf teilen (Duell-Code, Online-Duell, Replay).
    /// </summary>
    private void CreateNavigationButtons(VBoxContainer parent)
    {
        var space1 = new Control();
        space1.CustomMinimumSize = new Vector2(0, 10);
        parent.AddChild(space1);

        // Live-Match-Code aktiv → "Revanche", sonst "Neues Spiel".
        string liveCode = GameManager.ActiveLiveMatchCode;
        Button newGameButton;
        // Both conditions must hold for the rematch variant; newGameButton keeps whichever button
        // was built so the final GrabFocus lands on it.
        if (liveCode != "" && _gameManager.Name == "GameManager")
        {
            var rematchButton = new Button { Text = Tr("Revanche") };
            rematchButton.CustomMinimumSize = new Vector2(320, 50);
            rematchButton.ThemeTypeVariation = "PrimaryButton";
            rematchButton.TooltipText = Tr("Beide klicken Revanche — dann startet ein neues Match mit frischen Steinen");
            // The lambda captures liveCode as read while building the overlay, so later changes to
            // ActiveLiveMatchCode do not affect this button.
            rematchButton.Pressed += () => StartRematchPoll(rematchButton, liveCode);
            var CenterContainer = new CenterContainer();
            CenterContainer.AddChild(rematchButton);
            parent.AddChild(CenterContainer);
            newGameButton = rematchButton;
        }
        else
        {
            var neuesButton = new Button { Text = Tr("Neues Spiel") };
            neuesButton.CustomMinimumSize = new Vector2(320, 50);
            neuesButton.ThemeTypeVariation = "PrimaryButton";
            neuesButton.Pressed += OnStartNewGame;
            var neuesCenter = new CenterContainer();
            neuesCenter.AddChild(neuesButton);
            parent.AddChild(neuesCenter);
            newGameButton = neuesButton;
        }

        var menuButton = new Button
        {
            Text = Tr("Zum Hauptmenü")
        };
        menuButton.CustomMinimumSize = new Vector2(320, 40);
        menuButton.Pressed += OnReturnToMenu;
        
        // Zentrierter Container für den Button
        var centerContainer = new CenterContainer();
        centerContainer.AddChild(menuButton);
        parent.AddChild(centerContainer);

        // Lauf teilen / herausfordern — nach einem Classic-Lauf bzw. mit vorhandenem Replay.
        bool canShareRun = _gameManager.Name == "GameManager"
            && !_gameManager.IsReplayPlayback
            && _gameManager.Score > 0;
        string sharePath = _gameManager.LastReplayPath;
        // The replay path must be non-empty and online use allowed; comparing the null-conditional
        // result with true makes a missing CommunityGoalManager count as offline.
        bool replayOnline = !string.IsNullOrEmpty(sharePath)
            && _gameManager.Name == "GameManager"
            && PrivacySettings.OnlineAllowed
            && CommunityGoalManager.Instance?.IsOnline == true;
        if (canShareRun || replayOnline)
        {
            parent.AddChild(new HSeparator());
            var shareLabel = new Label
            {
                Text = Tr("Lauf weitergeben"),
                HorizontalAlignment = HorizontalAlignment.Center,
                LabelSettings = new LabelSettings { FontSize = 11, FontColor = new Color(0.55f, 0.62f, 0.75f) }
            };
            parent.AddChild(shareLabel);
            var shareRow = new HBoxContainer();
            shareRow.AddThemeConstantOverride("separation", 10);
            shareRow.Alignment = BoxContainer.AlignmentMode.Center;
            parent.AddChild(shareRow);

            // Kleiner Button, direkt in shareRow eingehängt.
            Button SmallButton(string text)
            {
                // Each call appends to shareRow immediately, so the row order follows the call
                // order: challenge, online duel, then replay share, each only when its condition
                // holds.
                var b = new Button { Text = text };
                b.CustomMinimumSize = new Vector2(150, 36);
                b.AddThemeFontSizeOverride("font_size", 14);
                shareRow.AddChild(b);
                return b;
            }

            if (canShareRun)
            {
                // Seed-Duell: Code in die Zwischenablage + direkt unterm Button sichtbar.
                var challengeButton = SmallButton(Tr("Herausfordern"));
                challengeButton.TooltipText = Tr("Kopiert einen Duell-Code — schick ihn einem Freund: gleiche Steine, wer schafft mehr Punkte?");
                // The code box and how-to label stay hidden until a code exists; they are placed
                // under the row and also handed to ShowCreateDuelDialog.
                var codeBox = new LineEdit
                {
                    Editable = false,
                    Visible = false,
                    CustomMinimumSize = new Vector2(320, 34),
                    Alignment = HorizontalAlignment.Center
                };
                var howToLabel = new Label
                {
                    Text = Tr("Einlösen: Hauptmenü → Herausforderung → Duell-Code einlösen"),
                    Visible = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.7f, 0.76f, 0.86f) }
                };
                challengeButton.Pressed += () =>
                {
                    // Seed, score and start value are read at press time. Example: seed 12345,
                    // layout 2, score 800, start value 3 gives "DUO1:12345:2:800:3"; the layout
                    // enum is written as its integer.
                    string code = $"DUO1:{_gameManager.CurrentRunSeed}:{(int)GameManager.GlobalLevelLayout}:{_gameManager.Score}:{_gameManager.StartTaktThisRun}";
                    DisplayServer.ClipboardSet(code);
                    challengeButton.Text = Tr("Code kopiert!");
                    codeBox.Text = code;
                    codeBox.Visible = true;
                    howToLabel.Visible = true;
                };

                // The online duel only checks the privacy setting, not whether the community
                // manager reports being online.
                if (PrivacySettings.OnlineAllowed)
                {
                    var onlineDuelButton = SmallButton(Tr("Online-Duell"));
                    onlineDuelButton.TooltipText = Tr("Mit Linien-Einsatz: Der Sieger bekommt die Prämie aufs Community-Ziel — wenn sein Lauf sie deckt (2× Einsatz an Linien).");
                    onlineDuelButton.Pressed += () => ShowCreateDuelDialog(onlineDuelButton, codeBox, howToLabel);
                }
                var codeCenter = new CenterContainer();
                codeCenter.AddChild(codeBox);
                parent.AddChild(codeCenter);
                var howToCenter = new CenterContainer();
                howToCenter.AddChild(howToLabel);
                parent.AddChild(howToCenter);
            }

            if (replayOnline)
            {
                // Replay mit der Community teilen.
                var shareButton = SmallButton(Tr("Replay teilen"));
                // Score and lines are captured when the overlay is built, while mode and
                // LastDuoWert are read only when the button is pressed.
                int shareScore = _gameManager.Score;
                int shareLines = _gameManager.Lines;
                shareButton.Pressed += () =>
                {
                    // Disabling first stops repeated presses from starting a second upload; the
                    // callback only changes the text, so the button stays disabled after success
                    // or failure.
                    shareButton.Disabled = true;
                    shareButton.Text = Tr("Lade hoch...");
                    CommunityGoalManager.Instance?.UploadReplayFile(sharePath, _gameManager.CurrentMode.ToString(), shareScore, shareLines, _gameManager.LastDuoWert, true, (ok, _) =>
                    {
                        // The upload can finish after the overlay has been freed, so the button is
                        // touched only while it is still a valid instance.
                        if (GodotObject.IsInstanceValid(shareButton))
                            shareButton.Text = ok ? Tr("Geteilt!") : Tr("Fehlgeschlagen");
                    });
                };
            }
        }

        // Set initial focus
        newGameButton.GrabFocus();

        GD.Print("Game Over navigation buttons created and connected");
    }

    private Button CreateGameOverButton(string text)
    {
        var button = new Button
        {
            Text = text
        };
        
        // Use percentage-based sizing for better scaling
        // Buttons should be 12% of screen width and 4.5% of screen height with minimums
        var screenSize = GetViewport().GetVisibleRect().Size;
        // Sizes follow the viewport with floors: 1920x1080 gives 230.4 by 48.6, while 1280x720
        // gives 153.6 and 32.4, which the floors raise to 180 by 45.
        float buttonWidth = Mathf.Max(180f, screenSize.X * 0.12f);
        float buttonHeight = Mathf.Max(45f, screenSize.Y * 0.045f);
        button.CustomMinimumSize = new Vector2(buttonWidth, buttonHeight);
        button.FocusMode = Control.FocusModeEnum.All;
        
        // Ensure text is centered
        button.Alignment = HorizontalAlignment.Center;
        
        return button;
    }
    
    private void OnReturnToMenu()
    {
        GD.Print("Return to menu button pressed");
        // A timer already armed still calls RematchPollOnce, which sees the cleared flag and
        // returns before any scene change.
        _rematchPolling = false; // stop polling if we abandon the rematch
        ClearGameOverOverlay();

        EmitSignal(SignalName.ReturnToMainMenu);
    }

    /// <summary>
    /// Live-Match-Revanche: Knopf zeigt Warte-Status und fragt beim Live-Match-Manager
    /// die Revanche an, bis das neue Match bereit ist.
    /// </summary>
    private void StartRematchPoll(Button btn, string code)
    {
        // Guards against a second poll loop; each loop re-arms its own timer, so two loops would
        // double the requests.
        if (_rematchPolling)
            return;
        _rematchPolling = true;
        btn.Disabled = true;
        btn.Text = Tr("⏳ Warte auf Gegner…");
        RematchPollOnce(btn, code);
    }

    private void RematchPollOnce(Button btn, string code)
    {
        // Ends the loop when polling was cancelled or the renderer has left the tree, since
        // GetTree would no longer be usable.
        if (!_rematchPolling || !IsInsideTree()) return;
        var mgr = LiveMatchManager.Instance;
        // Without a manager the flag is reset, but the button stays disabled with its waiting
        // text.
        if (mgr == null) { _rematchPolling = false; return; }
        mgr.Rematch(code, (ok, d) =>
        {
            if (!ok)
            {
                // A failed request retries after 2.5 seconds, the same as a not-ready answer;
                // there is no retry limit while the flag stays set.
                GetTree().CreateTimer(2.5).Timeout += () => RematchPollOnce(btn, code);
                return;
            }
            // A missing target falls back to an empty dictionary, so status becomes "" and the
            // answer is treated as not ready.
            var target = d.GetValueOrDefault("target", new Godot.Collections.Dictionary()).AsGodotDictionary();
            string status = target.GetValueOrDefault("status", "").AsString();

            // Only a "created" or "started" status that also carries a mode_id counts as
            // ready. Any other answer falls through to the next poll instead of switching scenes.
            if ((status == "created" || status == "started") && target.GetValueOrDefault("mode_id").VariantType != Variant.Type.Nil)
            {
                int modeId = target.GetValueOrDefault("mode_id").AsInt32();
                // Pace-Konfiguration aus den neuen Match-Settings übernehmen — sonst greift die
                // des ersten Matches.
                long rowLaunch = target.GetValueOrDefault("launch_ms").AsInt64();
                long rowStep = target.GetValueOrDefault("step_period_ms").AsInt64();
                // Only positive values overwrite, so a missing or zero launch_ms or step_period_ms
                // keeps the previous match's pace; the step value is narrowed to int.
                if (rowLaunch > 0) GameManager.LiveLaunchMs = rowLaunch;
                if (rowStep > 0) GameManager.LiveStepMs = (int)rowStep;
                // Frische Steine: der Seed der neuen Runde, den beide spielen.
                if (target.TryGetValue("seed", out var rowSeed)) GameManager.GlobalChallengeSeed = (int)rowSeed.AsInt64();
                // Live-Code für die nächste Runde umhängen.
                GameManager.ActiveLiveMatchCode = code;
                // PreLaunch is cleared and the mode id preselected before the scene switch, so the
                // new scene starts from the rematch settings.
                PreLaunch.Clear();
                NewRunSettings.PreselectModeId = modeId;
                GetTree().ChangeSceneToFile(Catalog.ModeScenePathsById[modeId]);
                return;
            }
            // Solange nicht beide da sind, pollen — sonst hängt die Warte-UI ewig.
            GetTree().CreateTimer(2.5).Timeout += () => RematchPollOnce(btn, code);
        });
    }

    private void OnStartNewGame()
    {
        // With no manager the press does nothing and the overlay stays open.
        if (_gameManager != null)
        {
            ClearGameOverOverlay();
            
            // Start a new game
            _gameManager.StartGame(_gameManager.CurrentMode);
            
            GD.Print("New game started from Game Over screen");
        }
    }
    
    private void ClearGameOverOverlay()
    {
        // Setting the field to null after QueueFree makes repeated calls harmless and lets other
        // code see that no overlay exists.
        if (_gameOverOverlay != null)
        {
            _gameOverOverlay.QueueFree();
            _gameOverOverlay = null;
        }
    }

    private void CreateLineClearEffect(int lineCount)
    {
        // Create a simple visual flash effect
        Modulate = Colors.White;
        // The two tween steps run one after the other: white to gray in 0.1 s, then back to white
        // in 0.1 s. Resetting Modulate first gives a new flash a fixed starting colour.
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate", Colors.Gray, 0.1);
        tween.TweenProperty(this, "modulate", Colors.White, 0.1);
    }

    private void OnPiecesSwapped(Vector2I topPos, Vector2I bottomPos, int topType, int bottomType)
    {
        // A negative type id means no piece on that side and becomes null for the swap effect.
        var topTypeEnum = topType >= 0 ? (TetrominoType?)topType : null;
        var bottomTypeEnum = bottomType >= 0 ? (TetrominoType?)bottomType : null;
        
        GD.Print($"Pieces swapped signal received: Top={topTypeEnum} at {topPos}, Bottom={bottomTypeEnum} at {bottomPos}");
        
        if (_swapEffectManager != null)
        {
            _swapEffectManager.TriggerSwapEffect(topPos, bottomPos, topTypeEnum, bottomTypeEnum);
        }
    }

    private void CalculateEmbeddedLayout()
    {
        // Update renderers with embedded layout - use actual container size
        var parentPanel = GetParent<Control>();
        var actualSize = parentPanel.Size;
        
        // Container-Größe noch nicht verfügbar → aus dem sichtbaren Viewport schätzen
        if (actualSize == Vector2.Zero)
        {
            var viewport = GetViewport();
            if (viewport != null)
            {
                var visibleSize = viewport.GetVisibleRect().Size;
                // Before the container has a size, the layout is estimated as 60% by 70% of the
                // visible area, e.g. 1920x1080 gives 1152x756; without a viewport it uses 600x400.
                actualSize = new Vector2(visibleSize.X * 0.6f, visibleSize.Y * 0.7f);
            }
            else
            {
                actualSize = new Vector2(600f, 400f);
            }
        }
        
        GD.Print($"EmbeddedGameRenderer: Calculating layout for actual size: {actualSize}");
        
        // Berechne Layout für eingebettete Ansicht mit einheitlichen Abständen
        float topOffset = 30f; // Platz für Score-Anzeige
        float bottomOffset = 20f; // Weniger Unterschub für bessere Balance
        float sideOffset = 10f; // Gleicher Seitenabstand
        
        // Berechne verfügbaren Platz
        float availableWidth = actualSize.X - (sideOffset * 2);
        float availableHeight = actualSize.Y - topOffset - bottomOffset;
        
        // Berechne Zellgröße basierend auf verfügbarem Platz
        float cellSizeX = availableWidth / 13; // BLOCK_SIZE_X
        // Cell size uses the fixed divisors 13 and 34, while centring below uses the GameBoard
        // dimensions. Example: 600x400 leaves 580 by 350, so 580/13 ≈ 44.6 and 350/34 ≈ 10.29, and
        // the smaller value, 10.29, wins.
        float cellSizeY = availableHeight / 34; // BLOCK_SIZE_Y
        _cellSize = Mathf.Min(cellSizeX, cellSizeY); // Verwende kleinere Dimension für proportionale Blöcke
        // The 8-pixel floor keeps blocks visible in tiny containers; then the board can be larger
        // than the free area and the centring offsets become negative.
        _cellSize = Mathf.Max(8f, _cellSize);
        
        // Berechne tatsächliche Spielfeldgröße
        float boardWidth = GameBoard.BOARD_WIDTH * _cellSize;
        float boardHeight = GameBoard.BOARD_HEIGHT * _cellSize;
        
        // Zentriere das Board im verfügbaren Bereich
        _boardOffsetX = sideOffset + (availableWidth - boardWidth) / 2;
        _boardOffsetY = topOffset + (availableHeight - boardHeight) / 2;
        
        GD.Print($"EmbeddedGameRenderer: CellSize={_cellSize}, BoardOffset=({_boardOffsetX}, {_boardOffsetY}), BoardSize=({boardWidth}, {boardHeight})");
        
        // Both visualizers get the same cell size and offsets so their drawing lines up with the
        // board; a null one is skipped.
        if (_enhancedRenderer != null)
        {
            _enhancedRenderer.SetLayout(_cellSize, _boardOffsetX, _boardOffsetY);
        }
        
        if (_bankBlockVisualizer != null)
        {
            _bankBlockVisualizer.SetRenderSettings(_cellSize, _boardOffsetX, _boardOffsetY);
        }
        
        GD.Print($"EMBEDDED Layout: CellSize {_cellSize}, Board bei ({_boardOffsetX}, {_boardOffsetY})");
    }

    private void CalculateEmbeddedLayoutDeferred()
    {
        CalculateEmbeddedLayout();
        // QueueRedraw makes the control draw again with the new cell size and offsets.
        QueueRedraw();
    }
}
