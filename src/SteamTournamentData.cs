using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Steam-based tournament data structures integrated with game tournament types
/// Contains tournament information, participants, and brackets using the game's tournament type system
/// </summary>
public class SteamTournamentData
{
    // Tournament identification
    public string TournamentId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string OrganizerName { get; set; } = "";
    public ulong OrganizerSteamId { get; set; } = 0;

    // Tournament configuration using game's tournament types
    public SteamTournamentType Type { get; set; } = SteamTournamentType.Casual;
    public TournamentType BracketType { get; set; } = TournamentType.SingleElimination; // Game's tournament type
    public int MaxPlayers { get; set; } = 16;
    public TournamentFormat Format { get; set; } = TournamentFormat.BestOf3;
    public GameMode GameMode { get; set; } = GameMode.DirectFight1;

    // Tournament timing
    public DateTime StartTime { get; set; } = DateTime.Now.AddMinutes(30);
    /// <summary>
    /// Both defaults are taken from the clock when the object is created, so registration closes
    /// ten minutes before the start unless either time is set.
    /// </summary>
    public DateTime RegistrationDeadline { get; set; } = DateTime.Now.AddMinutes(20);

    // Tournament status
    public TournamentRegistrationStatus Status { get; set; } = TournamentRegistrationStatus.Open;

    // Participants and integration
    public List<SteamTournamentPlayer> RegisteredPlayers { get; set; } = new List<SteamTournamentPlayer>();
    public List<SteamTournamentMatch> Matches { get; set; } = new List<SteamTournamentMatch>();

    // Rewards and ranking
    public string PrizeDescription { get; set; } = "";
    public int RankingPoints { get; set; } = 0;
    public bool HasSteamAchievements { get; set; } = false;

    // Timing
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// MinValue means the tournament has not completed yet.
    /// </summary>
    public DateTime CompletedAt { get; set; } = DateTime.MinValue;
    
    // Computed properties
    public bool IsRegistrationOpen => Status == TournamentRegistrationStatus.Open && 
                                     DateTime.Now < RegistrationDeadline && 
                                     RegisteredPlayers.Count < MaxPlayers;
    /// <summary>
    /// Registration is open only while all three hold; a full roster or a passed deadline closes it
    /// even when Status is still Open.
    /// </summary>
    public int ViewerCount { get; set; } = 0;
}

/// <summary>
/// Steam tournament player information with game integration
/// </summary>
public class SteamTournamentPlayer
{
    /// <summary>
    /// Zero means no Steam account has been assigned.
    /// </summary>
    public ulong SteamId { get; set; } = 0;
    public string PlayerName { get; set; } = "";
    public int Seed { get; set; } = 0;
    /// <summary>
    /// New players start at a rating of 1000 until one is assigned.
    /// </summary>
    public int SkillRating { get; set; } = 1000;
    public TournamentPlayerStatus Status { get; set; } = TournamentPlayerStatus.Registered;
    public DateTime RegistrationTime { get; set; } = DateTime.Now;
    public Dictionary<string, object> Stats { get; set; } = new Dictionary<string, object>();
}

/// <summary>
/// Steam tournament match with local multiplayer integration
/// </summary>
public class SteamTournamentMatch
{
    public string MatchId { get; set; } = "";
    public string TournamentId { get; set; } = "";
    public int Round { get; set; } = 1;
    public int MatchNumber { get; set; } = 1;
    
    // Players
    public ulong Player1SteamId { get; set; } = 0;
    public string Player1Name { get; set; } = "";
    public ulong Player2SteamId { get; set; } = 0;
    public string Player2Name { get; set; } = "";
    
    // Match result
    public int Player1Score { get; set; } = 0;
    public int Player2Score { get; set; } = 0;
    public ulong WinnerSteamId { get; set; } = 0;
    /// <summary>
    /// A winner ID of zero is the "no winner yet" marker, so completion is read from WinnerSteamId
    /// alone and ignores the scores and CompletedAt.
    /// </summary>
    public bool IsCompleted => WinnerSteamId != 0;
    public string Status => GetMatchStatus();
    
    /// <summary>
    /// Status is checked in priority order: a set winner means Completed even if StartedAt was
    /// never set; otherwise a start time means In Progress; otherwise the match becomes Ready once
    /// ScheduledTime has passed.
    /// </summary>
    private string GetMatchStatus()
    {
        if (IsCompleted) return "Completed";
        if (StartedAt != DateTime.MinValue) return "In Progress";
        if (DateTime.Now >= ScheduledTime) return "Ready";
        return "Scheduled";
    }
    
    // Match scheduling
    public DateTime ScheduledTime { get; set; } = DateTime.Now;
    /// <summary>
    /// DateTime.MinValue marks "not started"; GetMatchStatus relies on this sentinel, so a reset
    /// must restore MinValue, not null or the current time.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.MinValue;
    public DateTime CompletedAt { get; set; } = DateTime.MinValue;
    
    // Local multiplayer integration
    public string LobbyId { get; set; } = ""; // Local game lobby ID for the match
}
