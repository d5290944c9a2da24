/// <summary>
/// Installierte Version für den Update-Abgleich mit version.json (die von Main.Version).
/// </summary>
public static class GameVersion
{
    public const string Version = Main.Version;
}
