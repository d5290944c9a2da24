/*
 * Part of the main menu that shares runs: it uploads a locally recorded run file, lists other
 * players' shared runs in a dialog, and lets the player watch or race one of them. It also sets up
 * the menu when it enters the tree. UploadReplay reads the run file, takes display metadata from
 * its first line and from its last end record, and posts everything as JSON.
 * ShowCommunityReplaysDialog uses one HttpRequest for both the list fetch and the fetch of a
 * single run. The local flags fetching and duelAfterFetch tell its completion handler which of the
 * two responses has arrived. _Ready looks up the nodes, wires the signals and styles the buttons
 * before its deferred checks run, and SetTwoLineText splits multi-line button texts into a head
 * label and a sub label.
 */
using Godot;
using System;
using System.Text.Json;
using System.Collections.Generic;

public partial class MainMenu : Control
{
	// Den eigenen Lauf mit anderen Spielern teilen; geteilt wird aktiv mit genau einem Klick.
	private void UploadReplay(string path, Button sourceButton, Label statusLabel)
	{
		// FileAccess.Open returns null when the file cannot be opened; the status label then
		// reports this and nothing is sent.
		using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
		if (f == null) { statusLabel.Text = Tr("Datei nicht lesbar."); return; }
		string content = f.GetAsText();
		// Metadaten für die Anzeige: Header-Zeile + End-Zeile aus der .jsonl
		string mode = ""; int score = 0, lines = 0, duo = 0;
		// The file is read as lines of JSON and the first line is the header; if it does not parse
		// to a dictionary, mode stays an empty string.
		var firstLine = content.Split('\n')[0];
		var headObj = Json.ParseString(firstLine);
		if (headObj.VariantType == Variant.Type.Dictionary && ((Godot.Collections.Dictionary)headObj).TryGetValue("mode", out var modeV))
			mode = modeV.AsString();
		// The end record is found by the last ordinal occurrence of {"end":, so a later end record
		// wins over an earlier one; when there is none, score, lines and duo stay 0.
		int endIdx = content.LastIndexOf("{\"end\":", StringComparison.Ordinal);
		if (endIdx >= 0)
		{
			// The record runs to the next newline, or to the end of the text when none follows.
			// Example: content 'H\n{"end":{...}}' with no trailing newline gives eol = -1, so the
			// substring takes the rest of the string.
			int eol = content.IndexOf('\n', endIdx);
			var endObj = Json.ParseString(content.Substring(endIdx, (eol > 0 ? eol : content.Length) - endIdx));
			if (endObj.VariantType == Variant.Type.Dictionary && ((Godot.Collections.Dictionary)endObj).TryGetValue("end", out var endV) && endV.VariantType == Variant.Type.Dictionary)
			{
				var eo = (Godot.Collections.Dictionary)endV;
				// JSON numbers arrive as doubles, so each value is read with AsDouble and
				// truncated to int; for example 1234.0 becomes 1234.
				if (eo.TryGetValue("score", out var s)) score = (int)s.AsDouble();
				if (eo.TryGetValue("lines", out var l)) lines = (int)l.AsDouble();
				if (eo.TryGetValue("duo", out var d)) duo = (int)d.AsDouble();
			}
		}
		// The shown name is the profile's display name, or the translated guest word when no
		// profile manager or user is found, then a space and the player tag; the Trim below
		// removes the trailing space when the tag is empty.
		string displayName = (GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager")?.CurrentUser?.DisplayName ?? Tr("Gast")) + " " + (CommunityGoalManager.Instance?.PlayerTag ?? "");
		// The body carries the whole file text under data next to the extracted summary fields, so
		// the server gets both the metadata for listing and the full run.
		var body = new Godot.Collections.Dictionary {
			["action"] = "upload",
			["app_key"] = "YOUR_APP_KEY",
			["voter"] = CommunityGoalManager.Instance?.VoterId ?? "",
			["name"] = displayName.Trim(),
			["mode"] = mode,
			["score"] = score,
			["lines"] = lines,
			["duo"] = duo,
			["version"] = "0.1.23-alpha",
			["rules"] = 10,
			["public"] = 1,
			["data"] = content
		};
		// The button is disabled before the request goes out, so a second click cannot send the
		// run twice; it is enabled again only on failure, so a successful share stays locked.
		sourceButton.Disabled = true;
		statusLabel.Text = Tr("Lade hoch...");
		// Each upload gets a fresh HttpRequest node under the menu, which its completion handler
		// frees; the 20 second timeout ends a stalled request with a non-success result.
		var http = new HttpRequest();
		http.Timeout = 20;
		AddChild(http);
		http.RequestCompleted += (result, code, headers, responseBody) =>
		{
			http.QueueFree();
			// Only a transport success together with HTTP status 200 counts as shared; any other
			// status, including other 2xx codes, shows the failure text.
			bool ok = result == (long)HttpRequest.Result.Success && code == 200;
			// Die Statuszeile kann inzwischen freigegeben worden sein
			if (GodotObject.IsInstanceValid(statusLabel))
				statusLabel.Text = ok ? Tr("✔ Geteilt! Andere können deinen Lauf jetzt ansehen.") : Tr("Teilen fehlgeschlagen — bitte später erneut versuchen.");
			if (!ok && GodotObject.IsInstanceValid(sourceButton))
				sourceButton.Disabled = false;
		};
		// The body is sent via POST as a JSON string with a JSON content type; the response body
		// itself is never inspected.
		http.Request("https://duoblock.example/api/replays.php", new[] { "Content-Type: application/json" }, HttpClient.Method.Post, Json.Stringify(body));
	}

	/// <summary>
	/// Die geteilten Läufe anderer Spieler auflisten.
	/// </summary>
	private void ShowCommunityReplaysDialog()
	{
		// The dialog, its layout and the HttpRequest are built anew on each call; the nested
		// Render and the lambdas capture the locals declared here, so each opened dialog has its
		// own list and its own flags.
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Community-Replays");
		dialog.OkButtonText = Tr("Schließen");
		StyleMenuDialog(dialog);
		AddChild(dialog);

		var root = new VBoxContainer();
		root.CustomMinimumSize = new Vector2(540, 0);
		root.AddThemeConstantOverride("separation", 8);
		dialog.AddChild(root);

		var hinweis = MakeWrapLabel(Tr("Läufe anderer Spieler — direkt im Spiel ansehen. Jede Datei ist integritätsgeprüft; der Score entsteht beim Abspielen."), 510, 13, new Color(0.75f, 0.8f, 0.9f, 1f));
		root.AddChild(hinweis);

		var controls = new HBoxContainer();
		controls.AddThemeConstantOverride("separation", 8);
		root.AddChild(controls);
		var sortSelect = new OptionButton();
		sortSelect.AddItem(Tr("Neueste zuerst"), 0);
		sortSelect.AddItem(Tr("Beste Punkte"), 1);
		sortSelect.AddItem(Tr("Bester Duo-Wert"), 2);
		sortSelect.CustomMinimumSize = new Vector2(180, 32);
		controls.AddChild(sortSelect);
		var filterInput = new LineEdit();
		filterInput.PlaceholderText = Tr("Spielername filtern...");
		filterInput.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		filterInput.CustomMinimumSize = new Vector2(0, 32);
		controls.AddChild(filterInput);

		// The list height is the viewport height minus the room kept for the other parts, clamped
		// to 160..320. Example: a 720 px viewport gives 720 - 340 = 380, which is clamped to 320;
		// a 450 px viewport gives 110, which is raised to 160.
		int footerAndChrome = 340; // Hint, Status, Controls, Dialog-Chrome etc.
		int listHeight = Mathf.Clamp((int)GetViewportRect().Size.Y - footerAndChrome, 160, 320);
		var scroll = new ScrollContainer();
		scroll.CustomMinimumSize = new Vector2(0, listHeight);
		scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		root.AddChild(scroll);
		var list = new VBoxContainer();
		list.AddThemeConstantOverride("separation", 6);
		list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		scroll.AddChild(list);

		var statusLabel = MakeWrapLabel(Tr("Lade Liste..."), 510, 12, new Color(0.7f, 0.76f, 0.86f, 1f));
		root.AddChild(statusLabel);

		// The HttpRequest is a child of the dialog, so it lives as long as the dialog does and
		// serves both the list and the single-run requests.
		var http = new HttpRequest();
		http.Timeout = 20;
		dialog.AddChild(http);

		// The completion handler reads these flags to tell which request it is answering: with
		// duelAfterFetch set, the response is a single run; otherwise it is the list.
		bool fetching = false;
		// Eine fremde Partie ansehen: der Abruf des Laufs läuft über denselben HttpRequest.
		bool duelAfterFetch = false;
		string duelGhostName = "";
		// entries holds the last list from the server, unfiltered; Render derives the visible rows
		// from it each time the sort or the filter changes.
		var entries = new List<Godot.Collections.Dictionary>();
		void Render()
		{
			// Filtering is a case-insensitive substring test on the name, and an empty filter
			// keeps every entry; for example the filter 'ann' keeps 'Anna' and 'Joanne'.
			string filter = filterInput.Text.ToLower();
			int mode = (int)sortSelect.GetSelectedId();
			var visible = new List<Godot.Collections.Dictionary>();
			foreach (Godot.Collections.Dictionary e in entries)
				if (filter == "" || ((string)e.GetValueOrDefault("name", "")).ToLower().Contains(filter))
					visible.Add(e);
			// The selected sort id picks the field: 0 sorts by at, 1 by score and any other id by
			// duo, each in descending order.
			visible.Sort(new SharedRunComparer(mode == 0 ? "at" : mode == 1 ? "score" : "duo"));
			// Old rows are queued for freeing, so they leave at the end of the frame while the new
			// rows are already being added.
			foreach (Node c in list.GetChildren()) c.QueueFree();
			if (visible.Count == 0)
			{
				var hint = new Label();
				// The hint tells apart a server list with no entries from a filter that matches
				// none of them.
				hint.Text = entries.Count == 0 ? Tr("Noch keine geteilten Läufe vorhanden.") : Tr("Keine Treffer.");
				list.AddChild(hint);
				return;
			}
			foreach (Godot.Collections.Dictionary e in visible)
			{
				// A mode of 0 is shown as the accompany mode, and any other value as the time
				// race.
				int modeIdx = (int)e.GetValueOrDefault("mode", 0);
				string modeName = modeIdx == 0 ? Tr("Begleitung") : Tr("Zeit-Wettlauf");
				// A non-empty ms string marks a run that can also be raced; it adds an explanation
				// to the mode line and a race button to the row.
				string msLong = (string)e.GetValueOrDefault("ms", "");
				string modeLine = modeName;
				if (msLong != "")
				{
					string raeumt = Tr("Datei deiner Wahl importieren und damit gegen seinen Lauf antreten.");
					modeLine += modeIdx == 0 ? "  ·  " + Tr("Man spielt zusammen — wer weniger Stapel stehen lässt, gewinnt.") + " " + raeumt : "  ·  " + Tr("Angetreten wird mit der gleichen Steinfolge.") + " " + raeumt;
				}
				var row = new VBoxContainer();
				row.AddThemeConstantOverride("separation", 4);
				row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				list.AddChild(row);
				var panel = new PanelContainer();
				panel.AddThemeStyleboxOverride("panel", MenuTheme.RowBg());
				panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				row.AddChild(panel);
				var vb = new VBoxContainer();
				vb.AddThemeConstantOverride("separation", 2);
				panel.AddChild(vb);
				var head = new Label();
				// A missing name, score or duo falls back to the default name and to 0.
				head.Text = (string)e.GetValueOrDefault("name", "Spieler") + "  ·  " + Tr("Punkte") + ": " + (int)e.GetValueOrDefault("score", 0) + "  ·  " + Tr("Duo-Wert") + ": " + (int)e.GetValueOrDefault("duo", 0);
				head.AddThemeFontSizeOverride("font_size", 14);
				vb.AddChild(head);
				var meta = new Label();
				// The meta line is only the mode line for raceable runs in mode 0; every other row
				// also gets the race hint, the upload time and the rule set number.
				meta.Text = msLong != "" && modeIdx == 0 ? modeLine : modeLine + "  ·  " + Tr("Auf das Band klicken, dann „Vom Tipp-Band“: erst das Zeit-Wettlauf-Band, dann die fertige Datei importieren.") + "  ·  " + (string)e.GetValueOrDefault("at", "") + "  ·  " + Tr("Regelsatz") + " " + (int)e.GetValueOrDefault("rules", 0);
				meta.AddThemeFontSizeOverride("font_size", 12);
				meta.Modulate = new Color(0.7f, 0.76f, 0.86f, 1f);
				vb.AddChild(meta);
				// Den Lauf im Spiel ansehen
				var watchActions = new HBoxContainer();
				watchActions.AddThemeConstantOverride("separation", 8);
				vb.AddChild(watchActions);
				var watch = new Button();
				watch.Text = Tr("Ansehen");
				watch.CustomMinimumSize = new Vector2(120, 30);
				watch.FocusMode = FocusModeEnum.None;
				watchActions.AddChild(watch);
				// Each row's closure captures its own entry through this local.
				Godot.Collections.Dictionary dialogEntry = e;
				watch.Pressed += () =>
				{
					// A press is ignored while either flag is set; the flags stay set until the
					// completion handler or the load dialog clears them.
					if (duelAfterFetch || fetching) return;
					fetching = true; duelAfterFetch = true; watch.Disabled = true; statusLabel.Text = Tr("Lade Lauf...");
					duelGhostName = (string)dialogEntry.GetValueOrDefault("name", "Spieler");
					// The shared request is cancelled first, because HttpRequest refuses a new
					// Request while an earlier one is still running.
					http.CancelRequest();
					// The run is fetched by the entry's id; a missing id is sent as 0.
					http.Request("https://duoblock.example/api/replays.php?action=replay&id=" + (int)dialogEntry.GetValueOrDefault("id", 0) + "&v=1");
				};
				// Wettlauf gegen eine fremde Partie mit derselben Steinfolge
				if (msLong != "")
				{
					var race = new Button();
					race.Text = Tr("Vom Tipp-Band…");
					race.CustomMinimumSize = new Vector2(150, 30);
					race.FocusMode = FocusModeEnum.None;
					race.TooltipText = Tr("Zeit-Wettlauf: exakt gleiche Steinfolge. Nach dem Klick kurz warten und im Dialog antreffen.");
					watchActions.AddChild(race);
					string msCap = msLong;
					race.Pressed += () =>
					{
						// The race path uses no network: the run text from the list entry is
						// parsed into a Replay and handed over through static TechVirus fields.
						var replayRace = new Replay();
						// Der eigene Bestwert zählt gedeckelt wie beim Tipp-Ghost
						int prevData = base.GetNodeOrNull<ScoreDataManager>("/root/Main/ScoreDataManager") != null
							? Mathf.Min((int)base.GetNodeOrNull<ScoreDataManager>("/root/Main/ScoreDataManager").GetBestScoreForInput("tech_virus"),
								ScoreValidation.MaxScoreAllowed)
							: -1;
						// prevData above is the stored best score for that input, capped at
						// ScoreValidation.MaxScoreAllowed, or -1 when no score manager exists. If
						// TryDeserialize fails, the replay is dropped and the board index is reset
						// to 0, so challengeGhostRace becomes false; the exported board is
						// unpacked only on success.
						if (!ReplayForm.TryDeserialize(msCap, out int byBrdIdxL, out _, replayRace))
						{
							replayRace = null;
							byBrdIdxL = 0;
						}
						else
							ReplayForm.UnpackExportedBoard(msCap, byBrdIdxL);
						// With a running TechVirusRunner the ghost is loaded into it directly.
						// Otherwise StartGame gets mode 5, the same id as DirectFight2; the signal
						// carries only the mode, so the launch state built below goes nowhere.
						var techRace = (TechVirusRunner)TechVirusRunner.Instance;
						// These static fields are set before either branch runs, that is, before
						// the runner is notified or the game start is requested.
						TechVirus.challengeGhostRace = replayRace != null;
						TechVirus.challengeGhostExportedBoardIdx = byBrdIdxL;
						TechVirus.lastChallengeGhostScore = prevData >= 0 ? prevData : -1;
						if (techRace != null)
						{
							// In a running runner, the child named Ghost is reloaded from the same
							// text and restarted; if that child is missing, only the start signal
							// is emitted.
							var ghostNode = techRace.GetNodeOrNull<Ghost>("Ghost");
							if (ghostNode != null)
							{
								ghostNode.DeserializeFromString(msCap);
								ghostNode.StartReplay();
							}
							techRace.EmitSignal("TetrisGameStarted");
						}
						else
						{
							var launchState = new Godot.Collections.Dictionary();
							launchState["start_trigger"] = "challenge_race_match";
							launchState["challenge_race_flag"] = TechVirus.challengeGhostRace ? 1 : 0;
							launchState["ghost_by_brd_idx"] = TechVirus.challengeGhostExportedBoardIdx;
							launchState["ghost_score"] = TechVirus.lastChallengeGhostScore;
							// Example: the text 'ab' gives ghost_len 2 and ghost_data_b64 'YWI='.
							var ghostBytes = msCap.ToUtf8Buffer();
							launchState["ghost_len"] = ghostBytes.Length;
							launchState["ghost_data_b64"] = Convert.ToBase64String(ghostBytes);
							EmitSignal(SignalName.StartGame, 5);
						}
						// The community dialog is hidden once the race is handed off; the validity
						// check covers a dialog that has already been freed.
						if (GodotObject.IsInstanceValid(dialog)) dialog.Hide();
					};
				}
			}
		}
		// Sort and filter changes only render again from entries; they never fetch again.
		sortSelect.ItemSelected += (_long) => Render();
		filterInput.TextChanged += (_filter) => Render();
		http.RequestCompleted += (result, code, headers, body) =>
		{
			// Responses that arrive after the dialog is gone are dropped, since every label and
			// list used here belongs to that dialog.
			if (!GodotObject.IsInstanceValid(dialog)) return;
			if (result != (long)HttpRequest.Result.Success || code != 200)
			{
				// Failure handling depends on which request failed: a list failure resets only
				// fetching, while a run failure clears both flags and removes any load dialog
				// still named ProfileLoadDialog.
				if (!duelAfterFetch)
				{
					fetching = false;
					statusLabel.Text = Tr("Liste konnte nicht geladen werden.");
				}
				else
				{
					// Fehler beim Abruf des fremden Laufs
					duelAfterFetch = false;
					fetching = false;
					var oldLoad = GetNodeOrNull("ProfileLoadDialog");
					// Free removes the old load dialog at once instead of at the end of the frame.
					if (oldLoad != null) oldLoad.Free();
					statusLabel.Text = Tr("Lauf konnte nicht geladen werden.");
				}
				return;
			}
			if (duelAfterFetch)
			{
				bool dOk = false;
				var dJson = new Json();
				// The run response must be a JSON object with a true ok and a non-null data;
				// anything else ends in the failure branch below.
				if (dJson.Parse(System.Text.Encoding.UTF8.GetString(body)) == Error.Ok && dJson.Data.VariantType == Variant.Type.Dictionary)
				{
					var data = dJson.Data.AsGodotDictionary();
					if (data.TryGetValue("ok", out var dok) && dok.VariantType != Variant.Type.Nil && ((bool)dok) && data.TryGetValue("data", out var dlog) && dlog.VariantType != Variant.Type.Nil)
					{
						try
						{
							// The downloaded run is written to a fixed file in the user data
							// directory, overwriting the previous download.
							string logPath = System.IO.Path.Combine(OS.GetUserDataDir(), "download_game.json");
							using var lf = FileAccess.Open(logPath, FileAccess.ModeFlags.Write);
							lf.StoreString((string)dlog);
							lf.Close(); // schließen, bevor der Dialog die Datei liest
							// The load dialog gets a fresh Ghost; its name lets the failure branch
							// above find it and free it.
							var loadDialog = new LoadGameDialog(new Ghost());
							loadDialog.Name = "ProfileLoadDialog";
							AddChild(loadDialog);
							// VisibilityChanged also fires when the dialog is shown, so only a
							// hide or a freed dialog clears the flags.
							loadDialog.VisibilityChanged += () =>
							{
								if (GodotObject.IsInstanceValid(loadDialog) && loadDialog.Visible) return;
								duelAfterFetch = false;
								fetching = false;
							};
							loadDialog.PopupCentered(new Vector2I(800, 600));
							// On success duelAfterFetch and fetching stay set until the load dialog
							// closes, so no other Ansehen press is accepted while it is open.
							dOk = true;
						}
						catch (Exception ex) { GD.PrintErr("[menu] Fehler beim Öffnen der heruntergeladenen Partie: ", ex.Message); }
					}
				}
				// dOk stays false when the checks fail or when writing or opening throws, so the
				// flags are cleared and the status shows the failure.
				if (!dOk)
				{
					duelAfterFetch = false;
					fetching = false;
					statusLabel.Text = Tr("Lauf konnte nicht geladen werden.");
				}
				return;
			}
			// For a list response, the old entries are replaced. A body that is not a JSON object
			// leaves the list empty, and a missing replays key counts as an empty array.
			entries.Clear();
			var listJson = new Json();
			if (listJson.Parse(System.Text.Encoding.UTF8.GetString(body)) == Error.Ok && listJson.Data.VariantType == Variant.Type.Dictionary)
			{
				var data = listJson.Data.AsGodotDictionary();
				var rows = data.GetValueOrDefault("replays", new Godot.Collections.Array()).AsGodotArray();
				foreach (Variant candidate in rows)
					entries.Add((Godot.Collections.Dictionary)candidate);
			}
			// fetching is cleared before rendering, and then the status text reflects whether any
			// entries came back.
			fetching = false;
			Render();
			statusLabel.Text = entries.Count == 0 ? Tr("Noch keine geteilten Läufe vorhanden.") : Tr("Eure geteilten Spiele — Klick auf Ansehen / Vom Tipp ins Spiel.");
		};
		// The completion handler is attached above before this request starts, so no response is
		// missed.
		http.Request("https://duoblock.example/api/replays.php?action=list");
		dialog.VisibilityChanged += () =>
		{
			if (dialog.Visible) return;
			duelAfterFetch = false;
		};
		dialog.PopupCentered();
		// Clamping runs after PopupCentered, so it works on the position and size the dialog was
		// shown with.
		ClampDialogToViewport(dialog);
	}

	#region Initialization
	/// <summary>
	/// The nodes are looked up first, because the signal wiring and the later setup steps use the
	/// fields LoadNodes fills.
	/// </summary>
	public override void _Ready()
	{
		LoadNodes();
		ConnectButtonSignals();
		CreateTitleArtBackground();
		CreateAnimatedBackground();
		CreateControlInstructions();
		SetupMiddleLineAnimation();
		
		ShowMainMenu();
		ConnectToLoginSignals();
		
		// Verzögert aktualisieren, um ProfileManager Zeit zu geben zu laden
		GetTree().CreateTimer(0.1).Timeout += UpdateWelcomeMessage;
		if (AccountManager.Instance != null)
			AccountManager.Instance.AccountChanged += () => UpdatePlayerStrip();
		CreateVersionLabel();
		CreatePrivacyToggle();
		CreateCommunityGoalWidget();
		CreatePlayerStrip();
		StyleSectionHeaders();
		CreateTipTicker();
		CreateRivalLine();
		CreateZenButton();
		InitPresenceLobby();
		// UI-Polish: Beim ersten Anzeigen den Fokus auf den ersten Button legen (Tastatur-/Gamepad-Navigation)
		VisibilityChanged += () => { if (Visible && PendingOpenManual) { PendingOpenManual = false; CallDeferred(nameof(OpenManualFromTutorial)); } if (Visible) CallDeferred(nameof(FocusFirstMenuButton)); };
		CallDeferred(nameof(FocusFirstMenuButton));
		CreateUpdateCheckButton();
		// Callback bei Fenstergrößenänderung verbinden
		CallDeferred(nameof(UpdateMenuScrollHeight));
		// The scroll height is computed once deferred and then again on every window resize.
		GetTree().Root.SizeChanged += UpdateMenuScrollHeight;
		
		// Tagesherausforderung: Button-Text sofort und danach jede Minute aktualisieren
		UpdateDailyButtonText();
		// The timer is a child of the menu and starts by itself once it is added, then refreshes
		// the daily button every 60 s.
		var dailyResetTimer = new Timer();
		dailyResetTimer.WaitTime = 60.0;
		dailyResetTimer.Autostart = true;
		dailyResetTimer.Timeout += UpdateDailyButtonText;
		AddChild(dailyResetTimer);
		// Beim erneuten Sichtbarwerden sofort aktualisieren, ohne den Timer abzuwarten
		VisibilityChanged += () => { if (Visible) { UpdateDailyButtonText(); RefreshDailyStats(); _becameVisibleFrame = Engine.GetProcessFrames(); } };
		RefreshDailyStats();
		// These checks are deferred, so they run after _Ready has finished.
		CallDeferred(nameof(CheckOpenLiveMatch));
		CallDeferred(nameof(CheckOpenRoom));
		CallDeferred(nameof(CheckOpenTournament));
		CallDeferred(nameof(CheckAlphaExpiry));
		// Datenschutz-Hinweis anzeigen, solange er noch nicht bestätigt wurde
		if (!PrivacySettings.ConsentShown)
			CallDeferred(nameof(ShowPrivacyConsentDialog));

		GD.Print("MainMenu initialized from scene");
	}
	
	/// <summary>
	/// Unlike the optional quick buttons in ConnectButtonSignals, which use GetNodeOrNull, each of
	/// these is looked up with GetNode and is expected to exist in the scene under its unique name.
	/// </summary>
	private void LoadNodes()
	{
		_mainPanel = GetNode<Control>("%MainPanel");
		_multiplayerPanel = GetNode<Control>("%MultiplayerPanel");
		_subMenuOverlay = GetNode<Control>("%SubMenuOverlay");
		_overlayRect = GetNode<ColorRect>("%Overlay");
		_menuContainer = GetNode<VBoxContainer>("%MenuContainer");
		_welcomeLabel = GetNode<Label>("%WelcomeLabel");
		
		// Main Menu Buttons
		_marathonButton = GetNode<Button>("%MarathonButton");
		_sprintButton = GetNode<Button>("%SprintButton");
		_challengeButton = GetNode<Button>("%ChallengeButton");
		_dailyButton = GetNode<Button>("%DailyButton");
		_multiplayerButton = GetNode<Button>("%MultiplayerButton");
		_localMultiplayerButton = GetNode<Button>("%LocalMultiplayerButton");
		_tournamentButton = GetNode<Button>("%TournamentButton");
		_hotSeatButton = GetNode<Button>("%HotSeatButton");
		_statsButton = GetNode<Button>("%StatsButton");
		_moreButton = GetNode<Button>("%MoreButton");
		_quitButton = GetNode<Button>("%QuitButton");
		
		// Multiplayer Buttons
		_directFight1Button = GetNode<Button>("%DirectFight1Button");
		_directFight2Button = GetNode<Button>("%DirectFight2Button");
		_createChallengeButton = GetNode<Button>("%CreateChallengeButton");
		_joinChallengeButton = GetNode<Button>("%JoinChallengeButton");
		_backToMainButton = GetNode<Button>("%BackToMainButton");
		
		// Sub Menu Buttons
		_settingsButton = GetNode<Button>("%SettingsButton");
		_helpButton = GetNode<Button>("%HelpButton");
		_feedbackButton = GetNode<Button>("%FeedbackButton");
		_achievementsButton = GetNode<Button>("%AchievementsButton");
		_replayViewerButton = GetNode<Button>("%ReplayViewerButton");
		_profileButton = GetNode<Button>("%ProfileButton");
		_closeButton = GetNode<Button>("%CloseButton");
	}
	
	private void ConnectButtonSignals()
	{
		// Main Menu
		_marathonButton.Pressed += ShowMarathonLevelDialog;
		_sprintButton.Pressed += ShowSprintConfigDialog; // Sprint-Setup vor dem Start
		_challengeButton.Pressed += ShowChallengeConfigDialog;
		_dailyButton.Pressed += StartDailyChallenge;
		_multiplayerButton.Pressed += ShowOnlineMultiplayer;
		_localMultiplayerButton.Pressed += ShowCouchChoiceDialog;
		_tournamentButton.Pressed += ShowTournamentMenu;
		_hotSeatButton.Pressed += ShowHotSeatMenu;
		_statsButton.Pressed += () => EmitSignal(SignalName.ShowStats);
		_moreButton.Pressed += ShowSubMenu;
		// Tutorial etc. sind noch im Weitere-Menue drin; zusaetzlich direkt im Hauptmenue erreichbar
		var tutQuickBtn = GetNodeOrNull<Button>("%TutorialButton");
		if (tutQuickBtn != null) tutQuickBtn.Pressed += () => EmitSignal(SignalName.TutorialRequested);
		var setQuickBtn = GetNodeOrNull<Button>("%SettingsQuickButton");
		if (setQuickBtn != null) setQuickBtn.Pressed += () => EmitSignal(SignalName.ShowSettings);
		var profQuickBtn = GetNodeOrNull<Button>("%ProfileQuickButton");
		if (profQuickBtn != null) profQuickBtn.Pressed += () => EmitSignal(SignalName.ShowProfileMenu);
		_quitButton.Pressed += () => EmitSignal(SignalName.QuitGame);
		
		// Multiplayer Menu
		_directFight1Button.Pressed += () => EmitSignal(SignalName.StartGame, 4);
		_directFight2Button.Pressed += () => EmitSignal(SignalName.StartGame, 5);
		_createChallengeButton.Pressed += CreateChallenge;
		_joinChallengeButton.Pressed += () => JoinChallenge();
		_backToMainButton.Pressed += ShowMainMenu;
		
		// Sub Menu
		_helpButton.Pressed += () => { HideSubMenu(); ShowHowToPlayDialog(); };
		_feedbackButton.Pressed += () => { HideSubMenu(); ShowFeedbackDialog(); };
		_settingsButton.Pressed += () => { HideSubMenu(); EmitSignal(SignalName.ShowSettings); };
		_achievementsButton.Pressed += () => { HideSubMenu(); EmitSignal(SignalName.ShowAchievements); };
		_replayViewerButton.Pressed += () => { HideSubMenu(); ShowReplayListDialog(); };
		_profileButton.Pressed += () => { HideSubMenu(); EmitSignal(SignalName.ShowProfileMenu); };
		// Credits als eigener Eintrag im Untermenue (direkt nach Feedback)
		var creditsBtn = new Button { Text = Tr("Credits") };
		var subMenuVb = _feedbackButton.GetParent();
		subMenuVb.AddChild(creditsBtn);
		subMenuVb.MoveChild(creditsBtn, _feedbackButton.GetIndex() + 1);
		creditsBtn.Pressed += () => { HideSubMenu(); ShowCreditsDialog(); };
		_closeButton.Pressed += HideSubMenu;
		_overlayRect.GuiInput += OnSubMenuOverlayInput;
		// ApplyMenuTypography runs last, after all handlers are attached and the buttons exist,
		// because it rewrites the button texts into the two-line layout.
		ApplyMenuTypography();
	}

	/// <summary>
	/// Eine einheitliche Menüschrift über MenuTheme; die Bereichsköpfe am Hauptmenü
	/// erhalten die Displayschrift.
	/// </summary>
	private void ApplyMenuTypography()
	{
		// Setting Theme here passes the menu theme down to all child controls that do not override
		// it. The labelled section heads that exist and have LabelSettings then get the bold
		// display font, and each listed mode button gets the two-line layout.
		Theme = MenuTheme.Get();
		// Die beschrifteten Bereichsköpfe tragen die Displayschrift per LabelSettings.
		foreach (string n in new[] { "SinglePlayerLabel", "MultiPlayerLabel", "MultiplayerLabel" })
			if (FindChild(n, true, false) is Label lab && lab.LabelSettings != null)
				lab.LabelSettings.Font = MenuTheme.DisplayFontBold;
		// Zweizeilige Beschriftung für die Modus-Buttons
		foreach (Button mb in new[] { _marathonButton, _sprintButton, _dailyButton, _challengeButton, _multiplayerButton, _localMultiplayerButton, _tournamentButton, _hotSeatButton, _replayViewerButton })
			MakeTwoLineButton(mb);
	}

	/// <summary>
	/// Den übersetzten Button-Text als zweizeilige Beschriftung setzen.
	/// </summary>
	private void MakeTwoLineButton(Button b) { if (b == null) return; SetTwoLineText(b, Tr(b.Text)); }

	/// <summary>
	/// Eine einzige Zweizeilen-Formel pro Button. Ohne <c>\n</c> und ohne vorhandenen
	/// Unterbau bleibt der Text einzeilig; sonst werden beide Beschriftungen einmal
	/// aufgebaut bzw. nur deren Texte aktualisiert. Der zusätzliche VBox ignoriert die
	/// Maus vollständig und sitzt innerhalb der Button-Grenzen.
	/// </summary>
	private void SetTwoLineText(Button b, string full)
	{
		// The text before the first newline becomes the head and the rest becomes the sub line,
		// both trimmed. Example: 'Marathon\nEndless levels' gives the head 'Marathon' and the sub
		// 'Endless levels'; a later call with 'Sprint' on the same button keeps the box, sets the
		// head to 'Sprint' and hides the empty sub.
		if (b == null) return;
		VBoxContainer wrap = b.GetNodeOrNull<VBoxContainer>("TwoLineBox");
		int i = full.IndexOf('\n');
		// With no newline and no existing box, the plain button text is used; once a box exists,
		// even single-line texts go through it, so the old labels are overwritten.
		if (i < 0 && wrap == null) { b.Text = full; return; }
		string head = (i < 0 ? full : full.Substring(0, i)).Trim();
		string sub = i < 0 ? "" : full.Substring(i + 1).Trim();
		// The button's own text is cleared, so it is not drawn beneath the labels.
		b.Text = "";
		if (wrap == null)
		{
			// The box is found again by its name TwoLineBox, so it is built only once per button;
			// automatic translation is off, since the texts arriving here were already passed
			// through Tr by MakeTwoLineButton.
			wrap = new VBoxContainer { Name = "TwoLineBox", MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center, AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled };
			wrap.AddThemeConstantOverride("separation", 0);
			// Full-rect anchors stretch the box over the whole button.
			wrap.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, 0);
			var lb = new Label { Name = "Head", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
			lb.AddThemeFontSizeOverride("font_size", 19);
			var ls = new Label { Name = "Sub", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1f, 1f, 1f, 0.68f) };
			ls.AddThemeFontSizeOverride("font_size", 12);
			wrap.AddChild(lb);
			wrap.AddChild(ls);
			b.AddChild(wrap);
		}
		wrap.GetNode<Label>("Head").Text = head;
		Label se = wrap.GetNode<Label>("Sub");
		se.Text = sub;
		se.Visible = sub.Length > 0;
	}
	
	/// <summary>
	/// Detaches the login handlers from the profile manager and the backend manager when those
	/// nodes are still found; a missing manager is skipped.
	/// </summary>
	public override void _ExitTree()
	{
		var profileManager = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
		if (profileManager != null)
		{
			profileManager.UserLoggedIn -= OnUserLoggedIn;
			profileManager.UserLoggedOut -= OnUserLoggedOut;
		}

		var backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
		if (backendManager != null)
		{
			backendManager.UserLoggedIn -= OnBackendUserLoggedIn;
			backendManager.UserLoggedOut -= OnUserLoggedOut;
		}
	}
	
	/// <summary>
	/// Tetromino Menü-Hintergrund-Animation
	/// </summary>
	private void CreateAnimatedBackground()
	{
		// Erstelle Tetromino-Hintergrund
		_tetroBackground = new MenuTetroBackground();
		// The background gets a fixed name and is then moved to child index 0, so the menu draws
		// it first.
		_tetroBackground.Name = "TetroBackground";
		AddChild(_tetroBackground);
		MoveChild(_tetroBackground, 0); // Ganz nach hinten, hinter allem
		
		// Auf Tetromino-Events reagieren
		_tetroBackground.MenuTetrisAchievement += OnMenuTetrisAchievement;
		_tetroBackground.LinesCompleted += OnMenuTetrisLinesCompleted;
		
		CreateControlInstructions();
		
		GD.Print("Animated tetromino background created");
	}
	
	/// <summary>
	/// Mittlere Linie Pulsanimation mit AnimationPlayer einrichten
	/// Animiert: Opacity für Glow-Ebenen + Linienfarbe
	/// </summary>
	private void SetupMiddleLineAnimation()
	{
		// Any exception during setup is only logged, so the menu still opens without the line
		// animation.
		try
		{
			// Get nodes from scene (using unique names with %)
			_middleLineAnimPlayer = GetNode<AnimationPlayer>("%AnimationPlayer");
			// Use direct path since MiddleLinePanel doesn't have unique name in scene
			_middleLinePanel = GetNode<Panel>("MainPanel/ScrollContainer/MenuBackground/MarginContainer/MenuContainer/MiddleLineContainer/MiddleLinePanel");
			_middleLineGlowOuter = _middleLinePanel.GetNode<ColorRect>("GlowOuter");
			_middleLineGlowMiddle = _middleLinePanel.GetNode<ColorRect>("GlowMiddle");
			_middleLineCore = _middleLinePanel.GetNode<ColorRect>("MiddleLine");
			
			// Add hover effects for interactivity
			_middleLinePanel.MouseEntered += OnMiddleLineHoverEnter;
			_middleLinePanel.MouseExited += OnMiddleLineHoverExit;
			
			// Create breathing animation - WITH COLOR CYCLING
			CreateMiddleLinePulseAnimation();
			
			// AUTO-START: Play the pulse animation immediately
			_middleLineAnimPlayer.Play("pulse");
			
			GD.Print("Middle line animation initialized and playing");
		}
		catch (Exception ex)
		{
			GD.PrintErr("Failed to setup middle line animation: " + ex.Message);
		}
	}
	
	/// <summary>
	/// Erstelle "pulse" Animation für mittlere Linie - atmende Glow + Farbzyklus
	/// Spur 1: Opacity für Glow-Ebenen (3s Zyklus)
	/// Spur 2: Linienfarbe-Pulsation (3s Zyklus - Blau→Weiß→Orange→Weiß→Blau)
	/// </summary>
	private void CreateMiddleLinePulseAnimation()
	{
		// This is a 3 s linear loop. The glow alphas rise to their peak at 1.5 s and fall back,
		// while the core color passes through keys 0.75 s apart and ends on its start color, so
		// each loop joins the next without a jump.
		var anim = new Animation();
		anim.Length = 3.0f;
		anim.LoopMode = Animation.LoopModeEnum.Linear;
		
		// Track 1: Pulse the GLOW opacity for all glow layers
		int glowOuterTrack = anim.AddTrack(Animation.TrackType.Value);
		anim.TrackSetPath(glowOuterTrack, new NodePath("GlowOuter:color:a"));
		anim.TrackInsertKey(glowOuterTrack, 0.0f, 0.25f);
		anim.TrackInsertKey(glowOuterTrack, 1.5f, 0.45f);  // Heller für Sichtbarkeit
		anim.TrackInsertKey(glowOuterTrack, 3.0f, 0.25f);
		
		int glowMiddleTrack = anim.AddTrack(Animation.TrackType.Value);
		anim.TrackSetPath(glowMiddleTrack, new NodePath("GlowMiddle:color:a"));
		anim.TrackInsertKey(glowMiddleTrack, 0.0f, 0.4f);
		anim.TrackInsertKey(glowMiddleTrack, 1.5f, 0.7f);
		anim.TrackInsertKey(glowMiddleTrack, 3.0f, 0.4f);
		
		// Track 2: Farbkreis - 0.75 Sekunden pro Farbwechsel
		int coreColorTrack = anim.AddTrack(Animation.TrackType.Value);
		anim.TrackSetPath(coreColorTrack, new NodePath("MiddleLine:color"));
		anim.TrackInsertKey(coreColorTrack, 0.0f, new Color(0.5f, 0.85f, 1f, 0.9f));   // Blau → 0.75s
		anim.TrackInsertKey(coreColorTrack, 0.75f, new Color(0.92f, 0.97f, 1f, 1f));   // Weiß → 1.5s
		anim.TrackInsertKey(coreColorTrack, 1.5f, new Color(1f, 0.7f, 0.35f, 0.9f));   // Orange → 2.25s
		anim.TrackInsertKey(coreColorTrack, 2.25f, new Color(0.92f, 0.97f, 1f, 1f));   // Weiß → 3.0s
		anim.TrackInsertKey(coreColorTrack, 3.0f, new Color(0.5f, 0.85f, 1f, 0.9f));   // Blau → wiederholen
		
		// Add animation to player
		var animLib = new AnimationLibrary();
		animLib.AddAnimation("pulse", anim);
		// The library is registered under an empty name, so the animation can be played as plain
		// "pulse".
		_middleLineAnimPlayer.AddAnimationLibrary("", animLib);
		
		GD.Print("Middle line pulse animation created with 3 tracks");
	}
	#endregion
	/// <summary>Sortiert geteilte Läufe absteigend nach einem Zahlenfeld ("at", "score" oder "duo").</summary>
	private sealed class SharedRunComparer : IComparer<Godot.Collections.Dictionary>
	{
		private readonly string _key;
		public SharedRunComparer(string key) { _key = key; }
		/// <summary>
		/// Compares b with a, so larger values come first; for example, scores 500 and 800 are
		/// ordered 800, 500. ReadLong reads the field named by _key from each entry.
		/// </summary>
		public int Compare(Godot.Collections.Dictionary a, Godot.Collections.Dictionary b) => ReadLong(b, _key).CompareTo(ReadLong(a, _key));
	}
}
