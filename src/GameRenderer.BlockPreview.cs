/*
 * Holds part of the renderer's state: a colour for each tetromino type, a few fields for live
 * score and feedback effects, and a nested control that previews the next piece. The preview box
 * keeps a shape grid and a colour. Callers set or clear them through its two public methods, which
 * then queue a redraw. Its draw pass crops the shape to its filled cells and centres that block in
 * the control.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Renders the DuoBlock game visual elements
/// </summary>
public partial class GameRenderer : Control
{
    private int _lastSeenMiddleLine = -1;
    
    // Tetromino colours (I/O/T/S/Z/J/L)
    private readonly Dictionary<TetrominoType, Color> _tetrominoColors = new Dictionary<TetrominoType, Color>
    {
        { TetrominoType.I, DuoBlockColors.IBlock },
        { TetrominoType.O, DuoBlockColors.OBlock },
        { TetrominoType.T, DuoBlockColors.TBlock },
        { TetrominoType.S, DuoBlockColors.SBlock },
        { TetrominoType.Z, DuoBlockColors.ZBlock },
        { TetrominoType.J, DuoBlockColors.JBlock },
        { TetrominoType.L, DuoBlockColors.LBlock }
    };
    private double _liveBeaconAccum = 2.0;
    private Color _liveScoreColor = new Color(1f, 0.84f, 0.42f);
    private int _balanceStyleState = -1;

    // Feedback effects state
    private readonly List<int> _resonanceFlashRows = new List<int>();

    // Juice particles
    private readonly List<JuiceParticle> _juice = new List<JuiceParticle>();

    // Flashing rows
    private readonly List<float[]> _flashRows = new List<float[]>();
    private string _liveResultText = "";
    
    private static readonly Godot.Input.CursorShape[] HiddenShapes = new[] {
        Godot.Input.CursorShape.Arrow, Godot.Input.CursorShape.Ibeam, Godot.Input.CursorShape.PointingHand
    };

    /// <summary>
    /// Small tile showing the next piece, drawn directly on the canvas.
    /// </summary>
    private sealed partial class NextPiecePreviewBox : Control
    {
        /// <summary>
        /// Non-zero entries mark filled cells; null means nothing is drawn.
        /// </summary>
        private int[,] _shape;
        private Color _color = Colors.White;

        public void SetPiece(int[,] shape, Color color)
        {
            _shape = shape;
            _color = color;
            QueueRedraw();
        }

        public void ClearPiece()
        {
            _shape = null;
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (_shape == null)
                return;
            // Finds the bounding box of the filled cells; 99 and -1 are start values that the
            // first filled cell replaces.
            int minY = 99, maxY = -1, minX = 99, maxX = -1;
            for (int y = 0; y < _shape.GetLength(0); y++)
                for (int x = 0; x < _shape.GetLength(1); x++)
                {
                    if (_shape[y, x] == 0) continue;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                }
            // An all-zero grid leaves maxY at -1, so nothing is drawn.
            if (maxY < 0) return;
            int pw = maxX - minX + 1, ph = maxY - minY + 1;
            // Sizes cells so a 4x4 grid fits inside a 4px margin on each side, e.g. a 72x72 box
            // gives floor(64/4) = 16.
            float cell = Mathf.Floor(Mathf.Min((Size.X - 8) / 4f, (Size.Y - 8) / 4f));
            float originX = (Size.X - (pw * cell + (pw - 1) * 1f)) / 2f;
            float originY = (Size.Y - (ph * cell + (ph - 1) * 1f)) / 2f;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    if (_shape[y, x] == 0) continue;
                    // Subtracting minX and minY drops empty leading rows and columns from the
                    // layout.
                    var r = new Rect2(originX + (x - minX) * (cell + 1f),
                                      originY + (y - minY) * (cell + 1f), cell, cell);
                    DrawRect(r, _color, true);
                    // A lighter top edge and darker bottom edge give each cell a bevel.
                    DrawLine(r.Position, r.Position + new Vector2(r.Size.X, 0), _color.Lightened(0.35f));
                    DrawLine(r.Position + new Vector2(0, r.Size.Y), r.Position + r.Size, _color.Darkened(0.3f));
                }
        }
    }
}
