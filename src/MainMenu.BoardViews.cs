/*
 * Builds the main menu's board views: the tournament lobby, the rotating tip line, the marathon
 * rival line, and the leaderboard dialog with its entry cards and replay buttons. Server replies
 * arrive as JSON dictionaries in callbacks and are turned into Godot controls, and each rebuild
 * first queues the old children for freeing. The tournament view is driven by Poll and Render, and
 * its closed and busy flags make late replies draw nothing once the lobby is gone. The leaderboard
 * dialog uses one HttpRequest for both list and replay fetches. EntryReplayActions set
 * fetchingReplay and the after-fetch flags before a request, and OnEntriesLoaded reads them to
 * decide whether the reply is a replay to watch, verify or duel against, or a list to draw.
 * Visibility handlers free a dialog or card once it is hidden.
 */
using Godot;
using System;
using System.Text;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

public partial class MainMenu : Control
{
	/// <summary>Turnier-Lobby: zeichnet Teilnehmer, Runden und den eigenen nächsten Schritt aus dem Serverstand.</summary>
	private sealed partial class TournamentBoardView
	{
		/// <summary>
		/// Rebuilds the lobby from one tournament dictionary. An open tournament shows the player
		/// list and, for the host, the start button. Otherwise every round up to the current one is
		/// listed, followed by either the winner or the player's own next step. JSON numbers arrive
		/// as doubles and are cast down. Render is called from Poll's reply and from the start
		/// button's reply.
		/// </summary>
		internal void Render(GodotDictionary tour)
		{
			// Once closed is set, late replies from Poll or the start button draw nothing into a
			// dialog that is hidden or freed.
			if (closed || !GodotObject.IsInstanceValid(dialog))
				return;
			// Each render starts from empty containers; QueueFree removes the old nodes at the end
			// of the frame.
			foreach (Node child in content.GetChildren())
				child.QueueFree();
			foreach (Node child in actionWrap.GetChildren())
				child.QueueFree();

			string status = tour["status"].AsString();
			// The host is recognised by comparing the tournament's host voter with this client's
			// voter string.
			bool isHost = tour["host_voter"].AsString() == myVoter;
			GodotArray players = tour["players"].AsGodotArray();
			GodotArray matches = tour["matches"].AsGodotArray();
			// round is the current round number; rounds 1 through round are drawn further down.
			int round = (int)tour["round"].AsDouble();
			GodotDictionary rules = tour["rules"].AsGodotDictionary();

			if (status == "open")
			{
				Label header = new Label();
				header.Text = string.Format(menu.Tr("Lobby — {0} von {1} Teilnehmern"),
					players.Count, (int)tour["size_cap"].AsDouble());
				header.AddThemeFontSizeOverride("font_size", 15);
				content.AddChild(header);
				foreach (Variant playerVar in players)
				{
					GodotDictionary player = playerVar.AsGodotDictionary();
					bool isMe = player["voter"].AsString() == myVoter;
					Label row = new Label();
					row.Text = string.Format(menu.Tr("{0}  ·  Duo {1} · Best {2:N0} · {3:N0} L"),
						player["name"].AsString(),
						(int)player["duo_avg"].AsDouble(),
						(long)player["best_score"].AsDouble(),
						(long)player["total_lines"].AsDouble());
					row.ClipText = true;
					row.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
					// The own row gets the same gold tint as own matches and own leaderboard rows.
					if (isMe)
						row.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f));
					content.AddChild(row);
				}
				// The rules line replaces the status text only while the lobby is open.
				statusLabel.Text = string.Format(
					menu.Tr("Regeln: {0} min pro Match · Start-Takt {1} · Auslosung zufällig, Freilose füllen auf."),
					RoomVal(rules, "time_limit_min", 5).AsInt32(),
					RoomVal(rules, "start_takt", 1).AsInt32());
				if (isHost)
				{
					Button startButton = new Button { Text = menu.Tr("🎲 Auslosen & starten") };
					startButton.CustomMinimumSize = new Vector2(280f, 44f);
					startButton.ThemeTypeVariation = "PrimaryButton";
					// A draw needs at least two players, so the button stays disabled until a
					// second one joins; the next Render brings the new count.
					startButton.Disabled = players.Count < 2;
					startButton.Pressed += () =>
					{
						// The button is disabled at once so a second press cannot post start while
						// the first is pending; it is enabled again only when the reply fails.
						startButton.Disabled = true;
						menu.TournamentPost(new GodotDictionary { ["action"] = "start", ["code"] = code },
							(ok, d) =>
							{
								if (ok && RoomOk(d))
								{
									// On success the returned tournament is drawn straight away,
									// without waiting for the next Poll.
									Render(d["tournament"].AsGodotDictionary());
									return;
								}
								startButton.Disabled = false;
							});
					};
					actionWrap.AddChild(startButton);
				}
				// An open lobby has no rounds yet, so rendering stops here.
				return;
			}

			// Rounds are drawn in ascending order. Each pass scans all matches and keeps only
			// those of that round, so a match whose round lies outside 1 through round is never
			// shown.
			for (int roundNo = 1; roundNo <= round; roundNo++)
			{
				Label roundLabel = new Label
				{
					Text = roundNo == round && status == "running"
						? string.Format(menu.Tr("Runde {0} — läuft"), roundNo)
						: string.Format(menu.Tr("Runde {0}"), roundNo)
				};
				roundLabel.AddThemeFontSizeOverride("font_size", 15);
				roundLabel.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
				content.AddChild(roundLabel);
				foreach (Variant matchVar in matches)
				{
					GodotDictionary match = matchVar.AsGodotDictionary();
					if ((int)match["round"].AsDouble() != roundNo)
						continue;
					string winner = match["winner"].AsString();
					bool mine = match["p1"].AsString() == myVoter || match["p2"].AsString() == myVoter;
					string p1Name = match["p1_name"].AsString();
					string p2Name = match["p2_name"].AsString();
					long p1Score = (long)match["p1_score"].AsDouble();
					long p2Score = (long)match["p2_score"].AsDouble();
					// The check mark goes to the side whose voter equals winner, and an empty
					// winner marks neither side. Example: winner equal to p2 gives "A  800 : 950
					// B ✓".
					string leftMark = winner != "" && winner == match["p1"].AsString() ? "✓ " : "";
					string rightMark = winner != "" && winner == match["p2"].AsString() ? " ✓" : "";
					Label row = new Label
					{
						Text = $"{leftMark}{p1Name}  {p1Score:N0} : {p2Score:N0}  {p2Name}{rightMark}",
						ClipText = true,
						TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
					};
					if (mine)
						row.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f));
					content.AddChild(row);
				}
			}

			// A finished tournament shows the winner and stops here, with no play button.
			if (status == "done")
			{
				string winnerVoter = tour["winner_voter"].AsString();
				// If the winner is not in the player list, the raw voter string is shown instead
				// of a name.
				string winnerName = winnerVoter;
				foreach (Variant playerVar in players)
				{
					GodotDictionary player = playerVar.AsGodotDictionary();
					if (player["voter"].AsString() == winnerVoter)
					{
						winnerName = player["name"].AsString();
						break;
					}
				}
				statusLabel.Text = winnerVoter == myVoter
					? menu.Tr("🏆 DU bist Turniersieger! Die Linien aller Matches gehen als dein Community-Beitrag ein.")
					: string.Format(menu.Tr("🏆 Turniersieger: {0}"), winnerName);
				// TournamentMemory.Forget runs as soon as the final state is drawn, as in Leave,
				// and the leave button becomes a plain close.
				TournamentMemory.Forget();
				leaveButton.Text = menu.Tr("Schließen");
				return;
			}

			// Finds this player's match in the current round; the first match that names the voter
			// as p1 or p2 is taken.
			GodotDictionary myMatch = null;
			foreach (Variant matchVar in matches)
			{
				GodotDictionary match = matchVar.AsGodotDictionary();
				if ((int)match["round"].AsDouble() == round
					&& (match["p1"].AsString() == myVoter || match["p2"].AsString() == myVoter))
				{
					myMatch = match;
					break;
				}
			}
			// An undecided match offers the play button while this player's state is not yet done.
			// A done state means the final report is in and the opponent is awaited.
			if (myMatch != null && myMatch["winner"].AsString() == "")
			{
				// The player's own state field is picked by side: p1_state when the voter is p1,
				// otherwise p2_state.
				Variant myState = myMatch["p1"].AsString() == myVoter ? myMatch["p1_state"] : myMatch["p2_state"];
				if (myState.AsString() != "done")
				{
					Button playButton = new Button
					{
						Text = string.Format(menu.Tr("▶\uFE0F Dein Match spielen (Runde {0})"), round)
					};
					playButton.CustomMinimumSize = new Vector2(300f, 46f);
					playButton.ThemeTypeVariation = "PrimaryButton";
					// The match seed comes from the server as a number and is handed to
					// StartTournamentMatch as an int, together with the code and rules.
					long seed = (long)myMatch["seed"].AsDouble();
					playButton.Pressed += () =>
					{
						// closed is set before the dialog is freed, so a Poll reply that arrives
						// later returns early in Render instead of touching freed nodes.
						closed = true;
						if (GodotObject.IsInstanceValid(dialog))
						{
							dialog.Hide();
							dialog.QueueFree();
						}
						menu.StartTournamentMatch(code, (int)seed, rules);
					};
					actionWrap.AddChild(playButton);
					statusLabel.Text = menu.Tr("Dein Gegner wartet — gleiche Steine, der Score entscheidet.");
					return;
				}
				statusLabel.Text = menu.Tr("Endmeldung abgegeben — warte auf den Gegner.");
				return;
			}
			// No match in the current round means the player is out. A decided match of their own
			// sets no text, so the label keeps its previous content.
			if (myMatch == null)
				statusLabel.Text = menu.Tr("Du bist nicht mehr im Rennen — zuschauen oder verlassen.");
		}

		/// <summary>Fragt den Turnierstand ab, solange die Lobby offen und sichtbar ist.</summary>
		internal void Poll()
		{
			// Skips while a state request is pending, so polls never overlap, and also skips while
			// the lobby is hidden or closed.
			if (busy || closed || !GodotObject.IsInstanceValid(dialog) || !dialog.Visible)
				return;
			busy = true;
			menu.TournamentPost(new GodotDictionary { ["action"] = "state", ["code"] = code },
				(ok, d) =>
				{
					// busy is cleared on every reply, failed or not, so the next Poll can ask
					// again.
					busy = false;
					if (ok && RoomOk(d))
						Render(d["tournament"].AsGodotDictionary());
				});
		}

		/// <summary>
		/// Sets closed first, then posts leave without waiting; the reply is ignored, so the lobby
		/// closes even when the server cannot be reached.
		/// </summary>
		internal void Leave()
		{
			closed = true;
			menu.TournamentPost(new GodotDictionary { ["action"] = "leave", ["code"] = code },
				(_, _) => { });
			TournamentMemory.Forget();
			// The dialog is hidden and queued for freeing only if it still exists.
			if (GodotObject.IsInstanceValid(dialog))
			{
				dialog.Hide();
				dialog.QueueFree();
			}
		}

		internal void OnDialogVisibilityChanged()
		{
			// Any hide ends the lobby for good, because closed blocks further renders and polls.
			if (!dialog.Visible)
			{
				closed = true;
				dialog.QueueFree();
			}
		}
	}

	/// <summary>Rotierender Tipp unter dem Titel.</summary>
	private sealed class TipRotation
	{
		public MainMenu menu;
		/// <summary>
		/// The tips are shown in turn; Advance steps through them in array order.
		/// </summary>
		public string[] tips;
		public Timer tipTimer;

		internal void OpenHowToPlay()
		{
			menu.ShowHowToPlayDialog(false, null, 5);
		}

		internal void Advance()
		{
			// Steps the shared index and wraps it, e.g. with 4 tips index 3 goes back to 0.
			_tipTickerIndex = (_tipTickerIndex + 1) % tips.Length;
			menu._tipTicker.Text = "💡 " + tips[_tipTickerIndex];
		}

		internal void OnTimeout()
		{
			// Timer ticks while the menu is hidden leave the tip unchanged.
			if (menu.Visible)
				Advance();
		}

		internal void AdvanceNow()
		{
			// A manual step is ignored while the menu is hidden or before the ticker label exists.
			// Otherwise the timer restarts, so the new tip stays up for a full interval.
			if (menu.Visible && menu._tipTicker != null)
			{
				Advance();
				tipTimer.Start();
			}
		}
	}

	/// <summary>Antwort der Marathon-Rangliste: nennt den nächsten Rivalen.</summary>
	private sealed class RivalLookup
	{
		/// <summary>
		/// A one-shot request node, freed as the first step of handling its reply.
		/// </summary>
		public HttpRequest http;
		public string voter;
		public MainMenu menu;

		/// <summary>
		/// Reads the marathon leaderboard reply and writes one line about the nearest rival into
		/// the menu. Any failed, malformed or too short reply leaves the line as it was.
		/// </summary>
		internal void OnRequestCompleted(long result, long code, string[] headers, byte[] body)
		{
			// The node is freed on every reply, so it serves exactly one request.
			http.QueueFree();
			if (result != 0 || code != 200)
				return;
			Variant parsed = Json.ParseString(Encoding.UTF8.GetString(body));
			if (parsed.VariantType != Variant.Type.Dictionary)
				return;
			GodotDictionary data = parsed.AsGodotDictionary();
			if (!data.TryGetValue("entries", out Variant entriesVar))
				return;
			RivalBoard board = default;
			board.entries = entriesVar.AsGodotArray();
			// A single entry has no one to compare against, so at least two entries are needed.
			if (board.entries.Count < 2)
				return;
			int myRank = data.TryGetValue("my_rank", out Variant rankVar) ? (int)rankVar.AsDouble() : 0;
			// A missing my_rank, or a value of 0 or below, means the player is unranked, and no
			// line is shown.
			if (myRank <= 0)
				return;
			// The player's best is the highest score among entries with this voter, or 0 if none
			// of them is in the list.
			long myBest = 0;
			foreach (Variant entryVar in board.entries)
			{
				GodotDictionary entry = entryVar.AsGodotDictionary();
				if (entry["voter"].AsString() == voter)
					myBest = Math.Max(myBest, entry["score"].AsInt64());
			}
			string line;
			// For the leader, the rival is the entry at index 1, the runner-up.
			if (myRank == 1)
			{
				line = string.Format(menu.Tr("🏅 Du führst den Marathon mit {0:N0} an — {1} ist dir mit {2:N0} auf den Fersen."),
					myBest, NameAt(1, ref board), RivalScoreAt(1, ref board));
			}
			else if (myRank >= 2 && myRank - 2 < board.entries.Count)
			{
				// For rank 2 or lower inside the list, index myRank - 2 is the entry one place
				// above. Example: rank 5 gives index 3, shown as the target Platz 4.
				line = string.Format(menu.Tr("🏅 {0} ist im Marathon besser als du — hol dir Platz {1} mit über {2:N0} Punkten!"),
					NameAt(myRank - 2, ref board), myRank - 1, RivalScoreAt(myRank - 2, ref board));
			}
			else
			{
				// For a rank beyond the list, the rival is the last entry. Example: 10 entries and
				// rank 15 give index 9.
				line = string.Format(menu.Tr("🏅 {0} ist im Marathon besser als du — ein Listenplatz braucht über {1:N0} Punkte!"),
					NameAt(board.entries.Count - 1, ref board), RivalScoreAt(board.entries.Count - 1, ref board));
			}
			// The line is made visible only once a text has been built.
			menu._rivalLine.Text = line;
			menu._rivalLine.Visible = true;
		}

		/// <summary>
		/// Returns the entry's name, or the translated fallback when the name is missing, empty or
		/// whitespace.
		/// </summary>
		internal string NameAt(int idx, ref RivalBoard board)
		{
			string name = board.entries[idx].AsGodotDictionary().TryGetValue("name", out Variant nameVar)
				? nameVar.AsString()
				: "";
			if (!string.IsNullOrWhiteSpace(name))
				return name;
			return menu.Tr("Jemand");
		}
	}

	/// <summary>Ranglisten-Dialog: Liste laden, Zellen füllen, Eintragskarte zeigen.</summary>
	private sealed partial class LeaderboardDialogState
	{
		public AcceptDialog dialog;
		public MainMenu menu;
		public VBoxContainer dailyHead;
		/// <summary>
		/// Mode keys in the order of modeSelect's items; the selected index is always clamped into
		/// this array.
		/// </summary>
		public string[] modeKeys;
		public OptionButton modeSelect;
		public GridContainer list;
		public Label statusLabel;
		/// <summary>
		/// One request node serves both list and replay fetches, so the flags below tell
		/// OnEntriesLoaded which kind of reply to expect.
		/// </summary>
		public HttpRequest http;
		public string myVoter;
		/// <summary>
		/// Set while a replay fetch is pending; EntryReplayActions refuse to start a new fetch
		/// while it is set.
		/// </summary>
		public bool fetchingReplay;
		/// <summary>
		/// Decides once the replay arrives whether it is verified instead of watched.
		/// </summary>
		public bool verifyAfterFetch;
		/// <summary>
		/// The verify target: the mode and voter handed to the replay player to report the verdict.
		/// </summary>
		public string pendingVerifyMode;
		public string pendingVerifyVoter;
		public bool duelAfterFetch;
		/// <summary>
		/// Used as the ghost's name once a duel replay arrives.
		/// </summary>
		public string pendingDuelName;

		internal void StartDailyFromBoard()
		{
			// The board frees itself before the daily challenge starts.
			dialog.QueueFree();
			menu.StartDailyChallenge();
		}

		internal void UpdateDailyHead()
		{
			// OptionButton.Selected is -1 when nothing is selected, and the clamp maps that to the
			// first key. The daily header is shown only for the DailyChallenge mode.
			dailyHead.Visible = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)] == "DailyChallenge";
		}

		/// <summary>
		/// Appends one label to the grid, which wraps cells into rows by its column count, so
		/// callers must add cells in column order. minX is the minimum width. clip trims the text
		/// with an ellipsis and lets the cell take spare width, which is used for names.
		/// </summary>
		internal void AddCell(string text, Color? color, int minX, HorizontalAlignment align = HorizontalAlignment.Left, bool clip = false)
		{
			Label cell = new Label { Text = text, HorizontalAlignment = align };
			cell.AddThemeFontSizeOverride("font_size", 14);
			if (color.HasValue)
				cell.AddThemeColorOverride("font_color", color.Value);
			cell.CustomMinimumSize = new Vector2(minX, 0f);
			if (clip)
			{
				cell.ClipText = true;
				cell.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
				cell.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			}
			list.AddChild(cell);
		}

		internal void LoadList()
		{
			// Old rows are queued for freeing before the new list arrives.
			foreach (Node child in list.GetChildren())
				child.QueueFree();
			statusLabel.Text = menu.Tr("Lade Liste...");
			string mode = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)];
			// Cancels any pending list or replay request on the shared node and clears the fetch
			// flags, so the next reply is read as a list rather than as a missing replay.
			http.CancelRequest();
			fetchingReplay = false; verifyAfterFetch = false; duelAfterFetch = false;
			// The voter is sent along with the mode key; the reply's my_rank is read in
			// OnEntriesLoaded.
			http.Request("https://duoblock.example/api/leaderboard.php?action=list&mode=" + mode + "&voter=" + myVoter);
		}

		/// <summary>
		/// Opens a card for one entry, built from the values of its list row. It shows the values
		/// and the check status, plus buttons to watch, verify and duel when the entry has a
		/// replay.
		/// </summary>
		internal void ShowEntryCard(string name, bool assistRun, long score, long entryLines, int durS, long duo,
			int entryRules, string entryVersion, string createdAt, int verifyState, int serverCheck, long replayId,
			string entryVoter, bool isMe)
		{
			EntryCard entry = new EntryCard();
			entry.board = this;
			entry.isMe = isMe;
			entry.entryVoter = entryVoter;
			entry.name = name;
			entry.card = new AcceptDialog();
			entry.card.Title = entry.name;
			entry.card.OkButtonText = menu.Tr("Schließen");
			StyleMenuDialog(entry.card);
			// The card is a child of the menu, not of the list dialog, and is freed by its own
			// hide handler or by RequestReplay.
			menu.AddChild(entry.card);

			VBoxContainer box = new VBoxContainer();
			box.CustomMinimumSize = new Vector2(380f, 0f);
			box.AddThemeConstantOverride("separation", 10);
			entry.card.AddChild(box);

			Label title = new Label
			{
				Text = (entry.isMe ? "⭐ " : "👤 ") + entry.name + (assistRun ? " 🌊" : ""),
				HorizontalAlignment = HorizontalAlignment.Center
			};
			title.AddThemeFontSizeOverride("font_size", 20);
			title.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.42f));
			box.AddChild(title);

			entry.grid = new GridContainer();
			entry.grid.Columns = 2;
			entry.grid.AddThemeConstantOverride("h_separation", 16);
			entry.grid.AddThemeConstantOverride("v_separation", 4);
			CenterContainer gridWrap = new CenterContainer();
			gridWrap.AddChild(entry.grid);
			box.AddChild(gridWrap);

			entry.AddRow(menu.Tr("🏆 Punkte"), $"{score:N0}");
			entry.AddRow(menu.Tr("📏 Linien"), $"{entryLines:N0}");
			// A zero duration leaves the row out; 125 seconds shows as 2:05.
			if (durS > 0)
				entry.AddRow(menu.Tr("⏱\uFE0F Spielzeit"), $"{durS / 60}:{durS % 60:D2}");
			if (duo > 0)
				entry.AddRow(menu.Tr("💠 Duo-Wert des Laufs"), $"{duo}");

			string verifyLabel = menu.Tr("Prüfstatus");
			string verifyText;
			// verifyState 1 or 3 counts as independently checked. serverCheck 1 counts only with
			// verifyState 0, so e.g. state 2 with a server check still shows as open.
			if (verifyState == 1 || verifyState == 3)
				verifyText = menu.Tr("✅ unabhängig nachgeprüft");
			else if (serverCheck == 1 && verifyState == 0)
				verifyText = menu.Tr("☑ Server-geprüft");
			else
				verifyText = menu.Tr("⏳ offen — prüf ihn mit ⚡!");
			entry.AddRow(verifyLabel, verifyText);

			if (!string.IsNullOrEmpty(entryVersion))
				entry.AddRow(menu.Tr("Version"), $"v{entryVersion} · rules {entryRules}");
			// Only the first ten characters of createdAt are shown, and strings shorter than ten
			// are left out.
			if (!string.IsNullOrEmpty(createdAt) && createdAt.Length >= 10)
				entry.AddRow(menu.Tr("📅 Gespielt am"), createdAt.Substring(0, 10));
			if (assistRun)
				entry.AddRow("🌊", menu.Tr("mit Ruhigem Start gespielt"));

			// Without a replay id there is nothing to fetch, so the card gets no buttons.
			if (replayId > 0)
			{
				EntryReplayActions replay = new EntryReplayActions();
				replay.entry = entry;
				HBoxContainer actions = new HBoxContainer();
				actions.AddThemeConstantOverride("separation", 8);
				CenterContainer actionsWrap = new CenterContainer();
				actionsWrap.AddChild(actions);
				box.AddChild(actionsWrap);
				replay.fetchId = replayId;

				Button watchButton = new Button { Text = menu.Tr("▶ Ansehen") };
				watchButton.CustomMinimumSize = new Vector2(110f, 38f);
				watchButton.Pressed += replay.Watch;
				actions.AddChild(watchButton);

				Button verifyButton = new Button { Text = menu.Tr("⚡ Prüfen") };
				verifyButton.CustomMinimumSize = new Vector2(100f, 38f);
				// The mode is captured when the card opens, so a later mode change does not alter
				// where the verdict is reported.
				replay.modeForReport = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)];
				verifyButton.Pressed += replay.Verify;
				actions.AddChild(verifyButton);

				Button duelButton = new Button
				{
					Text = replay.entry.isMe
						? menu.Tr("⚔\uFE0F Nochmal schlagen")
						: menu.Tr("⚔\uFE0F Herausfordern")
				};
				duelButton.TooltipText = menu.Tr("Exakt dieselben Steine — sein Lauf läuft sichtbar als Geist mit. Schlag die Punktzahl!");
				duelButton.CustomMinimumSize = new Vector2(150f, 38f);
				duelButton.ThemeTypeVariation = "PrimaryButton";
				duelButton.Pressed += replay.Duel;
				actions.AddChild(duelButton);
			}

			// Hiding the card frees it through EntryCard.OnVisibilityChanged.
			entry.card.VisibilityChanged += entry.OnVisibilityChanged;
			entry.card.PopupCentered();
		}
	}

	/// <summary>Ranglisten-Dialog: Antworten auswerten, Modus wechseln, schließen.</summary>
	private sealed partial class LeaderboardDialogState
	{
		/// <summary>
		/// Reply of the one request node: a replay fetched for ▶, ⚡ or ⚔ while fetchingReplay is
		/// set and the reply carries "data", otherwise the list of the selected mode.
		/// </summary>
		internal void OnEntriesLoaded(long result, long code, string[] headers, byte[] body)
		{
			// A failure clears all three fetch flags, so the next button press is not blocked.
			if (result != (long)HttpRequest.Result.Success || code != 200)
			{
				statusLabel.Text = menu.Tr("Bestenliste derzeit nicht erreichbar.");
				fetchingReplay = false;
				verifyAfterFetch = false;
				duelAfterFetch = false;
				return;
			}
			// A reply that is not a JSON object ends a replay fetch without setting any status
			// text.
			Variant parsed = Json.ParseString(Encoding.UTF8.GetString(body));
			if (parsed.VariantType != Variant.Type.Dictionary)
			{
				fetchingReplay = false;
				return;
			}
			GodotDictionary dict = parsed.AsGodotDictionary();

			if (fetchingReplay && dict.TryGetValue("data", out Variant data))
			{
				fetchingReplay = false;
				// The replay directory is created before either file is written.
				DirAccess.MakeDirRecursiveAbsolute("user://replays_v2");
				if (duelAfterFetch)
				{
					duelAfterFetch = false;
					// Fixed file name, so each duel download overwrites the previous one. The file
					// is closed before TryBuildDuelCodeFromReplay opens it again by path.
					string duelPath = "user://replays_v2/_lb_duel.duoreplay";
					using (var duelFile = FileAccess.Open(duelPath, FileAccess.ModeFlags.Write))
					{
						if (duelFile == null)
							return;
						// The replay text is stored exactly as received.
						duelFile.StoreString(data.AsString());
					}
					string duelCode = TryBuildDuelCodeFromReplay(duelPath);
					// The ghost is set only once the code builds, so an unusable replay leaves the
					// previous ghost untouched.
					if (duelCode == null)
					{
						statusLabel.Text = menu.Tr("Dieses Replay trägt noch nicht alle Duell-Daten (zu altes Format).");
						return;
					}
					// The ghost gets the same text that was written to the file.
					GameManager.ActiveGhostReplayText = data.AsString();
					GameManager.ActiveGhostName = pendingDuelName;
					// Hiding the board frees it through its visibility handler before the
					// challenge is joined.
					dialog.Hide();
					menu.JoinChallenge(duelCode);
					return;
				}
				// Watch and verify share this fixed file, so each fetch overwrites the previous
				// one.
				string path = "user://replays_v2/_leaderboard.duoreplay";
				using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
				// If the file cannot be opened, nothing is played and the status stays at loading.
				if (file != null)
				{
					file.StoreString(data.AsString());
					// Flushed so the file is complete before the player opens it.
					file.Flush();
					dialog.Hide();
					// Plain playback clears the report target, so only a ⚡ check reports a verdict.
					ReplayPlayerV2.PendingReportMode = verifyAfterFetch ? pendingVerifyMode : "";
					ReplayPlayerV2.PendingReportVoter = verifyAfterFetch ? pendingVerifyVoter : "";
					// Watch and verify differ only in the signal; both pass the same file path.
					menu.EmitSignal(verifyAfterFetch ? MainMenu.SignalName.VerifyReplayRequested : MainMenu.SignalName.PlayReplayRequested, path);
				}
				return;
			}

			if (fetchingReplay) { fetchingReplay = false; verifyAfterFetch = false; duelAfterFetch = false; statusLabel.Text = menu.Tr("Bestenliste derzeit nicht erreichbar."); return; }
			// A reply without an entries array leaves the loading text in place.
			if (!dict.TryGetValue("entries", out Variant entriesVar) || entriesVar.VariantType != Variant.Type.Array)
				return;
			GodotArray entries = entriesVar.AsGodotArray();
			statusLabel.Text = entries.Count == 0
				? menu.Tr("Noch keine Einträge — spiel dich auf Platz 1!")
				: menu.Tr("✅ = unabhängig nachgeprüft · ☑ = Server-geprüft · ⏳ = offen (jedes ⚡ hilft!) · 🌊 = Ruhiger Start");
			// A rank of 0 or below means not ranked; the rank goes above the legend.
			if (dict.TryGetValue("my_rank", out Variant rankVar) && (int)rankVar.AsDouble() > 0)
				statusLabel.Text = string.Format(menu.Tr("Dein Rang: #{0}"), (int)rankVar.AsDouble()) + "\n" + statusLabel.Text;

			// Eight cells per row, as the grid has eight columns: rank, name, score, lines, time,
			// duo, badge and the replay buttons.
			Color head = new Color(0.65f, 0.7f, 0.8f);
			AddCell("", head, 30);
			AddCell(menu.Tr("Name"), head, 140, HorizontalAlignment.Left, true);
			AddCell(menu.Tr("Punkte"), head, 85, HorizontalAlignment.Right);
			AddCell(menu.Tr("Linien"), head, 50, HorizontalAlignment.Right);
			AddCell(menu.Tr("Zeit"), head, 50, HorizontalAlignment.Right);
			AddCell("💠", head, 42, HorizontalAlignment.Right);
			AddCell("", head, 24);
			AddCell("", head, 88);

			// The rank is the position in the reply, so the server's order decides the medals.
			int rank = 0;
			foreach (Variant entryVar in entries)
			{
				rank++;
				GodotDictionary row = entryVar.AsGodotDictionary();
				// JSON numbers arrive as doubles; missing fields become 0 or "".
				string name = row.TryGetValue("name", out Variant n) ? n.AsString() : "?";
				long score = ReadLong(row, "score");
				long duo = ReadLong(row, "duo");
				long replayId = ReadLong(row, "replay_id");
				string entryVoter = row.TryGetValue("voter", out Variant vo) ? vo.AsString() : "";
				int verifyState = ReadInt(row, "vs", 0);
				int serverCheck = ReadInt(row, "sc", 0);
				long entryLines = ReadLong(row, "lines");
				int durS = ReadInt(row, "dur", 0);
				bool assistRun = ReadInt(row, "assist", 0) == 1;
				int entryRules = ReadInt(row, "rules", 0);
				string entryVersion = row.TryGetValue("version", out Variant ver) ? ver.AsString() : "";
				string createdAt = row.TryGetValue("created_at", out Variant ca) ? ca.AsString() : "";
				bool isMe = entryVoter == myVoter;
				// The first three ranks get medals and the rest their number, e.g. "4.".
				string medal = rank == 1 ? "🥇" : rank == 2 ? "🥈" : rank == 3 ? "🥉" : $"{rank}.";
				// Same badge rules as the entry card: vs 1 or 3 is ✅, a server check with vs 0 is ☑.
				string badge = (verifyState == 1 || verifyState == 3) ? "✅" : (serverCheck == 1 && verifyState == 0) ? "☑" : "⏳";
				// null keeps the theme colour for other players' rows.
				Color? rc = isMe ? new Color(1f, 0.9f, 0.5f) : (Color?)null;

				AddCell(medal, rc, 30);
				Button nameButton = new Button
				{
					Text = name + (assistRun ? " 🌊" : ""),
					Flat = true,
					ClipText = true,
					TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
					Alignment = HorizontalAlignment.Left,
					TooltipText = menu.Tr("Spieler-Karte öffnen (ansehen · prüfen · herausfordern)"),
					CustomMinimumSize = new Vector2(140f, 0f),
					SizeFlagsHorizontal = SizeFlags.ExpandFill
				};
				nameButton.AddThemeFontSizeOverride("font_size", 14);
				nameButton.AddThemeColorOverride("font_color", isMe ? new Color(1f, 0.9f, 0.5f) : new Color(0.62f, 0.8f, 1f));
				// The lambda captures this row's locals, so each name button opens the card of its
				// own entry.
				nameButton.Pressed += () => ShowEntryCard(name, assistRun, score, entryLines, durS, duo, entryRules, entryVersion, createdAt, verifyState, serverCheck, replayId, entryVoter, isMe);
				list.AddChild(nameButton);
				AddCell($"{score:N0}", rc, 85, HorizontalAlignment.Right);
				AddCell($"{entryLines:N0}", rc, 50, HorizontalAlignment.Right);
				AddCell(durS > 0 ? $"{durS / 60}:{durS % 60:D2}" : "—", rc, 50, HorizontalAlignment.Right);
				AddCell(duo > 0 ? $"{duo}" : "—", rc, 42, HorizontalAlignment.Right);
				AddCell(badge, rc, 24);
				// Rows without a replay still add the empty box, keeping the grid aligned.
				HBoxContainer actions = new HBoxContainer();
				actions.AddThemeConstantOverride("separation", 4);
				list.AddChild(actions);
				if (replayId > 0)
				{
					// The row's buttons fetch through the same handlers as the entry card.
					EntryReplayActions replay = new EntryReplayActions
					{
						entry = new EntryCard { board = this, isMe = isMe, entryVoter = entryVoter, name = name },
						fetchId = replayId,
						modeForReport = modeKeys[Mathf.Clamp(modeSelect.Selected, 0, modeKeys.Length - 1)]
					};
					// A list row offers watch and verify but no duel; the duel button exists only
					// on the card.
					Button playButton = new Button { Text = "▶", TooltipText = menu.Tr("Beleg-Replay ansehen"), CustomMinimumSize = new Vector2(40f, 30f) };
					playButton.Pressed += replay.Watch;
					actions.AddChild(playButton);
					Button verifyButton = new Button
					{
						Text = "⚡",
						TooltipText = menu.Tr("DuoVerify: Lauf in Sekunden nachsimulieren und prüfen — dein Urteil wird automatisch an die Liste gemeldet (✅)"),
						CustomMinimumSize = new Vector2(40f, 30f)
					};
					verifyButton.Pressed += replay.Verify;
					actions.AddChild(verifyButton);
				}
			}
		}

		/// <summary>
		/// The index argument is not read; both calls take the mode from modeSelect.Selected.
		/// </summary>
		internal void OnModeSelected(long index)
		{
			UpdateDailyHead();
			LoadList();
		}

		/// <summary>
		/// Reply of the contributors request: one row per contributor (rank, name, lines, share of
		/// the 10 000-line goal), the own row tinted.
		/// </summary>
		internal void OnContributorsLoaded(long result, long code, string[] headers, byte[] body)
		{
			// A reply that arrives after the dialog was freed is ignored.
			if (!GodotObject.IsInstanceValid(dialog))
				return;
			if (result != (long)HttpRequest.Result.Success || code != 200)
			{
				statusLabel.Text = menu.Tr("Beitragende derzeit nicht erreichbar.");
				return;
			}
			Variant parsed = Json.ParseString(Encoding.UTF8.GetString(body));
			if (parsed.VariantType != Variant.Type.Dictionary
				|| !parsed.AsGodotDictionary().TryGetValue("contributors", out Variant contributorsVar)
				|| contributorsVar.VariantType != Variant.Type.Array)
			{
				statusLabel.Text = menu.Tr("Beitragende derzeit nicht erreichbar.");
				return;
			}
			GodotArray contributors = contributorsVar.AsGodotArray();
			// A non-empty list leaves the status blank, and a positive my_rank replaces either
			// text.
			statusLabel.Text = contributors.Count == 0 ? menu.Tr("Noch keine Beiträge — jede geklärte Linie zählt!") : "";
			int myRank = ReadInt(parsed.AsGodotDictionary(), "my_rank", 0);
			if (myRank > 0)
				statusLabel.Text = string.Format(menu.Tr("Dein Platz: #{0}"), myRank);
			int rank = 0;
			foreach (Variant contributorVar in contributors)
			{
				rank++;
				GodotDictionary contributor = contributorVar.AsGodotDictionary();
				long lines = ReadLong(contributor, "lines");
				bool isMe = (contributor.TryGetValue("voter", out Variant voterVar) ? voterVar.AsString() : "") == myVoter;
				Color? rc = isMe ? new Color(1f, 0.9f, 0.5f) : (Color?)null;
				// Ranks 1 to 3 get medals as in the list; the name comes from DisplayNameOf.
				AddCell(rank == 1 ? "🥇" : rank == 2 ? "🥈" : rank == 3 ? "🥉" : $"{rank}.", rc, 36);
				AddCell(menu.DisplayNameOf(contributor), rc, 150, HorizontalAlignment.Left, true);
				AddCell($"{lines:N0}", rc, 80, HorizontalAlignment.Right);
				// Share of the goal of 10 000 lines, e.g. 250 lines give 2.5 %.
				AddCell($"{lines * 100.0 / 10000.0:0.#} %", rc, 90, HorizontalAlignment.Right);
			}
		}

		internal void OnDialogVisibilityChanged()
		{
			// Hiding counts as closing: the dialog frees itself and its request node.
			if (!dialog.Visible)
				dialog.QueueFree();
		}
	}

	/// <summary>Eintragskarte eines Ranglisten-Eintrags: Werte-Zeilen und Schließen.</summary>
	private sealed class EntryCard
	{
		/// <summary>
		/// The board whose request node and flags the replay buttons use.
		/// </summary>
		public LeaderboardDialogState board;
		public bool isMe;
		public string entryVoter;
		public string name;
		/// <summary>
		/// Null for the cards made for list rows; only ShowEntryCard creates a dialog.
		/// </summary>
		public AcceptDialog card;
		public GridContainer grid;

		/// <summary>One row of the card's two-column grid: label left, value right.</summary>
		internal void AddRow(string label, string value)
		{
			Label labelCell = new Label { Text = label };
			labelCell.AddThemeFontSizeOverride("font_size", 13);
			labelCell.AddThemeColorOverride("font_color", new Color(0.65f, 0.7f, 0.8f));
			grid.AddChild(labelCell);
			Label valueCell = new Label { Text = value };
			valueCell.AddThemeFontSizeOverride("font_size", 13);
			grid.AddChild(valueCell);
		}

		internal void OnVisibilityChanged()
		{
			// Hiding the card frees it; RequestReplay also frees it directly before a fetch.
			if (!card.Visible)
				card.QueueFree();
		}
	}

	/// <summary>Replay-Knöpfe eines Eintrags: ansehen, prüfen, herausfordern.</summary>
	private sealed class EntryReplayActions
	{
		public EntryCard entry;
		/// <summary>
		/// The replay id to request; modeForReport is the mode key taken when the buttons were
		/// made.
		/// </summary>
		public long fetchId;
		public string modeForReport;

		/// <summary>▶: fetches the replay to play it.</summary>
		internal void Watch()
		{
			LeaderboardDialogState board = entry.board;
			// One fetch at a time, as the board's single request node serves every reply.
			if (board.fetchingReplay)
				return;
			board.fetchingReplay = true;
			// Clearing both flags keeps an earlier verify or duel choice from applying to this
			// playback.
			board.verifyAfterFetch = false;
			board.duelAfterFetch = false;
			RequestReplay();
		}

		/// <summary>⚡: fetches the replay to verify it; the verdict is reported for this entry.</summary>
		internal void Verify()
		{
			LeaderboardDialogState board = entry.board;
			if (board.fetchingReplay)
				return;
			board.fetchingReplay = true;
			board.verifyAfterFetch = true;
			board.duelAfterFetch = false;
			board.pendingVerifyMode = modeForReport;
			// The own entry is reported with an empty voter.
			board.pendingVerifyVoter = entry.isMe ? "" : entry.entryVoter;
			RequestReplay();
		}

		/// <summary>⚔: fetches the replay to play the same pieces against it as a ghost.</summary>
		internal void Duel()
		{
			LeaderboardDialogState board = entry.board;
			if (board.fetchingReplay)
				return;
			board.fetchingReplay = true;
			board.verifyAfterFetch = false;
			board.duelAfterFetch = true;
			// The entry's name becomes the ghost's name once the replay arrives.
			board.pendingDuelName = entry.name;
			RequestReplay();
		}

		private void RequestReplay()
		{
			LeaderboardDialogState board = entry.board;
			board.statusLabel.Text = board.menu.Tr("Lade Replay...");
			// The card closes before the request; the list dialog handles the reply.
			if (entry.card != null && GodotObject.IsInstanceValid(entry.card))
				entry.card.QueueFree();
			// If the request cannot start, all three flags are reset so the buttons work again,
			// while the status still reads loading.
			if (board.http.Request("https://duoblock.example/api/leaderboard.php?action=replay&id=" + fetchId) != Error.Ok) { board.fetchingReplay = false; board.verifyAfterFetch = false; board.duelAfterFetch = false; }
		}
	}
}
