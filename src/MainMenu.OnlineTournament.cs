using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

public partial class MainMenu : Control
{
	/// <summary>
	/// Builds the tournament hub. The create section and the join section share one status label
	/// and one team-partner field. Each button posts to the tournament service through
	/// TournamentPost, and when RoomOk accepts the reply, this dialog is freed and replaced by the
	/// board dialog for the returned tournament.
	/// </summary>
	private void ShowTournamentHubDialog()
	{
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Online-Turnier");
		dialog.OkButtonText = Tr("Schließen");
		StyleMenuDialog(dialog);
		AddChild(dialog);
		var v = new VBoxContainer();
		v.CustomMinimumSize = new Vector2(470, 0);
		v.AddThemeConstantOverride("separation", 10);
		dialog.AddChild(v);

		v.AddChild(MakeWrapLabel(Tr("K.-o.-System: Jede Paarung spielt dieselben Steine, der Score entscheidet, Sieger rücken weiter. Der Turniersieger bekommt die Linien ALLER Matches fürs Community-Ziel."), 440, 12, new Color(0.70f, 0.76f, 0.86f)));

		var h1 = new Label { Text = Tr("Neues Turnier erstellen") };
		h1.AddThemeColorOverride("font_color", new Color(1.0f, 0.84f, 0.42f));
		v.AddChild(h1);
		var grid = new GridContainer { Columns = 2 };
		grid.AddThemeConstantOverride("h_separation", 12);
		grid.AddThemeConstantOverride("v_separation", 6);
		v.AddChild(grid);
		grid.AddChild(new Label { Text = Tr("Teilnehmer (max.)") });
		OptionButton sizeChoice = new OptionButton { CustomMinimumSize = new Vector2(200, 0) };
		// Each item's id is the participant count itself, so GetSelectedId later yields 4, 8 or 16
		// directly; Selected = 1 preselects the second item, 8.
		sizeChoice.AddItem("4", 4); sizeChoice.AddItem("8", 8); sizeChoice.AddItem("16", 16);
		sizeChoice.Selected = 1;
		grid.AddChild(sizeChoice);
		grid.AddChild(new Label { Text = Tr("Spielzeit pro Match") });
		OptionButton timeChoice = new OptionButton { CustomMinimumSize = new Vector2(200, 0) };
		// The ids are minutes and become time_limit_min; index 1 preselects 5 minutes.
		timeChoice.AddItem(Tr("3 Minuten"), 3); timeChoice.AddItem(Tr("5 Minuten"), 5); timeChoice.AddItem(Tr("10 Minuten"), 10);
		timeChoice.Selected = 1;
		grid.AddChild(timeChoice);
		grid.AddChild(new Label { Text = Tr("Start-Takt") });
		// The value is cast to int for start_takt, so with these bounds the request always carries
		// a whole number from 1 to 10.
		SpinBox taktSpin = new SpinBox { MinValue = 1, MaxValue = 10, Value = 1, CustomMinimumSize = new Vector2(110, 0) };
		grid.AddChild(taktSpin);
		CheckBox rebalanceCheck = new CheckBox { Text = Tr("⚖️ Abbauen rebalanciert die Mittellinie"), ButtonPressed = true };
		v.AddChild(rebalanceCheck);
			var createButton = new Button { Text = Tr("Turnier erstellen"), CustomMinimumSize = new Vector2(300, 44) };
		createButton.ThemeTypeVariation = "PrimaryButton";
		var cw = new CenterContainer(); cw.AddChild(createButton);
		v.AddChild(cw);

		v.AddChild(new HSeparator());
		var h2 = new Label { Text = Tr("Oder Turnier-Code eingeben") };
		h2.AddThemeColorOverride("font_color", new Color(0.55f, 0.8f, 1f));
		v.AddChild(h2);
		var joinRow = new HBoxContainer();
		joinRow.AddThemeConstantOverride("separation", 8);
		v.AddChild(joinRow);
		var codeEdit = new LineEdit { PlaceholderText = Tr("z. B. QK7PM"), MaxLength = 8, CustomMinimumSize = new Vector2(180, 40) };
		joinRow.AddChild(codeEdit);
		var joinButton = new Button { Text = Tr("Beitreten"), CustomMinimumSize = new Vector2(130, 40) };
		joinRow.AddChild(joinButton);

		var teamLabel = new Label { Text = Tr("👥 Als Team antreten? (optional)") };
		teamLabel.AddThemeColorOverride("font_color", new Color(0.55f, 0.8f, 1f));
		v.AddChild(teamLabel);
		// Prefilled with the remembered partner, so a team can enter again with the same pairing
		// without retyping it.
		var teamEdit = new LineEdit { PlaceholderText = Tr("Name des Team-Partners (spielt an diesem Gerät mit)"), MaxLength = 20, CustomMinimumSize = new Vector2(320, 40), Text = TournamentMemory.RecallPartner() };
		v.AddChild(teamEdit);
		v.AddChild(MakeWrapLabel(Tr("Im Team spielt ihr ZUSAMMEN ein Feld: Partner oben, du unten — wie im Koop. Der Team-Score zählt fürs Bracket."), 440, 11, new Color(0.62f, 0.68f, 0.8f)));
		// Starts empty; the create and join handlers write progress and error messages here.
		var statusLabel = MakeWrapLabel("", 440, 12, new Color(1.0f, 0.6f, 0.5f));
		v.AddChild(statusLabel);

		createButton.Pressed += async () =>
		{
			string name = GameManager.PublicPlayerName();
			// Without a public name nothing is sent, and the button stays usable because it has
			// not been disabled yet.
			if (name.Length == 0) { statusLabel.Text = Tr("Erst einen Namen setzen (Profil)."); return; }
			// The partner is stored even when the field is empty, so a cleared field also drops the
			// last remembered partner; a team enters the bracket as "name ＆ partner 👥".
			string partner = teamEdit.Text.StripEdges();
			TournamentMemory.RememberPartner(partner);
			// Example: player "Ana" with partner "Ben" is sent as "Ana ＆ Ben 👥"; with an empty
			// field the plain name is sent.
			if (partner.Length > 0) name += " ＆ " + partner + " 👥";
			// Disabled across the await so a second press cannot send a second create while the
			// first is still pending.
			createButton.Disabled = true; statusLabel.Text = Tr("Erstelle Turnier...");
			// The mode is always Marathon; the voter id falls back to an empty string when
			// CommunityGoalManager.Instance is null.
			var data = await TournamentPost(new Godot.Collections.Dictionary
			{
				{ "action", "create" }, { "voter_id", CommunityGoalManager.Instance?.VoterId ?? "" },
				{ "player_name", name }, { "mode", "Marathon" },
				{ "size", (int)sizeChoice.GetSelectedId() },
				{ "time_limit_min", (int)timeChoice.GetSelectedId() },
				{ "start_takt", (int)taktSpin.Value },
				{ "rebalance", rebalanceCheck.ButtonPressed }
			});
			// Re-enabled before the reply is checked, so a failed attempt leaves the button usable
			// for a retry.
			createButton.Disabled = false;
			if (RoomOk(data))
			{
				dialog.QueueFree();
				ShowTournamentBoardDialog(data["tournament"].AsGodotDictionary());
			}
			else statusLabel.Text = ((Godot.Collections.Dictionary)data["res"])["status"].AsInt32() == 503
				? Tr("Online-Turniere sind aktuell ausgesetzt (offline ausprobieren im Privaten Raum).")
				: Tr("Server-Problem — dein Alpha-Build ist meist daran schuld, nicht du: Ist-Update-Taste drücken (v0.1.23-alpha kommt mit Auto-Schutznetz nach). Zwischen den Updates offline spielen (Privater Raum).");
		};
		joinButton.Pressed += async () =>
		{
			// Trimming and upper-casing let a code typed in lowercase or with spaces still match;
			// anything shorter than four characters is rejected before a request is made.
			string code = codeEdit.Text.StripEdges().ToUpper();
			if (code.Length < 4) { statusLabel.Text = Tr("Den Turnier-Code eingeben."); return; }
			joinButton.Disabled = true; statusLabel.Text = Tr("Tritt bei...");
			string name = GameManager.PublicPlayerName();
			// This check runs after the button was disabled, so this early return has to re-enable
			// it itself.
			if (name.Length == 0) { statusLabel.Text = Tr("Erst einen Namen setzen (Profil)."); joinButton.Disabled = false; return; }
			// Stored and sent as on create, so the match plays with the partner now in the field.
			string partner = teamEdit.Text.StripEdges();
			TournamentMemory.RememberPartner(partner);
			if (partner.Length > 0) name += " ＆ " + partner + " 👥";
			var data = await TournamentPost(new Godot.Collections.Dictionary
			{
				{ "action", "join" }, { "code", code }, { "voter_id", CommunityGoalManager.Instance?.VoterId ?? "" }, { "player_name", name }
			});
			joinButton.Disabled = false;
			if (RoomOk(data))
			{
				dialog.QueueFree();
				ShowTournamentBoardDialog(data["tournament"].AsGodotDictionary());
			}
			else statusLabel.Text = Tr("Turnier nicht gefunden (Code prüfen).");
		};
		// Closing hides the dialog; freeing it on hide keeps closed dialogs from piling up under
		// the menu.
		dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
		dialog.PopupCentered();
		ClampDialogToViewport(dialog);
	}
	/// <summary>
	/// Shows one tournament: a row for sharing the code, scrollable content and an action area
	/// filled by TournamentBoardView, a status line and a leave button. A two-second timer fetches
	/// the state and re-renders it. Leaving marks the dialog closed, forgets the code locally and
	/// posts a leave request.
	/// </summary>
	private void ShowTournamentBoardDialog(Godot.Collections.Dictionary t)
	{
		string code = t["code"].AsString();
		string myVoter = CommunityGoalManager.Instance?.VoterId ?? "";
		TournamentMemory.Remember(code); // Turnier offen, bis es vorbei ist (App zu zwischendurch)
		var dialog = new AcceptDialog();
		dialog.Title = string.Format(Tr("Turnier {0}"), code);
		dialog.OkButtonText = Tr("Schließen");
		StyleMenuDialog(dialog);
		AddChild(dialog);
		var v = new VBoxContainer();
		v.CustomMinimumSize = new Vector2(520, 0);
		v.AddThemeConstantOverride("separation", 8);
		dialog.AddChild(v);

		var share = new HBoxContainer();
		share.AddThemeConstantOverride("separation", 8);
		v.AddChild(share);
		var codeLabel = new Label { Text = string.Format(Tr("Code zum Weitergeben: {0}"), code) };
		codeLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.84f, 0.42f));
		share.AddChild(codeLabel);
		var codeCopy = new Button { Text = Tr("Kopieren") };
		share.AddChild(codeCopy);

		var content = new VBoxContainer();
		content.AddThemeConstantOverride("separation", 6);
		// The height follows the viewport and is clamped: a 1000 px viewport gives 660, cut to
		// 380; a 500 px one gives 160, raised to 200. Horizontal scrolling is off so rows stay
		// within the width.
		var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, Mathf.Clamp((int)GetViewportRect().Size.Y - 340, 200, 380)), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		scroll.AddChild(content);
		content.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		v.AddChild(scroll);

		var actionWrap = new CenterContainer();
		v.AddChild(actionWrap);
		var statusLabel = MakeWrapLabel("", 490, 12, new Color(0.75f, 0.8f, 0.9f));
		v.AddChild(statusLabel);

		var bottomRow = new CenterContainer();
		var leaveButton = new Button { Text = Tr("Turnier verlassen"), CustomMinimumSize = new Vector2(220, 34) };
		bottomRow.AddChild(leaveButton);
		v.AddChild(bottomRow);

		// closed is set by the leave handler; each poll checks it before sending, and Render
		// passes it to the board.
		bool busy = false, closed = false;
		// The board is drawn by TournamentBoardView.Render, the tournament board's renderer, on this dialog's
		// controls; a leave here closes it there as well.
		var board = new TournamentBoardView { code = code, dialog = dialog, content = content, actionWrap = actionWrap, myVoter = myVoter, menu = this, statusLabel = statusLabel, leaveButton = leaveButton };
		// The OR only ever sets board.closed, never clears it, so a render cannot reopen a board
		// that is already closed.
		void Render(Godot.Collections.Dictionary tour) { board.closed |= closed; board.Render(tour); }
		Render(t);

		// Ticks every two seconds from the moment it enters the tree; as a child of the dialog it
		// is freed together with it.
		var poller = new Timer { WaitTime = 2.0, Autostart = true };
		dialog.AddChild(poller);
		poller.Timeout += async () =>
		{
			// Skips the tick while busy or after leaving, so no state request follows a leave
			// request.
			if (busy || closed) return;
			var d = await TournamentPost(new Godot.Collections.Dictionary { { "action", "state" }, { "code", code } });
			// Polling stops once the status is "done", but this last reply is still rendered so
			// the final bracket stays visible.
			if (RoomOk(d) && d["tournament"].AsGodotDictionary()["status"].AsString() == "done") poller.Stop();
			if (RoomOk(d)) Render(d["tournament"].AsGodotDictionary());
		};
		leaveButton.Pressed += async () =>
		{
			leaveButton.Disabled = true;
			// Set before the await so that a poll tick firing during the leave request returns
			// early.
			closed = true;
			// Forgotten before the server call, so CheckOpenTournament will not reopen this
			// tournament even if the leave request fails.
			TournamentMemory.Forget();
			await TournamentPost(new Godot.Collections.Dictionary { { "action", "leave" }, { "code", code } });
			dialog.QueueFree();
		};
		dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
		dialog.PopupCentered();
		ClampDialogToViewport(dialog);
	}
	// Match-Start: wie beim Duell Seed + Challenge-Regeln setzen und ins Marathon-Single-Play gehen.
	private void StartTournamentMatch(string code, int seed, Godot.Collections.Dictionary rules)
	{
		// Writes the match setup into GameManager's globals. It clears the duel, live-match, ghost
		// and room fields so values from an earlier mode do not carry into this match. Then it
		// starts either a team co-op session or the Marathon single-play via the StartGame signal.
		GameManager.GlobalChallengeSeed = seed;
		GameManager.GlobalLevelLayout = LevelLayoutType.Classic;
		// RoomVal falls back to defaults when a rule is missing: start takt 1, 5 minutes and
		// rebalance on. These match the hub's preselected create options.
		GameManager.GlobalChallengeStartTakt = (int)RoomVal(rules, "start_takt", 1);
		GameManager.GlobalChallengeTargetScore = 0;
		GameManager.ActiveOnlineDuelCode = "";
		GameManager.ActiveOnlineDuelStake = 0;
		GameManager.ActiveLiveMatchCode = "";
		GameManager.LiveOpponentName = "";
		GameManager.ActiveGhostReplayText = "";
		GameManager.ActiveGhostName = "";
		GameManager.ActiveRoomCode = "";
		GameManager.ActiveRoomTimeLimitMin = 0f;
		GameManager.ActiveTournamentCode = code;
		GameManager.ActiveTournamentTimeLimitMin = (int)RoomVal(rules, "time_limit_min", 5);
		GameManager.GlobalChallengeRotation = true;
		GameManager.GlobalChallengeSeparateQueues = false;
		GameManager.GlobalChallengeSpecialForms = false;
		GameManager.GlobalRebalanceOnClear = (bool)RoomVal(rules, "rebalance", true); // Abbau-Rebalance ins Match mitgeben
		// Stored again so that, if the app is reopened after the match, CheckOpenTournament brings
		// the board back.
		TournamentMemory.Remember(code); // Match offen merken
		LiveMatchManager.Instance?.ResetOpsStream();
		// The partner stored by the hub chooses the path. A non-empty name starts co-op through
		// the Main node; if /root/Main is absent, the match falls through to the solo start below.
		var teamPartner = TournamentMemory.RecallPartner();
		if (teamPartner.Length > 0) // ein Team-Turnier-Match spielst du im Team: über die
		{ // Co-op-Verkabelung direkt in die Session (kein Single-Play-Start zwischendrin)
			var mainT = GetNodeOrNull<Main>("/root/Main");
			if (mainT is not null)
			{
				GD.Print($"🏆👥 Team-Turnier-Match startet: {code}, Seed {seed}, Partner {teamPartner}");
				mainT.StartTeamTournamentCoop(seed, teamPartner);
				return;
			}
		}
		GD.Print($"🏆 Turnier-Match startet: {code}, Seed {seed}, Regeln {Json.Stringify(rules)}");
		// Solo path: the menu's StartGame signal with Marathon mode, carrying the globals set
		// above.
		EmitSignal(SignalName.StartGame, (int)GameManager.GameMode.Marathon);
	}
	/// <summary>
	/// Reopens a remembered tournament when the menu runs this. It needs a stored code and online
	/// permission, and it uses the callback form of TournamentPost instead of awaiting the result.
	/// </summary>
	private void CheckOpenTournament()
	{
		string code = TournamentMemory.Recall();
		if (string.IsNullOrEmpty(code) || !PrivacySettings.OnlineAllowed) return;
		TournamentPost(new Godot.Collections.Dictionary { { "action", "state" }, { "code", code } }, (bool ok, Godot.Collections.Dictionary d) =>
		{
			if (!ok || !RoomOk(d)) return; // Server-Problem → nächstes Mal (Memory bleibt)
			var t = d["tournament"].AsGodotDictionary();
			if (t["status"].AsString() == "done")
			{
				// A finished tournament is shown only to its winner, recognised by winner_voter
				// equal to the own voter id; everyone else has the code forgotten and sees
				// nothing.
				bool iWon = t["winner_voter"].AsString() == (CommunityGoalManager.Instance?.VoterId ?? "");
				if (!iWon) { TournamentMemory.Forget(); return; } // vorbei & nicht gewonnen → vergessen (der Sieger guckt den Pokal)
			}
			// Reached for every tournament still in progress and for the winner of a finished one.
			ShowTournamentBoardDialog(t);
		});
	}

	// Version-Label unten links
	private void CreateVersionLabel()
	{
		var btn = new Button();
		btn.Flat = true;
		btn.Text = "v0.1.23-alpha · " + Tr("Updates");
		btn.Alignment = HorizontalAlignment.Left;
		btn.AddThemeFontSizeOverride("font_size", 13);
		btn.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.45f));
		btn.AddThemeColorOverride("font_hover_color", new Color(1.0f, 0.84f, 0.42f));
		btn.TooltipText = Tr("Version & Updates");
		// All anchors sit on the bottom-left corner, so the offsets give a 194 × 28 box from x 6
		// to 200, ending 2 px above the bottom edge.
		btn.AnchorLeft = 0; btn.AnchorRight = 0; btn.AnchorTop = 1; btn.AnchorBottom = 1;
		btn.OffsetLeft = 6; btn.OffsetRight = 200; btn.OffsetTop = -30; btn.OffsetBottom = -2;
		btn.Pressed += ShowVersionDialog;
		AddChild(btn);
	}

	/// <summary>
	/// Compares the installed version with _serverLatest. An empty _serverLatest is shown as "not
	/// checked yet", and _serverNote and _updateUrl add optional rows.
	/// </summary>
	private void ShowVersionDialog()
	{
		var dialog = new AcceptDialog();
		dialog.Title = Tr("ℹ️ Version");
		dialog.OkButtonText = Tr("Schließen");
		AddChild(dialog);
		StyleMenuDialog(dialog);

		var box = new VBoxContainer();
		box.CustomMinimumSize = new Vector2(420, 0);
		box.AddThemeConstantOverride("separation", 10);
		dialog.AddChild(box);

		var own = new Label();
		own.Text = string.Format(Tr("Installiert: v{0}"), "0.1.23-alpha");
		own.LabelSettings = new LabelSettings { FontSize = 15, FontColor = new Color(0.95f, 0.97f, 1.0f) };
		box.AddChild(own);

		var latest = new Label();
		// upd needs a known server version; without one it stays false, so the label uses the grey
		// color and no download button is added.
		bool upd = !string.IsNullOrEmpty(_serverLatest) && IsNewerVersion(_serverLatest, "0.1.23-alpha");
		if (string.IsNullOrEmpty(_serverLatest))
			latest.Text = Tr("Server-Stand: (noch nicht geprüft — Online nötig)");
		else
			latest.Text = string.Format(Tr("Aktuelle Alpha: v{0} {1}"), _serverLatest, upd ? Tr("— ⬆️ Update verfügbar!") : Tr("— ✅ du bist aktuell"));
		latest.LabelSettings = new LabelSettings { FontSize = 14, FontColor = upd ? new Color(1.0f, 0.84f, 0.42f) : new Color(0.62f, 0.68f, 0.8f) };
		latest.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		latest.CustomMinimumSize = new Vector2(400, 0);
		box.AddChild(latest);

		if (!string.IsNullOrEmpty(_serverNote))
		{
			var note = new Label();
			note.Text = "📝 " + _serverNote;
			note.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.68f, 0.8f) };
			note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			note.CustomMinimumSize = new Vector2(400, 0);
			box.AddChild(note);
		}
		// The download button needs both a URL and a newer server version; pressing it hands the
		// URL to the operating system.
		if (!string.IsNullOrEmpty(_updateUrl) && upd)
		{
			var dl = new Button();
			dl.Text = Tr("⬇️ Neueste Version herunterladen");
			dl.CustomMinimumSize = new Vector2(300, 42);
			var wrap = new CenterContainer(); wrap.AddChild(dl); box.AddChild(wrap);
			dl.Pressed += () => OS.ShellOpen(_updateUrl);
		}
		var copyBtn = new Button();
		copyBtn.Flat = true;
		copyBtn.Text = Tr("📋 Versionsinfo kopieren (für Bug-Reports)");
		copyBtn.AddThemeFontSizeOverride("font_size", 12);
		// Copies one line with the installed version, the OS name and the engine's version string;
		// the confirmation only goes to the log through ShowProfileToastSafe.
		copyBtn.Pressed += () => { DisplayServer.ClipboardSet($"DuoFall v0.1.23-alpha · {OS.GetName()} · Godot {Engine.GetVersionInfo()["string"]}"); ShowProfileToastSafe(Tr("📋 Kopiert!")); };
		box.AddChild(copyBtn);

		dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
		dialog.PopupCentered();
	}

	/// <summary>
	/// Only prints the text to the output log; nothing appears on screen.
	/// </summary>
	private void ShowProfileToastSafe(string text)
	{
		GD.Print(text);
	}

	/// <summary>
	/// Adds the updates entry to the submenu grid found at a fixed node path; without that grid
	/// nothing is added. Copying the first child's minimum size makes the new cell match its
	/// neighbours.
	/// </summary>
	private void CreateUpdateCheckButton()
	{
		// Updates-Button ins Submenü-Raster
		var grid = GetNodeOrNull<GridContainer>("SubMenuOverlay/CenterContainer/SubMenuPanel/MarginContainer/SubMenuVBox/GridContainer");
		if (grid == null) return;
		var anyBtn = grid.GetChildOrNull<Button>(0);
		var btn = new Button();
		btn.Text = Tr("⬆️ Updates\nNach neuer Version suchen");
		if (anyBtn != null) btn.CustomMinimumSize = anyBtn.CustomMinimumSize;
		// The version dialog opens as soon as CheckForUpdate returns and shows whatever the server
		// fields hold at that moment.
		btn.Pressed += () => { CheckForUpdate(true); ShowVersionDialog(); };
		grid.AddChild(btn);
	}

	private void CreateTitleArtBackground()
	{
		// Without the image resource the menu keeps its plain background.
		if (!ResourceLoader.Exists("res://assets/backgrounds/title_art.png")) return;
		var bg = new TextureRect();
		bg.Texture = GD.Load<Texture2D>("res://assets/backgrounds/title_art.png");
		bg.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		bg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		// Ignoring the mouse lets clicks reach the menu. Moving the image to child index 0 and
		// giving it ZIndex −10 keep it behind every other control, and the modulate darkens it to
		// about 70 %.
		bg.MouseFilter = Control.MouseFilterEnum.Ignore;
		bg.Modulate = new Color(0.7f, 0.7f, 0.74f);
		bg.ZIndex = -10;
		AddChild(bg);
		MoveChild(bg, 0);
		GD.Print("🖼️ Titelbild geladen (title_art.png)");
	}

	// Zen-Modus einzeln ins Hauptmenü (Anti-Druck-Ausweg)
	private void CreateZenButton()
	{
		// Goes into the same container as the Marathon button; if that button or its parent is
		// missing, no Zen button is added. Once vbox exists, _marathonButton is known to be
		// non-null for the size copy below.
		var vbox = _marathonButton?.GetParent();
		if (vbox == null) return;
		var btn = new Button();
		btn.Text = Tr("Zen\nOhne Game Over");
		btn.TooltipText = Tr("Übungsraum: Läuft eine Seite voll, wird sie sanft geleert (−5 % Punkte) — kein Tod, kein Druck. Zählt nicht für Bestenliste/Turm.");
		btn.CustomMinimumSize = _marathonButton.CustomMinimumSize;
		btn.Pressed += () => EmitSignal(SignalName.StartGame, (int)GameManager.GameMode.Zen);
		vbox.AddChild(btn);
		MakeTwoLineButton(btn); // 2-Zeilen-Button nachziehen — sonst sticht nur dieser aus dem Raster
	}

	/// <summary>
	/// Each choice frees the dialog and emits its own signal; the OK button, labelled cancel, just
	/// closes the dialog, and hiding frees it.
	/// </summary>
	private void ShowCouchChoiceDialog()
	{
		// Split-Screen (2 Spieler) vs Hot Seat (2-4 Spieler) vs Abbrechen
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Couch-Modus");
		dialog.OkButtonText = Tr("Abbrechen");
		AddChild(dialog);
		StyleMenuDialog(dialog);

		var vbox = new VBoxContainer();
		vbox.CustomMinimumSize = new Vector2(400, 0);
		vbox.AddThemeConstantOverride("separation", 12);
		dialog.AddChild(vbox);

		var splitBtn = new Button();
		splitBtn.Text = Tr("Split-Screen\n2 Spieler gleichzeitig — jeder sein Duo-Feld");
		splitBtn.CustomMinimumSize = new Vector2(380, 56);
		splitBtn.Pressed += () => { dialog.QueueFree(); EmitSignal(SignalName.ShowLocalMultiplayer); };
		vbox.AddChild(splitBtn);

		var hotBtn = new Button();
		hotBtn.Text = Tr("🔄 Hot Seat\n2-4 Spieler abwechselnd am selben Rechner");
		hotBtn.CustomMinimumSize = new Vector2(380, 56);
		hotBtn.Pressed += () => { dialog.QueueFree(); EmitSignal(SignalName.ShowHotSeat); };
		vbox.AddChild(hotBtn);

		dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
		dialog.PopupCentered();
		// Focus starts on split-screen, so confirming with keyboard or gamepad picks it directly.
		splitBtn.GrabFocus();
	}

}
