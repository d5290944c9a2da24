/*
 * Runs the main menu's live-match flow as Godot dialogs. An entry dialog creates a match or joins
 * one by a five-character code. A lobby then polls the match state and runs a shared countdown,
 * and a recovery dialog offers to resume or give up a match that is still running. All server
 * calls go through LiveMatchManager.Instance, whose callbacks pass a success flag and a Godot
 * dictionary; each callback checks IsInstanceValid before touching nodes, because the dialog may
 * already be freed. Create, join, rematch and resume all end in StartLiveMatch, which writes the
 * match settings into GameManager's static fields and emits StartGame.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MainMenu : Control
{
	/// <summary>
	/// Builds the entry dialog. Every path out of it, whether a server success or a jump to another
	/// hub, frees this dialog before the next dialog opens.
	/// </summary>
	private void ShowLiveMatchDialog()
	{
		// ⚡ LIVE-MATCH: Einer erstellt, der andere tritt per Code bei — danach startet ein
		// gemeinsamer Countdown und beide spielen die LIVE-Varianten-Regeln auf demselben Seed.
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Online spielen");
		dialog.OkButtonText = Tr("Schließen");
		AddChild(dialog);
		StyleMenuDialog(dialog);
		var box = new VBoxContainer();
		box.CustomMinimumSize = new Vector2(470, 0);
		box.AddThemeConstantOverride("separation", 12);
		dialog.AddChild(box);
		var info = new Label();
		info.Text = Tr("LIVE-MATCH: Ihr spielt GLEICHZEITIG mit denselben Steinen\nund seht live die Punkte des anderen — wer am Ende mehr hat, gewinnt.\nEiner erstellt das Match und gibt den Code weiter (Discord, WhatsApp ...).\n⏸️ Fairness: max. 3 Pausen à 60 s · 2 Min. weg = Sieg durch Aufgabe.");
		info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		info.CustomMinimumSize = new Vector2(450, 0);
		info.LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.85f, 0.89f, 0.97f) };
		box.AddChild(info);
		// With online features disabled, the dialog shows only the explanation and a notice, then
		// returns before any server-facing control exists.
		if (!PrivacySettings.OnlineAllowed)
		{
			var c = new Label();
			c.Text = Tr("Online-Funktionen sind in den Einstellungen (Datenschutz) deaktiviert.");
			c.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			c.CustomMinimumSize = new Vector2(450, 0);
			c.LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.95f, 0.62f, 0.28f) };
			box.AddChild(c);
			dialog.PopupCentered();
			// Closing with the OK button hides the dialog, and this handler turns that hide into a
			// free, so no hidden dialog is left behind.
			dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
			return;
		}
		var statusLabel = new Label();
		statusLabel.HorizontalAlignment = HorizontalAlignment.Center;
		statusLabel.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.68f, 0.8f) };
		statusLabel.Text = "";
		var onlBtn = new Button();
		// The count is shown only when _onlineNow has entries, so an empty list gives the plain
		// label.
		onlBtn.Text = _onlineNow.Count > 0 ? string.Format(Tr("🏛️ Wer ist gerade da? ({0} online)"), _onlineNow.Count) : Tr("🏛️ Wer ist gerade da?");
		onlBtn.CustomMinimumSize = new Vector2(300, 40);
		onlBtn.Pressed += () => { if (GodotObject.IsInstanceValid(dialog)) { dialog.Hide(); dialog.QueueFree(); } ShowLobbyDialog(); };
		box.AddChild(onlBtn);
		var createButton = new Button();
		createButton.Text = Tr("Live-Match erstellen");
		createButton.ThemeTypeVariation = "PrimaryButton";
		createButton.CustomMinimumSize = new Vector2(300, 44);
		createButton.Pressed += () => {
			// Disabling the button blocks a second create request while one is in flight. It is
			// re-enabled only on failure; on success the whole dialog goes away.
			createButton.Disabled = true;
			statusLabel.Text = Tr("Erstelle Match auf dem Server...");
			LiveMatchManager.Instance?.CreateMatch((ok, d) => {
				if (!ok || d == null)
				{
					if (GodotObject.IsInstanceValid(statusLabel)) statusLabel.Text = Tr("❌ Server nicht erreichbar — später erneut versuchen.");
					if (GodotObject.IsInstanceValid(createButton)) createButton.Disabled = false;
					return;
				}
				string code = d["code"].AsString();
				// The seed arrives as a number read through AsDouble and is truncated to int, e.g.
				// 123456.0 becomes 123456.
				int seed = (int)d["seed"].AsDouble();
				if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
				// The creator enters the lobby as host (isHost true) and waits there for the other
				// player.
				ShowLiveMatchLobby(code, seed, true);
			});
		};
		box.AddChild(createButton);
		var joinRow = new HBoxContainer();
		joinRow.AddThemeConstantOverride("separation", 8);
		joinRow.Alignment = BoxContainer.AlignmentMode.Center;
		box.AddChild(joinRow);
		var codeInput = new LineEdit();
		codeInput.PlaceholderText = Tr("Code (z. B. K7KWX)");
		codeInput.CustomMinimumSize = new Vector2(180, 40);
		// The five-character limit matches the length check in doJoin below.
		codeInput.MaxLength = 5;
		joinRow.AddChild(codeInput);
		var joinButton = new Button();
		joinButton.Text = Tr("Beitreten");
		joinButton.CustomMinimumSize = new Vector2(130, 40);
		Action doJoin = () => {
			// Input is trimmed and upper-cased, so " k7kwx " becomes "K7KWX". Anything that is not
			// exactly five characters after that is rejected locally, with no server call.
			string code = codeInput.Text.Trim().ToUpperInvariant();
			if (code.Length != 5) { statusLabel.Text = Tr("Der Match-Code hat 5 Zeichen."); return; }
			joinButton.Disabled = true;
			statusLabel.Text = Tr("Trete bei...");
			LiveMatchManager.Instance?.JoinMatch(code, (ok, d) => {
				if (!ok || d == null)
				{
					if (GodotObject.IsInstanceValid(statusLabel)) statusLabel.Text = Tr("❌ Match nicht gefunden, schon voll oder vorbei.");
					if (GodotObject.IsInstanceValid(joinButton)) joinButton.Disabled = false;
					return;
				}
				// A joiner needs only the seed from the reply; the code is the one that was typed.
				int seed = (int)d["seed"].AsDouble();
				if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
				ShowLiveMatchLobby(code, seed, false);
			});
		};
		// The button and pressing Enter in the field both go through the same doJoin.
		joinButton.Pressed += () => doJoin();
		codeInput.TextSubmitted += _ => doJoin();
		joinRow.AddChild(joinButton);
		// 🏛️ ROOM-HUB: Raum-Matches 2–16, Turniere, Match-Verlauf, Challenge-Codes
		box.AddChild(statusLabel);
		var sep = new HSeparator(); box.AddChild(sep);
		var roomHubBtn = new Button();
		roomHubBtn.Text = Tr("Gruppen-Raum (2-16 Spieler)");
		roomHubBtn.CustomMinimumSize = new Vector2(300, 38);
		roomHubBtn.Pressed += () => { if (GodotObject.IsInstanceValid(dialog)) { dialog.Hide(); dialog.QueueFree(); } ShowRoomHubDialog(); };
		box.AddChild(roomHubBtn);
		var tournBtn = new Button();
		tournBtn.Text = Tr("Online-Turnier (4-16 Spieler)");
		tournBtn.CustomMinimumSize = new Vector2(300, 38);
		tournBtn.Pressed += () => { if (GodotObject.IsInstanceValid(dialog)) { dialog.Hide(); dialog.QueueFree(); } ShowTournamentHubDialog(); };
		box.AddChild(tournBtn);
		var histBtn = new Button();
		histBtn.Text = Tr("Meine Matches");
		histBtn.CustomMinimumSize = new Vector2(300, 38);
		histBtn.Pressed += () => { if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree(); ShowMatchHistoryDialog(); };
		box.AddChild(histBtn);
		var chBtn = new Button();
		chBtn.Text = Tr("Offene Duelle & Challenge-Codes (zeitversetzt)");
		chBtn.CustomMinimumSize = new Vector2(300, 38);
		chBtn.Pressed += () => { if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree(); JoinChallenge(""); };
		box.AddChild(chBtn);

		// A close from any path frees the dialog once it becomes hidden.
		dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
		dialog.PopupCentered();
		// Keyboard focus starts on the create button.
		createButton.GrabFocus();
	}

	// Rematch loest die Lobby direkt aus (Code + Seed bereits bekannt).
	public void OpenRematchLobby(string code, int seed, bool isHost)
	{
		// Goes straight to the lobby, skipping the entry dialog, because code and seed are already
		// known.
		ShowLiveMatchLobby(code, seed, isHost);
	}

	/// <summary>
	/// Lobby for one match. The local flags below are captured by the poll timer, the ready button
	/// and the countdown timer, and all three share them.
	/// </summary>
	private void ShowLiveMatchLobby(string code, int seed, bool isHost)
	{
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Live-Match Lobby");
		dialog.OkButtonText = Tr("Verlassen");
		AddChild(dialog);
		StyleMenuDialog(dialog);
		var box = new VBoxContainer();
		box.CustomMinimumSize = new Vector2(440, 0);
		box.AddThemeConstantOverride("separation", 12);
		dialog.AddChild(box);

		var codeLabel = new Label();
		codeLabel.Text = Tr("Match-Code (weitergeben!):");
		codeLabel.HorizontalAlignment = HorizontalAlignment.Center;
		codeLabel.LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.85f, 0.89f, 0.97f) };
		box.AddChild(codeLabel);
		var codeValue = new LineEdit();
		codeValue.Text = code;
		// Read-only, so the code can be selected and copied but not edited.
		codeValue.Editable = false;
		codeValue.Alignment = HorizontalAlignment.Center;
		codeValue.AddThemeFontSizeOverride("font_size", 30);
		codeValue.CustomMinimumSize = new Vector2(220, 52);
		var codeCenter = new CenterContainer();
		codeCenter.AddChild(codeValue);
		box.AddChild(codeCenter);

		var statusLabelm = new Label();
		statusLabelm.Text = isHost ? Tr("Warte auf Mitspieler...") : Tr("Verbunden — gleich geht's los.");
		statusLabelm.HorizontalAlignment = HorizontalAlignment.Center;
		statusLabelm.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		statusLabelm.CustomMinimumSize = new Vector2(420, 0);
		statusLabelm.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(1.0f, 0.84f, 0.42f) };
		box.AddChild(statusLabelm);

		var readyButton = new Button();
		readyButton.Text = Tr("BEREIT!");
		readyButton.ThemeTypeVariation = "PrimaryButton";
		readyButton.CustomMinimumSize = new Vector2(240, 48);
		readyButton.Disabled = true; // erst wenn der Mitspieler da ist
		var readyCenter = new CenterContainer();
		readyCenter.AddChild(readyButton);
		box.AddChild(readyCenter);

		// started makes StartLiveMatch run at most once. countdownRunning keeps later replies that
		// also carry start_in_ms from creating a second countdown timer.
		bool amReady = false;
		bool started = false;
		bool countdownRunning = false;
		string oppName = "";
		// Polls every 1.2 s while waiting. As a child of the dialog, the timer is freed together
		// with it.
		var poll = new Godot.Timer();
		poll.WaitTime = 1.2;
		poll.OneShot = false;
		dialog.AddChild(poll);

		// started is set before the dialog is freed, so the close handler below does not call
		// Leave for a match that is starting.
		Action doStart = () => {
			if (started) return;
			started = true;
			poll.Stop();
			StartLiveMatch(seed, code, oppName);
			if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
		};
		Action<Godot.Collections.Dictionary> apply = null;
		// Applies one state or ready reply to the lobby UI. Replies that arrive after the dialog
		// is gone, or after the start, are ignored.
		apply = d => {
			if (!GodotObject.IsInstanceValid(dialog) || started) return;
			// The opponent name is replaced only by a non-empty value, so a reply without a name
			// keeps the earlier one.
			if (d.TryGetValue("opp_name", out var on) && on.AsString() != "") oppName = on.AsString();
			bool joined = d.TryGetValue("opp_joined", out var oj) && oj.AsBool();
			// opp_ready counts as true only when its numeric value is exactly 1.
			bool oppReady = d.TryGetValue("opp_ready", out var orr) && (int)orr.AsDouble() == 1;
			// A non-null start_in_ms means the start is scheduled. It takes priority over the
			// joined and ready display below.
			if (d.TryGetValue("start_in_ms", out var si) && si.VariantType != Variant.Type.Nil)
			{
				long startInMs = (long)si.AsDouble();
				// For example, -9000 means the start was 9 s ago and the player is rejected as too
				// late. -3000 still passes and starts at once, because Math.Max clamps the delay
				// to 0.
				if (startInMs <= -8000)
				{
					// das Match liegt schon länger als die Wartezeit zurück — wir kommen zu spät
					statusLabelm.Text = Tr("Das Match ist bereits gestartet — zu spät dran.");
					poll.Stop(); return;
				}
				if (countdownRunning) return;
				countdownRunning = true;
				// Polling stops for good here, and the countdown alone leads to doStart.
				poll.Stop();
				readyButton.Disabled = true;
				// CLIENT-UHR: alle zählen auf diesem Rechner auf
				// denselben Zielzeitpunkt — GetTicksMsec ist relativ zum Spielstart,
				// Server- und Telefonuhr haben also keine gemeinsame Skala.
				long startTicks = (long)Time.GetTicksMsec() + Math.Max(0, startInMs);
				var tickTimeout = new Godot.Timer();
				tickTimeout.WaitTime = 0.1;
				tickTimeout.OneShot = false;
				dialog.AddChild(tickTimeout);
				tickTimeout.Timeout += () => {
					long left = startTicks - (long)Time.GetTicksMsec();
					// The timer is stopped before doStart, so the start runs from a single tick.
					if (left <= 0) { tickTimeout.Stop(); doStart(); return; }
					// Ceiling rounds up: 2350 ms left shows "START IN 3", and the label reads 1
					// until the time actually reaches zero.
					if (GodotObject.IsInstanceValid(statusLabelm)) statusLabelm.Text = string.Format(Tr("START IN {0}..."), (int)Math.Ceiling(left / 1000.0));
				};
				tickTimeout.Start();
				return;
			}
			// Until the opponent has joined, the ready button stays disabled.
			if (!joined)
			{
				statusLabelm.Text = Tr("Warte auf Mitspieler... Code weitergeben!");
				readyButton.Disabled = true;
				return;
			}
			// Once the opponent has joined, the button is enabled until this player presses it.
			// The status text is chosen by own readiness first, then by the opponent's.
			readyButton.Disabled = amReady;
			statusLabelm.Text = amReady ? string.Format(Tr("✔ Du bist bereit — warte auf {0}..."), oppName)
				: oppReady ? string.Format(Tr("🎮 {0} ist BEREIT — drück den Knopf!"), oppName)
				: string.Format(Tr("🎮 {0} ist da! Beide auf BEREIT drücken."), oppName);
		};
		// A failed poll is dropped, and the next tick simply asks again.
		poll.Timeout += () => { LiveMatchManager.Instance?.State(code, (ok, d) => { if (ok && d != null) apply(d); }); };
		poll.Start();

		// The player is marked ready locally before the request is sent. The reply goes through
		// apply, so an answer that already carries start_in_ms begins the countdown without
		// waiting for the next poll.
		readyButton.Pressed += () => {
			amReady = true;
			readyButton.Disabled = true;
			statusLabelm.Text = string.Format(Tr("✔ Du bist bereit — warte auf {0}..."), oppName);
			LiveMatchManager.Instance?.Ready(code, (ok, d) => { if (ok && d != null) apply(d); });
		};
		dialog.VisibilityChanged += () => {
			if (!dialog.Visible) {
				// Leaving the lobby before the start calls Leave; after the start the match keeps
				// running.
				if (!started) LiveMatchManager.Instance?.Leave(code);
				dialog.QueueFree();
			}
		};
		dialog.PopupCentered();
	}

	// ⚡ Offenes Live-Match wiederfinden: laeuft es noch, Wiedereinstieg oder Aufgabe anbieten.
private void CheckOpenLiveMatch()
{
	// Exits quietly when there is no manager or online use is not allowed.
	if (LiveMatchManager.Instance == null || !PrivacySettings.OnlineAllowed) return;
	var (code, opp) = LiveMatchManager.Instance.RecallActiveMatch();
	// An empty code means no match is remembered, so there is nothing to offer.
	if (string.IsNullOrEmpty(code)) return;
	LiveMatchManager.Instance.State(code, (ok, d) => {
		if (!ok || d == null) return; // Server nicht erreichbar — nichts anbieten
		string status = d.TryGetValue("status", out var st) ? st.AsString() : "";
		string myPState = d.TryGetValue("my_pstate", out var mp) ? mp.AsString() : "";
		// The offer is made only for a running match that this player has neither finished nor
		// left. Otherwise the stored match is forgotten, so the question is not asked again. An
		// unreachable server returns earlier without forgetting, so the check can repeat on a
		// later call.
		if (status != "running" || myPState == "finished" || myPState == "left")
		{
			LiveMatchManager.Instance.ForgetActiveMatch();
			return;
		}
		int myScore = d.TryGetValue("my_score", out var ms) ? (int)ms.AsDouble() : 0;
		int oppScore = d.TryGetValue("opp_score", out var osc) ? (int)osc.AsDouble() : 0;
		// The server's opponent name wins; the stored name is the fallback.
		string oppName = d.TryGetValue("opp_name", out var on) && on.AsString() != "" ? on.AsString() : opp;
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Offenes Live-Match gefunden!");
		dialog.OkButtonText = Tr("Später entscheiden");
		AddChild(dialog);
		StyleMenuDialog(dialog);
		var box = new VBoxContainer();
		box.CustomMinimumSize = new Vector2(440, 0);
		box.AddThemeConstantOverride("separation", 12);
		dialog.AddChild(box);
		var info = new Label();
		// N0 formats the scores with the current culture's group separators and no decimals.
		info.Text = string.Format(Tr("Gegen {0} läuft noch ein Match — Stand: Du {1:N0} : {2:N0}.\n\nDein Brett kann WIEDERHERGESTELLT werden: Deine Züge liegen\nauf dem Server und werden nachgespielt. Tust du nichts, gewinnt\n{0} nach ~2 Minuten Abwesenheit durch Aufgabe."), oppName, myScore, oppScore);
		info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		info.CustomMinimumSize = new Vector2(420, 0);
		info.LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.85f, 0.89f, 0.97f) };
		box.AddChild(info);
		var resumeButton = new Button { Text = Tr("Wieder einsteigen (Brett wiederherstellen)") };
		resumeButton.CustomMinimumSize = new Vector2(340, 48);
		resumeButton.ThemeTypeVariation = "PrimaryButton"; // sieht nach Button aus, nicht nach statischem Text
		var resumeCenter = new CenterContainer();
		resumeCenter.AddChild(resumeButton);
		box.AddChild(resumeCenter);
		resumeButton.Pressed += () => {
			resumeButton.Disabled = true;
			resumeButton.Text = Tr("Hole Spielstand ...");
			LiveMatchManager.Instance.MyOps(code, (opsOk, od) => {
				if (!opsOk || od == null)
				{
					if (!GodotObject.IsInstanceValid(resumeButton)) return;
					resumeButton.Disabled = false;
					resumeButton.Text = Tr("Wieder einsteigen (Brett wiederherstellen)");
					info.Text = Tr("Spielstand gerade nicht abrufbar — gleich nochmal versuchen.");
					return;
				}
				// Rebuilds one gap-free op list from events, each holding a start index "from" and
				// an array "ops". Example: events (0:[a,b]), (1:[b,c]), (5:[x]) give a,b,c and
				// total 3. The overlapping b is skipped, and the event at 5 stops at the gap.
				var lines = new List<string>();
				int total = 0;
				if (od.TryGetValue("events", out var ev))
				{
					foreach (var e in ev.AsGodotArray())
					{
						var evd = e.AsGodotDictionary();
						int from = (int)evd["from"].AsInt64();
						var evLines = evd["ops"].AsGodotArray();
						for (int i = 0; i < evLines.Count; i++)
						{
							int takt = from + i;
							if (takt < total) continue; // schon uebernommen
							if (takt > total) break;    // Luecke — Abspielung hier sauber stoppen
							lines.Add(evLines[i].AsString());
							total++;
						}
					}
				}
				// A missing seed reads as 0, and 0 is treated as an incomplete save state. The
				// button stays disabled and shows a message.
				int seed = od.TryGetValue("seed", out var sd) ? (int)sd.AsInt64() : 0;
				if (seed == 0)
				{
					if (GodotObject.IsInstanceValid(resumeButton)) resumeButton.Text = Tr("Spielstand unvollständig");
					return;
				}
				// The rebuilt lines and their count are staged in GameManager before the match
				// starts.
				GameManager.PendingRestoreLines = lines;
				GameManager.PendingRestoreTotal = total;
				if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
				GD.Print($"🔁 Wiedereinstieg: {lines.Count} Zeilen geladen, starte Restore (Seed {seed})");
				StartLiveMatch(seed, code, oppName);
			});
		};
		var giveUpButton = new Button { Text = Tr("Jetzt aufgeben (fair beenden)") };
		giveUpButton.CustomMinimumSize = new Vector2(300, 44);
		var giveUpCenter = new CenterContainer();
		giveUpCenter.AddChild(giveUpButton);
		box.AddChild(giveUpCenter);
		giveUpButton.Pressed += () => {
			// Giving up calls Leave and then forgets the stored match, so CheckOpenLiveMatch will
			// not offer it again.
			LiveMatchManager.Instance?.Leave(code);
			LiveMatchManager.Instance?.ForgetActiveMatch();
			if (GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
		};
		dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
		dialog.PopupCentered();
	});
}

/// <summary>
/// Writes every live-match setting into GameManager's static fields before starting the game. The
/// fields are read elsewhere, so they must all be set before the StartGame signal.
/// </summary>
private void StartLiveMatch(int seed, string code, string oppName)
	{
		GameManager.GlobalChallengeSeed = seed;
		GameManager.GlobalLevelLayout = LevelLayoutType.Classic;
		GameManager.GlobalChallengeStartTakt = 1;
		GameManager.GlobalChallengeTargetScore = 0;
		// Duel and ghost fields are cleared so that settings from an earlier mode do not carry
		// into the live match.
		GameManager.ActiveOnlineDuelCode = "";
		GameManager.ActiveOnlineDuelStake = 0;
		GameManager.ActiveLiveMatchCode = code;
		// An empty opponent name falls back to the translated "Gegner".
		GameManager.LiveOpponentName = string.IsNullOrEmpty(oppName) ? Tr("Gegner") : oppName;
		GameManager.ActiveGhostReplayText = "";
		GameManager.ActiveGhostName = "";
		// ⚡ Fairness im Live-Match: Rotation AN, getrennte Queues und Sonderformen AUS.
		GameManager.GlobalChallengeRotation = true;
		GameManager.GlobalChallengeSeparateQueues = false;
		GameManager.GlobalChallengeSpecialForms = false;
		GameManager.GlobalRebalanceOnClear = true;
		// Zug-Stream fuer das neue Match zuruecksetzen
		LiveMatchManager.Instance?.ResetOpsStream();
		// Stores code and opponent so CheckOpenLiveMatch can find this match again later.
		LiveMatchManager.Instance?.RememberActiveMatch(code, GameManager.LiveOpponentName);
		GD.Print($"⚡ Live-Match startet: {code}, Seed {seed}, Gegner '{oppName}'");
		EmitSignal(SignalName.StartGame, 3);
	}
}
