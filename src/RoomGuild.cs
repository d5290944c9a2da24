/// <summary>
/// Kurzform der Gilde/Abteilung eines Raum-Spielers für die Lobby-Liste. Leer, wenn der Spieler keiner angehört.
/// </summary>
public static class RoomGuild
{
    private const int MaxLength = 18;

    public static string Shorten(string guildId, string guildName)
    {
        string name = (guildName ?? "").Trim();
        if (name == "")
            return string.IsNullOrEmpty(guildId) ? "" : "#" + guildId;
        return name.Length > MaxLength ? name.Substring(0, MaxLength - 1) + "…" : name;
    }
}
