/*
 * Holds one user's account data, statistics and premium flag as freely settable properties.
 * GameStats and Achievements start as empty collections rather than null, so they can be filled at
 * once. The type has no logic of its own.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Benutzer-Profil-Daten
/// </summary>
public class UserProfile
{
    public string UserId { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string AvatarUrl { get; set; }
    public AuthProvider Provider { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastLogin { get; set; }
    
    // Statistiken
    public int TotalGamesPlayed { get; set; }
    public int TotalScore { get; set; }
    public int BestScore { get; set; }
    public float TotalPlayTime { get; set; }
    
    // Spiel-spezifische Stats
    public Dictionary<string, object> GameStats { get; set; } = new Dictionary<string, object>();
    
    // Achievements
    public List<string> Achievements { get; set; } = new List<string>();
    
    // Premium Status
    public bool IsPremiumUser { get; set; }
}
