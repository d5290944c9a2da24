/*
 * Turns a layout type into obstacle cells on a 13-column board. GetColumnDepths yields one depth
 * per column, and Apply fills that many cells on both sides of the board's middle line, mirrored.
 * ApplyProfile does the same with separate top and bottom depths. Cell shapes cycle through the
 * seven tetromino types by column and depth. Names and music keys fall back to the classic layout.
 */
using Godot;
using System;

/// <summary>
/// Level-Layouts — Anzeigenamen, Musik-Tracks und Hindernis-Muster der
/// wählbaren Feld-Layouts (Festung / Tunnel / Pyramide / Zufall).
/// </summary>
public static class LevelLayouts
{
    public static string GetDisplayName(LevelLayoutType type) => type switch
    {
        LevelLayoutType.Fortress => "Festung",
        LevelLayoutType.Tunnel   => "Tunnel",
        LevelLayoutType.Pyramid  => "Pyramide",
        LevelLayoutType.Random   => "Zufall",
        _                        => "Klassisch"
    };

    /// <summary>
    /// Musik-Track des Layouts.
    /// </summary>
    public static string GetMusicTrack(LevelLayoutType type) => type switch
    {
        LevelLayoutType.Fortress => "layout_fortress",
        LevelLayoutType.Tunnel   => "layout_tunnel",
        LevelLayoutType.Pyramid  => "layout_pyramid",
        LevelLayoutType.Random   => "layout_random",
        _                        => "layout_classic"
    };

    /// <summary>
    /// Innentiefe (Zeilen vom Rand) pro Spalte 0..12. Klassisches Feld = leer.
    /// </summary>
    public static int[] GetColumnDepths(LevelLayoutType type, Random rng = null)
    {
        switch (type)
        {
            case LevelLayoutType.Fortress:
                // Depth 3 everywhere except open gaps at columns 3 and 9.
                return new[] { 3,3,3,0, 3,3,3,3,3,0, 3,3,3 };
            case LevelLayoutType.Tunnel:
                // Deep at the edges, falling to 0 across columns 5 to 7.
                return new[] { 4,4,3,2,1,0,0,0,1,2,3,4,4 };
            case LevelLayoutType.Pyramid:
                // Peaks at depth 5 in column 6.
                return new[] { 0,0,1,2,3,4,5,4,3,2,1,0,0 };
            case LevelLayoutType.Random:
                var d = new int[13];
                for (int i = 0; i < d.Length; i++)
                    d[i] = rng != null ? rng.Next(0, 4) : (int)GD.RandRange(0, 3);
                return d;
            default:
                return new int[13];
        }
    }

    /// <summary>
    /// Setzt ein deterministisches Profil (pro Spalte feste Innentiefe oben/unten) — ohne Zufall.
    /// </summary>
    public static void ApplyProfile(GameBoard board, int[] topDepths, int[] bottomDepths)
    {
        var shapes = new[]
        {
            TetrominoType.I, TetrominoType.J, TetrominoType.L,
            TetrominoType.O, TetrominoType.S, TetrominoType.T, TetrominoType.Z
        };
        // Both arrays are read for all 13 columns, so each needs at least 13 entries.
        for (int col = 0; col < 13; col++)
        {
            for (int d = 0; d < topDepths[col]; d++)
                board.FillObstacleCell(col, board.MiddleLine - d, shapes[(col + d) % shapes.Length]);
            // The +3 offset shifts the bottom shape cycle. For example, at column 5 and depth 0
            // the top cell gets T ((5+0)%7=5) and the bottom cell gets J ((5+3)%7=1).
            for (int d = 0; d < bottomDepths[col]; d++)
                board.FillObstacleCell(col, board.MiddleLine + 1 + d, shapes[(col + d + 3) % shapes.Length]);
        }
    }

    /// <summary>
    /// Setzt Festung/Tunnel/Pyramide/Zufall um — <see cref="LevelLayoutType.Classic"/>
    /// aktiviert nichts.
    /// </summary>
    public static void Apply(GameBoard board, LevelLayoutType type, System.Random rng = null)
    {
        // Classic places nothing and logs nothing.
        if (type == LevelLayoutType.Classic) return;

        int[] depths = GetColumnDepths(type, rng);
        var shapes = new[]
        {
            TetrominoType.I, TetrominoType.J, TetrominoType.L,
            TetrominoType.O, TetrominoType.S, TetrominoType.T, TetrominoType.Z
        };
        // Stops at whichever is shorter, 13 or the depth array.
        for (int col = 0; col < 13 && col < depths.Length; col++)
        {
            // Innentiefe beidseits der Mittellinie mit Hindernissen füllen
            for (int d = 0; d < depths[col]; d++)
            {
                var shape = shapes[(col + d) % shapes.Length];
                board.FillObstacleCell(col, board.MiddleLine - d, shape);
                // Depth 3 fills rows MiddleLine-2 through MiddleLine+3, and each mirrored pair
                // shares one shape.
                board.FillObstacleCell(col, board.MiddleLine + 1 + d, shape);
            }
        }
        GD.Print($"LevelLayout '{LevelLayouts.GetDisplayName(type)}' angewandt");
    }
}
