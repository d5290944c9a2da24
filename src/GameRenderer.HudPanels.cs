/*
 * Keeps the in-game HUD pieces beside the board in step with the game manager's state on every
 * frame. Per-frame update methods either lazily build a control, reposition and refresh it, or
 * free or hide it when its mode ends, and each rechecks the cached node with IsInstanceValid
 * first. Most of them act only when the manager node is named "GameManager", so other managers
 * never drive this UI. The live-match path sends the local score about once a second through
 * LiveMatchManager and feeds the reply into a LiveOpponentView. It also limits pauses with a
 * budget that forces the game to resume when time runs out.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

public partial class GameRenderer : Control
{
	// Maus verstecken während gespielt wird, ML-Verschiebung erkennen, Neustart-Balken pflegen.
	private void UpdateFieldFeedback(double delta)
	{
		// Only the node named exactly "GameManager" drives cursor hiding, the restart bar and the
		// middle-line flash.
		if (_gameManager == null || _gameManager.Name != "GameManager") return;

		if (_gameManager.CurrentState == GameState.Playing && Visible && !TutorialDirector.MinimalHudActive)
		{
			_mouseIdleTime += (float)delta;
			// The cursor is hidden once more than two seconds of play pass without input, since
			// _Input resets the timer on movement or clicks.
			if (_mouseIdleTime > 2.0f)
			{
				SetCursorHidden(true);
			}
		}
		else
		{
			SetCursorHidden(false);
		}

		if (_mlShiftFlash > 0f) _mlShiftFlash -= (float)delta;
		UpdateRestartHoldBar();

		var board = _gameManager.Board;
		if (board == null) return;
		// Outside play the last seen middle line is still recorded, so a change made in a menu or
		// pause does not flash once play resumes.
		if (_gameManager.CurrentState != GameState.Playing) {
			_lastSeenMiddleLine = board.MiddleLine;
			return;
		}
		// No flash or sound plays while the remembered line is negative, so the first reading
		// after a reset is taken silently.
		if (_lastSeenMiddleLine >= 0 && board.MiddleLine != _lastSeenMiddleLine) {
			_mlShiftFlash = MlShiftFlashSeconds;
			SfxManager.Instance?.Play("mlshift");
		}
		_lastSeenMiddleLine = board.MiddleLine;
	}

	private void SetCursorHidden(bool hidden)
	{
		// Returning early when the state is unchanged keeps the per-frame caller from resetting
		// the custom cursors every frame.
		if (_cursorHidden == hidden) return;
		_cursorHidden = hidden;
		if (hidden)
		{
			// A small blank image is built on first use and reused for every shape in
			// HiddenShapes. Passing null in the other branch restores the default cursor for those
			// shapes.
			if (_blankCursor == null) _blankCursor = Image.CreateEmpty(2, 2, false, Image.Format.Rgba8);
			foreach (var shape in HiddenShapes)
				Input.SetCustomMouseCursor(_blankCursor, shape);
		}
		else
		{
			foreach (var shape in HiddenShapes)
				Input.SetCustomMouseCursor(null, shape);
		}
	}

	// Cursor sofort wieder sichtbar, sobald die Maus bewegt oder ein Klick kommt.
	public override void _Input(InputEvent @event)
	{
		// The squared length filters out tiny motion jitter: a relative move of (0.5, 0.5) gives
		// exactly 0.5 and does not count, while (1, 0) does.
		if ((@event is InputEventMouseMotion mm && mm.Relative.LengthSquared() > 0.5f) ||
			@event is InputEventMouseButton)
		{
			_mouseIdleTime = 0f;
			SetCursorHidden(false);
		}
	}

	private void UpdateRestartHoldBar()
	{
		// The InputManager is looked up again whenever the cached reference is missing or freed.
		// If it cannot be found, progress falls back to 0 and the bar stays hidden.
		if (_restartInputRef == null || !GodotObject.IsInstanceValid(_restartInputRef))
			_restartInputRef = GetNodeOrNull<InputManager>("/root/Main/InputManager");

		float progress = _restartInputRef?.RestartHoldProgress ?? 0f;

		// Progress at or below 0.02 counts as not holding, so the panel is not shown for a barely
		// started press.
		if (progress <= 0.02f)
		{
			if (_restartHoldPanel != null && GodotObject.IsInstanceValid(_restartHoldPanel))
				_restartHoldPanel.Visible = false;
			return;
		}

		// The panel is built once and reused. It is rebuilt only if it has been freed.
		if (_restartHoldPanel == null || !GodotObject.IsInstanceValid(_restartHoldPanel))
		{
			_restartHoldPanel = new PanelContainer();
			_restartHoldPanel.Name = "RestartHoldPanel";
			var panelStyle = new StyleBoxFlat();
			panelStyle.BgColor = new Color(0.04f, 0.06f, 0.11f, 0.92f);
			panelStyle.SetCornerRadiusAll(10);
			panelStyle.BorderColor = new Color(1.0f, 0.84f, 0.42f, 0.5f);
			panelStyle.SetBorderWidthAll(1);
			panelStyle.SetContentMarginAll(10);
			_restartHoldPanel.AddThemeStyleboxOverride("panel", panelStyle);
			_restartHoldPanel.ZIndex = 300;

			var inner = new VBoxContainer();
			inner.AddThemeConstantOverride("separation", 6);

			var label = new Label();
			label.Text = Tr("🔁 R halten für Neustart…");
			label.HorizontalAlignment = HorizontalAlignment.Center;
			label.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(1.0f, 0.9f, 0.6f, 1.0f) };
			inner.AddChild(label);

			_restartHoldBar = new ProgressBar();
			_restartHoldBar.MinValue = 0.0;
			_restartHoldBar.MaxValue = 1.0;
			_restartHoldBar.ShowPercentage = false;
			_restartHoldBar.CustomMinimumSize = new Vector2(200, 12);
			inner.AddChild(_restartHoldBar);

			_restartHoldPanel.AddChild(inner);
			AddChild(_restartHoldPanel);
		}

		// The board is taken as 13 cells wide. The panel holds a 200 px bar plus 10 px content
		// margins on each side, 220 px in all, so subtracting 110 centres it over the board.
		float boardWidth = 13f * _cellSize;
		_restartHoldPanel.Visible = true;
		_restartHoldPanel.Position = new Vector2(_boardOffsetX + boardWidth / 2 - 110, _boardOffsetY + 46);
		_restartHoldBar.Value = progress;
	}

	private void UpdatePressureGoldBanner()
	{
		var board = _gameManager?.Board;
		// The banners need pressure gold switched on, at least five active rules and the Playing
		// state. Otherwise side is 0 and the gold-phase flag is false.
		bool enabled = board != null && board.PressureGoldEnabled && board.ActiveRules >= 5 && _gameManager.CurrentState == GameState.Playing;

		int side = enabled ? board.PressureSide() : 0;
		// Banners fire only on transitions. A side of 1 means top and any other nonzero side means
		// bottom, and falling back to 0 just records the new state without a banner.
		if (side != _lastPressureSide)
		{
			_lastPressureSide = side;
			if (side != 0 && _gameManager.Name == "GameManager")
			{
				ShowClearBanner(side == 1 ? Tr("⛏️ Oben unter Druck — saubere Steine vergolden!") : Tr("⛏️ Unten unter Druck — saubere Steine vergolden!"), new Color(1.0f, 0.84f, 0.42f));
			}
		}

		// Like the side check, the full gold phase shows its banner once on the change to true and
		// stays silent on the change back.
		bool full = enabled && board.GoldPhaseFull;
		if (full != _lastGoldPhaseFull)
		{
			_lastGoldPhaseFull = full;
			if (full && _gameManager.Name == "GameManager")
			{
				ShowClearBanner(Tr("⛏️ Gold-Phase voll — raus aus der Enge und ernten!"), new Color(1.0f, 0.62f, 0.28f));
			}
		}
	}

	private void UpdateSideStatsPanel(double delta)
	{
		// The stats panel shows only in a normal solo run that is playing or paused. Replays, live
		// matches, rooms and a missing next-piece container all hide it.
		bool show = _gameManager != null && _gameManager.Name == "GameManager"
			&& !_gameManager.IsReplayPlayback
			&& (_gameManager.CurrentState == GameState.Playing || _gameManager.CurrentState == GameState.Paused)
			&& GameManager.ActiveLiveMatchCode == ""
			&& GameManager.ActiveRoomCode == ""
			&& _nextPieceContainer != null && GodotObject.IsInstanceValid(_nextPieceContainer);
		if (!show)
		{
			if (_sideStats != null && GodotObject.IsInstanceValid(_sideStats)) _sideStats.Visible = false;
			return;
		}
		// The panel is rebuilt if it was freed or is no longer a child of the next-piece
		// container, for example after that container was replaced.
		if (_sideStats == null || !GodotObject.IsInstanceValid(_sideStats) || _sideStats.GetParent() != _nextPieceContainer)
		{
			if (_sideStats != null && GodotObject.IsInstanceValid(_sideStats)) _sideStats.QueueFree();
			_sideStats = new PanelContainer
			{
				Theme = MenuTheme.Get(),
				MouseFilter = Control.MouseFilterEnum.Ignore,
				SelfModulate = new Color(1f, 1f, 1f, 0.8f),
			};
			var inner = new VBoxContainer();
			inner.AddThemeConstantOverride("separation", 1);
			_sideStats.AddChild(inner);
			var title = new Label { Text = Tr("Dieser Lauf") };
			title.AddThemeFontSizeOverride("font_size", 11);
			title.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f, 1f));
			inner.AddChild(title);
			_sideStatsText = new Label();
			_sideStatsText.AddThemeFontSizeOverride("font_size", 11);
			_sideStatsText.AddThemeColorOverride("font_color", new Color(0.78f, 0.83f, 0.92f, 1f));
			inner.AddChild(_sideStatsText);
			_nextPieceContainer.AddChild(_sideStats);
		}
		_sideStats.Visible = true;
		// The text refreshes at most every half second. With 60 fps frames the accumulator passes
		// 0.5 after about 30 frames and then resets to 0.
		_sideStatsAccum += delta;
		if (_sideStatsAccum < 0.5) return;
		_sideStatsAccum = 0;
		var board = _gameManager.Board;
		// The chain line is added only when the board's HarmonieStreak is above zero.
		_sideStatsText.Text = string.Format(Tr("1er {0}\n2er {1}\n3er {2}\nCombo x{3}\nBest x{4}"),
			_gameManager.SinglesThisRun, _gameManager.DoublesThisRun, _gameManager.TriplesThisRun,
			_gameManager.CurrentCombo, _gameManager.MaxComboThisRun) + (board != null && board.HarmonieStreak > 0 ? $"\n{string.Format(Tr("Kette x{0}"), board.HarmonieStreak)}" : "");
	}

	// Raumlauf-Panel über dem Feld, solange ein Raum läuft.
	private void UpdateRoomPanel()
	{
		string room = GameManager.ActiveRoomCode;
		// Any other manager forces the room code to empty, so the panel is freed rather than
		// shown.
		if (_gameManager != null && _gameManager.Name != "GameManager") room = "";
		if (room == "")
		{
			if (_roomPanel != null && GodotObject.IsInstanceValid(_roomPanel)) _roomPanel.QueueFree();
			_roomPanel = null;
			return;
		}
		if (_roomPanel == null || !GodotObject.IsInstanceValid(_roomPanel))
		{
			_roomPanel = new RoomPlayPanel();
			AddChild(_roomPanel);
		}
	}

	private void UpdateTournamentPanel()
	{
		// Das Turnier-Panel behält seinen Stand auch in den Auswertungs-Momenten zwischen zwei
		// Runden — deshalb genügt hier der MODUS-Merker (ActiveTournamentCode), nicht der Spielzustand.
		string code = GameManager.ActiveTournamentCode;
		// The co-op manager counts as well here, unlike in the other panels. A renderer that is
		// not visible in the tree also drops its panel.
		if (_gameManager != null && _gameManager.Name != "GameManager" && _gameManager.Name != "CoopGameManager") code = "";
		if (!IsVisibleInTree()) code = "";
		if (code == "")
		{
			if (_tournamentPanel != null && GodotObject.IsInstanceValid(_tournamentPanel)) _tournamentPanel.QueueFree();
			_tournamentPanel = null;
			return;
		}
		if (_tournamentPanel == null || !GodotObject.IsInstanceValid(_tournamentPanel))
		{
			_tournamentPanel = new TournamentPlayPanel();
			AddChild(_tournamentPanel);
		}
	}

	private void UpdateLiveMatch(double delta)
	{
		string code = GameManager.ActiveLiveMatchCode;
		if (_gameManager != null && _gameManager.Name != "GameManager") code = ""; // a room manager must not drive this 1:1 match UI
		// When no live match applies, the panel is hidden and the opponent view freed. ProcessMode
		// goes back to Inherit only if a match had been seen, so leaving idle frames alone.
		if (string.IsNullOrEmpty(code) || _gameManager == null || LiveMatchManager.Instance == null)
		{
			if (_livePanel != null) _livePanel.Visible = false;
			if (_liveOppView != null && GodotObject.IsInstanceValid(_liveOppView)) { _liveOppView.QueueFree(); _liveOppView = null; }
			if (_liveCodeSeen != "") { _liveCodeSeen = ""; ProcessMode = ProcessModeEnum.Inherit; }
			return;
		}

		// A new match code resets all per-match state: the pause budget, the result text, the
		// opponent-left flag and the opponent view.
		if (_liveCodeSeen != code)
		{
			_liveCodeSeen = code;
			_liveDone = false;
			// Starting at 2.0 passes the 1.0 threshold below on the first frame, so the first
			// relay goes out at once. After that relays go out about once per second.
			_liveBeaconAccum = 2.0;   // sofort ein Beacon senden
			_livePausesUsed = 0;
			_livePauseTracking = false;
			_livePauseLeft = 0f;
			_livePauseExitMs = 0;
			_liveResultText = "";
			GameManager.LiveOpponentLeft = false;
			if (_liveOppView != null && GodotObject.IsInstanceValid(_liveOppView)) _liveOppView.QueueFree();
			_liveOppView = null;
			ProcessMode = ProcessModeEnum.Always;   // Renderer läuft auch in der Pause weiter
		}

		if (_livePanel == null) CreateLivePanel();

		UpdateLivePauseBudget(delta);

		// Zweite Spielfläche neben dem eigenen Feld: der Gegner, live mit Punktezahl und Lines.
		if (_liveOppView == null && _gameManager.Board != null)
		{
			_liveOppView = new LiveOpponentView();
			_liveOppView.Name = "LiveOpponentView";
			AddChild(_liveOppView);
			PositionOpponentView(_liveOppView);
			_liveOppView.Setup(GameManager.GlobalChallengeSeed, 10, GameManager.LiveOpponentName);
		}

		// After the match is marked done, no more relays are sent.
		if (_liveDone) return;
		_liveBeaconAccum += delta;
		if (_liveBeaconAccum < 1.0) return;
		_liveBeaconAccum = 0.0;

		bool ended = _gameManager.CurrentState == GameState.GameEnded;
		// A paused tree or the manager's Paused state both count as paused, but an ended game
		// always reports "finished".
		bool paused = !ended && ((IsInsideTree() && GetTree().Paused) || _gameManager.CurrentState == GameState.Paused);
		string pstate = ended ? "finished" : (paused ? "paused" : "playing");
		// A replay id is sent only with the finished state. Otherwise it is 0.
		long runId = ended && CommunityGoalManager.Instance != null ? CommunityGoalManager.Instance.LastArchivedReplayId : 0;
		// afterIdx asks the server only for opponent operations from the view's next expected
		// index onward.
		int afterIdx = _liveOppView?.NextExpectedIdx ?? 0;
		LiveMatchManager.Instance.Relay(code, _gameManager.Score, _gameManager.Lines, _gameManager.Level, pstate, runId, afterIdx, (ok, d) =>
		{
			// On a failed relay only the status text changes, and it is copied into the opponent
			// view. The opponent data stays as it was.
			if (!ok || d == null) { GD.Print("⚡ Relay FEHLGESCHLAGEN (Netz/Server)"); if (_liveStatusLabel != null && GodotObject.IsInstanceValid(_liveStatusLabel)) _liveStatusLabel.Text = Tr("📡 Verbindung..."); SyncLiveInfoIntoView(); return; }
			// The debug summary is printed at most once every five seconds.
			if (Time.GetTicksMsec() - _lastLiveDebugMs > 5000) { _lastLiveDebugMs = Time.GetTicksMsec(); int evN = d.TryGetValue("events", out var evAny) && evAny.VariantType == Variant.Type.Array ? evAny.AsGodotArray().Count : 0; string os = d.TryGetValue("opp_score", out var osV) ? $"{osV.AsDouble():0}" : "?"; string osel = d.TryGetValue("opp_pstate", out var opV) ? opV.AsString() : "?"; GD.Print($"⚡ Relay: oppScore={os}, oppState={osel}, eventBatches={evN}, opsErwartetAb={afterIdx}, " + $"recAktiv={ReplayRecorderV2.IsActive}, gesendet={LiveMatchManager.Instance?.SentOpsTotal ?? -1}, wartend={LiveMatchManager.Instance?.PendingOpsCount ?? -1}"); }
			ApplyLiveOpponentView(d);
			FeedOpponentOps(d);
		});
	}

	// ===== Ghost: nachfahrender Vorlauf gegen die eigene Bestleistung =====
	private void UpdateGhostView()
	{
		string txt = GameManager.ActiveGhostReplayText;
		if (_gameManager != null && _gameManager.Name != "GameManager") txt = "";
		// With no ghost replay text, another manager or no board, the ghost view is freed and the
		// seen reference is cleared.
		if (string.IsNullOrEmpty(txt) || _gameManager == null || _gameManager.Board == null)
		{
			if (_ghostView != null && GodotObject.IsInstanceValid(_ghostView)) { _ghostView.QueueFree(); _ghostView = null; }
			_ghostSeenRef = null;
			return;
		}
		// Compares by reference, not text, so assigning a new string with the same content still
		// rebuilds the ghost view; only once the run plays, whose seed the ghost is checked against.
		if (!ReferenceEquals(_ghostSeenRef, txt) && _gameManager.CurrentState == GameState.Playing)
		{
			_ghostSeenRef = txt;
			if (_ghostView != null && GodotObject.IsInstanceValid(_ghostView)) _ghostView.QueueFree();
			_ghostView = new LiveOpponentView();
			_ghostView.Name = "GhostView";
			AddChild(_ghostView);
			PositionOpponentView(_ghostView);
			if (!_ghostView.SetupGhost(txt, GameManager.ActiveGhostName))
			{
				// After a failed setup the ghost text is cleared, so later frames take the cleanup
				// path instead of retrying every frame.
				_ghostView.QueueFree(); _ghostView = null; GameManager.ActiveGhostReplayText = "";
				return;
			}
		}
		// The ghost is moved forward by the local game time each frame.
		if (_ghostView != null && GodotObject.IsInstanceValid(_ghostView))
			_ghostView.SetGhostTime(_gameManager.GameTime);
	}

	// ===== Live-Pausen: höchstens dreimal 60 s, danach nur noch kurz =====
	private void UpdateLivePauseBudget(double delta)
	{
		// The budget stops once the game has ended or the live match is done.
		if (_gameManager.CurrentState == GameState.GameEnded || _liveDone) return;
		bool paused = (IsInsideTree() && GetTree().Paused) || _gameManager.CurrentState == GameState.Paused;
		// The first frame of a pause decides whether it is a new pause.
		if (paused && !_livePauseTracking)
		{
			_livePauseTracking = true;
			// Erneute Pause binnen 2 s mit Restzeit zählt nicht als neue Pause.
			bool isCascade = _livePausesUsed > 0 && _livePauseLeft > 0f && Time.GetTicksMsec() - _livePauseExitMs < 2000;
			if (!isCascade)
			{
				_livePausesUsed++;
				// The fourth pause and every one after it get only 2 seconds instead of
				// LivePauseSeconds.
				bool atCap = _livePausesUsed > 3;
				_livePauseLeft = atCap ? 2f : LivePauseSeconds;
				ShowInfoToast(atCap ? Tr("⏸️ Keine Pausen mehr übrig — es geht gleich weiter!") : string.Format(Tr("⏸️ Pause {0}/{1} — max. {2} Sekunden"), _livePausesUsed, 3, 60), 3.0f);
			}
		}
		else if (!paused && _livePauseTracking)
		{
			// The time the pause ended is stored so a quick re-pause can be seen as a
			// continuation.
			_livePauseTracking = false;
			_livePauseExitMs = Time.GetTicksMsec();
		}
		if (paused && _livePauseTracking)
		{
			_livePauseLeft -= (float)delta;
			UpdatePauseCountdownLabel();
			// When the remaining time reaches zero, the game is resumed by force and a toast
			// explains why.
			if (_livePauseLeft <= 0f)
			{
				ForceResumeFromPause();
				ShowInfoToast(Tr("⏸️ Pausenzeit abgelaufen — weiter geht's!"), 3.0f);
			}
		}
		else if (_livePauseCountdown != null && GodotObject.IsInstanceValid(_livePauseCountdown))
			_livePauseCountdown.Visible = false;
	}

	private void UpdatePauseCountdownLabel()
	{
		// The countdown lives inside the pause menu. Without that node nothing is drawn, though
		// the budget still counts down.
		var pauseMenu = GetNodeOrNull<Control>("/root/Main/GameScene/PauseMenu");
		if (pauseMenu == null) return;
		// The label is rebuilt if it was freed or if the pause menu node was replaced.
		if (_livePauseCountdown == null || !GodotObject.IsInstanceValid(_livePauseCountdown)
			|| _livePauseCountdown.GetParent() != pauseMenu)
		{
			if (_livePauseCountdown != null && GodotObject.IsInstanceValid(_livePauseCountdown)) _livePauseCountdown.QueueFree();
			_livePauseCountdown = new Label();
			_livePauseCountdown.HorizontalAlignment = HorizontalAlignment.Center;
			_livePauseCountdown.SetAnchorsPreset(Control.LayoutPreset.TopWide);
			_livePauseCountdown.OffsetTop = 26f;
			_livePauseCountdown.MouseFilter = Control.MouseFilterEnum.Ignore;
			_livePauseCountdown.AddThemeConstantOverride("outline_size", 7);
			_livePauseCountdown.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
			pauseMenu.AddChild(_livePauseCountdown);
		}
		// Rounding up shows 1 s while 0.2 s is left. The value is clamped at 0 once time has run
		// out.
		int sec = Math.Max(0, (int)Math.Ceiling(_livePauseLeft));
		// At 10 seconds or less the label grows from 17 to 22 pt and turns red.
		bool warn = _livePauseLeft <= 10f;
		bool atCap = _livePausesUsed > 3;
		_livePauseCountdown.Text = atCap ? string.Format(Tr("LIVE-MATCH · Keine Pausen übrig — weiter in {0} s!"), sec) : string.Format(Tr("LIVE-MATCH · Pause {0}/{1} — noch {2} s, dann geht es AUTOMATISCH weiter"), _livePausesUsed, 3, sec);
		_livePauseCountdown.AddThemeFontSizeOverride("font_size", warn ? 22 : 17);
		_livePauseCountdown.AddThemeColorOverride("font_color", warn ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.84f, 0.42f));
		_livePauseCountdown.Visible = true;
		// die letzten 5 Sekunden ticken hörbar
		if (warn && sec <= 5 && sec > 0 && sec != _lastPauseTickSecond) { _lastPauseTickSecond = sec; SfxManager.Instance?.Play("move", 1.3f); }
		// Resetting to -1 outside the warning range lets a later pause tick again.
		if (!warn) _lastPauseTickSecond = -1;
	}

	private void ForceResumeFromPause()
	{
		// Both the scene tree pause and the manager's Paused state are cleared, since either one
		// counts as paused in the budget check.
		if (IsInsideTree() && GetTree().Paused) GetTree().Paused = false;
		if (_gameManager.CurrentState == GameState.Paused) _gameManager.ResumeGame();
		var pauseMenu = GetNodeOrNull<Control>("/root/Main/GameScene/PauseMenu");
		if (pauseMenu != null) pauseMenu.Visible = false;
		if (_livePauseCountdown != null && GodotObject.IsInstanceValid(_livePauseCountdown)) _livePauseCountdown.Visible = false;
		// The tracking flag is cleared here directly, not through the budget method's exit branch.
		_livePauseTracking = false;
	}

	// Rekonstruierte Gegner-Spielzüge einspeisen (seit letztem Poll)
	private void FeedOpponentOps(Dictionary d)
	{
		if (_liveOppView == null || !GodotObject.IsInstanceValid(_liveOppView)) return;
		// Each entry in "events" must be a dictionary with a "from" index and an "ops" array.
		// Anything else is skipped.
		if (!d.TryGetValue("events", out var evAny)) return;
		if (evAny.VariantType != Variant.Type.Array) return;
		foreach (var item in evAny.AsGodotArray())
		{
			if (item.VariantType != Variant.Type.Dictionary) continue;
			var ev = item.AsGodotDictionary();
			if (!ev.TryGetValue("from", out var fromV) || !ev.TryGetValue("ops", out var opsV)) continue;
			if (opsV.VariantType != Variant.Type.Array) continue;
			var ga = opsV.AsGodotArray();
			string[] arr = new string[ga.Count];
			for (int k = 0; k < ga.Count; k++) arr[k] = ga[k].AsString();
			// "from" is read as a double, as numbers arrive from the reply, and cast to int for
			// the view's operation index.
			_liveOppView.Feed((int)fromV.AsDouble(), arr);
		}
	}

	private void CreateLivePanel()
	{
		// The panel is built at a fixed position and hidden. CreateLivePanel runs only while
		// _livePanel is null.
		_livePanel = new PanelContainer();
		_livePanel.Name = "LiveMatchPanel";
		var style = new StyleBoxFlat();
		style.BgColor = new Color(0.04f, 0.06f, 0.11f, 0.92f);
		style.SetCornerRadiusAll(10);
		style.BorderColor = new Color(1.0f, 0.84f, 0.42f, 0.35f);
		style.SetBorderWidthAll(1);
		style.ContentMarginLeft = 10; style.ContentMarginRight = 10; style.ContentMarginTop = 8; style.ContentMarginBottom = 8;
		_livePanel.AddThemeStyleboxOverride("panel", style);
		_livePanel.Position = new Vector2(12, 315);
		_livePanel.CustomMinimumSize = new Vector2(172, 0);
		AddChild(_livePanel);
		var inner = new VBoxContainer();
		inner.AddThemeConstantOverride("separation", 4);
		_livePanel.AddChild(inner);
		_liveTitleLabel = new Label();
		_liveTitleLabel.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(1.0f, 0.84f, 0.42f) };
		// The title uses the opponent name as it is when the panel is created.
		_liveTitleLabel.Text = "⚡ " + GameManager.LiveOpponentName;
		inner.AddChild(_liveTitleLabel);
		_liveScoreLabel = new Label();
		_liveScoreLabel.AddThemeFontSizeOverride("font_size", 16);
		_liveScoreLabel.Text = "...";
		inner.AddChild(_liveScoreLabel);
		_liveStatusLabel = new Label();
		_liveStatusLabel.LabelSettings = new LabelSettings { FontSize = 11, FontColor = new Color(0.62f, 0.68f, 0.8f) };
		_liveStatusLabel.Text = Tr("verbinde...");
		_liveStatusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_liveStatusLabel.CustomMinimumSize = new Vector2(150, 0);
		inner.AddChild(_liveStatusLabel);
		_livePanel.Visible = false;
	}

	private void SyncLiveInfoIntoView()
	{
		if (_liveOppView == null || !GodotObject.IsInstanceValid(_liveOppView)) return;
		string score = _liveScoreLabel != null && GodotObject.IsInstanceValid(_liveScoreLabel) ? _liveScoreLabel.Text : "";
		string status = _liveStatusLabel != null && GodotObject.IsInstanceValid(_liveStatusLabel) ? _liveStatusLabel.Text : "";
		// Line breaks in the status are replaced with " · " so the text fits on one line in the
		// opponent view.
		_liveOppView.SetInfo(score, status.Replace("\n", " · "), _liveScoreColor);
	}
}
