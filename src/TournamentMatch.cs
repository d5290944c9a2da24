using System;
using System.Collections.Generic;

/// <summary>
/// Ein Match eines lokalen Turniers: zwei Teilnehmer, so viele Spiele, bis einer
/// WinsNeeded Siege hat (Best-of). Ein Freilos hat nur Player1 und ist sofort entschieden.
/// </summary>
public class TournamentMatch
{
    public int MatchId { get; set; }
    public int MatchNumber { get; set; }
    public int RoundNumber { get; set; }
    public TournamentPlayer Player1 { get; set; }
    public TournamentPlayer Player2 { get; set; }
    public TournamentPlayer Winner { get; set; }
    public MatchState State { get; set; } = MatchState.Pending;
    public DateTime StartTime { get; set; }
    public bool IsWalkover { get; set; }
    /// <summary>Siege zum Matchgewinn: 1, 2, 3 oder 4 (Best of 1/3/5/7).</summary>
    public int WinsNeeded { get; set; } = 1;

    private readonly List<TournamentPlayer> _gameWinners = new List<TournamentPlayer>();

    /// <summary>Trägt ein gespieltes Spiel ein; Punkte und Zeit sind nur Auskunft.</summary>
    public void AddGameResult(TournamentPlayer winner, int winnerScore, int loserScore, float gameTime)
    {
        _gameWinners.Add(winner);
    }

    public int GetPlayer1Wins() => _gameWinners.FindAll(w => w == Player1).Count;
    public int GetPlayer2Wins() => _gameWinners.FindAll(w => w == Player2).Count;

    public bool IsComplete()
    {
        return IsWalkover || GetPlayer1Wins() >= WinsNeeded || GetPlayer2Wins() >= WinsNeeded;
    }

    public string GetMatchDescription()
    {
        if (IsWalkover)
            return (Player1?.Name ?? "") + " (" + Localization.T("Freilos") + ")";
        return (Player1?.Name ?? Localization.T("Noch offen")) + " " + Localization.T("gegen") + " " + (Player2?.Name ?? Localization.T("Noch offen"));
    }
}
