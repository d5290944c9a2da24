/*
 * Plain holder of a visual theme's settings, mostly Godot colors; it has no logic and sets no
 * defaults.
 */
using Godot;
using System.Text.Json;
using Godot.Collections;

public class GameTheme
{
    public Color BackgroundTop { get; set; }
    public Color BackgroundBottom { get; set; }
    /// <summary>
    /// Starts null, and no length is enforced here, so anything indexing it must check both.
    /// </summary>
    public Color[] TetrominoColors { get; set; }
    public Color MiddleLineColor { get; set; }
    public Color GridColor { get; set; }
    public Color UITextColor { get; set; }
    public Color UIBackgroundColor { get; set; }
    public string ThemeName { get; set; }
    public Color AccentColor { get; set; }
    public Color ParticleColor { get; set; }
    public float ParticleIntensity { get; set; }
    public bool HasAnimatedEffects { get; set; }
    public float BackgroundAnimation { get; set; }
}
