using Godot;
using System.Collections.Generic;
using System.Linq;

public abstract partial class EnhancementSystem : RefCounted
{
    /// <summary>
    /// Every system starts disabled; as RefCounted, an instance is freed once nothing refers to it.
    /// </summary>
    public bool IsEnabled { get; set; } = false;
    public abstract string SystemName { get; }
    
    // Wird aufgerufen, wenn ein Tetromino platziert wurde
    public abstract void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea);
    
    // Methode um Punkte zu modifizieren
    public abstract int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore);
    
    /// <summary>
    /// The row a kept row y stands in once a clear has closed the board up toward the middle line
    /// (GameBoard.CompactAfterClear): above the line it moves down by the cleared rows between it and
    /// the line, below the line it moves up by those on its side.
    /// </summary>
    protected static int RowAfterClear(int y, List<int> clearedLines, int middleLine) =>
        y <= middleLine ? y + clearedLines.Count(c => c > y && c <= middleLine) : y - clearedLines.Count(c => c > middleLine && c < y);
    
    // Optional: Update-Methode für zeitbasierte Effekte
    public virtual void Update(double deltaTime) {}
    
    // Optional: Reset-Methode
    public virtual void Reset() {}
}
