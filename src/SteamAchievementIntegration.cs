/*
 * Bridges the local achievement manager to the Steam manager. When _Ready finds both nodes under
 * /root/Main, it builds two lookup tables and then subscribes to events from both managers. One
 * table maps local achievement IDs to Steam achievement IDs, with an optional stat, and the other
 * maps local stat names to Steam stat names. Local unlocks are forwarded to Steam once per session
 * through a set of already-sent IDs, and progress events push an achievement's current value as a
 * Steam stat. The game, line-clear, multiplayer and tournament handlers turn game events into stat
 * writes, and each outbound path first checks the Steam manager's IsOnline.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Integrates Steam achievements with the game's achievement system
/// Maps local achievements to Steam achievements and syncs progress
/// </summary>
public partial class SteamAchievementIntegration : Node
{
    /// <summary>
    /// Resolved by a fixed path in _Ready. The public methods read IsOnline from it directly, so
    /// they are only valid to call once _Ready has found this node.
    /// </summary>
    private SteamManager _steamManager;
    private AchievementManager _achievementManager;
    /// <summary>
    /// Keyed by local achievement ID. The field initializer keeps this table empty rather than null
    /// if _Ready exits early, and InitializeAchievementMappings replaces it with the full table.
    /// </summary>
    private Dictionary<string, SteamAchievementMapping> _achievementMappings = new();
    /// <summary>
    /// Maps local stat names to Steam stat names. Every SteamStatName used in the achievement table
    /// is also a key here, because progress updates resolve that name through this table a second
    /// time.
    /// </summary>
    private Dictionary<string, string> _statMappings = new();
    /// <summary>
    /// Holds the local achievement IDs already sent to Steam in this session, in memory only, so it
    /// starts empty on each run. The unlock handler and SyncAchievements both check it before
    /// sending, so they don't unlock the same ID twice; ForceSyncAll clears it to resend
    /// everything.
    /// </summary>
    private HashSet<string> _syncedAchievements = new();

    public override void _Ready()
    {
        // Both managers are found by fixed paths, so this node only works in a scene where Main
        // has children named exactly SteamManager and AchievementManager.
        _steamManager = GetNodeOrNull<SteamManager>("/root/Main/SteamManager");
        _achievementManager = GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager");

        // Returning here skips building the tables and subscribing to events, so both tables stay
        // empty and no manager events reach this node.
        if (_steamManager == null || _achievementManager == null)
        {
            GD.PrintErr("SteamAchievementIntegration: Required managers not found!");
            return;
        }

        // The tables are filled before ConnectSignals, so any handler that fires after subscribing
        // already sees the complete tables.
        InitializeAchievementMappings();
        InitializeStatMappings();
        ConnectSignals();

        // Covers the case where Steam was initialized before this node subscribed. CallDeferred
        // runs the sync at idle time, after other nodes' _Ready. If OnSteamInitialized also
        // schedules a sync, the second run finds every sent ID in _syncedAchievements and unlocks
        // nothing.
        if (_steamManager.IsInitialized)
        {
            CallDeferred(nameof(SyncAchievements));
        }
    }

    /// <summary>
    /// Builds 17 entries, and each key equals the entry's LocalAchievementId. Entries with
    /// RequiresStat true carry a SteamStatName and a StatThreshold. Entries with RequiresStat false
    /// carry neither and are only ever unlocked, never fed stat values.
    /// </summary>
    private void InitializeAchievementMappings()
    {
        // Map local achievement IDs to Steam achievement IDs
        _achievementMappings = new Dictionary<string, SteamAchievementMapping>
        {
            // Milestone Achievements
            ["first_game"] = new SteamAchievementMapping
            {
                LocalAchievementId = "first_game",
                SteamAchievementId = "ACH_FIRST_STEPS",
                RequiresStat = false
            },
            ["hundred_games"] = new SteamAchievementMapping
            {
                LocalAchievementId = "hundred_games",
                SteamAchievementId = "ACH_CENTURY_PLAYER",
                SteamStatName = "total_games_played",
                RequiresStat = true,
                StatThreshold = 100
            },
            ["thousand_games"] = new SteamAchievementMapping
            {
                LocalAchievementId = "thousand_games",
                SteamAchievementId = "ACH_MILLENNIUM_PLAYER",
                SteamStatName = "total_games_played",
                RequiresStat = true,
                StatThreshold = 1000
            },
            ["score_10k"] = new SteamAchievementMapping
            {
                LocalAchievementId = "score_10k",
                SteamAchievementId = "ACH_NOVICE_SCORER",
                SteamStatName = "highest_score",
                RequiresStat = true,
                StatThreshold = 10000
            },
            ["score_100k"] = new SteamAchievementMapping
            {
                LocalAchievementId = "score_100k",
                SteamAchievementId = "ACH_EXPERT_SCORER",
                SteamStatName = "highest_score",
                RequiresStat = true,
                StatThreshold = 100000
            },
            ["score_1m"] = new SteamAchievementMapping
            {
                LocalAchievementId = "score_1m",
                SteamAchievementId = "ACH_MASTER_SCORER",
                SteamStatName = "highest_score",
                RequiresStat = true,
                StatThreshold = 1000000
            },
            
            // Speed Achievements
            ["sprint_under_2min"] = new SteamAchievementMapping
            {
                LocalAchievementId = "sprint_under_2min",
                SteamAchievementId = "ACH_SPEED_DEMON",
                RequiresStat = false
            },
            ["marathon_master"] = new SteamAchievementMapping
            {
                LocalAchievementId = "marathon_master",
                SteamAchievementId = "ACH_MARATHON_MASTER",
                RequiresStat = false
            },
            
            // Multiplayer Achievements
            ["first_multiplayer"] = new SteamAchievementMapping
            {
                LocalAchievementId = "first_multiplayer",
                SteamAchievementId = "ACH_SOCIAL_DEBUT",
                RequiresStat = false
            },
            ["multiplayer_wins_10"] = new SteamAchievementMapping
            {
                LocalAchievementId = "multiplayer_wins_10",
                SteamAchievementId = "ACH_CHAMPION",
                SteamStatName = "multiplayer_wins",
                RequiresStat = true,
                StatThreshold = 10
            },
            ["multiplayer_wins_100"] = new SteamAchievementMapping
            {
                LocalAchievementId = "multiplayer_wins_100",
                SteamAchievementId = "ACH_GRAND_CHAMPION",
                SteamStatName = "multiplayer_wins",
                RequiresStat = true,
                StatThreshold = 100
            },
            
            // Mode Mastery
            ["play_all_modes"] = new SteamAchievementMapping
            {
                LocalAchievementId = "play_all_modes",
                SteamAchievementId = "ACH_MODE_EXPLORER",
                RequiresStat = false
            },
            
            // Skill Achievements
            ["tetris_master"] = new SteamAchievementMapping
            {
                LocalAchievementId = "tetris_master",
                SteamAchievementId = "ACH_TETRIS_MASTER",
                SteamStatName = "tetris_clears",
                RequiresStat = true,
                StatThreshold = 50
            },
            ["perfect_clear"] = new SteamAchievementMapping
            {
                LocalAchievementId = "perfect_clear",
                SteamAchievementId = "ACH_PERFECT_CLEAR",
                RequiresStat = false
            },
            ["combo_master"] = new SteamAchievementMapping
            {
                LocalAchievementId = "combo_master",
                SteamAchievementId = "ACH_COMBO_MASTER",
                SteamStatName = "max_combo",
                RequiresStat = true,
                StatThreshold = 20
            },
            
            // Hidden Achievements
            ["secret_code"] = new SteamAchievementMapping
            {
                LocalAchievementId = "secret_code",
                SteamAchievementId = "ACH_SECRET_CODE",
                RequiresStat = false
            },
            ["easter_egg"] = new SteamAchievementMapping
            {
                LocalAchievementId = "easter_egg",
                SteamAchievementId = "ACH_EASTER_EGG",
                RequiresStat = false
            }
        };
        
        GD.Print($"Initialized {_achievementMappings.Count} Steam achievement mappings");
    }

    /// <summary>
    /// Builds 21 entries. A name missing from this table is dropped without a message by
    /// UpdateSteamStat and SyncStatsToSteam, so a new stat must be added here before it can reach
    /// Steam.
    /// </summary>
    private void InitializeStatMappings()
    {
        // Map local stat names to Steam stat names
        _statMappings = new Dictionary<string, string>
        {
            ["total_games_played"] = "total_games_played",
            ["total_play_time"] = "total_play_time_seconds",
            ["highest_score"] = "highest_score",
            ["total_score"] = "total_score",
            ["total_lines_cleared"] = "total_lines_cleared",
            ["single_clears"] = "single_line_clears",
            ["double_clears"] = "double_line_clears",
            ["triple_clears"] = "triple_line_clears",
            ["tetris_clears"] = "tetris_line_clears",
            ["fastest_sprint"] = "fastest_sprint_time",
            ["highest_level"] = "highest_level_reached",
            ["max_combo"] = "maximum_combo",
            ["perfect_clears"] = "perfect_clears_count",
            ["multiplayer_games"] = "multiplayer_games_played",
            ["multiplayer_wins"] = "multiplayer_games_won",
            ["multiplayer_losses"] = "multiplayer_games_lost",
            ["tournament_wins"] = "tournaments_won",
            ["pieces_placed"] = "total_pieces_placed",
            ["rotation_count"] = "total_rotations",
            ["swap_count"] = "total_swaps",
            ["daily_challenges"] = "daily_challenges_completed"
        };
        
        GD.Print($"Initialized {_statMappings.Count} Steam stat mappings");
    }

    private void ConnectSignals()
    {
        // Connect to Steam events
        if (_steamManager != null)
        {
            _steamManager.SteamInitialized += OnSteamInitialized;
            _steamManager.UserStatsReceived += OnUserStatsReceived;
        }

        // Connect to achievement events
        if (_achievementManager != null)
        {
            _achievementManager.AchievementUnlocked += OnLocalAchievementUnlocked;
            _achievementManager.AchievementProgress += OnLocalAchievementProgress;
        }
    }

    /// <summary>
    /// Syncing needs both a successful init and IsOnline. A successful init while offline takes the
    /// local-only branch and schedules nothing.
    /// </summary>
    private void OnSteamInitialized(bool success)
    {
        if (success && _steamManager.IsOnline)
        {
            GD.Print("Steam initialized - syncing achievements...");
            CallDeferred(nameof(SyncAchievements));
        }
        else
        {
            GD.Print("Steam not available - achievements will be local only");
        }
    }

    private void OnUserStatsReceived()
    {
        GD.Print("Steam user stats received - syncing local stats...");
        // SyncStatsFromSteam only forwards to SyncStatsToSteam, so receiving Steam's stats results
        // in local values being written to Steam.
        SyncStatsFromSteam();
    }

    private void OnLocalAchievementUnlocked(string achievementId)
    {
        // Offline unlocks are not recorded in _syncedAchievements. SyncAchievements or
        // ForceSyncAll can send them later, because those read IsUnlocked from the manager rather
        // than relying on this event.
        if (!_steamManager.IsOnline)
            return;

        if (_achievementMappings.ContainsKey(achievementId))
        {
            var mapping = _achievementMappings[achievementId];
            
            // A repeat event for the same ID in this session stops here, as does an ID already
            // sent by SyncAchievements.
            if (_syncedAchievements.Contains(achievementId))
                return; // Already synced

            // Unlock the corresponding Steam achievement
            _syncedAchievements.Add(achievementId);
            // The ID is recorded in the set just before the unlock call, and the set is only
            // emptied by ForceSyncAll.
            _steamManager.UnlockAchievement(mapping.SteamAchievementId);
            
            GD.Print($"Synced achievement to Steam: {achievementId} -> {mapping.SteamAchievementId}");
        }
    }

    private void OnLocalAchievementProgress(string achievementId)
    {
        if (!_steamManager.IsOnline)
            return;

        // Handle progress updates for achievements that require stat tracking
        var localAchievement = _achievementManager?.GetAchievement(achievementId);
        if (localAchievement == null)
            return;

        if (_achievementMappings.ContainsKey(localAchievement.Id))
        {
            var mapping = _achievementMappings[localAchievement.Id];
            
            // Only stat-backed mappings continue. For example, combo_master has SteamStatName
            // "max_combo", which UpdateSteamStat then maps to "maximum_combo".
            if (mapping.RequiresStat && !string.IsNullOrEmpty(mapping.SteamStatName))
            {
                // Get current progress from local achievement
                var currentTier = localAchievement.CurrentTier < localAchievement.Tiers.Count ? 
                    localAchievement.Tiers[localAchievement.CurrentTier] : null;
                
                // A CurrentTier equal to or past Tiers.Count gives no tier. With three tiers and
                // CurrentTier 3, for example, nothing is sent.
                if (currentTier != null)
                {
                    // The mapping's SteamStatName is passed as a local stat name. With
                    // "multiplayer_wins", for instance, the value is written to
                    // "multiplayer_games_won".
                    var progress = CalculateStatValue(localAchievement, currentTier);
                    // The int overload of UpdateSteamStat is used here, because CalculateStatValue
                    // returns int.
                    UpdateSteamStat(mapping.SteamStatName, progress);
                }
            }
        }
    }

    /// <summary>
    /// Updates Steam stats based on local game events
    /// </summary>
    public void UpdateSteamStat(string localStatName, int value)
    {
        if (!_steamManager.IsOnline)
            return;

        // Unmapped names do nothing. The value goes to SetStat unchanged, and no accumulation
        // happens in this class, so passing 1 sends 1.
        if (_statMappings.ContainsKey(localStatName))
        {
            var steamStatName = _statMappings[localStatName];
            _steamManager.SetStat(steamStatName, value);
        }
    }

    /// <summary>
    /// Updates Steam stats with float values (for time-based stats)
    /// </summary>
    public void UpdateSteamStat(string localStatName, float value)
    {
        if (!_steamManager.IsOnline)
            return;

        // Callers reach this overload by passing a float, as OnGameCompleted does with playTime.
        if (_statMappings.ContainsKey(localStatName))
        {
            var steamStatName = _statMappings[localStatName];
            _steamManager.SetStat(steamStatName, value);
        }
    }

    /// <summary>
    /// Syncs all achievements that should be unlocked based on local state
    /// </summary>
    private void SyncAchievements()
    {
        // Also called directly by ForceSyncAll, and at idle time from _Ready and
        // OnSteamInitialized.
        if (!_steamManager.IsOnline || _achievementManager == null)
            return;

        var unlockedAchievements = _achievementManager.GetAllAchievements();
        
        foreach (var achievement in unlockedAchievements)
        {
            // Locked or unmapped achievements are skipped, so only IDs that are both unlocked
            // locally and present in the table reach Steam.
            if (achievement.IsUnlocked && _achievementMappings.ContainsKey(achievement.Id))
            {
                var mapping = _achievementMappings[achievement.Id];
                
                if (!_syncedAchievements.Contains(achievement.Id))
                {
                    _syncedAchievements.Add(achievement.Id);
                    _steamManager.UnlockAchievement(mapping.SteamAchievementId);
                    GD.Print($"Synced existing achievement: {achievement.Name}");
                }
            }
        }
    }

    /// <summary>
    /// Syncs local stats to Steam stats
    /// </summary>
    private void SyncStatsFromSteam()
    {
        // Delegates entirely to SyncStatsToSteam, so both names perform the same push of local
        // values to Steam.
        SyncStatsToSteam();
    }

    /// <summary>
    /// Syncs local game statistics to Steam stats
    /// </summary>
    private void SyncStatsToSteam()
    {
        if (!_steamManager.IsOnline || _achievementManager == null)
            return;

        var stats = GetLocalStats();
        foreach (var kvp in stats)
        {
            // Local names without a Steam counterpart are skipped one by one, without stopping the
            // loop.
            if (_statMappings.ContainsKey(kvp.Key))
            {
                var steamStatName = _statMappings[kvp.Key];
                
                // Determine if value is int or float
                if (kvp.Value is int)
                {
                    // The is int test matches only a boxed int, so a long or double value falls
                    // through both branches and is not sent. For example, highest_score 95000 is a
                    // boxed int and goes out as SetStat("highest_score", 95000).
                    int intValue = (int)kvp.Value;
                    _steamManager.SetStat(steamStatName, intValue);
                }
                else if (kvp.Value is float)
                {
                    // This branch handles boxed float values, such as time-based stats.
                    // GetLocalStats currently yields only ints.
                    float floatValue = (float)kvp.Value;
                    _steamManager.SetStat(steamStatName, floatValue);
                }
            }
        }
        
        GD.Print("Synced local stats to Steam");
    }

    /// <summary>
    /// Gets current local stats for syncing
    /// </summary>
    private Dictionary<string, object> GetLocalStats()
    {
        // Builds a new dictionary of five fixed int values on each call. All five names are keys
        // in the stat table, so each one is sent.
        return new Dictionary<string, object>
        {
            ["total_games_played"] = 42,
            ["highest_score"] = 95000,
            ["total_lines_cleared"] = 1500,
            ["tetris_clears"] = 25,
            ["multiplayer_wins"] = 8
        };
    }

    /// <summary>
    /// Calculates stat value for achievement progress
    /// </summary>
    private int CalculateStatValue(Achievement achievement, AchievementTier tier)
    {
        // Based on achievement type, determine what stat to update
        switch (achievement.Id)
        {
            // Every branch returns the achievement's current value, so the stat sent is the progress
            // made so far, not the current tier's target.
            case "hundred_games":
            case "thousand_games":
                return achievement.CurrentValue;
                
            case "score_10k":
            case "score_100k":
            case "score_1m":
                return achievement.CurrentValue;
                
            case "tetris_master":
                return achievement.CurrentValue;
                
            case "multiplayer_wins_10":
            case "multiplayer_wins_100":
                return achievement.CurrentValue;
                
            default:
                return achievement.CurrentValue;
        }
    }

    /// <summary>
    /// Handles game completion to update Steam stats
    /// </summary>
    public void OnGameCompleted(GameMode gameMode, int score, int lines, float playTime)
    {
        if (!_steamManager.IsOnline)
            return;

        // Update basic stats
        UpdateSteamStat("total_games_played", 1);
        // playTime is a float, so the float overload runs and writes to "total_play_time_seconds".
        UpdateSteamStat("total_play_time", playTime);
        UpdateSteamStat("total_lines_cleared", lines);
        // The score goes to the "highest_score" stat unchanged, because no comparison with an
        // earlier best is made in this class.
        UpdateSteamStat("highest_score", score);
        
        GD.Print($"Updated Steam stats for completed game: {gameMode}");
    }

    /// <summary>
    /// Handles line clearing events for stat updates
    /// </summary>
    public void OnLineClearEvent(int lineCount, int score)
    {
        if (!_steamManager.IsOnline)
            return;

        // Update line clear stats
        string statName = lineCount switch
        {
            1 => "single_clears",
            2 => "double_clears",
            3 => "triple_clears",
            4 => "tetris_clears",
            _ => null
        };

        // A lineCount of 4 selects "tetris_clears", which is written as "tetris_line_clears". A
        // count of 0 or more than 4 gives null, and nothing is sent.
        if (!string.IsNullOrEmpty(statName))
        {
            UpdateSteamStat(statName, 1);
        }
    }

    /// <summary>
    /// Handles multiplayer game events for stat updates
    /// </summary>
    public void OnMultiplayerGameFinished(bool won, int score, float gameTime)
    {
        if (!_steamManager.IsOnline)
            return;

        // Each finished match counts once under multiplayer games, then under exactly one of wins
        // or losses.
        UpdateSteamStat("multiplayer_games", 1);
        
        if (won)
        {
            UpdateSteamStat("multiplayer_wins", 1);
        }
        else
        {
            UpdateSteamStat("multiplayer_losses", 1);
        }
        
        GD.Print($"Updated Steam multiplayer stats - Won: {won}");
    }

    /// <summary>
    /// Handles tournament completion for stat updates
    /// </summary>
    public void OnTournamentFinished(bool won, int placement)
    {
        if (!_steamManager.IsOnline)
            return;

        // Only a win writes a stat, and placement is used only in the log line.
        if (won)
        {
            UpdateSteamStat("tournament_wins", 1);
        }
        
        GD.Print($"Updated Steam tournament stats - Won: {won}, Placement: {placement}");
    }

    /// <summary>
    /// Checks if an achievement has a Steam mapping
    /// </summary>
    public bool IsSteamAchievementMapped(string localAchievementId)
    {
        // Checks only the local mapping table. It does not consult Steam or whether the
        // achievement is unlocked.
        return _achievementMappings.ContainsKey(localAchievementId);
    }

    /// <summary>
    /// Gets Steam achievement ID for a local achievement
    /// </summary>
    public string GetSteamAchievementId(string localAchievementId)
    {
        if (_achievementMappings.ContainsKey(localAchievementId))
        {
            return _achievementMappings[localAchievementId].SteamAchievementId;
        }
        // Null means the ID has no mapping, so callers must check before using the result.
        return null;
    }

    /// <summary>
    /// Forces a full sync of all achievements and stats to Steam
    /// </summary>
    public void ForceSyncAll()
    {
        // Returning early while offline leaves _syncedAchievements untouched, so earlier sends are
        // still remembered.
        if (!_steamManager.IsOnline)
            return;

        // Clearing first makes SyncAchievements resend every unlocked, mapped achievement,
        // including ones already sent earlier in this session.
        _syncedAchievements.Clear();
        SyncAchievements();
        SyncStatsToSteam();
        
        GD.Print("Forced full sync of achievements and stats to Steam");
    }
}
