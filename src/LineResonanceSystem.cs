using Godot;
using System;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// Line Resonance System - Lines that respond to tetromino types with escalating power
/// When a complete line has the same tetromino type, it becomes "resonant" and grows more powerful
/// Mixed types create unstable but potentially explosive combinations
/// </summary>
public partial class LineResonanceSystem : EnhancementSystem
{
    public override string SystemName => "Line Resonance System";
    
    // Track resonant lines - maps line Y coordinate to resonance data
    private readonly Dictionary<int, LineResonance> _resonantLines = new();
    
    /// <summary>
    /// Represents a line with resonance properties
    /// </summary>
    public class LineResonance
    {
        public int LineY { get; set; }
        public ResonanceType Type { get; set; }
        public int ResonancePower { get; set; }
        public List<TetrominoType> ComponentTypes { get; set; } = new();
        public Dictionary<TetrominoType, int> TypeCounts { get; set; } = new();
        public float CreationTime { get; set; }
        public bool IsCharged { get; set; }
        private readonly double _creationUnixTime;
        
        internal float GetChargingSeconds() => (float)(Time.GetUnixTimeFromSystem() - _creationUnixTime);
        
        public LineResonance(int lineY, ResonanceType type, Dictionary<TetrominoType, int> typeCounts)
        {
            LineY = lineY;
            Type = type;
            // The counts dictionary is kept as given. ComponentTypes is a separate list built from
            // its keys at this moment.
            TypeCounts = typeCounts;
            ComponentTypes = typeCounts.Keys.ToList();
            // Wall-clock seconds, used as the start of charging. The bonus grows with real time,
            // not with game ticks.
            _creationUnixTime = Time.GetUnixTimeFromSystem();
            CreationTime = (float)_creationUnixTime;
            ResonancePower = CalculateBasePower();
        }
        
        private int CalculateBasePower()
        {
            // The base power for each kind. CalculateResonanceBonus multiplies it by the
            // multiplier below, so a Pure row starts at 20000 and a Chaotic row at 400.
            return Type switch
            {
                ResonanceType.Pure => 2000,      // Massive power for single type lines
                ResonanceType.Dominant => 800,   // High power for mostly one type
                ResonanceType.Harmonic => 400,   // Medium power for complementary combos
                ResonanceType.Chaotic => 200,    // Lower power for mixed chaos
                _ => 100
            };
        }
        
        public int GetScoreMultiplier()
        {
            return Type switch
            {
                ResonanceType.Pure => 10,        // 10x multiplier for pure lines
                ResonanceType.Dominant => 5,     // 5x multiplier for mostly pure
                ResonanceType.Harmonic => 3,     // 3x multiplier for good combos
                ResonanceType.Chaotic => 2,      // 2x multiplier for chaos
                _ => 1
            };
        }
    }
    
    /// <summary>
    /// Types of resonance patterns
    /// </summary>
    public enum ResonanceType
    {
        Pure,       // All blocks are the same type
        Dominant,   // 9+ blocks are the same type  
        Harmonic,   // 2 types that work well together
        Chaotic     // 3+ types mixed together
    }
    
    public override void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
    {
        GD.Print($"🌊 LineResonanceSystem.OnTetrominoPlaced called! IsEnabled: {IsEnabled}");
        
        // When the system is disabled, no rows are scanned, so rows filled during that time are
        // only picked up on the next placement after it is enabled again.
        if (!IsEnabled) 
        {
            GD.Print($"🌊 LineResonanceSystem is DISABLED - skipping");
            return;
        }
        
        GD.Print($"🌊 Processing tetromino {tetromino.Type} at position {position}");
        
        // Check all lines for resonance after each tetromino placement
        CheckAllLinesForResonance(board);
        
        GD.Print($"🌊 Finished processing {tetromino.Type} - Current resonant lines: {_resonantLines.Count}");
    }
    
    /// <summary>
    /// Check all lines for potential resonance
    /// </summary>
    private void CheckAllLinesForResonance(GameBoard board)
    {
        // Check all lines in both top and bottom areas
        for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
        {
            CheckLineForResonance(board, y);
        }
    }
    
    /// <summary>
    /// Check individual line for resonance patterns
    /// </summary>
    private void CheckLineForResonance(GameBoard board, int lineY)
    {
        // Skip if line already has resonance
        if (_resonantLines.ContainsKey(lineY))
        {
            // Once a row is recorded, its kind, power and start time stay fixed. The row is only
            // re-checked for a gap and is never reclassified while it stays filled.
            UpdateExistingResonance(board, lineY);
            return;
        }
        
        // Check if line is full
        bool isLineFull = true;
        Dictionary<TetrominoType, int> typeCounts = new();
        
        // A row is 13 cells wide. Scanning stops at the first empty cell, so a partly filled row
        // leaves typeCounts incomplete. That is harmless, because such a row is rejected just
        // below.
        for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
        {
            if (board.GetCellValue(x, lineY) == 0)
            {
                isLineFull = false;
                break;
            }
            
            // Count tetromino types in this line
            TetrominoType? blockType = board.GetCellType(x, lineY);
            if (blockType.HasValue)
            {
                if (!typeCounts.ContainsKey(blockType.Value))
                    typeCounts[blockType.Value] = 0;
                typeCounts[blockType.Value]++;
            }
        }
        
        // Occupied cells that report no kind are not counted. A full row is only recorded if at
        // least one of its cells has a kind.
        if (!isLineFull || typeCounts.Count == 0) return;
        
        GD.Print($"🌊 Analyzing filled line {lineY} with {typeCounts.Count} different types:");
        foreach (var kvp in typeCounts)
        {
            GD.Print($"   {kvp.Key}: {kvp.Value} blocks");
        }
        
        // Determine resonance type
        ResonanceType? resonanceType = DetermineResonanceType(typeCounts);
        
        if (resonanceType.HasValue)
        {
            var resonance = new LineResonance(lineY, resonanceType.Value, typeCounts);
            // Rows are keyed by their Y index, so each row holds at most one entry.
            _resonantLines[lineY] = resonance;
            
            GD.Print($"");
            GD.Print($"🌊🌊🌊 LINE RESONANCE CREATED! 🌊🌊🌊");
            GD.Print($"   Type: {resonanceType.Value}");
            GD.Print($"   Line: {lineY}");
            GD.Print($"   Components: {string.Join(", ", resonance.ComponentTypes)}");
            GD.Print($"   Base Power: {resonance.ResonancePower}");
            GD.Print($"   Score Multiplier: {resonance.GetScoreMultiplier()}x");
            GD.Print($"🌊🌊🌊🌊🌊🌊🌊🌊🌊🌊🌊🌊🌊🌊🌊");
            GD.Print($"");
            
            // Initial charging
            ChargeResonance(resonance);
        }
    }
    
    /// <summary>
    /// Determine what type of resonance pattern exists in the line
    /// </summary>
    private ResonanceType? DetermineResonanceType(Dictionary<TetrominoType, int> typeCounts)
    {
        int totalBlocks = typeCounts.Values.Sum();
        int uniqueTypes = typeCounts.Count;
        // This is the largest single-kind count. Index 0 always exists, because the caller returns
        // before this point when typeCounts is empty.
        int dominantCount = typeCounts.Values.OrderByDescending(x => x).ToList()[0];
        
        // Pure resonance: All blocks are the same type
        if (uniqueTypes == 1)
        {
            GD.Print($"🌊 → PURE RESONANCE: All 13 blocks are {typeCounts.Keys.First()}!");
            return ResonanceType.Pure;
        }
        
        // Dominant resonance: 9+ blocks are the same type
        if (dominantCount >= 9)
        {
            var dominantType = typeCounts.FirstOrDefault(kvp => kvp.Value == dominantCount).Key;
            GD.Print($"🌊 → DOMINANT RESONANCE: {dominantCount}/13 blocks are {dominantType}");
            return ResonanceType.Dominant;
        }
        
        // Harmonic resonance: 2 types that work well together
        if (uniqueTypes == 2)
        {
            var types = typeCounts.Keys.ToArray();
            GD.Print($"🌊 → HARMONIC RESONANCE: {typeCounts[types[0]]}x {types[0]} + {typeCounts[types[1]]}x {types[1]}");
            return ResonanceType.Harmonic;
        }
        
        // Chaotic resonance: 3+ types mixed together
        if (uniqueTypes >= 3)
        {
            GD.Print($"🌊 → CHAOTIC RESONANCE: {uniqueTypes} different types mixed");
            return ResonanceType.Chaotic;
        }
        
        GD.Print($"🌊 → No valid resonance pattern");
        return null;
    }
    
    /// <summary>
    /// Update existing resonance if line still has same pattern
    /// </summary>
    private void UpdateExistingResonance(GameBoard board, int lineY)
    {
        var resonance = _resonantLines[lineY];
        
        // Verify line is still full
        bool stillFull = true;
        for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
        {
            if (board.GetCellValue(x, lineY) == 0)
            {
                stillFull = false;
                break;
            }
        }
        
        // A full row that is still full keeps its original entry untouched.
        if (!stillFull)
        {
            // Line no longer full, remove resonance
            _resonantLines.Remove(lineY);
            GD.Print($"🌊 Line {lineY} resonance removed - line no longer full");
        }
    }
    
    /// <summary>
    /// Charge up resonance over time
    /// </summary>
    private void ChargeResonance(LineResonance resonance)
    {
        resonance.IsCharged = true;
        GD.Print($"🌊 {resonance.Type} resonance on line {resonance.LineY} is now charging...");
    }
    
    /// <summary>
    /// A cleared row index that appears twice in clearedLines adds its bonus twice, because removal
    /// waits until after the loop.
    /// </summary>
    public override int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
    {
        int resonanceBonus = 0;
        var linesToRemove = new List<int>();
        
        foreach (int lineY in clearedLines)
        {
            if (_resonantLines.TryGetValue(lineY, out var resonance))
            {
                // Only cleared rows that have a recorded entry add a bonus. Other cleared rows add
                // nothing.
                int bonus = CalculateResonanceBonus(resonance, baseScore);
                resonanceBonus += bonus;
                linesToRemove.Add(lineY);
                
                GD.Print($"🌊 {resonance.Type} RESONANCE RELEASED!");
                GD.Print($"   Line: {lineY}");
                GD.Print($"   Base Power: {resonance.ResonancePower}");
                GD.Print($"   Bonus: {bonus} points!");
                GD.Print($"   Components: {string.Join(", ", resonance.ComponentTypes)}");
                
                if (resonance.Type == ResonanceType.Pure)
                {
                    GD.Print($"🌊💫 PURE RESONANCE SHOCKWAVE! 💫🌊");
                }
            }
        }
        
        // Remove resonance from cleared lines
        foreach (int lineY in linesToRemove)
        {
            _resonantLines.Remove(lineY);
        }
        
        // The base score passes through unchanged, and the bonus is added on top.
        return baseScore + resonanceBonus;
    }
    
    private int CalculateResonanceBonus(LineResonance resonance, int baseScore)
    {
        // Base bonus from resonance power
        int bonus = resonance.ResonancePower;
        
        // Apply multiplier
        bonus *= resonance.GetScoreMultiplier();
        
        // Charging time bonus (longer charging = more power)
        if (resonance.IsCharged)
        {
            // Seconds since the row first filled. For example, a Pure row gives 2000 × 10 = 20000.
            // After 10 seconds the multiplier is 1 + 10 × 0.05 = 1.5, so the bonus is 30000. The
            // cast to int truncates any fraction.
            float chargingTime = resonance.GetChargingSeconds();
            float chargingMultiplier = 1.0f + (chargingTime * 0.05f); // +5% per second
            bonus = (int)(bonus * chargingMultiplier);
        }
        
        return bonus;
    }
    
    public override void Update(double deltaTime)
    {
        // Check for updated charging states
        foreach (var resonance in _resonantLines.Values)
        {
            if (resonance.IsCharged)
            {
                float chargingTime = (float)Time.GetUnixTimeFromSystem() - resonance.CreationTime;
            }
        }
    }
    
    public override void Reset()
    {
        // Clearing all entries keeps bonuses and charging times from carrying over into a new
        // game.
        _resonantLines.Clear();
        GD.Print("Line Resonance System reset");
    }
    
    /// <summary>
    /// Get resonant lines for rendering
    /// </summary>
    public IReadOnlyDictionary<int, LineResonance> GetResonantLines()
    {
        // This is the live dictionary seen through a read-only interface, so later additions and
        // removals show through it.
        return _resonantLines;
    }
    
    /// <summary>
    /// Get resonance info for a specific line
    /// </summary>
    public LineResonance? GetLineResonance(int lineY)
    {
        // Returns null for any row that is not currently recorded.
        return _resonantLines.TryGetValue(lineY, out var resonance) ? resonance : null;
    }
}
