using Godot;

/// <summary>
/// Datenschutz-Einstellungen
/// </summary>
public static class PrivacySettings
{
    private const string ConfigPath = "user://privacy.cfg";

    /// <summary>
    /// Moechtest du Echtzeit-Wetterdaten nutzen?
    /// </summary>
    public static bool LiveWeatherEnabled { get; private set; } = false;

    /// <summary>
    /// Dialog "Online-Funktionen bei erstem Start" wurde gezeigt?
    /// </summary>
    public static bool ConsentShown { get; private set; } = false;

    /// <summary>
    /// Sind Online-Features erlaubt?
    /// </summary>
    public static bool OnlineFeaturesEnabled { get; private set; } = true;

    /// <summary>
    /// Gibt <c>true</c> wenn alle Voraussetzungen für einen Online-Request erfüllt sind.
    /// </summary>
    public static bool OnlineAllowed => ConsentShown && OnlineFeaturesEnabled;

    /// <summary>
    /// Runs before the first use of any member, so stored values replace the defaults before
    /// anything reads them.
    /// </summary>
    static PrivacySettings()
    {
        Load();
    }

    /// <summary>Setzt den Live-Wetter-Schalter und speichert ihn.</summary>
    public static void SetLiveWeather(bool enabled)
    {
        LiveWeatherEnabled = enabled;
        Save();

        GD.Print($"PrivacySettings: Echtwetter-Feature {(enabled ? "aktiviert" : "deaktiviert")}");
    }

    /// <summary>Setzt den Online-Schalter und speichert ihn.</summary>
    public static void SetOnlineFeatures(bool enabled)
    {
        OnlineFeaturesEnabled = enabled;
        Save();

        GD.Print($"PrivacySettings: Online-Funktionen {(enabled ? "aktiviert" : "deaktiviert")}");
    }

    /// <summary>Markiert den Datenschutz-Dialog als gezeigt.</summary>
    public static void MarkConsentShown()
    {
        ConsentShown = true;
        Save();
    }

    private static void Load()
    {
        var config = new ConfigFile();
        var error = config.Load(ConfigPath);

        // A missing or unreadable file keeps the defaults: on a fresh install OnlineAllowed is
        // false until MarkConsentShown, although online features default to on.
        if (error == Error.Ok)
        {
            // Section and keys must match Save, otherwise these fallbacks apply.
            LiveWeatherEnabled = (bool)config.GetValue("privacy", "live_weather", false);
            OnlineFeaturesEnabled = (bool)config.GetValue("privacy", "online_features", true);
            ConsentShown = (bool)config.GetValue("privacy", "consent_shown", false);
        }
    }

    private static void Save()
    {
        // A fresh ConfigFile rewrites the whole file, so every setting must be set here.
        var config = new ConfigFile();
        config.SetValue("privacy", "live_weather", LiveWeatherEnabled);
        config.SetValue("privacy", "online_features", OnlineFeaturesEnabled);
        config.SetValue("privacy", "consent_shown", ConsentShown);
        config.Save(ConfigPath);
    }
}
