/*
 * Draws a full-screen parallax landscape behind other controls. _Ready fills _generatedAssets with
 * a texture for every entry in _assetPaths, loading the file when it exists and painting a
 * procedural image when it does not, then builds the mountain and tree layers and the cloud and
 * bird sprites from those textures. Nothing is drawn until UpdateBackground supplies a theme,
 * which also retints the layers for weather and hides birds at night. Each frame, _Process
 * advances a shared scroll offset and the sprite positions and queues a redraw. _Draw then paints
 * the sky gradient, then each layer scrolled at its own parallax speed, then the sprites.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AssetBackgroundRenderer : Control
{
    /// <summary>
    /// Stays null until UpdateBackground is called; UpdateLayerColors and _Draw both return early
    /// while it is null, so the control paints nothing before then.
    /// </summary>
    private GameTheme _currentTheme;
    private TimeOfDay _currentTimeOfDay = TimeOfDay.Day;
    private WeatherCondition _currentWeather;
    private WeatherIntensity _currentWeatherIntensity = WeatherIntensity.Moderate;
    
    /// <summary>
    /// Drawn in list order, so the far mountains added first end up behind the trees added last;
    /// UpdateLayerColors also uses each layer's index as its depth.
    /// </summary>
    private List<BackgroundLayer> _backgroundLayers = new();
    private List<AnimatedElement> _clouds = new();
    private List<AnimatedElement> _birds = new();
    
    // Asset loading and management
    private readonly Dictionary<string, string> _assetPaths = new()
    {
        { "mountain_far_1", "res://assets/backgrounds/mountains/mountain_far_1.png" },
        { "mountain_far_2", "res://assets/backgrounds/mountains/mountain_far_2.png" },
        { "mountain_mid_1", "res://assets/backgrounds/mountains/mountain_mid_1.png" },
        { "mountain_mid_2", "res://assets/backgrounds/mountains/mountain_mid_2.png" },
        { "mountain_near_1", "res://assets/backgrounds/mountains/mountain_near_1.png" },
        { "mountain_near_2", "res://assets/backgrounds/mountains/mountain_near_2.png" },
        { "sky_gradient", "res://assets/backgrounds/sky/sky_gradient.png" },
        { "clouds_1", "res://assets/backgrounds/sky/clouds_1.png" },
        { "clouds_2", "res://assets/backgrounds/sky/clouds_2.png" },
        { "trees_silhouette", "res://assets/backgrounds/foreground/trees_silhouette.png" },
        { "grass_silhouette", "res://assets/backgrounds/foreground/grass_silhouette.png" },
        { "bird_silhouette", "res://assets/backgrounds/animated/bird.png" },
        { "cloud_small", "res://assets/backgrounds/animated/cloud_small.png" }
    };
    
    /// <summary>
    /// Keyed by the same names as _assetPaths; after LoadOrGenerateAssets every key holds a
    /// texture, either the loaded file or a generated one.
    /// </summary>
    private Dictionary<string, Texture2D> _generatedAssets = new();
    /// <summary>
    /// Pixels per second added to _scrollOffset; each layer multiplies the offset by its
    /// ParallaxSpeed.
    /// </summary>
    private float _scrollSpeed = 20.0f;
    /// <summary>
    /// Grows without bound while the node processes; DrawBackgroundLayer reduces it with a modulo
    /// for tiled layers.
    /// </summary>
    private float _scrollOffset = 0.0f;

    public override void _Ready()
    {
        // Set up canvas layer for backgrounds
        AnchorLeft = 0;
        AnchorTop = 0;
        AnchorRight = 1;
        AnchorBottom = 1;
        OffsetLeft = 0;
        OffsetTop = 0;
        OffsetRight = 0;
        OffsetBottom = 0;
        
        // Load or generate assets
        LoadOrGenerateAssets();
        
        // Create background layers
        CreateBackgroundLayers();
        
        // Create animated elements
        CreateAnimatedElements();
        
        GD.Print("AssetBackgroundRenderer initialized with realistic mountain assets");
    }
    
    /// <summary>
    /// Runs once from _Ready before the layers and sprites are built, since both read
    /// _generatedAssets by key.
    /// </summary>
    private void LoadOrGenerateAssets()
    {
        // Load textures where available, otherwise generate procedural ones
        foreach (var (name, path) in _assetPaths)
        {
            // A path that exists but does not load as a Texture2D falls through to the generated
            // image, just like a missing path.
            if (ResourceLoader.Exists(path))
            {
                var texture = GD.Load<Texture2D>(path);
                if (texture != null)
                {
                    _generatedAssets[name] = texture;
                    GD.Print($"Loaded asset: {name}");
                    continue;
                }
            }
            
            // If we can't load the asset, generate a fallback
            _generatedAssets[name] = GenerateFallbackAsset(name);
            GD.Print($"Generated fallback for: {name}");
        }
    }
    
    /// <summary>
    /// Every generated image is 512x256 RGBA and starts fully transparent. The substring tests run
    /// top to bottom, so cloud_small, which contains cloud but not clouds, reaches the default case
    /// along with sky_gradient, grass_silhouette and bird_silhouette, and those become a flat
    /// half-transparent gray rectangle.
    /// </summary>
    private Texture2D GenerateFallbackAsset(string assetType)
    {
        // Create simple procedural assets as fallbacks
        var image = Image.CreateEmpty(512, 256, false, Image.Format.Rgba8);
        
        switch (assetType)
        {
            // The three mountain bands differ only in tint, opacity and height range: far hills
            // reach 20 to 30 percent of the image height, mid ones 40 to 60, near ones 60 to 80.
            case var m when m.Contains("mountain_far"):
                DrawFallbackMountain(image, new Color(0.6f, 0.7f, 0.8f, 0.7f), 0.2f, 0.3f);
                break;
            case var m when m.Contains("mountain_mid"):
                DrawFallbackMountain(image, new Color(0.5f, 0.6f, 0.7f, 0.8f), 0.4f, 0.6f);
                break;
            case var m when m.Contains("mountain_near"):
                DrawFallbackMountain(image, new Color(0.3f, 0.4f, 0.5f, 0.9f), 0.6f, 0.8f);
                break;
            case var c when c.Contains("clouds"):
                DrawFallbackClouds(image, Colors.White with { A = 0.6f });
                break;
            case var t when t.Contains("trees"):
                DrawFallbackTrees(image, new Color(0.1f, 0.2f, 0.1f, 1.0f));
                break;
            default:
                image.Fill(new Color(0.5f, 0.5f, 0.5f, 0.5f));
                break;
        }
        
        return ImageTexture.CreateFromImage(image);
    }
    
    /// <summary>
    /// Paints one column per x: 1D noise in -1..1 is mapped into minHeight..maxHeight, and that
    /// fraction of the image height is filled from the bottom up. For example, with height 256, a
    /// noise value of 0, minHeight 0.2 and maxHeight 0.3 give 0.25, so topY is 64, bottomY is 192,
    /// and rows 192 to 255 are filled.
    /// </summary>
    private void DrawFallbackMountain(Image image, Color color, float minHeight, float maxHeight)
    {
        int width = image.GetWidth();
        int height = image.GetHeight();
        
        // Create noise for mountain height
        var noise = new FastNoiseLite();
        // A fresh random seed per call gives each mountain texture its own ridge line, so the two
        // variants of a band differ.
        noise.Seed = (int)GD.RandRange(1, 10000);
        // A low frequency keeps neighboring columns close in value, which yields a smooth ridge
        // instead of spikes.
        noise.Frequency = 0.01f;
        
        for (int x = 0; x < width; x++)
        {
            // Get noise value for this x position
            float noiseVal = noise.GetNoise1D(x);
            
            // Map to height range
            float mountainHeight = minHeight + (noiseVal + 1.0f) * 0.5f * (maxHeight - minHeight);
            mountainHeight = Mathf.Clamp(mountainHeight, 0, 1);
            
            // Draw mountain outline
            int topY = (int)(height * mountainHeight);
            // topY holds the column's filled height in pixels and bottomY the first filled row,
            // counted from the top of the image.
            int bottomY = height - topY;
            
            // Fill mountain silhouette
            for (int y = bottomY; y < height; y++)
            {
                // Fade from top to bottom
                float alpha = 1.0f - (float)(y - bottomY) / topY;
                // alpha runs from 1 at the ridge toward 0 at the bottom row, so the multiplier
                // runs from 1.0 down toward 0.7; multiplying a Godot Color by a float scales its
                // alpha as well, so the ridge is the most opaque part of the column.
                var finalColor = color * (0.7f + alpha * 0.3f); // Add some gradient
                image.SetPixel(x, y, finalColor);
            }
        }
    }
    
    /// <summary>
    /// Fills only the upper half of the image with 2D noise, leaving the lower half transparent,
    /// and only where the noise exceeds 0.3.
    /// </summary>
    private void DrawFallbackClouds(Image image, Color color)
    {
        int width = image.GetWidth();
        int height = image.GetHeight();
        
        // Create cloud noise
        var noise = new FastNoiseLite();
        noise.Seed = (int)GD.RandRange(1, 10000);
        noise.Frequency = 0.02f;
        
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height / 2; y++)
            {
                // Get noise value
                float cloudNoise = noise.GetNoise2D(x, y);
                
                // Only draw clouds where noise value is above threshold
                if (cloudNoise > 0.3f)
                {
                    // Maps 0.3..1.0 to 0..1; for example, a noise value of 0.65 gives 0.5, which
                    // halves the 0.6 alpha to 0.3.
                    float intensity = (cloudNoise - 0.3f) / 0.7f; // Normalize
                    var fadedColor = color;
                    fadedColor.A *= intensity; // Fade based on noise
                    
                    image.SetPixel(x, y, fadedColor);
                }
            }
        }
    }
    
    /// <summary>
    /// Stamps 20 trees at random positions; each has a 10-pixel trunk covering the bottom third of
    /// its height and foliage in the band above that, clipped at the image edges by the x and y
    /// checks.
    /// </summary>
    private void DrawFallbackTrees(Image image, Color color)
    {
        int width = image.GetWidth();
        int height = image.GetHeight();
        
        // Draw simple tree silhouettes
        for (int i = 0; i < 20; i++) // 20 trees across the width
        {
            int treeX = (int)GD.RandRange(0, width);
            // Heights run from a third of the image to its full height, so some crowns reach the
            // top edge.
            int treeHeight = (int)GD.RandRange(height / 3, height);
            int treeWidth = (int)GD.RandRange(20, 60);
            
            // Draw trunk
            for (int x = treeX - 5; x < treeX + 5 && x < width; x++)
            {
                if (x >= 0)
                {
                    for (int y = height - treeHeight / 3; y < height; y++)
                    {
                        image.SetPixel(x, y, color);
                    }
                }
            }
            
            // Draw foliage (triangle)
            for (int x = treeX - treeWidth / 2; x < treeX + treeWidth / 2 && x < width; x++)
            {
                if (x >= 0)
                {
                    for (int y = height - treeHeight; y < height - treeHeight / 3; y++)
                    {
                        if (y >= 0)
                        {
                            // Simple triangle - narrow at top
                            float relativeHeight = (float)(y - (height - treeHeight)) / (treeHeight * 2 / 3);
                            if (Math.Abs(x - treeX) / (float)(treeWidth / 2) < 1.0f - relativeHeight)
                            {
                                image.SetPixel(x, y, color);
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Builds five fixed layers from far to near, each guarded by a key check. ParallaxSpeed rises
    /// from 0.1 to 1.0, so nearer layers scroll faster, and OffsetY rises from 0.4 to 0.8, so
    /// nearer layers sit lower on screen.
    /// </summary>
    private void CreateBackgroundLayers()
    {
        // Create multiple background layers for parallax scrolling
        var viewportSize = GetViewportRect().Size;
        
        // Clear existing layers
        _backgroundLayers.Clear();
        
        // Layer 1: Far mountains (slowest)
        if (_generatedAssets.ContainsKey("mountain_far_1"))
        {
            _backgroundLayers.Add(new BackgroundLayer
            {
                Name = "Far Mountains 1",
                Texture = _generatedAssets["mountain_far_1"],
                Position = Vector2.Zero,
                Scale = Vector2.One * 1.5f,
                ParallaxSpeed = 0.1f,
                Modulate = Colors.White,
                Alpha = 1.0f,
                Tile = true,
                OffsetY = 0.4f
            });
        }
        
        // Layer 2: Mid-distance mountains
        if (_generatedAssets.ContainsKey("mountain_far_2"))
        {
            // The 100-pixel Position.X shifts every tile of this layer sideways relative to the
            // first layer's tiles.
            _backgroundLayers.Add(new BackgroundLayer
            {
                Name = "Far Mountains 2",
                Texture = _generatedAssets["mountain_far_2"],
                Position = new Vector2(100, 0),
                Scale = Vector2.One * 1.3f,
                ParallaxSpeed = 0.2f,
                Modulate = Colors.White,
                Alpha = 1.0f,
                Tile = true,
                OffsetY = 0.5f
            });
        }
        
        // Layer 3: Near mountains (faster)
        if (_generatedAssets.ContainsKey("mountain_mid_1"))
        {
            _backgroundLayers.Add(new BackgroundLayer
            {
                Name = "Mid Mountains 1",
                Texture = _generatedAssets["mountain_mid_1"],
                Position = Vector2.Zero,
                Scale = Vector2.One * 1.2f,
                ParallaxSpeed = 0.4f,
                Modulate = Colors.White,
                Alpha = 1.0f,
                Tile = true,
                OffsetY = 0.6f
            });
        }
        
        // Layer 4: Very near mountains (fastest)
        if (_generatedAssets.ContainsKey("mountain_near_1"))
        {
            _backgroundLayers.Add(new BackgroundLayer
            {
                Name = "Near Mountains",
                Texture = _generatedAssets["mountain_near_1"],
                Position = Vector2.Zero,
                Scale = Vector2.One,
                ParallaxSpeed = 0.8f,
                Modulate = Colors.White,
                Alpha = 1.0f,
                Tile = true,
                OffsetY = 0.7f
            });
        }
        
        // Layer 5: Foreground trees/silhouettes
        if (_generatedAssets.ContainsKey("trees_silhouette"))
        {
            _backgroundLayers.Add(new BackgroundLayer
            {
                Name = "Foreground Trees",
                Texture = _generatedAssets["trees_silhouette"],
                Position = Vector2.Zero,
                Scale = Vector2.One,
                ParallaxSpeed = 1.0f,
                Modulate = Colors.White,
                Alpha = 1.0f,
                Tile = true,
                OffsetY = 0.8f
            });
        }
    }
    
    /// <summary>
    /// Rebuilds both sprite lists from scratch. Clouds start anywhere across twice the viewport
    /// width, between 10 and 40 percent of its height, and move right at 10 to 30 pixels per
    /// second. Birds start within the viewport between 20 and 50 percent of its height and move at
    /// 30 to 50 pixels per second. Each sprite gets a random AnimationPhase, so the birds do not
    /// bob in step.
    /// </summary>
    private void CreateAnimatedElements()
    {
        // Create animated clouds
        _clouds.Clear();
        // Without a cloud_small file, this texture is the gray 512x256 rectangle from
        // GenerateFallbackAsset, drawn at half to full size.
        if (_generatedAssets.ContainsKey("cloud_small"))
        {
            for (int i = 0; i < 5; i++)
            {
                var viewportSize = GetViewportRect().Size;
                _clouds.Add(new AnimatedElement
                {
                    Texture = _generatedAssets["cloud_small"],
                    Position = new Vector2(
                        GD.Randf() * viewportSize.X * 2, // Allow clouds off-screen
                        viewportSize.Y * 0.1f + GD.Randf() * viewportSize.Y * 0.3f
                    ),
                    Velocity = new Vector2(10 + GD.Randf() * 20, 0), // Moving right
                    Modulate = new Color(1, 1, 1, 0.7f),
                    Scale = 0.5f + GD.Randf() * 0.5f,
                    AnimationPhase = GD.Randf() * Mathf.Pi * 2
                });
            }
        }
        
        // Create birds (silhouettes against sky)
        _birds.Clear();
        if (_generatedAssets.ContainsKey("bird_silhouette"))
        {
            for (int i = 0; i < 3; i++)
            {
                var viewportSize = GetViewportRect().Size;
                _birds.Add(new AnimatedElement
                {
                    Texture = _generatedAssets["bird_silhouette"],
                    Position = new Vector2(
                        GD.Randf() * viewportSize.X,
                        viewportSize.Y * 0.2f + GD.Randf() * viewportSize.Y * 0.3f
                    ),
                    Velocity = new Vector2(30 + GD.Randf() * 20, 0), // Flying right
                    Modulate = new Color(0.2f, 0.2f, 0.2f, 0.8f), // Dark silhouette
                    Scale = 0.3f + GD.Randf() * 0.2f,
                    AnimationPhase = GD.Randf() * Mathf.Pi * 2
                });
            }
        }
    }
    
    /// <summary>
    /// Stores the new conditions and recomputes the layer tints and bird visibility at once; the
    /// next _Draw, queued every frame by _Process, shows the result. The theme passed here is also
    /// what lets drawing begin.
    /// </summary>
    public void UpdateBackground(GameTheme theme, TimeOfDay timeOfDay, WeatherCondition weather, WeatherIntensity intensity)
    {
        _currentTheme = theme;
        _currentTimeOfDay = timeOfDay;
        _currentWeather = weather;
        _currentWeatherIntensity = intensity;
        
        // Update layer colors based on theme and time of day
        UpdateLayerColors();
        
        // Update animated elements based on weather
        UpdateAnimatedElementsVisibility();
        
        GD.Print($"Asset background updated for {timeOfDay} - {weather} ({intensity})");
    }
    
    /// <summary>
    /// Tints each layer by depth and weather. depthFactor is (i+1)/count, so with five layers the
    /// tints move 14, 28, 42, 56 and 70 percent from BackgroundTop toward BackgroundBottom. The
    /// weather then pulls that tint toward a fixed color by intensityFactor times a per-weather
    /// weight; for example, heavy fog moves it halfway to mid gray and drops the layer's Alpha to
    /// 0.7.
    /// </summary>
    private void UpdateLayerColors()
    {
        if (_currentTheme == null) return;
        
        // Adjust layer colors based on time of day and weather
        var intensityFactor = _currentWeatherIntensity switch
        {
            WeatherIntensity.Light => 0.3f,
            WeatherIntensity.Moderate => 0.6f,
            WeatherIntensity.Heavy => 1.0f,
            _ => 0.6f
        };
        
        var baseMountainColor = _currentTheme.BackgroundTop; // Use top color as base mountain color
        var skyBottomColor = _currentTheme.BackgroundBottom;
        
        for (int i = 0; i < _backgroundLayers.Count; i++)
        {
            var layer = _backgroundLayers[i];
            
            // Blend between theme colors and weather effects
            float depthFactor = (float)(i + 1) / _backgroundLayers.Count; // Smallest for far, 1.0 for near
            var layerColor = baseMountainColor.Lerp(skyBottomColor, depthFactor * 0.7f);
            
            // Add weather effects to color
            switch (_currentWeather)
            {
                case WeatherCondition.Rain:
                case WeatherCondition.Drizzle:
                    // Desaturate and dim colors
                    layerColor = layerColor.Lerp(new Color(0.4f, 0.5f, 0.6f), intensityFactor * 0.6f);
                    break;
                case WeatherCondition.Snow:
                    // Brighten and whiten colors
                    layerColor = layerColor.Lerp(new Color(0.9f, 0.95f, 1.0f), intensityFactor * 0.4f);
                    break;
                case WeatherCondition.Thunderstorm:
                    // Darken and increase contrast
                    layerColor = layerColor.Lerp(new Color(0.3f, 0.3f, 0.4f), intensityFactor * 0.7f);
                    break;
                case WeatherCondition.Mist:
                case WeatherCondition.Fog:
                    // Soften and lighten
                    layerColor = layerColor.Lerp(new Color(0.7f, 0.7f, 0.7f), intensityFactor * 0.5f);
                    layer.Alpha = 1.0f - intensityFactor * 0.3f; // Make more transparent
                    break;
                default:
                    layer.Alpha = 1.0f;
                    break;
            }
            
            layer.Modulate = layerColor;
            // Writes the modified layer back so the list holds the new Modulate and Alpha.
            _backgroundLayers[i] = layer;
        }
    }
    
    /// <summary>
    /// Only each bird's alpha changes: Night gives 0, which DrawAnimatedElements treats as hidden,
    /// and any other time of day gives 0.8. Clouds are left as they are.
    /// </summary>
    private void UpdateAnimatedElementsVisibility()
    {
        // Adjust bird visibility based on time and weather
        bool shouldShowBirds = _currentTimeOfDay != TimeOfDay.Night;
        
        for (int i = 0; i < _birds.Count; i++)
        {
            var bird = _birds[i];
            // Make birds more visible during day, less at night/dusk
            var color = bird.Modulate;
            color.A = shouldShowBirds ? 0.8f : 0.0f; // Hide at night
            bird.Modulate = color;
            _birds[i] = bird;
        }
    }
    
    /// <summary>
    /// Runs every frame: advances the shared scroll offset and the sprites, then queues a redraw,
    /// because Godot calls _Draw again only after the control is invalidated.
    /// </summary>
    public override void _Process(double delta)
    {
        var deltaFloat = (float)delta;
        
        // Update scrolling background
        _scrollOffset += _scrollSpeed * deltaFloat;
        
        // Update animated elements
        UpdateAnimatedElements(deltaFloat);
        
        // Request redraw
        QueueRedraw();
    }
    
    /// <summary>
    /// Moves each sprite by its velocity times delta. Once a sprite passes the right edge plus a
    /// margin (200 pixels for clouds, 100 for birds), it wraps back to the left at a new random
    /// height within its starting band.
    /// </summary>
    private void UpdateAnimatedElements(float delta)
    {
        var viewportSize = GetViewportRect().Size;
        
        // Update clouds
        for (int i = 0; i < _clouds.Count; i++)
        {
            var cloud = _clouds[i];
            var newPos = cloud.Position + cloud.Velocity * delta;
            
            // Wrap clouds when they go off screen
            if (newPos.X > viewportSize.X + 200)
            {
                newPos.X = -200;
                newPos.Y = viewportSize.Y * 0.1f + GD.Randf() * viewportSize.Y * 0.3f;
            }
            
            cloud.Position = newPos;
            cloud.AnimationPhase += delta;
            _clouds[i] = cloud;
        }
        
        // Update birds with bobbing motion
        for (int i = 0; i < _birds.Count; i++)
        {
            var bird = _birds[i];
            var newPos = bird.Position + bird.Velocity * delta;
            
            // Add bobbing motion to birds
            newPos.Y += Mathf.Sin(bird.AnimationPhase * 4) * 10 * delta;
            
            // Wrap birds when they go off screen
            if (newPos.X > viewportSize.X + 100)
            {
                newPos.X = -100;
                newPos.Y = viewportSize.Y * 0.2f + GD.Randf() * viewportSize.Y * 0.3f;
            }
            
            bird.Position = newPos;
            bird.AnimationPhase += delta * 2;
            _birds[i] = bird;
        }
    }
    
    /// <summary>
    /// Paint order sets the stacking: sky first, then the layers in list order, then the sprites
    /// over everything.
    /// </summary>
    public override void _Draw()
    {
        if (_currentTheme == null) return;
        
        var viewportSize = GetViewportRect().Size;
        var viewportRect = new Rect2(Vector2.Zero, viewportSize);
        
        // Draw sky gradient first (background)
        DrawHimmelGradient();
        
        // Draw background layers with parallax scrolling
        foreach (var layer in _backgroundLayers)
        {
            DrawBackgroundLayer(layer);
        }
        
        // Draw animated elements on top
        DrawAnimatedElements();
    }
    
    /// <summary>
    /// Approximates a vertical gradient with 20 flat bands. t is i/19, so the first band is exactly
    /// BackgroundTop and the last exactly BackgroundBottom; on a 720-pixel viewport each band is 36
    /// pixels tall.
    /// </summary>
    private void DrawHimmelGradient()
    {
        var viewportSize = GetViewportRect().Size;
        var viewportRect = new Rect2(Vector2.Zero, viewportSize);
        
        // Create a smooth gradient from top to bottom
        // Draw in segments for a smoother gradient
        var topColor = _currentTheme.BackgroundTop;
        var bottomColor = _currentTheme.BackgroundBottom;
        
        // Draw gradient in 20 segments for smoothness
        int segments = 20;
        float segmentHeight = viewportSize.Y / segments;
        
        for (int i = 0; i < segments; i++)
        {
            float t = (float)i / (segments - 1);
            var color = topColor.Lerp(bottomColor, t);
            
            var segmentRect = new Rect2(
                0,
                i * segmentHeight,
                viewportSize.X,
                segmentHeight + 1 // +1 to eliminate gaps
            );
            
            DrawRect(segmentRect, color);
        }
    }
    
    /// <summary>
    /// Places the layer so the bottom of its scaled texture sits at OffsetY times the viewport
    /// height. With a 720-pixel viewport, OffsetY 0.4 and a 256-pixel texture at scale 1.5, yPos is
    /// 288 - 384 = -96. Alpha is multiplied into the modulate color's alpha.
    /// </summary>
    private void DrawBackgroundLayer(BackgroundLayer layer)
    {
        if (layer.Texture == null) return;
        
        var viewportSize = GetViewportRect().Size;
        var textureSize = layer.Texture.GetSize();
        
        // Calculate drift offset based on parallax speed
        float layerOffset = _scrollOffset * layer.ParallaxSpeed;
        
        // Calculate position based on vertical offset (0.0 = top, 1.0 = bottom)
        float yPos = viewportSize.Y * layer.OffsetY - textureSize.Y * layer.Scale.Y;
        
        // Tiles start one tile width left of the wrapped offset and continue until one starts past
        // the right edge plus a tile, so the screen stays covered as the offset grows. For
        // example, a 768-pixel tile with a layer offset of 100 starts at -868 and draws at -868,
        // -100, 668 and 1436 on a 1280-pixel viewport. Position.X is added afterwards, shifting
        // every tile by the same amount.
        if (layer.Tile)
        {
            // Draw tiled texture with parallax scrolling
            float tileScaleX = textureSize.X * layer.Scale.X;
            
            // Start drawing from left side, accounting for offset
            for (float x = -(layerOffset % tileScaleX) - tileScaleX; x < viewportSize.X + tileScaleX; x += tileScaleX)
            {
                var drawPos = new Vector2(x + layer.Position.X, yPos + layer.Position.Y);
                var drawRect = new Rect2(drawPos, textureSize * layer.Scale);
                
                // Apply color modulation
                var modulatedColor = layer.Modulate;
                modulatedColor.A *= layer.Alpha;
                
                DrawTextureRect(layer.Texture, drawRect, false, modulatedColor);
            }
        }
        else
        {
            // Draw single image (not tiled)
            var drawPos = new Vector2(-layerOffset + layer.Position.X, yPos + layer.Position.Y);
            // A layer that does not tile moves left by the full layer offset with no wrapping, so
            // it scrolls fully out of view once the offset exceeds its position plus its scaled
            // width.
            var drawRect = new Rect2(drawPos, textureSize * layer.Scale);
            
            // Apply color modulation
            var modulatedColor = layer.Modulate;
            modulatedColor.A *= layer.Alpha;
            
            DrawTextureRect(layer.Texture, drawRect, false, modulatedColor);
        }
    }
    
    /// <summary>
    /// Each sprite is drawn with its Position as the top-left corner, at its texture size times
    /// Scale; a zero alpha, as set for birds at night, skips the draw entirely.
    /// </summary>
    private void DrawAnimatedElements()
    {
        // Draw clouds
        foreach (var cloud in _clouds)
        {
            if (cloud.Texture == null || cloud.Modulate.A <= 0) continue;
            
            var textureSize = cloud.Texture.GetSize() * cloud.Scale;
            var drawRect = new Rect2(cloud.Position, textureSize);
            
            DrawTextureRect(cloud.Texture, drawRect, false, cloud.Modulate);
        }
        
        // Draw birds
        foreach (var bird in _birds)
        {
            if (bird.Texture == null || bird.Modulate.A <= 0) continue;
            
            var textureSize = bird.Texture.GetSize() * bird.Scale;
            var drawRect = new Rect2(bird.Position, textureSize);
            
            DrawTextureRect(bird.Texture, drawRect, false, bird.Modulate);
        }
    }
}
