using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Represents a single game session with all statistics and metadata
/// </summary>
public partial class GameSession : Resource
{
    #region Properties
    
    /// <summary>
    /// Unique token for this session (for backend sync)
    /// </summary>
    [Export] public string SessionToken { get; set; }
    
    /// <summary>
    /// The game mode for this session
    /// </summary>
    [Export] public int GameModeInt { get; set; } = 0; // Store as int for inspector
    public GameMode GameMode 
    { 
        // There is no range check. An out-of-range int casts to an undefined GameMode, which
        // ToDatabaseString turns into "marathon".
        get => (GameMode)GameModeInt; 
        set => GameModeInt = (int)value; 
    }
    
    // Core Stats
    [Export] public int Score { get; set; } = 0;
    [Export] public int LinesCleared { get; set; } = 0;
    /// <summary>
    /// Levels count from 1, so a session that never levels up still reports 1.
    /// </summary>
    [Export] public int LevelReached { get; set; } = 1;
    
    // Time & Pieces
    [Export] public int PlayTimeSeconds { get; set; } = 0;
    [Export] public int PiecesPlaced { get; set; } = 0;
    
    // Combos & Special
    [Export] public int TetrisCount { get; set; } = 0;
    [Export] public int MaxCombo { get; set; } = 0;
    
    // Session Status
    [Export] public bool IsCompleted { get; set; } = false;
    
    // Store DateTime as ticks for Godot serialization
    [Export] public long StartedAtTicks { get; set; }
    [Export] public long EndedAtTicks { get; set; } = 0;
    
    // Helper properties for DateTime
    public DateTime StartedAt
    {
        // The ticks come from DateTime.UtcNow, but the returned value has Kind Unspecified.
        // Callers must treat it as UTC themselves.
        get => new DateTime(StartedAtTicks);
        set => StartedAtTicks = value.Ticks;
    }
    
    public DateTime? EndedAt
    {
        // Zero ticks is the "not ended" marker. An end time of exactly DateTime.MinValue cannot be
        // stored and reads back as null.
        get => EndedAtTicks != 0 ? new DateTime(EndedAtTicks) : null;
        set => EndedAtTicks = value?.Ticks ?? 0;
    }
    
    /// <summary>
    /// Additional data specific to game mode
    /// </summary>
    private Dictionary<string, object> _additionalData = new();
    
    // Dual Field Tracking
    [Export] public int TopFieldScore { get; set; } = 0;
    [Export] public int BottomFieldScore { get; set; } = 0;
    [Export] public int RotationsUsed { get; set; } = 0;
    [Export] public int MiddleLineMovements { get; set; } = 0;
    [Export] public int SpecialPiecesUsed { get; set; } = 0;
    [Export] public int TopFieldLines { get; set; } = 0;
    [Export] public int BottomFieldLines { get; set; } = 0;
    #endregion

    #region Constructor
    
    public GameSession()
    {
        // Every construction gets a fresh token and start time. When a saved resource is loaded,
        // the exported values assigned afterwards replace these.
        SessionToken = Guid.NewGuid().ToString();
        StartedAtTicks = DateTime.UtcNow.Ticks;
    }
    
    public GameSession(GameMode gameMode) : this()
    {
        // This runs after the parameterless constructor, so the token and start time are already
        // set.
        GameModeInt = (int)gameMode;
    }
    
    #endregion

    #region Methods
    
    /// <summary>
    /// Set additional mode-specific data
    /// </summary>
    public void SetAdditionalData(string key, object value)
    {
        // This dictionary is not exported, so its entries are not saved with the resource. A
        // repeated key replaces the earlier value.
        _additionalData[key] = value;
    }
    
    /// <summary>
    /// Get additional mode-specific data
    /// </summary>
    public T GetAdditionalData<T>(string key, T defaultValue = default)
    {
        // A stored value of a different type, or a null, yields defaultValue just as a missing key
        // does.
        if (_additionalData.TryGetValue(key, out var value) && value is T typedValue)
            return typedValue;
        return defaultValue;
    }
    
    /// <summary>
    /// Get the additional data dictionary for SimulationResult extraction
    /// </summary>
    public Dictionary<string, object> GetAdditionalDataDict()
    {
        // This is a shallow copy. Adding or removing keys does not affect the session, but mutable
        // values are still shared.
        return new Dictionary<string, object>(_additionalData);
    }
    
    /// <summary>
    /// End the session and calculate final metrics
    /// </summary>
    public void EndSession(bool completed = true)
    {
        IsCompleted = completed;
        EndedAtTicks = DateTime.UtcNow.Ticks;
        
        // Calculate play time
        var startTime = new DateTime(StartedAtTicks);
        var endTime = new DateTime(EndedAtTicks);
        // Fractional seconds are truncated, so a session of 95.8 s records 95. Both ends come from
        // UTC ticks, so local clock changes do not affect the difference.
        PlayTimeSeconds = (int)(endTime - startTime).TotalSeconds;
    }
    
    /// <summary>
    /// Update score with dual field distinction
    /// </summary>
    public void UpdateScore(int topFieldScore, int bottomFieldScore)
    {
        TopFieldScore = topFieldScore;
        BottomFieldScore = bottomFieldScore;
        // Score is kept equal to the sum of the two field scores. Setting Score directly
        // afterwards would break that.
        Score = topFieldScore + bottomFieldScore;
    }
    
    /// <summary>
    /// Update lines with dual field distinction
    /// </summary>
    public void UpdateLines(int topLines, int bottomLines)
    {
        TopFieldLines = topLines;
        BottomFieldLines = bottomLines;
        // LinesCleared is likewise the sum of both fields, for example 3 top lines plus 5 bottom
        // lines gives 8.
        LinesCleared = topLines + bottomLines;
    }
    
    /// <summary>
    /// Increment pieces placed
    /// </summary>
    public void IncrementPiecePlaced()
    {
        PiecesPlaced++;
    }
    
    /// <summary>
    /// Increment tetris count
    /// </summary>
    public void IncrementTetris()
    {
        TetrisCount++;
    }
    
    /// <summary>
    /// Update max combo if current is higher
    /// </summary>
    public void UpdateMaxCombo(int combo)
    {
        // The value only ever rises. A zero or negative combo never changes a MaxCombo of 0.
        if (combo > MaxCombo)
            MaxCombo = combo;
    }
    
    /// <summary>
    /// Increment rotation count (precision tracking)
    /// </summary>
    public void IncrementRotation()
    {
        RotationsUsed++;
    }
    
    /// <summary>
    /// Increment middle line movement count
    /// </summary>
    public void IncrementMiddleLineMovement()
    {
        MiddleLineMovements++;
    }
    
    /// <summary>
    /// Increment special piece usage count
    /// </summary>
    public void IncrementSpecialPiece()
    {
        SpecialPiecesUsed++;
    }
    /// <summary>
    /// Convert to backend-compatible session data
    /// </summary>
    public BackendGameSession ToBackendSession()
    {
        // Work on a copy so that converting never changes the session's own data. The core fields
        // below overwrite any mode-specific entries with the same key.
        var data = new Dictionary<string, object>(_additionalData);
        
        // Add core session data to additional_data
        // Convert DateTime to Unix timestamp (seconds since epoch)
        data["started_at"] = new DateTimeOffset(new DateTime(StartedAtTicks, DateTimeKind.Utc)).ToUnixTimeSeconds();
        // These are fixed values sent with every session regardless of build.
        data["platform"] = "godot";
        data["version"] = "1.0.0";
        data["top_field_score"] = TopFieldScore;
        data["bottom_field_score"] = BottomFieldScore;
        data["rotations_used"] = RotationsUsed;
        data["middle_line_movements"] = MiddleLineMovements;
        data["special_pieces_used"] = SpecialPiecesUsed;
        data["top_field_lines"] = TopFieldLines;
        data["bottom_field_lines"] = BottomFieldLines;
        
        // Only add ended_at if session actually ended
        if (EndedAtTicks != 0)
            data["ended_at"] = new DateTimeOffset(new DateTime(EndedAtTicks, DateTimeKind.Utc)).ToUnixTimeSeconds();
        
        return new BackendGameSession
        {
            SessionToken = SessionToken,
            GameMode = GameMode.ToDatabaseString(), // Convert Sprint -> "sprint"
            Score = Score,
            LinesCleared = LinesCleared,
            LevelReached = LevelReached,
            PlayTime = PlayTimeSeconds,
            PiecesPlaced = PiecesPlaced,
            TetrisCount = TetrisCount,
            MaxCombo = MaxCombo,
            Completed = IsCompleted,
            AdditionalData = data
        };
    }
    #endregion
}

/// <summary>
/// Extension methods for GameMode enum
/// </summary>
public static class GameModeExtensions
{
    public static string ToDatabaseString(this GameMode gameMode)
    {
        // Unknown modes fall back to "marathon", so the mapping is not one-to-one for undefined
        // values.
        return gameMode switch
        {
            GameMode.Sprint => "sprint",
            GameMode.Marathon => "marathon",
            GameMode.DirectFight1 => "direct_fight_1",
            GameMode.DirectFight2 => "direct_fight_2",
            GameMode.Challenge => "challenge",
            GameMode.PointTarget => "point_target",
            GameMode.DailyChallenge => "daily_challenge",
            GameMode.TimeAttack => "time_attack",
            _ => "marathon"
        };
    }
    
    public static GameMode FromDatabaseString(string dbString)
    {
        // Matching is exact and case-sensitive. Any other text, including null, yields Marathon.
        return dbString switch
        {
            "sprint" => GameMode.Sprint,
            "marathon" => GameMode.Marathon,
            "direct_fight_1" => GameMode.DirectFight1,
            "direct_fight_2" => GameMode.DirectFight2,
            "challenge" => GameMode.Challenge,
            "point_target" => GameMode.PointTarget,
            "daily_challenge" => GameMode.DailyChallenge,
            "time_attack" => GameMode.TimeAttack,
            _ => GameMode.Marathon
        };
    }
}
