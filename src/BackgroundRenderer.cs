/*
 * Draws a full-screen animated backdrop: five parallax mountain ridges shaped by Perlin noise,
 * drifting clouds, flying birds by day and twinkling stars by night. _Ready must run first,
 * because it creates the noise generators and fills the mountain, cloud, bird and star collections
 * that every other method reads. UpdateBackground stores the theme, time of day and weather and
 * recolors the mountains and clouds from them; nothing is drawn until it has supplied a non-null
 * theme. Each frame, _Process advances the shared clocks and positions and then requests a redraw,
 * so _Draw paints the layers back to front.
 */
using Godot;
using System.Collections.Generic;

public partial class BackgroundRenderer : Control
{
    /// <summary>
    /// Null until UpdateBackground supplies a theme; _Draw, UpdateMountainColors and
    /// UpdateCloudColors all return early while it is null.
    /// </summary>
    private GameTheme _currentTheme;
    private TimeOfDay _currentTimeOfDay = TimeOfDay.Day;
    private WeatherCondition _currentWeather = WeatherCondition.Clear;
    private WeatherIntensity _currentWeatherIntensity = WeatherIntensity.Moderate;
    
    // Mountain and terrain elements
    private MountainLayer[] _mountainLayers;
    /// <summary>
    /// Points per ridge profile. It must be at least 2, because CreateMountainLayer divides by
    /// _mountainResolution - 1 and DrawMountainLayer skips layers with fewer points.
    /// </summary>
    private int _mountainResolution = 100;
    /// <summary>
    /// Grows without bound at _scrollSpeed pixels per second. DrawMountainLayer scales it by each
    /// layer's parallax and wraps it with PosMod, so only its value modulo the layer width matters.
    /// </summary>
    private float _scrollOffset = 0f;
    private float _scrollSpeed = 10f;
    
    // Weather elements
    private List<CloudLayer> _clouds = new List<CloudLayer>();
    private int _maxClouds = 8;
    /// <summary>
    /// Seconds since start; it drives bird bobbing, wing flapping and star twinkle.
    /// </summary>
    private float _animationTime = 0f;
    
    // Noise for procedural generation
    private FastNoiseLite _mountainNoise;
    private FastNoiseLite _cloudNoise;
    
    // Animated elements
    private List<Vector2> _birds = new List<Vector2>();
    private List<Vector2> _stars = new List<Vector2>();
    
    /// <summary>
    /// Anchoring all four edges to the parent's edges with zero offsets stretches the control over
    /// its whole parent.
    /// </summary>
    public override void _Ready()
    {
        // Set up control properties
        AnchorLeft = 0;
        AnchorTop = 0;
        AnchorRight = 1;
        AnchorBottom = 1;
        OffsetLeft = 0;
        OffsetTop = 0;
        OffsetRight = 0;
        OffsetBottom = 0;
        
        // Initialize noise generators
        _mountainNoise = new FastNoiseLite();
        // Fixed seeds make the mountain profiles identical on every run, while clouds, birds and
        // stars still come from GD.Randf.
        _mountainNoise.Seed = 12345;
        _mountainNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        _mountainNoise.Frequency = 0.1f;
        
        _cloudNoise = new FastNoiseLite();
        _cloudNoise.Seed = 54321;
        _cloudNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        _cloudNoise.Frequency = 0.05f;
        
        // Generate initial background elements
        GenerateMountainLayers();
        // Clouds, birds and stars are placed using the viewport size at this moment, and none of
        // the generators run again in this class, so a resize leaves them where they are.
        GenerateClouds();
        GenerateAnimatedElements();
        
        GD.Print("BackgroundRenderer initialized with procedural mountains");
    }
    
    /// <summary>
    /// With a non-null theme this must not run before _Ready, because UpdateMountainColors loops
    /// over _mountainLayers, which _Ready creates.
    /// </summary>
    public void UpdateBackground(GameTheme theme, TimeOfDay timeOfDay, WeatherCondition weather, WeatherIntensity intensity)
    {
        _currentTheme = theme;
        _currentTimeOfDay = timeOfDay;
        _currentWeather = weather;
        _currentWeatherIntensity = intensity;
        
        // Update mountain colors based on theme
        UpdateMountainColors();
        
        // Update cloud colors and density
        UpdateCloudColors();
        
        // Update animated elements
        UpdateAnimatedElements();
        
        GD.Print($"Background updated for {timeOfDay} - {weather} ({intensity})");
    }
    
    private void GenerateMountainLayers()
    {
        var viewportSize = GetViewportRect().Size;
        // Index 0 is the most distant layer and 4 the nearest, and _Draw paints in index order, so
        // nearer ridges cover farther ones. Parallax rises from 0.05 to 1.0 and scale falls from
        // 3.0 to 1.0, so distant ridges scroll slowly and are stretched wider.
        // UpdateMountainColors replaces these colors once a theme arrives.
        _mountainLayers = new MountainLayer[5]; // 5 parallax layers
        
        // Create mountain layers from distant to close
        _mountainLayers[0] = CreateMountainLayer("Sky Mountains", new Color(0.7f, 0.8f, 0.9f, 0.3f), new Color(0.6f, 0.7f, 0.8f, 0.2f), 0.05f, 0.15f, 0.2f, 3.0f);
        _mountainLayers[1] = CreateMountainLayer("Far Mountains", new Color(0.6f, 0.7f, 0.8f, 0.6f), new Color(0.5f, 0.6f, 0.7f, 0.4f), 0.15f, 0.3f, 0.4f, 2.5f);
        _mountainLayers[2] = CreateMountainLayer("Mid Mountains", new Color(0.5f, 0.6f, 0.7f, 0.8f), new Color(0.4f, 0.5f, 0.6f, 0.6f), 0.3f, 0.5f, 0.6f, 2.0f);
        _mountainLayers[3] = CreateMountainLayer("Near Mountains", new Color(0.4f, 0.5f, 0.6f, 0.9f), new Color(0.3f, 0.4f, 0.5f, 0.7f), 0.6f, 0.7f, 0.8f, 1.5f);
        _mountainLayers[4] = CreateMountainLayer("Foreground Hills", new Color(0.3f, 0.4f, 0.5f, 1.0f), new Color(0.2f, 0.3f, 0.4f, 0.8f), 1.0f, 0.4f, 1.0f, 1.0f);
    }
    
    private MountainLayer CreateMountainLayer(string name, Color baseColor, Color shadowColor, float parallax, float baseHeight, float roughness, float scale)
    {
        var layer = new MountainLayer();
        var viewportSize = GetViewportRect().Size;
        
        // Generate mountain profile using noise
        var points = new MountainPoint[_mountainResolution];
        
        for (int i = 0; i < _mountainResolution; i++)
        {
            // x runs from 0 to the viewport width times scale. With 100 points, a 1000-pixel
            // viewport and scale 2.0, point 99 sits at x = 2000.
            float x = (float)i / (_mountainResolution - 1) * viewportSize.X * scale;
            
            // Use noise to create mountain shape
            float noiseValue = _mountainNoise.GetNoise2D(x * 0.01f, 0);
            float detailNoise = _mountainNoise.GetNoise2D(x * 0.05f, 100) * 0.3f;
            float fineNoise = _mountainNoise.GetNoise2D(x * 0.1f, 200) * 0.1f;
            
            float combinedNoise = noiseValue + detailNoise + fineNoise;
            // Height is a fraction of the viewport height measured from the bottom. For example,
            // baseHeight 0.3, roughness 0.6 and combined noise 0.5 give 0.6, so Y = H * 0.4. The
            // clamp keeps each ridge between 10% and 90% of the screen height.
            float height = baseHeight + (combinedNoise * roughness);
            height = Mathf.Clamp(height, 0.1f, 0.9f); // Keep mountains reasonable
            
            points[i] = new MountainPoint
            {
                Position = new Vector2(x, viewportSize.Y * (1.0f - height)),
                Height = height,
                Noise = combinedNoise
            };
        }
        
        layer.Name = name;
        layer.BaseColor = baseColor;
        layer.ShadowColor = shadowColor;
        layer.Parallax = parallax;
        layer.BaseHeight = baseHeight;
        layer.Roughness = roughness;
        layer.Scale = scale;
        layer.Points = points;
        
        return layer;
    }
    
    private void GenerateClouds()
    {
        var viewportSize = GetViewportRect().Size;
        // Clearing first lets this rebuild run again without piling onto the old clouds.
        _clouds.Clear();
        
        for (int i = 0; i < _maxClouds; i++)
        {
            // X starts anywhere from 0 to 1.5 viewport widths, so some clouds begin off screen to
            // the right; UpdateClouds wraps them to the left once they are past the width plus
            // their own size. Y lies in the band from 10% to 50% of the height. Widths are 60–180
            // px, heights 20–60 px and speeds 5–20 px per second.
            var cloud = new CloudLayer
            {
                Position = new Vector2(
                    GD.Randf() * viewportSize.X * 1.5f,
                    GD.Randf() * viewportSize.Y * 0.4f + viewportSize.Y * 0.1f
                ),
                Size = new Vector2(
                    60 + GD.Randf() * 120,
                    20 + GD.Randf() * 40
                ),
                Color = new Color(1, 1, 1, 0.3f + GD.Randf() * 0.4f),
                Speed = 5 + GD.Randf() * 15,
                Alpha = 0.2f + GD.Randf() * 0.3f
            };
            
            _clouds.Add(cloud);
        }
    }
    
    private void GenerateAnimatedElements()
    {
        var viewportSize = GetViewportRect().Size;
        
        // Generate some birds for daytime
        _birds.Clear();
        // Three birds are placed in the band from 20% to 50% of the height, the same band
        // UpdateBirds uses when it respawns one.
        for (int i = 0; i < 3; i++)
        {
            _birds.Add(new Vector2(
                GD.Randf() * viewportSize.X,
                viewportSize.Y * 0.2f + GD.Randf() * viewportSize.Y * 0.3f
            ));
        }
        
        // Generate some stars for night
        _stars.Clear();
        // Fifty stars are scattered over the top 60% of the screen; they never move and only
        // twinkle in DrawStars.
        for (int i = 0; i < 50; i++)
        {
            _stars.Add(new Vector2(
                GD.Randf() * viewportSize.X,
                GD.Randf() * viewportSize.Y * 0.6f
            ));
        }
    }
    
    private void UpdateMountainColors()
    {
        if (_currentTheme == null) return;
        
        var baseColor = _currentTheme.BackgroundTop;
        var accentColor = _currentTheme.BackgroundBottom;
        
        // Adjust colors based on weather and time
        float weatherIntensity = _currentWeatherIntensity switch
        {
            WeatherIntensity.Light => 0.8f,
            WeatherIntensity.Moderate => 0.6f,
            WeatherIntensity.Heavy => 0.4f,
            _ => 0.6f
        };
        
        // The weather weight is larger for lighter weather, so Light (0.8) pulls mountains further
        // toward the weather tint than Heavy (0.4).
        for (int i = 0; i < _mountainLayers.Length; i++)
        {
            // The layer factor runs 0.2, 0.4, … 1.0, so the blend toward BackgroundBottom grows
            // from 0.14 for the farthest ridge to 0.7 for the nearest.
            float layerIntensity = (i + 1) / (float)_mountainLayers.Length;
            var mountainColor = baseColor.Lerp(accentColor, layerIntensity * 0.7f);
            // The shadow is taken before the weather tint, so outlines keep the theme hue.
            // Multiplying a Godot Color by 0.7 also scales its alpha.
            var shadowColor = mountainColor * 0.7f;
            
            // Apply weather adjustments
            switch (_currentWeather)
            {
                case WeatherCondition.Rain:
                case WeatherCondition.Drizzle:
                    mountainColor = mountainColor.Lerp(new Color(0.4f, 0.5f, 0.6f, mountainColor.A), weatherIntensity);
                    break;
                case WeatherCondition.Snow:
                    mountainColor = mountainColor.Lerp(new Color(0.9f, 0.95f, 1.0f, mountainColor.A), weatherIntensity);
                    break;
                case WeatherCondition.Mist:
                case WeatherCondition.Fog:
                    // The fog target has 60% of the current alpha, so ridges turn partly
                    // transparent. At Heavy (weight 0.4), alpha becomes A * (0.6 + 0.4 * 0.6) =
                    // 0.84A. Weathers not listed here, such as Clear or Clouds, keep the plain
                    // theme blend.
                    mountainColor = mountainColor.Lerp(new Color(0.8f, 0.8f, 0.8f, mountainColor.A * 0.6f), weatherIntensity);
                    break;
                case WeatherCondition.Thunderstorm:
                    mountainColor = mountainColor.Lerp(new Color(0.3f, 0.3f, 0.4f, mountainColor.A), weatherIntensity);
                    break;
            }
            
            _mountainLayers[i].BaseColor = mountainColor;
            _mountainLayers[i].ShadowColor = shadowColor;
        }
    }
    
    private void UpdateCloudColors()
    {
        if (_currentTheme == null) return;
        
        // The default is the theme's top color taken 70% of the way to white; the weathers listed
        // below replace it with fixed greys.
        var cloudColor = _currentTheme.BackgroundTop.Lerp(Colors.White, 0.7f);
        
        switch (_currentWeather)
        {
            case WeatherCondition.Thunderstorm:
                cloudColor = new Color(0.3f, 0.3f, 0.4f, 0.8f);
                break;
            case WeatherCondition.Rain:
            case WeatherCondition.Drizzle:
                cloudColor = new Color(0.5f, 0.5f, 0.6f, 0.7f);
                break;
            case WeatherCondition.Clouds:
                cloudColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);
                break;
        }
        
        for (int i = 0; i < _clouds.Count; i++)
        {
            var cloud = _clouds[i];
            cloud.Color = cloudColor;
            // Alpha is rerolled on every call, so each theme or weather update gives the clouds a
            // new random transparency between 0.3 and 0.7 of the chosen alpha.
            cloud.Alpha = cloudColor.A * (0.3f + GD.Randf() * 0.4f);
            // The list indexer returns a copy when CloudLayer is a struct, so writing the item
            // back is what keeps the change.
            _clouds[i] = cloud;
        }
    }
    
    private void UpdateAnimatedElements()
    {
    }
    
    public override void _Process(double delta)
    {
        float deltaFloat = (float)delta;
        _animationTime += deltaFloat;
        
        // Update scroll offset for parallax
        _scrollOffset += _scrollSpeed * deltaFloat;
        
        // Update cloud positions
        UpdateClouds(deltaFloat);
        
        // Update birds
        UpdateBirds(deltaFloat);
        
        // Update stars (for night)
        // No movement needed for stars, just twinkling
        
        QueueRedraw(); // Redraw every frame for animations
    }
    
    private void UpdateClouds(float delta)
    {
        var viewportSize = GetViewportRect().Size;
        
        for (int i = 0; i < _clouds.Count; i++)
        {
            var cloud = _clouds[i];
            var newPosition = cloud.Position;
            newPosition.X += cloud.Speed * delta;
            
            // Wrap clouds around
            if (newPosition.X > viewportSize.X + cloud.Size.X)
            {
                // A cloud wraps only once it is a full cloud width past the right edge. It then
                // restarts just off the left edge with a fresh height in the spawn band, so it
                // slides in rather than popping into view.
                newPosition.X = -cloud.Size.X;
                newPosition.Y = GD.Randf() * viewportSize.Y * 0.4f + viewportSize.Y * 0.1f;
            }
            
            cloud.Position = newPosition;
            _clouds[i] = cloud;
        }
    }
    
    private void UpdateBirds(float delta)
    {
        var viewportSize = GetViewportRect().Size;
        
        // Birds stay frozen in place at night, when _Draw also hides them, and they resume from
        // the same spot when night ends.
        if (_currentTimeOfDay != TimeOfDay.Night)
        {
            for (int i = 0; i < _birds.Count; i++)
            {
                var bird = _birds[i];
                bird.X += 20 * delta;
                // Adding i gives each bird its own phase, so they do not bob in step; the vertical
                // drift is at most 5 px per second.
                bird.Y += Mathf.Sin(_animationTime * 2 + i) * 5 * delta;
                
                if (bird.X > viewportSize.X + 50)
                {
                    bird.X = -50;
                    bird.Y = viewportSize.Y * 0.2f + GD.Randf() * viewportSize.Y * 0.3f;
                }
                
                // Vector2 is a struct, so the updated copy must be stored back into the list.
                _birds[i] = bird;
            }
        }
    }
    
    public override void _Draw()
    {
        // With no theme nothing is drawn, although _Process keeps moving the clouds and birds.
        if (_currentTheme == null) return;
        
        var viewportSize = GetViewportRect().Size;
        
        // Draw mountain layers from back to front
        for (int i = 0; i < _mountainLayers.Length; i++)
        {
            DrawMountainLayer(_mountainLayers[i]);
        }
        
        // Draw clouds
        if (_currentWeather == WeatherCondition.Clouds || _currentWeather == WeatherCondition.Clear)
        {
            // Clouds are drawn only in Clouds or Clear weather; other weathers recolor them in
            // UpdateCloudColors but leave them hidden.
            DrawClouds();
        }
        
        // Draw time-specific elements
        if (_currentTimeOfDay != TimeOfDay.Night)
        {
            DrawBirds();
        }
        else
        {
            DrawStars();
        }
    }
    
    private void DrawMountainLayer(MountainLayer layer)
    {
        if (layer.Points == null || layer.Points.Length < 2) return;
        
        var viewportSize = GetViewportRect().Size;
        var mountainPoints = new List<Vector2>();
        
        // Add scroll offset for parallax
        float layerWidth = viewportSize.X * layer.Scale;
        // PosMod keeps the offset in [0, layerWidth) as _scrollOffset grows. For example, viewport
        // 1000, scale 1.5, parallax 0.6 and _scrollOffset 3000 give 1800 mod 1500 = 300.
        float offset = Mathf.PosMod(_scrollOffset * layer.Parallax, layerWidth);
        
        // The polygon is a bottom-left corner, the profile, a second copy of the profile shifted
        // one layer width to the right, and a bottom-right corner. Since the offset is below
        // layerWidth and every scale is at least 1, the two copies span from -offset to 2 *
        // layerWidth - offset, which covers the screen.
        mountainPoints.Add(new Vector2(-offset, viewportSize.Y));
        
        foreach (var point in layer.Points)
        {
            mountainPoints.Add(new Vector2(point.Position.X - offset, point.Position.Y));
        }
        
        foreach (var point in layer.Points)
        {
            mountainPoints.Add(new Vector2(point.Position.X + layerWidth - offset, point.Position.Y));
        }
        
        // This bottom-right corner uses the same x as the last point of the second copy, so
        // the closing edge drops straight down.
        mountainPoints.Add(new Vector2(layerWidth * 2 - offset, viewportSize.Y));
        
        // The early return guarantees at least two profile points, so the list holds at least six
        // entries and these checks always pass.
        if (mountainPoints.Count >= 3)
        {
            // Draw mountain fill
            DrawColoredPolygon(mountainPoints.ToArray(), layer.BaseColor);
            
            // Draw mountain outline for definition
            if (mountainPoints.Count >= 4)
            {
                // The two bottom corners are dropped so the outline traces only the ridge line,
                // not the sides or the bottom.
                var outlinePoints = new Vector2[mountainPoints.Count - 2];
                for (int i = 1; i < mountainPoints.Count - 1; i++)
                {
                    outlinePoints[i - 1] = mountainPoints[i];
                }
                
                if (outlinePoints.Length >= 2)
                {
                    for (int i = 0; i < outlinePoints.Length - 1; i++)
                    {
                        DrawLine(outlinePoints[i], outlinePoints[i + 1], layer.ShadowColor, 2.0f);
                    }
                }
            }
        }
    }
    
    private void DrawClouds()
    {
        foreach (var cloud in _clouds)
        {
            DrawCloud(cloud.Position, cloud.Size, cloud.Color);
        }
    }
    
    private void DrawCloud(Vector2 position, Vector2 size, Color color)
    {
        // Draw cloud as overlapping circles
        int circleCount = 5;
        for (int i = 0; i < circleCount; i++)
        {
            // With five circles, t is 0, 0.25, 0.5, 0.75 and 1. The circles spread over 80% of the
            // width and sag downward toward the middle, since Godot's Y grows downward. For size
            // (100, 40), the middle circle sits at offset (40, 12) with radius 20, and the end
            // circles have radius 14.
            float t = (float)i / (circleCount - 1);
            Vector2 circlePos = position + new Vector2(
                size.X * t * 0.8f,
                Mathf.Sin(t * Mathf.Pi) * size.Y * 0.3f
            );
            
            float circleRadius = size.Y * 0.5f * (0.7f + Mathf.Sin(t * Mathf.Pi) * 0.3f);
            
            var circleColor = color;
            // This cut is applied on top of the color's own alpha, and where circles overlap their
            // translucency stacks.
            circleColor.A *= 0.7f;
            DrawCircle(circlePos, circleRadius, circleColor);
        }
    }
    
    private void DrawBirds()
    {
        // Alpha is forced to 0.6 whatever the theme color's own alpha is.
        var birdColor = _currentTheme?.UITextColor ?? Colors.Black;
        birdColor.A = 0.6f;
        
        foreach (var bird in _birds)
        {
            DrawBird(bird, birdColor);
        }
    }
    
    private void DrawBird(Vector2 position, Color color)
    {
        // Simple bird shape (V shape)
        float wingSpan = 8;
        // Every bird shares this value, so they all flap in unison. sin(t * 8) repeats about every
        // 0.79 seconds and moves the wing tips up and down by 2 px.
        float wingFlutter = Mathf.Sin(_animationTime * 8) * 2;
        
        Vector2 leftWing = position + new Vector2(-wingSpan, wingFlutter);
        Vector2 rightWing = position + new Vector2(wingSpan, wingFlutter);
        
        DrawLine(position, leftWing, color, 2.0f);
        DrawLine(position, rightWing, color, 2.0f);
    }
    
    private void DrawStars()
    {
        var starColor = _currentTheme?.AccentColor ?? Colors.White;
        starColor.A = 0.8f;
        
        foreach (var star in _stars)
        {
            // Twinkle ranges from 0.4 to 1.0, giving a radius of 1.4 to 2.0 px and an alpha of
            // 0.32 to 0.8. The position term gives each star its own phase.
            float twinkle = Mathf.Sin(_animationTime * 3 + star.X + star.Y) * 0.3f + 0.7f;
            var currentColor = starColor;
            currentColor.A *= twinkle;
            
            DrawCircle(star, 1.0f + twinkle, currentColor);
        }
    }
}
