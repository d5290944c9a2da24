/// <summary>
/// Abgeleitete Werte für das Profil-Umfeld im Menü. TipSeed wählt den Tipp im Tipp-Band:
/// gleiches Regelsystem und gleiches 15-Sekunden-Fenster ergeben bei allen Spielern denselben Tipp.
/// </summary>
public static class ProfileDataStore
{
    private const int TipSlotSeconds = 15;

    /// <summary>Kann negativ werden; der Aufrufer rechnet den Index mit doppeltem Modulo.</summary>
    public static int TipSeed(int system, System.DateTime utcNow)
    {
        long slot = (long)(utcNow - System.DateTime.UnixEpoch).TotalSeconds / TipSlotSeconds;
        return unchecked((int)slot + system * 7);
    }
}
