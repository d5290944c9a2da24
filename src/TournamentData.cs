using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Lokales Turnier (Hot-Seat/Split-Screen): Teilnehmer, Runden und Matches.
/// K.-o. (einfach oder doppelt) wird Runde für Runde ausgelost, sobald die vorige entschieden
/// ist; ungerade Zahlen bekommen ein Freilos. Doppel-K.-o.: ausgeschieden ist erst, wer zwei
/// Matches verloren hat; wer einmal verlor, spielt in der Verliererrunde weiter.
/// Jeder gegen jeden: alle Spieltage stehen von Anfang an fest.
/// </summary>
public class TournamentData
{
    /// <summary>Eine Runde des Turnierbaums.</summary>
    public class Round
    {
        public string RoundName { get; set; } = "";
        public List<TournamentMatch> Matches { get; } = new List<TournamentMatch>();
    }

    public string TournamentId { get; private set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public TournamentType Type { get; set; } = TournamentType.SingleElimination;
    public TournamentFormat Format { get; set; } = TournamentFormat.BestOf1;
    public GameMode GameMode { get; set; } = GameMode.Marathon;
    public bool IsTeamTournament { get; set; }
    public bool LiveTeamDuel { get; set; }

    public List<Round> WinnerBracket { get; } = new List<Round>();
    public List<Round> LoserBracket { get; } = new List<Round>();
    public bool IsLoserBracketActive => Type == TournamentType.DoubleElimination && LoserBracket.Count > 0;

    public bool IsComplete { get; private set; }
    public TournamentPlayer Champion { get; private set; }
    public TournamentPlayer RunnerUp { get; private set; }

    private readonly List<TournamentPlayer> _players = new List<TournamentPlayer>();
    // Reihenfolge des Ausscheidens: wer später ausscheidet, steht in der Wertung weiter vorn.
    private readonly List<TournamentPlayer> _eliminated = new List<TournamentPlayer>();
    private readonly HashSet<TournamentPlayer> _hadBye = new HashSet<TournamentPlayer>();
    private int _nextMatchId = 1;
    private int _stage = 0;

    public TournamentData() { }

    public TournamentData(string name, TournamentType type, TournamentFormat format, List<string> players)
    {
        Name = name;
        Type = type;
        Format = format;
        foreach (var p in players)
            _players.Add(new TournamentPlayer { Name = p });
        if (Type == TournamentType.RoundRobin)
            BuildRoundRobin();
        else
            BuildNextStage();
    }

    private int WinsNeeded => Format switch
    {
        TournamentFormat.BestOf3 => 2,
        TournamentFormat.BestOf5 => 3,
        TournamentFormat.BestOf7 => 4,
        _ => 1
    };

    private IEnumerable<TournamentMatch> AllMatches =>
        WinnerBracket.Concat(LoserBracket).SelectMany(r => r.Matches);

    /// <summary>Das nächste noch offene Match mit zwei Teilnehmern (erst Gewinner-, dann Verliererrunde).</summary>
    public TournamentMatch GetNextMatch()
    {
        if (IsComplete) return null;
        return AllMatches.FirstOrDefault(m => !m.IsWalkover && m.Player1 != null && m.Player2 != null
            && (m.State == MatchState.Pending || m.State == MatchState.InProgress));
    }

    /// <summary>Wertet ein entschiedenes Match und lost, wenn die Runde fertig ist, die nächste aus.</summary>
    public void CompleteMatch(TournamentMatch match)
    {
        if (match == null || match.IsWalkover || match.State == MatchState.Completed) return;
        var winner = match.GetPlayer1Wins() >= match.GetPlayer2Wins() ? match.Player1 : match.Player2;
        var loser = winner == match.Player1 ? match.Player2 : match.Player1;
        match.Winner = winner;
        match.State = MatchState.Completed;
        winner.Wins++;
        loser.Losses++;

        if (Type == TournamentType.RoundRobin)
        {
            if (AllMatches.All(m => m.State == MatchState.Completed || m.IsWalkover))
                Finish();
            return;
        }
        if (loser.Losses >= LossesToEliminate)
            _eliminated.Add(loser);
        // Neue Runde erst, wenn keine Partie dieser Stufe mehr offen ist.
        if (AllMatches.All(m => m.State == MatchState.Completed || m.IsWalkover))
            BuildNextStage();
    }

    private int LossesToEliminate => Type == TournamentType.DoubleElimination ? 2 : 1;

    private void BuildNextStage()
    {
        var alive = _players.Where(p => p.Losses < LossesToEliminate).ToList();
        if (alive.Count <= 1)
        {
            Finish();
            return;
        }
        _stage++;
        if (Type == TournamentType.DoubleElimination)
        {
            var unbeaten = alive.Where(p => p.Losses == 0).ToList();
            var once = alive.Where(p => p.Losses == 1).ToList();
            // Ein Unbesiegter gegen den letzten aus der Verliererrunde: das Finale.
            if (unbeaten.Count == 1 && once.Count == 1)
            {
                WinnerBracket.Add(Pair(alive));
                return;
            }
            if (unbeaten.Count >= 2) WinnerBracket.Add(Pair(unbeaten));
            if (once.Count >= 2)
            {
                // Nach verlorenem Finale stehen beide bei einer Niederlage: Entscheidung im Baum.
                if (unbeaten.Count == 0 && once.Count == 2) WinnerBracket.Add(Pair(once));
                else LoserBracket.Add(Pair(once));
            }
            return;
        }
        WinnerBracket.Add(Pair(alive));
    }

    /// <summary>
    /// Paart der Reihe nach; ein übriger Teilnehmer kommt per Freilos weiter, möglichst einer,
    /// der noch keins hatte.
    /// </summary>
    private Round Pair(List<TournamentPlayer> players)
    {
        if (players.Count % 2 == 1)
        {
            var bye = players.LastOrDefault(p => !_hadBye.Contains(p)) ?? players[players.Count - 1];
            players = players.Where(p => p != bye).Append(bye).ToList();
            _hadBye.Add(bye);
        }
        var round = new Round { RoundName = string.Format(Localization.T("Runde {0}"), _stage) };
        for (int i = 0; i < players.Count; i += 2)
        {
            var match = NewMatch(players[i], i + 1 < players.Count ? players[i + 1] : null);
            if (match.Player2 == null)
            {
                match.IsWalkover = true;
                match.Winner = match.Player1;
                match.State = MatchState.Walkover;
            }
            round.Matches.Add(match);
        }
        return round;
    }

    private TournamentMatch NewMatch(TournamentPlayer p1, TournamentPlayer p2)
    {
        int id = _nextMatchId++;
        return new TournamentMatch
        {
            MatchId = id,
            MatchNumber = id,
            RoundNumber = _stage,
            Player1 = p1,
            Player2 = p2,
            WinsNeeded = WinsNeeded
        };
    }

    /// <summary>Jeder gegen jeden, Spieltage nach dem Kreisverfahren.</summary>
    private void BuildRoundRobin()
    {
        var list = new List<TournamentPlayer>(_players);
        if (list.Count % 2 == 1) list.Add(null);
        int n = list.Count;
        for (int day = 0; day < n - 1; day++)
        {
            _stage = day + 1;
            var round = new Round { RoundName = string.Format(Localization.T("Runde {0}"), _stage) };
            for (int i = 0; i < n / 2; i++)
            {
                var a = list[i];
                var b = list[n - 1 - i];
                if (a != null && b != null)
                    round.Matches.Add(NewMatch(a, b));
            }
            if (round.Matches.Count > 0) WinnerBracket.Add(round);
            // Erster bleibt stehen, die übrigen rücken eins weiter.
            var last = list[n - 1];
            list.RemoveAt(n - 1);
            list.Insert(1, last);
        }
        if (WinnerBracket.Count == 0) Finish();
    }

    private void Finish()
    {
        IsComplete = true;
        var ranking = GetRankings();
        Champion = ranking.Count > 0 ? ranking[0] : null;
        RunnerUp = ranking.Count > 1 ? ranking[1] : null;
    }

    /// <summary>
    /// K.-o.: wer noch dabei ist, dann in umgekehrter Reihenfolge des Ausscheidens.
    /// Jeder gegen jeden: nach Siegen, dann weniger Niederlagen.
    /// </summary>
    public List<TournamentPlayer> GetRankings()
    {
        if (Type == TournamentType.RoundRobin)
            return _players.OrderByDescending(p => p.Wins).ThenBy(p => p.Losses).ToList();
        var ranking = _players.Where(p => !_eliminated.Contains(p))
            .OrderBy(p => p.Losses).ThenByDescending(p => p.Wins).ToList();
        for (int i = _eliminated.Count - 1; i >= 0; i--)
            ranking.Add(_eliminated[i]);
        return ranking;
    }

    public string GetTournamentStatus()
    {
        if (IsComplete)
            return string.Format(Localization.T("🏆 Turniersieger: {0}"), Champion?.Name ?? "");
        return string.Format(Localization.T("Runde {0} — läuft"), GetNextMatch()?.RoundNumber ?? _stage);
    }
}
