/*
 * Turns a date number into one fixed challenge and judges a run against it using the GameManager's
 * per-run counters. CreateForSeed sets type, target and limit once, and GetTitle and
 * GetProgressText only read them. Evaluate moves Status from Running to Won or Failed at most
 * once; after that the objective no longer changes.
 */
using Godot;

/// <summary>
/// Das Tagesziel der Daily Challenge: aus dem UTC-Datum (yyyymmdd) abgeleitet, für alle
/// Spieler eines Tages gleich. Der GameManager meldet den Lauf nach jedem Stein und am Ende.
/// </summary>
public class DailyObjective
{
    public DailyObjectiveType Type { get; private set; }
    public int Target { get; private set; }
    /// <summary>Nebenbedingung (Steinlimit bei Minimalist).</summary>
    public int Limit { get; private set; }
    public DailyObjectiveStatus Status { get; private set; } = DailyObjectiveStatus.Running;

    public static DailyObjective CreateForSeed(int yyyymmdd)
    {
        // Abs keeps the modulo results non-negative, so the enum cast and the step stay in range
        // for negative input.
        int s = System.Math.Abs(yyyymmdd);
        // E.g. 700 gives type value 0 (700 % 7) and step 1 (100 % 3).
        var type = (DailyObjectiveType)(s % 7);
        int step = (s / 7) % 3; // drei Schwierigkeitsstufen
        var o = new DailyObjective { Type = type };
        switch (type)
        {
            // The step scales every target; ScoreTarget becomes 6000, 9000 or 12000.
            case DailyObjectiveType.ScoreTarget: o.Target = 6000 + step * 3000; break;
            case DailyObjectiveType.TetrisHunt: o.Target = 1 + step; break;
            case DailyObjectiveType.Cleanup: o.Target = 20 + step * 10; break;
            case DailyObjectiveType.ClearSide: o.Target = 8 + step * 4; break;
            case DailyObjectiveType.Balance: o.Target = 15 + step * 5; break;
            // The piece limit is four pieces per required line, e.g. target 15 allows 60 pieces.
            case DailyObjectiveType.Minimalist: o.Target = 10 + step * 5; o.Limit = o.Target * 4; break;
            default: o.Target = 4000 + step * 2000; break; // SteadyHands
        }
        return o;
    }

    public string GetTitle()
    {
        return Type switch
        {
            DailyObjectiveType.ScoreTarget => string.Format(Localization.T("Erreiche {0:N0} Punkte"), Target),
            DailyObjectiveType.TetrisHunt => string.Format(Localization.T("Schaffe {0}× DuoClear (4 Linien auf einmal)"), Target),
            DailyObjectiveType.Cleanup => string.Format(Localization.T("Räume {0} Linien ab"), Target),
            DailyObjectiveType.ClearSide => string.Format(Localization.T("Kläre {0} Linien auf JEDER Seite"), Target),
            DailyObjectiveType.Balance => string.Format(Localization.T("{0} Linien, ohne dass die Mittellinie mehr als 3 Reihen wandert"), Target),
            DailyObjectiveType.Minimalist => string.Format(Localization.T("{0} Linien mit höchstens {1} Steinen"), Target, Limit),
            _ => string.Format(Localization.T("{0:N0} Punkte ohne Seiten-Tausch"), Target),
        };
    }

    public string GetProgressText(GameManager gm)
    {
        if (Status == DailyObjectiveStatus.Won) return Localization.T("✔ GESCHAFFT!");
        if (Status == DailyObjectiveStatus.Failed) return Localization.T("✖ Verfehlt");
        // Final states show even without a GameManager; a running objective without one shows
        // nothing.
        if (gm == null) return "";
        return Type switch
        {
            DailyObjectiveType.ScoreTarget or DailyObjectiveType.SteadyHands => $"{gm.Score:N0} / {Target:N0}",
            DailyObjectiveType.TetrisHunt => $"{gm.DuoClearsThisRun} / {Target}",
            DailyObjectiveType.ClearSide => string.Format(Localization.T("oben {0} · unten {1} / {2}"), gm.TopLinesThisRun, gm.BottomLinesThisRun, Target),
            DailyObjectiveType.Minimalist => string.Format(Localization.T("{0} / {1} Linien · {2} / {3} Steine"), gm.Lines, Target, gm.PiecesPlacedThisRun, Limit),
            _ => $"{gm.Lines} / {Target}",
        };
    }

    /// <summary>Zustand nach einem Stein bzw. am Laufende (<paramref name="ended"/>) nachführen.</summary>
    public void Evaluate(GameManager gm, bool ended)
    {
        // A decided objective or a missing GameManager leaves everything as it is.
        if (Status != DailyObjectiveStatus.Running || gm == null) return;
        // Balance wins on line count like Cleanup; its centre-line rule is checked as a failure
        // below.
        bool won = Type switch
        {
            DailyObjectiveType.ScoreTarget => gm.Score >= Target,
            DailyObjectiveType.TetrisHunt => gm.DuoClearsThisRun >= Target,
            DailyObjectiveType.Cleanup or DailyObjectiveType.Balance => gm.Lines >= Target,
            DailyObjectiveType.ClearSide => gm.TopLinesThisRun >= Target && gm.BottomLinesThisRun >= Target,
            DailyObjectiveType.Minimalist => gm.Lines >= Target && gm.PiecesPlacedThisRun <= Limit,
            _ => gm.Score >= Target && !gm.SwapUsedThisRun,
        };
        // Failures can happen mid-run: Balance once MiddleLine is more than 3 from 16 (20 fails,
        // 19 does not), Minimalist on the first piece past Limit, and SteadyHands on the first
        // swap.
        bool failed = Type switch
        {
            DailyObjectiveType.Balance => gm.Board != null && Mathf.Abs(gm.Board.MiddleLine - 16) > 3,
            DailyObjectiveType.Minimalist => gm.PiecesPlacedThisRun > Limit,
            DailyObjectiveType.SteadyHands => gm.SwapUsedThisRun,
            _ => false,
        };
        // A failure in the same call beats a win, e.g. Balance reaching its lines while the centre
        // line sits at 20. A run that ends without a win becomes Failed; mid-run with neither
        // result it keeps Running.
        if (won && !failed) Status = DailyObjectiveStatus.Won;
        else if (failed || ended) Status = DailyObjectiveStatus.Failed;
    }
}
