/*
 * Draws text horizontally centred within a span of width w starting at ox, using the theme
 * fallback font with y as the baseline.
 */
using Godot;

internal static class DemoText
{
    public static void Center(CanvasItem ci, string text, float ox, float w, float y, int size, Color c)
    {
        var font = ThemeDB.FallbackFont;
        float tw = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        ci.DrawString(font, new Vector2(ox + (w - tw) / 2f, y), text, HorizontalAlignment.Left, -1, size, c);
    }
}
