// GameDataManager.cs
using Godot;
using System;
using System.Collections.Generic;
using DuoBlock2.Classic.Core.Managers;

namespace DuoBlock2.Scripts;

public partial class GameDataManager : Node
{
    /// <summary>
    /// Raised once from InitializeServices during _Ready, before this node subscribes to any
    /// service, so only listeners connected before this node becomes ready will receive it.
    /// </summary>
    [Signal]
    public delegate void GameDataInitializedEventHandler();
    
    /// <summary>
    /// The game mode arrives as the integer value of GameMode, and listeners cast it back.
    /// </summary>
    [Signal]
    public delegate void GameSessionStartedEventHandler(string sessionToken, int gameMode);
    
    /// <summary>
    /// Emitted by EndGame before any backend sync, statistics, achievement or leaderboard work
    /// runs, so listeners see the session end before those updates happen.
    /// </summary>
    [Signal]
    public delegate void GameSessionEndedEventHandler(string sessionToken, int score, bool completed);
    
    /// <summary>
    /// Both the backend and the statistics service feed this one signal, with a null value replaced
    /// by "0", so listeners get a single stream of updates.
    /// </summary>
    [Signal]
    public delegate void StatisticUpdatedEventHandler(string statName, string value);
    
    [Signal]
    public delegate void AchievementUnlockedEventHandler(string achievementKey);
    
    /// <summary>
    /// leaderboardType is the integer value of LeaderboardType, passed on unchanged from the
    /// leaderboard service.
    /// </summary>
    [Signal]
    public delegate void LeaderboardRankChangedEventHandler(int leaderboardType, int newRank, int oldRank);
    
    [Signal]
    public delegate void PersonalBestAchievedEventHandler(string category, string newValue, string oldValue);

    /// <summary>
    /// Holds the first instance that reached _Ready; later duplicates free themselves and never
    /// replace it.
    /// </summary>
    private static GameDataManager _instance;
    
    // Service References
    private BackendManager _backendManager;
    /// <summary>
    /// Each service reference may stay null when its node is absent under /root/Main, and every
    /// public method below checks for that.
    /// </summary>
    private UserStatisticsService _statisticsService;
    private GameResultManager _resultManager;
    private LeaderboardService _leaderboardService;
    
    /// <summary>
    /// Set to true once InitializeServices has run, whether or not any service was found; only
    /// StartGame and EndGame check it.
    /// </summary>
    private bool _isInitialized = false;

    public static GameDataManager Instance => _instance;

    /// <summary>
    /// A duplicate instance queues itself for freeing and returns before looking up services or
    /// subscribing, so only the singleton ever reacts to service signals.
    /// </summary>
    public override void _Ready()
    {
        // Ensure only one instance exists
        if (_instance != null && _instance != this)
        {
            QueueFree();
            return;
        }
        
        _instance = this;
        InitializeServices();
        ConnectSignals();
        
        GD.Print("GameDataManager initialized as singleton");
    }

    /// <summary>
    /// Looks services up by fixed absolute paths, so they must already be in the tree under
    /// /root/Main when this node becomes ready, or their features silently fall back to defaults.
    /// </summary>
    private void InitializeServices()
    {
        // Get service references
        _backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
        _statisticsService = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        _resultManager = GetNodeOrNull<GameResultManager>("/root/Main/GameResultManager");
        _leaderboardService = GetNodeOrNull<LeaderboardService>("/root/Main/LeaderboardService");
        
        // Marked initialized even when every lookup failed; the fallbacks elsewhere handle the
        // missing services.
        _isInitialized = true;
        
        // Emit initialization complete
        EmitSignal(SignalName.GameDataInitialized);
        
        GD.Print($"🎮 GameDataManager: Initialized with services - Backend: {_backendManager != null}, Stats: {_statisticsService != null}, Results: {_resultManager != null}, Leaderboard: {_leaderboardService != null}");
        
        // Debug: List all root children
        var rootChildren = GetTree().Root.GetChildren();
        GD.Print($"🔍 Root children:");
        foreach (var child in rootChildren)
        {
            GD.Print($"  - {child.Name} ({child.GetType().Name})");
        }
        
        // Debug info
        if (_backendManager != null)
        {
            GD.Print($"🔐 Backend Status - Logged in: {_backendManager.IsLoggedIn}, Online: {_backendManager.IsOnline}");
        }
        else
        {
            GD.Print($"🔐 Backend Manager not found - running in offline mode");
        }
    }

    /// <summary>
    /// Subscribes only to services that were found, so a missing service simply means its events
    /// never reach this manager.
    /// </summary>
    private void ConnectSignals()
    {
        // Backend signals
        if (_backendManager != null)
        {
            _backendManager.UserLoggedIn += OnUserLoggedIn;
            _backendManager.UserLoggedOut += OnUserLoggedOut;
            _backendManager.AchievementUnlocked += OnAchievementUnlocked;
            _backendManager.StatisticUpdated += OnStatisticUpdated;
        }

        // Statistics service signals
        if (_statisticsService != null)
        {
            _statisticsService.StatisticUpdated += OnStatisticUpdatedFromService;
            _statisticsService.AchievementProgress += OnAchievementProgress;
        }

        // Game result signals
        if (_resultManager != null)
        {
            _resultManager.GameCompleted += OnGameCompleted;
            _resultManager.HighScoreAchieved += OnHighScoreAchieved;
            _resultManager.PersonalBestAchieved += OnPersonalBestAchieved;
        }

        // Leaderboard signals
        if (_leaderboardService != null)
        {
            _leaderboardService.RankingUpdated += OnLeaderboardRankChanged;
        }
    }

    // =========================================================
    // GAME SESSION MANAGEMENT
    // =========================================================

    public GameSession StartGame(GameMode gameMode)
    {
        // Returns null rather than throwing, so callers must null-check the session before using
        // it.
        if (!_isInitialized)
        {
            GD.PrintErr("GameDataManager not initialized, cannot start game");
            return null;
        }

        if (_resultManager == null)
        {
            GD.PrintErr("GameDataManager: ResultManager not available");
            return null;
        }

        // The result manager owns the session; this manager only announces it, and no signal is
        // raised when it returns null.
        var session = _resultManager.StartGameSession(gameMode);
        if (session != null)
        {
            // Convert enum to int for signal serialization
            EmitSignal(SignalName.GameSessionStarted, session.SessionToken, (int)gameMode);
            GD.Print($"Started game session: {gameMode}");
        }

        return session;
    }

    /// <summary>
    /// The steps after a non-null summary run in a fixed order: announce the end, send to the
    /// backend, update personal bests, track achievements, then update leaderboards.
    /// </summary>
    public GameResultSummary EndGame(bool completed = true)
    {
        if (!_isInitialized)
        {
            GD.PrintErr("GameDataManager not initialized, cannot end game");
            return null;
        }

        if (_resultManager == null)
        {
            GD.PrintErr("GameDataManager: ResultManager not available");
            return null;
        }

        // A null summary skips every follow-up step and is returned as is.
        var summary = _resultManager.EndGameSession(completed);
        if (summary != null)
        {
            EmitSignal(SignalName.GameSessionEnded, summary.SessionToken, summary.Score, summary.IsCompleted);
            GD.Print($"🔍 GameDataManager.EndGame: About to send session to backend. User logged in: {IsUserLoggedIn()}");
            
            // Send session to backend if user is logged in
            SendGameSessionToBackend(summary);
            
            GD.Print($"🔍 GameDataManager.EndGame: Updating game statistics...");
            // Update local statistics
            UpdateGameStatistics(summary);
            
            // Track achievements for game completion
            var achievementManager = GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager");
            if (achievementManager != null)
            {
                // Reports one completion per ended session, with the summary values passed
                // straight through.
                achievementManager.TrackGameCompleted(
                    summary.GameMode,
                    summary.Score,
                    summary.LinesCleared,
                    summary.LevelReached,
                    summary.PlayTimeSeconds,
                    ""  // No special condition
                );
                
                // Track Tetris clears if any
                for (int i = 0; i < summary.TetrisCount; i++)
                {
                    achievementManager.TrackTetrisCleared();
                }
            }
            
            // Update leaderboards
            UpdateLeaderboards(summary);
        }

        return summary;
    }

    public GameSession GetCurrentGame()
    {
        // Null when no result manager exists, as well as whatever the manager returns when no
        // session is running.
        return _resultManager?.GetCurrentSession();
    }

    public bool IsGameActive()
    {
        return _resultManager?.IsGameActive() ?? false;
    }

    // =========================================================
    // GAME PROGRESS TRACKING
    // =========================================================

    public void UpdateGameProgress(int topScore, int bottomScore, int topLines, int bottomLines, int level = 1)
    {
        // These progress forwarders do nothing when the result manager is missing and, unlike
        // StartGame, do not check the initialized flag.
        _resultManager?.UpdateGameProgress(topScore, bottomScore, topLines, bottomLines, level);
    }

    public void OnPiecePlaced()
    {
        _resultManager?.OnPiecePlaced();
    }

    public void OnTetrisCleared()
    {
        _resultManager?.OnTetrisCleared();
    }

    public void OnComboAchieved(int comboLength)
    {
        _resultManager?.OnComboAchieved(comboLength);
    }

    public void OnRotationUsed()
    {
        _resultManager?.OnRotationUsed();
    }

    public void OnMiddleLineMoved()
    {
        _resultManager?.OnMiddleLineMoved();
    }

    public void OnSpecialPieceUsed()
    {
        _resultManager?.OnSpecialPieceUsed();
    }

    // =========================================================
    // STATISTICS ACCESS
    // =========================================================

    public T GetStatistic<T>(string statName, T defaultValue = default(T))
    {
        // Without a statistics service the caller's default comes back, so
        // GetStatistic<int>("total_score", 0) yields 0 offline.
        if (_statisticsService != null)
        {
            return _statisticsService.GetStat<T>(statName, defaultValue);
        }
        return defaultValue;
    }

    public Dictionary<string, object> GetAllStatistics()
    {
        return _statisticsService?.GetAllStats() ?? new Dictionary<string, object>();
    }

    public Dictionary<string, StatisticDefinition> GetStatisticDefinitions()
    {
        return _statisticsService?.GetStatDefinitions() ?? new Dictionary<string, StatisticDefinition>();
    }

    public List<(string Name, object Value, StatisticDefinition Definition)> GetStatisticsByCategory(string category)
    {
        return _statisticsService?.GetStatsByCategory(category) ?? new List<(string, object, StatisticDefinition)>();
    }

    public string FormatStatistic(string statName, object value)
    {
        // Falls back in order: the service's formatted text, then the raw value's ToString, then
        // "0" when the value itself is null.
        return _statisticsService?.FormatStatistic(statName, value) ?? value?.ToString() ?? "0";
    }

    // =========================================================
    // LEADERBOARD ACCESS
    // =========================================================

    public void GetLeaderboard(LeaderboardType type, string gameMode = null, TimePeriod period = TimePeriod.AllTime)
    {
        // Returns nothing itself; any data the service holds afterwards is read through
        // GetCachedLeaderboard.
        _leaderboardService?.GetLeaderboard(type, gameMode, period);
    }

    public List<LeaderboardEntry> GetCachedLeaderboard(LeaderboardType type, string gameMode = null, TimePeriod period = TimePeriod.AllTime)
    {
        return _leaderboardService?.GetCachedLeaderboard(type, gameMode, period) ?? new List<LeaderboardEntry>();
    }

    public int GetUserRank(LeaderboardType type, string gameMode = null)
    {
        // -1 stands for no rank when the leaderboard service is missing.
        return _leaderboardService?.GetUserRank(type, gameMode) ?? -1;
    }

    /// <summary>
    /// Null when the leaderboard service is missing.
    /// </summary>
    public LeaderboardEntry? GetUserLeaderboardEntry(LeaderboardType type, string gameMode = null)
    {
        return _leaderboardService?.GetUserEntry(type, gameMode);
    }

    public Dictionary<string, int> GetLeaderboardSummary()
    {
        return _leaderboardService?.GetLeaderboardSummary() ?? new Dictionary<string, int>();
    }

    // =========================================================
    // ACHIEVEMENT INTEGRATION
    // =========================================================

    public void UnlockAchievement(string achievementKey)
    {
        // Goes directly to the backend; no local signal is raised here, only when the backend
        // reports the unlock through OnAchievementUnlocked.
        _backendManager?.UnlockAchievement(achievementKey);
    }

    public void UpdateAchievementProgress(string achievementKey, int progress)
    {
        _backendManager?.UpdateAchievementProgress(achievementKey, progress);
    }

    // =========================================================
    // USER STATUS
    // =========================================================

    public bool IsUserLoggedIn()
    {
        return _backendManager?.IsLoggedIn ?? false;
    }

    public BackendUser GetCurrentUser()
    {
        return _backendManager?.CurrentUser;
    }

    public bool IsOnline()
    {
        return _backendManager?.IsOnline ?? false;
    }

    // =========================================================
    // DATA SYNC & CLOUD OPERATIONS
    // =========================================================

    public void SetGameMetadata(string key, object value)
    {
        _resultManager?.SetGameMetadata(key, value);
    }

    public T GetGameMetadata<T>(string key, T defaultValue = default(T))
    {
        if (_resultManager != null)
        {
            return _resultManager.GetGameMetadata<T>(key, defaultValue);
        }
        return defaultValue;
    }

    public void ForceSync()
    {
        _backendManager?.ForceSyncAll();
    }

    public void RefreshLeaderboards()
    {
        _leaderboardService?.RefreshAllLeaderboards();
    }

    /// <summary>
    /// Clears local statistics and local leaderboards only; no backend call is made and the current
    /// game session is left alone.
    /// </summary>
    public void ResetAllData()
    {
        _statisticsService?.ResetAllStatistics();
        _leaderboardService?.ClearLocalLeaderboards();
        
        GD.Print("All local game data has been reset");
    }

    // =========================================================
    // EVENT HANDLERS
    // =========================================================

    private void OnUserLoggedIn(string username)
    {
        // Reload user-specific data after login
        GD.Print($"User logged in: {username}");
        
        // Refresh leaderboards for this user
        RefreshLeaderboards();
    }

    /// <summary>
    /// Clears the leaderboard cache so entries loaded for the previous user are not shown after
    /// logout.
    /// </summary>
    private void OnUserLoggedOut()
    {
        GD.Print("User logged out");
        
        // Clear user-specific cached data
        _leaderboardService?.ClearCache();
    }

    /// <summary>
    /// Backend statistic updates are re-emitted under this manager's own signal.
    /// </summary>
    private void OnStatisticUpdated(string statName, string value)
    {
        EmitSignal(SignalName.StatisticUpdated, statName, value ?? "0");
    }

    /// <summary>
    /// Statistics-service updates go out on the same signal as backend updates.
    /// </summary>
    private void OnStatisticUpdatedFromService(string statName, string value)
    {
        EmitSignal(SignalName.StatisticUpdated, statName, value ?? "0");
    }

    private void OnAchievementUnlocked(string achievementKey)
    {
        EmitSignal(SignalName.AchievementUnlocked, achievementKey);
        GD.Print($"Achievement unlocked: {achievementKey}");
    }

    /// <summary>
    /// Progress reported by the local statistics service is pushed to the backend, or dropped when
    /// there is none.
    /// </summary>
    private void OnAchievementProgress(string achievementKey, int progress)
    {
        // Update backend with progress
        _backendManager?.UpdateAchievementProgress(achievementKey, progress);
    }

    private void OnGameCompleted(string sessionToken, int score)
    {
        GD.Print($"Game completed - Token: {sessionToken}, Score: {score}");
    }

    private void OnHighScoreAchieved(int newScore, int oldScore, int gameModeInt)
    {
        // The signal carries the mode as an int, so it is cast back only for the log text.
        GameMode gameMode = (GameMode)gameModeInt;
        GD.Print($"New high score in {gameMode}: {newScore} (previous: {oldScore})");
        
        // The thresholds are checked independently, so a new high score of 600,000 requests both
        // the 100k and 500k unlocks in the same call, and this runs again on every later high
        // score.
        if (newScore >= 100000)
        {
            UnlockAchievement("high_scorer_100k");
        }
        if (newScore >= 500000)
        {
            UnlockAchievement("high_scorer_500k");
        }
        if (newScore >= 1000000)
        {
            UnlockAchievement("high_scorer_1m");
        }
    }

    private void OnPersonalBestAchieved(string category, string newValue, string oldValue)
    {
        EmitSignal(SignalName.PersonalBestAchieved, category, newValue, oldValue);
        GD.Print($"Personal best achieved in {category}: {newValue} (previous: {oldValue})");
    }

    private void OnLeaderboardRankChanged(int leaderboardType, int newRank, int oldRank)
    {
        // Forwarded with the raw int so the signal signature matches the service's; the cast below
        // is only for readable logging.
        EmitSignal(SignalName.LeaderboardRankChanged, leaderboardType, newRank, oldRank);
        var lbType = (LeaderboardType)leaderboardType;
        GD.Print($"Leaderboard rank changed for {lbType}: {newRank} (previous: {oldRank})");
    }

    // =========================================================
    // BACKEND INTEGRATION
    // =========================================================

    private void SendGameSessionToBackend(GameResultSummary summary)
    {
        // Check if BackendManager is available
        if (_backendManager == null)
        {
            GD.Print($"⚠️ BackendManager not available, skipping backend sync");
            return;
        }

        // Guest or offline play skips the backend entirely, and the rest of EndGame still runs.
        if (!_backendManager.IsLoggedIn)
        {
            GD.Print($"⚠️ User not logged in to backend, skipping backend sync");
            return;
        }

        try
        {
            GD.Print($"🔍 Starting backend session: GameMode={summary.GameMode}, GameModeString={summary.GameMode.ToDatabaseString()}");
            
            // Start session on backend
            _backendManager.StartGameSession(summary.GameMode.ToDatabaseString());
            GD.Print($"🔍 Backend session started successfully");

            GD.Print($"🔍 Ending backend session with: Score={summary.Score}, Lines={summary.LinesCleared}, Level={summary.LevelReached}");
            // End session with results
            _backendManager.EndGameSession(
                summary.Score,
                summary.LinesCleared,
                summary.LevelReached,
                summary.PlayTimeSeconds,
                summary.PiecesPlaced,
                summary.TetrisCount,
                summary.MaxCombo,
                summary.IsCompleted
            );
            GD.Print($"🔍 Backend session ended successfully");

            GD.Print($"✅ Game session sent to backend: {summary.GameMode} - Score: {summary.Score}, Time: {summary.PlayTimeSeconds}s");
        }
        catch (Exception ex)
        {
            // Exceptions are only logged, so a failed backend sync never stops EndGame from
            // updating local statistics and leaderboards.
            GD.PrintErr($"❌ Failed to send game session to backend: {ex.Message}");
            GD.PrintErr($"❌ Stack trace: {ex.StackTrace}");
        }
    }

    private void UpdateGameStatistics(GameResultSummary summary)
    {
        if (_statisticsService == null) return;
        
        // The totals (games, play time in whole seconds, score, lines, Tetris clears) were already
        // added by UserStatisticsService.ProcessGameSession when the result manager ended the session.
        
        // Update personal bests
        var currentHighScore = _statisticsService.GetStat<int>("highest_score", 0);
        if (summary.Score > currentHighScore)
        {
            _statisticsService.SetStat("highest_score", summary.Score);
        }
        
        // Update mode-specific personal bests
        switch (summary.GameMode)
        {
            case GameMode.Marathon:
                // Marathon keeps the most lines: stored 120 and a new run of 150 stores 150, while
                // 110 leaves 120.
                var currentMarathonLines = _statisticsService.GetStat<int>("best_marathon_lines", 0);
                if (summary.LinesCleared > currentMarathonLines)
                {
                    _statisticsService.SetStat("best_marathon_lines", summary.LinesCleared);
                }
                break;
                
            case GameMode.Sprint:
                // Sprint time is lower-is-better, and the int.MaxValue default makes the first
                // completed sprint always count. With stored 95 seconds, a completed 88 stores 88,
                // while an unfinished 80 is ignored.
                var currentSprintTime = _statisticsService.GetStat<int>("best_sprint_time", int.MaxValue);
                if (summary.PlayTimeSeconds < currentSprintTime && summary.IsCompleted)
                {
                    _statisticsService.SetStat("best_sprint_time", summary.PlayTimeSeconds);
                }
                break;
        }
        
        GD.Print($"✅ Game statistics updated: Games: {_statisticsService.GetStat<int>("total_games_played")}, Total Score: {_statisticsService.GetStat<int>("total_score")}");
    }

    private void UpdateLeaderboards(GameResultSummary summary)
    {
        // Leaderboards are touched only for logged-in users, so guest games never reach the local
        // leaderboard cache.
        if (!IsUserLoggedIn()) return;
        
        // Update relevant leaderboards based on game mode
        _leaderboardService?.UpdateLocalScore(LeaderboardType.HighScore, summary.GameMode.ToDatabaseString(), summary.Score);
        
        switch (summary.GameMode)
        {
            case GameMode.Marathon:
                _leaderboardService?.UpdateLocalScore(LeaderboardType.MarathonLines, "marathon", summary.LinesCleared);
                break;
            case GameMode.Sprint:
                // The sprint board receives play time in seconds as its value rather than the
                // score.
                _leaderboardService?.UpdateLocalScore(LeaderboardType.SprintTime, "sprint", summary.PlayTimeSeconds);
                break;
        }
        
        GD.Print($"Updated leaderboards for {summary.GameMode}");
    }

    // =========================================================
    // DEBUG AND UTILITIES
    // =========================================================

    public string GetGameSummary()
    {
        // Reads totals through GetStatistic, so every figure is 0 when no statistics service
        // exists.
        var stats = GetAllStatistics();
        var gamesPlayed = GetStatistic<int>("total_games_played", 0);
        var totalScore = GetStatistic<int>("total_score", 0);
        var playTime = GetStatistic<int>("total_play_time", 0);
        
        // The labels are German, and N0 adds group separators for the current culture, for example
        // 1,234,567.
        return $"Spiele: {gamesPlayed}, Score: {totalScore:N0}, Zeit: {FormatTime(playTime)}";
    }

    /// <summary>
    /// Below a minute the value is plain seconds, for example 45 gives "45s". Below an hour it is
    /// minutes:seconds, for example 125 gives "2:05". Otherwise hours:minutes:seconds, for example
    /// 3725 gives minutes 62 and seconds 5, then hours 1 and minutes 2, so "1:02:05".
    /// </summary>
    private string FormatTime(int totalSeconds)
    {
        if (totalSeconds < 60) return $"{totalSeconds}s";
        
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        
        if (minutes < 60) return $"{minutes}:{seconds:D2}";
        
        var hours = minutes / 60;
        minutes = minutes % 60;
        
        return $"{hours}:{minutes:D2}:{seconds:D2}";
    }

    public Dictionary<string, object> GetDebugInfo()
    {
        // Meant as a snapshot for debugging; every entry falls back to a default when its service
        // is missing.
        return new Dictionary<string, object>
        {
            ["is_initialized"] = _isInitialized,
            ["is_logged_in"] = IsUserLoggedIn(),
            ["is_online"] = IsOnline(),
            ["is_game_active"] = IsGameActive(),
            ["current_user"] = GetCurrentUser()?.Username ?? "None",
            ["total_games"] = GetStatistic<int>("total_games_played", 0),
            ["cached_leaderboards"] = _leaderboardService?.GetCachedLeaderboard(LeaderboardType.HighScore).Count ?? 0
        };
    }

    public override void _ExitTree()
    {
        // The check keeps a duplicate that freed itself in _Ready from clearing the live
        // singleton's reference when it leaves the tree.
        if (_instance == this)
        {
            _instance = null;
        }
    }
}
