/// <summary>
/// Identity for the global leaderboard: the same voter id the community goal uses.
/// </summary>
public static class LeaderboardClient
{
    public static string GetVoterId()
    {
        return CommunityGoalManager.Instance?.VoterId ?? "";
    }
}
