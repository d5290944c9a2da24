using Godot;
using Godot.Collections;
using System.Text.Json;
using System;

/// <summary>
/// A struct, so copies of a row are independent; FormattedScore and FormattedSecondaryValue are set
/// separately from Score and SecondaryValue.
/// </summary>
public struct LeaderboardEntry
{
    public int Rank { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public long Score { get; set; }
    public long SecondaryValue { get; set; }
    public System.DateTime AchievedAt { get; set; }
    public string AvatarUrl { get; set; }
    public bool IsCurrentUser { get; set; }
    public string FormattedScore { get; set; }
    public string FormattedSecondaryValue { get; set; }
    /// <summary>Id of the player the row belongs to (the voter id), matched against the own id.</summary>
    public string ownerId { get; set; }
}
