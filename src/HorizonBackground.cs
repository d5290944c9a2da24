/*
 * Draws an animated full-screen sky with a shader. A ColorRect with a ShaderMaterial sits inside a
 * SubViewport whose container scales it up, so the shrink level sets the render resolution.
 * ApplyScene turns the chosen time of day, the weather, the intensity and the real clock into
 * target colors, scalars and a sun or moon position. Each frame, _Process eases the current values
 * toward those targets and passes them to the shader as uniforms. Once per second _Process also
 * rechecks the quality level, which can drop on its own while the frame rate stays low, and level
 * 0 swaps the sky for a still image.
 */
using Godot;
using System;

/// <summary>
/// Animierter Shader-Himmel: Farbpalette nach Tageszeit, Wetterstimmung, Sonnen-/Mondbahn und Niederschlag.
/// </summary>
public partial class HorizonBackground : Control
{
    // ---- Eingangs-Felder ----
    private TimeOfDay _timeOfDay = TimeOfDay.Evening;
    private WeatherCondition _weather = WeatherCondition.Clear;
    private WeatherIntensity _intensity = WeatherIntensity.Light;

    private ColorRect _rect;
    private ShaderMaterial _mat;
    private double _t;

    private float _thunderFlash;
    /// <summary>
    /// Only advances while visible, because _t does, so the first flash comes after eight visible
    /// seconds of thunderstorm.
    /// </summary>
    private double _nextThunderAt = 8.0;

    /// <summary>
    /// Counts visible time; ApplyScene reruns once it passes 10 s, so the real clock and session
    /// advance move the palette and orb.
    /// </summary>
    private double _paletteTimer;

    // ---- aktuelle (geglättete) Werte fürs Shader-Interface ----
    private Color _cSkyTop, _cSkyHor, _cGlow, _cWater;
    /// <summary>
    /// Indices match the uniforms set in _Process: 0 glow_power, 1 star_alpha, 2 is_night, 3
    /// cloud_amount, 4 gloom, 5 fog_amount, 6 snow_tint, 7 precip_rain, 8 precip_snow. The lerp
    /// loop and the Array.Copy snap both rely on _cF and _tF having the same length.
    /// </summary>
    private float[] _cF = new float[9];
    /// <summary>
    /// Normalized screen position; it starts equal to _tOrb so nothing moves before the first
    /// ApplyScene.
    /// </summary>
    private Vector2 _cOrb = new Vector2(0.5f, 0.96f);
    /// <summary>
    /// Wind multiplier eased toward a weather- and measurement-based target; it scales how fast
    /// wtime and gtime advance.
    /// </summary>
    private float _cWind = 1f;

    // ---- Zielwerte (Palette + Wetter) ----
    private Color _tSkyTop, _tSkyHor, _tGlow, _tWater;
    private float[] _tF = new float[9];
    private Vector2 _tOrb = new Vector2(0.5f, 0.96f);

    // Wind-bezogene Animationszeiten (wtime: Wolkentreiben, gtime: Wellenlauf)
    private double _wtime, _gtime;
    /// <summary>
    /// Eased toward _tSlant at the same rate as the colors, so a thunderstorm tilts the rain over a
    /// few seconds.
    /// </summary>
    private float _cSlant = 0.15f, _tSlant = 0.15f; // Regenwinkel (Richtung)
    /// <summary>
    /// Static and therefore shared by every instance; it is clamped to -1…1 before it reaches the
    /// shader.
    /// </summary>
    public static float BalanceTilt = 0f; // -1 … +1, geht als balance_tilt an den Shader
    /// <summary>
    /// Static so one pulse reaches every instance; _Process lowers it from 1 to 0 over 2.5 s.
    /// </summary>
    private static float _clearWaveImpulse = 0f;

    /// <summary>
    /// False until the first ApplyScene, which copies the targets straight into the current values.
    /// </summary>
    private bool _initialized;

    // ---- Auflösung ----
    // Stufen: 1 = volle Auflösung, 2 = ½, 4 = ¼, 0 = Standbild
    private SubViewportContainer _svpContainer;
    private SubViewport _svp;
    private bool _softwareRenderer;
    /// <summary>
    /// Gathers frame time and triggers the quality check each time it exceeds one second.
    /// </summary>
    private double _qualityPollTimer;
    /// <summary>
    /// -1 means no automatic reduction; otherwise it holds the lowered shrink level chosen by
    /// AutoTuneQuality.
    /// </summary>
    private int _autoOverride = -1; // Laufzeit: Auto-Qualität senkt die Stufe, wenn die Bildrate dauerhaft niedrig ist
    /// <summary>
    /// Counts consecutive one-second checks with a low frame rate, not real seconds.
    /// </summary>
    private double _lowFpsSeconds;

    /// <summary>
    /// Sets the impulse to full; _Process fades it and sends it as clear_wave.
    /// </summary>
    public static void PulseClearWave()
    {
        _clearWaveImpulse = 1f;
    }


    /// <summary>
    /// A fixed setting of 0, 1, 2 or 4 wins. Any other value, or missing Settings, counts as
    /// automatic. For example, a stored 3 falls through to the override or the renderer default.
    /// </summary>
    private int DesiredShrink()
    {
        int raw = Settings.Instance?.BackgroundQuality ?? -1;
        if (raw == 0 || raw == 1 || raw == 2 || raw == 4) return raw;
        // Only AutoTuneQuality sets this, and it only steps toward lower quality.
        if (_autoOverride >= 0) return _autoOverride; // Auto-Stufe nur nach unten
        return _softwareRenderer ? 4 : 1; // Auto: Software-Renderer bekommen Viertelauflösung
    }

    /// <summary>
    /// Runs from the one-second poll in _Process. Frame rates of 1 or less count as unmeasured and
    /// reset the counter, just like 40 or more.
    /// </summary>
    private void AutoTuneQuality()
    {
        if ((Settings.Instance?.BackgroundQuality ?? -1) != -1) return; // bei fester Einstellung nichts tun
        double fps = Engine.GetFramesPerSecond();
        if (fps >= 40 || fps <= 1) { _lowFpsSeconds = 0; return; }
        _lowFpsSeconds += 1;
        // Six low checks in a row are needed. For example, at level 2 with 30 fps for six checks,
        // the override becomes 4.
        if (_lowFpsSeconds < 6) return;
        _lowFpsSeconds = 0;
        int cur = DesiredShrink();
        // The ladder is 1 → 2 → 4 → 0 (still image); level 0 has no next step.
        int next = cur == 1 ? 2 : cur == 2 ? 4 : cur == 4 ? 0 : -1;
        if (next < 0) return; // schon in der Untergrenze
        _autoOverride = next;
        GD.Print($"📉 Hintergrund-Auto: Bildrate {fps:0} → Stufe auf {(next == 0 ? "Möhre" : $"1/{next}")} gesenkt");
    }

    /// <summary>Standbild statt animiertem Himmel aktiv.</summary>
    private bool _stillActive;
    /// <summary>Laufzeit der Sitzung; verschiebt die effektive Stunde der Palette leicht nach vorn.</summary>
    private double _sessionSeconds;
    /// <summary>
    /// Created on first use by ApplyStillMode and reused afterwards.
    /// </summary>
    private TextureRect _stillImage;

    // Schaltet zwischen animiertem Himmel und Standbild um.
    private void ApplyStillMode(bool still)
    {
        // Called once per second from _Process as well, so each step must be harmless to repeat;
        // the image is created only once.
        _stillActive = still;

        if (_svpContainer != null && Godot.GodotObject.IsInstanceValid(_svpContainer))
            _svpContainer.Visible = !still;
        if (_svp != null && Godot.GodotObject.IsInstanceValid(_svp))
            _svp.RenderTargetUpdateMode = still ? SubViewport.UpdateMode.Disabled : SubViewport.UpdateMode.Always;

        if (still)
        {
            if (_stillImage == null || !Godot.GodotObject.IsInstanceValid(_stillImage))
            {
                // If the asset does not exist the texture stays null, so an empty rect is shown
                // instead.
                string stillPath = "res://assets/backgrounds/title_art.png";
                bool hasTitleArt = ResourceLoader.Exists(stillPath);
                _stillImage = new TextureRect
                {
                    Texture = hasTitleArt
                        ? GD.Load<Texture2D>(stillPath)
                        : null,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    MouseFilter = MouseFilterEnum.Ignore
                };
                // Added after the SubViewportContainer, so it draws above the sky.
                AddChild(_stillImage);
                FillParent(_stillImage);
            }
        }
        if (_stillImage != null && Godot.GodotObject.IsInstanceValid(_stillImage))
            _stillImage.Visible = still;
    }

    /// <summary>
    /// The order matters: the material must exist before ApplyScene, which returns early while _mat
    /// is null.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        FillParent(this);

        // Software-Renderer erkennen: dort bekommt der Himmel eine geringere Auflösung.
        string renderer = RenderingServer.GetVideoAdapterName().ToLowerInvariant();
        // Matches substrings of the lowercased adapter name; a match makes the automatic level
        // default to quarter resolution.
        _softwareRenderer = renderer.Contains("llvmpipe") || renderer.Contains("swiftshader") ||
                            renderer.Contains("software") || renderer.Contains("basic render") ||
                            renderer.Contains("vmware") || renderer.Contains("virtualbox") || renderer.Contains("virtio");
        GD.Print($"🌊 Horizont: Renderer '{renderer}' → Qualität {(DesiredShrink() == 1 ? "voll" : $"1/{DesiredShrink()}")}");

        // SubViewport mit Stretch: der Himmel rendert verkleinert und wird hochskaliert; unsichtbar steht er still.
        int shrink = DesiredShrink();
        // StretchShrink cannot be 0, so level 0 builds the container at 1 and relies on the still
        // image.
        _svpContainer = new SubViewportContainer { Stretch = true, StretchShrink = Math.Max(1, shrink), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_svpContainer);
        FillParent(_svpContainer);
        _svp = new SubViewport { RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Disable3D = true, TransparentBg = false };
        _svpContainer.AddChild(_svp);

        _rect = new ColorRect { Name = "HorizonShaderRect", MouseFilter = MouseFilterEnum.Ignore };
        var shader = GD.Load<Shader>("res://assets/shaders/horizon_scene.gdshader");
        _mat = new ShaderMaterial { Shader = shader };
        _rect.Material = _mat;
        _svp.AddChild(_rect);
        FillParent(_rect);

        if (shrink == 0) ApplyStillMode(true); // Stufe 0 = Standbild

        // Computes the first targets and, through the _initialized snap, the starting colors.
        ApplyScene();
    }

    /// <summary>
    /// Stretches the control over its whole parent: full anchors with zero offsets.
    /// </summary>
    private static void FillParent(Control c)
    {
        c.AnchorLeft = 0; c.AnchorTop = 0; c.AnchorRight = 1; c.AnchorBottom = 1;
        c.OffsetLeft = 0; c.OffsetTop = 0; c.OffsetRight = 0; c.OffsetBottom = 0;
    }

    /// <summary>
    /// theme is not read. New values only change the targets, so the sky eases into the new weather
    /// over several seconds.
    /// </summary>
    public void UpdateBackground(GameTheme theme, TimeOfDay timeOfDay, WeatherCondition weather, WeatherIntensity intensity)
    {
        // theme bleibt Signatur-kompatibel.
        _timeOfDay = timeOfDay;
        _weather = weather;
        _intensity = intensity;
        ApplyScene();
    }

    public override void _Process(double delta)
    {
        // Unsichtbar oder im Standbild: SubViewport nicht rendern.
        bool vis = IsVisibleInTree();
        if (_svp != null && GodotObject.IsInstanceValid(_svp))
        {
            // The mode is only written and logged when it changes, not on every frame.
            var want = vis && !_stillActive ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            if (_svp.RenderTargetUpdateMode != want)
            {
                _svp.RenderTargetUpdateMode = want;
                GD.Print($"🌊 Horizont {GetPath()}: {(want == SubViewport.UpdateMode.Always ? "WACH" : "schläft")}");
            }
        }
        // While hidden, wind, time, thunder, the clear-wave decay, the palette timer and the
        // quality check all pause.
        if (!vis) return;

        // Wind: Böenstärke je Wetter, verstärkt durch gemessenen Wind (falls vorhanden).
        float gust = _weather switch { WeatherCondition.Thunderstorm => 2.6f, WeatherCondition.Rain => 1.8f, WeatherCondition.Drizzle => 1.3f, WeatherCondition.Mist or WeatherCondition.Fog => 0.5f, _ => 1f };
        float w = WeatherManager.LatestWindKmh;
        // A negative LatestWindKmh means no reading, giving a factor of 1. For example, 20 km/h
        // gives 0.4 + 1 = 1.4, so rain (1.8) targets 2.52. The factor reaches its cap of 2.3 at 38
        // km/h.
        float targetWind = gust * (w >= 0 ? Mathf.Clamp(0.4f + w / 20f, 0.4f, 2.3f) : 1f);
        // Exponential easing with an 8 s time constant, which does not depend on the frame rate.
        _cWind = Mathf.Lerp(_cWind, targetWind, 1f - Mathf.Exp(-(float)delta / 8f));
        _wtime += _cWind * delta;
        // Waves always advance by at least 0.6 per second and react to the wind less strongly than
        // clouds.
        _gtime += (0.6f + 0.4f * _cWind) * delta;

        _t += delta;

        // Qualität einmal pro Sekunde prüfen und Auflösung bzw. Standbild anpassen.
        _qualityPollTimer += delta;
        if (_qualityPollTimer > 1.0)
        {
            _qualityPollTimer = 0;
            AutoTuneQuality();
            int want = DesiredShrink();
            // Runs every check so that a setting changed at runtime switches between the still
            // image and the sky.
            ApplyStillMode(want == 0);
            // StretchShrink is left alone at level 0, so the previous resolution returns if
            // quality goes back up.
            if (want > 0 && _svpContainer != null && Godot.GodotObject.IsInstanceValid(_svpContainer) && _svpContainer.StretchShrink != want)
                _svpContainer.StretchShrink = want;
        }

        if (_stillImage != null && GodotObject.IsInstanceValid(_stillImage) && _stillImage.Visible)
            _stillImage.Modulate = new Color(1f, 1f, 1f, 1f).Lerp(new Color(0.5f, 0.56f, 0.72f, 1f), _cF[2]);

        if (_clearWaveImpulse > 0f)
            _clearWaveImpulse = Mathf.Max(0f, _clearWaveImpulse - (float)delta / 2.5f);

        if (_weather == WeatherCondition.Thunderstorm && _t > _nextThunderAt)
        {
            _thunderFlash = 0.9f;
            // The fractional part of _t·13.7 sets a gap of 5 to 14 s. For example, _t = 10.1 gives
            // 138.37, fraction 0.37, gap ≈ 8.33, next flash ≈ 18.43.
            _nextThunderAt = _t + 5.0 + 9.0 * ((_t * 13.7) % 1.0);
        }
        // A 0.9 flash fades out in 0.3 s; it may go negative, but it is clamped at 0 when sent.
        if (_thunderFlash > 0f) _thunderFlash -= (float)delta * 3f;

        // Sonne/Mond und Palette alle 10 s nachziehen.
        _sessionSeconds += delta;
        _paletteTimer += delta;
        if (_paletteTimer > 10.0)
        {
            _paletteTimer = 0;
            ApplyScene();
        }

        if (_mat == null) return;

        // Farben und Skalare weich auf die Ziele ziehen.
        float blend = 1f - Mathf.Exp(-(float)delta / 4f);
        _cSkyTop = _cSkyTop.Lerp(_tSkyTop, blend);
        _cSkyHor = _cSkyHor.Lerp(_tSkyHor, blend);
        _cGlow = _cGlow.Lerp(_tGlow, blend);
        _cWater = _cWater.Lerp(_tWater, blend);
        for (int i = 0; i < _cF.Length; i++) _cF[i] = Mathf.Lerp(_cF[i], _tF[i], blend);
        _cOrb = _cOrb.Lerp(_tOrb, blend);
        _cSlant = Mathf.Lerp(_cSlant, _tSlant, blend);

        var size = Size;
        // Aspect is only updated when the height is above one pixel, which avoids dividing by a
        // near-zero height.
        if (size.Y > 1f) _mat.SetShaderParameter("aspect", size.X / size.Y);

        _mat.SetShaderParameter("sky_top", _cSkyTop);
        _mat.SetShaderParameter("sky_hor", _cSkyHor);
        _mat.SetShaderParameter("glow_col", _cGlow);
        _mat.SetShaderParameter("water_deep", _cWater);
        _mat.SetShaderParameter("glow_power", _cF[0]);
        _mat.SetShaderParameter("star_alpha", _cF[1]);
        _mat.SetShaderParameter("is_night", _cF[2]);
        _mat.SetShaderParameter("cloud_amount", _cF[3]);
        _mat.SetShaderParameter("gloom", _cF[4]);
        _mat.SetShaderParameter("fog_amount", _cF[5]);
        _mat.SetShaderParameter("snow_tint", _cF[6]);
        _mat.SetShaderParameter("precip_rain", _cF[7]);
        _mat.SetShaderParameter("precip_snow", _cF[8]);
        _mat.SetShaderParameter("precip_slant", _cSlant);
        _mat.SetShaderParameter("orb_pos", _cOrb);
        // The horizon line is a fixed 0.52 and does not depend on the palette or the weather.
        _mat.SetShaderParameter("horizon", 0.52f);
        _mat.SetShaderParameter("wind", _cWind);
        _mat.SetShaderParameter("wtime", (float)_wtime);
        _mat.SetShaderParameter("gtime", (float)_gtime);
        _mat.SetShaderParameter("thunder", Mathf.Max(0f, _thunderFlash));

        _mat.SetShaderParameter("clear_wave", _clearWaveImpulse);
        _mat.SetShaderParameter("balance_tilt", Mathf.Clamp(BalanceTilt, -1f, 1f));
    }

    // ---------------------------------------------------------------- Palette & Ziel

    // Palettenpunkte über 24 h.
    private static readonly (float h, Pal p)[] Keys = new (float, Pal)[]
    {
        (0f,    new Pal(new Color(0.015f, 0.025f, 0.07f), new Color(0.07f, 0.09f, 0.18f), new Color(0.95f, 0.72f, 0.38f), new Color(0.008f, 0.014f, 0.04f), 0.30f, 1.0f)),
        (5f,    new Pal(new Color(0.015f, 0.025f, 0.07f), new Color(0.07f, 0.09f, 0.18f), new Color(0.95f, 0.72f, 0.38f), new Color(0.008f, 0.014f, 0.04f), 0.30f, 1.0f)),   // Mitternacht–Morgen
        (7.5f,  new Pal(new Color(0.07f, 0.10f, 0.22f), new Color(0.85f, 0.48f, 0.28f), new Color(1.00f, 0.78f, 0.42f), new Color(0.02f, 0.035f, 0.09f), 0.85f, 0.15f)), // Morgengrauen
        (12f,   new Pal(new Color(0.16f, 0.32f, 0.55f), new Color(0.62f, 0.72f, 0.85f), new Color(1.00f, 0.95f, 0.80f), new Color(0.05f, 0.10f, 0.20f), 0.45f, 0f)),   // Tag
        (16.5f, new Pal(new Color(0.14f, 0.27f, 0.48f), new Color(0.72f, 0.68f, 0.72f), new Color(1.00f, 0.85f, 0.55f), new Color(0.04f, 0.08f, 0.17f), 0.55f, 0f)),   // Spätnachmittag
        (19f,   new Pal(new Color(0.030f, 0.045f, 0.12f), new Color(0.85f, 0.45f, 0.20f), new Color(1.00f, 0.74f, 0.35f), new Color(0.012f, 0.02f, 0.055f), 1.00f, 0.55f)), // Abendrot
        (21.5f, new Pal(new Color(0.015f, 0.025f, 0.07f), new Color(0.07f, 0.09f, 0.18f), new Color(0.95f, 0.72f, 0.38f), new Color(0.008f, 0.014f, 0.04f), 0.30f, 1.0f)),
        (24f,   new Pal(new Color(0.015f, 0.025f, 0.07f), new Color(0.07f, 0.09f, 0.18f), new Color(0.95f, 0.72f, 0.38f), new Color(0.008f, 0.014f, 0.04f), 0.30f, 1.0f)),
    };

    /// <summary>
    /// One palette key: sky colors, glow and water colors, glow strength and star visibility.
    /// </summary>
    private struct Pal
    {
        public Color Top, Hor, Glow, Water;
        public float GlowPower, StarAlpha;
        public Pal(Color top, Color hor, Color glow, Color water, float gp, float sa)
        {
            Top = top; Hor = hor; Glow = glow; Water = water; GlowPower = gp; StarAlpha = sa;
        }
    }

    /// <summary>
    /// Searches for the first key at or after the hour and blends it with the previous key. For
    /// example, 9.75 h lies between 7.5 and 12, giving f = 0.5. Hour 0 returns the first key
    /// unchanged.
    /// </summary>
    private static Pal PaletteAt(float hour)
    {
        for (int i = 1; i < Keys.Length; i++)
        {
            if (hour <= Keys[i].h)
            {
                float f = Mathf.InverseLerp(Keys[i - 1].h, Keys[i].h, hour);
                Pal a = Keys[i - 1].p, b = Keys[i].p;
                return new Pal(a.Top.Lerp(b.Top, f), a.Hor.Lerp(b.Hor, f), a.Glow.Lerp(b.Glow, f),
                               a.Water.Lerp(b.Water, f), Mathf.Lerp(a.GlowPower, b.GlowPower, f),
                               Mathf.Lerp(a.StarAlpha, b.StarAlpha, f));
            }
        }
        // Only reached for hours above 24; EffectiveHour returns values in 0…24.
        return Keys[Keys.Length - 1].p;
    }

    // Stunde für die Palette: echte Uhrzeit, wenn sie zur gewählten Tageszeit passt, sonst deren feste Stunde;
    // dazu bis zu 1,2 h Vorlauf aus der Sitzungsdauer.
    private float EffectiveHour()
    {
        // Adds 3 h per real hour of session time, capped at 1.2 h after 24 minutes.
        float sessionAdvance = Mathf.Min((float)_sessionSeconds / 3600f * 3f, 1.2f);
        var now = System.DateTime.Now;
        float realHour = now.Hour + now.Minute / 60f;
        TimeOfDay localTime = now.Hour switch { >= 6 and < 10 => TimeOfDay.Morning, >= 10 and < 17 => TimeOfDay.Day, >= 17 and < 20 => TimeOfDay.Evening, _ => TimeOfDay.Night };
        // For example, with Evening selected, a real time of 18:30 uses 18.5 h, while 14:00 (Day)
        // uses the fixed 19 h.
        float baseHour = localTime == _timeOfDay ? realHour : _timeOfDay switch { TimeOfDay.Morning => 8f, TimeOfDay.Day => 13f, TimeOfDay.Evening => 19f, _ => 23f };
        // Wraps past midnight: 23 + 1.2 becomes 0.2.
        return (baseHour + sessionAdvance) % 24f;
    }

    private void ApplyScene()
    {
        if (_mat == null) return;
        float hour = EffectiveHour();
        var pal = PaletteAt(hour);
        // The night window (20.5 to 5.5) sets the orb path and is_night, separately from the
        // palette keys.
        bool night = hour < 5.5f || hour >= 20.5f;

        Vector2 orb;
        if (!night)
        {
            // Sonnenbahn am Tag: von links nach rechts, Höchststand zur Tagesmitte.
            float day = Mathf.Clamp((hour - 6f) / 14f, 0f, 1f);
            // Hours 6 to 20 map to 0…1. The sun moves x from 0.30 to 0.70, and y is smallest
            // (0.26) at 13 h. Hours 5.5–6 and 20–20.5 clamp to the ends.
            orb = new Vector2(0.30f + 0.4f * day, 0.98f - 0.72f * Mathf.Sin(day * Mathf.Pi));
        }
        else
        {
            // Mondbahn in der Nacht.
            float totalNightHours = 9.5f;
            // Counts hours since 20.5 across midnight. For example, 2 h gives elapsed 5.5, arc ≈
            // 0.58, x ≈ 0.53.
            float elapsed = hour >= 20.5f ? hour - 20.5f : hour + 3.5f;
            float arc = Mathf.Clamp(elapsed / totalNightHours, 0f, 1f);
            orb = new Vector2(0.32f + 0.36f * arc, 0.62f - 0.30f * Mathf.Sin(arc * Mathf.Pi));
        }

        float targetPrecip;
        switch (_weather)
        {
            case WeatherCondition.Thunderstorm: targetPrecip = 0.55f; break;
            case WeatherCondition.Rain: targetPrecip = 0.42f; break;
            case WeatherCondition.Drizzle: targetPrecip = 0.30f; break;
            case WeatherCondition.Clouds: targetPrecip = 0.18f; break;
            case WeatherCondition.Snow: targetPrecip = 0.25f; break;
            case WeatherCondition.Mist:
            case WeatherCondition.Fog:
            case WeatherCondition.Haze: targetPrecip = 0.35f; break;
            default: targetPrecip = 0f; break;
        }
        // Heavy intensity scales by 1.4 with a cap of 0.7: a thunderstorm's 0.55 becomes 0.77 and
        // is capped at 0.7.
        if (_intensity == WeatherIntensity.Heavy) targetPrecip = Mathf.Min(0.7f, targetPrecip * 1.4f);

        bool snow = _weather == WeatherCondition.Snow;
        Color skyTopTarget = snow ? new Color(0.30f, 0.33f, 0.40f) : new Color(0.10f, 0.12f, 0.16f);
        Color skyHorTarget = snow ? new Color(0.55f, 0.57f, 0.62f) : new Color(0.24f, 0.26f, 0.30f);
        // targetPrecip doubles as the blend toward a grey storm sky, or a paler sky for snow.
        _tSkyTop = pal.Top.Lerp(skyTopTarget, targetPrecip);
        _tSkyHor = pal.Hor.Lerp(skyHorTarget, targetPrecip);
        _tGlow = pal.Glow;
        _tWater = pal.Water;

        // Bad weather dims the glow by up to 80% of the precipitation value and fades the stars
        // fully.
        _tF[0] = pal.GlowPower * (1f - targetPrecip * 0.8f);
        _tF[1] = pal.StarAlpha * (1f - targetPrecip);
        _tF[2] = night ? 1f : 0f;
        float targetCloud = _weather switch { WeatherCondition.Clear => 0.35f, WeatherCondition.Clouds => 0.7f, WeatherCondition.Rain or WeatherCondition.Drizzle => 0.8f, WeatherCondition.Thunderstorm => 0.88f, WeatherCondition.Snow => 0.65f, _ => 0.5f };
        float liveCloud = WeatherManager.LatestCloudPct;
        // A negative LatestCloudPct means no data. For example, Clouds (0.7) with a live 40% maps
        // to 0.45, and the 65% blend gives ≈ 0.54.
        _tF[3] = liveCloud >= 0 ? Mathf.Lerp(targetCloud, 0.15f + 0.75f * (liveCloud / 100f), 0.65f) : targetCloud;
        _tF[4] = targetPrecip;
        // Only fog, mist and haze add fog; heavy intensity raises it by 40%.
        _tF[5] = (_weather switch { WeatherCondition.Fog => 0.55f, WeatherCondition.Mist => 0.35f, WeatherCondition.Haze => 0.25f, _ => 0f })
            * (_intensity == WeatherIntensity.Heavy ? 1.4f : 1f);
        _tF[6] = snow ? 1f : 0f;
        float precipIntensity = _intensity switch { WeatherIntensity.Heavy => 1f, WeatherIntensity.Moderate => 0.7f, _ => 0.45f };
        // Drizzle stays at 0.35 whatever the intensity; only rain uses precipIntensity.
        _tF[7] = _weather switch { WeatherCondition.Thunderstorm => 1f, WeatherCondition.Rain => precipIntensity, WeatherCondition.Drizzle => 0.35f, _ => 0f };
        _tF[8] = snow ? precipIntensity : 0f;

        _tOrb = orb;
        _tSlant = _weather == WeatherCondition.Thunderstorm ? 0.35f : 0.15f;

        // Erster Aufruf: einmal direkt setzen statt von der Nullfarbe hochzufahren.
        if (!_initialized)
        {
            // The first call copies the targets directly, so the sky does not fade up from black.
            _initialized = true;
            _cSkyTop = _tSkyTop; _cSkyHor = _tSkyHor; _cGlow = _tGlow; _cWater = _tWater;
            System.Array.Copy(_tF, _cF, _tF.Length);
            _cOrb = _tOrb;
            _cSlant = _tSlant;
        }
    }
}
