/// <summary>
/// One member of the current Steam lobby (SteamManager.LobbyMembers).
/// </summary>
public class SteamPlayerInfo
{
    public ulong SteamId { get; set; }
    public string PlayerName { get; set; } = "";
    public bool IsHost { get; set; }
    public bool IsReady { get; set; }
}
