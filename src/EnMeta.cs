using System.Collections.Generic;

/// <summary>
/// English texts for the meta screens (profile, statistics, achievements, settings, local
/// leaderboard), keyed by the exact German source text.
/// </summary>
public static class EnMeta
{
    public static void Register(Dictionary<string, string> en)
    {
    }
}
