/*
 * Draws a full-screen weather overlay on a Godot Control: falling rain or snow particles, drifting
 * fog and cloud particles, a fog tint and random lightning flashes. UpdateWeatherEffects is the
 * entry point; it clears all particles and then sets the spawn cap, spawn rate, direction, speed
 * and wind for the chosen condition, scaled by intensity. Each frame, _Process spawns particles on
 * a fixed-rate timer up to the cap, then moves, fades and culls them, advances the lightning cycle
 * during thunderstorms and requests a redraw. _Draw paints the tint, then the flash, then each
 * particle in a shape chosen by the current condition. Until UpdateWeatherEffects is called, the
 * cap is 0, so nothing spawns.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class WeatherEffects : Control
{
    private WeatherCondition _currentWeather;
    private WeatherIntensity _currentIntensity = WeatherIntensity.Moderate;
    private Color _particleColor = Colors.White;

    private int _maxParticles = 0;
    private float _spawnRate = 0.0f;
    private float _spawnTimer = 0.0f;
    private Vector2 _gravityDirection = Vector2.Zero;
    private float _windForce = 0.0f;
    private float _particleSpeed = 100.0f;
    /// <summary>
    /// Width and height used both to place new particles and to cull particles that leave the
    /// screen.
    /// </summary>
    private Vector2 _spawnArea = Vector2.Zero;
    private bool _isThunderstorm = false;
    /// <summary>
    /// Does two jobs: before a flash it counts down to the next strike, and after a flash it is
    /// reset to the next gap.
    /// </summary>
    private float _lightningTimer = 0.0f;
    private float _lightningDuration = 0.0f;
    private bool _lightningActive = false;
    private Color _lightningColor = new Color(1f, 1f, 0.8f, 0.3f);
    private bool _isFoggy = false;
    private float _fogDensity = 0.0f;
    private Color _fogColor = new Color(0.8f, 0.8f, 0.8f, 0.3f);

    private List<WeatherParticle> _particles = new List<WeatherParticle>();

    public override void _Ready()
    {
        // Anchors 0 to 1 with zero offsets stretch the control over its whole parent, so the fog
        // and flash rectangles cover the screen.
        AnchorLeft = 0.0f;
        AnchorTop = 0.0f;
        AnchorRight = 1.0f;
        AnchorBottom = 1.0f;
        OffsetLeft = 0.0f;
        OffsetTop = 0.0f;
        OffsetRight = 0.0f;
        OffsetBottom = 0.0f;

        // Read only here, so the spawn and cull bounds keep the viewport size from ready time.
        _spawnArea = GetViewportRect().Size;

        GD.Print("WeatherEffects initialized");
    }

    // Main update method
    public void UpdateWeatherEffects(WeatherCondition weather, WeatherIntensity intensity, Color particleColor)
    {
        _currentWeather = weather;
        _currentIntensity = intensity;
        _particleColor = particleColor;

        // The reset must come first: each configure method sets only the fields it cares about.
        // Any condition the switch below doesn't list is left reset, with a cap of 0 and no
        // effect.
        ResetEffects();
        ConfigureWeatherEffect(weather, intensity);

        GD.Print($"Weather effects updated: {weather} ({intensity})");
    }

    private void ResetEffects()
    {
        // Removes every existing particle at once, so a weather change doesn't fade the old
        // particles out. It also cancels any flash in progress.
        _particles.Clear();
        _maxParticles = 0;
        _spawnRate = 0;
        _gravityDirection = Vector2.Zero;
        _windForce = 0;
        _isThunderstorm = false;
        _isFoggy = false;
        _lightningActive = false;
    }

    private void ConfigureWeatherEffect(WeatherCondition weather, WeatherIntensity intensity)
    {
        // Every spawn setting is multiplied by this value. For example, Light rain gets a cap of
        // 40, a rate of 32 per second and a speed of 240, where Heavy rain gets 100, 80 and 300.
        float intensityMultiplier = intensity switch
        {
            WeatherIntensity.Light => 0.4f,
            WeatherIntensity.Moderate => 0.7f,
            WeatherIntensity.Heavy => 1.0f,
            _ => 0.7f
        };

        switch (weather)
        {
            case WeatherCondition.Rain:
            case WeatherCondition.Drizzle:
                ConfigureRainEffect(intensityMultiplier);
                break;
            case WeatherCondition.Snow:
                ConfigureSnowEffect(intensityMultiplier);
                break;
            case WeatherCondition.Thunderstorm:
                ConfigureThunderstormEffect(intensityMultiplier);
                break;
            case WeatherCondition.Mist:
            case WeatherCondition.Fog:
                ConfigureFogEffect(intensityMultiplier);
                break;
            case WeatherCondition.Clouds:
                ConfigureCloudsEffect(intensityMultiplier);
                break;
        }
    }

    private void ConfigureRainEffect(float intensity)
    {
        _maxParticles = (int)(100 * intensity);
        _spawnRate = intensity * 80.0f;
        // Normalized before use, so this sets only the direction. The speed comes from
        // _particleSpeed.
        _gravityDirection = new Vector2(0.1f, 1.0f); // Diagonal fall
        _particleSpeed = 200.0f + (intensity * 100.0f);
        _windForce = intensity * 30.0f;

        GD.Print($"Rain configured: {_maxParticles} particles, speed: {_particleSpeed}");
    }

    private void ConfigureSnowEffect(float intensity)
    {
        _maxParticles = (int)(80 * intensity);
        _spawnRate = intensity * 40.0f;
        _gravityDirection = new Vector2(0, 0.5f); // Slow fall
        _particleSpeed = 50.0f + (intensity * 25.0f);
        _windForce = intensity * 15.0f;

        GD.Print($"Snow configured: {_maxParticles} particles, speed: {_particleSpeed}");
    }

    private void ConfigureThunderstormEffect(float intensity)
    {
        ConfigureRainEffect(intensity);
        _isThunderstorm = true;
        // The first strike comes 1 to 4 seconds after configuration. Later gaps are set in
        // UpdateLightningEffect.
        _lightningTimer = GD.Randf() * 3.0f + 1.0f;

        GD.Print("Thunderstorm configured with lightning effects");
    }

    private void ConfigureFogEffect(float intensity)
    {
        _isFoggy = true;
        // At Heavy intensity the density is 0.4, which also becomes the alpha of the full-screen
        // tint.
        _fogDensity = intensity * 0.4f;
        _fogColor = new Color(0.8f, 0.8f, 0.8f, _fogDensity);
        _spawnRate = intensity * 5f; // Occasional mist particles
        // The cap is sized so that spawning can keep up with expiry. At Heavy intensity the rate
        // is 5 per second, giving 60 particles.
        _maxParticles = (int)(_spawnRate * 12.0f); // Rate times the longest mist lifetime
        _gravityDirection = Vector2.Zero; // Floating particles
        _particleSpeed = 10.0f + (intensity * 5.0f);
        _windForce = intensity * 5.0f;

        GD.Print($"Fog configured: density {_fogDensity}");
    }

    private void ConfigureCloudsEffect(float intensity)
    {
        _maxParticles = (int)(10 * intensity);
        _spawnRate = intensity * 2f;
        _gravityDirection = Vector2.Zero;
        _particleSpeed = 20.0f;
        _windForce = intensity * 10.0f;
    }

    public override void _Process(double delta)
    {
        var deltaFloat = (float)delta;

        UpdateParticleSpawning(deltaFloat);
        UpdateParticles(deltaFloat);

        if (_isThunderstorm)
        {
            UpdateLightningEffect(deltaFloat);
        }

        QueueRedraw();
    }

    private void UpdateParticleSpawning(float delta)
    {
        // Skips the spawn loop when no weather is configured, so the 1 / _spawnRate interval is
        // never evaluated with a rate of 0.
        if (_maxParticles == 0) return;

        _spawnTimer += delta;

        // Spawns one particle per interval of 1 / _spawnRate seconds and carries the leftover time
        // forward. At 80 per second the interval is 0.0125 s, so a 0.016 s frame spawns one
        // particle and keeps 0.0035 s. While the cap is reached the timer keeps growing, so a
        // burst can spawn once particles expire.
        while (_spawnTimer >= 1.0f / _spawnRate && _particles.Count < _maxParticles)
        {
            SpawnParticle();
            _spawnTimer -= 1.0f / _spawnRate;
        }
    }

    private void SpawnParticle()
    {
        var particle = new WeatherParticle();

        // Fog, mist and clouds have zero gravity, so their particles appear anywhere on screen
        // instead of entering from the top.
        if (_currentWeather == WeatherCondition.Fog || _currentWeather == WeatherCondition.Mist || _currentWeather == WeatherCondition.Clouds)
        {
            // Fog and cloud particles spawn across the screen
            particle.Position = new Vector2(
                GD.Randf() * _spawnArea.X,
                GD.Randf() * _spawnArea.Y
            );
        }
        else
        {
            // Rain/Snow particles spawn at top
            particle.Position = new Vector2(
                GD.Randf() * (_spawnArea.X + 100) - 50, // Slight horizontal bleed
                -10
            );
        }

        // For zero-gravity conditions this is a zero vector, so the velocity comes only from the
        // random wind term.
        var direction = _gravityDirection.Normalized();
        var speed = _particleSpeed;
        // The horizontal push is random, between -0.5 and +0.5 times _windForce, so drops drift at
        // different angles.
        var wind = new Vector2(GD.Randf() - 0.5f, 0) * _windForce;

        particle.Velocity = (direction * speed) + wind;
        particle.Size = GetParticleSize();
        particle.Alpha = GD.Randf() * 0.6f + 0.4f;
        particle.Rotation = GD.Randf() * Mathf.Tau;
        particle.MaxLifeTime = GetParticleLifetime();
        // LifeTime counts down from MaxLifeTime, and their ratio drives the fade in
        // UpdateParticles.
        particle.LifeTime = particle.MaxLifeTime;

        // Set original color
        var coloredColor = _particleColor;
        // The configured tint keeps its RGB, but its alpha is replaced per particle.
        coloredColor.A = particle.Alpha;
        particle.Color = coloredColor;

        _particles.Add(particle);
    }

    private float GetParticleSize()
    {
        var size = _currentWeather switch
        {
            WeatherCondition.Rain or WeatherCondition.Drizzle or WeatherCondition.Thunderstorm => GD.Randf() * 2.0f + 1.0f,
            WeatherCondition.Snow => GD.Randf() * 4.0f + 2.0f,
            WeatherCondition.Mist or WeatherCondition.Fog => GD.Randf() * 20.0f + 10.0f,
            _ => GD.Randf() * 3.0f + 2.0f
        };
        return size;
    }

    private float GetParticleLifetime()
    {
        // Mist and fog particles live at most 12 seconds, which is the factor ConfigureFogEffect
        // uses to size its cap.
        var lifetime = _currentWeather switch
        {
            WeatherCondition.Rain or WeatherCondition.Drizzle or WeatherCondition.Thunderstorm => 3.0f + GD.Randf() * 2.0f,
            WeatherCondition.Snow => 5.0f + GD.Randf() * 3.0f,
            WeatherCondition.Mist or WeatherCondition.Fog => 8.0f + GD.Randf() * 4.0f,
            _ => 4.0f + GD.Randf() * 2.0f
        };
        return lifetime;
    }

    private void UpdateParticles(float delta)
    {
        // Iterates backwards so RemoveAt(i) doesn't shift the indices still to be visited.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];

            // Update position
            particle.Position += particle.Velocity * delta;

            // Update lifetime
            particle.LifeTime -= delta;
            var lifeRatio = particle.LifeTime / particle.MaxLifeTime;
            // Overrides the alpha set at spawn time with a linear fade from 0.8 down to 0. At half
            // of its life a particle has alpha 0.4.
            particle.Alpha = Mathf.Lerp(0, 0.8f, lifeRatio);

            // Update color alpha
            var currentColor = particle.Color;
            currentColor.A = particle.Alpha;
            particle.Color = currentColor;

            // Wind sway for gentle movement
            if (_windForce > 0)
            {
                // Adding the index to the phase puts neighbouring particles out of step. The
                // amplitude is a tenth of the wind; Heavy rain sways by up to 3 px/s each second.
                var sway = Mathf.Sin((float)Time.GetTicksMsec() / 1000f + i) * _windForce * 0.1f;
                particle.Velocity = new Vector2(particle.Velocity.X + (sway * delta), particle.Velocity.Y);
            }

            // Special rotation for snow
            if (_currentWeather == WeatherCondition.Snow)
            {
                // Spins flakes at 2 radians per second, which turns the spokes in DrawSnowflake.
                particle.Rotation += delta * 2.0f;
            }

            // Remove particles that are off screen or expired
            if (particle.LifeTime <= 0 ||
                particle.Position.Y > _spawnArea.Y + 50 ||
                particle.Position.X < -50 ||
                particle.Position.X > _spawnArea.X + 50)
            {
                _particles.RemoveAt(i);
            }
            else
            {
                // Stores the updated particle back in its slot in the list.
                _particles[i] = particle;
            }
        }
    }

    private void UpdateLightningEffect(float delta)
    {
        if (_lightningActive)
        {
            _lightningDuration -= delta;
            if (_lightningDuration <= 0)
            {
                _lightningActive = false;
                // After each flash the next wait is 2 to 6 seconds, longer than the first wait of
                // 1 to 4 seconds.
                _lightningTimer = GD.Randf() * 4.0f + 2.0f; // Next lightning in 2-6 seconds
            }
        }
        else
        {
            _lightningTimer -= delta;
            if (_lightningTimer <= 0)
            {
                TriggerLightning();
            }
        }
    }

    private void TriggerLightning()
    {
        _lightningActive = true;
        // A flash lasts 0.1 to 0.2 seconds, only a few frames at typical frame rates.
        _lightningDuration = 0.1f + GD.Randf() * 0.1f; // Brief flash
        _lightningColor = new Color(
            0.9f + GD.Randf() * 0.1f, // White or slightly yellow
            0.9f + GD.Randf() * 0.1f,
            0.7f + GD.Randf() * 0.2f,
            0.2f + GD.Randf() * 0.3f
        );

        GD.Print("Lightning strike!");
    }

    public override void _Draw()
    {
        // Draw fog background
        if (_isFoggy && _fogDensity > 0)
        {
            // The tint is drawn first, so the flash and the particles are painted over it.
            DrawRect(GetRect(), _fogColor);
        }

        // Draw lightning flash
        if (_lightningActive)
        {
            DrawRect(GetRect(), _lightningColor);
        }

        // Draw particles
        foreach (var particle in _particles)
        {
            DrawParticle(particle);
        }
    }

    private void DrawParticle(WeatherParticle particle)
    {
        var pos = particle.Position;
        var color = particle.Color;

        switch (_currentWeather)
        {
            case WeatherCondition.Rain:
            case WeatherCondition.Drizzle:
            case WeatherCondition.Thunderstorm:
                // Rain drops as short streaks
                var dropEnd = pos + particle.Velocity.Normalized() * (particle.Size * 3.0f);
                DrawLine(pos, dropEnd, color, particle.Size * 0.5f);
                break;

            case WeatherCondition.Snow:
                // Snowflakes as small stars
                DrawSnowflake(pos, particle.Size, color, particle.Rotation);
                break;

            case WeatherCondition.Mist:
            case WeatherCondition.Fog:
                // Fog as soft circles
                DrawCircle(pos, particle.Size, color);
                break;

            // Clouds, and any other condition that spawns particles, are drawn as plain circles.
            default:
                // Default sparkle
                DrawCircle(pos, particle.Size, color);
                break;
        }
    }

    private void DrawSnowflake(Vector2 position, float size, Color color, float rotation)
    {
        // Draw a simple snowflake using lines
        DrawCircle(position, size * 0.5f, color);

        for (var i = 0; i < 6; i++)
        {
            // Six spokes 60 degrees (Pi / 3) apart, all offset by the particle's rotation. Each
            // spoke runs from 0.3 times the size out to the full size, leaving a gap around the
            // centre dot.
            var angle = rotation + (i * Mathf.Pi / 3);
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var startPoint = position + direction * (size * 0.3f);
            var endPoint = position + direction * size;
            DrawLine(startPoint, endPoint, color, 1.0f);
        }
    }
}
