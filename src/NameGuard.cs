using Godot;

/// <summary>
/// Wunschname: verletzende Namen werden blockiert, danach zählt ein
/// 30-Tage-Zeitstempel (user://rename_meta.cfg) für künftige Änderungen.
/// </summary>
public static class NameGuard
{
    private const string MetaPath = "user://rename_meta.cfg";
    public const int RenameCooldownDays = 30;

    /// <summary>Offensichtlich verletzende Namen.</summary>
    private static readonly string[] Blocked =
    {
        "admin", "moderator", " mod", "mod ", "offiziell", "official", "duoblocks", "system",
        "server", "support", "hitler", "nazi", "88", "sieg heil", "fuck", "fick", "hurensohn",
        "wichser", "arschloch", "bitch", "penis", "vagina", "nutte", "hure", "fotze", "cunt",
        "nigger", "neger"
    };

    public static bool IsBlocked(string name)
    {
        // Null counts as empty. The check is a case-insensitive substring match, so entries with
        // spaces only match where the name has a neighbouring space.
        string n = (name ?? "").ToLowerInvariant();
        foreach (string bad in Blocked)
            if (n.Contains(bad)) return true;
        return false;
    }

    public static bool CanRenameNow(out int daysLeft)
    {
        daysLeft = 0;
        var cfg = new ConfigFile();
        // A missing or unreadable file means no rename has been recorded, so renaming is allowed.
        if (cfg.Load(MetaPath) != Error.Ok) return true;
        long last = (long)cfg.GetValue("rename", "last_utc", 0L);
        if (last <= 0) return true;
        long elapsed = (long)Time.GetUnixTimeFromSystem() - last;
        long need = RenameCooldownDays * 86400L;
        if (elapsed >= need) return true;
        // Rounds partial days up. For example, 10 days and 1 hour elapsed leaves 19 days 23 hours,
        // which is shown as 20; right after a rename it shows 30.
        daysLeft = (int)((need - elapsed + 86399) / 86400);
        return false;
    }

    public static void MarkRenamed()
    {
        var cfg = new ConfigFile();
        // The load result is ignored, so existing keys are kept when present and a missing file
        // simply starts empty.
        cfg.Load(MetaPath);
        cfg.SetValue("rename", "last_utc", (long)Time.GetUnixTimeFromSystem());
        cfg.Save(MetaPath);
    }
}
