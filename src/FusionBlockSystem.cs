using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class FusionBlockSystem : EnhancementSystem
{
	public override string SystemName => "Fusion Blocks System";

	/// <summary>
	/// Keyed by the top-left cell of each 2x2 block. Blocks may overlap, since only an identical
	/// top-left is rejected.
	/// </summary>
	private readonly Dictionary<Vector2I, FusionBlock> _fusionBlocks = new();
	/// <summary>
	/// Maps a board cell to the piece type that filled it; each placement replaces the list with a
	/// single entry.
	/// </summary>
	private readonly Dictionary<Vector2I, List<TetrominoType>> _tetrominoTracker = new();
	private const int FUSION_SIZE = 2; // 2x2 fusion blocks

	public enum FusionType
	{
		Crystal, // Same type tetrominoes
		Alloy,   // Different type tetrominoes  
		Compound // Mixed formation
	}

	public class FusionBlock
	{
		public Vector2I TopLeft { get; set; }
		public FusionType Type { get; set; }
		public int FusionPower { get; set; }
		public List<TetrominoType> ComponentTypes { get; set; } = new();
		public float CreationTime { get; set; }
		internal double CreationUnixTime { get; }
		public bool IsCharged { get; set; }

		public FusionBlock(Vector2I topLeft, FusionType type, List<TetrominoType> components)
		{
			TopLeft = topLeft;
			Type = type;
			ComponentTypes = components;
			CreationUnixTime = Godot.Time.GetUnixTimeFromSystem();
			CreationTime = (float)CreationUnixTime;
			FusionPower = CalculateBasePower();
		}

		private int CalculateBasePower()
		{
			return Type switch
			{
				FusionType.Crystal => 500,
				FusionType.Alloy => 400,
				FusionType.Compound => 200,
				_ => 100
			};
		}

		public bool ContainsPosition(Vector2I pos)
		{
			return pos.X >= TopLeft.X && pos.X < TopLeft.X + FUSION_SIZE &&
				   pos.Y >= TopLeft.Y && pos.Y < TopLeft.Y + FUSION_SIZE;
		}
		/// <summary>
		/// This multiplier is applied to FusionPower in CalculateFusionBonus, so Alloy's 400 x 6 =
		/// 2400 beats Crystal's 500 x 4 = 2000.
		/// </summary>
		public int GetScoreMultiplier()
		{
			return Type switch
			{
				FusionType.Crystal => 4,  // Same types = high multiplier
				FusionType.Alloy => 6,    // Different types = highest multiplier
				FusionType.Compound => 2,  // Mixed = moderate multiplier
				_ => 1
			};
		}
		public Color GetFusionColor()
		{
			return DuoBlockColors.GetFusionColor(this.Type);
		}
	}

	public override void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
	{
		GD.Print($"🔥 FusionBlockSystem.OnTetrominoPlaced called! IsEnabled: {IsEnabled}");

		if (!IsEnabled)
		{
			GD.Print("🔥 FusionBlockSystem is DISABLED - skipping");
			return;
		}

		GD.Print($"🔥 Processing tetromino {tetromino.Type} at position {position}");

		// Track each cell of this tetromino
		UpdateTetrominoTracking(board, tetromino, position);

		// Check if this placement creates any 2x2 fusion blocks
		CheckForFusionFormations(board, position);

		GD.Print($"🔥 Finished processing {tetromino.Type} - Current fusion blocks: {_fusionBlocks.Count}");
	}

	private void UpdateTetrominoTracking(GameBoard board, Tetromino tetromino, Vector2I position)
	{
		foreach (var cell in tetromino.GetOccupiedCells())
		{
			// Cells outside a 13-wide, 34-tall area are not tracked; the same bounds are used in
			// CheckFusionFormationAt and when clearing rows.
			if (cell.Y >= 0 && cell.Y < 34 && cell.X >= 0 && cell.X < 13)
			{
				// Initialize tracking for this position if not exists
				if (!_tetrominoTracker.ContainsKey(cell))
				{
					_tetrominoTracker[cell] = new List<TetrominoType>();
				}

				// Add the tetromino type to this cell
				_tetrominoTracker[cell] = new List<TetrominoType> { tetromino.Type };
			}
		}
	}

	private void CheckForFusionFormations(GameBoard board, Vector2I centerPos)
	{
		// Check for 2x2 formations around the placed position
		for (int dy = -FUSION_SIZE; dy <= FUSION_SIZE; dy++)
		{
			for (int dx = -FUSION_SIZE; dx <= FUSION_SIZE; dx++)
			{
				var checkPos = new Vector2I(centerPos.X + dx, centerPos.Y + dy);
				CheckFusionFormationAt(board, checkPos);
			}
		}
	}

	private void CheckFusionFormationAt(GameBoard board, Vector2I topLeft)
	{
		// Don't check if already a fusion block
		if (_fusionBlocks.ContainsKey(topLeft))
			return;

		// Get the 4 positions for a 2x2 block
		var positions = new List<Vector2I>
		{
			topLeft,                                    // Top-left
			new Vector2I(topLeft.X + 1, topLeft.Y),    // Top-right  
			new Vector2I(topLeft.X, topLeft.Y + 1),    // Bottom-left
			new Vector2I(topLeft.X + 1, topLeft.Y + 1) // Bottom-right
		};

		// Collect tetromino components in this formation
		var componentTypes = new List<TetrominoType>();
		int filledCells = 0;

		// Any out-of-bounds or empty cell, or a cell whose type cannot be found, aborts the check,
		// so a block is only made when all four cells resolve to a type.
		foreach (var pos in positions)
		{
			// Make sure position is valid
			if (pos.X < 0 || pos.X >= 13 || pos.Y < 0 || pos.Y >= 34)
				return; // Out of bounds, not a valid fusion

			// Check if cell is filled
			if (board.GetCellValue(pos.X, pos.Y) == 0)
				return; // Cell is empty, not a valid fusion

			filledCells++;

			// Get tetromino type at this position
			if (_tetrominoTracker.TryGetValue(pos, out var typesAtPos) && typesAtPos.Count > 0)
			{
				componentTypes.Add(typesAtPos[0]); // Take the first (should be only one)
			}
			else
			{
				// Try to get from board as fallback
				var cellType = board.GetCellType(pos.X, pos.Y);
				if (cellType.HasValue)
				{
					componentTypes.Add(cellType.Value);
				}
				else
				{
					return; // Can't determine tetromino type
				}
			}
		}

		// Must have exactly 4 filled cells for a perfect 2x2
		if (filledCells == 4)
		{
			GD.Print($"🔥 Found completely filled 2x2 area at {topLeft} with types: {string.Join(", ", componentTypes)}");
		}

		// Create fusion block based on component types
		CreateFusionIfValid(topLeft, componentTypes);
	}

	private void CreateFusionIfValid(Vector2I topLeft, List<TetrominoType> types)
	{
		// Four types are needed to classify the square; anything less leaves it unfused.
		if (types.Count != 4)
		{
			GD.Print($"🔥 Wrong type count: {types.Count} (expected {FUSION_SIZE * FUSION_SIZE})");
			return;
		}

		// Group types to analyze pattern
		var typeGroups = types.GroupBy(t => t).ToList();
		var uniqueTypes = typeGroups.Select(g => g.Key).ToList();

		GD.Print($"🔥 Analyzing fusion at {topLeft}:");
		GD.Print($"   Unique types: {uniqueTypes.Count} ({string.Join(", ", uniqueTypes)})");

		foreach (var group in typeGroups)
		{
			GD.Print($"   {group.Key}: {group.Count()} blocks");
		}

		FusionType fusionType;
		List<TetrominoType> components;

		// Type rules: 1 distinct type gives Crystal, 4 gives Alloy, 2 gives Compound only as 2+2
		// (3+1 is rejected), 3 gives Compound as 2+1+1.
		if (uniqueTypes.Count == 1)
		{
			// All same type = Crystal Fusion (4x same type)
			fusionType = FusionType.Crystal;
			components = new List<TetrominoType> { uniqueTypes[0] };
			GD.Print($"🔥 → CRYSTAL FUSION: 4x {uniqueTypes[0]}");
		}
		else if (uniqueTypes.Count == 4)
		{
			// All different types = Alloy Fusion
			fusionType = FusionType.Alloy;
			components = uniqueTypes;
			GD.Print($"🔥 → ALLOY FUSION: 4 different types!");
		}
		else if (uniqueTypes.Count == 2)
		{
			// Two types - need exactly 2+2 pattern
			if (typeGroups.All(g => g.Count() == 2))
			{
				// Compound Fusion (2x type1 + 2x type2)
				fusionType = FusionType.Compound;
				components = uniqueTypes;
				GD.Print($"🔥 → COMPOUND FUSION: 2x {uniqueTypes[0]} + 2x {uniqueTypes[1]}");
			}
			else
			{
				GD.Print($"🔥 → Invalid 2-type pattern (not 2+2)");
				return;
			}
		}
		else if (uniqueTypes.Count == 3)
		{
			// Three types - Compound Fusion (2+1+1 pattern)
			var dominantGroup = typeGroups.OrderByDescending(g => g.Count()).First();
			if (dominantGroup.Count() == 2)
			{
				fusionType = FusionType.Compound;
				// Takes the first two distinct types in grouping order, so these need not include
				// the paired type.
				components = uniqueTypes.Take(2).ToList(); // Take 2 components for the formula
				GD.Print($"🔥 → COMPOUND FUSION: {dominantGroup.Count()}x {dominantGroup.Key} + others");
			}
			else
			{
				GD.Print($"🔥 → Invalid 3-type pattern");
				return;
			}
		}
		else
		{
			GD.Print($"🔥 No valid fusion pattern found!");
			return; // No valid fusion pattern
		}

		// Create the fusion block
		var fusionBlock = new FusionBlock(topLeft, fusionType, components);
		_fusionBlocks[topLeft] = fusionBlock;

		GD.Print($"");
		GD.Print($"🔥🔥🔥 FUSION CREATED! 🔥🔥🔥");
		GD.Print($"   Type: {fusionType}");
		GD.Print($"   Position: {topLeft}");
		GD.Print($"   Components: {string.Join(", ", components)}");
		GD.Print($"   Base Power: {fusionBlock.FusionPower}");
		GD.Print($"   Score Multiplier: {fusionBlock.GetScoreMultiplier()}x");
		GD.Print($"🔥🔥🔥🔥🔥🔥🔥🔥🔥🔥🔥🔥🔥🔥🔥");
		GD.Print($"");

		ChargeFusionBlock(fusionBlock);
	}

	private void ChargeFusionBlock(FusionBlock fusion)
	{
		fusion.IsCharged = true;
		GD.Print($"{fusion.Type} fusion block is now charging...");
	}

	// This is where fusion blocks boost line clear scores
	public override int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
	{
		// Returns the base score plus all fusion and chain bonuses; with no fused block on a
		// cleared row it returns baseScore unchanged.
		int totalBonus = 0;
		var fusionBlocksToRemove = new List<Vector2I>();
		var chainReactions = new List<FusionBlock>();

		foreach (var kvp in _fusionBlocks)
		{
			var topLeft = kvp.Key;
			var fusion = kvp.Value;

			// Check if this fusion block is in a cleared line
			bool isInClearedLine = false;
			foreach (int line in clearedLines)
			{
				// Only rows are tested; a block counts as cleared when any cleared row equals
				// TopLeft.Y or TopLeft.Y + 1, whatever its column.
				if (line >= fusion.TopLeft.Y && line < fusion.TopLeft.Y + FUSION_SIZE)
				{
					isInClearedLine = true;
					break;
				}
			}

			if (isInClearedLine)
			{
				// Calculate bonus based on fusion type and power
				int bonus = CalculateFusionBonus(fusion, baseScore);
				totalBonus += bonus;
				fusionBlocksToRemove.Add(topLeft);

				GD.Print($"{fusion.Type} FUSION CLEARED! Base power: {fusion.FusionPower}, Bonus: {bonus} points!");

				// Check for chain reaction potential
				if (ShouldTriggerChainReaction(fusion))
				{
					chainReactions.Add(fusion);
				}
			}
		}

		// Handle chain reactions
		foreach (var fusion in chainReactions)
		{
			// Chain bonuses are computed before any cleared block is removed, so a nearby block
			// cleared in this same pass can still add half its power here as well as its own full
			// bonus.
			int chainBonus = TriggerChainReaction(board, fusion);
			totalBonus += chainBonus;
		}

		// Remove cleared fusion blocks
		foreach (var pos in fusionBlocksToRemove)
		{
			// Removal happens after the loop because the dictionary cannot be changed while it is
			// enumerated.
			_fusionBlocks.Remove(pos);
			RemoveTrackingDataInArea(pos);
		}

		// Clean up tracking data for cleared lines
		foreach (int line in clearedLines)
		{
			// Tracker entries on cleared rows are dropped; the cells left in the tracker move with
			// their rows below.
			for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
			{
				var pos = new Vector2I(x, line);
				_tetrominoTracker.Remove(pos);
			}
		}

		// The board has already closed up toward the middle line (RowAfterClear);
		// the remaining tracked cells and fusion blocks move with their rows.
		int ShiftedRow(int y) => RowAfterClear(y, clearedLines, board.MiddleLine);
		var keptCells = _tetrominoTracker.ToList();
		_tetrominoTracker.Clear();
		foreach (var cell in keptCells)
		{
			_tetrominoTracker[new Vector2I(cell.Key.X, ShiftedRow(cell.Key.Y))] = cell.Value;
		}
		var keptFusions = _fusionBlocks.Values.ToList();
		_fusionBlocks.Clear();
		foreach (var fusion in keptFusions)
		{
			fusion.TopLeft = new Vector2I(fusion.TopLeft.X, ShiftedRow(fusion.TopLeft.Y));
			_fusionBlocks[fusion.TopLeft] = fusion;
		}

		return baseScore + totalBonus;
	}

	private int CalculateFusionBonus(FusionBlock fusion, int baseScore)
	{
		int bonus = fusion.FusionPower;

		// Apply multipliers based on fusion type
		bonus *= fusion.GetScoreMultiplier();

		// Age bonus - longer charging = more power
		if (fusion.IsCharged)
		{
			// The difference is taken in double Unix seconds before narrowing, so it stays precise.
			// Example: a Crystal block (500 x 4 = 2000) cleared 5 s after forming earns 2000 x 1.5
			// = 3000.
			float chargeTime = (float)(Godot.Time.GetUnixTimeFromSystem() - fusion.CreationUnixTime);
			float chargeMultiplier = 1.0f + (chargeTime * 0.1f); // +10% per second charged
			bonus = (int)(bonus * chargeMultiplier);
		}

		return bonus;
	}

	private bool ShouldTriggerChainReaction(FusionBlock fusion)
	{
		// Crystal always triggers, alloy and compound by chance
		return fusion.Type == FusionType.Crystal ||
			   (fusion.Type == FusionType.Alloy && GD.Randf() < 0.7f) ||
			   (fusion.Type == FusionType.Compound && GD.Randf() < 0.3f);
	}

	private int TriggerChainReaction(GameBoard board, FusionBlock fusion)
	{
		int chainBonus = 0;

		// Chain reaction spreads to nearby fusion blocks
		GD.Print($"CHAIN REACTION triggered by {fusion.Type} fusion!");

		// Find nearby fusion blocks and boost them
		var nearbyFusions = new List<FusionBlock>();
		foreach (var otherFusion in _fusionBlocks.Values)
		{
			if (otherFusion == fusion) continue;

			// Distance is Euclidean between top-left corners. Example: (0,0) to (6,6) is about
			// 8.49, so that block is out of range.
			float distance = fusion.TopLeft.DistanceTo(otherFusion.TopLeft);
			if (distance <= 8.0f) // Within 8 cells
			{
				nearbyFusions.Add(otherFusion);
			}
		}

		// Boost nearby fusions
		foreach (var nearbyFusion in nearbyFusions)
		{
			// Integer division rounds down, so a 500-power block adds 250.
			int boost = nearbyFusion.FusionPower / 2;
			chainBonus += boost;
			GD.Print($"Chain reaction hit {nearbyFusion.Type} fusion for {boost} bonus points!");
		}

		return chainBonus;
	}

	private void RemoveTrackingDataInArea(Vector2I topLeft)
	{
		for (int dy = 0; dy < FUSION_SIZE; dy++)
		{
			for (int dx = 0; dx < FUSION_SIZE; dx++)
			{
				var pos = new Vector2I(topLeft.X + dx, topLeft.Y + dy);
				_tetrominoTracker.Remove(pos);
			}
		}
	}

	public override void Update(double deltaTime)
	{
		foreach (var fusion in _fusionBlocks.Values)
		{
			if (fusion.IsCharged)
			{
				float age = (float)Godot.Time.GetUnixTimeFromSystem() - fusion.CreationTime;
			}
		}
	}

	/// <summary>
	/// Clears both maps so a new game starts with no fused blocks and no tracked piece types.
	/// </summary>
	public override void Reset()
	{
		_fusionBlocks.Clear();
		_tetrominoTracker.Clear();
		GD.Print("Fusion Block System reset");
	}

	// Utility method to get fusion info for debugging
	public IReadOnlyDictionary<Vector2I, FusionBlock> GetFusionBlocks() => _fusionBlocks;

	// Method to get fusion at specific position
	public FusionBlock GetFusionAt(Vector2I pos)
	{
		// Returns the first block covering the cell in dictionary order, or null if none does.
		// With overlapping blocks, only one is returned.
		foreach (var fusion in _fusionBlocks.Values)
		{
			if (fusion.ContainsPosition(pos))
				return fusion;
		}
		return null;
	}
}
