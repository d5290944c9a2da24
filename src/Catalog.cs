using System.Collections.Generic;

/// <summary>
/// Szenen je Spielmodus (GameMode-Wert). Alle Modi laufen in der Hauptszene; Main startet den Modus
/// aus NewRunSettings.PreselectModeId.
/// </summary>
public static class Catalog
{
    private const string MainScene = "res://Scenes/Main.tscn";

    public static readonly Dictionary<int, string> ModeScenePathsById = new Dictionary<int, string>
    {
        { (int)GameMode.Marathon, MainScene },
        { (int)GameMode.Sprint, MainScene },
        { (int)GameMode.PointTarget, MainScene },
        { (int)GameMode.Challenge, MainScene },
        { (int)GameMode.DirectFight1, MainScene },
        { (int)GameMode.DirectFight2, MainScene },
        { (int)GameMode.DailyChallenge, MainScene },
        { (int)GameMode.TimeAttack, MainScene },
        { (int)GameMode.Zen, MainScene },
    };
}
