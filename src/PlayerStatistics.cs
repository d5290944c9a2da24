/*
 * Builds one player's lifetime statistics from LocalMatchData records. AddMatch updates the
 * counters, reading the Player1 fields when playerNumber is 1 and the Player2 fields for any other
 * value. WinRate, AverageScore, AverageLines and GetModeWinRate are computed from those counters
 * on each read, and they return 0 until a match has been counted. BestTime starts at
 * float.MaxValue to mean no Sprint time yet, and GetBestTimeFormatted checks for that value.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Souhrnné statistiky pro jednoho hráče
/// </summary>
[Serializable]
public class PlayerStatistics
{
    public string PlayerName { get; set; }
    
    // === ZÁKLADNÍ STATISTIKY ===
    public DateTime FirstPlayed { get; set; }
    public DateTime LastPlayed { get; set; }
    public int TotalMatches { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    
    // Win/Loss ratio - vypočítané property
    public float WinRate => TotalMatches > 0 ? (float)Wins / TotalMatches * 100f : 0f;
    
    // === HERNÍ STATISTIKY ===
    public int TotalScore { get; set; }
    public int HighScore { get; set; }
    public int TotalLines { get; set; }
    public int HighestLevel { get; set; }
    public float TotalPlayTime { get; set; }
    public float BestTime { get; set; } // pro sprint mode
    
    // === POKROČILÉ STATISTIKY ===
    public int TotalTetrominosPlaced { get; set; }
    public int PerfectClears { get; set; }
    /// <summary>
    /// Averages divide by every counted match, draws included: a score total of 4500 over 3 matches
    /// gives an AverageScore of 1500.
    /// </summary>
    public float AverageScore => TotalMatches > 0 ? (float)TotalScore / TotalMatches : 0f;
    public float AverageLines => TotalMatches > 0 ? (float)TotalLines / TotalMatches : 0f;
    
    // === ROZDĚLENÍ PODLE MÓDŮ ===
    public Dictionary<GameMode, int> ModeWins { get; set; }
    public Dictionary<GameMode, int> ModePlayed { get; set; }
    
    /// <summary>
    /// Konstruktor
    /// </summary>
    public PlayerStatistics()
    {
        PlayerName = "";
        FirstPlayed = DateTime.Now;
        LastPlayed = DateTime.Now;
        ModeWins = new Dictionary<GameMode, int>();
        ModePlayed = new Dictionary<GameMode, int>();
        BestTime = float.MaxValue; // žádný best time
    }
    
    /// <summary>
    /// Konstruktor s jménem hráče
    /// </summary>
    public PlayerStatistics(string playerName)
    {
        PlayerName = playerName;
        FirstPlayed = DateTime.Now;
        LastPlayed = DateTime.Now;
        ModeWins = new Dictionary<GameMode, int>();
        ModePlayed = new Dictionary<GameMode, int>();
        BestTime = float.MaxValue;
    }
    
    /// <summary>
    /// Přidá výsledek matche do statistik
    /// </summary>
    public void AddMatch(LocalMatchData match, int playerNumber)
    {
        TotalMatches++;
        // LastPlayed is overwritten rather than compared, so adding an older match moves it back
        // to that match's date.
        LastPlayed = match.MatchDate;
        
        // Win/Loss
        bool won = match.WinnerPlayer == playerNumber;
        // In a draw, WinnerPlayer is 0, so neither Wins nor Losses changes and Wins plus Losses
        // can be less than TotalMatches.
        if (won)
        {
            Wins++;
        }
        else if (match.WinnerPlayer != 0) // není remíza
        {
            Losses++;
        }
        
        // Mode statistiky
        if (!ModePlayed.ContainsKey(match.GameMode))
        {
            // Both dictionaries get the key together, so the ModeWins increment below and the
            // lookup in GetModeWinRate find an entry for any mode counted here.
            ModePlayed[match.GameMode] = 0;
            ModeWins[match.GameMode] = 0;
        }
        
        ModePlayed[match.GameMode]++;
        if (won)
        {
            ModeWins[match.GameMode]++;
        }
        
        // Herní statistiky pro dané playerNumber
        if (playerNumber == 1)
        {
            TotalScore += match.Player1Score;
            TotalLines += match.Player1Lines;
            TotalPlayTime += match.Player1GameTime;
            TotalTetrominosPlaced += match.Player1TetrominosPlaced;
            PerfectClears += match.Player1PerfectClears;
            
            if (match.Player1Score > HighScore)
                HighScore = match.Player1Score;
            
            if (match.Player1Level > HighestLevel)
                HighestLevel = match.Player1Level;
            
            // Sprint mode best time
            if (match.GameMode == GameMode.Sprint && match.Player1GameTime < BestTime)
                BestTime = match.Player1GameTime;
        }
        else // playerNumber == 2
        {
            TotalScore += match.Player2Score;
            TotalLines += match.Player2Lines;
            TotalPlayTime += match.Player2GameTime;
            TotalTetrominosPlaced += match.Player2TetrominosPlaced;
            PerfectClears += match.Player2PerfectClears;
            
            if (match.Player2Score > HighScore)
                HighScore = match.Player2Score;
            
            if (match.Player2Level > HighestLevel)
                HighestLevel = match.Player2Level;
            
            // Sprint mode best time
            if (match.GameMode == GameMode.Sprint && match.Player2GameTime < BestTime)
                BestTime = match.Player2GameTime;
        }
    }
    
    /// <summary>
    /// Vrací win rate pro konkrétní herní mód
    /// </summary>
    public float GetModeWinRate(GameMode mode)
    {
        // Modes never played return 0 instead of dividing by zero; otherwise 2 wins out of 5 games
        // gives 40.
        if (!ModePlayed.ContainsKey(mode) || ModePlayed[mode] == 0)
            return 0f;
            
        return (float)ModeWins[mode] / ModePlayed[mode] * 100f;
    }
    
    /// <summary>
    /// Vrací formátovaný čas celkového hraní
    /// </summary>
    public string GetPlayTimeFormatted()
    {
        var timeSpan = TimeSpan.FromSeconds(TotalPlayTime);
        
        // From one hour up, whole hours and leftover minutes are shown: 3725 seconds gives "1h
        // 2m", while 125 seconds gives "2m 5s".
        if (timeSpan.TotalHours >= 1)
        {
            return $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes}m";
        }
        else
        {
            return $"{timeSpan.Minutes}m {timeSpan.Seconds}s";
        }
    }
    
    /// <summary>
    /// Vrací formátovaný nejlepší čas (pro Sprint)
    /// </summary>
    public string GetBestTimeFormatted()
    {
        // float.MaxValue means no Sprint match has set a time yet.
        if (BestTime >= float.MaxValue) return "N/A";
        
        var timeSpan = TimeSpan.FromSeconds(BestTime);
        // Only the minutes and seconds components are printed, each padded to two digits, and
        // fractions are dropped: 75.4 seconds gives "01:15".
        return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
    }
}
