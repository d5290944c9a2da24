/*
 * Loops an eight-second tutorial animation for a 13×10 grid whose seam sits between rows 4 and 5,
 * each gapped at columns 5–6. A 2×2 blue block drops into the upper row's gap, the row flashes and
 * clears, then an orange 2×2 block rises into the lower row's gap and that row clears with a gold
 * pulsing burst. `_Process` advances and wraps the clock `_t`, and `_Draw` derives every position,
 * colour and flag from it alone.
 */
using Godot;

/// <summary>Tutorial demo: a stone fills the gap on top and the row clears, then the bottom row clears too — HARMONY.</summary>
public partial class HarmonyDemo : Control
{
    static readonly Color TopColor = new(0.45f, 0.68f, 0.90f);
    static readonly Color BottomColor = new(0.90f, 0.60f, 0.28f);
    static readonly Color Gold = new(1f, 0.85f, 0.35f);
    const float Cell = 11f;
    const int Cols = 13, Rows = 10, GapA = 5, GapB = 6;
    const float LoopSeconds = 8.0f;
    double _t;

    public override void _Ready()
    {
        // The width is the 143-pixel grid (13 × 11) plus the 8-pixel margin on each side.
        CustomMinimumSize = new Vector2(159, 148);
        // Ignoring the mouse lets clicks pass through to controls beneath the demo.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Rewinding `_t` replays the animation from the first frame on the next redraw.
    /// </summary>
    public void Restart() => _t = 0;

    public override void _Process(double delta)
    {
        // While hidden, `_t` does not advance, so the animation resumes where it stopped.
        if (!IsVisibleInTree())
            return;
        _t += delta;
        // Subtracting rather than zeroing keeps the overshoot, so 8.05 s wraps to 0.05 s.
        if (_t > LoopSeconds) _t -= LoopSeconds;
        QueueRedraw();
    }

    public override void _Draw()
    {
        const int GapRow = 5;
        float t = (float)_t;
        float ox = 8, oy = 8;
        // Rows may be fractional for smooth motion. The 1-pixel inset draws 9-pixel squares with a
        // 2-pixel gutter.
        void CellRect(float col, float row, Color c) =>
            DrawRect(new Rect2(ox + col * Cell + 1, oy + row * Cell + 1, Cell - 2, Cell - 2), c);

        // `dockY` is the top edge of row 5, the seam between the two rows.
        float w = Cols * Cell, h = Rows * Cell, dockY = oy + GapRow * Cell;
        DrawRect(new Rect2(ox - 4, oy - 4, w + 8, h + 8), new Color(0.03f, 0.05f, 0.09f, 0.95f));

        // Timeline (seconds):
        // 0.0–1.2 : top block descends into the gap of the row above the dock
        // 1.2–1.8 : that row flashes white, then clears and the block settles by one row
        // 2.6–3.8 : bottom block rises into the gap of the dock row
        // 3.8–4.4 : the dock row flashes white
        // 4.4–    : clear — gold burst: HARMONY!
        const float descA = 1.2f, flashA = 1.8f, descB0 = 2.6f, flashB = 3.8f, clear = 4.4f;
        float dA = Mathf.Clamp(t / descA, 0f, 1f);
        bool topFlash = t >= descA && t < flashA;
        bool topCleared = t >= flashA;
        // The surviving half of the top block slides down one row in the 0.3 s after the flash.
        float settleA = Mathf.Clamp((t - flashA) / 0.3f, 0f, 1f);
        float dB = Mathf.Clamp((t - descB0) / 1.2f, 0f, 1f);
        bool bottomFlash = t >= flashB && t < clear;
        bool bottomCleared = t >= clear;
        float settleB = Mathf.Clamp((t - clear) / 0.3f, 0f, 1f);

        if (!topCleared)
        {
            for (int c = 0; c < Cols; c++)
            {
                if (c is GapA or GapB)
                    continue;
                Color cell = topFlash ? Colors.White : TopColor with { A = 0.55f };
                CellRect(c, GapRow - 1, cell);
            }
        }

        if (t < flashA)
        {
            // Over 1.2 s the block's upper row eases from −1.8 to 3, so its lower row lands in row
            // 4's gap.
            float topY = Mathf.Lerp(-1.8f, GapRow - 2f, Mathf.SmoothStep(0, 1, dA));
            Color tb = topFlash ? Colors.White : TopColor;
            CellRect(GapA + 0, topY, tb);
            CellRect(GapA + 1, topY, tb);
            CellRect(GapA + 0, topY + 1, topFlash ? Colors.White : tb);
            CellRect(GapA + 1, topY + 1, tb);
        }
        else
        {
            // Once row 4 clears, only the block's upper row remains. It moves from row 3 to row 4.
            float settleY = Mathf.Lerp(GapRow - 2f, GapRow - 1f, settleA);
            Color sb = TopColor;
            CellRect(GapA, settleY, sb);
            CellRect(GapA + 1, settleY, sb);
        }

        if (!bottomCleared)
        {
            for (int c = 0; c < Cols; c++)
            {
                if (c is GapA or GapB)
                    continue;
                Color bb = bottomFlash ? Colors.White : BottomColor with { A = 0.55f };
                CellRect(c, GapRow, bb);
            }
        }

        if (t >= descB0 && t < clear)
        {
            // `l` eases from 7.8 to 6, so the block ends covering rows 5 and 6 and fills row 5's
            // gap.
            float l = Mathf.Lerp(GapRow + 2.8f, GapRow + 1f, Mathf.SmoothStep(0, 1, dB));
            Color bp = bottomFlash ? Colors.White : BottomColor;
            CellRect(GapA, l - 1, bp);
            CellRect(GapA + 1, l - 1, bp);
            CellRect(GapA, l, bp);
            CellRect(GapA + 1, l, bp);
        }
        else if (t >= clear)
        {
            float l = Mathf.Lerp(GapRow + 1f, GapRow, settleB);
            CellRect(GapA, l, BottomColor);
            CellRect(GapA + 1, l, BottomColor);
        }

        // The seam line is drawn after the blocks, so it stays on top of them.
        DrawLine(new Vector2(ox, dockY), new Vector2(ox + w, dockY), Gold, 3.0f);

        float burst = t >= clear ? Mathf.Clamp((t - clear) / 0.5f, 0f, 1f) : 0f;
        if (burst > 0f)
        {
            // The text alpha pulses between 0.5 and 1 times the burst fade-in.
            float pk = 0.75f + 0.25f * Mathf.Sin(t * 9f);
            DemoText.Center(this, "HARMONIE!", ox, w, dockY - 6, 15, Gold with { A = burst * pk });
            for (int i = 0; i < 6; i++)
            {
                // Six dots spaced 60° apart circle the centre. The ellipse grows from 18×12 to
                // 28×18 pixels as `burst` reaches 1.
                float a = t * 2.2f + i * Mathf.Pi / 3f;
                Vector2 p = new Vector2(ox + w / 2 + Mathf.Cos(a) * (18 + 10 * burst), dockY + Mathf.Sin(a) * (12 + 6 * burst));
                DrawCircle(p, 2f, Gold with { A = 0.6f * burst });
            }
        }

        DemoText.Center(this, Tr("Stein in die Lücke: oben klären … dann unten — HARMONIE"),
            ox, w, oy + h + 16, 12, new Color(0.70f, 0.76f, 0.86f));
    }
}
