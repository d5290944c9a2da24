/*
 * Tracks one game session at a time for a game with a top field and a bottom field. It collects
 * counters during play and turns them into a result summary when the session ends.
 * StartGameSession puts a new GameSession in _currentSession, and UpdateGameProgress and the On*
 * hooks feed it. EndGameSession closes it, sends completed results to the backend and statistics
 * nodes, builds a summary with derived metrics and achievement candidates, emits signals and then
 * clears the session. Both service nodes may be null, and each use checks for that.
 */
using Godot;
using DuoBlock2.Classic.Core.Managers;
using System.Collections.Generic;

public partial class GameResultManager : Node
{
    /// <summary>
    /// Emitted by every EndGameSession call that finds a session, including sessions ended as not
    /// completed.
    /// </summary>
    [Signal]
    public delegate void GameCompletedEventHandler(string sessionToken, int score);
    
    /// <summary>
    /// The game mode is sent as the integer value of the GameMode enum.
    /// </summary>
    [Signal]
    public delegate void HighScoreAchievedEventHandler(int newScore, int oldScore, int gameMode);
    
    /// <summary>
    /// Old and new values are sent as strings so that integer scores and the one-decimal
    /// pieces-per-minute figure fit the same signal.
    /// </summary>
    [Signal]
    public delegate void PersonalBestAchievedEventHandler(string category, string newValue, string oldValue);
    
    private BackendManager _backendManager;
    private UserStatisticsService _statisticsService;
    /// <summary>
    /// Null between sessions and before the first StartGameSession; most public methods quietly do
    /// nothing while it is null.
    /// </summary>
    private GameSession _currentSession;
    
    public override void _Ready()
    {
        // Absolute scene-tree paths: if either node is missing, the field stays null and that
        // service is skipped for the node's lifetime.
        _backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
        _statisticsService = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        
        GD.Print($"GameResultManager initialized (Backend: {_backendManager != null}, Stats: {_statisticsService != null})");
    }
    
    public GameSession StartGameSession(GameMode gameMode)
    {
        // An unfinished session is ended as not completed, so it skips the backend and statistics
        // but still emits GameCompleted and runs the personal-best checks.
        if (_currentSession != null && !_currentSession.IsCompleted)
        {
            GD.PrintErr("Attempting to start new game session while one is already active");
            EndGameSession(false); // End incomplete session
        }
        
        _currentSession = new GameSession(gameMode);
        
        // Start backend session if available
        _backendManager?.StartGameSession(gameMode.ToDatabaseString());
        
        GD.Print($"Started new game session: {gameMode} with token {_currentSession.SessionToken}");
        return _currentSession;
    }
    
    /// <summary>
    /// The level is assigned rather than added, so callers pass the current level each time; it
    /// defaults to 1 when omitted.
    /// </summary>
    public void UpdateGameProgress(int topScore, int bottomScore, int topLines, int bottomLines, int level = 1)
    {
        if (_currentSession == null)
        {
            GD.PrintErr("No active game session to update");
            return;
        }
        
        _currentSession.UpdateScore(topScore, bottomScore);
        _currentSession.UpdateLines(topLines, bottomLines);
        _currentSession.LevelReached = level;
    }
    
    public void OnPiecePlaced()
    {
        // Each gameplay hook does nothing when no session is active, so events fired outside a
        // session are dropped.
        _currentSession?.IncrementPiecePlaced();
    }
    
    public void OnTetrisCleared()
    {
        _currentSession?.IncrementTetris();
    }
    
    public void OnComboAchieved(int comboLength)
    {
        _currentSession?.UpdateMaxCombo(comboLength);
    }
    
    public void OnRotationUsed()
    {
        _currentSession?.IncrementRotation();
    }
    
    public void OnMiddleLineMoved()
    {
        _currentSession?.IncrementMiddleLineMovement();
    }
    
    public void OnSpecialPieceUsed()
    {
        _currentSession?.IncrementSpecialPiece();
    }
    
    /// <summary>
    /// The order matters: close locally, report, update statistics, summarize, signal, check
    /// personal bests, and clear the field last. Every step before the clear reads _currentSession.
    /// </summary>
    public GameResultSummary EndGameSession(bool completed = true)
    {
        if (_currentSession == null)
        {
            GD.PrintErr("No active game session to end");
            return null;
        }
        
        // End the session locally
        _currentSession.EndSession(completed);
        
        // Send results to backend
        if (_backendManager != null && completed)
        {
            // Only completed sessions reach the backend, so the IsCompleted value passed here
            // follows from the completed flag given to EndSession.
            _backendManager.EndGameSession(
                _currentSession.Score,
                _currentSession.LinesCleared,
                _currentSession.LevelReached,
                _currentSession.PlayTimeSeconds,
                _currentSession.PiecesPlaced,
                _currentSession.TetrisCount,
                _currentSession.MaxCombo,
                _currentSession.IsCompleted
            );
        }
        
        // Update local statistics
        if (_statisticsService != null && completed)
        {
            // This runs before CheckPersonalBests, so the stored statistics read there have
            // already been through this session's processing.
            _statisticsService.ProcessGameSession(_currentSession);
        }
        
        // Create game result summary
        var summary = CreateGameResultSummary(_currentSession);
        
        // Emit completion signal
        EmitSignal(SignalName.GameCompleted, _currentSession.SessionToken, _currentSession.Score);
        
        // Check for achievements and personal bests
        CheckPersonalBests(summary);
        
        var completedSession = _currentSession;
        // After clearing, IsGameActive is false, and a second EndGameSession call logs an error
        // and returns null.
        _currentSession = null;
        
        GD.Print($"Game session ended: Score {completedSession.Score}, Lines {completedSession.LinesCleared}, Time {completedSession.PlayTimeSeconds}s");
        
        return summary;
    }
    
    private GameResultSummary CreateGameResultSummary(GameSession session)
    {
        // The summary copies the session's values; when EndedAt is unset, the current UTC time is
        // used instead.
        var summary = new GameResultSummary
        {
            GameMode = session.GameMode,
            Score = session.Score,
            TopFieldScore = session.TopFieldScore,
            BottomFieldScore = session.BottomFieldScore,
            LinesCleared = session.LinesCleared,
            TopFieldLines = session.TopFieldLines,
            BottomFieldLines = session.BottomFieldLines,
            LevelReached = session.LevelReached,
            PlayTimeSeconds = session.PlayTimeSeconds,
            PiecesPlaced = session.PiecesPlaced,
            TetrisCount = session.TetrisCount,
            MaxCombo = session.MaxCombo,
            RotationsUsed = session.RotationsUsed,
            MiddleLineMovements = session.MiddleLineMovements,
            SpecialPiecesUsed = session.SpecialPiecesUsed,
            IsCompleted = session.IsCompleted,
            SessionToken = session.SessionToken,
            StartedAt = session.StartedAt,
            EndedAt = session.EndedAt ?? System.DateTime.UtcNow
        };
        
        // Calculate performance metrics
        CalculatePerformanceMetrics(summary);
        
        // Determine achievement candidates
        IdentifyAchievementCandidates(summary);
        
        return summary;
    }
    
    /// <summary>
    /// A metric whose divisor is zero keeps its default value, except FieldBalance, which falls
    /// back to 0.5.
    /// </summary>
    private void CalculatePerformanceMetrics(GameResultSummary summary)
    {
        // Calculate pieces per minute
        if (summary.PlayTimeSeconds > 0)
        {
            // Play time is turned into fractional minutes. For example, 90 pieces in 45 seconds
            // gives 90 / 0.75 = 120 pieces per minute.
            summary.PiecesPerMinute = summary.PiecesPlaced / (summary.PlayTimeSeconds / 60f);
        }
        
        // Calculate lines per minute
        if (summary.PlayTimeSeconds > 0)
        {
            summary.LinesPerMinute = summary.LinesCleared / (summary.PlayTimeSeconds / 60f);
        }
        
        // Calculate efficiency metrics
        if (summary.PiecesPlaced > 0)
        {
            summary.ScorePerPiece = (float)summary.Score / summary.PiecesPlaced;
        }
        
        // Calculate field balance (how evenly balanced were top and bottom fields)
        if (summary.TopFieldScore + summary.BottomFieldScore > 0)
        {
            // This is the top field's share of the combined score. With a top score of 3000 and a
            // bottom score of 1000, the result is 3000 / 4000 = 0.75.
            summary.FieldBalance = (float)summary.TopFieldScore / (summary.TopFieldScore + summary.BottomFieldScore);
        }
        else
        {
            summary.FieldBalance = 0.5f; // Perfect balance if no score
        }
        
        // Calculate rotation efficiency
        if (summary.PiecesPlaced > 0)
        {
            summary.RotationEfficiency = (float)summary.RotationsUsed / summary.PiecesPlaced;
        }
        
        // Calculate tetris efficiency
        if (summary.LinesCleared > 0)
        {
            // Each tetris is counted as four lines. With 5 tetrises and 25 lines cleared, the rate
            // is 20 / 25 = 0.8.
            summary.TetrisRate = (float)(summary.TetrisCount * 4) / summary.LinesCleared;
        }
    }
    
    /// <summary>
    /// A fresh list is built on each call, and the thresholds are checked independently. A score of
    /// 600000 therefore adds both high_scorer_100k and high_scorer_500k.
    /// </summary>
    private void IdentifyAchievementCandidates(GameResultSummary summary)
    {
        summary.AchievementCandidates = new List<string>();
        
        // Score-based achievements
        if (summary.Score >= 100000)
        {
            summary.AchievementCandidates.Add("high_scorer_100k");
        }
        
        if (summary.Score >= 500000)
        {
            summary.AchievementCandidates.Add("high_scorer_500k");
        }
        
        if (summary.Score >= 1000000)
        {
            summary.AchievementCandidates.Add("high_scorer_1m");
        }
        
        // Speed achievements
        if (summary.GameMode == GameMode.Sprint && summary.PlayTimeSeconds < 120) // Under 2 minutes
        {
            summary.AchievementCandidates.Add("speed_demon");
        }
        
        // Marathon achievements
        if (summary.PlayTimeSeconds > 1800) // Over 30 minutes
        {
            summary.AchievementCandidates.Add("marathon_runner");
        }
        
        // Tetris achievements
        if (summary.TetrisCount >= 10)
        {
            summary.AchievementCandidates.Add("tetris_master");
        }
        
        // The comparison is strict, so a rate of exactly 0.8 does not qualify.
        if (summary.TetrisRate > 0.8f) // 80% of lines cleared with tetris
        {
            summary.AchievementCandidates.Add("tetris_purist");
        }
        
        // Combo achievements
        if (summary.MaxCombo >= 8)
        {
            summary.AchievementCandidates.Add("combo_king");
        }
        
        if (summary.MaxCombo >= 15)
        {
            summary.AchievementCandidates.Add("combo_master");
        }
        
        // Balance achievements
        if (System.Math.Abs(summary.FieldBalance - 0.5f) < 0.05f && summary.Score > 10000) // Well balanced
        {
            summary.AchievementCandidates.Add("balance_master");
        }
        
        // Efficiency achievements
        if (summary.PiecesPerMinute > 120f) // 2 PPS
        {
            summary.AchievementCandidates.Add("speed_builder");
        }
        
        if (summary.ScorePerPiece > 1000f)
        {
            summary.AchievementCandidates.Add("efficiency_expert");
        }
        
        // Special achievements
        if (summary.RotationsUsed == 0 && summary.Score > 50000) // No rotations used but good score
        {
            // This requires zero rotations together with a score above 50000.
            summary.AchievementCandidates.Add("no_rotation_master");
        }
        
        if (summary.SpecialPiecesUsed >= 20)
        {
            summary.AchievementCandidates.Add("special_piece_lover");
        }
    }
    
    /// <summary>
    /// The summary is compared with stored statistics. Best pieces per minute is the only value
    /// written back here; the other bests only raise signals.
    /// </summary>
    private void CheckPersonalBests(GameResultSummary summary)
    {
        if (_statisticsService == null) return;
        
        // Check highest score
        var currentHighScore = _statisticsService.GetStat("highest_score", 0);
        // The comparison is strict, so tying the stored high score raises no signal.
        if (summary.Score > currentHighScore)
        {
            EmitSignal(SignalName.HighScoreAchieved, summary.Score, currentHighScore, (int)summary.GameMode);
            EmitSignal(SignalName.PersonalBestAchieved, "highest_score", summary.Score.ToString(), currentHighScore.ToString());
        }
        
        // Check max combo
        var currentMaxCombo = _statisticsService.GetStat("max_combo", 0);
        if (summary.MaxCombo > currentMaxCombo)
        {
            EmitSignal(SignalName.PersonalBestAchieved, "max_combo", summary.MaxCombo.ToString(), currentMaxCombo.ToString());
        }
        
        // Check mode-specific bests
        switch (summary.GameMode)
        {
            case GameMode.Sprint:
                // Defaulting to int.MaxValue makes the first sprint with a finite time count as a
                // best when no time is stored yet.
                var currentBestTime = _statisticsService.GetStat("best_sprint_time", int.MaxValue);
                if (summary.PlayTimeSeconds < currentBestTime)
                {
                    EmitSignal(SignalName.PersonalBestAchieved, "best_sprint_time", 
                              summary.PlayTimeSeconds.ToString(), currentBestTime.ToString());
                }
                break;
                
            // Modes other than Sprint and Marathon have no mode-specific best.
            case GameMode.Marathon:
                var currentHighestLevel = _statisticsService.GetStat("highest_marathon_level", 0);
                if (summary.LevelReached > currentHighestLevel)
                {
                    EmitSignal(SignalName.PersonalBestAchieved, "highest_marathon_level", 
                              summary.LevelReached.ToString(), currentHighestLevel.ToString());
                }
                break;
        }
        
        // Check efficiency bests
        var currentBestPPM = _statisticsService.GetStat("best_pieces_per_minute", 0f);
        // The old value is read before SetStat overwrites it, so the signal can report both the
        // new and the previous figure.
        if (summary.PiecesPerMinute > currentBestPPM)
        {
            _statisticsService.SetStat("best_pieces_per_minute", summary.PiecesPerMinute);
            EmitSignal(SignalName.PersonalBestAchieved, "best_pieces_per_minute", 
                      summary.PiecesPerMinute.ToString("F1"), currentBestPPM.ToString("F1"));
        }
    }
    
    public GameSession GetCurrentSession()
    {
        return _currentSession;
    }
    
    public bool IsGameActive()
    {
        // A session that has ended but is still held would read as inactive. In practice,
        // EndGameSession clears the field right away.
        return _currentSession != null && !_currentSession.IsCompleted;
    }
    
    public void PauseGame()
    {
        // Pausing and resuming only record UTC timestamps as strings in the session's extra data;
        // this class does not stop any counters.
        _currentSession?.SetAdditionalData("paused_at", System.DateTime.UtcNow.ToString());
    }
    
    public void ResumeGame()
    {
        _currentSession?.SetAdditionalData("resumed_at", System.DateTime.UtcNow.ToString());
    }
    
    // Additional tracking methods for detailed analysis
    
    public void SetGameMetadata(string key, object value)
    {
        // Values are attached only while a session exists; calls made without one are dropped.
        _currentSession?.SetAdditionalData(key, value);
    }
    
    public T GetGameMetadata<T>(string key, T defaultValue = default(T))
    {
        if (_currentSession != null)
        {
            // With no active session, the caller's default is returned unchanged.
            return _currentSession.GetAdditionalData<T>(key, defaultValue);
        }
        return defaultValue;
    }
}
