using Godot;

/// <summary>
/// Kleine Layout-Helfer für Controls.
/// </summary>
public static class ControlExtensions
{
    /// <summary>
    /// Fills the parent's rect, as the "Full Rect" layout preset: anchors 0..1 on both axes, all offsets 0.
    /// </summary>
    public static void SetFullRect(this Control control)
    {
        control.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }
}
