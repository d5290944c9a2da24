/*
 * Fetches current weather for the device location from the Open-Meteo forecast API and exposes it
 * to the game as a WeatherData snapshot, a WeatherUpdated signal and two static values. After
 * _Ready, a deferred call finds the sibling LocationManager and subscribes to its updates.
 * Location updates, the 15-minute timer and that first check all go through RequestWeatherUpdate.
 * The HTTP reply reaches OnWeatherRequestCompleted, which decodes the JSON for ParseWeatherData,
 * where the WMO code is mapped to condition, intensity and a German description. A missing
 * location, a request error, a non-200 status or a parse exception all end in SetFallbackWeather,
 * which also commits through SetWeather and emits the signal.
 */
using Godot;
using System;

/// <summary>
/// Value snapshot of one weather state. Because it is a struct, reading CurrentWeather hands out a
/// copy. Every instance built in this class sets IsValid to true, while default(WeatherData) has it
/// false.
/// </summary>
public struct WeatherData
{
    public WeatherCondition Condition { get; set; }
    public WeatherIntensity Intensity { get; set; }
    public float Temperature { get; set; }
    public float Humidity { get; set; }
    public float Pressure { get; set; }
    public float WindSpeed { get; set; }
    public float Cloudiness { get; set; }
    public string Description { get; set; }
    public DateTime LastUpdate { get; set; }
    public bool IsValid { get; set; }
}

public partial class WeatherManager : Node
{
    [Signal] public delegate void WeatherUpdatedEventHandler();
    
    /// <summary>
    /// Holds default(WeatherData) until the first SetWeather, so callers should check
    /// IsWeatherAvailable first.
    /// </summary>
    public WeatherData CurrentWeather { get; private set; }
    public bool IsWeatherAvailable { get; private set; } = false;
    
    // Statische, globale Wetterwerte fürs Spiel
    public static float LatestWindKmh { get; private set; } = -1f;
    /// <summary>
    /// -1 means no API response has been parsed yet. Only ParseWeatherData writes these two values,
    /// so fallback and manual weather leave them as they were.
    /// </summary>
    public static float LatestCloudPct { get; private set; } = -1f;
    
    private HttpRequest _httpRequest;
    private Timer _updateTimer;
    private LocationManager _locationManager;
    
    /// <summary>
    /// Same values as the SetManualWeather defaults. LastUpdate is taken once, when the manager is
    /// constructed, and every fallback reuses that time.
    /// </summary>
    private readonly WeatherData _fallbackWeather = new WeatherData
    {
        Condition = WeatherCondition.Clouds,
        Intensity = WeatherIntensity.Moderate,
        Temperature = 20.0f,
        Humidity = 60f,
        Pressure = 1013f,
        WindSpeed = 5f,
        Cloudiness = 50f,
        Description = "Bewölkt",
        LastUpdate = DateTime.Now,
        IsValid = true
    };
    
    public override void _Ready()
    {
        // HTTP-Client für Wetter-API
        _httpRequest = new HttpRequest();
        _httpRequest.RequestCompleted += OnWeatherRequestCompleted;
        AddChild(_httpRequest);
        
        // Wetter alle 15 Minuten aktualisieren
        _updateTimer = new Timer();
        // WaitTime is in seconds, so 900 s gives 15 minutes. Autostart starts the timer once
        // AddChild puts it in the tree.
        _updateTimer.WaitTime = 900; // 15 Minuten
        _updateTimer.Timeout += RequestWeatherUpdate;
        _updateTimer.Autostart = true;
        AddChild(_updateTimer);
        
        // Deferred so the lookup runs after the current _Ready pass, when the sibling
        // LocationManager is in the tree and initialised.
        CallDeferred(nameof(InitializeWithLocation));
        
        GD.Print("WeatherManager initialized");
    }
    
    private void InitializeWithLocation()
    {
        // Relative path: a node named LocationManager under the same parent.
        _locationManager = GetNode<LocationManager>("../LocationManager");
        if (_locationManager != null)
        {
            _locationManager.LocationUpdated += OnLocationUpdated;
            
            // Falls Location bereits verfügbar, starte Wetter-Update
            if (_locationManager.IsLocationAvailable)
            {
                // A location that is already known is used at once, instead of waiting for the
                // next LocationUpdated event or the first timer tick.
                RequestWeatherUpdate();
            }
        }
        else
        {
            GD.PrintErr("LocationManager not found! Using fallback weather.");
            SetFallbackWeather();
        }
    }
    
    private void OnLocationUpdated()
    {
        GD.Print("Location updated, requesting new weather data...");
        RequestWeatherUpdate();
    }
    
    public void RequestWeatherUpdate()
    {
        if (_locationManager == null || !_locationManager.IsLocationAvailable)
        {
            GD.Print("No location available, using fallback weather");
            SetFallbackWeather();
            return;
        }
        
        var loc = _locationManager.CurrentLocation;
        // InvariantCulture keeps a decimal point in the query. Under a German culture 52.52 would
        // print as "52,52" and break the coordinates.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string url =
            "https://api.open-meteo.com/v1/forecast" +
            $"?latitude={loc.Latitude.ToString(inv)}" +
            $"&longitude={loc.Longitude.ToString(inv)}" +
            "&current=temperature_2m,relative_humidity_2m,surface_pressure,weather_code,wind_speed_10m,cloud_cover";
        
        GD.Print($"Requesting weather for: {loc.City} ({loc.Latitude}, {loc.Longitude})");
        
        // Request starten
        Error error = _httpRequest.Request(url);
        if (error != Error.Ok)
        {
            GD.PrintErr($"Failed to request weather: {error}");
            SetFallbackWeather();
        }
    }
    
    private void OnWeatherRequestCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        // Only status 200 is accepted; any other code, including 0 when no response arrived,
        // switches to fallback weather.
        if (responseCode != 200)
        {
            GD.PrintErr($"Weather request failed with code: {responseCode}");
            SetFallbackWeather();
            return;
        }
        
        string responseText = System.Text.Encoding.UTF8.GetString(body);
        GD.Print("Weather response: " + responseText);
        
        // Both the JSON decoding and the dictionary conversion are guarded, so malformed text ends
        // in fallback weather rather than an exception in the signal callback.
        try
        {
            var json = Json.ParseString(responseText);
            var data = json.AsGodotDictionary();
            
            ParseWeatherData(data);
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to parse weather response: " + e.Message);
            SetFallbackWeather();
        }
    }
    
    private void ParseWeatherData(Godot.Collections.Dictionary data)
    {
        try
        {
            // Open-Meteo: aktuelle Werte unter data["current"]
            var current = data["current"].AsGodotDictionary();

            // WMO-Code -> Condition/Intensity + Beschreibung
            int wmoCode = current["weather_code"].AsInt32();
            var (condition, intensity, description) = MapWmoCode(wmoCode);

            var weather = new WeatherData
            {
                Condition   = condition,
                Intensity   = intensity,
                Temperature = current["temperature_2m"].AsSingle(),
                Humidity    = current.ContainsKey("relative_humidity_2m") ? current["relative_humidity_2m"].AsSingle() : 60f,
                Pressure    = current.ContainsKey("surface_pressure")    ? current["surface_pressure"].AsSingle()    : 1013f,
                WindSpeed   = current.ContainsKey("wind_speed_10m")      ? current["wind_speed_10m"].AsSingle()      : 0f,   // km/h
                Cloudiness  = current.ContainsKey("cloud_cover")         ? current["cloud_cover"].AsSingle()         : 0f,   // 0..100 %
                Description = description,
                LastUpdate  = DateTime.Now,
                IsValid     = true
            };

            SetWeather(weather);
            
            // Statische Felder für andere Systeme aktualisieren
            LatestWindKmh  = weather.WindSpeed;
            LatestCloudPct = weather.Cloudiness;
            
            GD.Print($"Weather updated: {weather.Condition} ({weather.Intensity}), {weather.Temperature}°C, {weather.Description}, Wind {weather.WindSpeed:0.#} km/h, Wolken {weather.Cloudiness:0}%");
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to parse weather data: " + e.Message);
            SetFallbackWeather();
        }
    }
    
    // WMO-Wettercodes auf DuoBlock-Enums mappen
    private static (WeatherCondition condition, WeatherIntensity intensity, string description) MapWmoCode(int code)
    {
        // Several codes share a result. For example, 63 and 81 both return Rain, Moderate,
        // "Regen", and 56 and 57 count as heavy drizzle. Any code not listed, such as 4, gives
        // Unknown with Moderate intensity.
        switch (code)
        {
            case 0: return (WeatherCondition.Clear,        WeatherIntensity.Moderate, "klar");
            case 1: return (WeatherCondition.Clear,        WeatherIntensity.Light,    "überwiegend klar");
            case 2: return (WeatherCondition.Clouds,       WeatherIntensity.Light,    "teils bewölkt");
            case 3: return (WeatherCondition.Clouds,       WeatherIntensity.Moderate, "bedeckt");

            case 45:
            case 48: return (WeatherCondition.Fog,         WeatherIntensity.Moderate, "Nebel");

            case 51: return (WeatherCondition.Drizzle,     WeatherIntensity.Light,    "leichter Nieselregen");
            case 53: return (WeatherCondition.Drizzle,     WeatherIntensity.Moderate, "Nieselregen");
            case 55:
            case 56:
            case 57: return (WeatherCondition.Drizzle,     WeatherIntensity.Heavy,    "starker Nieselregen");

            case 61:
            case 80: return (WeatherCondition.Rain,        WeatherIntensity.Light,    "leichter Regen");
            case 63:
            case 81: return (WeatherCondition.Rain,        WeatherIntensity.Moderate, "Regen");
            case 65:
            case 66:
            case 67:
            case 82: return (WeatherCondition.Rain,        WeatherIntensity.Heavy,    "starker Regen");

            case 71:
            case 77:
            case 85: return (WeatherCondition.Snow,        WeatherIntensity.Light,    "leichter Schneefall");
            case 73: return (WeatherCondition.Snow,        WeatherIntensity.Moderate, "Schneefall");
            case 75:
            case 86: return (WeatherCondition.Snow,        WeatherIntensity.Heavy,    "starker Schneefall");

            case 95: return (WeatherCondition.Thunderstorm, WeatherIntensity.Moderate, "Gewitter");
            case 96:
            case 99: return (WeatherCondition.Thunderstorm, WeatherIntensity.Heavy,    "schweres Gewitter");

            default: return (WeatherCondition.Unknown,     WeatherIntensity.Moderate, "unbekannt");
        }
    }
    
    
    /// <summary>
    /// Single place that commits weather. The flag is set before the signal, so listeners already
    /// see IsWeatherAvailable as true.
    /// </summary>
    private void SetWeather(WeatherData weather)
    {
        CurrentWeather = weather;
        IsWeatherAvailable = true;
        EmitSignal(SignalName.WeatherUpdated);
    }
    
    private void SetFallbackWeather()
    {
        GD.Print("Using fallback weather: Cloudy, 20°C");
        SetWeather(_fallbackWeather);
    }
    
    /// <summary>
    /// Wind and cloud values are fixed at 5 and 50 here, and the static Latest values are not
    /// touched.
    /// </summary>
    public void SetManualWeather(WeatherCondition condition, WeatherIntensity intensity, float temperature = 20.0f, string description = "")
    {
        var weather = new WeatherData
        {
            Condition = condition,
            Intensity = intensity,
            Temperature = temperature,
            Humidity = 60f,
            Pressure = 1013f,
            WindSpeed = 5f,
            Cloudiness = 50f,
            Description = description,
            LastUpdate = DateTime.Now,
            IsValid = true
        };
        
        SetWeather(weather);
        GD.Print($"Manual weather set: {condition} ({intensity}), {temperature}°C");
    }
    
    public string GetWeatherDisplayText()
    {
        if (!IsWeatherAvailable)
            return "Wetter nicht verfügbar";
            
        // Moderate maps to an empty word, and Trim then removes the leading space: Moderate Rain
        // gives "Regen", Heavy Rain gives "stark Regen". Only Rain, Thunderstorm and Snow use the
        // intensity. Mist and Haze are never produced by MapWmoCode and can only come from
        // SetManualWeather.
        string intensityText = CurrentWeather.Intensity switch
        {
            WeatherIntensity.Light => "leicht",
            WeatherIntensity.Moderate => "",
            WeatherIntensity.Heavy => "stark",
            _ => ""
        };
        
        string conditionText = CurrentWeather.Condition switch
        {
            WeatherCondition.Clear => "Sonnig",
            WeatherCondition.Clouds => "Bewölkt",
            WeatherCondition.Rain => $"{intensityText} Regen".Trim(),
            WeatherCondition.Drizzle => "Nieselregen",
            WeatherCondition.Thunderstorm => $"{intensityText} Gewitter".Trim(),
            WeatherCondition.Snow => $"{intensityText} Schnee".Trim(),
            WeatherCondition.Mist => "Neblig",
            WeatherCondition.Fog => "Dichter Nebel",
            WeatherCondition.Haze => "Dunst",
            _ => "Unbekannt"
        };
        
        // F1 rounds to one decimal using the current culture, so the fallback shows "Bewölkt,
        // 20.0°C", or "20,0" under a German culture.
        return $"{conditionText}, {CurrentWeather.Temperature:F1}°C";
    }
}
