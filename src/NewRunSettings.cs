/// <summary>
/// Einstellungen für den nächsten Lauf, die einen Szenenwechsel überdauern.
/// PreselectModeId: Spielmodus (GameMode-Wert), den die neue Szene gleich starten soll; -1 = keiner.
/// </summary>
public static class NewRunSettings
{
    public static int PreselectModeId = -1;
}
