using System.Collections.Generic;
using Godot;

/// <summary>
/// UI-Lokalisierung. Godots Translation-Server wird zur Laufzeit befüllt:
/// deutsche Texte sind der Schlüssel, die EN-Tabellen liegen in den
/// Register()-Methoden von EnMainMenu, EnGame, EnMultiplayer, EnMeta und EnGaps.
///
/// Konventionen:
/// - Dynamischer String:       s = Localization.T("Spiel starten")
/// - Format-String behält seine {0}-Platzhalter als Teil des Schlüssels.
/// </summary>
public static class Localization
{
    private static bool _registered;

    /// <summary>
    /// Builds the English translation once per process and then applies the requested language. The
    /// German text needs no table because it is the key itself; with the German locale active the
    /// lookup returns the key unchanged.
    /// </summary>
    public static void Initialize(string language)
    {
        // The flag guards against adding a second English translation to the server when
        // Initialize is called again, for example after a language change.
        if (!_registered)
        {
            var en = new Dictionary<string, string>();
            EnMainMenu.Register(en);
            EnGame.Register(en);
            EnMultiplayer.Register(en);
            EnMeta.Register(en);
            EnGaps.Register(en);

            Translation t = new Translation();
            t.Locale = "en";
            // Keys and values are converted to StringName because AddMessage takes that type.
            foreach (var kv in en)
                t.AddMessage((StringName)kv.Key, (StringName)kv.Value);
            TranslationServer.AddTranslation(t);
            _registered = true;
            GD.Print($"Localization: {en.Count} EN-Einträge registriert");
        }
        ApplyLanguage(language);
    }

    /// <summary>Sprache (de|en) aktivieren.</summary>
    public static void ApplyLanguage(string language)
    {
        // Any value other than "en", including null or an unknown code, falls back to German.
        string loc = language == "en" ? "en" : "de";
        TranslationServer.SetLocale(loc);
        GD.Print("Localization: Sprache = " + loc);
    }

    // Explizite Übersetzung für C#-Code (Button-Texte, gebaute Formate)
    public static string T(string germanKey)
    {
        // Returns the key unchanged when no message exists for the active locale.
        return TranslationServer.Translate(germanKey);
    }
}
