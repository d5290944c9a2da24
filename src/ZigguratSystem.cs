/*
 * Looks for pyramid-shaped runs of filled cells near each placed piece and turns them into a score
 * bonus when a line clear cuts through them. On each placement it first records the piece type for
 * every cell, then tests each nearby base center for a Standard (12-cell, three-row) or Grand
 * (16-cell, four-row) shape. A complete shape becomes a Ziggurat, keyed by its base center, whose
 * purity depends on how many distinct piece types its cells hold. ModifyLineScore pays out and
 * removes every ziggurat that has a row on a cleared line, drops the tracked cells on cleared
 * rows, and moves whatever remains to its row after the clear. The two dictionaries are shared
 * state that must shift together, and Reset empties both.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class ZigguratSystem : EnhancementSystem
{
    /// <summary>
    /// Standard is the three-row, 12-cell shape and Grand the four-row, 16-cell shape, both laid
    /// out in CreateZigguratLevels.
    /// </summary>
    public enum ZigguratType { Standard, Grand }
    /// <summary>
    /// Set from the number of distinct piece types read from the shape's cells: one gives Pure, two
    /// Harmonic, and three or more Mixed.
    /// </summary>
    public enum ZigguratPurity { Pure, Harmonic, Mixed }
    
    /// <summary>
    /// One completed pyramid, keyed in the owning system by its base center, which moves with its
    /// rows when lines are cleared; stays registered until a cleared line crosses one of its levels.
    /// </summary>
    public class Ziggurat
    {
        /// <summary>
        /// This is also the dictionary key. ModifyLineScore moves it to the row the base lands on
        /// after a clear and re-keys the entry.
        /// </summary>
        public Vector2I BaseCenter { get; set; }
        public ZigguratType Type { get; set; }
        public ZigguratPurity Purity { get; set; }
        /// <summary>
        /// Filled from the keys of TypeCounts in the constructor. In this file it is read only for
        /// log output.
        /// </summary>
        public List<TetrominoType> ComponentTypes { get; set; } = new();
        /// <summary>
        /// This is the same dictionary the constructor receives. Each count is the number of cells
        /// whose type was known, which can be lower than the shape's cell count.
        /// </summary>
        public Dictionary<TetrominoType, int> TypeCounts { get; set; } = new();
        public List<ZigguratLevel> Levels { get; set; } = new();
        
        /// <summary>
        /// Fixed at construction as 1500 for Standard or 4000 for Grand, times 2.0 for Pure, 1.5
        /// for Harmonic or 1.0 for Mixed. For example, a Harmonic Standard gets 1500 * 1.5 = 2250.
        /// </summary>
        public int ZigguratPower { get; set; }
        public float CreationTime { get; set; }
        /// <summary>
        /// ChargeZiggurat sets this right after registration, so every stored ziggurat has it set.
        /// It switches on the time-based growth in CalculateZigguratBonus.
        /// </summary>
        public bool IsCharged { get; set; }
        
        public Ziggurat(Vector2I baseCenter, ZigguratType type, ZigguratPurity purity, Dictionary<TetrominoType, int> typeCounts, List<ZigguratLevel> levels)
        {
            BaseCenter = baseCenter;
            Type = type;
            Purity = purity;
            TypeCounts = typeCounts;
            ComponentTypes = typeCounts.Keys.ToList();
            // Real seconds since engine start, not game time, so the later charge bonus keeps
            // growing while the game is paused.
            CreationTime = (float)(Time.GetTicksMsec() / 1000.0);
            
            // Calculate ziggurat power based on type and purity
            ZigguratPower = CalculateBasePower();
            Levels = levels;
        }
        
        /// <summary>
        /// Reads Type and Purity, so the constructor must set both before calling it. The 500
        /// fallback is reached only for a type value outside the enum.
        /// </summary>
        private int CalculateBasePower()
        {
            int basePower = Type switch
            {
                ZigguratType.Standard => 1500,
                ZigguratType.Grand => 4000,
                _ => 500
            };
            
            float purityMultiplier = Purity switch
            {
                ZigguratPurity.Pure => 2.0f,
                ZigguratPurity.Harmonic => 1.5f,
                ZigguratPurity.Mixed => 1.0f,
                _ => 1.0f
            };
            
            return (int)(basePower * purityMultiplier);
        }
        
        /// <summary>
        /// Applied on top of ZigguratPower when paying out. Pure shapes get 6 (Standard) or 10
        /// (Grand), and all others get 3 or 5.
        /// </summary>
        public int GetScoreMultiplier()
        {
            return Type switch
            {
                ZigguratType.Standard => Purity == ZigguratPurity.Pure ? 6 : 3,
                ZigguratType.Grand => Purity == ZigguratPurity.Pure ? 10 : 5,
                _ => 1
            };
        }
        
        /// <summary>
        /// True when any level's rectangle covers the cell. GetZigguratAt relies on this to find
        /// the owner of a cell.
        /// </summary>
        public bool ContainsPosition(Vector2I pos)
        {
            foreach (var level in Levels)
            {
                if (level.ContainsPosition(pos))
                    return true;
            }
            return false;
        }
    }
    
    /// <summary>
    /// One horizontal band of a ziggurat: a Width by Height rectangle whose TopLeft holds its
    /// smallest X and Y.
    /// </summary>
    public class ZigguratLevel
    {
        public int LevelNumber { get; set; }
        public Vector2I TopLeft { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// Defaults to 2, but CreateZigguratLevels passes 1 for every level, so each level here is
        /// a single row.
        /// </summary>
        public int Height { get; set; } = 2;
        
        public ZigguratLevel(int levelNumber, Vector2I topLeft, int width, int height = 2)
        {
            LevelNumber = levelNumber;
            TopLeft = topLeft;
            Width = width;
            Height = height;
        }
        
        /// <summary>
        /// Bounds are half-open. With TopLeft (3,10) and Width 6, X 3 through 8 on row 10 match,
        /// and X 9 does not.
        /// </summary>
        public bool ContainsPosition(Vector2I pos)
        {
            return pos.X >= TopLeft.X && pos.X < TopLeft.X + Width &&
                   pos.Y >= TopLeft.Y && pos.Y < TopLeft.Y + Height;
        }
        
        /// <summary>
        /// Yields Width * Height cells, row by row and left to right. It serves both the
        /// completeness test and the cleanup of tracked cells when a ziggurat is removed.
        /// </summary>
        public List<Vector2I> GetAllPositions()
        {
            var positions = new List<Vector2I>();
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    positions.Add(new Vector2I(TopLeft.X + x, TopLeft.Y + y));
                }
            }
            return positions;
        }
    }
    
    /// <summary>
    /// Registered ziggurats keyed by base center. The key must equal the ziggurat's BaseCenter, and
    /// ModifyLineScore keeps them equal after shifting rows.
    /// </summary>
    private readonly Dictionary<Vector2I, Ziggurat> _ziggurats = new();
    /// <summary>
    /// Maps a board cell to the piece type last placed on it. Each entry holds a one-item list, and
    /// only index 0 is ever read.
    /// </summary>
    private readonly Dictionary<Vector2I, List<TetrominoType>> _cellTypeTracker = new();
    
    public override string SystemName => "Ziggurat Construction System";

    /// <summary>
    /// Does nothing while disabled. Otherwise it records the piece's cells first, so
    /// CheckZigguratAt can read their types in the same call, and then scans for shapes around the
    /// placement.
    /// </summary>
    public override void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
    {
        GD.Print($"🔺 ZigguratSystem.OnTetrominoPlaced called! IsEnabled: {IsEnabled}");  // DEBUG
        
        if (!IsEnabled) 
        {
            GD.Print($"🔺 ZigguratSystem is DISABLED - skipping");
            return;
        }
        
        GD.Print($"🔺 Processing tetromino {tetromino.Type} at position {position}");
        
        // Track which tetromino types are being used
        TrackTetrominoTypes(tetromino);
        
        // Check for ziggurat formations
        CheckForZigguratFormations(board, position);
        
        GD.Print($"🔺 Finished processing {tetromino.Type} - Current ziggurats: {_ziggurats.Count}");
    }
    
    /// <summary>
    /// Overwrites any earlier entry for a cell, so a cell reports only its latest piece type. Cells
    /// outside X 0 to 12 and Y 0 to 33 are not recorded.
    /// </summary>
    private void TrackTetrominoTypes(Tetromino tetromino)
    {
        var occupiedCells = tetromino.GetOccupiedCells();
        
        foreach (var cell in occupiedCells)
        {
            if (cell.Y >= 0 && cell.Y < 34 && cell.X >= 0 && cell.X < 13)
            {
                _cellTypeTracker[cell] = new List<TetrominoType> { tetromino.Type };
            }
        }
    }
    
    /// <summary>
    /// Tests every base center in a 13 by 13 window around the placement (offsets -6 through 6),
    /// which is 169 centers for each shape. Centers too close to an edge are rejected when
    /// CreateZigguratLevels returns null.
    /// </summary>
    private void CheckForZigguratFormations(GameBoard board, Vector2I centerPos)
    {
        int searchRadius = 6;
        
        for (int dy = -searchRadius; dy <= searchRadius; dy++)
        {
            for (int dx = -searchRadius; dx <= searchRadius; dx++)
            {
                var testPos = new Vector2I(centerPos.X + dx, centerPos.Y + dy);
                
                // Check for both Standard and Grand ziggurats
                CheckZigguratAt(board, testPos, ZigguratType.Standard);
                CheckZigguratAt(board, testPos, ZigguratType.Grand);
            }
        }
    }
    
    /// <summary>
    /// Registers a ziggurat only when every cell of the shape is on the board and non-empty. A
    /// center that is already registered is skipped, but shapes at different centers can still
    /// share cells.
    /// </summary>
    private void CheckZigguratAt(GameBoard board, Vector2I baseCenter, ZigguratType type)
    {
        // Skip if already exists
        if (_ziggurats.ContainsKey(baseCenter))
            return;
            
        // Define ziggurat structure
        var levels = CreateZigguratLevels(baseCenter, type);
        if (levels == null) return;
        
        // Check if entire ziggurat structure is filled
        var allPositions = new List<TetrominoType>();
        bool isComplete = true;
        
        foreach (var level in levels)
        {
            var levelPositions = level.GetAllPositions();
            foreach (var pos in levelPositions)
            {
                // Check if position is on board
                if (pos.X < 0 || pos.X >= 13 || pos.Y < 0 || pos.Y >= 34)
                {
                    isComplete = false;
                    // This break leaves only the inner loop; the check after that loop ends the
                    // outer one.
                    break;
                }
                
                // Check if position is filled
                if (board.GetCellValue(pos.X, pos.Y) == 0)
                {
                    isComplete = false;
                    break;
                }
                
                // Get the tetromino type at this position
                if (_cellTypeTracker.TryGetValue(pos, out var types) && types.Count > 0)
                {
                    allPositions.Add(types[0]);
                }
                else if (board.GetCellType(pos.X, pos.Y).HasValue)
                {
                    allPositions.Add(board.GetCellType(pos.X, pos.Y).Value);
                }
            }
            if (!isComplete) break;
        }
        
        // A shape in which no cell has a known type is dropped, because purity needs at least one
        // type.
        if (!isComplete || allPositions.Count == 0)
            return;
            
        // Count tetromino types
        var typeCounts = allPositions.GroupBy(t => t).ToDictionary(g => g.Key, g => g.Count());
        
        // Determine purity
        var purity = DetermineZigguratPurity(typeCounts);
        
        GD.Print($"🔺 Found complete {type} Ziggurat at {baseCenter}!");
        GD.Print($"   Types: {string.Join(", ", typeCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}"))}");
        GD.Print($"   Purity: {purity}");
        
        // Create the ziggurat
        var ziggurat = new Ziggurat(baseCenter, type, purity, typeCounts, levels);
        _ziggurats[baseCenter] = ziggurat;
        
        GD.Print($"");
        GD.Print($"🔺🔺🔺 ZIGGURAT CONSTRUCTED! 🔺🔺🔺");
        GD.Print($"   Type: {type}");
        GD.Print($"   Purity: {purity}");
        GD.Print($"   Position: {baseCenter}");
        GD.Print($"   Components: {string.Join(", ", ziggurat.ComponentTypes)}");
        GD.Print($"   Base Power: {ziggurat.ZigguratPower}");
        GD.Print($"   Score Multiplier: {ziggurat.GetScoreMultiplier()}x");
        GD.Print($"🔺🔺🔺🔺🔺🔺🔺🔺🔺🔺🔺🔺🔺🔺🔺");
        GD.Print($"");
        
        // Charge the ziggurat
        ChargeZiggurat(ziggurat);
    }
    
    /// <summary>
    /// Every row is one cell tall and spans one more cell to the left of baseCenter.X than to the
    /// right. For a Standard at (6,10), row 8 covers X 5-6, row 9 covers X 4-7, and row 10 covers X
    /// 3-8.
    /// </summary>
    private List<ZigguratLevel> CreateZigguratLevels(Vector2I baseCenter, ZigguratType type)
    {
        var levels = new List<ZigguratLevel>();
        
        switch (type)
        {
            case ZigguratType.Standard:
                // Bottom level: 2 wide at left position
                levels.Add(new ZigguratLevel(0, 
                    new Vector2I(baseCenter.X - 1, baseCenter.Y - 2), 2, 1));
                // Middle level: 4 wide, 1 to the left of bottom
                levels.Add(new ZigguratLevel(1, 
                    new Vector2I(baseCenter.X - 2, baseCenter.Y - 1), 4, 1));
                // Top level: 6 wide, 1 to the left of middle
                levels.Add(new ZigguratLevel(2, 
                    new Vector2I(baseCenter.X - 3, baseCenter.Y), 6, 1));
                break;
                
            // A Grand at (6,10) uses rows 7 through 10 with widths 2, 4, 6 and then 4 again, 16
            // cells in all.
            case ZigguratType.Grand:
                // Bottom level: 2 wide at left position
                levels.Add(new ZigguratLevel(0, 
                    new Vector2I(baseCenter.X - 1, baseCenter.Y - 3), 2, 1));
                // Second level: 4 wide, 1 to the left of bottom
                levels.Add(new ZigguratLevel(1, 
                    new Vector2I(baseCenter.X - 2, baseCenter.Y - 2), 4, 1));
                // Third level: 6 wide, 1 to the left of middle
                levels.Add(new ZigguratLevel(2, 
                    new Vector2I(baseCenter.X - 3, baseCenter.Y - 1), 6, 1));
                // Top level: 4 wide, 1 to the left of third
                levels.Add(new ZigguratLevel(3, 
                    new Vector2I(baseCenter.X - 2, baseCenter.Y), 4, 1));
                break;
        }
        
        // Validate all levels are within bounds
        foreach (var level in levels)
        {
            if (level.TopLeft.X < 0 || level.TopLeft.X + level.Width > 13 ||
                level.TopLeft.Y < 0 || level.TopLeft.Y + level.Height > 34)
            {
                return null;
            }
        }
        
        return levels;
    }
    
    private ZigguratPurity DetermineZigguratPurity(Dictionary<TetrominoType, int> typeCounts)
    {
        int uniqueTypes = typeCounts.Count;
        
        return uniqueTypes switch
        {
            1 => ZigguratPurity.Pure,
            2 => ZigguratPurity.Harmonic,
            _ => ZigguratPurity.Mixed
        };
    }
    
    private void ChargeZiggurat(Ziggurat ziggurat)
    {
        // Store that this ziggurat is now charged and ready to release power
        ziggurat.IsCharged = true;
        
        GD.Print($"🔺 {ziggurat.Type} {ziggurat.Purity} ziggurat is now charging ancient power...");
    }
    
    /// <summary>
    /// Works in three steps, in this order: pay out and remove ziggurats crossed by a cleared line,
    /// drop tracked cells on cleared rows, then move everything left to its row after the clear.
    /// Removal needs the positions from before the shift, which is why it runs first. The returned
    /// value is baseScore plus all payouts.
    /// </summary>
    public override int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
    {
        int bonusScore = 0;
        var zigguratsToRemove = new List<Vector2I>();
        
        foreach (var kvp in _ziggurats)
        {
            var pos = kvp.Key;
            var ziggurat = kvp.Value;
            
            // Check if any of the ziggurat's levels were cleared
            bool ziggurat_cleared = false;
            foreach (int clearedLine in clearedLines)
            {
                foreach (var level in ziggurat.Levels)
                {
                    // A row counts as crossed when the cleared line falls within [TopLeft.Y,
                    // TopLeft.Y + Height). One crossed row in any level is enough.
                    if (clearedLine >= level.TopLeft.Y && clearedLine < level.TopLeft.Y + level.Height)
                    {
                        ziggurat_cleared = true;
                        break;
                    }
                }
                if (ziggurat_cleared) break;
            }
            
            if (ziggurat_cleared)
            {
                // Apply ziggurat bonus
                int lastingBonus = CalculateZigguratBonus(ziggurat, baseScore);
                bonusScore += lastingBonus;
                
                // Mark ziggurat for removal
                zigguratsToRemove.Add(pos);
                
                GD.Print($"🔺 {ziggurat.Type} {ziggurat.Purity} ZIGGURAT ACTIVATED!");
                GD.Print($"   Position: {pos}");
                GD.Print($"   Base Power: {ziggurat.ZigguratPower}");
                GD.Print($"   Bonus: {lastingBonus} points!");
                GD.Print($"   Components: {string.Join(", ", ziggurat.ComponentTypes)}");
                
                if (ziggurat.Purity == ZigguratPurity.Pure && ziggurat.Type == ZigguratType.Grand)
                {
                    GD.Print($"🔺🌟 PURE GRAND ZIGGURAT - ANCIENT POWER UNLEASHED! 🌟🔺");
                }
            }
        }
        
        // Remove activated ziggurats
        foreach (var pos in zigguratsToRemove)
        {
            var ziggurat = _ziggurats[pos];
            // Clear the type tracking for cells in this ziggurat
            foreach (var level in ziggurat.Levels)
            {
                var levelPositions = level.GetAllPositions();
                foreach (var cellPos in levelPositions)
                {
                    _cellTypeTracker.Remove(cellPos);
                }
            }
            _ziggurats.Remove(pos);
        }
        
        // Clean up cell type tracking for cleared lines
        foreach (int line in clearedLines)
        {
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                var pos = new Vector2I(x, line);
                // Tracker entries for the other rows move with their rows below.
                _cellTypeTracker.Remove(pos);
            }
        }
        
        // The board has already closed up toward the middle line (RowAfterClear);
        // the remaining tracked cells and pyramids move with their rows.
        int ShiftedRow(int y) => RowAfterClear(y, clearedLines, board.MiddleLine);
        // The dictionaries are snapshotted and rebuilt because keys cannot change in place. If two
        // shifted keys coincide, the later entry overwrites the earlier one.
        var keptCells = _cellTypeTracker.ToList();
        _cellTypeTracker.Clear();
        foreach (var cell in keptCells)
        {
            _cellTypeTracker[new Vector2I(cell.Key.X, ShiftedRow(cell.Key.Y))] = cell.Value;
        }
        // Levels, BaseCenter and the key all move by the same row mapping, so ContainsPosition and
        // lookups stay consistent. Surviving ziggurats have no level on a cleared row.
        var keptZiggurats = _ziggurats.Values.ToList();
        _ziggurats.Clear();
        foreach (var ziggurat in keptZiggurats)
        {
            foreach (var level in ziggurat.Levels)
            {
                level.TopLeft = new Vector2I(level.TopLeft.X, ShiftedRow(level.TopLeft.Y));
            }
            ziggurat.BaseCenter = new Vector2I(ziggurat.BaseCenter.X, ShiftedRow(ziggurat.BaseCenter.Y));
            _ziggurats[ziggurat.BaseCenter] = ziggurat;
        }
        
        return baseScore + bonusScore;
    }
    
    /// <summary>
    /// Example: a Pure Grand has power 4000 * 2 = 8000, and the multiplier of 10 raises it to
    /// 80000. Five seconds after creation the factor is 1 + 5 * 0.1 = 1.5, so the bonus is 120000.
    /// </summary>
    private int CalculateZigguratBonus(Ziggurat ziggurat, int baseScore)
    {
        int bonus = ziggurat.ZigguratPower;
        bonus *= ziggurat.GetScoreMultiplier();
        
        // Apply charge bonus
        if (ziggurat.IsCharged)
        {
            // The age is measured in real seconds with no cap, so the factor keeps rising for as
            // long as the ziggurat stands. The final cast truncates toward zero.
            float chargeTime = (float)(Time.GetTicksMsec() / 1000.0) - ziggurat.CreationTime;
            float chargeBonus = 1.0f + (chargeTime * 0.1f); // Bonus increases over time after completion
            bonus = (int)(bonus * chargeBonus);
        }
        
        return bonus;
    }
    
    public override void Update(double deltaTime)
    {
        // Update charged ziggurats
        foreach (var ziggurat in _ziggurats.Values)
        {
            if (ziggurat.IsCharged)
            {
                float chargeTime = (float)(Time.GetTicksMsec() / 1000.0) - ziggurat.CreationTime;
            }
        }
    }
    
    public override void Reset()
    {
        // Both maps are cleared together, so no tracked cell type carries over into the next game.
        _ziggurats.Clear();
        _cellTypeTracker.Clear();
        GD.Print("Ziggurat Construction System reset");
    }
    
    // Helper methods
    public IReadOnlyDictionary<Vector2I, Ziggurat> GetZiggurats() => _ziggurats;
    
    /// <summary>
    /// Scans in dictionary enumeration order and returns the first ziggurat whose levels cover pos,
    /// or null if none does. Where shapes overlap, which one is returned depends on that order.
    /// </summary>
    public Ziggurat GetZigguratAt(Vector2I pos)
    {
        foreach (var ziggurat in _ziggurats.Values)
        {
            if (ziggurat.ContainsPosition(pos))
                return ziggurat;
        }
        return null;
    }
}
