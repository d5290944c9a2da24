using System;

/// <summary>
/// Uložená data jednoho lokálního multiplayer zápasu
/// </summary>
[Serializable]
public class LocalMatchData
{
    // === ZÁKLADNÍ INFO ===
    public string MatchId { get; set; }
    /// <summary>
    /// Local time from DateTime.Now, so dates shown by the summary are in the machine's time zone.
    /// </summary>
    public DateTime MatchDate { get; set; }
    public LocalMultiplayerMode SplitMode { get; set; }
    public GameMode GameMode { get; set; }
    
    // === HRÁČI ===
    public string Player1Name { get; set; }
    public string Player2Name { get; set; }
    
    // === VÝSLEDEK ===
    public int WinnerPlayer { get; set; } // 0 = remíza, 1 = hráč 1, 2 = hráč 2
    public float MatchDuration { get; set; } // celková délka zápasu v sekundách
    
    // === STATISTIKY HRÁČE 1 ===
    public int Player1Score { get; set; }
    public int Player1Lines { get; set; }
    public int Player1Level { get; set; }
    /// <summary>
    /// Per-player time in seconds, apart from MatchDuration; PlayerStatistics sums this one for
    /// play time and uses it for the sprint best time.
    /// </summary>
    public float Player1GameTime { get; set; }
    
    // === STATISTIKY HRÁČE 2 ===
    public int Player2Score { get; set; }
    public int Player2Lines { get; set; }
    public int Player2Level { get; set; }
    public float Player2GameTime { get; set; }
    
    // === DODATEČNÉ STATISTIKY ===
    public int Player1TetrominosPlaced { get; set; }
    public int Player2TetrominosPlaced { get; set; }
    /// <summary>
    /// No setter method fills these, so they stay 0 unless assigned directly.
    /// </summary>
    public int Player1PerfectClears { get; set; }
    public int Player2PerfectClears { get; set; }
    
    /// <summary>
    /// Konstruktor pro nový zápas
    /// </summary>
    public LocalMatchData()
    {
        // A fresh GUID per instance keeps match ids distinct without any shared counter.
        MatchId = Guid.NewGuid().ToString();
        MatchDate = DateTime.Now;
    }
    
    /// <summary>
    /// Konstruktor s parametry zápasu
    /// </summary>
    public LocalMatchData(LocalMultiplayerMode splitMode, GameMode gameMode, string p1Name, string p2Name)
    {
        MatchId = Guid.NewGuid().ToString();
        MatchDate = DateTime.Now;
        SplitMode = splitMode;
        GameMode = gameMode;
        Player1Name = p1Name;
        Player2Name = p2Name;
        WinnerPlayer = 0;
        MatchDuration = 0f;
    }
    
    /// <summary>
    /// Nastaví statistiky hráče 1 na konci zápasu
    /// </summary>
    public void SetPlayer1Stats(int score, int lines, int level, float gameTime, int tetrominosPlaced = 0)
    {
        Player1Score = score;
        Player1Lines = lines;
        Player1Level = level;
        Player1GameTime = gameTime;
        // Defaults to 0 when the caller omits it, which then adds nothing to the player's totals.
        Player1TetrominosPlaced = tetrominosPlaced;
    }
    
    /// <summary>
    /// Nastaví statistiky hráče 2 na konci zápasu
    /// </summary>
    public void SetPlayer2Stats(int score, int lines, int level, float gameTime, int tetrominosPlaced = 0)
    {
        Player2Score = score;
        Player2Lines = lines;
        Player2Level = level;
        Player2GameTime = gameTime;
        Player2TetrominosPlaced = tetrominosPlaced;
    }
    
    /// <summary>
    /// Dokončí zápas s výsledkem
    /// </summary>
    public void FinishMatch(int winner, float duration)
    {
        // Does not check that winner is 0, 1 or 2; it is stored as given.
        WinnerPlayer = winner;
        MatchDuration = duration;
    }
    
    /// <summary>
    /// Vrací jméno vítěze
    /// </summary>
    public string GetWinnerName()
    {
        return WinnerPlayer switch
        {
            1 => Player1Name,
            2 => Player2Name,
            _ => "Draw"
        };
    }
    
    /// <summary>
    /// Vrací souhrn zápasu pro zobrazení
    /// </summary>
    public string GetMatchSummary()
    {
        string winner = GetWinnerName();
        string date = MatchDate.ToString("dd.MM.yyyy HH:mm");
        // The mm\:ss format drops whole hours, so 3725 seconds shows as "02:05".
        string duration = TimeSpan.FromSeconds(MatchDuration).ToString(@"mm\:ss");
        
        return $"{date} | {GameMode} ({SplitMode}) | {Player1Name} vs {Player2Name} | Winner: {winner} | {duration}";
    }
}
