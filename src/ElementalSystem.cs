using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

// Elements for the Elemental optional system
public partial class ElementalSystem : EnhancementSystem
{
    // Crystal size
    private const int CRYSTAL_SIZE = 4;   // 4x4 area
    
    // Track elemental blocks
    private readonly Dictionary<Vector2I, ElementalBlock> _elementalBlocks = new();
    
    // Crystal formations
    private readonly Dictionary<Vector2I, CrystalBlock> _crystalBlocks = new();
    
    // Element opposition pairs
    private readonly Dictionary<Element, Element> _oppositions = new()
    {
        { Element.Fire, Element.Ice },
        { Element.Ice, Element.Fire },
        { Element.Water, Element.Earth },
        { Element.Earth, Element.Water },
        { Element.Air, Element.Metal },
        { Element.Metal, Element.Air },
        { Element.Dark, Element.Light },
        { Element.Light, Element.Dark }
    };
    
    public override string SystemName => "Elementar-System";
    
    // Represents a block with elemental properties
    public class ElementalBlock
    {
        public Vector2I Position { get; set; }
        public Element Element { get; set; }
        public TetrominoType OriginalType { get; set; }
        public bool IsReacting { get; set; } = false;
        public float ReactionTime { get; set; } = 0;
        
        // Get color for the element
        public Color GetElementColor()
        {
            return Element switch
            {
                Element.Fire => new Color(0.9f, 0.2f, 0.1f, 1.0f),
                Element.Water => new Color(0.1f, 0.5f, 0.9f, 1.0f),
                Element.Earth => new Color(0.6f, 0.4f, 0.2f, 1.0f),
                Element.Air => new Color(0.9f, 0.9f, 0.3f, 1.0f),
                Element.Dark => new Color(0.3f, 0.1f, 0.5f, 1.0f),
                Element.Light => new Color(1.0f, 1.0f, 0.9f, 1.0f),
                Element.Ice => new Color(0.7f, 0.9f, 1.0f, 1.0f),
                Element.Metal => new Color(0.7f, 0.7f, 0.8f, 1.0f),
                _ => Colors.Gray
            };
        }
    }
    
    // Crystal formation requiring 4x4 blocks
    public class CrystalBlock
    {
        public Vector2I TopLeft { get; set; }
        public CrystalType Type { get; set; }
        public List<Element> Elements { get; set; } = new();
        public int StoredPower { get; set; } = 0;
        public float CreationTime { get; set; }
        
        public CrystalBlock(Vector2I topLeft, CrystalType type, List<Element> elements)
        {
            TopLeft = topLeft;
            Type = type;
            Elements = elements;
            // Wall-clock seconds stored as float lose sub-second precision at current Unix time
            // values.
            CreationTime = (float)Time.GetUnixTimeFromSystem();
        }
        
        // Check if a position is within this crystal
        public bool ContainsPosition(Vector2I pos)
        {
            // Rows and columns are half-open: with TopLeft (2,5), X runs 2..5 and Y runs 5..8.
            return pos.X >= TopLeft.X && pos.X < TopLeft.X + CRYSTAL_SIZE &&
                   pos.Y >= TopLeft.Y && pos.Y < TopLeft.Y + CRYSTAL_SIZE;
        }
        
        // Get score multiplier based on crystal type
        public int GetScoreMultiplier()
        {
            return Type switch
            {
                CrystalType.Pure => 5,    // All same element
                CrystalType.Multi => 3,
                CrystalType.Reaction => 4, // 2 opposing elements
                _ => 1
            };
        }
    }
    
    // Types of crystals
    public enum CrystalType
    {
        Pure,     // All blocks same element (16 blocks)
        Multi,
        Reaction  // 2 opposing elements create reaction
    }
    
    // Elements for the Elemental system
    public enum Element
    {
        // Base elements
        Fire,
        Water,
        Earth,
        Air,
        
        // Special elements
        Dark,
        Light,
        Ice,
        Metal
    }
    
    // Called when a tetromino is placed
    public override void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
    {
        // Assign elements to the tetromino
        Element element = AssignElement(tetromino);
        
        // Get occupied cells
        Vector2I[] cells = tetromino.GetOccupiedCells();
        
        // Add elemental blocks
        foreach (var cell in cells)
        {
            // The 13x34 board size is repeated here, in the crystal scan and in the line bonus
            // loop; all three must change together.
            if (cell.Y >= 0 && cell.Y < 34 && 
                cell.X >= 0 && cell.X < 13)
            {
                var block = new ElementalBlock
                {
                    Position = cell,
                    Element = element,
                    OriginalType = tetromino.Type
                };
                
                // A later piece on the same cell replaces the earlier record, including its
                // reaction state.
                _elementalBlocks[cell] = block;
            }
        }
        
        // Check for crystal formations
        CheckForCrystalFormations(board, position);
        
        // Check for elemental reactions
        CheckForElementalReactions(cells);
        
        GD.Print($"Placed {element} {tetromino.Type} at {position}");
    }
    
    // Assign elements to tetrominoes
    private Element AssignElement(Tetromino tetromino)
    {
        // Special tetrominoes get special elements
        if (tetromino.IsSpecial)
        {
            // Randomly choose one of the special elements
            int specialElem = GD.RandRange(0, 3);
            // Special pieces map 0..3 onto Dark, Light, Ice, Metal, so this relies on those four
            // staying last and in that order in the Element enum; the range in Godot's RandRange
            // for ints includes both ends.
            return (Element)(4 + specialElem); // Start from Dark (last 4 elements are special)
        }
        
        // Normal tetrominoes get one of the basic 4 elements
        int basicElem = GD.RandRange(0, 3);
        // Values 0..3 are Fire, Water, Earth, Air; reordering the enum changes which elements
        // normal pieces can receive.
        return (Element)basicElem;
    }
    
    // Check if placing a tetromino creates a crystal formation
    private void CheckForCrystalFormations(GameBoard board, Vector2I centerPos)
    {
        // Check all possible 4x4 areas within a certain range of the center
        int area = CRYSTAL_SIZE;
        
        // Candidate top-left corners range from -4 to +4 around the placement position, a 9x9 grid
        // of 81 checks, so crystals whose top-left lies further away are not found.
        for (int y = -area; y <= area; y++)
        {
            for (int x = -area; x <= area; x++)
            {
                Vector2I checkTopLeft = new Vector2I(centerPos.X + x, centerPos.Y + y);
                CheckCrystalFormationAt(board, checkTopLeft);
            }
        }
    }
    
    // Check for crystal formation at specific position
    private void CheckCrystalFormationAt(GameBoard board, Vector2I topLeft)
    {
        // Skip if this position already has a crystal
        if (_crystalBlocks.ContainsKey(topLeft)) return;
        
        // Check if the 4x4 area is filled with elemental blocks
        List<Element> elements = new List<Element>();
        
        for (int y = 0; y < CRYSTAL_SIZE; y++)
        {
            for (int x = 0; x < CRYSTAL_SIZE; x++)
            {
                Vector2I pos = new Vector2I(topLeft.X + x, topLeft.Y + y);
                
                // Check bounds
                if (pos.X < 0 || pos.X >= 13 || 
                    pos.Y < 0 || pos.Y >= 34)
                {
                    return;
                }
                
                // Check if position has a block
                if (board.GetCellValue(pos.X, pos.Y) == 0)
                {
                    // A zero board value counts as empty; the area must be fully occupied on the
                    // board and also tracked here.
                    return;
                }
                
                // Check if position has an elemental block
                if (_elementalBlocks.TryGetValue(pos, out var block))
                {
                    elements.Add(block.Element);
                }
                else
                {
                    return; // No elemental block here
                }
            }
        }
        
        // We have a 4x4 area filled with elemental blocks
        CreateCrystalIfValid(topLeft, elements);
    }
    
    // Create a crystal if the element arrangement is valid
    private void CreateCrystalIfValid(Vector2I topLeft, List<Element> elements)
    {
        // A fully scanned area always yields 16 entries, so this only guards against a list that
        // was cut short.
        if (elements.Count != 16) return;
        
        // Analyze element distribution
        var distinctElements = elements.Distinct().ToList();
        
        CrystalType type;
        
        if (distinctElements.Count == 1)
        {
            // All same element
            type = CrystalType.Pure;
        }
        else if (distinctElements.Count == Enum.GetValues(typeof(Element)).Length)
        {
            // Every element is present
            type = CrystalType.Multi;
        }
        else if (distinctElements.Count == 2 && 
                 AreElementsOpposites(distinctElements[0], distinctElements[1]))
        {
            // Two opposing elements
            type = CrystalType.Reaction;
        }
        else
        {
            return; // Invalid pattern
        }
        
        var crystal = new CrystalBlock(topLeft, type, distinctElements);
        _crystalBlocks[topLeft] = crystal;
        
        GD.Print($"Created {type} Crystal at {topLeft} with elements: {string.Join(", ", distinctElements)}");
    }
    
    // Check if elements are opposites in the reaction system
    private bool AreElementsOpposites(Element elem1, Element elem2)
    {
        // Each opposition is stored in both directions, so either lookup alone would give the same
        // result.
        return (_oppositions.TryGetValue(elem1, out var opposite) && opposite == elem2) ||
               (_oppositions.TryGetValue(elem2, out var opposite2) && opposite2 == elem1);
    }
    
    // Check for elemental reactions between adjacent blocks
    private void CheckForElementalReactions(Vector2I[] cells)
    {
        foreach (var cell in cells)
        {
            if (_elementalBlocks.TryGetValue(cell, out var block))
            {
                // Check adjacent blocks for opposite elements
                Vector2I[] neighbors = new Vector2I[]
                {
                    new Vector2I(cell.X - 1, cell.Y),
                    new Vector2I(cell.X + 1, cell.Y),
                    new Vector2I(cell.X, cell.Y - 1),
                    new Vector2I(cell.X, cell.Y + 1)
                };
                
                foreach (var neighbor in neighbors)
                {
                    // Both blocks are flagged, so a neighbour that was not part of this placement
                    // also starts reacting and earns the doubled clearing bonus.
                    if (_elementalBlocks.TryGetValue(neighbor, out var neighborBlock) &&
                        AreElementsOpposites(block.Element, neighborBlock.Element))
                    {
                        // Elemental reaction
                        block.IsReacting = true;
                        neighborBlock.IsReacting = true;
                        
                        GD.Print($"Elemental reaction: {block.Element} vs {neighborBlock.Element}!");
                    }
                }
            }
        }
    }
    
    // Apply bonus points for elemental lines
    public override int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
    {
        int bonusPoints = 0;
        
        // Check each cleared line for crystal formations
        List<Vector2I> crystalsToRemove = new List<Vector2I>();
        List<Vector2I> blocksToRemove = new List<Vector2I>();
        
        foreach (var crystal in _crystalBlocks)
        {
            Vector2I pos = crystal.Key;
            CrystalBlock data = crystal.Value;
            
            // Check if the crystal is on a cleared line
            bool isClearing = false;
            foreach (int row in clearedLines)
            {
                // A crystal counts as cleared when any one of its four rows is in the cleared
                // list, and it then pays once even if several of its rows clear together.
                if (row >= data.TopLeft.Y && row < (data.TopLeft.Y + CRYSTAL_SIZE))
                {
                    isClearing = true;
                    break;
                }
            }
            
            if (isClearing)
            {
                // Crystal is being cleared, award massive points
                int crystalBonus = baseScore * data.GetScoreMultiplier();
                bonusPoints += crystalBonus;
                
                // Removals are collected and applied after the loops because the dictionaries
                // cannot be changed while being enumerated.
                crystalsToRemove.Add(pos);
                
                GD.Print($"{data.Type} Crystal cleared! Bonus: {crystalBonus} points");
                
                // Special effects for crystal clearing
                if (data.Type == CrystalType.Reaction)
                {
                    TriggerReactionEffect(board, data);
                }
            }
        }
        
        // Check for elemental bonuses on cleared lines
        foreach (int lineY in clearedLines)
        {
            // The cleared rows are the board's rows from before it closed up; the remaining
            // blocks are moved with their rows further below.
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                Vector2I pos = new Vector2I(x, lineY);
                
                if (_elementalBlocks.TryGetValue(pos, out var block))
                {
                    // Add bonus based on element
                    int bonus = GetElementClearingBonus(block);
                    bonusPoints += bonus;
                    
                    // Remove the block from tracking
                    blocksToRemove.Add(pos);
                }
            }
        }
        
        // Remove cleared crystals
        foreach (var pos in crystalsToRemove)
        {
            _crystalBlocks.Remove(pos);
        }
        
        foreach (var pos in blocksToRemove)
        {
            _elementalBlocks.Remove(pos);
        }
        
        // The board has already closed up toward the middle line (RowAfterClear);
        // the remaining blocks and crystals move with their rows.
        int ShiftedRow(int y) => RowAfterClear(y, clearedLines, board.MiddleLine);
        var keptBlocks = _elementalBlocks.Values.ToList();
        _elementalBlocks.Clear();
        foreach (var block in keptBlocks)
        {
            block.Position = new Vector2I(block.Position.X, ShiftedRow(block.Position.Y));
            _elementalBlocks[block.Position] = block;
        }
        var keptCrystals = _crystalBlocks.Values.ToList();
        _crystalBlocks.Clear();
        foreach (var crystal in keptCrystals)
        {
            crystal.TopLeft = new Vector2I(crystal.TopLeft.X, ShiftedRow(crystal.TopLeft.Y));
            _crystalBlocks[crystal.TopLeft] = crystal;
        }
        
        return baseScore + bonusPoints;
    }
    
    // Get bonus points for clearing a specific element
    private int GetElementClearingBonus(ElementalBlock block)
    {
        int baseBonus = 10;
        
        // Different elements have different bonus values
        int elementBonus = block.Element switch
        {
            Element.Fire => baseBonus * 2,  // High bonus
            Element.Water => baseBonus,     // Normal bonus
            Element.Earth => baseBonus / 2, // Low bonus
            Element.Air => baseBonus,       // Normal bonus
            Element.Dark => baseBonus * 3,  // Very high bonus
            Element.Light => baseBonus * 2, // High bonus
            Element.Ice => baseBonus,       // Normal bonus
            Element.Metal => baseBonus * 2, // High bonus
            _ => baseBonus
        };
        
        // Reacting blocks give extra bonus
        if (block.IsReacting)
        {
            // Reacting doubles the element bonus, so a reacting Dark block gives 60.
            elementBonus *= 2;
        }
        
        return elementBonus;
    }
    
    // Trigger special effects when a reaction crystal is cleared
    private void TriggerReactionEffect(GameBoard board, CrystalBlock crystal)
    {
        GD.Print($"Reaction Crystal triggered special effect with elements: {string.Join(", ", crystal.Elements)}");
    }
    
    // Update method for animations
    public override void Update(double deltaTime)
    {
        // Update any animations or timing-based effects
        
        foreach (var block in _elementalBlocks.Values)
        {
            if (block.IsReacting)
            {
                block.ReactionTime += (float)deltaTime;
                
                // End reaction after a certain time
                if (block.ReactionTime > 3.0f)
                {
                    block.IsReacting = false;
                    block.ReactionTime = 0;
                }
            }
        }
    }
    
    // Reset the system
    public override void Reset()
    {
        // Clearing both dictionaries drops all crystals and reaction states along with the blocks.
        _elementalBlocks.Clear();
        _crystalBlocks.Clear();
        
        GD.Print("Elemental System reset");
    }
    
    // Get elemental blocks for visualization
    public ElementalBlock GetElementalBlock(Vector2I pos)
    {
        // Returns null when no elemental block is tracked at the position.
        _elementalBlocks.TryGetValue(pos, out var block);
        return block;
    }
    
    // Get crystal blocks for visualization
    public IReadOnlyDictionary<Vector2I, CrystalBlock> GetCrystals()
    {
        // The live dictionary is returned through a read-only view, so callers see later changes
        // to it.
        return _crystalBlocks;
    }
}
