/*
 * Maps each LeaderboardType to a fixed storage key and a German display label through switch
 * expressions.
 */
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class LeaderboardTypeExtensions
{
    public static string ToDatabaseString(this LeaderboardType type)
    {
        // Any value outside the four named cases is stored under the same key as HighScore, while
        // its label falls back to Unbekannt.
        return type switch
        {
            LeaderboardType.HighScore => "high_score",
            LeaderboardType.SprintTime => "sprint_time",
            LeaderboardType.MarathonLines => "marathon_lines",
            LeaderboardType.MultplayerRating => "multiplayer_rating",
            _ => "high_score"
        };
    }

    public static string GetDisplayName(this LeaderboardType type)
    {
        return type switch
        {
            LeaderboardType.HighScore   => "Höchste Punkte",
            LeaderboardType.SprintTime  => "Beste Sprint Zeit",
            LeaderboardType.MarathonLines => "Marathon Linien",
            LeaderboardType.MultplayerRating  => "Multiplayer Rating",
            _ => "Unbekannt"
        };
    }
}
