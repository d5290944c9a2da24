/// <summary>
/// Installierte Version für den Update-Abgleich mit version.json (auch Main.Version).
/// </summary>
public static class GameVersion
{
    public const string Version = "0.1.23-alpha";
}
