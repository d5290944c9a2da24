/*
 * Ends a run and reports its result. FinishRun ignores repeated calls, switches to GameEnded,
 * computes the Duo-Wert, finishes the recording, and, only for the live node named "GameManager",
 * calls ReportResults before emitting the GameEnded signal. ReportResults passes the run to
 * GameDataManager, achievements and user statistics, updates the running Duo-Wert average and the
 * league, and hands a snapshot to the Duo tower. ComputeDuoWert turns four per-piece ratios, each
 * capped at 1, into a score where each ratio is worth 250.
 */
using Godot;
using DuoBlock2.Scripts;
using System;

/// <summary>
/// GameManager: Laufende, Duo-Wert und die Meldung des Ergebnisses an Statistik, Erfolge,
/// Bestenliste (GameDataManager), Duo-Turm, Liga und Replay-Datei.
/// </summary>
public partial class GameManager
{
    /// <summary>
    /// Duo-Wert 0–1000 aus vier Disziplinen zu je 250: Balance halten, Harmonien ketten,
    /// Punkte pro Stein, sauber abbauen (Linien pro Stein).
    /// </summary>
    public int ComputeDuoWert()
    {
        int pieces = PiecesPlacedThisRun;
        // Runs with fewer than 10 pieces score 0, which also keeps the divisions below from
        // dividing by zero.
        if (pieces < 10) return 0;
        // An average imbalance of 2.5 gives 0.75; an average of 10 or more gives 0.
        float balance = 1f - Mathf.Min(_balanceSum / pieces, 10f) / 10f;
        // The harmonic share is doubled, so half of all clears being harmonic already gives the
        // full 1.
        float harmony = _clearsThisRun > 0 ? Mathf.Min(1f, 2f * _harmonicClears / _clearsThisRun) : 0f;
        // 300 points per stone gives the full value; 150 gives 0.5.
        float perStone = Mathf.Min(1f, Score / (float)pieces / 300f);
        // Ein Stein füllt 4 von 13 Zellen: gut 0,3 Linien pro Stein ist sauberes Abbauen
        float clean = Mathf.Min(1f, Lines / (float)pieces / 0.3f);
        // For example, 0.8 + 1 + 0.5 + 0.5 = 2.8, which gives 700.
        return Mathf.Clamp(Mathf.RoundToInt(250f * (balance + harmony + perStone + clean)), 0, 1000);
    }

    /// <summary>Setzt GameEnded (vor dem Signal) und meldet das Ergebnis.</summary>
    private void FinishRun()
    {
        // Guards against a second call, for example an overflow on both sides, so the result is
        // reported only once.
        if (CurrentState == GameState.GameEnded) return;
        CurrentState = GameState.GameEnded;
        if (IsSprintMode) SprintTimeRemaining = Mathf.Max(0f, SprintTimeLimit - GameTime);
        // Tutorial runs get 0, and ReportResults then skips the average and league update.
        LastDuoWert = TutorialRunActive ? 0 : ComputeDuoWert();
        CurrentDailyObjective?.Evaluate(this, true);
        if (_recording)
            LastReplayPath = ReplayRecorderV2.Finish(Score, Lines, Level, LastDuoWert) ?? "";
        if (Name == "GameManager" && !IsReplayPlayback && !IsPuppet)
            ReportResults();
        PlaySfx("gameover");
        GD.Print($"🏁 {Name}: Spielende — {Score} Punkte, {Lines} Linien, Takt {Level}, {GameTime:F1} s, Duo-Wert {LastDuoWert}");
        EmitSignal(SignalName.GameEnded);
    }

    private void ReportResults()
    {
        var gdm = GameDataManager.Instance;
        if (gdm != null)
        {
            gdm.UpdateGameProgress(_topScore, _bottomScore, TopLinesThisRun, BottomLinesThisRun, Level);
            gdm.EndGame(true);
        }
        // The daily win is marked only once the objective has been evaluated as Won on the final
        // call.
        if (CurrentDailyObjective?.Status == DailyObjectiveStatus.Won) DailyAttempts.MarkWonToday();
        var achievements = GetNodeOrNull<AchievementManager>("/root/Main/AchievementManager");
        achievements?.TrackGameModeCompleted(CurrentMode);
        if (IsSprintMode) achievements?.TrackSpeedRun(CurrentMode, GameTime);

        var stats = GetNodeOrNull<UserStatisticsService>("/root/Main/UserStatisticsService");
        if (stats == null) return;
        // These statistics only ever rise to a new maximum.
        if (Level > stats.GetStat<int>("max_takt_reached", 0)) stats.SetStat("max_takt_reached", Level);
        if (_maxSpeedBest > stats.GetStat<float>("max_speed_best_s", 0f)) stats.SetStat("max_speed_best_s", _maxSpeedBest);
        if (_drehmomentClears > 0) stats.IncrementStat("drehmoment_clears", _drehmomentClears);
        // Tutorial zählt — außer für Bestenliste & Duo-Wert
        if (LastDuoWert > 0)
        {
            int runs = stats.GetStat<int>("duo_wert_runs", 0);
            int avg = stats.GetStat<int>("duo_wert_avg", 0);
            // Running average: 4 runs at 500 plus a new 700 gives (2000 + 700) / 5 = 540.
            int newAvg = Mathf.RoundToInt((avg * (float)runs + LastDuoWert) / (runs + 1));
            stats.SetStat("duo_wert_runs", runs + 1);
            stats.SetStat("duo_wert_avg", newAvg);
            stats.SetStat("duo_wert_last", LastDuoWert);
            if (LastDuoWert > stats.GetStat<int>("duo_wert_best", 0)) stats.SetStat("duo_wert_best", LastDuoWert);
            int stored = stats.GetStat<int>("league_index", -1);
            int league = League.Resolve(newAvg, stats.GetStat<int>("total_lines_cleared", 0), stored);
            if (league != stored)
            {
                stats.SetStat("league_index", league);
                // A promotion message is set only when the league rises from an earlier one, not
                // on the first assignment from -1.
                if (stored >= 0 && league > stored) PendingLeagueUp = Tr(League.ByIndex(league).Name);
            }
        }
        // BalanceAvg is 0 when no pieces were placed, so the division is skipped.
        DuoTowerManager.Evaluate(new DuoTowerManager.GameSnapshot
        {
            Score = Score,
            Lines = Lines,
            Takt = Level,
            DuoWert = LastDuoWert,
            BalanceAvg = PiecesPlacedThisRun > 0 ? _balanceSum / PiecesPlacedThisRun : 0f,
            HarmonicClears = _harmonicClears,
            MaxHarmonieStreak = _maxHarmonieStreak,
            KeystoneClears = _keystoneClears,
            MaxSpeedSeconds = _maxSpeedBest,
            Mode = CurrentMode,
        }, stats);
    }
}
