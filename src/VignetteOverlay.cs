/*
 * Shades the viewport edges with four translucent gradient quads: the side bands fade inward from
 * alpha 0.46, the top from 0.34 and the bottom from 0.40. The control lets mouse input pass
 * through and redraws whenever it is resized.
 */
using Godot;

/// <summary>
/// Full-viewport depth shading — darker near screen edges so the stage reads as a floor rather than flat UI.
/// </summary>
public partial class VignetteOverlay : Control
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);
    }

    public override void _Notification(int what)
    {
        // The drawn polygons persist until a new redraw is queued, so a resize would otherwise
        // leave the old band sizes.
        if (what == NotificationResized)
            QueueRedraw();
    }

    public override void _Draw()
    {
        // Bands are sized from the viewport, not from this control's own rect.
        var size = GetViewportRect().Size;
        if (size.X < 2 || size.Y < 2)
            return;

        Color deep = new Color(0f, 0.004f, 0.018f, 1f);
        Color clear = new Color(deep.R, deep.G, deep.B, 0f);

        // For a 1920×1080 viewport: side bands 326.4 px, top 129.6 px, bottom 162 px.
        float edgeW = size.X * 0.17f;
        float edgeW2 = size.Y * 0.12f;
        float bottomBand = size.Y * 0.15f;

        var strong = new Color(deep.R, deep.G, deep.B, 0.46f);

        // Colors map to vertices in order, so alpha fades from strong at x=0 to clear at edgeW.
        DrawPolygon(
            new Vector2[]
            {
                new Vector2(0, 0),
                new Vector2(edgeW, 0),
                new Vector2(edgeW, size.Y),
                new Vector2(0, size.Y),
            },
            new[] { strong, clear, clear, strong });

        DrawPolygon(
            new Vector2[]
            {
                new Vector2(size.X - edgeW, 0),
                new Vector2(size.X, 0),
                new Vector2(size.X, size.Y),
                new Vector2(size.X - edgeW, size.Y),
            },
            new[] { clear, strong, strong, clear });

        var topStrong = new Color(deep.R, deep.G, deep.B, 0.34f);
        // Where bands overlap at the corners, their alphas stack into darker shading.
        DrawPolygon(
            new Vector2[]
            {
                new Vector2(0, 0),
                new Vector2(size.X, 0),
                new Vector2(size.X, edgeW2),
                new Vector2(0, edgeW2),
            },
            new[] { topStrong, topStrong, clear, clear });

        var botStrong = new Color(deep.R, deep.G, deep.B, 0.40f);
        DrawPolygon(
            new Vector2[]
            {
                new Vector2(0, size.Y - bottomBand),
                new Vector2(size.X, size.Y - bottomBand),
                new Vector2(size.X, size.Y),
                new Vector2(0, size.Y),
            },
            new[] { clear, clear, botStrong, botStrong });
    }
}
