using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Time & Preservation System - "Patina of Age" spatial mechanic.
/// Blocks age over time and create spatial obstacles that affect future placement.
/// </summary>
public partial class AgingSystem : EnhancementSystem
{
    public class AgedBlock
    {
        public Vector2I Position { get; set; }
        public int PlacedAtStone { get; set; }
        public bool IsFrozen { get; set; }
        public TetrominoType? OriginalType { get; set; }
        
        public int GetAge(int currentTotalStones)
        {
            // Age is the number of stones played since placement; a block placed at the current
            // count has age 0.
            return currentTotalStones - PlacedAtStone;
        }
        
        public AgeCategory GetAgeCategory(int currentTotalStones)
        {
            int age = GetAge(currentTotalStones);
            // Thresholds are exclusive: age 5 is already Mature, 15 Old, 30 Ancient.
            if (age < YOUNG_STONES) return AgeCategory.Young;
            if (age < MATURE_STONES) return AgeCategory.Mature; 
            if (age < OLD_STONES) return AgeCategory.Old;
            return AgeCategory.Ancient;
        }
        
        /// <summary>
        /// Calculate score multiplier based on actual age (stones played)
        /// </summary>
        public float GetScoreMultiplier(int currentTotalStones)
        {
            var category = GetAgeCategory(currentTotalStones);
            return category switch
            {
                AgeCategory.Young => 1.0f,
                AgeCategory.Mature => 1.3f, // Mature blocks give 30% more
                AgeCategory.Old => 1.7f,    // Old blocks give 70% more
                AgeCategory.Ancient => 2.5f, // Ancient blocks give 150% more
                _ => 1.0f
            };
        }
        
        /// <summary>
        /// Resistance to clearing due to age (old blocks are "sticky")
        /// </summary>
        public int GetClearResistance(int currentTotalStones)
        {
            var category = GetAgeCategory(currentTotalStones);
            return category switch
            {
                AgeCategory.Young => 0,
                AgeCategory.Mature => 0,    // Mature blocks clear easily
                AgeCategory.Old => 25,      // Old blocks have 25% resistance
                AgeCategory.Ancient => 50,  // Ancient blocks have 50% resistance
                _ => 0
            };
        }
    }
    
    public class PreservationZone
    {
        public Vector2I TopLeft { get; set; }
        public float CreationTime { get; set; }
        
        public PreservationZone(Vector2I topLeft)
        {
            TopLeft = topLeft;
            // CreationTime is wall-clock seconds since the Unix epoch, unlike block age, which
            // counts stones.
            CreationTime = (float)Time.GetUnixTimeFromSystem();
        }
        
        public bool ContainsPosition(Vector2I pos)
        {
            // The zone covers TopLeft up to but not including TopLeft + PRESERVATION_SIZE on each
            // axis.
            return pos.X >= TopLeft.X && pos.X < TopLeft.X + PRESERVATION_SIZE &&
                   pos.Y >= TopLeft.Y && pos.Y < TopLeft.Y + PRESERVATION_SIZE;
        }
    }
    
    public enum AgeCategory
    {
        Young,      // 0-4 stones (normal)
        Mature,     // 5-14 stones (30% bonus) 
        Old,        // 15-29 stones (70% bonus)
        Ancient     // 30+ stones (150% bonus)
    }
    
    private readonly Dictionary<Vector2I, AgedBlock> _agedBlocks = new();
    private readonly Dictionary<Vector2I, PreservationZone> _preservationZones = new();
    
    // Configuration - now in stone count instead of real time
    private const int PRESERVATION_SIZE = 4;      // 4x4 preservation zone
    private const int YOUNG_STONES = 5;           // Blocks younger than 5 stones
    private const int MATURE_STONES = 15;         // Blocks 5-14 stones old  
    private const int OLD_STONES = 30;            // Blocks 15-29 stones old, 30+ = ancient
    
    public override string SystemName => "Block-Alterungs System";
    
    public override void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
    {
        GD.Print($"🕐 AgingSystem.OnTetrominoPlaced called! IsEnabled: {IsEnabled}");
        if (!IsEnabled)
        {
            GD.Print($"🕐 AgingSystem is DISABLED - skipping");
            return;
        }
        
        // Get current stone count across both players' areas
        int currentTotalStones = board.TopPlayedStones + board.BottomPlayedStones;
        GD.Print($"🕐 Processing tetromino {tetromino.Type} at stone #{currentTotalStones}");
        
        // Get all occupied cells
        var occupiedCells = tetromino.GetOccupiedCells();
        
        
        // Add aging blocks for each piece, recording when they were placed
        foreach (var cellPos in occupiedCells)
        {
            // Cells outside the board are skipped and never tracked, while occupiedCells.Length in
            // the log below still counts them.
            if (cellPos.Y >= 0 && cellPos.Y < GameBoard.TotalHeight && 
                cellPos.X >= 0 && cellPos.X < GameBoard.TotalWidth)
            {
                var agedBlock = new AgedBlock
                {
                    Position = cellPos,
                    PlacedAtStone = currentTotalStones, // Record stone count when placed
                    OriginalType = tetromino.Type,
                    IsFrozen = IsInPreservationZone(cellPos) // Frozen if in preservation zone
                };
                
                // A new placement on an occupied cell overwrites the old entry, so that cell's age
                // restarts from the current stone count.
                _agedBlocks[cellPos] = agedBlock;
            }
        }
        
        // Try to create preservation zone (rare high-value placement)
        if (ShouldCreatePreservationZone(tetromino))
        {
            CreatePreservationZone(board, position, isTopArea);
        }
        
        // Log aging distribution
        int youngBlocks = 0, matureBlocks = 0, oldBlocks = 0, ancientBlocks = 0;
        foreach (var block in _agedBlocks.Values)
        {
            var category = block.GetAgeCategory(currentTotalStones);
            switch (category)
            {
                case AgeCategory.Young: youngBlocks++; break;
                case AgeCategory.Mature: matureBlocks++; break;
                case AgeCategory.Old: oldBlocks++; break;
                case AgeCategory.Ancient: ancientBlocks++; break;
            }
        }
        
        GD.Print($"🕐 Added {occupiedCells.Length} aging blocks for {tetromino.Type} at stone #{currentTotalStones}");
        if (matureBlocks > 0 || oldBlocks > 0 || ancientBlocks > 0)
        {
            GD.Print($"   Aging status: Young:{youngBlocks} 🔵Mature:{matureBlocks} 🟠Old:{oldBlocks} 🟣Ancient:{ancientBlocks}");
        }
    }
    
    private bool ShouldCreatePreservationZone(Tetromino tetromino)
    {
        // Special tetrominoes always create preservation zones
        if (tetromino.IsSpecial)
            return true;
            
        // Random chance for any other piece (3%)
        return GD.Randf() < 0.03f;
    }
    
    private void CreatePreservationZone(GameBoard board, Vector2I tetrominoPos, bool isTopArea)
    {
        // Try to find a good 4x4 position near the placed tetromino
        var zoneTopLeft = FindPreservationZonePosition(board, tetrominoPos, isTopArea);
        
        // Vector2I.Zero doubles as the "not found" value, so a zone whose top-left really is (0,0)
        // is never created.
        if (zoneTopLeft != Vector2I.Zero)
        {
            var preservationZone = new PreservationZone(zoneTopLeft);
            // Keying by top-left means a second zone at the same corner replaces the first.
            _preservationZones[zoneTopLeft] = preservationZone; // Key by top-left position like existing zones
            
            // Freeze all blocks in the preservation zone
            FreezeBlocksInZone(preservationZone);
            
            GD.Print($"Created preservation zone at {zoneTopLeft}");
        }
    }
    
    private Vector2I FindPreservationZonePosition(GameBoard board, Vector2I tetrominoPos, bool isTopArea)
    {
        // Try to find a 4x4 empty space near the tetromino
        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                var zonePos = new Vector2I(tetrominoPos.X + dx, tetrominoPos.Y + dy);
                
                if (CanPlacePreservationZone(board, zonePos, isTopArea))
                {
                    return zonePos;
                }
            }
        }
        
        return Vector2I.Zero; // No suitable position found
    }
    
    private bool CanPlacePreservationZone(GameBoard board, Vector2I pos, bool isTopArea)
    {
        // Check if 4x4 area is completely within bounds and doesn't cross middle line
        for (int dy = 0; dy < PRESERVATION_SIZE; dy++)
        {
            for (int dx = 0; dx < PRESERVATION_SIZE; dx++)
            {
                var checkPos = new Vector2I(pos.X + dx, pos.Y + dy);
                
                if (checkPos.X < 0 || checkPos.X >= GameBoard.TotalWidth ||
                    checkPos.Y < 0 || checkPos.Y >= GameBoard.TotalHeight)
                    return false;
                    
                // Must be entirely in top or bottom area
                if (isTopArea && checkPos.Y > board.MiddleLine)
                    return false;
                if (!isTopArea && checkPos.Y <= board.MiddleLine)
                    return false;
            }
        }
        
        return true;
    }
    
    private void FreezeBlocksInZone(PreservationZone zone)
    {
        for (int dy = 0; dy < PRESERVATION_SIZE; dy++)
        {
            for (int dx = 0; dx < PRESERVATION_SIZE; dx++)
            {
                var pos = new Vector2I(zone.TopLeft.X + dx, zone.TopLeft.Y + dy);
                if (_agedBlocks.TryGetValue(pos, out var block))
                {
                    block.IsFrozen = true;
                    GD.Print($"🕐 Froze block at {pos} (placed at stone #{block.PlacedAtStone})");
                }
            }
        }
    }
    
    private bool IsInPreservationZone(Vector2I pos)
    {
        foreach (var zone in _preservationZones.Values)
        {
            if (zone.ContainsPosition(pos))
                return true;
        }
        return false;
    }
    
    public override int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
    {
        // Use current board PlayedStones as the "current time" instead of real time
        int currentTotalStones = board.TopPlayedStones + board.BottomPlayedStones;
        
        float agingMultiplier = 1.0f;
        int clearedAgedBlocks = 0;
        var resistantBlocks = new List<Vector2I>();
        var preservedZones = new List<Vector2I>();
        var blocksToReplace = new List<(Vector2I, AgedBlock)>(); // Track resistant blocks
        
        // Check for aged blocks being cleared and calculate bonus
        foreach (var lineY in clearedLines)
        {
            for (int x = 0; x < GameBoard.TotalWidth; x++)
            {
                var pos = new Vector2I(x, lineY);
                if (_agedBlocks.TryGetValue(pos, out var agedBlock))
                {
                    // Check if block resists clearing
                    bool willClear = CanClearAgedBlock(agedBlock, clearedLines, currentTotalStones);
                    
                    if (willClear)
                    {
                        var age = agedBlock.GetAge(currentTotalStones);
                        var multiplier = agedBlock.GetScoreMultiplier(currentTotalStones);
                        var category = agedBlock.GetAgeCategory(currentTotalStones);
                        
                        // Stack multipliers for all clearing blocks
                        agingMultiplier += (multiplier - 1.0f);
                        clearedAgedBlocks++;
                        // Despite its name, resistantBlocks holds the blocks that did clear; these
                        // are removed from _agedBlocks afterwards.
                        resistantBlocks.Add(pos);
                        
                        GD.Print($"🕐 Cleared {category} block (age: {age} stones, mult: {multiplier:F1}x)");
                    }
                    else
                    {
                        // A block that resists still lowers the score below; its entry is removed
                        // along with the cleared ones, since its line is cleared anyway.
                        blocksToReplace.Add((pos, agedBlock));
                    }
                }
            }
        }
        
        // Check preservation zones affected by cleared lines
        foreach (var kvp in _preservationZones)
        {
            var zonePos = kvp.Key;
            var zone = kvp.Value;
            
            // Check if zone is affected by cleared lines
            bool affected = false;
            foreach (var lineY in clearedLines)
            {
                // A zone counts as hit when any cleared row falls within its four rows, regardless
                // of the row's X range; hit zones are removed entirely.
                if (lineY >= zone.TopLeft.Y && lineY < zone.TopLeft.Y + PRESERVATION_SIZE)
                {
                    affected = true;
                    break;
                }
            }
            
            if (affected)
            {
                preservedZones.Add(zonePos);
                GD.Print($"Preservation zone at {zonePos} was cleared");
            }
        }
        
        // Remove cleared aged blocks and preservation zones
        foreach (var pos in resistantBlocks)
        {
            _agedBlocks.Remove(pos);
        }
        
        foreach (var (resistPos, _) in blocksToReplace)
        {
            _agedBlocks.Remove(resistPos);
        }
        
        foreach (var zonePos in preservedZones)
        {
            _preservationZones.Remove(zonePos);
        }
        
        // Apply aging multiplier to score
        int modifiedScore = (int)(baseScore * agingMultiplier);
        
        if (clearedAgedBlocks > 0)
        {
            GD.Print($"🕐 Aging bonus: {clearedAgedBlocks} aged blocks cleared, total multiplier: {agingMultiplier:F2}x");
        }
        
        if (blocksToReplace.Count > 0)
        {
            GD.Print($"🛡️ Resistance: {blocksToReplace.Count} old blocks resisted clearing but were eventually destroyed!");
            GD.Print($"   → This made the line clearing more difficult and reduced the score bonus slightly");
            
            // Slightly reduce score bonus when blocks resist (makes line clearing more challenging)
            int resistancePenalty = blocksToReplace.Count * 10; // 10 points per resistant block
            // The penalty never takes the score below half of baseScore. Example: baseScore 100,
            // multiplier 1.0, 8 resisting blocks gives 100 - 80 = 20, raised to 50.
            modifiedScore = Math.Max(baseScore/2, modifiedScore - resistancePenalty);
        }
        
        // The board has already closed up toward the middle line (RowAfterClear);
        // the remaining aged blocks and preservation zones move with their rows.
        int ShiftedRow(int y) => RowAfterClear(y, clearedLines, board.MiddleLine);
        var keptBlocks = _agedBlocks.Values.ToList();
        _agedBlocks.Clear();
        foreach (var block in keptBlocks)
        {
            block.Position = new Vector2I(block.Position.X, ShiftedRow(block.Position.Y));
            _agedBlocks[block.Position] = block;
        }
        var keptZones = _preservationZones.Values.ToList();
        _preservationZones.Clear();
        foreach (var zone in keptZones)
        {
            zone.TopLeft = new Vector2I(zone.TopLeft.X, ShiftedRow(zone.TopLeft.Y));
            _preservationZones[zone.TopLeft] = zone;
        }
        
        return modifiedScore;
    }
    
    
    private bool CanClearAgedBlock(AgedBlock block, List<int> clearedLines, int currentTotalStones)
    {
        // Old/Ancient blocks have clear resistance
        var resistance = block.GetClearResistance(currentTotalStones);
        // Young and Mature blocks return before the random draw, so they never consume a random
        // number.
        if (resistance == 0) return true; // Young/Mature blocks clear normally
        
        // Calculate resistance chance (higher resistance = more likely to survive)
        float resistChance = resistance / 100f;
        
        // Randomly determine if they resist (makes gameplay unpredictable)
        if (GD.Randf() < resistChance)
        {
            var category = block.GetAgeCategory(currentTotalStones);
            var age = block.GetAge(currentTotalStones);
            GD.Print($"🛡️ {category} block (age: {age}) SURVIVED line clearing! ({resistance}% resistance)");
            return false;
        }
        
        return true;
    }
    
    public override void Update(double deltaTime)
    {
        // No time-based processing needed for stone-based aging
    }
    
    public override void Reset()
    {
        _agedBlocks.Clear();
        _preservationZones.Clear();
        
        GD.Print("Aging System reset");
    }
    
    public IReadOnlyDictionary<Vector2I, AgedBlock> GetAgedBlocks() => _agedBlocks;
    
    /// <summary>
    /// Get aged block at specific position (for rendering)
    /// </summary>
    public AgedBlock GetAgedBlockAt(Vector2I pos, int currentTotalStones)
    {
        return _agedBlocks.TryGetValue(pos, out var block) ? block : null;
    }
    
    /// <summary>
    /// Get visual color modifier based on block age (for rendering)
    /// </summary>
    public Color GetAgeColorModifier(Vector2I pos, int currentTotalStones)
    {
        var agedBlock = GetAgedBlockAt(pos, currentTotalStones);
        // Positions with no tracked block keep their normal color, so White here means "no tint".
        if (agedBlock == null)
            return Colors.White; // Normal color for non-aged blocks
            
        var category = agedBlock.GetAgeCategory(currentTotalStones);
        return category switch
        {
            AgeCategory.Young => Colors.White,             // Normal white
            AgeCategory.Mature => new Color(0.7f, 0.9f, 1.0f, 1.0f),  // Bright Blue
            AgeCategory.Old => new Color(1.0f, 0.7f, 0.3f, 1.0f),     // Bright Orange
            AgeCategory.Ancient => new Color(0.9f, 0.4f, 1.0f, 1.0f),  // Bright Purple
            _ => Colors.White
        };
    }
    
    public AgedBlock GetAgedBlock(Vector2I pos)
    {
        return _agedBlocks.TryGetValue(pos, out var block) ? block : null;
    }
    
    public IReadOnlyDictionary<Vector2I, PreservationZone> GetPreservationZones() => _preservationZones;
    
    /// <summary>
    /// Update aging positions after middle line shift
    /// </summary>
    public void UpdatePositionsAfterMiddleLineShift(int yOffset)
    {
        // An offset of zero would rebuild both dictionaries to the same contents, so it returns
        // early.
        if (yOffset == 0) return;
        
        // Update aged blocks positions
        var updatedAgedBlocks = new Dictionary<Vector2I, AgedBlock>();
        foreach (var kvp in _agedBlocks)
        {
            var oldPos = kvp.Key;
            var agedBlock = kvp.Value;
            var newPos = new Vector2I(oldPos.X, oldPos.Y + yOffset);
            
            // Only keep aged blocks that are still within bounds
            if (newPos.Y >= 0 && newPos.Y < GameBoard.TotalHeight)
            {
                agedBlock.Position = newPos;
                updatedAgedBlocks[newPos] = agedBlock;
            }
        }
        
        // Update preservation zones positions
        var updatedZones = new Dictionary<Vector2I, PreservationZone>();
        foreach (var kvp in _preservationZones)
        {
            var oldPos = kvp.Key;
            var zone = kvp.Value;
            var newPos = new Vector2I(oldPos.X, oldPos.Y + yOffset);
            
            // Only keep zones that are still fully within bounds
            if (newPos.Y >= 0 && newPos.Y + PRESERVATION_SIZE <= GameBoard.TotalHeight)
            {
                zone.TopLeft = newPos;
                updatedZones[newPos] = zone;
            }
        }
        
        // Replace dictionaries
        _agedBlocks.Clear();
        _preservationZones.Clear();
        
        foreach (var kvp in updatedAgedBlocks)
        {
            _agedBlocks[kvp.Key] = kvp.Value;
        }
        
        foreach (var kvp in updatedZones)
        {
            _preservationZones[kvp.Key] = kvp.Value;
        }
        
        GD.Print($"🕐 AgingSystem: Updated {updatedAgedBlocks.Count} aged blocks and {updatedZones.Count} zones after middle line shift (offset: {yOffset})");
    }
}
