/*
 * Draws a looping animated grid in which three pieces fall one after another into the upper shaded
 * zone, and the dividing line between the two zones then slides up two rows, carrying the resting
 * pieces with it. _Process advances a shared clock _t, wraps it every LoopSeconds and requests a
 * redraw. _Draw derives every position, colour and caption from that clock alone, so nothing
 * carries over between frames. Restart puts the clock back to the start of the loop.
 */
using Godot;

public partial class MiddleLineDemo : Control
{
    // A small duo playfield — middle line rising as one side gets more stones.
    const float Cell = 11f;
    const int Cols = 13;
    const int Rows = 12;

    /// <summary>
    /// Cells are (column, row offset from the middle line); offset -1 rests in the row just above
    /// the line.
    /// </summary>
    static readonly (int c, int r)[] PieceO = { (3,-1), (4,-1), (3,-2), (4,-2) };
    static readonly (int c, int r)[] PieceT = { (7,-1), (8,-1), (9,-1), (8,-2) };
    static readonly (int c, int r)[] PieceL = { (10,-1), (11,-1), (12,-1), (10,-2) };

    const float LoopSeconds = 8.5f;
    double _t;

    public override void _Ready()
    {
        // The field gets 8-pixel margins on each side, plus extra height below it for the caption.
        CustomMinimumSize = new Vector2(Cols * Cell + 16, Rows * Cell + 38);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Restart() => _t = 0;

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        _t += delta;
        // Subtracting rather than zeroing keeps the overshoot, so _t = 8.6 wraps to 0.1.
        if (_t > LoopSeconds) _t -= LoopSeconds;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8f, oy = 8f;
        float fieldW = Cols * Cell, fieldH = Rows * Cell;
        DrawRect(new Rect2(ox - 4, oy - 4, fieldW + 8, fieldH + 8),
            new Color(0.03f, 0.05f, 0.09f, 0.95f));

        // middle line rises from row 6 to row 4
        float lineProg = Mathf.Clamp((t - 4.4f) / 1.2f, 0f, 1f);
        // The line moves only between t = 4.4 and 5.6. At t = 5.0, lineProg and its smoothstep are
        // both 0.5, so lineRow is 5.
        float lineRow = Mathf.Lerp(6f, 4f, Mathf.SmoothStep(0f, 1f, lineProg));

        // shaded zones — each half is its own modest building area
        float lineY = oy + lineRow * Cell;
        DrawRect(new Rect2(ox, oy, fieldW, lineY - oy), new Color(0.25f, 0.5f, 0.85f, 0.10f));
        DrawRect(new Rect2(ox, lineY, fieldW, oy + fieldH - lineY), new Color(0.85f, 0.55f, 0.2f, 0.10f));

        // grid lines
        for (int c = 0; c <= Cols; c++)
            DrawLine(new Vector2(ox + c * Cell, oy), new Vector2(ox + c * Cell, oy + fieldH),
                new Color(1, 1, 1, 0.05f));
        for (int r = 0; r <= Rows; r++)
            DrawLine(new Vector2(ox, oy + r * Cell), new Vector2(ox + fieldW, oy + r * Cell),
                new Color(1, 1, 1, 0.05f));

        // three stones fall into the TOP half only — they move along with the middle line
        Color topColor = new Color(0.45f, 0.65f, 0.85f, 1f);
        // DropPiece increments this captured counter for each piece that has finished falling, so
        // the drops must run before the caption reads it.
        int landed = 0;
        DropPiece(PieceO, 0.7f);
        DropPiece(PieceT, 1.9f);
        DropPiece(PieceL, 3.1f);

        // middle line, bright and moving
        float pulse = (lineProg > 0f && lineProg < 1f) ? 0.65f + 0.35f * Mathf.Sin(t * 12f) : 1f;
        // The line pulses only while it is moving. Two strokes draw a wide glow under a thin core.
        DrawLine(new Vector2(ox, lineY), new Vector2(ox + fieldW, lineY),
            new Color(1f, 0.84f, 0.42f, pulse), 3f);
        DrawLine(new Vector2(ox, lineY), new Vector2(ox + fieldW, lineY),
            new Color(1f, 0.96f, 0.8f, 0.9f * pulse), 1.2f);
        if (t > 4.4f && t < 5.8f)
        {
            var arrowC = new Color(1f, 0.9f, 0.5f, 0.9f);
            DrawString(GetThemeDefaultFont(), new Vector2(ox - 2, lineY - 6), "⬆",
                HorizontalAlignment.Left, -1, 14, arrowC);
            DrawString(GetThemeDefaultFont(), new Vector2(ox + fieldW - 12, lineY - 6), "⬆",
                HorizontalAlignment.Left, -1, 14, arrowC);
        }

        Color caption = new Color(0.85f, 0.89f, 0.97f, 1f);
        string txt;
        // Mathf.Max keeps the count at 1 between t = 0.7 and 1.4, before the first piece has
        // landed.
        if (t < 0.7f)          txt = Tr("Leeres Feld — jetzt spielt OBEN bewusst vor …");
        else if (t < 4.4f)     txt = string.Format(Tr("{0} von 3 Steinen mehr oben …"), Mathf.Max(landed, 1));
        else if (t < 5.8f)     { txt = Tr("⬆ 3 mehr! Die Linie wandert — MIT allen Steinen"); caption = new Color(1f, 0.9f, 0.55f, 1f); }
        else                   { txt = Tr("Oben ist die Baufläche jetzt KLEINER."); caption = new Color(0.6f, 0.85f, 1f, 1f); }
        DemoText.Center(this, txt, ox, fieldW, oy + fieldH + 16f, Cols, caption);

        void DropPiece((int c, int r)[] cells, float start)
        {
            const float FallTime = 0.7f;
            if (t < start) return;
            // fp is the fall progress. For PieceT at t = 2.25, fp is (2.25 - 1.9) / 0.7 = 0.5.
            float fp = Mathf.Clamp((t - start) / FallTime, 0f, 1f);
            bool soft = fp >= 1f; // only gravity in this demo — every stone lands in the top half
            if (soft) landed++;
            foreach (var (c, rOff) in cells)
            {
                // The rest row follows lineRow, so landed pieces rise together with the line.
                float rRest = lineRow + rOff;
                // A cell starts 1.5 rows below its offset. With offset -1 and lineRow 6, it falls
                // from row 0.5 to row 5.
                float rows = Mathf.Lerp(rOff + 1.5f, rRest, Mathf.SmoothStep(0f, 1f, fp));
                DrawCellAt(ox, oy, c, soft ? rRest : rows, soft ? topColor : topColor.Lightened(0.25f));
            }
        }
    }

    void DrawCellAt(float ox, float oy, int col, float row, Color color)
    {
        // Rows from -1 up are drawn, even though row -1 lies partly above the field.
        if (row < -1) return; // still above the visible window
        float x = ox + col * Cell + 1;
        float y = oy + row * Cell + 1;
        var r = new Rect2(x, y, Cell - 2, Cell - 2);
        DrawRect(r, color);
        // A 2-pixel translucent strip highlights the top edge of the cell.
        DrawRect(new Rect2(r.Position, new Vector2(r.Size.X, 2)), new Color(1, 1, 1, 0.22f));
    }
}
