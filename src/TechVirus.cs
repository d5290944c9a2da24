/// <summary>
/// Startzustand eines Zeit-Wettlaufs gegen einen geteilten Lauf ("Vom Tipp-Band"): wird vor dem Start
/// gesetzt und vom Wettlauf gelesen.
/// </summary>
public static class TechVirus
{
    public static bool challengeGhostRace;
    public static int challengeGhostExportedBoardIdx;
    /// <summary>Eigener (gedeckelter) Bestwert zum Vergleich, -1 = keiner.</summary>
    public static int lastChallengeGhostScore = -1;
}
