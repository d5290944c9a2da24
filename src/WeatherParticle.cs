using Godot;

/// <summary>
/// Particle data structure for weather effects.
/// </summary>
public struct WeatherParticle
{
    /// <summary>
    /// This is a value type, so changing a copy taken from a List leaves the stored element
    /// unchanged.
    /// </summary>
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public float Size { get; set; }
    public float Alpha { get; set; }
    public float Rotation { get; set; }
    public float LifeTime { get; set; }
    public float MaxLifeTime { get; set; }
    public Color Color { get; set; }
}
