using Godot;
using System;

/// <summary>
/// Theme-System: Tageszeit und Wetter des Spielfelds. Jede Tageszeit hat ihr Theme ("Morgen", "Tag", "Abend",
/// "Nacht"). Ohne Ambiente-Override (Auto) kommt die Tageszeit von der lokalen Uhr und das Wetter vom
/// WeatherManager unter /root/Main. Jeder GameRenderer legt seinen eigenen ThemeManager an.
/// </summary>
public partial class ThemeManager : Node
{
    /// <summary>
    /// Fires after the theme, the time of day or the weather changed; the renderers read the Current* values
    /// again. It is not raised in _Ready: the renderer applies the first theme itself after subscribing.
    /// </summary>
    [Signal] public delegate void ThemeChangedEventHandler();

    // Ambiente aus dem Startdialog; null = Auto. Gilt für jeden ThemeManager, der danach in den Baum kommt.
    private static TimeOfDay? _timeOverride;
    private static WeatherCondition? _weatherOverride;
    private static WeatherIntensity _intensityOverride = WeatherIntensity.Moderate;

    public GameTheme CurrentTheme { get; private set; }
    public TimeOfDay CurrentTimeOfDay { get; private set; } = TimeOfDay.Day;
    public WeatherCondition CurrentWeatherCondition { get; private set; } = WeatherCondition.Clear;
    public WeatherIntensity CurrentWeatherIntensity { get; private set; } = WeatherIntensity.Moderate;

    private WeatherManager _weatherManager;

    /// <summary>
    /// Sets the ambiente for the next runs. A null time or weather means "Auto" (local clock, real weather);
    /// the intensity applies only together with a chosen weather.
    /// </summary>
    public static void SetAmbienteOverride(TimeOfDay? timeOfDay, WeatherCondition? weather, WeatherIntensity intensity)
    {
        _timeOverride = timeOfDay;
        _weatherOverride = weather;
        _intensityOverride = intensity;
        GD.Print($"🎨 Ambiente: {(timeOfDay?.ToString() ?? "Auto")}/{(weather?.ToString() ?? "Auto")} ({intensity})");
    }

    public override void _Ready()
    {
        CurrentTimeOfDay = _timeOverride ?? TimeOfDayFromClock();

        if (_weatherOverride.HasValue)
        {
            CurrentWeatherCondition = _weatherOverride.Value;
            CurrentWeatherIntensity = _intensityOverride;
        }
        else
        {
            // Auto: echtes Wetter, sobald der WeatherManager welches hat
            _weatherManager = GetNodeOrNull<WeatherManager>("/root/Main/WeatherManager");
            if (_weatherManager != null)
            {
                _weatherManager.WeatherUpdated += OnWeatherUpdated;
                if (_weatherManager.IsWeatherAvailable)
                {
                    CurrentWeatherCondition = _weatherManager.CurrentWeather.Condition;
                    CurrentWeatherIntensity = _weatherManager.CurrentWeather.Intensity;
                }
            }
        }

        CurrentTheme = CreateTheme(CurrentTimeOfDay);
        GD.Print($"🎨 ThemeManager: {CurrentTheme.ThemeName}, {CurrentWeatherCondition} ({CurrentWeatherIntensity})");
    }

    public override void _ExitTree()
    {
        if (_weatherManager != null)
        {
            _weatherManager.WeatherUpdated -= OnWeatherUpdated;
            _weatherManager = null;
        }
    }

    /// <summary>
    /// Next time of day and its theme (Morgen → Tag → Abend → Nacht → Morgen).
    /// </summary>
    public void CycleToNextTheme()
    {
        CurrentTimeOfDay = (TimeOfDay)(((int)CurrentTimeOfDay + 1) % Enum.GetValues<TimeOfDay>().Length);
        CurrentTheme = CreateTheme(CurrentTimeOfDay);
        GD.Print($"🎨 Theme: {CurrentTheme.ThemeName}");
        EmitSignal(SignalName.ThemeChanged);
    }

    /// <summary>
    /// Next weather condition; Unknown is skipped. Cycling by hand ends the following of the real weather.
    /// </summary>
    public void CycleToNextWeather()
    {
        if (_weatherManager != null)
        {
            _weatherManager.WeatherUpdated -= OnWeatherUpdated;
            _weatherManager = null;
        }
        var next = (WeatherCondition)(((int)CurrentWeatherCondition + 1) % Enum.GetValues<WeatherCondition>().Length);
        if (next == WeatherCondition.Unknown)
            next = WeatherCondition.Clear;
        CurrentWeatherCondition = next;
        GD.Print($"🎨 Wetter: {CurrentWeatherCondition} ({CurrentWeatherIntensity})");
        EmitSignal(SignalName.ThemeChanged);
    }

    private void OnWeatherUpdated()
    {
        var weather = _weatherManager.CurrentWeather;
        if (weather.Condition == CurrentWeatherCondition && weather.Intensity == CurrentWeatherIntensity)
            return;
        CurrentWeatherCondition = weather.Condition;
        CurrentWeatherIntensity = weather.Intensity;
        EmitSignal(SignalName.ThemeChanged);
    }

    // Gleiche Stundenbänder wie der Horizont-Hintergrund (HorizonBackground.EffectiveHour).
    private static TimeOfDay TimeOfDayFromClock()
    {
        return DateTime.Now.Hour switch
        {
            >= 6 and < 10 => TimeOfDay.Morning,
            >= 10 and < 17 => TimeOfDay.Day,
            >= 17 and < 20 => TimeOfDay.Evening,
            _ => TimeOfDay.Night
        };
    }

    // Farben je Tageszeit: Himmel oben/Horizont und Glühen wie die Palettenpunkte des Horizont-Hintergrunds.
    private static GameTheme CreateTheme(TimeOfDay timeOfDay)
    {
        var theme = new GameTheme
        {
            UITextColor = new Color(0.92f, 0.94f, 1f, 1f),
            UIBackgroundColor = new Color(0.04f, 0.06f, 0.11f, 0.85f),
            GridColor = new Color(1f, 1f, 1f, 0.06f),
            MiddleLineColor = new Color(1f, 0.84f, 0.42f, 1f),
            ParticleColor = Colors.White
        };
        switch (timeOfDay)
        {
            case TimeOfDay.Morning:
                theme.ThemeName = "Morgen";
                theme.BackgroundTop = new Color(0.07f, 0.10f, 0.22f);
                theme.BackgroundBottom = new Color(0.85f, 0.48f, 0.28f);
                theme.AccentColor = new Color(1.00f, 0.78f, 0.42f);
                break;
            case TimeOfDay.Day:
                theme.ThemeName = "Tag";
                theme.BackgroundTop = new Color(0.16f, 0.32f, 0.55f);
                theme.BackgroundBottom = new Color(0.62f, 0.72f, 0.85f);
                theme.AccentColor = new Color(1.00f, 0.95f, 0.80f);
                break;
            case TimeOfDay.Evening:
                theme.ThemeName = "Abend";
                theme.BackgroundTop = new Color(0.030f, 0.045f, 0.12f);
                theme.BackgroundBottom = new Color(0.85f, 0.45f, 0.20f);
                theme.AccentColor = new Color(1.00f, 0.74f, 0.35f);
                break;
            default:
                theme.ThemeName = "Nacht";
                theme.BackgroundTop = new Color(0.015f, 0.025f, 0.07f);
                theme.BackgroundBottom = new Color(0.07f, 0.09f, 0.18f);
                theme.AccentColor = new Color(0.95f, 0.72f, 0.38f);
                theme.ParticleColor = new Color(0.80f, 0.86f, 1f);
                break;
        }
        return theme;
    }
}
