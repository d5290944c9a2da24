/*
 * Builds the main menu's start dialogs in code: the live-match invite, the sprint duration picker,
 * the marathon start-level picker, the daily challenge ready screen and the custom challenge
 * setup, plus a greeting line, alerts and the news headline. Each dialog is added as a child of
 * the menu, styled through StyleMenuDialog, and its widgets keep the player's choices in local
 * variables captured by button lambdas. Pressing a start button passes those choices to start
 * methods, to GameManager or to helper objects, then frees the dialog. Server checks go through
 * the NakamaManager node at /root/Main, with LoadingOverlay shown until the callback arrives. News
 * state lives in _lastNewsMessages, with the newest entry first, and a seen-key is kept in a
 * ConfigFile.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MainMenu : Control
{
	/// <summary>
	/// Shows an accept/decline prompt for a live-match challenge code. Both buttons first ask the
	/// server for the code's current status and act only on the answer, so a stale invite cannot
	/// start a match.
	/// </summary>
	private void ShowInviteDialog(string fromName, string code)
	{
		// Set here and cleared only in the VisibilityChanged handler below, so the flag stays true
		// for as long as this dialog is on screen.
		_inviteDialogOpen = true;
		var dialog = new ConfirmationDialog();
		dialog.Title = Tr("⚔\uFE0F Herausforderung!");
		dialog.OkButtonText = Tr("Annehmen");
		dialog.CancelButtonText = Tr("Ablehnen");
		AddChild(dialog);
		StyleMenuDialog(dialog);

		var lbl = new Label();
		// An empty sender name is replaced with a generic translated placeholder.
		lbl.Text = string.Format(Tr("{0} fordert dich zu einem Live-Match heraus!\nGleiche Steine, gleicher Seed - wer mehr Punkte holt, gewinnt."), fromName == "" ? Tr("Ein Spieler") : fromName);
		lbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		lbl.CustomMinimumSize = new Vector2(420, 0);
		dialog.AddChild(lbl);

		dialog.Confirmed += () =>
		{
			// The root is sent a translation-changed notification before the status request.
			GetTree().Root.PropagateNotification((int)NotificationTranslationChanged);
			LoadingOverlay.ShowSpinner();
			var nakama = GetNodeOrNull<NakamaManager>("/root/Main/NakamaManager");
			nakama?.ChallengeStatus(code, status =>
			{
				LoadingOverlay.Hide();
				// The status string picks the branch. "waiting" or "playing" means taken,
				// "finished" or empty means closed, and "open" is handed to InviteDialogHandler.
				// Any other value falls through to the direct scene-switch path below.
				if (status == "waiting" || status == "playing")
				{
					ShowAlert(TrArgs("Diese Herausforderung wurde bereits angenommen.", ("Diese Einmischung wurde bereits …", "Diese Herausforderung wurde bereits \u2026")));
					return;
				}
				if (status == "finished" || status == "")
				{
					ShowAlert(TrArgs("Diese Herausforderung ist nicht mehr offen.", ("Diese Einmischung ist nicht mehr offen.", "Diese Herausforderung ist nicht mehr offen.")));
					return;
				}
				// Open: join the live match over match.php and wait in its lobby.
				if (status == "open") { new InviteDialogHandler { menu = this, code = code, dialog = dialog }.Accept(); return; }
				// The stone list is read from the current GameManager before the scene change
				// replaces it. Seed and duration are read from the same earlier instance inside
				// the timer.
				var gm = GameManager.Instance;
				if (gm != null)
				{
					// Joins the stone values with commas and no trailing comma; for example, a
					// StoneMap of [3, 1, 4] becomes "3,1,4".
					string stonesStr = "";
					for (int i = 0; i < gm.StoneMap.Count; i++)
						stonesStr += gm.StoneMap[i].ToString() + (i < gm.StoneMap.Count - 1 ? "," : "");
					// The new scene's GameManager does not exist yet at this point, so the match
					// data is applied after a 0.5-second one-shot timer, once GameManager.Instance
					// points at the reloaded instance.
					GetTree().ChangeSceneToFile("res://Scenes/Main.tscn");
					var timer = GetTree().CreateTimer(0.5f);
					timer.Timeout += () =>
					{
						var newGm = GameManager.Instance;
						if (newGm != null)
						{
							newGm.LiveMatchChallengeCode = code;
							newGm.LiveMatchStartTime = Time.GetTicksMsec();
							// The literal 3 and the "Challenge" label are passed as they stand to
							// ApplyMultiplayerData, together with the saved stone string.
							newGm.ApplyMultiplayerData(stonesStr, gm.LiveMatchSeed, "Challenge", 3, gm.LiveMatchChallengeDuration);
						}
					};
				}
			});
		};
		dialog.Canceled += () =>
		{
			GetTree().Root.PropagateNotification((int)NotificationTranslationChanged);
			LoadingOverlay.ShowSpinner();
			var nakama = GetNodeOrNull<NakamaManager>("/root/Main/NakamaManager");
			// On decline, the server is told only while the challenge is still open. A taken, finished or
			// unknown challenge just gets an informational alert.
			nakama?.ChallengeStatus(code, status =>
			{
				LoadingOverlay.Hide();
				if (status == "open")
				{
					ShowAlert(TrArgs("Du hast eine Herausforderung abgelehnt.", ("Du hast eine Einmischung abgelehnt.", "Du hast eine Herausforderung abgelehnt.")));
					nakama?.ChallengeDecline(code);
				}
				else
				{
					ShowAlert(TrArgs("Die Herausforderung wurde bereits beendet.", ("Die Einmischung wurde bereits beendet.", "Die Herausforderung wurde bereits beendet.")));
				}
			});
		};
		// Both buttons hide a ConfirmationDialog, so this is the single place where the open flag
		// is reset and the node is freed, whichever way the dialog closes.
		dialog.VisibilityChanged += () =>
		{
			if (!dialog.Visible)
			{
				_inviteDialogOpen = false;
				dialog.QueueFree();
			}
		};
		dialog.PopupCentered();
	}

	/// <summary>
	/// Offers fixed sprint durations, each on its own button. A press starts the sprint at once and
	/// frees the dialog, with no separate confirm step.
	/// </summary>
	private void ShowSprintConfigDialog()
	{
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Sprint Modus Konfiguration");
		dialog.Size = new Vector2I(400, 460);
		AddChild(dialog);
		StyleMenuDialog(dialog);

		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 20);
		dialog.AddChild(vbox);

		var label = new Label();
		label.Text = Tr("Wähle die Spieldauer:");
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.LabelSettings = new LabelSettings() { FontSize = 18 };
		vbox.AddChild(label);

		var buttonsBox = new VBoxContainer();
		buttonsBox.AddThemeConstantOverride("separation", 10);
		vbox.AddChild(buttonsBox);

		// Durations are given in minutes, and the labels are run through Tr before they are shown.
		var options = new (float mins, string label)[]
		{
			(1f, "🕐 1 Minute (Blitz)"),
			(5f, "🕔 5 Minuten"),
			(10f, "🕙 10 Minuten"),
			(30f, "🕞 30 Minuten"),
			(60f, "🕛 60 Minuten"),
			(120f, "🔥 120 Minuten (Ausdauer!)")
		};
		Button firstBtn = null;

		foreach (var opt in options)
		{
			// Copies taken per iteration so that each button's lambda keeps its own duration.
			float mins = opt.mins;
			string optLabel = opt.label;

			var btn = new Button();
			btn.Text = Tr(optLabel);
			btn.CustomMinimumSize = new Vector2(300, 40);
			// Minutes are turned into seconds for StartSprintWithTimeLimit; for example, the
			// 5-minute button passes 300.
			float secs = mins * 60f;
			btn.Pressed += () =>
			{
				StartSprintWithTimeLimit(secs);
				dialog.QueueFree();
			};
			buttonsBox.AddChild(btn);
			// The first button created takes keyboard focus after the popup, so Enter starts the
			// 1-minute sprint.
			if (firstBtn == null) firstBtn = btn;
		}

		dialog.PopupCentered();
		firstBtn?.GrabFocus();
	}

	/// <summary>
	/// Lets a returning player start a marathon at a higher Takt, up to the highest Takt they have
	/// reached. Players with no recorded progress skip the dialog entirely.
	/// </summary>
	private void ShowMarathonLevelDialog()
	{
		var userStats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
		// Clamped to at least 1: a missing statistics node or a stored value of 0 both give 1.
		int ownMax = Math.Max(1, userStats?.GetStat("max_takt_reached", 1) ?? 1);
		// With a best of 1, only Takt 1 would be selectable anyway, so the game starts straight
		// away with rebalancing on and default layout and weather.
		if (ownMax <= 1)
		{
			// Anfänger starten direkt auf Takt 1.
			GameManager.GlobalRebalanceOnClear = true;
			StartMarathonWithConfig(1, LevelLayoutType.Classic, null, null, WeatherIntensity.Moderate);
			return;
		}

		var dialog = new AcceptDialog();
		dialog.Title = Tr("Marathon");
		dialog.OkButtonText = Tr("Abbrechen");
		AddChild(dialog);
		StyleMenuDialog(dialog);

		var vbox = new VBoxContainer();
		vbox.CustomMinimumSize = new Vector2(470, 0);
		vbox.AddThemeConstantOverride("separation", 14);
		dialog.AddChild(vbox);

		int selectedLevel = 1;
		var selectedLayout = LevelLayoutType.Classic;

		var levelLabel = new Label();
		levelLabel.Text = Tr("Start-Takt (höher = schneller & mehr Punkte):");
		levelLabel.LabelSettings = new LabelSettings { FontSize = 15 };
		vbox.AddChild(levelLabel);

		var levelRow = new HBoxContainer();
		levelRow.AddThemeConstantOverride("separation", 8);
		levelRow.Alignment = BoxContainer.AlignmentMode.Center;
		vbox.AddChild(levelRow);
		var levelGroup = new ButtonGroup();
		// Shows four toggle buttons in one ButtonGroup, so only one can be pressed at a time. Takt
		// 1 starts pressed and matches the initial selectedLevel.
		foreach (int level in new int[] { 1, 5, 10, 15 })
		{
			int captured = level;
			var btn = new Button();
			// A level is locked above the player's best; for example, with ownMax 7 only Takt 1
			// and 5 are enabled, and 10 and 15 get a tooltip naming 7.
			bool unlocked = captured <= ownMax;
			btn.Text = string.Format(Tr("Takt {0}"), level);
			btn.Disabled = !unlocked;
			if (!unlocked)
				btn.TooltipText = string.Format(Tr("Erreiche Takt {0} in einer Partie, um hier zu starten (bisher: Takt {1})."), captured, ownMax);
			btn.ToggleMode = true;
			btn.ButtonGroup = levelGroup;
			btn.CustomMinimumSize = new Vector2(105, 38);
			btn.ButtonPressed = level == 1;
			btn.Pressed += () => selectedLevel = captured;
			levelRow.AddChild(btn);
		}

		TimeOfDay? selectedTime = null;
		WeatherCondition? selectedWeather = null;
		WeatherIntensity selectedIntensity = WeatherIntensity.Moderate;

		var rebalanceCheck = new CheckBox();
		rebalanceCheck.Text = Tr("⚖\uFE0F Abbauen rebalanciert die Mittellinie (belohnend)");
		rebalanceCheck.TooltipText = Tr("An: abgebaute Linien holen die Mittellinie zurück.\nAus = harte Regeln für Profis: nur Verteilen rebalanciert.");
		rebalanceCheck.ButtonPressed = true;
		var rebalanceCenter = new CenterContainer();
		rebalanceCenter.AddChild(rebalanceCheck);
		vbox.AddChild(rebalanceCenter);

		// Layout, time, weather and intensity have no controls in this dialog, so they stay at
		// Classic, null, null and Moderate when passed on.
		var go = new Button();
		go.Text = Tr("Los!");
		go.ThemeTypeVariation = "PrimaryButton";
		go.CustomMinimumSize = new Vector2(220, 46);
		var goCenter = new CenterContainer();
		goCenter.AddChild(go);
		vbox.AddChild(goCenter);
		go.Pressed += () =>
		{
			// The rebalance rule is a static GameManager setting, so it is written just before the
			// start call.
			GameManager.GlobalRebalanceOnClear = rebalanceCheck.ButtonPressed;
			StartMarathonWithConfig(selectedLevel, selectedLayout, selectedTime, selectedWeather, selectedIntensity);
			dialog.QueueFree();
		};

		dialog.PopupCentered();
		go.GrabFocus();
	}

	/// <summary>
	/// Combines a greeting for the local hour with an emoji for the current weather.
	/// </summary>
	private string BuildGreeting(string displayName)
	{
		var hour = DateTime.Now.Hour;
		// Hour bands are 0–4 night, 5–10 morning, 11–17 day and 18–23 evening; for example, 11:00
		// already counts as "Schönen Tag".
		string timeGreet = hour < 5 ? Tr("Gute Nacht, {0}!")
			: hour < 11 ? Tr("Guten Morgen, {0}!")
			: hour < 18 ? Tr("Schönen Tag, {0}!")
			: Tr("Guten Abend, {0}!");
		string greeting = string.Format(timeGreet, displayName);
		var weather = GetNodeOrNull<WeatherManager>("/root/Main/WeatherManager");
		string wxIcon = "";
		if (weather != null)
		{
			wxIcon = weather.CurrentWeather.Condition switch
			{
				WeatherCondition.Clear => "☀\uFE0F",
				WeatherCondition.Clouds => "⛅",
				WeatherCondition.Rain => "🌧\uFE0F",
				WeatherCondition.Drizzle => "🌦\uFE0F",
				WeatherCondition.Thunderstorm => "⛈\uFE0F",
				WeatherCondition.Snow => "❄\uFE0F",
				WeatherCondition.Mist or WeatherCondition.Fog or WeatherCondition.Haze => "🌫\uFE0F",
				_ => ""
			};
		}
		// Trim drops the trailing space when there is no weather node or the condition has no
		// icon.
		return (greeting + " " + wxIcon).Trim();
	}

	/// <summary>
	/// Counts down to the next UTC midnight by server time, which is when the daily challenge
	/// resets.
	/// </summary>
	private static string DailyTimeLeftText()
	{
		var utcNow = ServerTime.UtcNow;
		// At 21:35 UTC the remainder is 2 h 25 min, shown as "2h 25m". The hours are truncated to
		// a whole number and the minutes padded to two digits.
		var rem = utcNow.Date.AddDays(1) - utcNow;
		return string.Format(Localization.T("⏳ Noch {0}h {1:D2}m spielbar"), (int)rem.TotalHours, rem.Minutes);
	}

	// --- DAILY CHALLENGE ---
	private void StartDailyChallenge()
	{
		// If today's attempts are used up, only an info dialog is shown and nothing else in this
		// method runs.
		int remaining = DailyAttempts.GetRemainingToday();
		if (remaining <= 0)
		{
			var limitDialog = new AcceptDialog();
			limitDialog.Title = Tr("Daily Challenge");
			limitDialog.DialogText = string.Format(Tr("Alle {0} Versuche für heute verbraucht.\nMorgen wartet ein neues Tagesziel!"), 3) + "\n" + DailyTimeLeftText();
			AddChild(limitDialog);
			StyleMenuDialog(limitDialog);
			limitDialog.PopupCentered();
			return;
		}

		var utcToday = ServerTime.UtcToday;
		// The seed is the UTC date packed as a decimal year-month-day number, for example
		// year*10000 + 307 on the 7th of March. Every player therefore gets the same objective on
		// the same UTC day.
		var objective = DailyObjective.CreateForSeed(utcToday.Year * 10000 + utcToday.Month * 100 + utcToday.Day);
		string goal = "🌟 " + objective.GetTitle();

		var readyDialog = new AcceptDialog();
		readyDialog.Title = Tr("Daily Challenge");
		readyDialog.OkButtonText = Tr("Abbrechen");
		AddChild(readyDialog);
		StyleMenuDialog(readyDialog);

		var vbox = new VBoxContainer();
		vbox.CustomMinimumSize = new Vector2(440, 0);
		vbox.AddThemeConstantOverride("separation", 12);
		readyDialog.AddChild(vbox);

		var goalKicker = new Label();
		goalKicker.Text = Tr("HEUTIGES TAGESZIEL");
		goalKicker.HorizontalAlignment = HorizontalAlignment.Center;
		goalKicker.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.68f, 0.8f) };
		vbox.AddChild(goalKicker);

		var goalLabel = new Label();
		goalLabel.Text = goal;
		goalLabel.HorizontalAlignment = HorizontalAlignment.Center;
		goalLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		goalLabel.CustomMinimumSize = new Vector2(420, 0);
		goalLabel.LabelSettings = new LabelSettings { FontSize = 18, FontColor = new Color(1f, 0.84f, 0.42f) };
		vbox.AddChild(goalLabel);

		var explain = new Label();
		explain.Text = Tr("Weltweit spielen heute ALLE mit denselben Steinen und demselben Ziel.\nDein bester Lauf zählt für die Bestenliste — und jede Linie fürs Community-Ziel.");
		explain.HorizontalAlignment = HorizontalAlignment.Center;
		explain.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		explain.CustomMinimumSize = new Vector2(420, 0);
		explain.LabelSettings = new LabelSettings { FontSize = 13, FontColor = new Color(0.85f, 0.89f, 0.97f) };
		vbox.AddChild(explain);

		var info = new Label();
		info.Text = string.Format(Tr("Noch {0} von {1} Versuchen übrig · {2}"), remaining, 3, DailyTimeLeftText());
		info.HorizontalAlignment = HorizontalAlignment.Center;
		info.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.68f, 0.8f) };
		vbox.AddChild(info);

		var quota = new Label();
		quota.Text = DailyQuotaText();
		quota.HorizontalAlignment = HorizontalAlignment.Center;
		quota.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.95f, 0.62f) };
		vbox.AddChild(quota);

		var topBox = new VBoxContainer();
		topBox.AddThemeConstantOverride("separation", 2);
		vbox.AddChild(topBox);

		// Rebuilds the top-three block from the daily leaderboard the NakamaManager already holds.
		// It is called once below and makes no request of its own.
		void RenderTop()
		{
			foreach (var child in topBox.GetChildren())
				child.QueueFree();

			var nakama = GetNodeOrNull<NakamaManager>("/root/Main/NakamaManager");
			var auth = GetNodeOrNull<AccountManager>("/root/Main/AccountManager");
			// The Nakama session user id is preferred. Without a session, the account user id
			// is used if it holds a token; otherwise the id is empty.
			string myId = nakama?.session != null ? nakama.session.user_id : (auth?.SessionToken != null ? auth.UserId : "");
			// The player's rank is searched in the full list, not just the top three, so the star
			// in AddLeaderboardRows appears only when that rank is 0 to 2.
			int myIndex = -1;
			if (nakama != null)
			{
				for (int i = 0; i < nakama.DailyLeaderboardPlayers.Count; i++)
				{
					if (nakama.DailyLeaderboardPlayers[i].ownerId == myId)
					{
						myIndex = i;
						break;
					}
				}
			}

			var top = new List<LeaderboardEntry>();
			if (nakama != null && nakama.DailyLeaderboardPlayers.Count > 0)
			{
				// At most three entries are taken; with fewer players the list is shorter, and an
				// empty list adds no rows.
				for (int i = 0; i < Math.Min(3, nakama.DailyLeaderboardPlayers.Count); i++)
					top.Add(nakama.DailyLeaderboardPlayers[i]);
			}
			// The rows are added through a deferred call and not directly; AddLeaderboardRows
			// checks that the box still exists when it runs.
			Callable.From(() => AddLeaderboardRows(topBox, top, myIndex)).CallDeferred();
		}

		RenderTop();

		// Only the quota label is refreshed from the stats callback, and only on success. A failed
		// fetch leaves the text computed when the dialog opened.
		CommunityGoalManager.Instance?.FetchDailyStats((success, todayChallenges, totalContributors, goalTop) =>
		{
			if (!success)
				return;

			quota.Text = DailyQuotaText();
		});

		var go = new Button();
		go.Text = Tr("Bereit — los!");
		go.ThemeTypeVariation = "PrimaryButton";
		go.CustomMinimumSize = new Vector2(240, 48);
		var centerBtn = new CenterContainer();
		centerBtn.AddChild(go);
		vbox.AddChild(centerBtn);

		go.Pressed += () =>
		{
			GetTree().Root.PropagateNotification((int)NotificationTranslationChanged);
			// Attempts are checked again on press, because the count can change while the ready
			// dialog stays open.
			if (DailyAttempts.GetRemainingToday() <= 0)
			{
				var d = new AcceptDialog();
				d.Title = Tr("Daily Challenge");
				d.DialogText = string.Format(Tr("Alle {0} Versuche für heute verbraucht."), DailyAttempts.MaxPerDay);
				AddChild(d);
				StyleMenuDialog(d);
				d.PopupCentered();
				return;
			}
			// The dialog is shrunk to 180 pixels high while the overlay loads, and the board and
			// score of the current GameManager are reset before the attempt.
			readyDialog.Size = new Vector2I(readyDialog.Size.X, 180);
			LoadingOverlay.Show(Tr("Lade Daily Challenge von Server..."));

			var gm = GameManager.Instance;
			if (gm != null)
			{
				gm.ClearBoard();
				gm.UpdateScore(0);
			}
			var nakamaDaily = GetNodeOrNull<NakamaManager>("/root/Main/NakamaManager");
			// Requests the status (today's board, refreshed in the background), then uses up the
			// attempt and starts the run.
			nakamaDaily?.RequestDailyStatus();
			new DailyReadyDialog { menu = this, readyDialog = readyDialog, quota = quota, topBox = topBox }.StartAttempt();
		};

		// Frees the ready dialog whenever it is hidden, which covers the cancel-labelled OK button
		// as well as closing.
		readyDialog.VisibilityChanged += () =>
		{
			if (!readyDialog.Visible)
				readyDialog.QueueFree();
		};
		readyDialog.PopupCentered();
		go.GrabFocus();
	}

	/// <summary>
	/// Collects a custom challenge setup (start level, background mood, rebalance rule and seed),
	/// seeds the random generator and hands the choices to ChallengeDialog. It also offers a route
	/// into redeeming a duel code instead.
	/// </summary>
	private void ShowChallengeConfigDialog()
	{
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Herausforderung - Eigenes Spiel");
		dialog.Size = new Vector2I(560, 660);
		dialog.OkButtonText = Tr("Abbrechen");
		AddChild(dialog);
		StyleMenuDialog(dialog);

		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 10);
		dialog.AddChild(vbox);

		// These locals are captured and changed by the button lambdas below. The local function at
		// the end reads them at call time, so it sees the latest choices.
		int selectedLevel = 1;
		var selectedLayout = LevelLayoutType.Classic;
		TimeOfDay? selectedTime = null;
		WeatherCondition? selectedWeather = null;
		WeatherIntensity selectedIntensity = WeatherIntensity.Moderate;

		void AddSection(string title)
		{
			var label = new Label();
			label.Text = Tr(title);
			label.HorizontalAlignment = HorizontalAlignment.Center;
			label.LabelSettings = new LabelSettings { FontSize = 15 };
			vbox.AddChild(label);
		}

		// --- Start-Takt ---
		AddSection("Start-Takt:");
		var goalRow = new HBoxContainer();
		goalRow.AddThemeConstantOverride("separation", 8);
		goalRow.Alignment = BoxContainer.AlignmentMode.Center;
		vbox.AddChild(goalRow);
		var goalGroup = new ButtonGroup();
		// Four level buttons share one ButtonGroup, and Level 1 starts pressed to match
		// selectedLevel.
		foreach (int g in new int[] { 1, 5, 10, 15 })
		{
			int captured = g;
			var gb = new Button();
			gb.Text = string.Format(Tr("Level {0}"), g);
			gb.ToggleMode = true;
			gb.ButtonGroup = goalGroup;
			gb.CustomMinimumSize = new Vector2(105, 36);
			gb.ButtonPressed = (g == 1);
			gb.Pressed += () => selectedLevel = captured;
			goalRow.AddChild(gb);
		}

		// --- Stimmung ---
		AddSection("Hintergrund-Stimmung:");
		var moodGrid = new GridContainer();
		moodGrid.Columns = 6;
		moodGrid.AddThemeConstantOverride("h_separation", 6);
		vbox.AddChild(moodGrid);
		var moodGroup = new ButtonGroup();
		// Each mood sets time, weather and intensity together. The "Auto" entry leaves time and
		// weather null so that no fixed mood is forced.
		var moods = new (string label, TimeOfDay? time, WeatherCondition? w, WeatherIntensity intensity)[]
		{
			("🌍 Auto", null, null, WeatherIntensity.Moderate),
			("☀\uFE0F Tag", TimeOfDay.Day, WeatherCondition.Clear, WeatherIntensity.Moderate),
			("🌇 Abend", TimeOfDay.Evening, WeatherCondition.Clear, WeatherIntensity.Moderate),
			("🌙 Nacht", TimeOfDay.Night, WeatherCondition.Clear, WeatherIntensity.Moderate),
			("❄\uFE0F Schnee", TimeOfDay.Day, WeatherCondition.Snow, WeatherIntensity.Heavy),
			("⛈\uFE0F Sturm", TimeOfDay.Night, WeatherCondition.Thunderstorm, WeatherIntensity.Heavy)
		};
		foreach (var (moodLabel, moodTime, moodWeather, moodIntensity) in moods)
		{
			var capturedTime = moodTime;
			var capturedWeather = moodWeather;
			var capturedIntensity = moodIntensity;
			var b = new Button();
			b.Text = Tr(moodLabel);
			b.ToggleMode = true;
			b.ButtonGroup = moodGroup;
			b.CustomMinimumSize = new Vector2(82, 36);
			// Only the entry with both values null, "Auto", starts pressed, which matches the
			// initial null selections.
			b.ButtonPressed = (moodTime == null && moodWeather == null);
			b.Pressed += () =>
			{
				selectedTime = capturedTime;
				selectedWeather = capturedWeather;
				selectedIntensity = capturedIntensity;
			};
			moodGrid.AddChild(b);
		}

		// --- Rebalance toggle ---
		AddSection("Spielregeln:");
		var ruleRow = new HBoxContainer();
		ruleRow.AddThemeConstantOverride("separation", 14);
		ruleRow.Alignment = BoxContainer.AlignmentMode.Center;
		vbox.AddChild(ruleRow);
		var rebalanceCheck = new CheckBox();
		rebalanceCheck.Text = Tr("⚖\uFE0F Abbauen rebalanciert");
		rebalanceCheck.TooltipText = Tr("Abgebaute Linien holen die Mittellinie zurück (belohnend).\nAus = harte Turnier-Regeln: nur Verteilen rebalanciert.");
		rebalanceCheck.ButtonPressed = true;
		ruleRow.AddChild(rebalanceCheck);

		// --- Seed ---
		AddSection("Seed (gleicher Seed = gleiches Spiel — fordere Freunde heraus!):");
		var seedRow = new HBoxContainer();
		seedRow.AddThemeConstantOverride("separation", 8);
		vbox.AddChild(seedRow);
		var seedEdit = new LineEdit();
		// The default seed is a random number from 0 to 999999, and the dice button draws a new
		// one the same way.
		seedEdit.Text = (GD.Randi() % 1000000).ToString();
		seedEdit.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		seedEdit.PlaceholderText = Tr("Zahl oder Wort eingeben");
		seedRow.AddChild(seedEdit);
		var btnRandSeed = new Button();
		btnRandSeed.Text = Tr("🎲 Neu");
		btnRandSeed.CustomMinimumSize = new Vector2(70, 0);
		btnRandSeed.Pressed += () => seedEdit.Text = (GD.Randi() % 1000000).ToString();
		seedRow.AddChild(btnRandSeed);

		var startBtn = new Button();
		startBtn.Text = Tr("▶\uFE0F Herausforderung starten");
		startBtn.CustomMinimumSize = new Vector2(240, 44);
		var centerBtn = new CenterContainer();
		centerBtn.AddChild(startBtn);
		vbox.AddChild(centerBtn);

		// Duell: einen Code einlösen, den ein Freund geteilt hat.
		var redeemBtn = new Button();
		redeemBtn.Text = Tr("⚔\uFE0F Duell-Code einlösen (von einem Freund)");
		redeemBtn.CustomMinimumSize = new Vector2(240, 36);
		var centerRedeem = new CenterContainer();
		centerRedeem.AddChild(redeemBtn);
		vbox.AddChild(centerRedeem);
		redeemBtn.Pressed += () =>
		{
			dialog.QueueFree();
			ShowDuelRedeemDialog();
		};

		startBtn.Pressed += () =>
		{
			GameManager.GlobalRebalanceOnClear = rebalanceCheck.ButtonPressed;
			string seedStr = seedEdit.Text.Trim();
			// Numerischer Seed direkt; Text wird zu einem stabilen Zahl-Seed
			// gehasht → teilbare Spiele.
			int seedNum = int.TryParse(seedStr, out int parsed) ? parsed : GetStableHashCode(seedStr);
			// The generator is seeded before the dialog is freed and the setup runs, so every
			// random draw after this follows the chosen seed.
			GD.Seed((ulong)seedNum);

			// QueueFree only deletes the dialog at the end of the frame, so the widgets passed to
			// ChallengeDialog just below are still valid.
			dialog.QueueFree();

			ShowLiveMatchSetupDialog();
		};

		dialog.PopupCentered();
		startBtn.GrabFocus();

		// Sets the run up from the choices above and starts it, as ChallengeDialog.Start does. It
		// runs in the same frame as the start button, before the freed dialog's fields go away.
		void ShowLiveMatchSetupDialog()
		{
			new ChallengeDialog
			{
				menu = this,
				dialog = dialog,
				seedEdit = seedEdit,
				rebalanceCheck = rebalanceCheck,
				selectedLevel = selectedLevel,
				selectedLayout = selectedLayout,
				selectedTime = selectedTime,
				selectedWeather = selectedWeather,
				selectedIntensity = selectedIntensity
			}.Start();
		}
	}

	// The duel-code prompt of the challenge dialog: the same one as "Herausforderung annehmen".
	private void ShowDuelRedeemDialog() => JoinChallenge();

	// A word seed turns into the same number on every device, as ParseSeed hashes it.
	private static int GetStableHashCode(string text) => ParseSeed(text);

	/// <summary>
	/// Adds today's best runs to box: rank, name and score per row, the player's own row (myIndex
	/// in the full daily list) starred.
	/// </summary>
	private void AddLeaderboardRows(VBoxContainer box, List<LeaderboardEntry> top, int myIndex)
	{
		// Nothing is drawn if the box was freed before this deferred call ran, or if nobody has a
		// score today.
		if (!GodotObject.IsInstanceValid(box) || top.Count == 0)
			return;
		var title = new Label { Text = Tr("🏆 Heute vorn"), HorizontalAlignment = HorizontalAlignment.Center };
		title.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(1f, 0.84f, 0.42f) };
		box.AddChild(title);
		var grid = new GridContainer { Columns = 3 };
		grid.AddThemeConstantOverride("h_separation", 12);
		grid.AddThemeConstantOverride("v_separation", 2);
		var center = new CenterContainer();
		center.AddChild(grid);
		box.AddChild(center);
		for (int i = 0; i < top.Count; i++)
		{
			var entry = top[i];
			// A blank display name falls back to the username, then to an empty string; a name
			// that is still empty after trimming is shown as "Anonym".
			string name = string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.Username ?? "" : entry.DisplayName;
			// The medal is chosen by index 0 or 1, and every later index gets bronze; callers pass
			// at most three rows.
			AddGridLabel(grid, i == 0 ? "🥇" : i == 1 ? "🥈" : "🥉", 30);
			// The star marks the row whose index equals myIndex, so -1 never marks a row.
			AddGridLabel(grid, (i == myIndex ? "⭐ " : "") + (name.Trim().Length > 0 ? name.Trim() : Tr("Anonym")), 150, HorizontalAlignment.Left, true);
			// The preformatted score is used when the entry has one.
			AddGridLabel(grid, string.IsNullOrEmpty(entry.FormattedScore) ? $"{entry.Score:N0} P." : entry.FormattedScore, 80, HorizontalAlignment.Right);
		}
	}

	/// <summary>A short message in a dialog that frees itself when closed.</summary>
	private void ShowAlert(string text)
	{
		var alert = new AcceptDialog();
		alert.Title = Tr("Hinweis");
		alert.OkButtonText = Tr("OK");
		AddChild(alert);
		StyleMenuDialog(alert);
		alert.AddChild(MakeWrapLabel(text, 380f, 14, new Color(0.88f, 0.92f, 1f)));
		alert.VisibilityChanged += () => { if (!alert.Visible) alert.QueueFree(); };
		alert.PopupCentered();
	}

	// Translates key and fills its {0} and {1} with the two texts of args.
	private string TrArgs(string key, (string, string) args) => string.Format(Tr(key), args.Item1, args.Item2);

	// =========================================================================
	// 📢 NEWS
	// =========================================================================

	private static string NewsKey(Godot.Collections.Dictionary msg)
	{
		// Identifies a news message by its date and title joined with "|". A message missing both
		// fields yields just "|".
		var date = msg.TryGetValue("date", out var d) ? d.AsString() : "";
		var title = msg.TryGetValue("title", out var t) ? t.AsString() : "";
		return date + "|" + title;
	}

	/// <summary>
	/// If the file does not exist or fails to load, the ConfigFile stays empty and the default
	/// empty string is returned.
	/// </summary>
	private string LoadSeenNewsKey()
	{
		var cfg = new ConfigFile();
		// Loads the existing file first, so that saving keeps any other sections it holds.
		cfg.Load(NewsSeenPath);
		return cfg.GetValue("news", "seen", "").AsString();
	}

	/// <summary>
	/// Only the key of the first message in _lastNewsMessages is stored. Seen means the newest item
	/// was seen, not each item separately.
	/// </summary>
	private void MarkNewsSeen()
	{
		if (_lastNewsMessages.Count == 0) return;
		var cfg = new ConfigFile();
		// Saving after the load keeps any other keys already in the file.
		cfg.Load(NewsSeenPath);
		cfg.SetValue("news", "seen", NewsKey(_lastNewsMessages[0]));
		cfg.Save(NewsSeenPath);
	}

	/// <summary>
	/// The file is read on every call. After MarkNewsSeen, the next call drops the dot and switches
	/// to the blue color.
	/// </summary>
	private void UpdateNewsHeadline()
	{
		if (_newsHeadlineButton == null) return;
		if (_lastNewsMessages.Count == 0)
		{
			_newsHeadlineButton.Text = Tr("📢 Neuigkeiten");
			return;
		}
		var latest = _lastNewsMessages[0];
		string title = latest.TryGetValue("title", out var t) ? t.AsString() : "";
		// A message counts as new when its date-and-title key differs from the stored key, so a
		// changed title on the same date also shows as new.
		bool isNew = NewsKey(latest) != LoadSeenNewsKey();
		_newsHeadlineButton.Text = (isNew ? "● " : "") + "📢 " + title;
		_newsHeadlineButton.AddThemeColorOverride("font_color", isNew ? new Godot.Color(1f, 0.84f, 0.42f) : new Godot.Color(0.65f, 0.78f, 1f));
	}
}
