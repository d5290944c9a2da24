using Godot;

// Tetromino moving and rotating towards a target
public struct AnimatedTetromino
{
    /// <summary>
    /// Position and rotation are moved towards their targets; AnimationSpeed sets how fast that
    /// happens.
    /// </summary>
    public Vector2 CurrentPosition { get; set; }
    public Vector2 TargetPosition { get; set; }
    public float CurrentRotation { get; set; }
    public float TargetRotation { get; set; }
    public TetrominoType Type { get; set; }
    public bool IsAnimating { get; set; }
    /// <summary>
    /// Separates a default struct value from one that has been set up with a real starting
    /// position.
    /// </summary>
    public bool IsInitialized { get; set; }
    public float AnimationSpeed { get; set; }
}

// Glow effect on a cleared line
public struct LineClearEffect
{
    public int LineY { get; set; }
    public float GlowIntensity { get; set; }
    /// <summary>
    /// As a struct, this must be written back after changing LifeTime or IsActive on a copy.
    /// </summary>
    public float LifeTime { get; set; }
    public bool IsActive { get; set; }
}

// Particle spawned when a piece is placed
public struct PlacementParticle
{
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public Color Color { get; set; }
    public float Size { get; set; }
    public float LifeTime { get; set; }
    /// <summary>
    /// LifeTime compared with MaxLifeTime gives the remaining fraction, for example 0.25 of 1.0
    /// seconds.
    /// </summary>
    public float MaxLifeTime { get; set; }
    public bool IsActive { get; set; }
}
