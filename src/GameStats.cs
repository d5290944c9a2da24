/// <summary>
/// Momentaufnahme eines Laufs für HUD und Balance-Balken: Laufzeit und gesetzte Steine je Seite.
/// </summary>
public class GameStats
{
    public float Time { get; set; }
    public int TopStones { get; set; }
    public int BottomStones { get; set; }
}
