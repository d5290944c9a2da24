/*
 * Holds the state objects behind the main menu's community vote, how-to, online duel and
 * leaderboard dialogs; each keeps references to its widgets and the owning menu, and its methods
 * serve as signal handlers. A vote button posts a JSON vote through the shared HttpRequest, and
 * the completion handler saves that vote only once the server answers with a candidate list, then
 * redraws the list. The duel dialog loads open duels through CommunityGoalManager, filters them by
 * creator name, and turns a chosen code or a typed code into a confirmation dialog. Only after
 * that confirmation are the static GameManager challenge settings written and StartGame emitted.
 * Most dialogs free themselves as soon as they are hidden.
 */
using Godot;
using System;
using System.Text;
using System.Text.RegularExpressions;

public partial class MainMenu : Control
{
	/// <summary>
	/// Zustand des Abstimmungsdialogs für das Gemeinschaftsziel.
	/// </summary>
	private sealed partial class VoteDialogState
	{
		/// <summary>
		/// Handles the answer to a vote POST; the server is expected to reply with a dictionary
		/// holding a "candidates" array, which is drawn again so the new counts appear.
		/// </summary>
		internal void OnVoteRequestCompleted(long result, long code, string[] headers, byte[] body)
		{
			// Cleared before any check so that a failed or malformed answer still lets the player
			// vote again.
			busy = false;
			if (result != (long)HttpRequest.Result.Success || code != 200)
			{
				statusLabel.Text = menu.Tr("Abstimmung derzeit nicht erreichbar.");
				pendingVote = null;
				return;
			}
			var parsed = Json.ParseString(Encoding.UTF8.GetString(body));
			if (parsed.VariantType != Variant.Type.Dictionary)
			{
				pendingVote = null;
				return;
			}
			// A reply without a candidates array counts as failed, so the pending vote is dropped
			// and never saved locally.
			if (!parsed.AsGodotDictionary().TryGetValue("candidates", out Variant candidates) || candidates.VariantType != Variant.Type.Array)
			{
				pendingVote = null;
				return;
			}
			// pendingVote is set only by SendVote, so a null here means the request was not a
			// vote, and any old status text is cleared.
			if (pendingVote != null)
			{
				mgr.SaveVote(pendingVote);
				pendingVote = null;
				statusLabel.Text = menu.Tr("Danke für deine Stimme! 🗳\uFE0F");
			}
			else
			{
				statusLabel.Text = "";
			}
			RenderCandidates(candidates.AsGodotArray());
		}

		/// <summary>
		/// The typed text is not used here; RenderCandidates reads the filter box itself, and
		/// nothing is drawn until a first candidate list has arrived.
		/// </summary>
		internal void OnFilterChanged(string text)
		{
			if (lastCandidates != null)
			{
				RenderCandidates(lastCandidates);
			}
		}

		/// <summary>
		/// Frees the dialog whenever it is hidden, so every close path disposes of it.
		/// </summary>
		internal void OnVisibilityChanged()
		{
			if (!dialog.Visible)
			{
				dialog.QueueFree();
			}
		}
	}

	/// <summary>
	/// Stimmabgabe für einen einzelnen Kandidaten.
	/// </summary>
	private sealed class VoteButtonState
	{
		public string candidateId;
		public VoteDialogState vote;

		/// <summary>
		/// Ignores clicks while another vote is in flight and for candidates without an id, so at
		/// most one request runs through the shared HttpRequest.
		/// </summary>
		internal void SendVote()
		{
			if (vote.busy || string.IsNullOrEmpty(candidateId))
			{
				return;
			}
			vote.busy = true;
			// Remembered so OnVoteRequestCompleted can save the choice once the server has
			// accepted it.
			vote.pendingVote = candidateId;
			vote.statusLabel.Text = vote.menu.Tr("Sende...");
			var payload = new Godot.Collections.Dictionary
			{
				["action"] = "vote",
				["app_key"] = "YOUR_APP_KEY",
				["round"] = "vote_round_1",
				["candidate"] = candidateId,
				["voter"] = vote.mgr.VoterId
			};
			// The reply arrives in VoteDialogState.OnVoteRequestCompleted, which clears busy
			// again.
			vote.http.Request("https://votes.duoblock.example/api/goal_votes.php", new string[] { "Content-Type: application/json" }, HttpClient.Method.Post, Json.Stringify(payload));
		}
	}

	/// <summary>
	/// Zustand des mehrseitigen Anleitungsdialogs.
	/// </summary>
	private sealed class HowToDialogState
	{
		public RichTextLabel pageLabel;
		public string[] pages;
		/// <summary>
		/// Zero-based index into pages; the buttons keep it in 0..pages.Length-1, and pages must
		/// not be empty.
		/// </summary>
		public int currentPage;
		public Label pageInfo;
		public Button prevButton;
		public Button nextButton;
		public bool tutorialChosen;
		public AcceptDialog dialog;
		public bool confirmed;
		public bool firstRun;
		public MainMenu menu;
		public CheckBox dontShow;
		public Action onClosed;

		/// <summary>
		/// Shows the current page and a one-based counter; with three pages and currentPage 0 it
		/// shows "1 / 3" and disables only the back button.
		/// </summary>
		internal void UpdatePage()
		{
			pageLabel.Text = pages[currentPage];
			pageInfo.Text = $"{currentPage + 1} / {pages.Length}";
			prevButton.Disabled = currentPage == 0;
			nextButton.Disabled = currentPage == pages.Length - 1;
		}

		internal void PrevPage()
		{
			if (currentPage > 0)
			{
				currentPage--;
				UpdatePage();
			}
		}

		internal void NextPage()
		{
			if (currentPage < pages.Length - 1)
			{
				currentPage++;
				UpdatePage();
			}
		}

		/// <summary>
		/// Hiding the dialog triggers OnVisibilityChanged, which then requests the tutorial instead
		/// of calling onClosed.
		/// </summary>
		internal void ChooseTutorial()
		{
			tutorialChosen = true;
			dialog.Hide();
		}

		internal void Confirm()
		{
			confirmed = true;
		}

		/// <summary>
		/// Runs the close logic once, when the dialog turns invisible, whichever way it was closed.
		/// </summary>
		internal void OnVisibilityChanged()
		{
			if (dialog.Visible)
			{
				return;
			}
			if (firstRun)
			{
				bool seen;
				// Closing without confirming or choosing the tutorial still marks the guide as
				// seen; otherwise the "don't show" box decides, counting as checked when there is
				// none.
				if (!(tutorialChosen | confirmed))
				{
					seen = true;
				}
				else
				{
					seen = dontShow == null || dontShow.ButtonPressed;
				}
				menu.SetHowToSeen(seen);
			}
			// The tutorial request and onClosed exclude each other, so a caller's close callback
			// does not run when the tutorial is chosen.
			if (tutorialChosen)
			{
				menu.EmitSignal(SignalName.TutorialRequested);
			}
			else
			{
				onClosed?.Invoke();
			}
			dialog.QueueFree();
		}
	}

	/// <summary>
	/// Zustand des Online-Duell-Dialogs (Brett offener Duelle, eigene Duelle, Code-Eingabe).
	/// </summary>
	private sealed class DuelDialogState
	{
		public VBoxContainer boardList;
		public LineEdit boardFilter;
		public Godot.Collections.Array openDuels;
		public string myVoterForBoard;
		public MainMenu menu;
		public Action<string> joinByCode;
		public Label boardStatus;
		public LineEdit input;
		public Button startButton;
		public Label duelsLabel;
		public Label hint;
		public AcceptDialog dialog;

		/// <summary>
		/// Clears the rows and redraws every open duel whose creator name contains the filter text,
		/// ignoring case.
		/// </summary>
		internal void RebuildBoard()
		{
			foreach (Node child in boardList.GetChildren())
			{
				child.QueueFree();
			}
			string filter = boardFilter.Text.Trim().ToLowerInvariant();
			int shown = 0;
			foreach (Variant entry in openDuels)
			{
				var duel = entry.AsGodotDictionary();
				// Each field falls back to a default when missing; numbers are read as doubles and
				// truncated, so a score of 12345.0 becomes 12345 and a missing start_takt counts
				// as 1.
				string creatorName = duel.TryGetValue("creator_name", out Variant nameValue) ? nameValue.AsString() : "?";
				if (filter.Length > 0 && !creatorName.ToLowerInvariant().Contains(filter))
				{
					continue;
				}
				string creatorVoter = duel.TryGetValue("creator_voter", out Variant voterValue) ? voterValue.AsString() : "";
				long creatorScore = duel.TryGetValue("creator_score", out Variant scoreValue) ? (long)scoreValue.AsDouble() : 0L;
				int stake = duel.TryGetValue("stake", out Variant stakeValue) ? (int)stakeValue.AsDouble() : 0;
				int duoAvg = duel.TryGetValue("duo_avg", out Variant avgValue) ? (int)avgValue.AsDouble() : 0;
				int startTakt = duel.TryGetValue("start_takt", out Variant taktValue) ? (int)taktValue.AsDouble() : 1;
				string code = duel.TryGetValue("code", out Variant codeValue) ? codeValue.AsString() : "";
				// The player's own duels are highlighted and get a disabled join button.
				bool mine = creatorVoter == myVoterForBoard;

				var row = new HBoxContainer();
				row.AddThemeConstantOverride("separation", 8);
				boardList.AddChild(row);

				// Average and start takt are appended only when meaningful, e.g. duoAvg 0 or
				// startTakt 1 adds nothing.
				string text = string.Concat($"{creatorName} — {creatorScore:N0} P. · ⚔\uFE0F{stake}", duoAvg > 0 ? $" · 💠{duoAvg}" : "", startTakt > 1 ? $" · 🥁{startTakt}" : "", mine ? menu.Tr(" (deins)") : "");
				var label = MakeWrapLabel(text, 300f, 13, mine ? new Color(1f, 0.9f, 0.5f, 1f) : (Color?)null);
				label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				row.AddChild(label);

				var joinButton = new Button();
				joinButton.Text = menu.Tr("⚔\uFE0F Antreten");
				joinButton.CustomMinimumSize = new Vector2(100f, 30f);
				joinButton.Disabled = mine;
				string joinCode = code;
				// Captures this row's code so each button joins its own duel.
				joinButton.Pressed += () => joinByCode?.Invoke(joinCode);
				row.AddChild(joinButton);
				shown++;
			}
			// Separates an empty board from a filter that matched nothing; the text is cleared
			// when at least one row is shown.
			boardStatus.Text = openDuels.Count == 0
				? menu.Tr("Keine offenen Duelle — erstelle nach einer Partie das erste! (🌐 Online-Duell)")
				: shown == 0
					? menu.Tr("Kein Treffer für diese Suche.")
					: "";
		}

		internal void LoadBoard()
		{
			boardStatus.Text = menu.Tr("Lade offene Duelle...");
			CommunityGoalManager.Instance?.FetchOpenDuels(OnBoardLoaded);
		}

		/// <summary>
		/// A failed load keeps the previous openDuels list, so the board is not redrawn.
		/// </summary>
		internal void OnBoardLoaded(bool ok, Godot.Collections.Array duels)
		{
			if (!ok || duels == null)
			{
				boardStatus.Text = menu.Tr("Brett derzeit nicht erreichbar.");
				return;
			}
			openDuels = duels;
			RebuildBoard();
		}

		internal void OnFilterChanged(string text)
		{
			RebuildBoard();
		}

		/// <summary>
		/// Writes the code in its DUEL- form and fires the start button's Pressed signal, so
		/// joining from the board runs the same handlers as pressing start by hand.
		/// </summary>
		internal void JoinByCode(string duelCode)
		{
			input.Text = "DUEL-" + duelCode;
			startButton.EmitSignal(BaseButton.SignalName.Pressed);
		}

		/// <summary>
		/// Builds one text line per duel of the player; any HTTP, status or format failure just
		/// empties the label.
		/// </summary>
		internal void OnMyDuelsLoaded(long result, long code, string[] headers, byte[] body)
		{
			if (result != (long)HttpRequest.Result.Success || code != 200)
			{
				duelsLabel.Text = "";
				return;
			}
			var parsed = Json.ParseString(Encoding.UTF8.GetString(body));
			if (parsed.VariantType != Variant.Type.Dictionary || !parsed.AsGodotDictionary().TryGetValue("duels", out Variant duelsValue) || duelsValue.VariantType != Variant.Type.Array)
			{
				duelsLabel.Text = "";
				return;
			}
			var duels = duelsValue.AsGodotArray();
			if (duels.Count == 0)
			{
				duelsLabel.Text = menu.Tr("Noch keine Online-Duelle — erstelle eins nach einer Partie!");
				return;
			}
			var sb = new StringBuilder(menu.Tr("Deine Online-Duelle:"));
			foreach (Variant entry in duels)
			{
				var duel = entry.AsGodotDictionary();
				// am_creator decides which side is the player: winner 1 is the creator, winner 2
				// the opponent and 0 a draw, so amCreator false with winner 2 counts as won.
				bool amCreator = duel.TryGetValue("am_creator", out Variant creatorValue) && (int)creatorValue.AsDouble() == 1;
				int status = duel.TryGetValue("status", out Variant statusValue) ? (int)statusValue.AsDouble() : 0;
				int winner = duel.TryGetValue("winner", out Variant winnerValue) ? (int)winnerValue.AsDouble() : 0;
				int stake = duel.TryGetValue("stake", out Variant stakeValue) ? (int)stakeValue.AsDouble() : 0;
				int premiumPaid = duel.TryGetValue("premium_paid", out Variant premiumValue) ? (int)premiumValue.AsDouble() : 0;
				string duelCode = duel.TryGetValue("code", out Variant codeValue) ? codeValue.AsString() : "";
				string opponentName = duel.TryGetValue("opponent_name", out Variant opponentValue) ? opponentValue.AsString() : "";
				string creatorName = duel.TryGetValue("creator_name", out Variant creatorNameValue) ? creatorNameValue.AsString() : "";
				sb.Append('\n');
				if (status == 0)
				{
					sb.Append(string.Format(menu.Tr("⏳ DUEL-{0} · Einsatz {1} · wartet auf Gegner"), duelCode, stake));
				}
				else
				{
					bool won = (amCreator && winner == 1) || (!amCreator && winner == 2);
					string other = amCreator ? opponentName : creatorName;
					if (winner == 0)
					{
						sb.Append(string.Format(menu.Tr("🤝 Unentschieden gegen {0}"), other));
					}
					else if (won)
					{
						// The bonus line shows the stake only when premium_paid is 1; otherwise
						// the bonus is shown as forfeited.
						sb.Append(string.Format(menu.Tr("🏆 Gewonnen gegen {0}{1}"), other, premiumPaid == 1 ? string.Format(menu.Tr(" · 🏅 +{0} Prämie"), stake) : menu.Tr(" · Prämie verfallen")));
					}
					else
					{
						sb.Append(string.Format(menu.Tr("❌ Verloren gegen {0}"), other));
					}
				}
			}
			duelsLabel.Text = sb.ToString();
		}

		/// <summary>
		/// Accepts two inputs: a six-character server code with or without the DUEL- prefix, or a
		/// text code of the form DUO1:seed:layout:target with an optional fifth start-takt part.
		/// </summary>
		internal void OnStartPressed()
		{
			string text = input.Text.Trim();
			// Upper-casing first lets "duel-ab3xy9" become "AB3XY9", which matches the allowed
			// letters and the digits 2 to 9.
			string upper = text.ToUpperInvariant().Replace("DUEL-", "");
			if (upper.Length == 6 && Regex.IsMatch(upper, "^[A-Z2-9]{6}$"))
			{
				hint.Text = menu.Tr("Hole Duell-Daten...");
				CommunityGoalManager.Instance?.FetchDuel(upper, (bool ok, Godot.Collections.Dictionary d) =>
				{
					if (!ok || d == null)
					{
						hint.Text = menu.Tr("Duell nicht gefunden — schon entschieden, abgelaufen oder Tippfehler?");
						return;
					}
					int dSeed = d.TryGetValue("seed", out Variant seedValue) ? (int)seedValue.AsDouble() : 0;
					// Server values are clamped before use: layout to 0..10 and start takt to
					// 1..20, so a takt of 25 becomes 20.
					int dLayout = Mathf.Clamp(d.TryGetValue("layout", out Variant layoutValue) ? (int)layoutValue.AsDouble() : 0, 0, 10);
					int dTakt = Mathf.Clamp(d.TryGetValue("stl", out Variant taktValue) ? (int)taktValue.AsDouble() : 1, 1, 20);
					int dTarget = d.TryGetValue("creator_score", out Variant targetValue) ? (int)targetValue.AsDouble() : 0;
					int dStake = d.TryGetValue("stake", out Variant stakeValue) ? (int)stakeValue.AsDouble() : 0;
					string dCreator = d.TryGetValue("creator_name", out Variant creatorValue) ? creatorValue.AsString() : "?";
					long dGhostReplayId = d.TryGetValue("creator_replay_id", out Variant replayValue) ? (long)replayValue.AsDouble() : 0L;
					string info = string.Format(menu.Tr("Gegner: {0}\nZiel: {1:N0} Punkte schlagen\nEinsatz: {2} Linien (Prämien-Deckung: {3} Linien)\nStart-Takt: {4}"), dCreator, dTarget, dStake, dStake * 2, dTakt);
					// The challenge settings below are written only when the player confirms in
					// the ready dialog, not when the duel data arrives.
					menu.ShowDuelReadyDialog(info, () =>
					{
						GameManager.GlobalChallengeSeed = dSeed;
						GameManager.GlobalLevelLayout = (LevelLayoutType)dLayout;
						GameManager.GlobalChallengeStartTakt = dTakt;
						GameManager.GlobalChallengeTargetScore = dTarget;
						GameManager.ActiveOnlineDuelCode = upper;
						GameManager.ActiveOnlineDuelStake = dStake;
						GameManager.ActiveLiveMatchCode = "";
						GameManager.LiveOpponentName = "";
						GameManager.ActiveGhostReplayText = "";
						GameManager.ActiveGhostName = "";
						// The ghost fields are reset first and then handed to FetchGhostReplay
						// with the creator's replay id and name.
						menu.FetchGhostReplay(dGhostReplayId, dCreator);
						GameManager.GlobalChallengeRotation = true;
						GameManager.GlobalChallengeSeparateQueues = false;
						GameManager.GlobalChallengeSpecialForms = false;
						GameManager.GlobalRebalanceOnClear = true;
						GD.Print($"🌐 Online-Duell angenommen: {upper}, Einsatz {dStake}");
						menu.EmitSignal(SignalName.StartGame, 3);
						// The duel dialog may already be gone by the time the player confirms, so
						// it is freed only if still valid.
						if (IsInstanceValid(dialog))
						{
							dialog.QueueFree();
						}
					});
				});
				return;
			}
			string[] parts = text.Split(':');
			// A text code needs the DUO1 tag and integer seed, layout and target; e.g.
			// "DUO1:42:3:15000:5" gives seed 42, layout 3, target 15000 and start takt 5.
			if ((parts.Length != 4 && parts.Length != 5) || parts[0] != "DUO1" || !int.TryParse(parts[1], out int seed) || !int.TryParse(parts[2], out int layout) || !int.TryParse(parts[3], out int target))
			{
				hint.Text = menu.Tr("Das ist kein gültiger Duell-Code (Format: DUO1:... oder DUEL-...).");
				return;
			}
			// Stays 0 when the fifth part is missing or not a number, while the details text shows
			// 1 in that case.
			int startTakt = 0;
			if (parts.Length == 5 && int.TryParse(parts[4], out int parsedTakt))
			{
				startTakt = Mathf.Clamp(parsedTakt, 1, 20);
			}
			string details = string.Format(menu.Tr("Ziel: {0:N0} Punkte schlagen\nStart-Takt: {1}\nGleiche Steine, gleiches Layout — faire Bedingungen."), target, startTakt > 0 ? startTakt : 1);
			menu.ShowDuelReadyDialog(details, () =>
			{
				GameManager.GlobalChallengeSeed = seed;
				// Unlike the server path, this path does not set the online duel code, stake or
				// ghost fields.
				GameManager.GlobalLevelLayout = (LevelLayoutType)Mathf.Clamp(layout, 0, 10);
				GameManager.GlobalChallengeTargetScore = target;
				GameManager.GlobalChallengeStartTakt = startTakt;
				GameManager.ActiveLiveMatchCode = "";
				GameManager.LiveOpponentName = "";
				GameManager.GlobalChallengeRotation = true;
				GameManager.GlobalChallengeSeparateQueues = false;
				GameManager.GlobalChallengeSpecialForms = false;
				GameManager.GlobalRebalanceOnClear = true;
				GD.Print($"⚔\uFE0F Duell angenommen: Seed {seed}, Ziel {target:N0} Punkte");
				menu.EmitSignal(SignalName.StartGame, 3);
				if (IsInstanceValid(dialog))
				{
					dialog.QueueFree();
				}
			});
		}

		internal void OnVisibilityChanged()
		{
			if (!dialog.Visible)
			{
				dialog.QueueFree();
			}
		}
	}

	/// <summary>
	/// Zustand der Bestenliste mit Filter, Sortierung und Duell-Anbindung.
	/// </summary>
	private sealed partial class CommunityReplaysDialogState
	{
		/// <summary>
		/// Container the leaderboard rows are drawn into.
		/// </summary>
		public VBoxContainer list;
		public LineEdit filterInput;
		/// <summary>
		/// Leaderboard rows as dictionaries, kept together with the filter box and sort selector.
		/// </summary>
		public System.Collections.Generic.List<Godot.Collections.Dictionary> entries;
		public OptionButton sortSelect;
		public Label statusLabel;
		public MainMenu menu;
		/// <summary>
		/// Set while a leaderboard request is running.
		/// </summary>
		public bool fetching;
		/// <summary>
		/// Set together with duelGhostName when a duel should follow the running fetch.
		/// </summary>
		public bool duelAfterFetch;
		public HttpRequest http;
		public string duelGhostName;
		public AcceptDialog dialog;
	}

	/// <summary>
	/// Zustand des Abstimmungsdialogs: Felder und Kandidatenliste.
	/// </summary>
	private sealed partial class VoteDialogState
	{
		public MainMenu menu;
		public CommunityGoalManager mgr;
		public AcceptDialog dialog;
		public HttpRequest http;
		public Label statusLabel;
		public VBoxContainer listBox;
		public LineEdit filterInput;
		/// <summary>One request at a time: set while a vote is in flight.</summary>
		public bool busy;
		/// <summary>Candidate id of the vote in flight, saved once the server answers.</summary>
		public string pendingVote;
		/// <summary>
		/// Last candidate list drawn, kept so a filter change can redraw without a new request.
		/// </summary>
		public Godot.Collections.Array lastCandidates;

		/// <summary>
		/// Draws the candidates ({id, icon, name, votes}) whose name holds the filter text, each
		/// with its own vote button.
		/// </summary>
		internal void RenderCandidates(Godot.Collections.Array candidates)
		{
			// Stored before filtering, so later filter changes start again from the full list.
			lastCandidates = candidates;
			foreach (Node child in listBox.GetChildren())
			{
				child.QueueFree();
			}
			string filter = filterInput.Text.Trim().ToLowerInvariant();
			int shown = 0;
			foreach (Variant entry in candidates)
			{
				var candidate = entry.AsGodotDictionary();
				string name = candidate.TryGetValue("name", out Variant nameValue) ? nameValue.AsString() : "";
				if (filter.Length > 0 && !name.ToLowerInvariant().Contains(filter))
				{
					continue;
				}
				string icon = candidate.TryGetValue("icon", out Variant iconValue) ? iconValue.AsString() : "";
				var row = new HBoxContainer();
				row.AddThemeConstantOverride("separation", 8);
				listBox.AddChild(row);
				var label = MakeWrapLabel($"{icon} {name}".Trim(), 320f, 14);
				label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				row.AddChild(label);
				row.AddChild(MakeWrapLabel(string.Format(menu.Tr("{0} Stimmen"), ReadInt(candidate, "votes", 0)), 80f, 12, new Color(0.7f, 0.76f, 0.86f, 1f)));
				var voteButton = new Button();
				voteButton.Text = menu.Tr("🗳\uFE0F Abstimmen");
				voteButton.CustomMinimumSize = new Vector2(120f, 32f);
				// Each button gets its own VoteButtonState with the candidate id and a link back
				// to this dialog; a missing id yields an empty string, which SendVote ignores.
				voteButton.Pressed += new VoteButtonState { candidateId = candidate.TryGetValue("id", out Variant idValue) ? idValue.AsString() : "", vote = this }.SendVote;
				row.AddChild(voteButton);
				shown++;
			}
			// The no-match text is set only when candidates exist but the filter hides them all;
			// an empty list leaves the status label as it was.
			if (shown == 0 && candidates.Count > 0)
			{
				statusLabel.Text = menu.Tr("Kein Treffer für diese Suche.");
			}
		}
	}
}
