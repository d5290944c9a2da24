using System.Collections.Generic;

/// <summary>
/// One finished game as BackendManager uploads it to game/session.php (or queues it while
/// offline). The upload builds its own snake_case body from these values.
/// </summary>
public class BackendGameSession
{
    public string SessionToken { get; set; }
    public string GameMode { get; set; }
    public int Score { get; set; }
    public int LinesCleared { get; set; }
    public int LevelReached { get; set; }
    public int PlayTime { get; set; }
    public int PiecesPlaced { get; set; }
    public int TetrisCount { get; set; }
    public int MaxCombo { get; set; }
    public bool Completed { get; set; }
    public Dictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
}
