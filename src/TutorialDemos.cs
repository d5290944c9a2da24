/*
 * Four looping tutorial animations, each a Control that keeps its own clock _t. _Process advances
 * the clock by the frame delta only while the node is visible in the tree, wraps it back by the
 * loop length, and queues a redraw. _Draw then rebuilds the whole frame from that single time
 * value. Every demo lays out the same 13 by 10 grid of 11-pixel cells with a gold line at row 5,
 * and picks its phases by comparing t against fixed second marks, so a timing change means moving
 * related marks together. Captions are drawn with DemoText.Center, most of them passed through Tr.
 */
using Godot;

/// <summary>
/// Animated scripted micro-simulations for the tutorial steps.
/// Render-only Controls (no physics, no rules logic) that loop a short, canned scenario so the
/// player literally sees the rule - far more readable than printed text alone.
/// They never intercept mouse input (MouseFilterEnum.Ignore) and guard redraw with IsVisibleInTree.
/// </summary>

/// <summary>Stille: pause 4 s, then place -> the clear pays +20 %.</summary>
public partial class StilleDemo : Control
{
    const float Cell = 11f;
    const int Cols = 13, Rows = 10;
    const float LoopSeconds = 7f; // idle 0..4s, 0.5s place, 0.7s clear, rest = gold banner
    double _t;

    /// <summary>
    /// Minimum size is the grid plus margins: 13 × 11 + 16 = 159 pixels wide and 10 × 11 + 38 = 148
    /// tall, the extra height holding the caption drawn at y = 8 + 110 + 16 = 134.
    /// </summary>
    public override void _Ready() { CustomMinimumSize = new Vector2(Cols * Cell + 16f, Rows * Cell + 38f); MouseFilter = MouseFilterEnum.Ignore; }
    /// <summary>
    /// Subtracting LoopSeconds instead of zeroing keeps the overshoot, so with a 7 s loop a frame
    /// landing at 7.02 resumes at 0.02 and the phases stay in step; while hidden the clock freezes
    /// where it was.
    /// </summary>
    public override void _Process(double delta) { if (!IsVisibleInTree()) return; _t += delta; if (_t > LoopSeconds) _t -= LoopSeconds; QueueRedraw(); }

    static readonly Color TopColor = new Color(.45f, .68f, .9f), Gold = new Color(1f, .85f, .35f);
    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8f, oy = 8f;
        // Block maps grid coordinates, fractional rows allowed for moving pieces, to a square
        // inset 1 pixel per side, so blocks are 9 pixels with a 2-pixel gap between neighbours.
        void Block(float col, float row, Color c) { DrawRect(new Rect2(ox + col * Cell + 1f, oy + row * Cell + 1f, Cell - 2f, Cell - 2f), c); }
        // lineRow 5 puts the gold line at y = 8 + 5 × 11 = 63, the boundary between row 4 and row
        // 5.
        float left = ox, w = Cols * Cell; int lineRow = 5; float lineY = oy + lineRow * Cell;
        // The backdrop extends 4 pixels beyond the grid on every side.
        DrawRect(new Rect2(ox - 4f, oy - 4f, w + 8f, Rows * Cell + 8f), new Color(.03f, .05f, .09f, .95f));
        bool idle = t < 4f;
        // placeK ramps from 0 to 1 over 4.0 to 4.5 s; at t = 4.25 it is 0.5, halfway through the
        // drop.
        float placeK = Mathf.Clamp((t - 4f) / 0.5f, 0f, 1f);
        bool clearing = t >= 4.5f && t < 5.2f;
        bool paying = t >= 5.2f;
        float bonusK = paying ? Mathf.Clamp((t - 5.2f) / 0.5f, 0f, 1f) : 0f;
        // Row 4 is full except column 6, the gap the falling block closes; the row turns white
        // during the 4.5 to 5.2 s clear and is no longer drawn once paying starts.
        if (!paying) { for (int x = 0; x < Cols; x++) if (x != 6) Block(x, lineRow - 1, clearing ? Colors.White : new Color(TopColor, .55f)); }
        if (!paying)
        {
            float wobble = idle ? Mathf.Sin(t * 2.2f) * .12f : 0f;
            // While idle the block hovers near row 0.8 with a bob of at most 0.12 rows, then Lerp
            // carries it down to row 4 as placeK reaches 1.
            float yo = Mathf.Lerp(lineRow - 4.2f + wobble, lineRow - 1f, placeK);
            Block(6f, yo, clearing ? Colors.White : TopColor);
            if (idle)
            {
                var sand = new Vector2(ox + 6.5f * Cell, oy + (lineRow - 3.7f) * Cell);
                float k = Mathf.Clamp(t / 4f, 0f, 1f);
                // The arc starts at the top (-π/2) and sweeps t / 4 of a full turn, closing
                // exactly when the 4 s wait ends; at t = 2 it is a half circle.
                DrawArc(sand, 14f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * k, 24, new Color(Gold, .85f), 2.5f);
                DrawString(ThemeDB.FallbackFont, sand + new Vector2(-8f, -20f), "🌬️", HorizontalAlignment.Left, -1, 14, new Color(Colors.White, .5f + .3f * Mathf.Sin(t * 3f)));
            }
        }
        DrawLine(new Vector2(left, lineY), new Vector2(left + w, lineY), Gold, 3f);
        // bonusK fades the banner in over 5.2 to 5.7 s, and pop scales its alpha between 0.5 and
        // 1.0 for a pulse.
        if (bonusK > 0f) { float pop = .75f + .25f * Mathf.Sin(t * 9f); DemoText.Center(this, "+20 %", left, w, lineY - 10f, 17, new Color(Gold, bonusK * pop)); }
        DemoText.Center(this, Tr("4 s innehalten … dann setzen — der Clear zahlt mehr"), ox, w, oy + Rows * Cell + 16f, 12, new Color(.7f, .76f, .86f));
    }
}

/// <summary>Gleichklang: two halves; place in both -> they link up -> +40 × Takt banner + burst.</summary>
public partial class GleichklangDemo : Control
{
    const float Cell = 11f;
    const int Cols = 13, Rows = 10;
    const float LoopSeconds = 6f;
    double _t;

    public override void _Ready() { CustomMinimumSize = new Vector2(Cols * Cell + 16f, Rows * Cell + 38f); MouseFilter = MouseFilterEnum.Ignore; }
    public override void _Process(double delta) { if (!IsVisibleInTree()) return; _t += delta; if (_t > LoopSeconds) _t -= LoopSeconds; QueueRedraw(); }

    static readonly Color TopColor = new Color(.45f, .68f, .9f), BottomColor = new Color(.9f, .6f, .28f), Gold = new Color(1f, .85f, .35f);
    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8f, oy = 8f;
        void Block(float col, float row, Color c) { DrawRect(new Rect2(ox + col * Cell + 1f, oy + row * Cell + 1f, Cell - 2f, Cell - 2f), c); }
        float left = ox, w = Cols * Cell; int lineRow = 5; float lineY = oy + lineRow * Cell;
        DrawRect(new Rect2(ox - 4f, oy - 4f, w + 8f, Rows * Cell + 8f), new Color(.03f, .05f, .09f, .95f));
        // The two gaps sit in different bands, column 3 in the top row 4 and column 9 in the
        // bottom row 5, so each half needs its own placement.
        const int topGap = 3, bottomGap = 9;
        for (int x = 0; x < Cols; x++) if (x != topGap && x != bottomGap) { Block(x, lineRow - 1, new Color(TopColor, .35f)); Block(x, lineRow, new Color(BottomColor, .35f)); }
        // The bottom piece starts 0.6 s after the top one and both take 2 s, so the top lands at t
        // = 2 and the bottom at t = 2.6, the moment the link effect begins.
        float p0 = Mathf.Clamp(t / 2f, 0f, 1f), p1 = Mathf.Clamp((t - 0.6f) / 2f, 0f, 1f);
        // The top piece falls from row 0.5 to row 4 while the bottom piece rises from row 8.5 to
        // row 5, so they meet the line from opposite sides.
        float yTop = Mathf.Lerp(lineRow - 4.5f, lineRow - 1f, p0), yBot = Mathf.Lerp(lineRow + 3.5f, lineRow, p1);
        Block(topGap, yTop, TopColor); Block(bottomGap, yBot, BottomColor);
        DrawLine(new Vector2(left, lineY), new Vector2(left + w, lineY), Gold, 3f);
        if (t >= 2.6f && t < 5f)
        {
            // aura fades in over 0.5 s from 2.6 s and fades out over the last second before 5 s;
            // at t = 4.5 it is 1 × 0.5 = 0.5.
            float aura = Mathf.Clamp((t - 2.6f) * 2f, 0f, 1f) * Mathf.Clamp(5f - t, 0f, 1f);
            var a = new Vector2(ox + (topGap + .5f) * Cell, oy + (lineRow - .5f) * Cell);
            var b = new Vector2(ox + (bottomGap + .5f) * Cell, oy + (lineRow + .5f) * Cell);
            DrawLine(a, b, new Color(Gold, .7f * aura), 2f);
            // Five dots sit at fractions 0, 0.25, 0.5, 0.75 and 1 along the link, each bobbing ±3
            // pixels with a phase offset of k so they ripple.
            for (int k = 0; k < 5; k++) { var pt = a.Lerp(b, k / 4f) + new Vector2(0, Mathf.Sin(t * 8f + k) * 3f); DrawCircle(pt, 2f, new Color(Gold, .8f * aura)); }
            float pop = .75f + .25f * Mathf.Sin(t * 9f);
            DemoText.Center(this, Tr("+40 × Takt"), ox, w, lineY - 14f, 15, new Color(Gold, aura * pop));
        }
        DemoText.Center(this, Tr("Beide Seiten binnen 1,5 s — echtes Beidhand-Spiel"), ox, w, oy + Rows * Cell + 16f, 12, new Color(.7f, .76f, .86f));
    }
}

/// <summary>Resonanz: clear the mirrored file -> a burst wave repeats outward and wipes an adjacent column (ping-pongs).</summary>
public partial class ResonanzDemo : Control
{
    const float Cell = 11f;
    const int Cols = 13, Rows = 10;
    const float LoopSeconds = 7f;
    double _t;

    public override void _Ready() { CustomMinimumSize = new Vector2(Cols * Cell + 16f, Rows * Cell + 38f); MouseFilter = MouseFilterEnum.Ignore; }
    public override void _Process(double delta) { if (!IsVisibleInTree()) return; _t += delta; if (_t > LoopSeconds) _t -= LoopSeconds; QueueRedraw(); }

    static readonly Color TopColor = new Color(.45f, .68f, .9f), BottomColor = new Color(.9f, .6f, .28f), Gold = new Color(1f, .85f, .35f);
    // mirror pattern: top and bottom rows are equal (symmetric)
    static bool MirrorFilled(int col) => col != 2 && col != Cols - 3;
    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8f, oy = 8f;
        void Block(int col, float row, Color c) { DrawRect(new Rect2(ox + col * Cell + 1f, oy + row * Cell + 1f, Cell - 2f, Cell - 2f), c); }
        float left = ox, w = Cols * Cell; int lineRow = 5; float lineY = oy + lineRow * Cell;
        DrawRect(new Rect2(ox - 4f, oy - 4f, w + 8f, Rows * Cell + 8f), new Color(.03f, .05f, .09f, .95f));

        // event timeline: 0..2 gone file / 2..3 clicking multiplies (CascadeSpin Klick-Sprung) /
        // 3..4 WELLE burst / 4..7 wave travels (both sides) + wipes the next column
        bool gone = t < 2f;
        // Spring factor for the cascade-click pulse: 1.65 at t = 2 s, decaying by e^-9 per second,
        // about 1.07 at t = 2.35 s. Before t = 2 the exponent is positive and spring grows past 1.65,
        // but it is only drawn while the wave runs (t >= 3), where it has settled to about 1.0.
        float spring = 1f + 0.65f * Mathf.Exp(-(t - 2f) * 9f);                            // cascade-click spring
        // hits is the half-width of the struck span: 2 until 3 s, then 2 plus whole 0.3 s steps,
        // capped at 3, so from 3.3 s on it is 3.
        int hits = t < 3f ? 2 : Mathf.Min(3, 2 + (int)((t - 3f) / 0.3f));
        bool waving = t >= 3f && t < 7f;
        // wk drives the travelling pulse, ramping from 0 to 1 over 4.0 to 4.7 s; the pulse rings
        // are drawn only while it stays below 1.
        float wk = waving ? Mathf.Clamp((t - 4f) / 0.7f, 0f, 1f) : 0f;
        bool settle = t >= 7f;
        // fileCol = 13 / 3 = 4 by integer division.
        int fileCol = Cols / 3;
        for (int x = 0; x < Cols; x++)
        {
            bool filledBand = MirrorFilled(x);
            bool clearing = x == fileCol && t >= 1.55f && t < 2.0f;
            // With fileCol 4 and hits 3, columns 1 through 7 count as hit.
            bool hit = x <= fileCol + hits && x >= fileCol - hits;
            bool struck = waving && hit;
            if (!gone && filledBand)
            {
                if (x != fileCol) Block(x, lineRow - 1, clearing ? Colors.White : new Color(TopColor, .55f));
                if (x != fileCol) Block(x, lineRow, settle && x != fileCol - 3 ? Colors.White : clearing ? Colors.White : new Color(BottomColor, .55f));
            }
            // spring grows each rectangle outward by spring pixels on every side, so the hit cells are
            // drawn larger than the normal Cell - 2 squares.
            if (struck) { DrawRect(new Rect2(ox + x * Cell + 1f - spring, oy + (lineRow - 1) * Cell + 1f - spring, Cell - 2f + 2 * spring, Cell - 2f + 2 * spring), new Color(BottomColor, .85f)); }
        }
        DrawLine(new Vector2(left, lineY), new Vector2(left + w, lineY), Gold, 3f);
        // wave burst: ring from the routed file column outward
        if (t >= 3f && t < 4.5f) { var center = new Vector2(ox + (fileCol + .5f) * Cell, oy + lineRow * Cell); float rk = (t - 3f) / 1.5f; DrawArc(center, rk * 22f, 0f, Mathf.Tau, 26, new Color(Gold, (1f - rk) * .85f), 2f); }
        // travelling wave pulse sweeping both halves from the routed column outward
        if (waving && wk < 1f)
        {
            // The pulse is centred on column 4 in the top band, half a cell above the gold line,
            // unlike the burst ring, which sits on the line itself.
            var center = new Vector2(ox + (fileCol + .5f) * Cell, oy + (lineRow - .5f) * Cell);
            // The outer ring grows to 30 pixels and fades as wk rises, while the second ring at
            // 0.6 of that radius trails inside it.
            float r = wk * 30f;
            DrawArc(center, r, 0f, Mathf.Tau, 28, new Color(Gold, (1f - wk) * .9f), 2.4f);
            DrawArc(center, r * .6f, 0f, Mathf.Tau, 28, new Color(1f, .95f, .6f, (1f - wk) * .6f), 1.6f);
        }
        DemoText.Center(this, Tr("Die gespiegelte Zeile räumen -> die Welle wandert nach beiden Seiten und zieht das Nachbar-Feld leer -> immer wieder"), ox, w, oy + Rows * Cell + 16f, 12, new Color(.7f, .76f, .86f));
    }
}

/// <summary>Two grids side by side -> only 1-pair -> pressure rises -> after 5 s both collapse (XL 12 s).</summary>
public partial class DruckgoldDemo : Control
{
    const float Cell = 11f;
    const int Cols = 13, Rows = 10;
    const float LoopSeconds = 7f;
    double _t;

    public override void _Ready() { CustomMinimumSize = new Vector2(Cols * Cell + 16f, Rows * Cell + 38f); MouseFilter = MouseFilterEnum.Ignore; }
    public override void _Process(double delta) { if (!IsVisibleInTree()) return; _t += delta; if (_t > LoopSeconds) _t -= LoopSeconds; QueueRedraw(); }

    static readonly Color BottomColor = new Color(.9f, .6f, .28f), Gold = new Color(1f, .85f, .35f), Pressure = new Color(1f, .35f, .25f);
    public override void _Draw()
    {
        float t = (float)_t;
        float ox = 8f, oy = 8f;
        void Block(float col, float row, Color c) { DrawRect(new Rect2(ox + col * Cell + 1f, oy + row * Cell + 1f, Cell - 2f, Cell - 2f), c); }
        float left = ox, w = Cols * Cell; int lineRow = 5; float lineY = oy + lineRow * Cell;
        DrawRect(new Rect2(ox - 4f, oy - 4f, w + 8f, Rows * Cell + 8f), new Color(.03f, .05f, .09f, .95f));
        // There are three phases: before 2.4 s and from 6.2 s to the loop end only the gold line
        // shows, 2.4 to 5 s is the warning, and 5 to 6.2 s is the collapse.
        bool warning = t >= 2.4f && t < 5f;
        bool collapsed = t >= 5f && t < 6.2f;
        if (warning)
        {
            // k ramps over 2.4 to 2.9 s and drives three things together: the alpha of the red
            // cell at column 5, the drop of the column-3 block from row 0.5 to row 4, and the red
            // tint of the line.
            float k = Mathf.Clamp((t - 2.4f) * 2f, 0f, 1f);
            Block(5f, lineRow - 1f, new Color(Pressure, .75f * k));
            float drop = Mathf.Lerp(lineRow - 4.5f, lineRow - 1f, k);
            Block(3f, drop, BottomColor);
            DrawLine(new Vector2(left, lineY), new Vector2(left + w, lineY), new Color(Pressure, k * .8f), 3f);
            DemoText.Center(this, Tr("einerlei Blöcke -> nur halber Auftrieb"), ox, w, lineY - 10f, 13, new Color(Pressure, .9f));
        }
        else if (collapsed)
        {
            // During the collapse the dropped block stays at the cell where it landed.
            Block(3f, lineRow - 1f, BottomColor);
            for (int i = 0; i < 10; i++)
            {
                // Ten spokes spaced 36° apart spin at 6 radians per second around the point on the
                // line at column 6.5; each is 1.6 × 11 = 17.6 pixels long with a dot at its tip.
                float ang = i / 10f * Mathf.Tau + t * 6f;
                Vector2 a = new Vector2(ox + 6.5f * Cell, lineY), b = a + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 1.6f * Cell;
                DrawLine(a, b, new Color(Pressure, .9f), 3f);
                DrawCircle(b, 3f, new Color(BottomColor, .85f));
            }
            DrawLine(new Vector2(left, lineY), new Vector2(left + w, lineY), Pressure, 3f);
        }
        else
        {
            DrawLine(new Vector2(left, lineY), new Vector2(left + w, lineY), Gold, 3f);
        }
        DemoText.Center(this, Tr("5 Takte unter Druckniveau -> die Banane kollabiert · XL: 12 s innehalten"), ox, w, oy + Rows * Cell + 16f, 12, new Color(.7f, .76f, .86f));
    }
}
