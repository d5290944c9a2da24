/*
 * Fetches an approximate device location from an IP geolocation service over HTTPS, but only when
 * the player has opted in to live weather. _Ready creates an HttpRequest and a repeating timer as
 * child nodes, then requests once immediately and again on every timer timeout. Responses become a
 * LocationData with coordinates rounded to one decimal. A failed request, non-200 status,
 * unsuccessful payload or parse error substitutes a fixed Berlin location. Network, fallback and
 * SetManualLocation updates all go through SetLocation, which stores CurrentLocation and raises
 * LocationUpdated.
 */
using Godot;
using System;
using System.Text;

/// <summary>
/// Location Manager for fetching user's geographic location
/// Uses IP-based geolocation API for weather-based level personalization
/// </summary>
public struct LocationData
{
    public float Latitude { get; set; }
    public float Longitude { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    /// <summary>
    /// Every path in this class sets this true, including the fallback, so it does not tell a real
    /// fix apart from the Berlin default.
    /// </summary>
    public bool IsValid { get; set; }
}

public partial class LocationManager : Node
{
    /// <summary>
    /// Carries no arguments; listeners read CurrentLocation after it fires.
    /// </summary>
    [Signal]
    public delegate void LocationUpdatedEventHandler();

    private HttpRequest _httpRequest;
    private Timer _updateTimer;

    /// <summary>
    /// Holds the default struct (zero coordinates, null strings, IsValid false) until the first
    /// SetLocation call.
    /// </summary>
    public LocationData CurrentLocation { get; private set; }

    /// <summary>
    /// Stays false while live weather is opted out, unless SetManualLocation is called.
    /// </summary>
    public bool IsLocationAvailable { get; private set; } = false;

    public override void _Ready()
    {
        _httpRequest = new HttpRequest();
        _httpRequest.RequestCompleted += OnLocationRequestCompleted;
        AddChild(_httpRequest);

        _updateTimer = new Timer();
        _updateTimer.WaitTime = 1800; // 30 Minuten
        _updateTimer.Timeout += RequestLocationUpdate;
        // Autostart takes effect when AddChild puts the timer in the tree, so the first timed
        // refresh comes one WaitTime after the immediate request below.
        _updateTimer.Autostart = true;
        AddChild(_updateTimer);

        RequestLocationUpdate();
        GD.Print("LocationManager initialized");
    }

    public void RequestLocationUpdate()
    {
        // Checked on every call, including timer ticks, so toggling the setting applies at the
        // next tick; when off, CurrentLocation is left unchanged.
        if (!PrivacySettings.LiveWeatherEnabled)
        {
            GD.Print("LocationManager: Echtwetter deaktiviert (Opt-in) — keine Ortungsabfrage");
            return;
        }
        GD.Print("Requesting location update...");

        // HTTPS ist Pflicht, da iOS/Android Cleartext blockieren (ATS/Network Security Config).
        // Felder explizit, um nicht alle Geodaten zu empfangen.
        string url = "https://ipwho.is/?fields=success,message,country,city,latitude,longitude";

        // Only a failure to start the request is reported here; the response arrives later in
        // OnLocationRequestCompleted.
        var error = _httpRequest.Request(url);
        if (error != Error.Ok)
        {
            GD.PrintErr($"Failed to request location: {error}");
            SetFallbackLocation();
        }
    }

    private void OnLocationRequestCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        if (responseCode != 200)
        {
            GD.PrintErr($"Location request failed with code: {responseCode}");
            SetFallbackLocation();
            return;
        }

        var jsonText = Encoding.UTF8.GetString(body);
        GD.Print($"Location response: {jsonText}");

        try
        {
            var json = Json.ParseString(jsonText);
            var dict = json.AsGodotDictionary();

            // The service can report failure in the body with success false even under status 200.
            if (dict.TryGetValue("success", out Variant success) && success.AsBool())
            {
                // A missing key makes the indexer throw, which ends in the catch block. Rounding
                // example: 48.137 * 10 = 481.37, rounded to 481, divided by 10 gives 48.1.
                var data = json.AsGodotDictionary();

                // Datensparsamkeit: nur ~10-km-Genauigkeit (1 Dezimalstelle)
                var location = new LocationData
                {
                    Latitude = Mathf.Round(data["latitude"].AsSingle() * 10f) / 10f,
                    Longitude = Mathf.Round(data["longitude"].AsSingle() * 10f) / 10f,
                    City = data["city"].AsString(),
                    Country = data["country"].AsString(),
                    IsValid = true
                };

                SetLocation(location);
                GD.Print($"Location updated: {location.City}, {location.Country} (~{location.Latitude}, {location.Longitude}, gerundet)");
            }
            else
            {
                GD.PrintErr("Location API returned error status");
                SetFallbackLocation();
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Failed to parse location response: {ex.Message}");
            SetFallbackLocation();
        }
    }

    private void SetLocation(LocationData location)
    {
        CurrentLocation = location;
        IsLocationAvailable = true;
        EmitSignal(SignalName.LocationUpdated);
    }

    private readonly LocationData _fallbackLocation = new LocationData
    {
        Latitude = 52.52f,
        Longitude = 13.405f,
        City = "Berlin",
        Country = "Germany",
        IsValid = true
    };

    private void SetFallbackLocation()
    {
        GD.Print("Using fallback location: Berlin, Germany");
        SetLocation(_fallbackLocation);
    }

    /// <summary>
    /// Coordinates are not range-checked; the next timer tick can overwrite these values while live
    /// weather is enabled.
    /// </summary>
    public void SetManualLocation(float latitude, float longitude, string city = "", string country = "")
    {
        var location = new LocationData
        {
            Latitude = latitude,
            Longitude = longitude,
            City = city,
            Country = country,
            IsValid = true
        };

        SetLocation(location);
        GD.Print($"Manual location set: {city}, {country} ({latitude}, {longitude})");
    }

    public float CalculateDistance(float lat1, float lon1, float lat2, float lon2)
    {
        // Haversine formula to calculate distance in kilometers
        float dLat = Mathf.DegToRad(lat2 - lat1);
        float dLon = Mathf.DegToRad(lon2 - lon1);

        float a = Mathf.Sin(dLat / 2) * Mathf.Sin(dLat / 2) +
                  Mathf.Cos(Mathf.DegToRad(lat1)) * Mathf.Cos(Mathf.DegToRad(lat2)) *
                  Mathf.Sin(dLon / 2) * Mathf.Sin(dLon / 2);

        // Example: two equator points one degree of longitude apart give a ≈ 7.6e-5, c ≈ 0.01745
        // and about 111.2 km.
        float c = 2 * Mathf.Atan2(Mathf.Sqrt(a), Mathf.Sqrt(1 - a));

        return 6371f * c; // Earth's radius in km
    }
}
