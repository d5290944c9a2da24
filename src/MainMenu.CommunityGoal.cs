using System;
using Godot;
using Godot.Collections;

/// <summary>
/// Main Menu Script
/// Beautiful, intuitive main menu for progression system
/// </summary>
public partial class MainMenu : Control
{
	private Button _dailyButton;
	private Godot.Button _voteButton;
	private Godot.ProgressBar _communityProgressBar;
	private Godot.Label _communityProgressLabel;
	private Godot.Label _communityContributionLabel;
	private Godot.Label _communityStatusLabel;

	private Godot.Label _communityLiveDot; // phosphore puls while collector reachable
	private Godot.PanelContainer _dailyStamp; // "done today" stamp on the daily card
	private Godot.VBoxContainer _cornerStack;
	private int _dailyStatsWinners;
	private Godot.Collections.Array _dailyTopToday;
	private ulong _lastDailyStatsFetchMs;
	private static Godot.Theme _menuDialogTheme;

	// How-to-play flag - stored under user:// so it survives project edits
	private const string HowToFlagPath = "user://howto_seen.cfg";

	// a progress bar whose
	// inside IS the text - max readability, and the bar reads as a progress bar.
	// Nearly free overlay (mouse_filter IGNORE).
	private static Label PutTextInBar(ProgressBar bar, int fontSize = 12)
	{
		var l = new Label();
		l.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		l.HorizontalAlignment = HorizontalAlignment.Center;
		l.VerticalAlignment = VerticalAlignment.Center;
		l.LabelSettings = new LabelSettings
		{
			FontSize = fontSize,
			FontColor = new Color(0.97f, 0.98f, 1f, 1f),
			OutlineSize = 4,
			OutlineColor = new Color(0.04f, 0.06f, 0.1f, 0.9f)
		};
		// Ignore lets clicks pass through the overlay to the bar, which is why it costs almost
		// nothing.
		l.MouseFilter = Control.MouseFilterEnum.Ignore;
		bar.AddChild(l);
		return l;
	}

	private static Label MakeWrapLabel(string text, float width, int fontSize = 0, Color? color = null)
	{
		var l = new Label();
		l.Text = text;
		l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		l.CustomMinimumSize = new Vector2(width, 0);
		// With neither argument set, the label keeps the theme font. A color without a size falls
		// back to 16.
		if (fontSize > 0 || color != null)
		{
			var settings = new LabelSettings
			{
				FontSize = fontSize > 0 ? fontSize : 16
			};
			if (color != null)
				settings.FontColor = color.Value;
			l.LabelSettings = settings;
		}
		return l;
	}

	// TOP-LEFT corner,
	// one compact card with stacked sections (own progress · one UNIFORM bar ·
	// contribution · tasteful vote button). The right column no longer holds
	// the community block. Pure overlay - no layout shift anywhere.
	private void CreateCommunityGoalWidget()
	{
		var goalManager = CommunityGoalManager.Instance;
		// With no goal manager, no corner stack is built, so _cornerStack stays null and the news
		// card is skipped too.
		if (goalManager == null) return;

		// Anchor over the top-left corner - a proper column, not a card covering
		// the background art.
		_cornerStack = new VBoxContainer { Name = "CornerStack" };
		_cornerStack.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
		_cornerStack.Position = new Vector2(12, 12);
		_cornerStack.AddThemeConstantOverride("separation", 8);
		AddChild(_cornerStack);

		var widget = new PanelContainer { Name = "CommunityGoalWidget" };
		widget.AddThemeStyleboxOverride("panel", CreateCornerCardStyle());
		widget.CustomMinimumSize = new Vector2(280, 0);
		_cornerStack.AddChild(widget);

		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 5);
		widget.AddChild(vbox);

		// Header: title + live pulse dot
		var header = new HBoxContainer();
		vbox.AddChild(header);
		var titleLabel = new Label();
		titleLabel.Text = Tr("🌍 Community-Ziel");
		titleLabel.LabelSettings = new LabelSettings { FontSize = 14, FontColor = new Color(0.65f, 0.78f, 1f, 1f) };
		titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		header.AddChild(titleLabel);
		_communityLiveDot = new Label();
		_communityLiveDot.AddThemeFontSizeOverride("font_size", 11);
		header.AddChild(_communityLiveDot);

		// Goal description (what the community is working towards)
		var descriptionLabel = new Label();
		descriptionLabel.Text = Tr("Level-Layout-Paket freischalten");
		descriptionLabel.LabelSettings = new LabelSettings
		{
			FontSize = 13,
			FontColor = new Color(0.92f, 0.95f, 1f, 1f)
		};
		descriptionLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		vbox.AddChild(descriptionLabel);

		// Progress bar - the SAME shape whatever the mode (progress, won, offline,
		// db-only): text inside, a straight line around it, no blocks, no parcours.
		// (The old integer-layout strip only suited local-unlock goals; a continuous
		// progress bar is the one control that fits every state.)
		_communityProgressBar = new ProgressBar();
		_communityProgressBar.MinValue = 0;
		// The 0–10000 range allows two-decimal percent precision: 4567 reads as 45.67 %.
		_communityProgressBar.MaxValue = 10000;
		_communityProgressBar.ShowPercentage = false;
		_communityProgressBar.CustomMinimumSize = new Vector2(0, 20);
		vbox.AddChild(_communityProgressBar);
		// The label is a child of the bar, so it is freed together with the bar.
		_communityProgressLabel = PutTextInBar(_communityProgressBar, 12);

		_communityContributionLabel = new Label
		{
			LabelSettings = new LabelSettings
			{
				FontSize = 12,
				FontColor = new Color(0.8f, 0.85f, 0.95f, 1f)
			}
		};
		vbox.AddChild(_communityContributionLabel);

		_communityStatusLabel = new Label
		{
			LabelSettings = new LabelSettings
			{
				FontSize = 12,
				FontColor = new Color(0.6f, 0.65f, 0.75f, 1f)
			}
		};
		vbox.AddChild(_communityStatusLabel);

		// Voting
		var votarea = new HBoxContainer();
		votarea.AddThemeConstantOverride("separation", 6);
		vbox.AddChild(votarea);

		_voteButton = new Button();
		_voteButton.Text = Tr("🗳\uFE0F Ziel wählen");
		_voteButton.CustomMinimumSize = new Vector2(0, 30);
		_voteButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_voteButton.Pressed += ShowVotingDialog;
		votarea.AddChild(_voteButton);

		var contributorsBtn = new Button();
		contributorsBtn.Text = Tr("🏅 Beitragende");
		contributorsBtn.CustomMinimumSize = new Vector2(0, 30);
		contributorsBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		contributorsBtn.Pressed += ShowContributorsDialog;
		votarea.AddChild(contributorsBtn);

		// Live update when goal state changes
		goalManager.ProgressChanged += UpdateCommunityGoalWidget;

		// Initial update
		UpdateCommunityGoalWidget();

		// "Aktuelles" card stacks below the Community-Ziel card.
		CreateNewsWidget();
	}

	/// <summary>
	/// Parse a free-text seed into an int, voiceover-friendly and
	/// deterministic. Empty -> random seed. Digits within int range -> that
	/// number. Anything else (words) -> a stable djb2-style hash so
	/// "kitten" always maps to the same layout.
	/// </summary>
	private static int ParseSeed(string text)
	{
		// Null input is treated as empty, and surrounding whitespace is dropped, so " 42 " parses
		// as 42 and a blank field gives a random seed.
		text = text?.Trim() ?? "";
		if (text.Length == 0)
		{
			// Random - non-negative int.
			return (int)(GD.Randi() % int.MaxValue);
		}
		// Numeric text wins over hashing, so "-5" and "007" become -5 and 7, not hashes. Text out
		// of int range falls through to the hash.
		if (int.TryParse(text, out int numeric))
		{
			return numeric;
		}
		// djb2-style hash over the UTF-16 chars of the text.
		int hash = 23;
		foreach (char c in text)
		{
			// Unchecked wraparound is intended; the result can be negative and depends on case, so
			// "Kitten" and "kitten" give different seeds. For "a": 23*31 + 97 = 810.
			hash = unchecked((hash * 31) + c);
		}
		return hash;
	}

	private void StartMarathonWithConfig(int startLevel, LevelLayoutType layout, TimeOfDay? ambienteTime, WeatherCondition? ambienteWeather, WeatherIntensity ambienteIntensity)
	{
		GD.Print($"Starting Marathon mode at level {startLevel} with layout {layout}, ambiente {(ambienteTime?.ToString() ?? "Auto")}/{(ambienteWeather?.ToString() ?? "Auto")}");

		// Set config
		GameManager.GlobalStartLevel = startLevel;
		GameManager.GlobalLevelLayout = layout;
		// A null time or weather means automatic, as the log line above shows with "Auto".
		ThemeManager.SetAmbienteOverride(ambienteTime, ambienteWeather, ambienteIntensity);

		// Start game with mode = Marathon (0)
		EmitSignal(SignalName.StartGame, 0);
	}

	private void StartSprintWithTimeLimit(float timeLimit)
	{
		GD.Print($"Starting Sprint mode with {timeLimit / 60f:F1} minute time limit");

		// Set sprint time limit
		GameManager.SprintGlobalTimeLimit = timeLimit;

		// Start game with mode = Sprint (1)
		EmitSignal(SignalName.StartGame, 1);
	}

	/// <summary>
	/// Connect to ProfileManager and BackendManager signals
	/// </summary>
	private void ConnectToLoginSignals()
	{
		// The absolute paths require the scene tree to have a node /root/Main. If a manager is
		// absent, its events are silently not wired.
		var profileManager = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");
		if (profileManager != null)
		{
			// Both managers raise logout, and OnUserLoggedOut is shared, so one logout can refresh
			// the welcome text twice.
			profileManager.UserLoggedIn += OnUserLoggedIn;
			profileManager.UserLoggedOut += OnUserLoggedOut;
		}

		var backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
		if (backendManager != null)
		{
			backendManager.UserLoggedIn += OnBackendUserLoggedIn;
			backendManager.UserLoggedOut += OnUserLoggedOut;
			backendManager.ConnectionStatusChanged += OnBackendConnectionStatusChanged;
		}
	}

	private void OnUserLoggedIn(string userId, string displayName)
	{
		UpdateWelcomeMessage();
	}

	private void OnBackendUserLoggedIn(string username)
	{
		UpdateWelcomeMessage();
	}

	private void OnUserLoggedOut()
	{
		UpdateWelcomeMessage();
	}

	private void OnBackendConnectionStatusChanged(bool connected)
	{
		UpdateWelcomeMessage();
	}

	private void UpdateDailyButtonText()
	{
		if (_dailyButton == null) return;

		// Reset happens at UTC midnight from server time, not local time. At 21:30 UTC the button
		// shows "2h 30m".
		var now = ServerTime.UtcNow;
		var tomorrow = now.Date.AddDays(1);
		var timeUntilReset = tomorrow - now;

		int used = DailyAttempts.GetUsedToday();
		// The attempt cap lives here, so the status text and the disabled state both depend on
		// this one value.
		int maxAttempts = 3;
		var won = DailyAttempts.WonToday();
		bool exhausted = used >= maxAttempts;

		string status;
		// A win without exhausted attempts shows the same remaining-attempts text as a non-win.
		// Only the exhausted wording differs.
		if (won)
			status = exhausted ? string.Format(Tr("neu in {0}h {1:D2}m"), (int)timeUntilReset.TotalHours, timeUntilReset.Minutes) : string.Format(Tr("{0}/{1} Versuche übrig · {2}h {3:D2}m"), maxAttempts - used, maxAttempts, (int)timeUntilReset.TotalHours, timeUntilReset.Minutes);
		else
			status = exhausted ? string.Format(Tr("Versuche verbraucht · neu in {0}h {1:D2}m"), (int)timeUntilReset.TotalHours, timeUntilReset.Minutes) : string.Format(Tr("{0}/{1} Versuche übrig · {2}h {3:D2}m"), maxAttempts - used, maxAttempts, (int)timeUntilReset.TotalHours, timeUntilReset.Minutes);

		SetTwoLineText(_dailyButton, Tr("Daily Challenge") + "\n" + status);

		// Collector-fed quota ("wie viele haben es heute geschafft") + disable the
		// button once today's attempts are spent.
		_dailyButton.Disabled = exhausted;
		_dailyButton.TooltipText = DailyQuotaText();
		// The stamp is attached to _dailyButton, so the null check above also guards it.
		UpdateDailyStamp(won);
	}

	// "Erledigt"-Stempel am Daily-Kärtchen: wer das
	// Tagesrätsel schon gelöst hat, sieht es im Hauptmenü. Ein Panel-Sibling im
	// Button (wie die Live-Punkte der Community-/News-Karten) statt Theme-Overrides.
	private void UpdateDailyStamp(bool won)
	{
		if (!won)
		{
			// IsInstanceValid catches a stamp that was freed along with a rebuilt button while the
			// field still holds the reference.
			if (_dailyStamp != null && GodotObject.IsInstanceValid(_dailyStamp))
				_dailyStamp.Visible = false;
			return;
		}
		if (_dailyStamp == null || !GodotObject.IsInstanceValid(_dailyStamp))
		{
			_dailyStamp = new PanelContainer();
			var frame = new StyleBoxFlat();
			frame.BgColor = new Color(0.05f, 0.12f, 0.07f, 0.88f);
			frame.BorderColor = new Color(0.55f, 0.9f, 0.55f, 0.95f);
			frame.SetBorderWidthAll(2);
			frame.SetCornerRadiusAll(4);
			frame.ContentMarginLeft = 6; frame.ContentMarginRight = 6;
			frame.ContentMarginTop = 1; frame.ContentMarginBottom = 1;
			_dailyStamp.AddThemeStyleboxOverride("panel", frame);
			_dailyStamp.RotationDegrees = -7f;
			// This is a fixed pixel offset inside the button and does not follow the button's
			// width.
			_dailyStamp.Position = new Vector2(146, 3); // oben rechts im Kärtchen
			// With Ignore set, clicks on the stamp still reach the button underneath.
			_dailyStamp.MouseFilter = Control.MouseFilterEnum.Ignore;
			var lbl = new Label();
			lbl.Text = Tr("✔ GESCHAFFT");
			lbl.LabelSettings = new LabelSettings { FontSize = 12, FontColor = new Color(0.62f, 0.95f, 0.62f, 1f) };
			_dailyStamp.AddChild(lbl);
			_dailyButton.AddChild(_dailyStamp);
		}
		_dailyStamp.Visible = true;
	}

	private string DailyQuotaText()
	{
		// With no players reported, either before any fetch or after an empty day, the tooltip
		// shows an invitation instead of "0 von 0".
		if (_dailyStatsPlayers <= 0)
			return Tr("🌍 Sei heute unter den Ersten!");
		return string.Format(Tr("🌍 Heute geschafft: {0} von {1} Spielern"), _dailyStatsWinners, _dailyStatsPlayers);
	}

	/// <summary>
	/// Throttled fetch of today's daily stats (at most once every 2 minutes).
	/// A failed fetch keeps the previous numbers.
	/// </summary>
	private void RefreshDailyStats()
	{
		if (CommunityGoalManager.Instance == null) return;
		ulong now = Time.GetTicksMsec();
		// A zero timestamp means nothing has been fetched yet, so the first call always goes
		// through. After that, 120000 ms gives at most one fetch every two minutes.
		if (_lastDailyStatsFetchMs != 0 && now - _lastDailyStatsFetchMs < 120000) return;
		// The timestamp is stamped before the callback returns, so a failed fetch still blocks a
		// retry for the full interval.
		_lastDailyStatsFetchMs = now;
		CommunityGoalManager.Instance.FetchDailyStats((ok, players, winners, top) =>
		{
			// On failure the previous counts stay in place, so the tooltip keeps showing the last
			// known numbers.
			if (!ok) return;
			_dailyStatsPlayers = players;
			_dailyStatsWinners = winners;
			_dailyTopToday = top;
			UpdateDailyButtonText();
		});
	}

	/// <summary>
	/// phosphore-ui CRITICAL: centered popups are clipped by screen edges
	/// - after the deferred layout resolves the real size, shrink off-viewport
	/// dialogs to fit and re-center. Dialogs are never exact-fit to their content
	/// (padding constants); this is the backstop if one still comes out too big.
	/// </summary>
	private void ClampDialogToViewport(Window dialog)
	{
		// Deferred so the popup's real size is known. Measuring earlier would see the pre-layout
		// size.
		Callable.From(() =>
		{
			// The dialog may already be closed and freed by the time this runs.
			if (!GodotObject.IsInstanceValid(dialog) || !dialog.Visible) return;
			Vector2 vp = GetViewportRect().Size;
			var size = dialog.Size;
			bool changed = false;
			// This keeps a 20 px margin on each side. For a 720 px tall viewport, a 900 px dialog
			// is cut to 680 and re-centered at y = 20.
			if (size.Y > (int)vp.Y - 40)
			{
				size.Y = (int)vp.Y - 40;
				changed = true;
			}
			if (size.X > (int)vp.X - 40)
			{
				size.X = (int)vp.X - 40;
				changed = true;
			}
			if (changed)
			{
				dialog.Size = size;
				dialog.Position = new Vector2I((int)((vp.X - size.X) / 2f), (int)((vp.Y - size.Y) / 2f));
			}
		}).CallDeferred();
	}

	/// <summary>The MenuTheme is the warm "Sofa/Marmelade" look - built once,
	/// cached, and applied to each menu dialog.</summary>
	private static void StyleMenuDialog(AcceptDialog dialog)
	{
		// The theme is built once and shared by every menu dialog, so changing it at runtime
		// affects all of them.
		if (_menuDialogTheme == null)
			_menuDialogTheme = BuildMenuDialogTheme();
		dialog.Theme = _menuDialogTheme;
	}

	private static Theme BuildMenuDialogTheme() => MenuTheme.Get();

	// ------------------------------------------------------------------ How to play

	private bool HasSeenHowTo()
	{
		var config = new ConfigFile();
		// A missing or unreadable file counts as "not seen", so the tutorial shows again.
		if (config.Load(HowToFlagPath) != Error.Ok) return false;
		return (bool)config.GetValue("tutorial", "seen", false);
	}

	private void SetHowToSeen(bool seen)
	{
		var config = new ConfigFile();
		// The result of Load is ignored on purpose. When loading fails, a fresh file is written
		// holding only this key; when it succeeds, other keys in the file are kept.
		config.Load(HowToFlagPath);
		config.SetValue("tutorial", "seen", seen);
		config.Save(HowToFlagPath);
	}

	// ------------------------------------------------------------------ First run

	public bool NeedsFirstRunHowTo() => !HasSeenHowTo();

	public void MarkFirstRunSeen() => SetHowToSeen(true);

	public void ShowFirstRunHowTo(System.Action onClosed)
	{
		// First-run variant, starting at page 0.
		ShowHowToPlayDialog(true, onClosed, 0);
	}

	// ------------------------------------------------------------------ Credits

	private void ShowCreditsDialog()
	{
		var dialog = new AcceptDialog();
		dialog.Title = Tr("Credits");
		dialog.OkButtonText = Tr("Schließen");
		StyleMenuDialog(dialog);

		var credits = new RichTextLabel();
		credits.BbcodeEnabled = true;
		credits.FitContent = true;
		credits.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		credits.CustomMinimumSize = new Vector2(460, 0);
		credits.Text = Tr(
			"[center][font_size=26][color=#ffd27a]DuoFall[/color][/font_size]\n" +
			"[font_size=13][color=#99a5b5]Alpha[/color][/font_size]\n\n" +
			"[font_size=17][color=#8cd0ff]Entwicklung & Design[/color][/font_size]\n" +
			"Robin Beispiel aka [b]pixelfuchs[/b]\n\n" +
			"[font_size=17][color=#ffb878]Testing[/color][/font_size]\n" +
			"Anna · Ben · Carla · David · Ella\n\n" +
			"[font_size=17][color=#ffd27a]Engine[/color][/font_size]\n" +
			"Godot Engine (MIT)\n\n" +
			"[i]Danke an alle, die mittesten - die Liste wächst.[/i][/center]");
		dialog.AddChild(credits);

		AddChild(dialog);
		dialog.PopupCentered();
		ClampDialogToViewport(dialog);
		// Both close paths free the dialog, so each popup is created fresh and never reused.
		dialog.Confirmed += () => dialog.QueueFree();
		dialog.Canceled += () => dialog.QueueFree();
	}
}
