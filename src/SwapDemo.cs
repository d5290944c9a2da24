using Godot;

/// <summary>Tutorial demo: tap once — both pieces swap sides — then fall synchronously to a match.</summary>
public partial class SwapDemo : Control
{
    static readonly Color TopColor = new(0.45f, 0.68f, 0.90f);
    static readonly Color BottomColor = new(0.90f, 0.60f, 0.28f);
    static readonly Color Gold = new(1f, 0.85f, 0.35f);
    const float Cell = 11f;
    const int Cols = 13, Rows = 10;
    const float LoopSeconds = 6.5f;
    double _t;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(159, 148);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Restart() => _t = 0;

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
            return;
        _t += delta;
        if (_t > LoopSeconds) _t -= LoopSeconds;
        QueueRedraw();
    }

    public override void _Draw()
    {
        const int DockRow = 5, OpenCol = 3;
        const float TapTime = 1.0f, SwapDur = 0.6f, SwapTime = 1.8f, FallDur = 1.6f;
        float ox = 8, oy = 8;
        void Block(float col, float row, Color c) =>
            DrawRect(new Rect2(ox + col * Cell + 1, oy + row * Cell + 1, Cell - 2, Cell - 2), c);

        float t = (float)_t;
        float w = Cols * Cell, h = Rows * Cell, dockY = oy + DockRow * Cell;
        DrawRect(new Rect2(ox - 4, oy - 4, w + 8, h + 8), new Color(0.03f, 0.05f, 0.09f, 0.95f));

        for (int c = 0; c < Cols; c++)
        {
            if (c != OpenCol)
                Block(c, DockRow - 1, TopColor with { A = 0.4f });
            // Rows is 10, so this leaves columns 8 to 10 of the dock row empty, the slot the
            // T-piece rises into.
            if (c < 8 || c > Rows)
                Block(c, DockRow, BottomColor with { A = 0.4f });
        }

        float k = Mathf.Clamp((t - TapTime) / SwapDur, 0f, 1f);       // swap across the seam
        // Smoothstep by hand, the same curve Mathf.SmoothStep gives on k2 below.
        k = k * k * (3 - 2 * k);
        float k2 = Mathf.Clamp((t - SwapTime) / FallDur, 0f, 1f);      // synchronous fall
        k2 = Mathf.SmoothStep(0f, 1f, k2);

        // T-shaped piece in cols 8-10, wobbling near the top until the tap: swaps below the seam, then rises to the dock.
        float shake = t < TapTime ? Mathf.Sin(t * 4f) * 0.10f : 0f;
        float eventRow = 0.6f + shake; // panel center row
        float dockRowA = 8.4f;         // position after the swap
        // The piece follows the swap path until k reaches 1, then the fall path; both share
        // dockRowA, so the switch at 1.6 s has no jump.
        float panelRow = k < 1 ? Mathf.Lerp(eventRow, dockRowA, k) : Mathf.Lerp(dockRowA, (float)DockRow, k2);
        // The colour flips at the halfway point, when the piece crosses the seam.
        Color panelColor = k < 0.5f ? TopColor : BottomColor;
        Block(9, panelRow, panelColor);
        Block(8, panelRow, panelColor);
        Block(10, panelRow, panelColor);
        Block(9, panelRow + 1, panelColor);

        // Vertical 4-stone in col 3, wobbling below the seam until the tap: swaps above it, then falls into the gap.
        shake = t < TapTime ? Mathf.Sin(t * 4f + 1.7f) * 0.10f : 0f;
        float fRow = 5.4f + shake;
        float dockRowB = -0.4f;
        // Ends at row 1, so the four stones cover rows 1 to 4 and the lowest fills the gap in
        // column 3.
        float fallRow = k < 1 ? Mathf.Lerp(fRow, dockRowB, k) : Mathf.Lerp(dockRowB, DockRow - 4f, k2);
        Color fallColor = k < 0.5f ? BottomColor : TopColor; // takes the other side's colour halfway through the swap
        for (int i = 0; i < 4; i++)
            Block(OpenCol, fallRow + i, fallColor);

        DrawLine(new Vector2(ox, dockY), new Vector2(ox + w, dockY), Gold, 3.0f);

        // Swap hint, then the result.
        if (t >= 0.6f && t < 2f)
        {
            // Alpha peaks at 1.3 s and is clamped to 1 between 1.1 s and 1.5 s, fading to 0 at 0.6
            // s and 2.0 s.
            float tk = Mathf.Clamp(1.4f - Mathf.Abs(t - 1.3f) * 2f, 0f, 1f);
            DemoText.Center(this, "⇅", ox, w, dockY - 22, 26, Gold with { A = tk });
            DemoText.Center(this, Tr("früh tauschen!"), ox, w, dockY + 30, 12, Gold with { A = tk });
        }
        // Shown from the fall's end at 3.4 s until 5.2 s, fading in over one second.
        if (t >= SwapTime + FallDur && t < 5.2f)
        {
            float rk = Mathf.Clamp(t - (SwapTime + FallDur), 0f, 1f);
            DemoText.Center(this, Tr("PASST!"), ox, w, dockY - 22, 15, Gold with { A = rk });
        }

        DemoText.Center(this, Tr("Ein Schlag — beide aktiven Steine wechseln die Seite"),
            ox, w, oy + h + 16, 12, new Color(0.70f, 0.76f, 0.86f));
    }
}
