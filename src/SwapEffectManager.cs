/*
 * Plays a brief overlay animation when two pieces swap places. Each present piece becomes a
 * glowing colored dot that travels on an arc between the two positions, with a trail and three
 * circling arrows, and a burst of particles appears at the midpoint. TriggerSwapEffect converts
 * grid positions to pixels, appends SwapEffect and ParticleEffect values to two lists and turns on
 * per-frame processing. _Process advances and prunes both lists, requests a redraw, and turns
 * processing off again once both lists are empty; _Draw paints whatever is left. Because the
 * entries are structs, every update copies an entry out, changes it and writes it back by index.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// One traveling marker. Progress is ElapsedTime divided by Duration, and EffectType holds the
/// direction string passed by TriggerSwapEffect, which decides which way the arc bends.
/// </summary>
public struct SwapEffect
{
    public Vector2 StartPosition { get; set; }
    public Vector2 EndPosition { get; set; }
    public Vector2 CurrentPosition { get; set; }
    public Color Color { get; set; }
    public float Progress { get; set; }
    public float Duration { get; set; }
    public float ElapsedTime { get; set; }
    public bool IsActive { get; set; }
    public TetrominoType PieceType { get; set; }
    public string EffectType { get; set; }
}

/// <summary>
/// One spark of the midpoint burst; LifeTime counts down each frame and its ratio to MaxLifeTime
/// drives the alpha.
/// </summary>
public struct ParticleEffect
{
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public Color Color { get; set; }
    public float Size { get; set; }
    public float LifeTime { get; set; }
    public float MaxLifeTime { get; set; }
    public bool IsActive { get; set; }
}

public partial class SwapEffectManager : Control
{
    private List<SwapEffect> _activeSwapEffects = new List<SwapEffect>();
    private List<ParticleEffect> _particles = new List<ParticleEffect>();

    /// <summary>
    /// Seconds a marker takes to cross, and the pixel height of the arc at its midpoint.
    /// </summary>
    private float _swapDuration = 0.8f;
    private float _arcHeight = 100f;

    /// <summary>
    /// Marker colors by piece type; a type missing from this table is drawn white by
    /// CreateSwapEffect.
    /// </summary>
    private readonly Dictionary<TetrominoType, Color> _pieceColors = new Dictionary<TetrominoType, Color>
    {
        { TetrominoType.I, Colors.Cyan },
        { TetrominoType.O, Colors.Yellow },
        { TetrominoType.T, Colors.Purple },
        { TetrominoType.S, Colors.Green },
        { TetrominoType.Z, Colors.Red },
        { TetrominoType.J, Colors.Blue },
        { TetrominoType.L, Colors.Orange }
    };

    public override void _Ready()
    {
        // A high ZIndex plus full-rect anchors and zero offsets make the overlay cover its parent
        // and draw above lower-indexed items.
        ZIndex = 100;
        
        AnchorLeft = 0;
        AnchorTop = 0;
        AnchorRight = 1;
        AnchorBottom = 1;
        OffsetLeft = 0;
        OffsetTop = 0;
        OffsetRight = 0;
        OffsetBottom = 0;
        
        GD.Print("SwapEffectManager initialized");
    }

    /// <summary>
    /// Only types already in the table are overwritten; any extra keys in the argument are ignored.
    /// </summary>
    public void UpdatePieceColors(Dictionary<TetrominoType, Color> colors)
    {
        foreach (var kvp in colors)
        {
            if (_pieceColors.ContainsKey(kvp.Key))
            {
                _pieceColors[kvp.Key] = kvp.Value;
            }
        }
    }

    /// <summary>
    /// Positions are in grid cells. A null piece type skips that marker, but the particle burst is
    /// always created.
    /// </summary>
    public void TriggerSwapEffect(Vector2 topPiecePos, Vector2 bottomPiecePos, TetrominoType? topPieceType, TetrominoType? bottomPieceType)
    {
        GD.Print($"Triggering swap effect: Top={topPieceType} at {topPiecePos}, Bottom={bottomPieceType} at {bottomPiecePos}");
        
        // Processing must be re-enabled here because _Process switches itself off whenever both
        // lists run empty.
        SetProcess(true);
        
        var screenTopPos = GameCoordsToScreenCoords(topPiecePos);
        var screenBottomPos = GameCoordsToScreenCoords(bottomPiecePos);

        if (topPieceType.HasValue)
        {
            CreateSwapEffect(screenTopPos, screenBottomPos, topPieceType.Value, "top_to_bottom");
        }
        
        if (bottomPieceType.HasValue)
        {
            CreateSwapEffect(screenBottomPos, screenTopPos, bottomPieceType.Value, "bottom_to_top");
        }
        
        // For screen points (60,60) and (60,260) the burst is centered at (60,160).
        var centerPos = (screenTopPos + screenBottomPos) / 2;
        CreateSwapParticles(centerPos);
    }

    private void CreateSwapEffect(Vector2 startPos, Vector2 endPos, TetrominoType pieceType, string direction)
    {
        var swapEffect = new SwapEffect
        {
            StartPosition = startPos,
            EndPosition = endPos,
            CurrentPosition = startPos,
            Color = _pieceColors.GetValueOrDefault(pieceType, Colors.White),
            Progress = 0f,
            Duration = _swapDuration,
            ElapsedTime = 0f,
            IsActive = true,
            PieceType = pieceType,
            EffectType = direction
        };
        
        _activeSwapEffects.Add(swapEffect);
    }

    private void CreateSwapParticles(Vector2 centerPos)
    {
        // Angles are spaced evenly at 2π/15 (24°) apart, and each speed is random between 50 and
        // 150 pixels per second.
        var particleCount = 15;
        
        for (int i = 0; i < particleCount; i++)
        {
            var angle = (float)i / particleCount * Mathf.Pi * 2;
            var speed = 50f + GD.Randf() * 100f;
            var velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed;
            
            var color = new Color(1.0f, 0.8f, 0.3f, 1.0f);
            
            // The position jitter scales Vector2.One by a single random value, so the offset is
            // equal on both axes, from -10 to +10 pixels along the diagonal. Size is 2–5 px and
            // each lifetime field is drawn separately from 0.5–0.8 s.
            var particle = new ParticleEffect
            {
                Position = centerPos + Vector2.One * (GD.Randf() - 0.5f) * 20f,
                Velocity = velocity,
                Color = color,
                Size = 2f + GD.Randf() * 3f,
                MaxLifeTime = 0.5f + GD.Randf() * 0.3f,
                LifeTime = 0.5f + GD.Randf() * 0.3f,
                IsActive = true
            };
            
            _particles.Add(particle);
        }
    }

    /// <summary>
    /// Cells are 20 px with a 50 px margin, and the extra 10 reaches the cell center; cell (3,4)
    /// maps to (120,140).
    /// </summary>
    private Vector2 GameCoordsToScreenCoords(Vector2 gamePos)
    {
        return new Vector2(
            50 + gamePos.X * 20 + 10,
            50 + gamePos.Y * 20 + 10
        );
    }

    public override void _Process(double delta)
    {
        var deltaFloat = (float)delta;
        
        UpdateSwapEffects(deltaFloat);
        UpdateParticles(deltaFloat);
        
        // Both branches redraw, so the frame in which the lists become empty still repaints and
        // erases the last drawn shapes.
        if (_activeSwapEffects.Count > 0 || _particles.Count > 0)
        {
            QueueRedraw();
        }
        else
        {
            QueueRedraw();
            SetProcess(false);
        }
    }

    private void UpdateSwapEffects(float delta)
    {
        // Iterating backward lets RemoveAt drop entries without skipping the next one.
        for (int i = _activeSwapEffects.Count - 1; i >= 0; i--)
        {
            var effect = _activeSwapEffects[i];
            effect.ElapsedTime += delta;
            effect.Progress = effect.ElapsedTime / effect.Duration;
            
            // Finished effects are removed before drawing, so any drawn marker has progress below
            // 1.
            if (effect.Progress >= 1.0f)
            {
                GD.Print($"Swap effect completed and removed ({effect.EffectType})");
                _activeSwapEffects.RemoveAt(i);
            }
            else
            {
                // The straight-line position follows eased progress, while the arc uses raw
                // progress; sin peaks at progress 0.5, giving the full 100 px offset. With screen
                // Y pointing down, negating the offset for top_to_bottom bows that path upward, so
                // two swapping markers travel on opposite sides.
                var easedProgress = EaseInOutQuad(effect.Progress);
                
                var currentPos = effect.StartPosition.Lerp(effect.EndPosition, easedProgress);
                
                var arcOffset = Mathf.Sin(effect.Progress * Mathf.Pi) * _arcHeight;
                if (effect.EffectType == "top_to_bottom")
                {
                    arcOffset = -arcOffset;
                }
                currentPos.Y += arcOffset;
                
                effect.CurrentPosition = currentPos;
                
                // Opacity fades linearly from 1 to 0.7; at progress 0.5 it is 0.85.
                var alpha = 1.0f - effect.Progress * 0.3f;
                effect.Color = new Color(effect.Color.R, effect.Color.G, effect.Color.B, alpha);
                
                _activeSwapEffects[i] = effect;
            }
        }
    }

    private void UpdateParticles(float delta)
    {
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];
            
            particle.Position += particle.Velocity * delta;
            particle.LifeTime -= delta;
            
            // Alpha equals the remaining fraction of life and reaches zero as LifeTime runs out.
            var lifeRatio = particle.LifeTime / particle.MaxLifeTime;
            var newAlpha = lifeRatio;
            particle.Color = new Color(particle.Color.R, particle.Color.G, particle.Color.B, newAlpha);
            
            // The velocity shrinks by 5% per frame, not per second, so how fast sparks slow down
            // depends on frame rate.
            particle.Velocity *= 0.95f;
            
            if (particle.LifeTime <= 0)
            {
                _particles.RemoveAt(i);
            }
            else
            {
                _particles[i] = particle;
            }
        }
    }

    /// <summary>
    /// Quadratic ease-in-out: 0.25 → 0.125, 0.5 → 0.5, 0.75 → 0.875.
    /// </summary>
    private float EaseInOutQuad(float t)
    {
        return t < 0.5f ? 2 * t * t : 1 - Mathf.Pow(-2 * t + 2, 2) / 2;
    }

    public override void _Draw()
    {
        foreach (var effect in _activeSwapEffects)
        {
            DrawSwapEffect(effect);
        }
        
        foreach (var particle in _particles)
        {
            // Invisible sparks are skipped. Each visible spark gets a halo at twice its radius and
            // 30% of its alpha.
            if (particle.IsActive && particle.Color.A > 0)
            {
                DrawCircle(particle.Position, particle.Size, particle.Color);
                
                var glowColor = particle.Color;
                glowColor.A *= 0.3f;
                DrawCircle(particle.Position, particle.Size * 2, glowColor);
            }
        }
    }

    private void DrawSwapEffect(SwapEffect effect)
    {
        // The radius pulses 15 ± 3 px, with sin(4πp) completing two full cycles over one trip.
        var size = 15f + Mathf.Sin(effect.Progress * Mathf.Pi * 4) * 3f;
        
        DrawCircle(effect.CurrentPosition, size, effect.Color);
        
        var glowColor = effect.Color;
        glowColor.A *= 0.4f;
        DrawCircle(effect.CurrentPosition, size * 1.5f, glowColor);
        
        DrawSwapTrail(effect);
        
        DrawRotationIndicator(effect);
    }

    private void DrawSwapTrail(SwapEffect effect)
    {
        var trailSegments = 8;
        var trailLength = 0.3f;
        
        for (int i = 0; i < trailSegments; i++)
        {
            // The eight samples trail up to 0.2625 progress behind the marker, and samples before
            // the start are skipped. Each repeats the marker's easing and arc math so the trail
            // lies on the same path. Sample 0 sits on the marker itself.
            var segmentProgress = effect.Progress - ((float)i / trailSegments) * trailLength;
            if (segmentProgress < 0) continue;
            
            var easedProgress = EaseInOutQuad(segmentProgress);
            var segmentPos = effect.StartPosition.Lerp(effect.EndPosition, easedProgress);
            
            var arcOffset = Mathf.Sin(segmentProgress * Mathf.Pi) * _arcHeight;
            if (effect.EffectType == "top_to_bottom")
            {
                arcOffset = -arcOffset;
            }
            segmentPos.Y += arcOffset;
            
            // Opacity falls from 0.6 toward 0.075 times the marker's alpha, and the radius shrinks
            // from 9.6 to 1.2 px.
            var trailAlpha = (1.0f - (float)i / trailSegments) * 0.6f * effect.Color.A;
            var trailSize = (8f - i) * 1.2f;
            
            if (trailSize > 0)
            {
                var trailColor = effect.Color;
                trailColor.A = trailAlpha;
                DrawCircle(segmentPos, trailSize, trailColor);
            }
        }
    }

    /// <summary>
    /// Draws three arrows 120° apart that spin at 5 rad/s. Their distance from the center swings 25
    /// ± 5 px once per trip. Each arrow is an 8 px stroke tangent to its circle, with two 4 px head
    /// strokes turned ±144° from its direction.
    /// </summary>
    private void DrawRotationIndicator(SwapEffect effect)
    {
        var rotationSpeed = 5f;
        var arrowAngle = effect.ElapsedTime * rotationSpeed;
        
        for (int i = 0; i < 3; i++)
        {
            var angle = arrowAngle + (i * Mathf.Pi * 2 / 3);
            var distance = 25f + Mathf.Sin(effect.Progress * Mathf.Pi * 2) * 5f;
            
            var startPos = effect.CurrentPosition + new Vector2(
                Mathf.Cos(angle) * distance,
                Mathf.Sin(angle) * distance
            );
            
            var direction = new Vector2(
                Mathf.Cos(angle + Mathf.Pi / 2),
                Mathf.Sin(angle + Mathf.Pi / 2)
            );
            var endPos = startPos + direction * 8f;
            
            var arrowColor = Colors.White;
            arrowColor.A = 0.8f * effect.Color.A;
            
            DrawLine(startPos, endPos, arrowColor, 2f);
            
            var arrowHead1 = endPos + direction.Rotated(Mathf.Pi * 0.8f) * 4f;
            var arrowHead2 = endPos + direction.Rotated(-Mathf.Pi * 0.8f) * 4f;
            
            DrawLine(endPos, arrowHead1, arrowColor, 2f);
            DrawLine(endPos, arrowHead2, arrowColor, 2f);
        }
    }

    /// <summary>
    /// Only markers are counted, so particles may still be fading when this returns false.
    /// </summary>
    public bool IsSwapEffectActive()
    {
        return _activeSwapEffects.Count > 0;
    }

    /// <summary>
    /// Processing is stopped directly, so the queued redraw is the one that clears the screen.
    /// </summary>
    public void ClearAllEffects()
    {
        _activeSwapEffects.Clear();
        _particles.Clear();
        SetProcess(false);
        QueueRedraw();
        GD.Print("All swap effects cleared");
    }
}
