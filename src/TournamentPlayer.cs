/// <summary>
/// Teilnehmer (Spieler oder Team „A & B“) eines lokalen Turniers; Siege und Niederlagen zählen
/// entschiedene Matches.
/// </summary>
public class TournamentPlayer
{
    public string Name { get; set; } = "";
    public int Wins { get; set; }
    public int Losses { get; set; }
}
