using System.Text.Json.Serialization;

/// <summary>
/// One row of leaderboards.php (data = [entries]), read with System.Text.Json and kept in
/// BackendManager's leaderboard cache.
/// </summary>
public class BackendLeaderboardEntry
{
    [JsonPropertyName("rank")]
    public int Rank { get; set; }
    [JsonPropertyName("username")]
    public string Username { get; set; }
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; }
    [JsonPropertyName("score")]
    public long Score { get; set; }
}
