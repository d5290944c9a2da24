/// <summary>
/// Links a local achievement ID to a Steam achievement, optionally tied to a named stat threshold.
/// </summary>
public class SteamAchievementMapping
{
    public string LocalAchievementId { get; set; }
    public string SteamAchievementId { get; set; }
    public string SteamStatName { get; set; }
    public bool RequiresStat { get; set; } = false;
    public int StatThreshold { get; set; } = 0;
}
