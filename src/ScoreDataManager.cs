using Godot;

/// <summary>
/// Beste Punktzahlen des Spielers für Rennen gegen fremde Läufe. Die Bestwerte führt
/// UserStatisticsService (highest_score); es gibt einen Bestwert für alle Eingaben.
/// </summary>
public partial class ScoreDataManager : Node
{
    public long GetBestScoreForInput(string input)
    {
        var stats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        return stats?.GetStat<long>("highest_score", 0L) ?? 0L;
    }
}
