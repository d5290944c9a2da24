using Godot;

/// <summary>
/// Versuche der Daily Challenge pro UTC-Tag (Server-Zeit). Gespeichert in user://daily_attempts.cfg;
/// ein neuer Tag beginnt mit MaxPerDay freien Versuchen.
/// </summary>
public static class DailyAttempts
{
    private const string ConfigPath = "user://daily_attempts.cfg";
    public const int MaxPerDay = 3;

    private static string TodayKey() => ServerTime.UtcToday.ToString("yyyyMMdd");

    private static ConfigFile Load()
    {
        var cfg = new ConfigFile();
        cfg.Load(ConfigPath);
        return cfg;
    }

    /// <summary>Heute schon verbrauchte Versuche (0 an einem neuen Tag).</summary>
    public static int GetUsedToday()
    {
        return (int)Load().GetValue(TodayKey(), "used", 0);
    }

    public static int GetRemainingToday()
    {
        return Mathf.Max(0, MaxPerDay - GetUsedToday());
    }

    /// <summary>Heutiges Tagesziel schon geschafft?</summary>
    public static bool WonToday()
    {
        return (bool)Load().GetValue(TodayKey(), "won", false);
    }

    /// <summary>Heutiges Tagesziel als geschafft vermerken (liest WonToday).</summary>
    public static void MarkWonToday()
    {
        var cfg = Load();
        cfg.SetValue(TodayKey(), "won", true);
        cfg.Save(ConfigPath);
    }

    /// <summary>
    /// Zählt einen Versuch für heute. Liefert false, wenn alle Versuche des Tages verbraucht sind.
    /// </summary>
    public static bool TryConsumeAttempt()
    {
        var cfg = Load();
        string day = TodayKey();
        int used = (int)cfg.GetValue(day, "used", 0);
        if (used >= MaxPerDay) return false;
        cfg.SetValue(day, "used", used + 1);
        cfg.Save(ConfigPath);
        GD.Print($"📅 Daily-Versuch {used + 1}/{MaxPerDay} ({day})");
        return true;
    }
}
