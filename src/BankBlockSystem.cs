using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

// Bank-Blöcke Enhancement System
// Bank-Blöcke akkumulieren stetig Punkte bis zur Räumung ihrer Linie,
// entstehen bei komplexen Tetrominos und Linien-Räumungen.
public partial class BankBlockSystem : EnhancementSystem
{
    public override string SystemName => "Bank-Blöcke System";
    
    // Bank-Block Daten
    public class BankBlock
    {
        public int StoredPoints { get; set; } = 100; // Start with some points
        public float TimeAlive { get; set; } = 0.0f;
        public Vector2I TopLeft { get; set; } // 4x4 block position
        
        public BankBlock(Vector2I topLeft)
        {
            TopLeft = topLeft;
        }
        
        /// <summary>
        /// Growth is linear in seconds of TimeAlive, for example 10 s gives 1.0 + 10 * 0.1 = 2.0x.
        /// </summary>
        public float CurrentMultiplier => 1.0f + (TimeAlive * MULTIPLIER_RATE);
        /// <summary>
        /// The value is truncated toward zero, for example 100 stored points at 2.0x is worth 200,
        /// and 33 points at 1.05x (34.65) is worth 34.
        /// </summary>
        public int CurrentValue => (int)(StoredPoints * CurrentMultiplier);
        
        public bool ContainsPosition(Vector2I pos)
        {
            return pos.X >= TopLeft.X && pos.X < TopLeft.X + BANK_SIZE &&
                   pos.Y >= TopLeft.Y && pos.Y < TopLeft.Y + BANK_SIZE;
        }
        
        public bool IsInCollectionRange(Vector2I linePos)
        {
            // Calculate distance from bank center to line position
            var bankCenter = new Vector2I(TopLeft.X + 2, TopLeft.Y + 2); // Center of 4x4 block
            int distanceX = Math.Abs(linePos.X - bankCenter.X);
            int distanceY = Math.Abs(linePos.Y - bankCenter.Y);
            // Chebyshev distance means one cell at most 5 away on both axes is enough, so the
            // range is an 11x11 square around the center.
            int chebyshevDistance = Math.Max(distanceX, distanceY); // Chebyshev distance
            return chebyshevDistance <= 5; // Within 5 cells of the center in both directions
        }
    }
    
    private readonly Dictionary<Vector2I, BankBlock> _bankBlocks = new();
    private readonly Dictionary<Vector2I, float> _bankCreationTime = new(); // Track when banks were created
    private const float MULTIPLIER_RATE = 0.1f; // Growth rate per second
    private const int BANK_SIZE = 4; // 4x4 bank block
    private const int COLLECTION_RADIUS = 3;
    
    // Tetromino placed callback
    public override void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
    {
        GD.Print($"🏦 BankBlockSystem: Tetromino {tetromino.Type} placed at {position}");
        
        // Check if this tetromino should create a bank block
        if (ShouldCreateBankBlock(tetromino))
        {
            GD.Print($"🏦 Attempting to create bank block...");
            CreateBankBlock(board, position, isTopArea);
        }
        else
        {
            GD.Print($"🏦 No bank block created (random chance)");
        }
    }
    
    // Determine if we should create a bank block
    private bool ShouldCreateBankBlock(Tetromino tetromino)
    {
        // Only special tetrominos create banks
        if (tetromino.IsSpecial)
        {
            return true;
        }
        
        // All other pieces do NOT create banks
        return false;
    }
    
    // Create a bank block near the placed tetromino and mark it on the board
    private void CreateBankBlock(GameBoard board, Vector2I tetrominoPos, bool isTopArea)
    {
        // Try to place bank block near the tetromino
        var bankPos = FindBankBlockPosition(board, tetrominoPos, isTopArea);
        
        // Vector2I.Zero doubles as "no position found", so a bank is never created with its corner
        // at (0,0).
        if (bankPos != Vector2I.Zero)
        {
            var bankBlock = new BankBlock(bankPos);
            // Keyed by top-left corner. A second bank at the same corner replaces the first and
            // drops its stored points.
            _bankBlocks[bankPos] = bankBlock;
            _bankCreationTime[bankPos] = (float)Time.GetUnixTimeFromSystem(); // Track creation time
            
            // Mark the bank block on the visual board
            MarkBankBlockOnBoard(board, bankPos);
            
            GD.Print($"Created bank block at {bankPos} near tetromino at {tetrominoPos}");
        }
    }
    
    // Find a valid position for the bank block (4x4 area)
    private Vector2I FindBankBlockPosition(GameBoard board, Vector2I tetrominoPos, bool isTopArea)
    {
        // Candidates are top-left corners, so the 4x4 area extends right and down from each one
        // and can reach 3 cells past the 7x7 search square.
        int searchRadius = 3; // Search in 7x7 area around tetromino
        
        // Rows are scanned top to bottom and columns left to right, and the first corner that
        // qualifies wins. This biases new banks up and to the left of the piece.
        for (int dy = -searchRadius; dy <= searchRadius; dy++)
        {
            for (int dx = -searchRadius; dx <= searchRadius; dx++)
            {
                var pos = new Vector2I(tetrominoPos.X + dx, tetrominoPos.Y + dy);
                
                if (CanPlaceBankBlock(board, pos, isTopArea))
                {
                    return pos;
                }
            }
        }
        
        return Vector2I.Zero; // No suitable position found
    }
    
    // Check if we can place a 4x4 bank block at position
    private bool CanPlaceBankBlock(GameBoard board, Vector2I pos, bool isTopArea)
    {
        // Check if 4x4 area has at least 8 free cells (50% tolerance for better spawning)
        int requiredFreeCells = 8; // out of 16 cells (50% free minimum)
        int freeCells = 0;
        
        for (int dy = 0; dy < BANK_SIZE; dy++)
        {
            for (int dx = 0; dx < BANK_SIZE; dx++)
            {
                var checkPos = new Vector2I(pos.X + dx, pos.Y + dy);
                
                // Check bounds
                if (checkPos.X < 0 || checkPos.X >= 13 || checkPos.Y < 0 || checkPos.Y >= 34)
                {
                    // Cells outside the board count as not free, so a corner near an edge needs 8
                    // free cells among the ones that fall inside the board.
                    continue; // Out of bounds cells don't count as free
                }
                
                // Check if position is in correct area (top/bottom)
                if (isTopArea && checkPos.Y > board.MiddleLine)
                {
                    continue;
                }
                if (!isTopArea && checkPos.Y <= board.MiddleLine)
                {
                    continue;
                }
                
                // Check if cell is empty
                if (board.GetCellValue(checkPos.X, checkPos.Y) == 0)
                {
                    freeCells++;
                }
            }
        }
        
        return freeCells >= requiredFreeCells;
    }
    
    // Mark bank block visually on the game board
    private void MarkBankBlockOnBoard(GameBoard board, Vector2I bankPos)
    {
        board.MarkBankBlock(bankPos, BANK_SIZE);
        GD.Print($"🏦 Bank-Block visuell markiert bei {bankPos} (Größe: {BANK_SIZE}x{BANK_SIZE})");
    }
    
    // Line cleared callback - bank collects points AND triggers new creation
    public override int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
    {
        int bankBonus = 0;
        
        // Track which banks to remove
        var banksToRemove = new List<Vector2I>();
        var banksToCashout = new List<BankBlock>(); // Banks in Tetris-Linien werden ausgezahlt
        
        foreach (int lineY in clearedLines)
        {
            // The snapshot taken here is iterated while banks are collected for removal after the
            // loop, so the dictionary is never changed during enumeration.
            foreach (var kvp in _bankBlocks.ToList()) // ToList to avoid modification during enumeration
            {
                var bankPos = kvp.Key;
                var bankBlock = kvp.Value;
                
                // Check if this line contains the bank block itself (4x4 block)
                bool isInBankLine = false;
                for (int dy = 0; dy < BANK_SIZE; dy++)
                {
                    // A cleared line inside the bank's four rows triggers a cashout instead of a
                    // collection.
                    if (lineY >= bankBlock.TopLeft.Y && lineY < bankBlock.TopLeft.Y + BANK_SIZE)
                    {
                        isInBankLine = true;
                        break;
                    }
                }
                
                if (isInBankLine)
                {
                    // BANK-BLOCK IN GECLARTER LINIE = CASHOUT!
                    if (!banksToCashout.Contains(bankBlock))
                    {
                        banksToCashout.Add(bankBlock);
                        banksToRemove.Add(bankPos);
                    }
                }
                else
                {
                    // Bank collects from nearby lines (within collection range)
                    bool isNearby = false;
                    // Scanning every column means a line counts as nearby when its row is within 5
                    // of the bank center and at least one board column is within 5 of the center
                    // column.
                    for (int x = 0; x < GameBoard.BOARD_WIDTH; x++) // Check across full width
                    {
                        if (bankBlock.IsInCollectionRange(new Vector2I(x, lineY)))
                        {
                            isNearby = true;
                            break;
                        }
                    }
                    
                    if (isNearby)
                    {
                        // Bank collects a third of the base score, not the full line score
                        int pointsToCollect = baseScore / 3;
                        bankBlock.StoredPoints += pointsToCollect;
                        
                        GD.Print($"🏦💰 Bank bei {bankPos} sammelt {pointsToCollect} Punkte von Linie {lineY}!");
                        GD.Print($"   Gesamt gespeichert: {bankBlock.StoredPoints} | Aktueller Wert: {bankBlock.CurrentValue} (mit {bankBlock.CurrentMultiplier:F2}x Multiplier)");
                    }
                }
            }
        }
        
        // Process cashouts for banks in cleared lines
        foreach (var bankBlock in banksToCashout)
        {
            // The payout includes the time multiplier at the moment of the clear, not at creation.
            int cashoutValue = bankBlock.CurrentValue;
            bankBonus += cashoutValue;
            
            GD.Print($"");
            GD.Print($"🏦💰 BANK-BLOCK AUSGEZAHLT! 💰🏦");
            GD.Print($"   Gespeicherte Punkte: {bankBlock.StoredPoints}");
            GD.Print($"   Zeit-Multiplier: {bankBlock.CurrentMultiplier:F2}x");
            GD.Print($"   💰 AUSZAHLUNG: {cashoutValue} PUNKTE! 💰");
            GD.Print($"   (Bank war {bankBlock.TimeAlive:F1} Sekunden aktiv)");
            GD.Print($"");
        }
        
        // Remove cashed out banks
        foreach (var pos in banksToRemove)
        {
            board.UnmarkBankBlock(pos, BANK_SIZE); // Remove visual marking
            _bankBlocks.Remove(pos); // Remove logical bank
            _bankCreationTime.Remove(pos); // Remove creation time
        }
        
        // Special trigger: multi-line clears earn a new bank
        CheckForSkillTriggers(board, clearedLines);
        
        // The bonus is added on top of the unchanged base score rather than replacing it.
        return baseScore + bankBonus;
    }
    
    // Check for special scoring triggers that create new banks
    private void CheckForSkillTriggers(GameBoard board, List<int> clearedLines)
    {
        bool specialClear = false;
        string reason = "";
        
        // TETRIS: 4+ lines cleared (ultimate justification)
        if (clearedLines.Count >= 4)
        {
            specialClear = true;
            reason = "TETRIS (4+ Linien)";
        }
        // TRIPLE: 3 lines cleared 
        else if (clearedLines.Count == 3)
        {
            specialClear = true;
            reason = "TRIPLE (3 Linien)";
        }
        // CONSECUTIVE: 2+ consecutive lines cleared
        else if (clearedLines.Count >= 2 && AreConsecutiveLines(clearedLines))
        {
            specialClear = true;
            reason = "CONSECUTIVE LINES";
        }
        
        if (specialClear)
        {
            // Find the center line of the special clear
            var sortedLines = new List<int>(clearedLines);
            sortedLines.Sort();
            // For an even count this takes the upper middle line, for example [10,11,12,13] gives
            // index 2, which is line 12.
            int centerLine = sortedLines[sortedLines.Count / 2];
            var centerPos = new Vector2I(6, centerLine); // Center column
            
            CreateBankBlockFromTrigger(board, centerPos, reason);
        }
    }
    
    // Check if cleared lines are consecutive
    private bool AreConsecutiveLines(List<int> lines)
    {
        if (lines.Count < 2) return false;
        
        var sortedLines = new List<int>(lines);
        sortedLines.Sort();
        
        for (int i = 1; i < sortedLines.Count; i++)
        {
            if (sortedLines[i] != sortedLines[i-1] + 1)
                return false;
        }
        
        return true;
    }
    
    // Create bank block from special trigger (bank is EARNED through the clear)
    private void CreateBankBlockFromTrigger(GameBoard board, Vector2I triggerPos, string reason)
    {
        // This uses the same top/bottom split as CanPlaceBankBlock, so the search stays on the
        // side of the middle line where the clear happened.
        bool isTopArea = triggerPos.Y <= board.MiddleLine;
        
        // Bank block is earned THROUGH the clear - place it IN the cleared area where the player achieved it
        var bankPos = new Vector2I(6, triggerPos.Y); // Place in center of cleared line
        var finalBankPos = FindBankBlockPosition(board, bankPos, isTopArea);
        
        if (finalBankPos != Vector2I.Zero)
        {
            var bankBlock = new BankBlock(finalBankPos);
            _bankBlocks[finalBankPos] = bankBlock;
            _bankCreationTime[finalBankPos] = (float)Time.GetUnixTimeFromSystem(); // Track creation time
            MarkBankBlockOnBoard(board, finalBankPos);
            
            GD.Print($"🏦 BANK-BLOCK VERDIENT durch {reason}!");
            GD.Print($"   Erstellt bei {finalBankPos} im geclarten Bereich");
            GD.Print($"   💰 Startwert: {bankBlock.CurrentValue} Punkte - sammelt jetzt weitere Punkte!");
        }
        else
        {
            GD.Print($"🏦 Bank-Block verdient durch {reason}, aber kein Platz im geclarten Bereich gefunden!");
        }
    }
    
    // Update time values for all banks explicitly
    public override void Update(double deltaTime)
    {
        // Update all banks to ensure consistent time values
        foreach (var bankBlock in _bankBlocks.Values)
        {
            // TimeAlive only advances here, so a bank's multiplier grows only while Update is
            // being called.
            bankBlock.TimeAlive += (float)deltaTime;
        }
    }
    
    // Reset bank block system
    public override void Reset()
    {
        _bankBlocks.Clear();
        _bankCreationTime.Clear();
        GD.Print("Bank Block System reset");
    }
    
    // Get all current bank blocks (for UI display)
    public IReadOnlyDictionary<Vector2I, BankBlock> GetBankBlocks()
    {
        // The live dictionary is returned. Callers see later changes but cannot add or remove
        // entries through this interface.
        return _bankBlocks;
    }

    // Update bank block positions after middle line shift
    public void UpdatePositionsAfterMiddleLineShift(int yOffset)
    {
        if (yOffset == 0) return;

        // The banks are rebuilt into new dictionaries so that a shifted key cannot overwrite a
        // bank that has not been moved yet.
        var updatedBanks = new Dictionary<Vector2I, BankBlock>();
        var updatedCreationTimes = new Dictionary<Vector2I, float>();
        
        foreach (var kvp in _bankBlocks)
        {
            var oldPos = kvp.Key;
            var bankBlock = kvp.Value;
            var newPos = new Vector2I(oldPos.X, oldPos.Y + yOffset);

            // Banks that would leave the board bounds are dropped
            if (newPos.Y >= 0 && newPos.Y + 4 <= 34)
            {
                // TopLeft is kept equal to the key, because the cashout and range checks read
                // TopLeft while removal uses the key.
                bankBlock.TopLeft = newPos;
                updatedBanks[newPos] = bankBlock;
                
                // Update creation time dictionary
                if (_bankCreationTime.TryGetValue(oldPos, out var creationTime))
                {
                    updatedCreationTimes[newPos] = creationTime;
                }
            }
        }

        // Replace the dictionaries with updated ones
        _bankBlocks.Clear();
        _bankCreationTime.Clear();
        
        foreach (var kvp in updatedBanks)
        {
            _bankBlocks[kvp.Key] = kvp.Value;
        }
        
        foreach (var kvp in updatedCreationTimes)
        {
            _bankCreationTime[kvp.Key] = kvp.Value;
        }
        
        GD.Print($"🏦 BankBlockSystem: Updated {updatedBanks.Count} bank blocks after middle line shift (offset: {yOffset})");
    }
}
