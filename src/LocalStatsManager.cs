/*
 * Keeps a local record of two-player matches and per-player running totals, persisted as indented
 * JSON in two user-data files. A match is opened with StartMatchTracking, fed per-player numbers
 * through UpdateMatchStats, and closed by FinishMatch. FinishMatch appends the match to the
 * history, folds it into each player's PlayerStatistics, emits NewRecord for any best the match
 * equals, trims the history and saves. Data is loaded when the node becomes ready and saved again
 * when it leaves the tree. Query methods build freshly sorted lists from the in-memory history and
 * the stats dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using Godot;

public partial class LocalStatsManager : Node
{
    /// <summary>
    /// Emitted after a match is finished and after all data is cleared.
    /// </summary>
    [Signal]
    public delegate void StatsUpdatedEventHandler();

    /// <summary>
    /// Carries a record label, the player name and the value already formatted as text, so
    /// listeners need no knowledge of the record type.
    /// </summary>
    [Signal]
    public delegate void NewRecordEventHandler(string recordType, string playerName, string value);

    /// <summary>
    /// Kept in append order; every query sorts by MatchDate instead of relying on that order.
    /// </summary>
    private List<LocalMatchData> _matchHistory = new();
    /// <summary>
    /// Keyed by player name, so two players entering the same name share one statistics entry.
    /// </summary>
    private Dictionary<string, PlayerStatistics> _playerStats = new();
    private LocalMatchData _currentMatch;
    /// <summary>
    /// Gates UpdateMatchStats and FinishMatch; it is true only between a start call and the
    /// matching FinishMatch.
    /// </summary>
    private bool _trackingMatch = false;

    private const string MATCHES_FILE = "user://local_matches.json";
    private const string STATS_FILE = "user://player_stats.json";
    /// <summary>
    /// Checked after each finished match; once exceeded, the oldest matches by MatchDate are
    /// dropped.
    /// </summary>
    private const int MAX_STORED_MATCHES = 1000;

    public override void _Ready()
    {
        // Anything queried before this runs sees empty collections.
        LoadData();
        GD.Print($"LocalStatsManager ready - {_matchHistory.Count} matches, {_playerStats.Count} players loaded");
    }

    public override void _ExitTree()
    {
        // After ClearAllData, this rewrites both files with empty collections.
        SaveData();
    }

    // Match Tracking
    public void StartMatchTracking(LocalMultiplayerMode splitMode, GameMode gameMode,
        string player1Name, string player2Name)
    {
        // Calling this while another match is tracked discards that match without storing it.
        _currentMatch = new LocalMatchData(splitMode, gameMode, player1Name, player2Name);
        _trackingMatch = true;
        GD.Print($"Started tracking match: {player1Name} vs {player2Name} ({gameMode})");
    }

    public void StartMatchTracking(LocalMultiplayerMode splitMode, GameMode gameMode, string[] playerNames)
    {
        // With fewer than two names nothing changes, so a match already being tracked stays
        // active. With more than two names, all are logged but only the first two are recorded.
        if (playerNames.Length >= 2)
        {
            _currentMatch = new LocalMatchData(splitMode, gameMode, playerNames[0], playerNames[1]);
            _trackingMatch = true;
            GD.Print($"Started tracking match: {string.Join(" vs ", playerNames)} ({gameMode})");
        }
    }

    public void UpdateMatchStats(int playerNumber, int score, int lines, int level, float gameTime)
    {
        // Calls made outside a tracked match are ignored.
        if (!_trackingMatch || _currentMatch == null) return;

        // Any number other than 1 updates player 2, so passing 3 overwrites player 2's stats.
        if (playerNumber == 1)
        {
            _currentMatch.SetPlayer1Stats(score, lines, level, gameTime, 0);
        }
        else
        {
            _currentMatch.SetPlayer2Stats(score, lines, level, gameTime, 0);
        }
    }

    public void FinishMatch(int winnerPlayer, float matchDuration)
    {
        if (!_trackingMatch || _currentMatch == null) return;

        _currentMatch.FinishMatch(winnerPlayer, matchDuration);
        // Clearing the flag here makes further UpdateMatchStats calls no-ops, even though
        // _currentMatch stays set until the end of this method.
        _trackingMatch = false;

        // Store match
        _matchHistory.Add(_currentMatch);

        // Update player statistics
        UpdatePlayerStatistics(_currentMatch);

        // Check for records
        CheckForRecords(_currentMatch);

        // Save data
        CleanupMatchHistory();
        // Each finished match rewrites the entire history and stats files.
        SaveData();

        EmitSignal(SignalName.StatsUpdated);

        GD.Print($"Match finished: {_currentMatch.GetMatchSummary()}");
        // Cleared only after the summary is logged, because that log line still reads the match.
        _currentMatch = null;
    }

    // Statistics Management
    private void UpdatePlayerStatistics(LocalMatchData match)
    {
        // Player 1 stats
        if (!_playerStats.ContainsKey(match.Player1Name))
        {
            _playerStats[match.Player1Name] = new PlayerStatistics(match.Player1Name);
        }
        // Must run before CheckForRecords, which compares this match against bests that already
        // include it.
        _playerStats[match.Player1Name].AddMatch(match, 1);

        // Player 2 stats
        if (!_playerStats.ContainsKey(match.Player2Name))
        {
            _playerStats[match.Player2Name] = new PlayerStatistics(match.Player2Name);
        }
        _playerStats[match.Player2Name].AddMatch(match, 2);
    }

    /// <summary>
    /// A record is reported when the match value equals the player's stored best, so tying an
    /// earlier best also signals. For example, scoring 5000 when HighScore is already 5000 emits
    /// "High Score". A score of 0 or a level of 1 never counts.
    /// </summary>
    private void CheckForRecords(LocalMatchData match)
    {
        // Check Player 1 records
        var p1Stats = _playerStats[match.Player1Name];
        if (match.Player1Score == p1Stats.HighScore && match.Player1Score > 0)
        {
            EmitSignal(SignalName.NewRecord, "High Score", match.Player1Name, match.Player1Score.ToString());
        }
        if (match.Player1Level == p1Stats.HighestLevel && match.Player1Level > 1)
        {
            EmitSignal(SignalName.NewRecord, "Highest Level", match.Player1Name, match.Player1Level.ToString());
        }
        // Times within 0.1 of BestTime count as a match, so 62.05 against a best of 62.0 signals a
        // sprint record.
        if (match.GameMode == GameMode.Sprint && Math.Abs(match.Player1GameTime - p1Stats.BestTime) < 0.1f)
        {
            EmitSignal(SignalName.NewRecord, "Best Sprint Time", match.Player1Name, p1Stats.GetBestTimeFormatted());
        }

        // Check Player 2 records
        var p2Stats = _playerStats[match.Player2Name];
        if (match.Player2Score == p2Stats.HighScore && match.Player2Score > 0)
        {
            EmitSignal(SignalName.NewRecord, "High Score", match.Player2Name, match.Player2Score.ToString());
        }
        if (match.Player2Level == p2Stats.HighestLevel && match.Player2Level > 1)
        {
            EmitSignal(SignalName.NewRecord, "Highest Level", match.Player2Name, match.Player2Level.ToString());
        }
        if (match.GameMode == GameMode.Sprint && Math.Abs(match.Player2GameTime - p2Stats.BestTime) < 0.1f)
        {
            EmitSignal(SignalName.NewRecord, "Best Sprint Time", match.Player2Name, p2Stats.GetBestTimeFormatted());
        }
    }

    /// <summary>
    /// For example, with 1001 matches the single oldest by date is removed. The surviving list is
    /// newest-first, unlike the append order it had before.
    /// </summary>
    private void CleanupMatchHistory()
    {
        if (_matchHistory.Count > MAX_STORED_MATCHES)
        {
            // Keep only the most recent matches
            _matchHistory = _matchHistory
                .OrderByDescending(m => m.MatchDate)
                .Take(MAX_STORED_MATCHES)
                .ToList();

            GD.Print($"Cleaned up match history, kept {_matchHistory.Count} most recent matches");
        }
    }

    // Data Persistence
    private void SaveData()
    {
        // Both files are written in one try block, so a failure while writing stats leaves the
        // matches file already updated.
        try
        {
            // Save match history
            string matchesJson = JsonSerializer.Serialize(_matchHistory, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Write mode truncates the file. If opening fails, the null is skipped silently and
            // the success message below still prints.
            using var matchFile = FileAccess.Open(MATCHES_FILE, FileAccess.ModeFlags.Write);
            if (matchFile != null)
            {
                matchFile.StoreString(matchesJson);
                matchFile.Close();
            }

            // Save player statistics
            string statsJson = JsonSerializer.Serialize(_playerStats, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            using var statsFile = FileAccess.Open(STATS_FILE, FileAccess.ModeFlags.Write);
            if (statsFile != null)
            {
                statsFile.StoreString(statsJson);
                statsFile.Close();
            }

            GD.Print("Local stats saved successfully");
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to save local stats: {e.Message}");
        }
    }

    /// <summary>
    /// Each file is read independently; a missing file leaves that collection as it was.
    /// </summary>
    private void LoadData()
    {
        try
        {
            // Load match history
            if (FileAccess.FileExists(MATCHES_FILE))
            {
                using var matchFile = FileAccess.Open(MATCHES_FILE, FileAccess.ModeFlags.Read);
                if (matchFile != null)
                {
                    string matchesJson = matchFile.GetAsText();
                    matchFile.Close();

                    // Malformed JSON throws here, and the catch below then resets both
                    // collections, even one that had loaded correctly.
                    var loadedMatches = JsonSerializer.Deserialize<List<LocalMatchData>>(matchesJson);
                    if (loadedMatches != null)
                    {
                        _matchHistory = loadedMatches;
                    }
                }
            }

            // Load player statistics
            if (FileAccess.FileExists(STATS_FILE))
            {
                using var statsFile = FileAccess.Open(STATS_FILE, FileAccess.ModeFlags.Read);
                if (statsFile != null)
                {
                    string statsJson = statsFile.GetAsText();
                    statsFile.Close();

                    var loadedStats = JsonSerializer.Deserialize<Dictionary<string, PlayerStatistics>>(statsJson);
                    if (loadedStats != null)
                    {
                        _playerStats = loadedStats;
                    }
                }
            }

            GD.Print($"Local stats loaded: {_matchHistory.Count} matches, {_playerStats.Count} players");
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to load local stats: {e.Message}");
            // Falls back to empty collections so later queries and FinishMatch still work after a
            // failed load.
            _matchHistory = new List<LocalMatchData>();
            _playerStats = new Dictionary<string, PlayerStatistics>();
        }
    }

    // Query Methods
    public List<LocalMatchData> GetRecentMatches(int count = 10)
    {
        // A count larger than the history returns every match; a count of zero or less returns an
        // empty list.
        return _matchHistory
            .OrderByDescending(m => m.MatchDate)
            .Take(count)
            .ToList();
    }

    public List<LocalMatchData> GetMatchHistory()
    {
        // Sort by match date (most recent first)
        return _matchHistory.OrderByDescending(m => m.MatchDate).ToList();
    }

    public PlayerStatistics GetPlayerStats(string playerName)
    {
        // Returns null for a name that has never finished a match.
        return _playerStats.ContainsKey(playerName) ? _playerStats[playerName] : null;
    }

    public List<PlayerStatistics> GetAllPlayerStats()
    {
        return _playerStats.Values.OrderByDescending(p => p.TotalScore).ToList();
    }

    public List<PlayerStatistics> GetTopPlayers(int count = 10)
    {
        // Ties in win rate are broken by the number of matches played, higher first.
        return _playerStats.Values
            .OrderByDescending(p => p.WinRate)
            .ThenByDescending(p => p.TotalMatches)
            .Take(count)
            .ToList();
    }

    public List<PlayerStatistics> GetPlayersByScore(int count = 10)
    {
        return _playerStats.Values
            .OrderByDescending(p => p.HighScore)
            .Take(count)
            .ToList();
    }

    public List<PlayerStatistics> GetPlayersByPlayTime(int count = 10)
    {
        return _playerStats.Values
            .OrderByDescending(p => p.TotalPlayTime)
            .Take(count)
            .ToList();
    }

    // Utility Methods
    public Dictionary<string, object> GetSessionStats()
    {
        // DateTime.Today is local midnight, so the week window starts at midnight seven days back.
        // On the 10th it counts matches from the 3rd at 00:00 onward, covering eight calendar days
        // including today.
        var today = DateTime.Today;
        var todayMatches = _matchHistory.Where(m => m.MatchDate.Date == today).ToList();
        var weekMatches = _matchHistory.Where(m => m.MatchDate >= today.AddDays(-7)).ToList();

        // The boxed values mix ints, a nullable DateTime, a GameMode and a float, so callers must
        // cast by key.
        return new Dictionary<string, object>
        {
            ["TodaysMatches"] = todayMatches.Count,
            ["ThisWeekMatches"] = weekMatches.Count,
            ["TotalMatches"] = _matchHistory.Count,
            ["TotalPlayers"] = _playerStats.Count,
            ["LastMatch"] = _matchHistory.LastOrDefault()?.MatchDate,
            ["MostPlayedMode"] = GetMostPlayedMode(),
            ["AverageMatchDuration"] = GetAverageMatchDuration()
        };
    }

    private GameMode GetMostPlayedMode()
    {
        // An empty history reports Marathon by default.
        if (_matchHistory.Count == 0) return GameMode.Marathon;

        // OrderByDescending is stable, so modes with equal counts resolve to the one first seen in
        // the history.
        return _matchHistory
            .GroupBy(m => m.GameMode)
            .OrderByDescending(g => g.Count())
            .First().Key;
    }

    private float GetAverageMatchDuration()
    {
        if (_matchHistory.Count == 0) return 0f;
        // Averages MatchDuration over every stored match, which the cap keeps to at most 1000.
        return _matchHistory.Average(m => m.MatchDuration);
    }

    // Clear Data
    public void ClearAllData()
    {
        // Memory is cleared before the files are deleted, so listeners of StatsUpdated see empty
        // results.
        _matchHistory.Clear();
        _playerStats.Clear();

        if (FileAccess.FileExists(MATCHES_FILE))
        {
            DirAccess.RemoveAbsolute(MATCHES_FILE);
        }

        if (FileAccess.FileExists(STATS_FILE))
        {
            DirAccess.RemoveAbsolute(STATS_FILE);
        }

        EmitSignal(SignalName.StatsUpdated);
        GD.Print("All local stats cleared");
    }

    // Export Data
    public void ExportStats(string filePath)
    {
        try
        {
            // Bundles the raw history, the per-player stats and a fresh session summary, stamped
            // with the local export time.
            var exportData = new Dictionary<string, object>
            {
                ["ExportDate"] = DateTime.Now,
                ["Matches"] = _matchHistory,
                ["PlayerStats"] = _playerStats,
                ["SessionStats"] = GetSessionStats()
            };

            string json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // If the path cannot be opened, nothing is written or logged. Exceptions from
            // serializing or writing are logged instead of thrown.
            using var file = FileAccess.Open(filePath, FileAccess.ModeFlags.Write);
            if (file != null)
            {
                file.StoreString(json);
                file.Close();
                GD.Print($"Stats exported to: {filePath}");
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to export stats: {e.Message}");
        }
    }
}
