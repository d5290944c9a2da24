/*
 * Declares two plain value types that hold drawing data for background layers and floating
 * animated elements; neither carries any behaviour.
 */
using Godot;

// Background layer structure
public struct BackgroundLayer
{
    public Texture2D Texture { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; }
    public float ParallaxSpeed { get; set; }
    public Color Modulate { get; set; }
    public float Alpha { get; set; }
    public string Name { get; set; }
    public bool Tile { get; set; }
    public float OffsetY { get; set; }
}

// Animated floating element structure
public struct AnimatedElement
{
    public Texture2D Texture { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public Color Modulate { get; set; }
    public float Scale { get; set; }
    public float AnimationPhase { get; set; }
}
