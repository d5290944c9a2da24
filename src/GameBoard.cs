using System;
using System.Collections.Generic;
using Godot;

public partial class GameBoard : RefCounted
{
    public const int BOARD_WIDTH = 13;
    public const int BOARD_HEIGHT = 34;
    public const int BoardWidth = BOARD_WIDTH;
    public const int BoardHeight = BOARD_HEIGHT;
    // Hauptfeld ohne Spawn-Zonen (Erweiterungssysteme)
    public const int TotalWidth = BOARD_WIDTH;
    public const int TotalHeight = BOARD_HEIGHT;
    
    // Spawn zones extend beyond main board for spawning and shifting
    public const int TOP_SPAWN_START = -4;    // 4 rows above board top (for spawning)
    public const int TOP_SPAWN_END = -1;      // Rows -4 to -1 are spawn zone
    public const int BOTTOM_SPAWN_START = 34; // 4 rows below board bottom (for spawning)
    public const int BOTTOM_SPAWN_END = 37;   // Rows 34 to 37 are spawn zone

    // Harmonie-Fenster: Stein-Anzahl, innerhalb derer ein seiten-wechselnder Clear
    // als Harmonie qualifiziert. Settings-Tab "Startsituation" kann das pro Session überschreiben.
    public int HarmonieWindowOverride = 0; // 0 = Default HarmonieWindowStones
    public const int HarmonieWindowStones = 4;
    
    public int TopPlayedStones { get; private set; } = 0;
    public int BottomPlayedStones { get; private set; } = 0;
    private int _lastClearSide = 0; // 0 = kein/Start, 1 = oben, 2 = unten
    public bool LastClearWasHarmonic { get; private set; } = false;
    
    // Harmonie-Engine v2 Read-only Accessors
    public int HarmonieWindowRemaining => _lastClearSide == 0 ? 0 : Math.Max(0, HarmonieWindowStones - _stonesSinceLastClear);
    public int LastClearResonancePairs { get; private set; } = 0;
    public bool LastClearVollresonanz { get; private set; } = false;
    private int _harmonieStreak = 0;
    public int HarmonieStreak => _harmonieStreak;
    public int HarmonieBonusSide => _lastClearSide == 1 ? 2 : (_lastClearSide == 2 ? 1 : 0);
    public int LastClearSide => _lastClearSide;
    public bool ShiftBlockedByDeathZone { get; private set; } = false;

    // Versus-Druck — gecancelter/Combo-Zeilen-Druck fließt
    // in den Stein-Zähler der angegriffenen Seite und bewegt so ihre Mittellinie
    // nach hinten (= das Lehrbuch-Save-Fenster).
    public void ApplyLinePressure(int side, int amount)
    {
        if (amount <= 0 || (side != 1 && side != 2)) return;
        if (side == 1) TopPlayedStones += amount; else BottomPlayedStones += amount;
        CheckMiddleLineMovement();
        GD.Print($"⚡ Versus-Druck: +{amount} auf Seite {(side == 1 ? "oben" : "unten")} → Top={TopPlayedStones}, Bottom={BottomPlayedStones}, Mittellinie={MiddleLine}");
    }
    public bool LastClearHadKeystone { get; private set; } = false;
    private bool _lastClearHadSpecial = false;
    
    private int _stonesSinceLastClear = 999;
    public int MiddleLine { get; set; } = 16; // Start at 16
    public bool RebalanceOnClear { get; set; } = true; // false = Test-Modus: Clears rebalancen Steinzähler nicht
    public readonly List<int> LastClearMirrorRows = new(); // Spiegel-Clear-Highlight
    public int ActiveRules = 10; // Harmonie-Rang-Einstellung (1 = Uralt-Regeln)
    public bool PressureGoldEnabled = true; // Drucklinien-Goldregel setzen
    // Replay: verbuchter Zeilen-Shift vom jagenden Stapel spielen
    public int PendingRecordedLine = -1;
    
    // AP-Mechaniken Phase 1
    private readonly int[,] _grid;
    private readonly TetrominoType?[,] _tetrominoTypes;
    private readonly bool[,] _isSpecial; // To track which cells contain special blocks
    private readonly bool[,] _isBankBlock; // 4x4 bank block visual state  
    private readonly bool[,] _isKeystone;  // AP: Schlussstein-Markierung (Goldstein)
    public bool IsCellKeystone(int x, int y) => x >= 0 && x < BOARD_WIDTH && y >= 0 && y < BOARD_HEIGHT && _isKeystone[y, x];
    // Drucklinien-Gold
    public bool GoldJustCreated = false; // Frame-Flag für den Sample-Zähler
    public const int PressureSpace = 11; // ≤11 freie Zeilen auf einer Seite = "am Stapel"
    public const int GoldPerPhaseCap = 4;
    private int _goldThisPhase = 0;
    private bool _inPressurePhase = false;
    // Wiring: v2.27-Replay schiebt der Hook das Archiv vor; v2.30-Replay schaltet runterwandernde Shifts ab
    public bool ExternalShiftControl = false;
    public bool ShiftsLocked = false;
    public bool GoldPhaseFull => _inPressurePhase && _goldThisPhase >= GoldPerPhaseCap;
    public int PressureSide()
    {
        // Row count on the top side is MiddleLine+1, on the bottom 33-MiddleLine; with the line at
        // 10 the top has 11 free rows and counts as under pressure.
        if (MiddleLine + 1 <= PressureSpace) return 1;       // oben am Stapel
        if (33 - MiddleLine <= PressureSpace) return 2;      // unten am Stapel
        return 0;
    }
    private void MarkPressureGold(System.Collections.Generic.IEnumerable<Vector2I> cells, bool isTopArea)
    {
        if (ActiveRules < 5 || !PressureGoldEnabled) return;
        int side = PressureSide();
        // Leaving pressure resets the phase so the cap of 4 starts fresh the next time a side is
        // under pressure.
        if (side == 0) { _inPressurePhase = false; _goldThisPhase = 0; return; }
        if (!_inPressurePhase) { _inPressurePhase = true; _goldThisPhase = 0; }
        if ((side == 1) != isTopArea) return;                // Stein nicht an der Jagd-Front
        if (_goldThisPhase >= GoldPerPhaseCap) return;

        var list = new System.Collections.Generic.List<Vector2I>(cells);
        foreach (var c in list)
        {
            // Every cell must rest on a stone or on another cell of the same piece on the side
            // toward the middle line; one hanging cell cancels the gold.
            int supportY = isTopArea ? c.Y + 1 : c.Y - 1;      // Nachbarzelle Richtung Mittellinie
            if (supportY < 0 || supportY >= BOARD_HEIGHT) continue;
            if (_grid[supportY, c.X] != 0) continue;           // unterstützt Stein
            bool selfSupport = false;                          // O-Block-Trap: selbst-tragend
            foreach (var o in list) if (o.X == c.X && o.Y == supportY) { selfSupport = true; break; }
            if (!selfSupport) return;                          // schwebt → kein Gold
        }

        foreach (var c in list)
            if (c.X >= 0 && c.X < BOARD_WIDTH && c.Y >= 0 && c.Y < BOARD_HEIGHT) _isKeystone[c.Y, c.X] = true;
        _goldThisPhase++;
        GoldJustCreated = true;
        GD.Print($"⛏️ Druckgold geschmiedet ({_goldThisPhase}/{GoldPerPhaseCap} in dieser Phase, Seite {(side == 1 ? "oben" : "unten")})");
    }

    private void MarkKeystonesForPlacedCells(System.Collections.Generic.IEnumerable<Godot.Vector2I> cells)
    {
        // The middle-line keystone rule applies only for rule levels below 4; pressure gold needs
        // level 5 or more, so the two never apply together.
        if (ActiveRules >= 4) return; // ab Regelstufe 4 keine Schlussstein-Regel an der Mittellinie
        int mid = MiddleLine;
        int top = mid;
        int bottom = MiddleLine + 1;
        if (top < 0 || bottom >= BOARD_HEIGHT) return;

        foreach (var c in cells)
        {
            if (c.X < 0 || c.X >= BOARD_WIDTH) continue;
            // A cell placed on either side of the middle line that touches a stone across it marks
            // both cells of that column.
            if (c.Y == top && _grid[bottom, c.X] != 0)
            {
                _isKeystone[top, c.X] = true;
                _isKeystone[bottom, c.X] = true;
            }
            else if (c.Y == bottom && _grid[top, c.X] != 0)
            {
                _isKeystone[top, c.X] = true;
                _isKeystone[bottom, c.X] = true;
            }
        }
    }

    // Must be called before a new piece is placed so HarmonieFlash only shows for immediate clears
    public void ClearHarmonyFlag() => LastClearWasHarmonic = false;
    
    public GameBoard()
    {
        _grid = new int[BOARD_HEIGHT, BOARD_WIDTH];
        _tetrominoTypes = new TetrominoType?[BOARD_HEIGHT, BOARD_WIDTH];
        _isSpecial = new bool[BOARD_HEIGHT, BOARD_WIDTH];
        _isBankBlock = new bool[BOARD_HEIGHT, BOARD_WIDTH];
        _isKeystone = new bool[BOARD_HEIGHT, BOARD_WIDTH];
        ClearBoard();
    }
    
    public void ClearBoard()
    {
        for (int y = 0; y < BOARD_HEIGHT; y++)
        {
            for (int x = 0; x < BOARD_WIDTH; x++)
            {
                _grid[y, x] = 0;
                _tetrominoTypes[y, x] = null;
                _isSpecial[y, x] = false;
                _isBankBlock[y, x] = false;
            }
        }
    }
    
    public bool IsValidPosition(Tetromino tetromino, Vector2I position, int rotation)
    {
        return IsValidPosition(tetromino, position, rotation, true);
    }
    
    public bool IsValidPosition(Tetromino tetromino, Vector2I position, int rotation, bool allowSpawnZones)
    {
        var testTetromino = tetromino.Clone();
        testTetromino.Position = position;
        testTetromino.Rotation = rotation;
        testTetromino.UpdateShape();
        
        foreach (var cell in testTetromino.GetOccupiedCells())
        {
            // X checks use main board only (spawn zones only allow vertical)
            if (cell.X < 0 || cell.X >= BOARD_WIDTH) return false;
            
            // Y checks use spawn zone boundaries
            if (cell.Y < TOP_SPAWN_START || cell.Y > BOTTOM_SPAWN_END) return false;
            
            // If placement zones are not allowed, restrict to gameplay area
            if (!allowSpawnZones)
            {
                // Top spawn zone: allowed only for topActive during gameplay
                if (cell.Y >= TOP_SPAWN_START && cell.Y <= TOP_SPAWN_END) return false;
                // Bottom spawn zone: allowed only for bottomActive during gameplay
                if (cell.Y >= BOTTOM_SPAWN_START && cell.Y <= BOTTOM_SPAWN_END) return false;
            }
            
            // Check collision with existing blocks on main board
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT && _grid[cell.Y, cell.X] != 0)
                return false;
        }
        
        return true;
    }
    
    public bool CanPlaceInTopArea(Tetromino tetromino, Vector2I position)
    {
        var testTetromino = tetromino.Clone();
        testTetromino.Position = position;
        
        // Check if all cells are above or at the middle line
        foreach (var cell in testTetromino.GetOccupiedCells())
        {
            // Allow cells above middle line on main board, or in spawn zones
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT && cell.Y > MiddleLine) return false;
            // Block if cell is in bottom spawn zone (that belongs to bottomBlock)
            if (cell.Y >= BOTTOM_SPAWN_START && cell.Y <= BOTTOM_SPAWN_END) return false;
        }
        
        return IsValidPosition(tetromino, position, tetromino.Rotation);
    }
    
    public bool CanPlaceInBottomArea(Tetromino tetromino, Vector2I position)
    {
        var testTetromino = tetromino.Clone();
        testTetromino.Position = position;
        
        // Check if all cells are below the middle line
        foreach (var cell in testTetromino.GetOccupiedCells())
        {
            // Allow cells below middle line on main board, or in spawn zones
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT && cell.Y <= MiddleLine) return false;
            // Block if cell is in top spawn zone (that belongs to topBlock)
            if (cell.Y >= TOP_SPAWN_START && cell.Y <= TOP_SPAWN_END) return false;
        }
        
        return IsValidPosition(tetromino, position, tetromino.Rotation);
    }
    
    // Strict variant: validity without the spawn-zone permission, used for real
    // placement commits.
    public bool CanActuallyPlaceInTopArea(Tetromino tetromino, Vector2I position)
    {
        var t = tetromino.Clone(); t.Position = position;
        foreach (var cell in t.GetOccupiedCells())
        {
            if (cell.Y >= TOP_SPAWN_START && cell.Y <= TOP_SPAWN_END) return false;
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT && cell.Y > MiddleLine) return false;
            if (cell.Y >= BOTTOM_SPAWN_START && cell.Y <= BOTTOM_SPAWN_END) return false;
        }
        return IsValidPosition(tetromino, position, tetromino.Rotation, false);
    }

    public bool CanActuallyPlaceInBottomArea(Tetromino tetromino, Vector2I position)
    {
        var t = tetromino.Clone(); t.Position = position;
        foreach (var cell in t.GetOccupiedCells())
        {
            if (cell.Y >= BOTTOM_SPAWN_START && cell.Y <= BOTTOM_SPAWN_END) return false;
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT && cell.Y <= MiddleLine) return false;
            if (cell.Y >= TOP_SPAWN_START && cell.Y <= TOP_SPAWN_END) return false;
        }
        return IsValidPosition(tetromino, position, tetromino.Rotation, false);
    }

    public bool PlaceTetromino(Tetromino tetromino, bool isTopArea)
    {
        var cells = tetromino.GetOccupiedCells();

        // Validate middle line restriction, but skip cells in spawn zones (negative Y coordinates or 34+)
        foreach (var cell in cells)
        {
            // Only check cells that are on the main board (0-33) for Middle Line restrictions
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT)
            {
                if (isTopArea && cell.Y > MiddleLine)
                {
                    GD.Print($"ERROR: Cannot place {tetromino.Type} - cell at {cell} is beyond middle line {MiddleLine}!");
                    return false;
                }
                if (!isTopArea && cell.Y <= MiddleLine)
                {
                    GD.Print($"ERROR: Cannot place {tetromino.Type} - cell at {cell} is beyond middle line {MiddleLine}!");
                    return false;
                }
            }
        }

        foreach (var cell in cells)
        {
            if (cell.Y >= 0 && cell.Y < BOARD_HEIGHT && cell.X >= 0 && cell.X < BOARD_WIDTH)
            {
                _grid[cell.Y, cell.X] = 1;
                _tetrominoTypes[cell.Y, cell.X] = tetromino.Type;
                _isSpecial[cell.Y, cell.X] = tetromino.IsSpecial; // Track special cells for 2x multiplier
            }
        }
        
        // Increment stone counter
        if (isTopArea)
            TopPlayedStones++;
        else
            BottomPlayedStones++;
        _stonesSinceLastClear++;
        // Schlussstein-Goldregel bzw. Drucklinien-Gold, je nach Regelstufe
        if (!_isLineClearing)
        {
            MarkKeystonesForPlacedCells(cells);
            MarkPressureGold(cells, isTopArea);
        }

        // Check if middle line should move based on stone difference (but not during line clearing)
        if (!_isLineClearing)
            CheckMiddleLineMovement();
        
        return true;
    }
    
    public void ApplyRecordedMiddleLine(int newPosition)
    {
        if (newPosition == MiddleLine) return;
        // Recorded lines pass forced, so the death-zone cap never shortens them.
        MoveMiddleLine(newPosition, forced: true);
    }

    private void CheckMiddleLineMovement()
    {
        // v2.30-Replay: runterwandernde Shifts ab (ShiftsLocked), Summit-Fix erzwingt von außen
        // — externe Kontrolle hat Vorrang vor der internen Steinzählung
        if (ExternalShiftControl)
        {
            // In external mode a queued line fires once and is reset to -1; with nothing queued,
            // stone counts never move the line.
            if (PendingRecordedLine >= 0)
            {
                int target = PendingRecordedLine;
                PendingRecordedLine = -1; // konsumieren, damit es zündet wann das Archiv will
                if (target != MiddleLine) MoveMiddleLine(target, forced: true);
            }
            return;
        }
        if (ShiftsLocked) return;
        int stoneDiff = TopPlayedStones - BottomPlayedStones;
        int newMiddleLine = 16; // Default
        
        // When stone difference is 3 or more, adjust middle line
        if (Mathf.Abs(stoneDiff) >= 3)
        {
            // For positive difference (top has more stones), middle line goes up
            // For negative difference (bottom has more stones), middle line goes down
            if (stoneDiff > 0)
            {
                // Each stone of imbalance beyond 2 moves the line one row toward the lighter side:
                // a diff of +5 gives 16 - 3 = 13, a diff of -5 gives 19.
                newMiddleLine = 16 - (stoneDiff - 2);
            }
            else
            {
                newMiddleLine = 16 + (Mathf.Abs(stoneDiff) - 2);
            }
            
            // Clamp to valid range
            newMiddleLine = Mathf.Max(3, Mathf.Min(30, newMiddleLine));
        }
        
        if (newMiddleLine != MiddleLine)
        {
            MoveMiddleLine(newMiddleLine);
        }
        else
        {
            ShiftBlockedByDeathZone = false;
        }
    }
    
    // forced: der Todeszonen-Deckel wird übergangen (z. B. für aufgezeichnete Mittellinien)
    private void MoveMiddleLine(int newPosition, bool forced = false)
    {
        int totalOffset = newPosition - MiddleLine;

        // Shrink shift temporarily if it would put stones in the death zone
        while (!forced && totalOffset != 0 && ShiftWouldFillDeathZone(totalOffset)) totalOffset += totalOffset < 0 ? 1 : -1;
        if (totalOffset == 0)
        {
            ShiftBlockedByDeathZone = true;
            GD.Print($"🔄 GameBoard: Mittellinien-Shift gedeckelt (würde Steine in die Todeszone schieben) — bleibt bei {MiddleLine}");
            return;
        }
        ShiftBlockedByDeathZone = false;
        newPosition = MiddleLine + totalOffset;
        
        int oldPosition = MiddleLine;
        MiddleLine = newPosition;
        
        GD.Print($"🔄 GameBoard: Middle line moved from {oldPosition} to {newPosition}, offset: {totalOffset}");
        
        // Move the entire main board content by the offset
        if (totalOffset != 0)
        {
            var tempGrid = new int[BOARD_HEIGHT, BOARD_WIDTH];
            var tempTypes = new TetrominoType?[BOARD_HEIGHT, BOARD_WIDTH];
            var tempSpecial = new bool[BOARD_HEIGHT, BOARD_WIDTH];
            var tempBankBlocks = new bool[BOARD_HEIGHT, BOARD_WIDTH];
            var tempKeystone = new bool[BOARD_HEIGHT, BOARD_WIDTH];
            
            // Copy current board shifted by offset
            for (int y = 0; y < BOARD_HEIGHT; y++)
            {
                for (int x = 0; x < BOARD_WIDTH; x++)
                {
                    // Positive offset pulls content downward: a cell at row y - offset lands on
                    // row y. Rows whose source lies outside the board stay empty, so content
                    // pushed past an edge is dropped.
                    int sourceY = y - totalOffset;
                    
                    // Only move cells that are within board boundaries
                    if (sourceY >= 0 && sourceY < BOARD_HEIGHT)
                    {
                        tempGrid[y, x] = _grid[sourceY, x];
                        tempTypes[y, x] = _tetrominoTypes[sourceY, x];
                        tempSpecial[y, x] = _isSpecial[sourceY, x];
                        tempBankBlocks[y, x] = _isBankBlock[sourceY, x];
                        tempKeystone[y, x] = _isKeystone[sourceY, x];
                    }
                }
            }
            
            // Apply the moved board
            System.Array.Copy(tempGrid, _grid, tempGrid.Length);
            System.Array.Copy(tempTypes, _tetrominoTypes, tempTypes.Length);
            System.Array.Copy(tempSpecial, _isSpecial, tempSpecial.Length);
            System.Array.Copy(tempBankBlocks, _isBankBlock, tempBankBlocks.Length);
            System.Array.Copy(tempKeystone, _isKeystone, tempKeystone.Length);
            
            // Listeners receive the shortened offset that was actually applied, not the requested
            // one.
            NotifyEnhancementSystemsAboutShift(totalOffset);
        }
    }

    // Shift-Deckel — würde die vorgeschobene Mittellinie Steine in die Todeszone (Reihen 0-1 bzw. 32-33)
    // schieben? Dann wird der Schub um einen Schritt verkürzt (kein Schub als letzte Option).
    private bool ShiftWouldFillDeathZone(int offset)
    {
        // A negative offset moves content up, so rows 2..|offset|+1 land in rows 0-1. An offset of
        // -3 checks rows 2 to 4.
        if (offset < 0) // unten wächst: Reihen 2..|offset|+1 werden zu Death-Rows, müssen frei sein
        {
            int lastRow = -offset + 1;
            for (int y = 2; y <= lastRow && y < BOARD_HEIGHT; y++)
                for (int x = 0; x < BOARD_WIDTH; x++)
                    if (_grid[y, x] != 0) return true;
        }
        else if (offset > 0) // oben wächst: die untersten Reihen laufen in die Todeszone
        {
            // A positive offset moves content down, so rows from 32 - offset to 31 land in rows
            // 32-33. An offset of 2 checks rows 30 and 31.
            int firstDeath = BOARD_HEIGHT - 2 - offset;
            for (int y = Math.Max(0, firstDeath); y <= BOARD_HEIGHT - 3; y++)
                for (int x = 0; x < BOARD_WIDTH; x++)
                    if (_grid[y, x] != 0) return true;
        }
        return false;
    }

    // Callback for enhancement systems to update their object positions
    public Action<int> OnMiddleLineShift { get; set; }
    private bool _isLineClearing = false; // Shift während Clear-Animation verhindern
    
    private void NotifyEnhancementSystemsAboutShift(int yOffset)
    {
        // Externe Listener über den Shift benachrichtigen
        OnMiddleLineShift?.Invoke(yOffset);
    }
    
    public List<int> CheckAndClearLines()
    {
        var fullLines = new List<int>();
        
        // Find full lines
        for (int y = 0; y < BOARD_HEIGHT; y++)
        {
            bool isFull = true;
            for (int x = 0; x < BOARD_WIDTH; x++)
            {
                if (_grid[y, x] == 0) 
                {
                    isFull = false;
                    break;
                }
            }
            if (isFull) fullLines.Add(y);
        }
        
        // Special blocks are also read before compaction shifts the rows
        _lastClearHadSpecial = false;
        foreach (int lineY in fullLines)
            for (int x = 0; x < BOARD_WIDTH; x++)
                if (_isSpecial[lineY, x]) _lastClearHadSpecial = true;

        // Detect Schlussstein-Clear BEFORE clearing (marker disappears with line)
        LastClearHadKeystone = false;
        foreach (int lineY in fullLines)
        {
            for (int x = 0; x < BOARD_WIDTH; x++)
            {
                // Keystones must be read before compaction, since the marks in cleared rows are
                // erased with them.
                if (_isKeystone[lineY, x]) { LastClearHadKeystone = true; break; }
            }
            if (LastClearHadKeystone) break;
        }

        _isLineClearing = true; // Zeilen-Shift während der Animation blocken
        int midLine = MiddleLine;

        // Spiegel-Resonanz: für jede volle Reihe den Spiegelpartner jenseits der
        // Mittellinie prüfen — ebenfalls voll oder teilweise besetzt → Resonanzpaare.
        LastClearResonancePairs = 0;
        LastClearVollresonanz = false;
        LastClearMirrorRows.Clear();
        foreach (int boardLine in fullLines)
        {
            // The partner mirrors the row across the gap between MiddleLine and MiddleLine+1. With
            // midLine 16, row 14 pairs with 19, and row 19 pairs with 14.
            int partnerY = boardLine <= midLine ? midLine + 1 + (midLine - boardLine) : midLine - (boardLine - (midLine + 1));
            if (partnerY < 0 || partnerY >= BOARD_HEIGHT) continue;
            if (fullLines.Contains(partnerY))
            {
                // Both rows of a full mirror pair are in fullLines, so only the visit from the
                // upper row counts it; 13 points per pair, added once.
                if (partnerY >= boardLine) // jedes Spiegelpaar NUR 1x zählen
                {
                    LastClearResonancePairs += BOARD_WIDTH;
                    LastClearVollresonanz = true;
                    LastClearMirrorRows.Add(partnerY);
                }
            }
            else
            {
                int partnerCells = 0;
                for (int x = 0; x < BOARD_WIDTH; x++) if (GetCellValue(x, partnerY) != 0) partnerCells++;
                if (partnerCells > 0)
                {
                    LastClearResonancePairs += partnerCells;
                    LastClearMirrorRows.Add(partnerY);
                    if (partnerCells == BOARD_WIDTH) LastClearVollresonanz = true;
                }
            }
        }

        // Kompaktierung: entfernte Zeilen verlassen das Board, jede Seite rückt
        // zur Mittellinie hin nach, die Mittellinie selbst bleibt stehen.
        CompactAfterClear(fullLines, midLine);
        MiddleLine = midLine;

        // Harmonie-Check auf dem ursprünglichen Zeilensatz, gezählt gegen die Mittellinie vor der Kompaktierung
        int topLines = 0, bottomLines = 0;
        // The original row indices are still valid here because midLine was captured before
        // compaction; ties between sides count as a top clear.
        foreach (int y in fullLines) { if (y <= midLine) topLines++; else bottomLines++; }

        // Harmonie-Check (nach dem Check, aber vor Rebalancing)
        LastClearWasHarmonic = false;
        if (fullLines.Count > 0) // nur echte Clears zählen
        {
            int clearedSide = topLines >= bottomLines ? 1 : 2;
            int harmonieWindow = HarmonieWindowOverride > 0 ? HarmonieWindowOverride : HarmonieWindowStones;
            bool withinWindow = _stonesSinceLastClear <= harmonieWindow;
            // The first clear after a reset or zen clear can never be harmonic because
            // _lastClearSide is 0 and _stonesSinceLastClear starts at 999.
            bool qualifies = _lastClearSide != 0 && clearedSide != _lastClearSide && withinWindow;
            if (qualifies)
            {
                LastClearWasHarmonic = true;
                _harmonieStreak++;
            }
            else
            {
                _harmonieStreak = 0;
            }
            _lastClearSide = clearedSide;
            _stonesSinceLastClear = 0;
        }

        // Rebalance stone counters based on lines cleared from each side (opt-out für den MCTS-Test-Modus)
        if (RebalanceOnClear && (fullLines.Count >= 2 || LastClearWasHarmonic))
        {
            int prevDiff = TopPlayedStones - BottomPlayedStones;
            // Harmonie: der beidseitige Clear repariert die Steinbalance — relativer Ausgleich
            // (min/min), NICHT Abzug der gelöschten Zeilenzahl
            if (LastClearWasHarmonic)
            {
                // A harmonic clear levels both counters down to the smaller one, so the imbalance
                // becomes 0 and the next shift check returns the line to 16.
                int common = Math.Min(TopPlayedStones, BottomPlayedStones);
                TopPlayedStones = common;
                BottomPlayedStones = common;
            }
            else
            {
            // One line fewer than cleared is taken off the counters, split by side. With 3 lines,
            // 2 of them top: 2 to remove, top gets round(2*2/3)=1, bottom 1.
            int linesToRemove = fullLines.Count - 1;
            int topToRemove = Mathf.RoundToInt((float)linesToRemove * topLines / fullLines.Count);
            int bottomToRemove = linesToRemove - topToRemove;
            
            // Remove equal amounts from both sides (proportional to lines cleared)
            TopPlayedStones = Math.Max(0, TopPlayedStones - topToRemove);
            BottomPlayedStones = Math.Max(0, BottomPlayedStones - bottomToRemove);

            // Sicherung: eine Seite darf nach dem Rebalance höchstens 2 Steine ins Plus
            // gegenüber der zuvor schwereren Seite bekommen; die Gegenseite zieht mit
            int maxLead = Math.Max(prevDiff, 2);
            int minLead = Math.Min(prevDiff, -2);
            int newDiff = TopPlayedStones - BottomPlayedStones;
            if (newDiff > maxLead)
                BottomPlayedStones = Math.Max(0, TopPlayedStones - maxLead);
            else if (newDiff < minLead)
                TopPlayedStones = Math.Max(0, BottomPlayedStones + minLead);
            }
        }
        
        _isLineClearing = false; // Shifts wieder freigeben

        return fullLines;
    }

    // Kompaktierung: nicht gelöschte Zeilen rücken je Seite zur Mittellinie nach
    private void CompactAfterClear(List<int> clearedLines, int mid)
    {
        var cleared = new HashSet<int>(clearedLines);

        // Obere Seite: von der Mittellinie nach oben
        int target = mid;
        // Rows are walked outward from the middle line so each kept row is copied into a slot that
        // was already read or is its own, never over an unread row.
        for (int y = mid; y >= 0; y--)
        {
            if (cleared.Contains(y)) continue;
            if (target != y) CopyRow(y, target);
            target--;
        }
        // Whatever is left beyond the last kept row on the outer edge is vacated by the cleared
        // lines and must be emptied.
        for (int y = target; y >= 0; y--) ClearRow(y);

        // Untere Seite: von der Mittellinie nach unten
        target = mid + 1;
        for (int y = mid + 1; y < BOARD_HEIGHT; y++)
        {
            if (cleared.Contains(y)) continue;
            if (target != y) CopyRow(y, target);
            target++;
        }
        for (int y = target; y < BOARD_HEIGHT; y++) ClearRow(y);
    }

    public int InsertGarbageRows(int side, int rowCount, int gapsPerRow)
    {
        if (rowCount <= 0 || (side != 1 && side != 2)) return 0;
        // At most 12 gaps, so at least one cell of every garbage row is filled; at least 1 gap, so
        // a garbage row is never full by itself.
        gapsPerRow = Math.Clamp(gapsPerRow, 1, 12);

        // Garbage schiebt die Seite von der Mittellinie weg — so weit kürzen, bis nichts in die Todeszone läuft
        int direction = side == 1 ? -1 : 1;
        while (rowCount > 0 && ShiftWouldFillDeathZone(direction * rowCount)) rowCount--;
        if (rowCount == 0)
        {
            GD.Print("⚡ Garbage gedeckelt: kein Platz ohne Todeszone — nichts eingefügt");
            return 0;
        }

        var rng = new RandomNumberGenerator();
        rng.Randomize();
        if (side == 1)
        {
            // Top side content moves up by rowCount, oldest rows first so sources are read before
            // being overwritten; the new garbage sits right against the middle line.
            for (int y = 0; y <= MiddleLine - rowCount; y++) CopyRow(y + rowCount, y);
            for (int y = MiddleLine - rowCount + 1; y <= MiddleLine; y++) FillGarbageRow(y, gapsPerRow, rng);
        }
        else
        {
            // Bottom side is walked from the bottom edge upward so each source row is read before
            // it is overwritten.
            for (int y = BOARD_HEIGHT - 1; y >= MiddleLine + 1 + rowCount; y--) CopyRow(y - rowCount, y);
            for (int y = MiddleLine + 1; y <= MiddleLine + rowCount; y++) FillGarbageRow(y, gapsPerRow, rng);
        }
        GD.Print($"⚡ Garbage: {rowCount} Reihe(n) mit je {gapsPerRow} Lücke(n) auf Seite {(side == 1 ? "oben" : "unten")}");
        return rowCount;
    }

    private void FillGarbageRow(int y, int gaps, RandomNumberGenerator rng)
    {
        ClearRow(y);
        var gapCols = new System.Collections.Generic.HashSet<int>();
        while (gapCols.Count < gaps) gapCols.Add((int)(rng.Randi() % (uint)BOARD_WIDTH));
        for (int x = 0; x < BOARD_WIDTH; x++)
        {
            if (gapCols.Contains(x)) continue;
            _grid[y, x] = 8; // Zerfallsstufe 8 markiert Müllstein
            _tetrominoTypes[y, x] = null;
            _isSpecial[y, x] = false;
            _isKeystone[y, x] = false;
        }
    }

    // Zeilen-Helper für die Kompaktierung
    private void CopyRow(int src, int dst)
    {
        for (int x = 0; x < BOARD_WIDTH; x++)
        {
            _grid[dst, x] = _grid[src, x];
            _tetrominoTypes[dst, x] = _tetrominoTypes[src, x];
            _isSpecial[dst, x] = _isSpecial[src, x];
            _isKeystone[dst, x] = _isKeystone[src, x];
        }
    }

    private void ClearRow(int y)
    {
        for (int x = 0; x < BOARD_WIDTH; x++)
        {
            _grid[y, x] = 0;
            _tetrominoTypes[y, x] = null;
            _isSpecial[y, x] = false;
            _isKeystone[y, x] = false;
        }
    }

    // Clears beyond four lines count 200 points per line
    /// <summary>
    /// Berechnet den Score für gelöschte Zeilen basierend auf der Anzahl
    /// </summary>
    public int CalculateLineScore(List<int> clearedLines)
    {
        int score = 0;
        int multiplier = 1;
        
        switch (clearedLines.Count)
        {
            case 1: score = 100; break;
            case 2: score = 300; break;
            case 3: score = 500; break;
            case 4: score = 800; break;
            // Five or more lines score 200 each, so five lines give 1000, above the 800 for four.
            default: score = clearedLines.Count * 200; break;
        }

        // Check if any cleared lines contain special blocks
        if (_lastClearHadSpecial)
        {
            multiplier = 2; // Double score for special blocks
        }
        
        int finalScore = score * multiplier;

        // Harmonie-Multiplikator: 1 + 0.5 × Serie, höchstens 4x
        if (LastClearWasHarmonic)
        {
            // The streak was already incremented for this clear, so the first harmonic clear is
            // 1.5x and the cap of 4x is reached at a streak of 6.
            float harmony = Mathf.Min(1f + 0.5f * _harmonieStreak, 4f);
            finalScore = Mathf.RoundToInt(finalScore * harmony);
        }

        // Schlusssteine verdoppeln den Score
        if (LastClearHadKeystone) finalScore *= 2;

        return finalScore;
    }
    
    // Overflow nur an den Außenkanten (Reihen 0/1 oben, 32/33 unten), Spawn-Zonen ausgenommen
    public bool IsGameOver()
    {
        for (int x = 0; x < BOARD_WIDTH; x++)
            if (_grid[0, x] != 0 || _grid[1, x] != 0) return true;
        for (int x = 0; x < BOARD_WIDTH; x++)
            if (_grid[33, x] != 0 || _grid[32, x] != 0) return true;
        return false;
    }

    // Welche Seite ist übergelaufen? 1=oben, 2=unten, 0=keine
    public int OverflowSide()
    {
        // Top overflow is checked first, so when both edges are filled this reports side 1.
        for (int x = 0; x < BOARD_WIDTH; x++) if (_grid[0, x] != 0 || _grid[1, x] != 0) return 1;
        for (int x = 0; x < BOARD_WIDTH; x++) if (_grid[33, x] != 0 || _grid[32, x] != 0) return 2;
        return 0;
    }

    // Seitenräumung (Zen) — wer wirklich nicht mehr kann, räumt SEINE Seite komplett
    public void ZenClearSide(bool topSide)
    {
        int from = topSide ? 0 : MiddleLine + 1;
        int to = topSide ? MiddleLine : BOARD_HEIGHT - 1;
        for (int y = from; y <= to; y++)
            for (int x = 0; x < BOARD_WIDTH; x++)
            {
                _grid[y, x] = 0;
                _tetrominoTypes[y, x] = null;
                _isSpecial[y, x] = false;
                _isBankBlock[y, x] = false;
                _isKeystone[y, x] = false;
            }
        // Frische Hälfte = Steinzähler der Gegenseite spiegeln
        if (topSide) TopPlayedStones = BottomPlayedStones; else BottomPlayedStones = TopPlayedStones;
        // 999 puts the next clear outside any harmony window.
        _stonesSinceLastClear = 999; // Zen-Clear setzt Harmonie zurück
    }

    public int GetCellValue(int x, int y)
    {
        if (x < 0 || x >= BOARD_WIDTH || y < 0 || y >= BOARD_HEIGHT) return 0;
        return _grid[y, x];
    }

    public void SeedStoneCounters(int top, int bottom)
    {
        // Zugzwang-Übung: Steinzähler aus Start-Aufgabe vorbelegen; Mittellinien-Autoshift läuft normal mit.
        TopPlayedStones = top;
        BottomPlayedStones = bottom;
        CheckMiddleLineMovement();
        GD.Print($"Steinzähler vorbelegt: Top={top}, Bottom={bottom}, Mittellinie={MiddleLine}");
    }

    public int CountFilledCells(bool topSide)
    {
        int count = 0;
        // Main board only (0 to BOARD_HEIGHT)
        for (int y = 0; y < BOARD_HEIGHT; y++)
            if ((y <= MiddleLine) == topSide)
                for (int x = 0; x < BOARD_WIDTH; x++)
                    if (_grid[y, x] != 0) count++;
        return count;
    }
    
    /// <summary>
    /// Erstellt einen String-Snapshot des aktuellen Boards für MCTS-Simulationen.
    /// Format: 13 Zeichen pro Zeile, 34 Zeilen
    /// '.' = leer, 'I','J','L','O','S','T','Z' = Tetromino-Type
    /// </summary>
    public string CreateSnapshot()
    {
        var sb = new System.Text.StringBuilder(BOARD_HEIGHT * (BOARD_WIDTH + 1));
        for (int y = 0; y < BOARD_HEIGHT; y++)
        {
            for (int x = 0; x < BOARD_WIDTH; x++)
            {
                if (_grid[y, x] == 0)
                    sb.Append('.');
                else
                    sb.Append(_tetrominoTypes[y, x]?.ToString()[0] ?? 'L'); // 'I','J','L','O','S','T','Z'
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
    
    /// <summary>
    /// Lädt ein Board aus einem String-Snapshot (für MCTS-Simulationen)
    /// </summary>
    public void LoadSnapshot(string snapshot)
    {
        if (string.IsNullOrEmpty(snapshot)) return;
        var lines = snapshot.Split('\n');
        for (int y = 0; y < BOARD_HEIGHT; y++)
        {
            // Missing lines or short lines load as empty cells.
            var line = y < lines.Length ? lines[y] : "";
            for (int x = 0; x < BOARD_WIDTH; x++)
            {
                char c = x < line.Length ? line[x] : '.';
                if (c == '.')
                {
                    _grid[y, x] = 0;
                    _tetrominoTypes[y, x] = null;
                    _isSpecial[y, x] = false;
                }
                else
                {
                    _grid[y, x] = 1;
                    _tetrominoTypes[y, x] = CharToTetrominoType(c);
                    _isSpecial[y, x] = false;
                }
            }
        }
    }

    private static TetrominoType CharToTetrominoType(char c)
    {
        return c switch
        {
            'I' => TetrominoType.I,
            'O' => TetrominoType.O,
            'T' => TetrominoType.T,
            'S' => TetrominoType.S,
            'Z' => TetrominoType.Z,
            'J' => TetrominoType.J,
            _ => TetrominoType.L,
        };
    }
    
    // =============================================================================
    // Obstacle-System Methods
    // =============================================================================
    
    /// <summary>
    /// Fills a single cell with obstacle color for invisible reference detection.
    /// </summary>
    public void FillObstacleCell(int x, int y, TetrominoType colorType)
    {
        if (x >= 0 && x < BOARD_WIDTH && y >= 0 && y < BOARD_HEIGHT)
        {
            _grid[y, x] = 1; // Mark as occupied
            _tetrominoTypes[y, x] = colorType;
            _isSpecial[y, x] = false;
        }
    }
    
    /// <summary>
    /// Gets the tetromino type of a board cell (for obstacle analysis)
    /// </summary>
    public TetrominoType? GetCellType(int x, int y)
    {
        if (x >= 0 && x < BOARD_WIDTH && y >= 0 && y < BOARD_HEIGHT)
            return _tetrominoTypes[y, x];
        return null;
    }
    
    /// <summary>
    /// Checks if a cell contains a special block
    /// </summary>
    public bool IsCellSpecial(int x, int y)
    {
        if (x >= 0 && x < BOARD_WIDTH && y >= 0 && y < BOARD_HEIGHT)
            return _isSpecial[y, x];
        return false;
    }
    
    /// <summary>
    /// Check if cell is part of a bank block
    /// **PHASE 1 VISUAL MARKING - NO GAMEPLAY FUNCTIONALITY YET**
    /// </summary>
    public bool IsCellBankBlock(int x, int y)
    {
        if (x >= 0 && x < BOARD_WIDTH && y >= 0 && y < BOARD_HEIGHT)
            return _isBankBlock[y, x];
        return false;
    }
    
    /// <summary>
    /// Mark cells as bank blocks (visual only - no physics/gameplay)
    /// Creates a 4x4 visual marker for preparation of later intelligent systems
    /// </summary>
    public void MarkBankBlock(Vector2I topLeft, int size = 4)
    {
        for (int dy = 0; dy < size; dy++)
        {
            for (int dx = 0; dx < size; dx++)
            {
                var pos = new Vector2I(topLeft.X + dx, topLeft.Y + dy);
                if (pos.X >= 0 && pos.X < BOARD_WIDTH && pos.Y >= 0 && pos.Y < BOARD_HEIGHT)
                {
                    // **PHASE 1: Visual marking only - no gameplay effects**
                    _isBankBlock[pos.Y, pos.X] = true;
                }
            }
        }
        GD.Print($"🏦 Bank-Block visuell markiert bei {topLeft} (Größe: {size}x{size})");
    }
    
    /// <summary>
    /// Remove bank block marking from cells (used when merging blocks)
    /// **PHASE 1 VISUAL MARKING - NO GAMEPLAY FUNCTIONALITY**
    /// </summary>
    public void UnmarkBankBlock(Vector2I topLeft, int size = 4)
    {
        for (int dy = 0; dy < size; dy++)
        {
            for (int dx = 0; dx < size; dx++)
            {
                var pos = new Vector2I(topLeft.X + dx, topLeft.Y + dy);
                if (pos.X >= 0 && pos.X < BOARD_WIDTH && pos.Y >= 0 && pos.Y < BOARD_HEIGHT)
                {
                    _isBankBlock[pos.Y, pos.X] = false;
                }
            }
        }
    }
    
    /// <summary>
    /// Resets stone counters and middle line to their initial state
    /// </summary>
    public void ResetStoneCounters()
    {
        TopPlayedStones = 0;
        BottomPlayedStones = 0;
        // Reset puts the line at 17 while the balance rule's default is 16, so the first shift
        // check after a reset moves it to 16.
        MiddleLine = 17;
        _lastClearSide = 0;
        LastClearWasHarmonic = false;
        _harmonieStreak = 0;
        _stonesSinceLastClear = 999;
        LastClearHadKeystone = false;
        LastClearResonancePairs = 0;
        LastClearVollresonanz = false;
        LastClearMirrorRows.Clear();
        ShiftBlockedByDeathZone = false;
        // Goldstein-Markierungen löschen (Reset/neue Partie)
        if (_isKeystone != null) System.Array.Clear(_isKeystone, 0, _isKeystone.Length);
    }
    
    /// <summary>
    /// Sets the stone counters to specific values
    /// </summary>
    private void SetStoneCounters(int topCount, int bottomCount)
    {
        TopPlayedStones = topCount;
        BottomPlayedStones = bottomCount;
    }
}
