using Godot;

/// <summary>
/// Ein fallender Stein: Typ, Lage (Ursprung der 4×4-Form in Brett-Zellen) und Drehung 0..3.
/// Position darf ohne <see cref="UpdateShape"/> gesetzt werden; eine neue Rotation wird erst
/// mit UpdateShape in die Form übernommen.
/// </summary>
public partial class Tetromino : RefCounted
{
    public TetrominoType Type { get; private set; }
    public Vector2I Position { get; set; }
    public int Rotation { get; set; }
    /// <summary>Gold-Stein (Sonderform): zählt beim Abräumen doppelt.</summary>
    public bool IsSpecial { get; set; }
    /// <summary>[Zeile, Spalte], ungleich 0 = belegt; passt immer in 4×4.</summary>
    public int[,] Shape { get; private set; } = new int[4, 4];

    // Grundformen in Rotation 0 als (Spalte, Zeile), dazu die Kantenlänge des Drehquadrats
    private static readonly (Vector2I[] cells, int box)[] BaseShapes =
    {
        (new[] { new Vector2I(0, 1), new Vector2I(1, 1), new Vector2I(2, 1), new Vector2I(3, 1) }, 4), // I
        (new[] { new Vector2I(1, 0), new Vector2I(2, 0), new Vector2I(1, 1), new Vector2I(2, 1) }, 0), // O (dreht nicht)
        (new[] { new Vector2I(1, 0), new Vector2I(0, 1), new Vector2I(1, 1), new Vector2I(2, 1) }, 3), // T
        (new[] { new Vector2I(1, 0), new Vector2I(2, 0), new Vector2I(0, 1), new Vector2I(1, 1) }, 3), // S
        (new[] { new Vector2I(0, 0), new Vector2I(1, 0), new Vector2I(1, 1), new Vector2I(2, 1) }, 3), // Z
        (new[] { new Vector2I(0, 0), new Vector2I(0, 1), new Vector2I(1, 1), new Vector2I(2, 1) }, 3), // J
        (new[] { new Vector2I(2, 0), new Vector2I(0, 1), new Vector2I(1, 1), new Vector2I(2, 1) }, 3), // L
    };

    public Tetromino() : this(TetrominoType.I) { }

    public Tetromino(TetrominoType type, bool isSpecial = false)
    {
        Type = type;
        IsSpecial = isSpecial;
        UpdateShape();
    }

    /// <summary>Berechnet die Form aus Typ und Rotation neu.</summary>
    public void UpdateShape()
    {
        var (cells, box) = BaseShapes[(int)Type];
        int rot = ((Rotation % 4) + 4) % 4;
        var shape = new int[4, 4];
        foreach (var c in cells)
        {
            int x = c.X, y = c.Y;
            // Im Uhrzeigersinn im Drehquadrat: (x, y) → (box-1-y, x); das O bleibt stehen
            for (int i = 0; i < rot && box > 0; i++)
            {
                int nx = box - 1 - y;
                y = x;
                x = nx;
            }
            shape[y, x] = 1;
        }
        Shape = shape;
    }

    /// <summary>Absolute Brett-Zellen des Steins (auch außerhalb 0..33 in den Spawn-Zonen).</summary>
    public Vector2I[] GetOccupiedCells()
    {
        var result = new Vector2I[4];
        int n = 0;
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                if (Shape[row, col] != 0 && n < result.Length)
                    result[n++] = new Vector2I(Position.X + col, Position.Y + row);
        if (n < result.Length) System.Array.Resize(ref result, n);
        return result;
    }

    /// <summary>Tiefe Kopie samt Lage und Rotation.</summary>
    public Tetromino Clone()
    {
        var copy = new Tetromino(Type, IsSpecial) { Position = Position, Rotation = Rotation };
        copy.Shape = (int[,])Shape.Clone();
        return copy;
    }
}
