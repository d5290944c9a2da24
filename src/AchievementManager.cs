using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Manages achievements, progress tracking, and notifications
/// </summary>
public partial class AchievementManager : Node
{
    [Signal]
    public delegate void AchievementUnlockedEventHandler(string achievementId);
    
    [Signal]
    public delegate void AchievementProgressEventHandler(string achievementId);
    
    [Signal]
    public delegate void AchievementTierUnlockedEventHandler(string achievementId, int tierIndex);
    
    /// <summary>
    /// Holds the serialized achievement dictionary; PROGRESS_FILE holds the serialized counters,
    /// values, flags and lists.
    /// </summary>
    private const string ACHIEVEMENTS_FILE = "user://achievements.json";
    private const string PROGRESS_FILE = "user://achievement_progress.json";
    
    /// <summary>
    /// Keyed by achievement id; filled from the definitions first, and saved state is later copied
    /// onto these same objects.
    /// </summary>
    private Dictionary<string, Achievement> _achievements = new();
    private AchievementProgress _progress = new();
    private Dictionary<string, object> _sessionData = new();
    
    private bool _trackingEnabled = true;
    private DateTime _sessionStart;
    /// <summary>
    /// Unlocked achievements waiting to be printed; while _showingNotification is true, new unlocks
    /// are only enqueued and wait for the running timer chain.
    /// </summary>
    private Queue<Achievement> _notificationQueue = new();
    private bool _showingNotification;
    
    public override void _Ready()
    {
        // Order matters here: LoadProgress skips any saved id that InitializeAchievements has not
        // already put in the dictionary.
        _sessionStart = DateTime.Now;
        InitializeAchievements();
        LoadProgress();
        ConnectToGameEvents();
        
        GD.Print($"AchievementManager ready - {_achievements.Count} achievements loaded");
    }
    
    public override void _ExitTree()
    {
        // Saves on leaving the tree, so progress from Track methods that do not save themselves is
        // written here.
        SaveProgress();
    }
    
    /// <summary>
    /// Initialize all achievement definitions
    /// </summary>
    private void InitializeAchievements()
    {
        // Load all achievements from definitions
        var achievements = AchievementDefinitions.GetAllAchievements();
        
        foreach (var achievement in achievements)
        {
            // A duplicate id in the definitions overwrites the earlier entry, so the last
            // definition with that id wins.
            _achievements[achievement.Id] = achievement;
        }
        
        GD.Print($"Initialized {_achievements.Count} achievements");
    }
    
    /// <summary>
    /// Connect to game events for achievement tracking
    /// </summary>
    private void ConnectToGameEvents()
    {
        // Connect to stats manager
        var statsManager = GetNodeOrNull<LocalStatsManager>("/root/Main/LocalSplitScreenManager/LocalStatsManager");
        // With no node at this absolute path, nothing is connected and no error is reported.
        if (statsManager != null)
        {
            statsManager.StatsUpdated += OnStatsUpdated;
            GD.Print("Connected to LocalStatsManager for achievement tracking");
        }
    }
    
    /// <summary>
    /// Track game completion for achievements
    /// </summary>
    public void TrackGameCompleted(GameMode mode, int score, int lines, int level, float time, string playerName = "")
    {
        // When tracking is disabled, the call returns before any counter changes, so nothing from
        // this game is recorded.
        if (!_trackingEnabled) return;
        
        // Update progress counters
        _progress.IncrementCounter("games_played", 1);
        // The key uses the enum member name, so a Marathon game increments "games_Marathon".
        _progress.IncrementCounter($"games_{mode}", 1);
        _progress.SetValue("last_score", score);
        // Keeps the higher of the stored best and this score; with a stored 8000 and a score of
        // 5000, best_score stays 8000.
        _progress.SetValue("best_score", Math.Max(_progress.GetValue("best_score"), score));
        _progress.SetTimestamp("last_game", DateTime.Now);
        
        if (!string.IsNullOrEmpty(playerName))
        {
            _progress.AddToList("players_played", playerName);
        }
        
        // Check achievements
        CheckAchievement("first_game");
        // Counters are updated above, before these checks run, so each check sees totals that
        // include this game.
        CheckCounterAchievement("games_played", _progress.GetCounter("games_played"));
        CheckMilestoneAchievement("first_10k", score);
        CheckMilestoneAchievement("score_million", score);
        CheckProgressiveAchievement("score_progression", score);
        
        // Mode-specific Marathon achievement
        if (mode == GameMode.Marathon)
        {
            // For Marathon the reached level, not the score, is compared against the milestone's
            // required value.
            CheckMilestoneAchievement("marathon_master", level);
        }
        
        // Special conditions
        CheckSpecialConditions(mode, score, lines, level, time);
        
        // Only this Track method saves straight away; the others rely on a later save or on
        // _ExitTree.
        SaveProgress();
    }
    
    /// <summary>
    /// Track Tetris clear (4-line clear)
    /// </summary>
    public void TrackTetrisCleared()
    {
        if (!_trackingEnabled) return;
        
        // This running total is passed on as the current value, not a per-call increment.
        _progress.IncrementCounter("tetris_count", 1);
        CheckCounterAchievement("tetris_master", _progress.GetCounter("tetris_count"));
    }
    
    /// <summary>
    /// Track perfect clear (board empty)
    /// </summary>
    public void TrackPerfectClear()
    {
        if (!_trackingEnabled) return;
        
        CheckAchievement("perfect_clear");
    }
    
    /// <summary>
    /// Track multiplayer game participation
    /// </summary>
    public void TrackMultiplayerGame(bool isFirstTime = false)
    {
        if (!_trackingEnabled) return;
        
        // The counter grows on every call, but the achievement check runs only when the caller
        // passes isFirstTime.
        _progress.IncrementCounter("multiplayer_games", 1);
        
        if (isFirstTime)
        {
            CheckAchievement("first_multiplayer");
        }
    }
    
    /// <summary>
    /// Track tournament win
    /// </summary>
    public void TrackTournamentWin()
    {
        if (!_trackingEnabled) return;
        
        _progress.IncrementCounter("tournament_wins", 1);
        CheckAchievement("tournament_winner");
    }
    
    /// <summary>
    /// Track Hot Seat win
    /// </summary>
    public void TrackHotSeatWin()
    {
        if (!_trackingEnabled) return;
        
        _progress.IncrementCounter("hot_seat_wins", 1);
        CheckCounterAchievement("hot_seat_master", _progress.GetCounter("hot_seat_wins"));
    }
    
    /// <summary>
    /// Track piece usage for piece collector achievement
    /// </summary>
    public void TrackPieceUsed(int pieceType)
    {
        if (!_trackingEnabled) return;
        
        // Each piece type keeps its own counter, such as "piece_3".
        _progress.IncrementCounter($"piece_{pieceType}", 1);
        
        // Check if all pieces used 1000+ times
        bool allPiecesReached = true;
        int totalPieces = 0;
        
        // Piece types 0 to 6 are checked; a single type below 1000, such as counts of 1000 for six
        // types and 999 for one, blocks the unlock.
        for (int i = 0; i < 7; i++)
        {
            var count = _progress.GetCounter($"piece_{i}");
            totalPieces += count;
            
            if (count < 1000)
                allPiecesReached = false;
        }
        
        if (allPiecesReached)
        {
            CheckAchievement("piece_collector");
        }
    }
    
    /// <summary>
    /// Track area swap for session-based achievement
    /// </summary>
    public void TrackAreaSwap()
    {
        if (!_trackingEnabled) return;
        
        // The session counter is cleared by ResetSessionTracking while the total counter keeps
        // growing across sessions.
        _progress.IncrementCounter("area_swaps_session", 1);
        _progress.IncrementCounter("area_swaps_total", 1);
        
        // The unlock needs 100 swaps within one session, counted since the last
        // ResetSessionTracking call.
        if (_progress.GetCounter("area_swaps_session") >= 100)
        {
            CheckAchievement("area_swap_master");
        }
    }
    
    /// <summary>
    /// Track game mode completion for exploration achievement
    /// </summary>
    public void TrackGameModeCompleted(GameMode mode)
    {
        if (!_trackingEnabled) return;
        
        // Modes are stored by enum name.
        _progress.AddToList("modes_completed", mode.ToString());
        var modesPlayed = _progress.GetList("modes_completed");
        
        var allModes = Enum.GetNames(typeof(GameMode));
        // The achievement is checked once the stored list holds at least as many entries as
        // GameMode declares names.
        if (modesPlayed.Count >= allModes.Length)
        {
            CheckAchievement("mode_explorer");
        }
    }
    
    /// <summary>
    /// Track speed run completion
    /// </summary>
    public void TrackSpeedRun(GameMode mode, float time)
    {
        if (!_trackingEnabled) return;
        
        // Speed Demon: Sprint under 2 minutes
        if (mode == GameMode.Sprint && time < 120f)
        {
            // The bound is strict, so a time of exactly 120 does not qualify.
            CheckAchievement("speed_demon");
        }
    }
    
    /// <summary>
    /// Track if player didn't rotate during session
    /// </summary>
    public void TrackRotationUsed()
    {
        if (!_trackingEnabled) return;
        
        // Used for "no_rotate" achievement
        _progress.SetFlag("used_rotation", true);
    }
    
    /// <summary>
    /// Reset session tracking (call at start of new game)
    /// </summary>
    public void ResetSessionTracking()
    {
        // Must be called at the start of each game; otherwise the rotation flag and the area-swap
        // count carry over from earlier games.
        _progress.Counters.Remove("area_swaps_session");
        _progress.Flags.Remove("used_rotation");
        _sessionStart = DateTime.Now;
    }
    
    /// <summary>
    /// Handle special achievement triggers
    /// </summary>
    public void TriggerKonamiCode()
    {
        // Unlike the Track methods, this does not check _trackingEnabled.
        CheckAchievement("konami_code");
    }
    
    /// <summary>
    /// Trigger developer achievement
    /// </summary>
    public void TriggerDeveloperAchievement()
    {
        CheckAchievement("developer");
    }
    
    /// <summary>
    /// Check and unlock achievement if conditions are met
    /// </summary>
    private void CheckAchievement(string achievementId)
    {
        // Ids missing from the definitions are ignored without any message, and so are
        // achievements that are already unlocked.
        if (!_achievements.ContainsKey(achievementId)) return;
        
        var achievement = _achievements[achievementId];
        if (achievement.IsUnlocked) return;
        
        // Use progress as current value
        var progress = 1; // Default increment
        
        // Passes a fixed value of 1 to CheckProgress, so whether one event unlocks the achievement
        // depends on that method and the achievement's settings.
        if (achievement.CheckProgress(progress))
        {
            OnAchievementUnlocked(achievement);
        }
    }
    
    /// <summary>
    /// Check counter-based achievement
    /// </summary>
    private void CheckCounterAchievement(string achievementId, int currentValue)
    {
        if (!_achievements.ContainsKey(achievementId)) return;
        
        var achievement = _achievements[achievementId];
        if (achievement.IsUnlocked) return;
        
        // Unlike CheckAchievement, this passes the running total and emits a progress signal
        // whenever the achievement is not unlocked.
        if (achievement.CheckProgress(currentValue))
        {
            OnAchievementUnlocked(achievement);
        }
        else
        {
            EmitSignal(SignalName.AchievementProgress, achievement.Id);
        }
    }
    
    /// <summary>
    /// Check milestone achievement (single value)
    /// </summary>
    private void CheckMilestoneAchievement(string achievementId, int value)
    {
        if (!_achievements.ContainsKey(achievementId)) return;
        
        var achievement = _achievements[achievementId];
        if (achievement.IsUnlocked) return;
        
        // Compares the value directly against RequiredValue and then calls Unlock itself; if
        // RequiredValue were 10000, a value of 12000 would unlock it and 9999 would not.
        if (value >= achievement.RequiredValue)
        {
            achievement.Unlock();
            OnAchievementUnlocked(achievement);
        }
    }
    
    /// <summary>
    /// Check progressive achievement (tiered)
    /// </summary>
    private void CheckProgressiveAchievement(string achievementId, int value)
    {
        if (!_achievements.ContainsKey(achievementId)) return;
        
        var achievement = _achievements[achievementId];
        
        // There is no IsUnlocked guard before this call, so the result of CheckProgressiveUnlock
        // alone decides which signal is sent.
        if (achievement.CheckProgressiveUnlock(value))
        {
            if (achievement.IsUnlocked)
            {
                // When the call completes the whole achievement, only the full unlock is announced
                // and no tier signal is sent.
                OnAchievementUnlocked(achievement);
                return;
            }
            
            // CurrentTier counts reached tiers, so the most recent one sits at CurrentTier - 1;
            // with CurrentTier 2 this reads Tiers[1], and with CurrentTier 0 there is no tier and
            // no signal.
            var tier = achievement.CurrentTier > 0 ? achievement.Tiers[achievement.CurrentTier - 1] : null;
            if (tier != null && tier.IsUnlocked)
            {
                // The signal carries the tier's TierNumber as its tierIndex argument.
                EmitSignal(SignalName.AchievementTierUnlocked, achievement.Id, tier.TierNumber);
            }
        }
        else
        {
            EmitSignal(SignalName.AchievementProgress, achievement.Id);
        }
    }
    
    /// <summary>
    /// Check special conditions for achievements
    /// </summary>
    private void CheckSpecialConditions(GameMode mode, int score, int lines, int level, float time)
    {
        // No Rotate Master: Complete a game without rotating
        if (!_progress.GetFlag("used_rotation") && score > 0)
        {
            // Requires a positive score, so a game that ends at zero never counts, even when no
            // rotation was used.
            CheckAchievement("no_rotate");
        }
    }
    
    /// <summary>
    /// Handle achievement unlock
    /// </summary>
    private void OnAchievementUnlocked(Achievement achievement)
    {
        // The signal is sent at once, while the console notification may wait behind earlier
        // entries in the queue.
        EmitSignal(SignalName.AchievementUnlocked, achievement.Id);
        
        // Add to notification queue
        _notificationQueue.Enqueue(achievement);
        
        GD.Print("🏆 Achievement Unlocked: " + achievement.Name);
        
        // Auto-show notification if not currently showing one
        if (!_showingNotification)
        {
            ShowNextNotification();
        }
    }
    
    /// <summary>
    /// Handle stats manager updates
    /// </summary>
    private void OnStatsUpdated()
    {
    }
    
    /// <summary>
    /// Show next achievement notification
    /// </summary>
    private void ShowNextNotification()
    {
        // An empty queue ends the chain and clears the flag, so the next unlock starts a new
        // chain.
        if (_notificationQueue.Count == 0)
        {
            _showingNotification = false;
            return;
        }
        
        // Set before the timer starts, so unlocks that arrive during the five seconds are only
        // queued.
        _showingNotification = true;
        var achievement = _notificationQueue.Dequeue();
        
        // Show console notification since we don't have proper UI scene
        ShowAchievementNotification(achievement);
        
        // Auto-hide after 5 seconds
        GetTree().CreateTimer(5.0).Timeout += () => {
            // Clears the flag first; the recursive call sets it again if another entry is waiting.
            HideAchievementNotification();
            ShowNextNotification(); // Show next in queue
        };
    }
    
    /// <summary>
    /// Show achievement notification
    /// </summary>
    private void ShowAchievementNotification(Achievement achievement)
    {
        // Printed to console
        GD.Print($"🎉 ACHIEVEMENT UNLOCKED! 🎉");
        GD.Print($"{achievement.Icon} {achievement.Name}");
        GD.Print($"{achievement.Description}");
        GD.Print($"+{achievement.Points} points");
    }
    
    /// <summary>
    /// Hide achievement notification
    /// </summary>
    private void HideAchievementNotification()
    {
        _showingNotification = false;
    }
    
    /// <summary>
    /// Get all achievements
    /// </summary>
    public List<Achievement> GetAllAchievements()
    {
        return _achievements.Values.ToList();
    }
    
    /// <summary>
    /// Get achievements by category
    /// </summary>
    public List<Achievement> GetAchievementsByCategory(AchievementCategory category)
    {
        return _achievements.Values.Where(a => a.Category == category).ToList();
    }
    
    /// <summary>
    /// Get unlocked achievements
    /// </summary>
    public List<Achievement> GetUnlockedAchievements()
    {
        return _achievements.Values.Where(a => a.IsUnlocked).ToList();
    }
    
    /// <summary>
    /// Get locked achievements
    /// </summary>
    public List<Achievement> GetLockedAchievements()
    {
        return _achievements.Values.Where(a => !a.IsUnlocked).ToList();
    }
    
    /// <summary>
    /// Get total points from unlocked achievements
    /// </summary>
    public int GetTotalPoints()
    {
        // Only unlocked achievements add to the total.
        return _achievements.Values.Where(a => a.IsUnlocked).Sum(a => a.Points);
    }
    
    /// <summary>
    /// Get achievement completion percentage
    /// </summary>
    public float GetCompletionPercentage()
    {
        var total = _achievements.Count;
        var unlocked = GetUnlockedAchievements().Count;
        // Guards against dividing by zero; 3 of 12 unlocked gives 25, and an empty dictionary
        // gives 0.
        return total > 0 ? (float)unlocked / total * 100f : 0f;
    }
    
    /// <summary>
    /// Get specific achievement
    /// </summary>
    public Achievement GetAchievement(string id)
    {
        return _achievements.TryGetValue(id, out var achievement) ? achievement : null;
    }
    
    /// <summary>
    /// Get category completion stats
    /// </summary>
    public Dictionary<AchievementCategory, int> GetCategoryProgress()
    {
        var progress = new Dictionary<AchievementCategory, int>();
        
        // Every category in the enum gets an entry, and categories with no achievements report 0.
        foreach (AchievementCategory category in Enum.GetValues<AchievementCategory>())
        {
            var categoryAchievements = GetAchievementsByCategory(category);
            var unlockedCount = categoryAchievements.Count(a => a.IsUnlocked);
            // The cast truncates the percentage, so 2 of 3 unlocked gives 66, not 67.
            progress[category] = categoryAchievements.Count > 0 ? (int)((float)unlockedCount / categoryAchievements.Count * 100f) : 0;
        }
        
        return progress;
    }
    
    /// <summary>
    /// Save progress to file
    /// </summary>
    private void SaveProgress()
    {
        try
        {
            // Save achievements
            var achievementsJson = JsonSerializer.Serialize(_achievements, new JsonSerializerOptions { WriteIndented = true });
            using var file = FileAccess.Open(ACHIEVEMENTS_FILE, FileAccess.ModeFlags.Write);
            // When Open fails it returns null, and the null-conditional calls skip the write
            // without any error.
            file?.StoreString(achievementsJson);
            file?.Close();
            
            // Save progress
            var progressJson = JsonSerializer.Serialize(_progress, new JsonSerializerOptions { WriteIndented = true });
            // If the first file throws, this file is not written; the exception is logged below
            // and not rethrown.
            using var progressFile = FileAccess.Open(PROGRESS_FILE, FileAccess.ModeFlags.Write);
            progressFile?.StoreString(progressJson);
            progressFile?.Close();
            
            GD.Print("Achievement progress saved successfully");
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to save achievement progress: " + e.Message);
        }
    }
    
    /// <summary>
    /// Load progress from file
    /// </summary>
    private void LoadProgress()
    {
        try
        {
            // Load achievements
            if (FileAccess.FileExists(ACHIEVEMENTS_FILE))
            {
                using var file = FileAccess.Open(ACHIEVEMENTS_FILE, FileAccess.ModeFlags.Read);
                if (file != null)
                {
                    // The text is read into memory before the file is closed.
                    var json = file.GetAsText();
                    file.Close();
                    
                    var loadedAchievements = JsonSerializer.Deserialize<Dictionary<string, Achievement>>(json);
                    if (loadedAchievements != null)
                    {
                        foreach (var kvp in loadedAchievements)
                        {
                            if (_achievements.ContainsKey(kvp.Key))
                            {
                                // Update existing achievement with loaded data
                                var loaded = kvp.Value;
                                var current = _achievements[kvp.Key];
                                // Only state fields are copied, so names, points and other
                                // definition data still come from code even when the saved file
                                // differs.
                                current.CurrentValue = loaded.CurrentValue;
                                current.IsUnlocked = loaded.IsUnlocked;
                                current.UnlockedAt = loaded.UnlockedAt;
                                current.CurrentTier = loaded.CurrentTier;
                                current.Progress = loaded.Progress;
                                
                                // Update tiers
                                if (loaded.Tiers?.Count > 0 && current.Tiers?.Count > 0)
                                {
                                    // Copies up to the shorter of the two tier lists, so a saved
                                    // file with a different tier count still loads without going
                                    // out of range.
                                    for (int i = 0; i < Math.Min(loaded.Tiers.Count, current.Tiers.Count); i++)
                                    {
                                        current.Tiers[i].IsUnlocked = loaded.Tiers[i].IsUnlocked;
                                        current.Tiers[i].UnlockedAt = loaded.Tiers[i].UnlockedAt;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Load progress
            if (FileAccess.FileExists(PROGRESS_FILE))
            {
                using var file = FileAccess.Open(PROGRESS_FILE, FileAccess.ModeFlags.Read);
                if (file != null)
                {
                    var json = file.GetAsText();
                    file.Close();
                    
                    var loadedProgress = JsonSerializer.Deserialize<AchievementProgress>(json);
                    if (loadedProgress != null)
                    {
                        // The saved progress replaces the in-memory object as a whole, not field
                        // by field.
                        _progress = loadedProgress;
                    }
                }
            }
            
            var unlockedCount = GetUnlockedAchievements().Count;
            GD.Print($"Achievement progress loaded: {unlockedCount}/{_achievements.Count} unlocked");
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to load achievement progress: " + e.Message);
            // Only the progress is reset here; achievement state already merged before the
            // exception stays in place.
            _progress = new AchievementProgress(); // Reset to default
        }
    }
    
    /// <summary>
    /// Reset all achievements (for testing)
    /// </summary>
    public void ResetAllAchievements()
    {
        foreach (var achievement in _achievements.Values)
        {
            // Clears the state that LoadProgress restores, on the same objects, and then writes
            // the cleared state to both files.
            achievement.CurrentValue = 0;
            achievement.IsUnlocked = false;
            achievement.CurrentTier = 0;
            achievement.Progress.Clear();
            
            if (achievement.Tiers?.Count > 0)
            {
                foreach (var tier in achievement.Tiers)
                {
                    tier.IsUnlocked = false;
                }
            }
        }
        
        // Also clears session data such as the rotation flag and area-swap count, since they live
        // in the same object.
        _progress = new AchievementProgress();
        SaveProgress();
        
        GD.Print("All achievements reset");
    }
    
    /// <summary>
    /// Enable or disable achievement tracking
    /// </summary>
    public void SetTrackingEnabled(bool enabled)
    {
        // This affects only the Track methods; Trigger methods and ForceUnlockAchievement still
        // unlock.
        _trackingEnabled = enabled;
        GD.Print("Achievement tracking " + (enabled ? "enabled" : "disabled"));
    }
    
    /// <summary>
    /// Manually unlock an achievement (for testing)
    /// </summary>
    public void ForceUnlockAchievement(string achievementId)
    {
        // Unknown ids and achievements that are already unlocked are ignored, so nothing is saved
        // for them.
        if (_achievements.ContainsKey(achievementId))
        {
            var achievement = _achievements[achievementId];
            if (!achievement.IsUnlocked)
            {
                achievement.Unlock();
                OnAchievementUnlocked(achievement);
                // Saves at once, like TrackGameCompleted, instead of waiting for _ExitTree.
                SaveProgress();
            }
        }
    }
}
