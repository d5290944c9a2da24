using Godot;
using System.Collections.Generic;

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
    
    // Optional: Update-Methode für zeitbasierte Effekte
    public virtual void Update(double deltaTime) {}
    
    // Optional: Reset-Methode
    public virtual void Reset() {}
}
