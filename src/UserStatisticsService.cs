using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// UserStatisticsService - Manages user statistics for gameplay tracking
/// </summary>
public partial class UserStatisticsService : Node
{
	/// <summary>
	/// Emitted by SetStat with the value's string form, or "0" when the value is null.
	/// </summary>
	[Signal]
	public delegate void StatisticUpdatedEventHandler(string statName, string value);

	/// <summary>
	/// Emitted by CheckAchievementProgress with an achievement key and a progress number.
	/// </summary>
	[Signal]
	public delegate void AchievementProgressEventHandler(string achievementKey, int progress);

	/// <summary>
	/// Found by absolute path in _Ready and null if that node is missing, so uses go through null
	/// checks.
	/// </summary>
	private BackendManager _backendManager;
	private ProfileManager _profileManager;
	/// <summary>
	/// Holds the key from StableStatsKey, not the raw profile id. It is part of the stats file name
	/// and is null after logout.
	/// </summary>
	private string _currentUserId;
	/// <summary>
	/// Values set in memory are int, float or double, but after loading from file they are
	/// JsonElement. GetStat and FormatStatistic convert them when read.
	/// </summary>
	private Dictionary<string, object> _localStats = new Dictionary<string, object>();
	/// <summary>
	/// Keyed by stat name. Drives formatting, category listing and which merge rule
	/// MergeBackendStats applies.
	/// </summary>
	private readonly Dictionary<string, StatisticDefinition> _statDefinitions = new Dictionary<string, StatisticDefinition>();

	public override void _Ready()
	{
		_backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
		_profileManager = GetNodeOrNull<ProfileManager>("/root/Main/ProfileManager");

		InitializeStatDefinitions();

		// Connect to profile manager signals for user management
		if (_profileManager != null )
		{
			_profileManager.UserLoggedIn += OnUserLoggedIn;
			_profileManager.UserLoggedOut += OnUserLoggedOut;
			_profileManager.ProfileUpdated += OnProfileUpdated;

			// Initialize with current user if logged in
			if (_profileManager.IsLoggedIn && _profileManager.CurrentUser != null)
			{
				// Covers a user who is already logged in when this node becomes ready;
				// OnUserLoggedIn only reacts to later logins.
				LoadUserStats(_profileManager.CurrentUser.UserId);
			}
		}

		// Connect to backend manager signals for auto-sync
		if (_backendManager != null)
		{
			_backendManager.ConnectionStatusChanged += OnConnectionStateChanged;
		}

		GD.Print("UserStatisticsService initialized");
	}

	/// <summary>
	/// Each entry gives a category for grouping and a format key ("N0", "F1", "P1" or "time") that
	/// FormatStatistic switches on.
	/// </summary>
	private void InitializeStatDefinitions()
	{
		// Define all statistics with their properties
		AddStatDefinition("total_games_played", "Spiele gespielt", "Allgemein", false, "N0", "Gesamtanzahl gespielter Spiele");
		AddStatDefinition("total_play_time", "Spielzeit", "Allgemein", false, "time", "Gesamte Spielzeit in Sekunden");
		AddStatDefinition("highest_score", "Höchster Score", "Punkte", false, "N0", "Höchster erreichter Score");
		AddStatDefinition("total_score", "Gesamtscore", "Punkte", false, "N0", "Gesammelter Score aller Spiele");
		AddStatDefinition("average_score", "Durchschnittsscore", "Punkte", true, "N0", "Durchschnittlicher Score pro Spiel");

		AddStatDefinition("total_lines_cleared", "Linien gelöscht", "Linien", false, "N0", "Gesamtanzahl gelöschter Linien");
		AddStatDefinition("tetris_clears", "DuoClears", "Linien", false, "N0", "Anzahl 4-Linien-Clears (DuoClear)");
		AddStatDefinition("triple_clears", "Triple", "Linien", false, "N0", "Anzahl 3-Linien Clears");
		AddStatDefinition("double_clears", "Double", "Linien", false, "N0", "Anzahl 2-Linien Clears");
		AddStatDefinition("single_clears", "Single", "Linien", false, "N0", "Anzahl 1-Linien Clears");

		AddStatDefinition("total_pieces_placed", "Steine platziert", "Steine", false, "N0", "Gesamtanzahl platzierter Steine");
		AddStatDefinition("pieces_per_minute", "Steine pro Minute", "Steine", true, "F1", "Durchschnittliche Steine pro Minute");
		AddStatDefinition("special_pieces_used", "Spezialsteine verwendet", "Steine", false, "N0", "Anzahl verwendeter Spezialsteine");

		AddStatDefinition("max_combo", "Höchste Combo", "Combos", false, "N0", "Höchste erreichte Combo");
		AddStatDefinition("total_combo_lines", "Combo Linien", "Combos", false, "N0", "Linien durch Combos gelöscht");
		AddStatDefinition("average_combo", "Durchschnitts-Combo", "Combos", true, "F1", "Durchschnittliche Combo-Länge");

		AddStatDefinition("rotations_used", "Rotationen verwendet", "DuoFall", false, "N0", "Anzahl verwendeter Feldrotationen");
		AddStatDefinition("middle_line_movements", "Mittellinien-Bewegungen", "DuoFall", false, "N0", "Bewegungen der Mittellinie");
		AddStatDefinition("top_field_score", "Top-Feld Score", "DuoFall", false, "N0", "Gesamtscore des oberen Feldes");
		AddStatDefinition("bottom_field_score", "Bottom-Feld Score", "DuoFall", false, "N0", "Gesamtscore des unteren Feldes");
		AddStatDefinition("field_balance_ratio", "Feldbalance", "DuoFall", true, "P1", "Verhältnis zwischen Top- und Bottom-Feld");

		AddStatDefinition("duo_wert_last", "💠 Duo-Wert (letztes Spiel)", "DuoFall", false, "N0", "Performance-Rating des letzten Spiels (0-1000)");
		AddStatDefinition("duo_wert_best", "💠 Duo-Wert Bestwert", "DuoFall", false, "N0", "Bester je erreichter Duo-Wert");
		AddStatDefinition("duo_wert_avg", "💠 Duo-Wert Schnitt", "DuoFall", false, "N0", "Gleitender Durchschnitt des Duo-Werts");
		AddStatDefinition("max_speed_best_s", "⚡ Längste MAX-SPEED-Zeit", "DuoFall", false, "time", "Längste Zeit am Tempo-Deckel (Takt 21+) in einer Partie");
		AddStatDefinition("discoveries_found", "✨ Entdeckungen", "DuoFall", false, "N0", "Beim Spielen entdeckte Systeme (von 9)");
		AddStatDefinition("drehmoment_clears", "🌀 Drehmoment-Clears", "DuoFall", false, "N0", "Clears mit zuletzt in die Nische gedrehtem Stein (zählen doppelt)");

		AddStatDefinition("sprint_games", "Sprint Spiele", "Modi", false, "N0", "Anzahl Sprint-Spiele");
		AddStatDefinition("marathon_games", "Marathon Spiele", "Modi", false, "N0", "Anzahl Marathon-Spiele");
		AddStatDefinition("multiplayer_games", "Multiplayer Spiele", "Modi", false, "N0", "Anzahl Multiplayer-Spiele");
		AddStatDefinition("best_sprint_time", "Beste Sprint Zeit", "Modi", false, "time", "Beste Zeit im Sprint-Modus");
		AddStatDefinition("highest_marathon_level", "Höchstes Marathon Level", "Modi", false, "N0", "Höchstes erreichtes Marathon Level");

		AddStatDefinition("multiplayer_wins", "Multiplayer Siege", "Siege", false, "N0", "Anzahl Multiplayer Siege");
		AddStatDefinition("multiplayer_losses", "Multiplayer Niederlagen", "Siege", false, "N0", "Anzahl Multiplayer Niederlagen");
		AddStatDefinition("win_rate", "Siegesrate", "Siege", true, "P1", "Prozentuale Siegesrate im Multiplayer");
		AddStatDefinition("current_win_streak", "Aktuelle Siegesserie", "Siege", false, "N0", "Aktuelle Siegesserie");
		AddStatDefinition("longest_win_streak", "Längste Siegesserie", "Siege", false, "N0", "Längste Siegesserie");
	}

	/// <summary>
	/// A repeated name replaces the earlier definition rather than adding a second one.
	/// </summary>
	private void AddStatDefinition(string name, string displayName, string category, bool isFloat, string format, string description)
	{
		_statDefinitions[name] = new StatisticDefinition
		{
			Name = name,
			DisplayName = displayName,
			Category = category,
			IsFloatValue = isFloat,
			Format = format,
			Description = description
		};
	}

	/// <summary>
	/// Sessions that are not completed or have no end time are ignored completely, so an aborted
	/// game changes no counter.
	/// </summary>
	public void ProcessGameSession(GameSession session)
	{
		if (!session.IsCompleted || !session.EndedAt.HasValue)
			return;

		// Update basic game stats
		IncrementStat("total_games_played");
		// Play time is added in whole seconds as an int, which is what the "time" formatter
		// expects.
		IncrementStat("total_play_time", session.PlayTimeSeconds);
		UpdateMaxStat("highest_score", session.Score);
		IncrementStat("total_score", session.Score);

		// Update line clear stats
		IncrementStat("total_lines_cleared", session.LinesCleared);
		IncrementStat("tetris_clears", session.TetrisCount);

		// Update piece stats
		IncrementStat("total_pieces_placed", session.PiecesPlaced);

		// Update combo stats
		UpdateMaxStat("max_combo", session.MaxCombo);

		// Update DuoFall-specific stats
		IncrementStat("rotations_used", session.RotationsUsed);
		IncrementStat("middle_line_movements", session.MiddleLineMovements);
		IncrementStat("special_pieces_used", session.SpecialPiecesUsed);
		IncrementStat("top_field_score", session.TopFieldScore);
		IncrementStat("bottom_field_score", session.BottomFieldScore);

		// Update mode-specific stats
		switch (session.GameMode)
		{
			case GameMode.Sprint:
				IncrementStat("sprint_games");
				// The first sprint is always recorded, because UpdateMinStat treats a missing
				// value as int.MaxValue.
				UpdateMinStat("best_sprint_time", session.PlayTimeSeconds);
				break;
			case GameMode.Marathon:
				IncrementStat("marathon_games");
				UpdateMaxStat("highest_marathon_level", session.LevelReached);
				break;
			// Both direct-fight modes count as multiplayer games.
			case GameMode.DirectFight1:
			case GameMode.DirectFight2:
				IncrementStat("multiplayer_games");
				break;
		}

		// Calculate derived stats
		UpdateCalculatedStatistics();

		// Check for achievements
		CheckAchievementProgress(session);

		GD.Print($"Processed game session: {session.GameMode}, Score: {session.Score}, Lines: {session.LinesCleared}");
	}

	/// <summary>
	/// Reads the current value as int (0 if absent) and writes the sum. Since this goes through
	/// SetStat, every call also signals, contacts the backend and rewrites the file.
	/// </summary>
	public void IncrementStat(string statName, int amount = 1)
	{
		var currentValue = GetStat<int>(statName);
		SetStat(statName, currentValue + amount);
	}

	/// <summary>
	/// Only raises the stored value. For example, stored 5000 and value 4200 leaves 5000 and
	/// triggers no write.
	/// </summary>
	public void UpdateMaxStat(string statName, int value)
	{
		var currentValue = GetStat<int>(statName);
		if (value > currentValue)
		{
			SetStat(statName, value);
		}
	}

	/// <summary>
	/// A missing stat reads as int.MaxValue so any first value wins. After that, only a strictly
	/// smaller value replaces it.
	/// </summary>
	public void UpdateMinStat(string statName, int value)
	{
		var currentValue = GetStat<int>(statName, int.MaxValue);
		if (value < currentValue)
		{
			SetStat(statName, value);
		}
	}

	/// <summary>
	/// Order per call: memory, UI signal, backend update, full file save. If no user is set, the
	/// save logs an error but the value stays in memory.
	/// </summary>
	public void SetStat(string statName, object value)
	{
		_localStats[statName] = value;
		EmitSignal(SignalName.StatisticUpdated, statName, value?.ToString() ?? "0");

		// Sync to backend
		_backendManager?.UpdateStatistic(statName, value, false);

		// Save to local storage
		SaveLocalStats();
	}

	/// <summary>
	/// Returns defaultValue when the stat is absent or cannot be converted. A stored value already
	/// of type T is returned as is. JsonElement values loaded from file are handled by kind before
	/// the generic Convert fallback.
	/// </summary>
	public T GetStat<T>(string statName, T defaultValue = default)
	{
		if (_localStats.TryGetValue(statName, out var value))
		{
			// Handle type conversion
			if (value is T directValue)
				return directValue;

			try
			{
				// Fallback conversion for remaining edge cases
				if (value is JsonElement jsonElement)
				{
					// Handle common cases directly without Convert.ChangeType
					if (jsonElement.ValueKind == JsonValueKind.Number)
					{
						// The explicit casts below truncate, so a stored 42.9 read as int gives
						// 42.
						var doubleValue = jsonElement.GetDouble();
						if (typeof(T) == typeof(int))
							return (T)(object)(int)doubleValue;
						if (typeof(T) == typeof(long))
							return (T)(object)(long)doubleValue;
						if (typeof(T) == typeof(float))
							return (T)(object)(float)doubleValue;
						if (typeof(T) == typeof(double))
							return (T)(object)doubleValue;
					}
					else if (jsonElement.ValueKind == JsonValueKind.True || jsonElement.ValueKind == JsonValueKind.False)
					{
						if (typeof(T) == typeof(bool))
							return (T)(object)jsonElement.GetBoolean();
					}
					else if (typeof(T) == typeof(string))
						return (T)(object)(jsonElement.GetString() ?? jsonElement.ToString());
				}

				// Reached for in-memory values of another type, such as a float average read as
				// int. JsonElement does not implement IConvertible, so unhandled JsonElement cases
				// throw here and fall to the catch.
				return (T)Convert.ChangeType(value, typeof(T));
			}
			catch
			{
				return defaultValue;
			}
		}

		return defaultValue;
	}

	/// <summary>
	/// Normalizes a JsonElement into int or float, then formats by the stat's definition. A value
	/// whose runtime type does not match its format falls through to ToString. For example, a float
	/// 1234.5f under "N0" prints as 1234.5.
	/// </summary>
	public string FormatStatistic(string statName, object value)
	{
		// Handle JsonElement formatting
		if (value is JsonElement jsonElement)
		{
			if (jsonElement.ValueKind == JsonValueKind.Number)
			{
				// TryGetInt32 succeeds for 12 but not for 12.5, so whole numbers reach the "N0"
				// branch as int and fractional ones become float.
				value = jsonElement.TryGetInt32(out var intValue) ? intValue : (float)jsonElement.GetDouble();
			}
			else
			{
				value = jsonElement.ToString();
			}
		}

		// Stats without a definition, such as ones added from the backend, are shown as their
		// plain string.
		if (!_statDefinitions.TryGetValue(statName, out var definition))
			return value?.ToString() ?? "0";

		switch (definition.Format)
		{
			case "time":
				if (value is int seconds)
					return FormatTime(seconds);
				break;
			case "P1":
				if (value is float percent)
					return $"{percent:P1}";
				break;
			case "F1":
				if (value is float oneDecimal)
					return $"{oneDecimal:F1}";
				break;
			case "F2":
				if (value is float twoDecimal)
					return $"{twoDecimal:F2}";
				break;
			case "N0":
				if (value is int number)
					return $"{number:N0}";
				break;
		}

		return value?.ToString() ?? "0";
	}

	/// <summary>
	/// Examples: 45 gives "45s", 125 gives "2:05", 3725 gives 62 minutes, which becomes "1:02:05".
	/// </summary>
	private string FormatTime(int totalSeconds)
	{
		if (totalSeconds < 60)
			return $"{totalSeconds}s";

		var minutes = totalSeconds / 60;
		var seconds = totalSeconds % 60;

		if (minutes < 60)
			return $"{minutes}:{seconds:D2}";

		var hours = minutes / 60;
		minutes %= 60;
		return $"{hours}:{minutes:D2}:{seconds:D2}";
	}

	/// <summary>
	/// Recomputes the derived ratios from the stored totals. Nothing is written while
	/// total_games_played is 0. Each ratio is guarded against a zero denominator and stored as
	/// float through SetStat.
	/// </summary>
	private void UpdateCalculatedStatistics()
	{
		var totalGames = GetStat<int>("total_games_played");

		// Update average score
		if (totalGames > 0)
		{
			var totalScore = GetStat<int>("total_score");
			SetStat("average_score", (float)totalScore / totalGames);

			// Update pieces per minute
			var totalPieces = GetStat<int>("total_pieces_placed");
			var totalPlayTime = GetStat<int>("total_play_time");
			if (totalPlayTime > 0)
			{
				// Example: 300 pieces over 600 seconds is 10 minutes, so 30.0 pieces per minute.
				var piecesPerMinute = totalPieces / (totalPlayTime / 60.0f);
				SetStat("pieces_per_minute", piecesPerMinute);
			}

			// Update field balance ratio
			var topFieldScore = GetStat<int>("top_field_score");
			var bottomFieldScore = GetStat<int>("bottom_field_score");
			if (topFieldScore + bottomFieldScore > 0)
			{
				// Share of the top field in the combined score. Top 3000 and bottom 1000 give
				// 0.75, shown through "P1" as 75.0 percent.
				var balanceRatio = (float)topFieldScore / (topFieldScore + bottomFieldScore);
				SetStat("field_balance_ratio", balanceRatio);
			}

			// Update multiplayer win rate
			var wins = GetStat<int>("multiplayer_wins");
			var losses = GetStat<int>("multiplayer_losses");
			if (wins + losses > 0)
			{
				// Example: 3 wins and 1 loss give 0.75.
				var winRate = (float)wins / (wins + losses);
				SetStat("win_rate", winRate);
			}
		}
	}

	/// <summary>
	/// The games-played checks fire only at the exact counts 1 and 100. The per-session checks fire
	/// again on every session that qualifies.
	/// </summary>
	private void CheckAchievementProgress(GameSession session)
	{
		// Check various achievement progress
		var totalGames = GetStat<int>("total_games_played");

		// First game achievement
		if (totalGames == 1)
		{
			EmitSignal(SignalName.AchievementProgress, "first_game", 1);
		}

		// Veteran player achievement
		if (totalGames == 100)
		{
			EmitSignal(SignalName.AchievementProgress, "veteran_player", 100);
		}

		// Tetris master achievement
		if (session.TetrisCount >= 10)
		{
			EmitSignal(SignalName.AchievementProgress, "tetris_master", session.TetrisCount);
		}

		// Speed demon achievement (fastest sprint)
		if (session.GameMode == GameMode.Sprint && session.PlayTimeSeconds < 120)
		{
			// Progress is the number of seconds under two minutes, so a 95-second sprint reports
			// 25.
			EmitSignal(SignalName.AchievementProgress, "speed_demon", 120 - session.PlayTimeSeconds);
		}

		// Combo master achievement
		if (session.MaxCombo >= 8)
		{
			EmitSignal(SignalName.AchievementProgress, "combo_king", session.MaxCombo);
		}

		// Field balance achievement
		if (session.TopFieldScore > 0 && session.BottomFieldScore > 0)
		{
			// Distance of the top field's share from an even split. Top 520 and bottom 480 give
			// 0.52, a distance of 0.02, which is under 0.05 and emits the signal.
			var balance = Math.Abs((float)session.TopFieldScore / (session.TopFieldScore + session.BottomFieldScore) - 0.5f);
			if (balance < 0.05f) // Within 5% of perfect balance
			{
				EmitSignal(SignalName.AchievementProgress, "balance_master", 1);
			}
		}
	}

	/// <summary>
	/// Returns a new dictionary, so adding or removing entries does not touch the service. The
	/// definition objects themselves are shared.
	/// </summary>
	public Dictionary<string, StatisticDefinition> GetStatDefinitions()
	{
		return new Dictionary<string, StatisticDefinition>(_statDefinitions);
	}

	/// <summary>
	/// Shallow copy. Values may still be JsonElement if they came from the file.
	/// </summary>
	public Dictionary<string, object> GetAllStats()
	{
		return new Dictionary<string, object>(_localStats);
	}

	/// <summary>
	/// Lists only stats defined in that category. A stat never set is reported as boxed int 0, and
	/// raw values should go through FormatStatistic for display.
	/// </summary>
	public List<(string Name, object Value, StatisticDefinition Definition)> GetStatsByCategory(string category)
	{
		return _statDefinitions
			.Where(kvp => kvp.Value.Category == category)
			.Select(kvp => (kvp.Key, _localStats.GetValueOrDefault(kvp.Key, 0), kvp.Value))
			.ToList();
	}

	/// <summary>
	/// Distinct category names sorted by string order.
	/// </summary>
	public List<string> GetCategories()
	{
		return _statDefinitions.Values
			.Select(def => def.Category)
			.Distinct()
			.OrderBy(cat => cat)
			.ToList();
	}

	/// <summary>
	/// Writes the entire dictionary as indented JSON, replacing the file. JsonElement values are
	/// written back as their JSON. If FileAccess.Open returns null, nothing is written and nothing
	/// is logged.
	/// </summary>
	private void SaveLocalStats()
	{
		if (string.IsNullOrEmpty(_currentUserId))
		{
			GD.PrintErr("Cannot save stats: No current user");
			return;
		}

		try
		{
			using var file = FileAccess.Open($"user://user_statistics_{_currentUserId}.json", FileAccess.ModeFlags.Write);
			if (file != null)
			{
				var json = System.Text.Json.JsonSerializer.Serialize(_localStats, new JsonSerializerOptions
				{
					WriteIndented = true
				});
				file.StoreString(json);
				file.Close();
				GD.Print($"Saved {_localStats.Count} statistics for user {_currentUserId}");
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"Failed to save local statistics for user {_currentUserId}: {ex.Message}");
		}
	}

	/// <summary>
	/// Reloads for the profile's current user, which goes through StableStatsKey like any other
	/// load.
	/// </summary>
	private void LoadLocalStats()
	{
		if (_profileManager?.CurrentUser != null)
		{
			LoadUserStats(_profileManager.CurrentUser.UserId);
		}
	}

	/// <summary>
	/// 🆔 Liefert einen ID-stabilen Statistik-Schlüssel (= Stimmen-ID, siehe
	/// CommunityGoalManager). Ist keine ausreichend lange Stimmen-ID vorhanden,
	/// wird die übergebene User-ID verwendet.
	/// </summary>
	private static string StableStatsKey(string fallbackUserId)
	{
		// With a voter id of at least 12 characters, the key is "v_" plus its first 12 characters.
		// A missing or shorter id falls back to the given user id.
		var voterId = CommunityGoalManager.Instance?.VoterId ?? "";
		return voterId.Length >= 12 ? "v_" + voterId.Substring(0, 12) : fallbackUserId;
	}

	/// <summary>
	/// 🆔 Falls noch keine Datei unter der stabilen ID existiert, wird die
	/// NEUESTE alte `user_statistics_<legacyId>.json` als Start übernommen —
	/// Kopie, kein Umbenennen: so bleiben alle älteren Dateien unangetastet liegen.
	/// Gibt es schon eine Datei unter einer anderen stabilen ID, ist das Gerät bereits
	/// umgezogen: die neue ID gehört einem anderen Spieler und startet frisch.
	/// </summary>
	private static void MigrateNewestLegacyStats(string stableFileName)
	{
		using var dir = DirAccess.Open("user://");
		if (dir == null) return;
		string newest = null;
		ulong newestTime = 0;
		// Picks the legacy stats file with the latest modification time and skips the target file
		// itself. If no legacy file exists, or another stable-key file (another player's) does,
		// nothing is copied and loading starts fresh.
		foreach (var name in dir.GetFiles())
		{
			if (!name.StartsWith("user_statistics_") || !name.EndsWith(".json") ||
				"user://" + name == stableFileName) continue;
			if (name.StartsWith("user_statistics_v_")) return;
			// Modification times are compared as numbers. On a tie, the file listed first is kept.
			var modified = FileAccess.GetModifiedTime("user://" + name);
			if (modified > newestTime) { newestTime = modified; newest = name; }
		}
		if (newest == null) return;
		// Copies rather than moves, so the legacy file stays. If the copy fails, the target still
		// does not exist and LoadUserStats reports a fresh start.
		var copyResult = dir.Copy("user://" + newest, stableFileName);
		GD.Print(copyResult == Error.Ok
			? $"🆔 Statistik migriert: {newest} → {stableFileName} (Original bleibt liegen)"
			: $"🆔 Statistik-Migration fehlgeschlagen ({copyResult}) — starte frisch");
	}

	/// <summary>
	/// Clears memory before reading, so a missing, empty or unreadable file leaves empty stats for
	/// this user. Migration runs only when the stable-key file is absent, and the existence check
	/// is repeated because migration may have created it.
	/// </summary>
	private void LoadUserStats(string userId)
	{
		if (string.IsNullOrEmpty(userId))
		{
			GD.PrintErr("Cannot load stats: Invalid user ID");
			return;
		}

		// From here on, the stable key replaces the profile id for file naming and logs.
		userId = StableStatsKey(userId);
		_currentUserId = userId;
		_localStats.Clear();

		try
		{
			var fileName = $"user://user_statistics_{userId}.json";
			if (!FileAccess.FileExists(fileName))
			{
				MigrateNewestLegacyStats(fileName);
			}

			if (FileAccess.FileExists(fileName))
			{
				using var file = FileAccess.Open(fileName, FileAccess.ModeFlags.Read);
				if (file != null)
				{
					var json = file.GetAsText();
					file.Close();

					if (!string.IsNullOrEmpty(json))
					{
						// Deserializing into object yields JsonElement values. A JSON null gives
						// an empty dictionary.
						_localStats = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
						// Note: JsonElement values will be converted on-demand in GetStat when accessed
						GD.Print($"Loaded {_localStats.Count} local statistics for user {userId}");
					}
				}
			}
			else
			{
				GD.Print($"No existing stats file for user {userId}, starting fresh");
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"Failed to load local statistics for user {userId}: {ex.Message}");
			// Any read or parse error leaves an empty dictionary rather than partial data.
			_localStats = new Dictionary<string, object>();
		}
	}

	/// <summary>
	/// Writes an empty file for the current user. It emits no StatisticUpdated signals and sends
	/// nothing to the backend.
	/// </summary>
	public void ResetAllStatistics()
	{
		_localStats.Clear();
		SaveLocalStats();
		GD.Print($"All statistics have been reset for user {_currentUserId}");
	}

	/// <summary>
	/// Loads the user's file first, so a following sync merges into that user's data.
	/// </summary>
	private void OnUserLoggedIn(string userId, string displayName)
	{
		GD.Print($"UserStatisticsService: User logged in - {displayName} (ID: {userId})");
		LoadUserStats(userId);

		if (_backendManager?.IsLoggedIn == true && _backendManager.IsOnline)
		{
			SyncStatsWithBackend();
		}
	}

	/// <summary>
	/// Saves before clearing, because SaveLocalStats needs _currentUserId to build the file name.
	/// </summary>
	private void OnUserLoggedOut()
	{
		GD.Print("UserStatisticsService: User logged out, saving current stats");
		SaveLocalStats();
		_localStats.Clear();
		_currentUserId = null;
	}

	/// <summary>
	/// When the ids differ, the current stats are saved under the old key before the new user's
	/// file is loaded.
	/// </summary>
	private void OnProfileUpdated(string userId, string displayName)
	{
		// Check if user ID changed (shouldn't happen normally, but handle it)
		if (_currentUserId != userId)
		{
			GD.Print($"UserStatisticsService: User ID changed from {_currentUserId} to {userId}");
			SaveLocalStats(); // Save old user's stats
			LoadUserStats(userId); // Load new user's stats
		}
	}

	/// <summary>
	/// Only a change to online with a logged-in backend and a loaded user starts a sync. Going
	/// offline just logs.
	/// </summary>
	private void OnConnectionStateChanged(bool isOnline)
	{
		GD.Print($"UserStatisticsService: Connection state changed to {(isOnline ? "ONLINE" : "OFFLINE")}");

		if (isOnline)
		{
			// Auto-sync when we come back online and are logged in
			if (_backendManager?.IsLoggedIn == true && !string.IsNullOrEmpty(_currentUserId))
			{
				GD.Print("UserStatisticsService: Reconnected - starting automatic stats sync");
				SyncStatsWithBackend();
			}
		}
	}

	/// <summary>
	/// async void, so callers cannot await it. Errors are caught and logged here. Fetching comes
	/// before uploading so the upload sends merged values.
	/// </summary>
	public async void SyncStatsWithBackend()
	{
		if (_backendManager == null || !_backendManager.IsLoggedIn || !_backendManager.IsOnline)
		{
			GD.Print("UserStatisticsService: Cannot sync - backend not available or offline");
			return;
		}

		if (string.IsNullOrEmpty(_currentUserId))
		{
			GD.PrintErr("UserStatisticsService: Cannot sync - no current user");
			return;
		}

		GD.Print($"UserStatisticsService: Starting stats sync for user {_currentUserId}");

		try
		{
			// Step 1: Get latest stats from backend
			await FetchStatsFromBackend();

			// Step 2: Upload any local stats that might be newer/missing in backend
			await UploadLocalStatsToBackend();

			GD.Print("UserStatisticsService: Stats sync completed");
		}
		catch (Exception ex)
		{
			GD.PrintErr($"UserStatisticsService: Failed to sync stats: {ex.Message}");
		}
	}

	private async Task FetchStatsFromBackend()
	{
		if (_backendManager == null)
		{
			GD.PrintErr("UserStatisticsService: Cannot fetch - backend manager unavailable");
			return;
		}

		try
		{
			// Completed in the callback's finally block, so the await below resumes after the
			// callback runs even if merging throws.
			var tcs = new TaskCompletionSource<bool>();

			await _backendManager.FetchUserStatistics((backendStats) =>
			{
				try
				{
					if (backendStats != null)
					{
						// Merge backend stats with local stats
						MergeBackendStats(backendStats);
						GD.Print($"UserStatisticsService: Fetched and merged {backendStats.Count} backend statistics");
					}
					else
					{
						GD.Print("UserStatisticsService: No backend stats to fetch");
					}
				}
				catch (Exception ex)
				{
					GD.PrintErr($"UserStatisticsService: Error processing backend stats: {ex.Message}");
				}
				finally
				{
					tcs.SetResult(true);
				}
			});

			await tcs.Task;
		}
		catch (Exception ex)
		{
			GD.PrintErr($"UserStatisticsService: Failed to fetch backend stats: {ex.Message}");
		}
	}

	/// <summary>
	/// Unwraps each backend entry to a plain value, then merges by name pattern. Merged numbers are
	/// stored as double directly in _localStats, not through SetStat, so no signals or per-stat
	/// backend calls occur; the file is saved once at the end.
	/// </summary>
	private void MergeBackendStats(Dictionary<string, object> backendStats)
	{
		foreach (var statPair in backendStats)
		{
			var statName = statPair.Key;
			var statValue = statPair.Value;

			// Extract actual value if it's nested in an object (JSON response format)
			object actualValue = 0;
			try
			{
				if (statValue is JsonElement jsonElement)
				{
					// Handle JsonElement from JSON deserialization
					if (jsonElement.TryGetProperty("value", out var valueElement))
					{
						// Extract the actual numeric value
						if (valueElement.ValueKind == JsonValueKind.Number)
						{
							// TryGetDouble succeeds for any JSON number, so numeric values arrive
							// as double.
							if (valueElement.TryGetDouble(out double doubleVal))
								actualValue = doubleVal;
							else if (valueElement.TryGetInt64(out long longVal))
								actualValue = longVal;
						}
					}
				}
				else if (statValue is Dictionary<string, object> nestedDict)
				{
					if (nestedDict.ContainsKey("value"))
					{
						actualValue = nestedDict["value"];
					}
				}
				else
				{
					// Handle direct value
					actualValue = statValue;
				}
			}
			catch (Exception ex)
			{
				GD.PrintErr($"Failed to parse backend stat {statName}: {ex.Message}");
				continue;
			}

			// If this stat is not defined locally, just add it
			if (!_statDefinitions.ContainsKey(statName))
			{
				// Stats without a local definition are taken as sent, with no merge.
				_localStats[statName] = actualValue;
				GD.Print($"Added unknown stat from backend: {statName} = {actualValue}");
			}
			else
			{
				// Intelligent merging: determine if this is a "maximum" or "cumulative" type stat
				var definition = _statDefinitions[statName];
				// A stat missing locally merges as 0.
				var localValue = _localStats.ContainsKey(statName) ? _localStats[statName] : 0;

				// For "best" or "highest" type stats, take the maximum
				if (IsMaximumStat(statName) && !IsMinimumStat(statName))
				{
					var localDouble = Convert.ToDouble(localValue);
					var backendDouble = Convert.ToDouble(actualValue);
					var maxValue = Math.Max(localDouble, backendDouble);

					_localStats[statName] = maxValue;
					GD.Print($"Merged MAX stat {statName}: local={localDouble}, backend={backendDouble}, merged={maxValue}");
				}
				// For "minimum" type stats, take the minimum
				else if (IsMinimumStat(statName))
				{
					var localDouble = Convert.ToDouble(localValue);
					var backendDouble = Convert.ToDouble(actualValue);
					// Zero counts as unset on either side. Local 0 and backend 95 give 95; local
					// 80 and backend 95 give 80.
					var minValue = localDouble == 0 ? backendDouble : (backendDouble == 0 ? localDouble : Math.Min(localDouble, backendDouble));

					_localStats[statName] = minValue;
					GD.Print($"Merged MIN stat {statName}: local={localDouble}, backend={backendDouble}, merged={minValue}");
				}
				// For cumulative stats (games played, score, etc), take the maximum of both
				else
				{
					var localDouble = Convert.ToDouble(localValue);
					var backendDouble = Convert.ToDouble(actualValue);
					// Counters take the larger side rather than the sum. Local 40 games and
					// backend 45 give 45, not 85.
					var mergedValue = Math.Max(localDouble, backendDouble);

					_localStats[statName] = mergedValue;
					GD.Print($"Merged CUMULATIVE stat {statName}: local={localDouble}, backend={backendDouble}, merged={mergedValue}");
				}
			}
		}

		// Save merged stats locally
		SaveLocalStats();
		GD.Print($"Stats merge completed. Total stats: {_localStats.Count}");
	}

	/// <summary>
	/// Case-sensitive substring tests on the stat name.
	/// </summary>
	private bool IsMaximumStat(string statName)
	{
		return statName.Contains("highest") || statName.Contains("max") ||
			   statName.Contains("best") || statName.Contains("peak");
	}

	private bool IsMinimumStat(string statName)
	{
		// Needs the "best_" prefix, so names with "best" elsewhere never count as minimum stats.
		return statName.StartsWith("best_") && (statName.Contains("time") || statName.Contains("speed"));
	}

	private async Task UploadLocalStatsToBackend()
	{
		if (_localStats.Count == 0)
		{
			GD.Print("UserStatisticsService: No local stats to upload");
			return;
		}

		// Upload all local stats to backend (for offline play ensuring merge)
		foreach (var stat in _localStats.ToList())
		{
			try
			{
				_backendManager.UpdateStatistic(stat.Key, stat.Value, true);
				// Adds 50 ms per stat, so 40 stats take about two seconds.
				await Task.Delay(50); // Small delay to avoid overwhelming backend
			}
			catch (Exception ex)
			{
				GD.PrintErr($"UserStatisticsService: Failed to upload stat {stat.Key}: {ex.Message}");
			}
		}

		GD.Print($"UserStatisticsService: Uploaded {_localStats.Count} local statistics to backend");
	}

	/// <summary>
	/// Unsubscribes from the manager events and saves once more when the node leaves the tree.
	/// </summary>
	public override void _ExitTree()
	{
		if (_profileManager != null)
		{
			_profileManager.UserLoggedIn -= OnUserLoggedIn;
			_profileManager.UserLoggedOut -= OnUserLoggedOut;
			_profileManager.ProfileUpdated -= OnProfileUpdated;
		}

		if (_backendManager != null)
		{
			_backendManager.ConnectionStatusChanged -= OnConnectionStateChanged;
		}

		SaveLocalStats();
	}

	// Method to import statistics from backend (for sync scenarios)
	public void ImportStatisticsFromBackend(Dictionary<string, object> backendStats)
	{
		foreach (var stat in backendStats)
		{
			_localStats[stat.Key] = stat.Value;
		}

		UpdateCalculatedStatistics();
		SaveLocalStats();
		GD.Print($"Imported {backendStats.Count} statistics from backend");
	}
}
