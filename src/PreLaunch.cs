/// <summary>
/// Vorbereiteter Startzustand des nächsten Laufs. Clear verwirft ihn, z. B. vor einer Revanche,
/// damit kein Wettlauf-Geist der letzten Runde mitkommt.
/// </summary>
public static class PreLaunch
{
    public static void Clear()
    {
        TechVirus.challengeGhostRace = false;
        TechVirus.challengeGhostExportedBoardIdx = 0;
        TechVirus.lastChallengeGhostScore = -1;
    }
}
