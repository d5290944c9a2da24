using System.Text.Json.Serialization;

/// <summary>
/// Achievement as user/achievements/unlock.php and user/achievements.php return it.
/// </summary>
public class BackendAchievement
{
    [JsonPropertyName("achievement_key")]
    public string AchievementKey { get; set; }
}
