/// <summary>
/// One lobby of the Steam lobby list (SteamManager.AvailableLobbies).
/// </summary>
public class SteamLobbyInfo
{
    public ulong LobbyId { get; set; }
    public string HostName { get; set; } = "";
    public string GameMode { get; set; } = "";
    public int PlayerCount { get; set; }
    public int MaxPlayers { get; set; }
    public int Ping { get; set; }
    public bool IsPrivate { get; set; }
}
