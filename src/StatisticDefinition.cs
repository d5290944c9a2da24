/// <summary>
/// Beschreibung einer Statistik des UserStatisticsService: Anzeigename, Kategorie und Format
/// ("time", "N0", "P1", "F1", "F2").
/// </summary>
public class StatisticDefinition
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Category { get; set; }
    public bool IsFloatValue { get; set; }
    public string Format { get; set; }
    public string Description { get; set; }
}
