using Godot;
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// ReplayRecorderV2 — zeichnet ein Partie-Replay als kompakte zeilenweise Operations-Datei auf.
/// Neue Replays landen in user://replays_v2 (.duoreplay).
/// </summary>
public static class ReplayRecorderV2
{
    const string Dir = "user://replays_v2";
    // DoS-Cap gegen ausufernde Partien
    const int MaxOps = 250000;
    // Integritaets-Salt: Pruefsumme gegen zufaelliges Dateiflippen — die letzte Dateizeile traegt den Hash
    const string HashSalt = "duoblocks-alpha-2026";
    static bool _active;
    static StringBuilder _buffer;
    static int _opCount;
    static ulong _startTicksMs;

    /// <summary>
    /// optionaler Live-Tap: die aufgezeichnete Op-Zeile nach außen spiegeln.
    /// </summary>
    public static Action<string> LiveTap;

    // Reusabler Zeilen-Aufbau: spart pro Op ein temporäres StringBuilder-Objekt
    static StringBuilder _lineBuilder;

    /// <summary>Aufzeichnung aktiv.</summary>
    public static bool IsActive => _active;

    public static void Start(int seed, GameMode mode, string version,
        int layout, bool rebalance, int middleLineStart, bool allowRotation, bool separateQueues, bool specialForms,
        // Hinweise/Takt mit Default → bestehende Aufrufer bleiben gültig
        bool assists = false, int startTakt = 1)
    {
        // Start replaces any previous buffer, so an unfinished recording is discarded.
        _buffer = new StringBuilder(65536);
        _opCount = 0;
        _startTicksMs = Time.GetTicksMsec();
        _active = true;
        var header = new Godot.Collections.Dictionary
        {
            ["v"] = 6,
            ["seed"] = seed,
            ["mode"] = mode.ToString(),
            ["layout"] = layout,
            ["rules"] = 10,
            ["rb"] = rebalance ? 1 : 0,
            ["mls"] = middleLineStart,
            ["rot"] = allowRotation ? 1 : 0,
            ["sq"] = separateQueues ? 1 : 0,
            ["sf"] = specialForms ? 1 : 0,
            ["as"] = assists ? 1 : 0,
            ["stl"] = startTakt,
            ["ver"] = version,
            ["start_utc"] = (long)Time.GetUnixTimeFromSystem()
        };
        _buffer.AppendLine(Json.Stringify(header));
        GD.Print($"🎬 ReplayV2: Aufnahme gestartet (Seed {seed}, {mode}, Layout {layout}, v3)");
    }

    public static void Log(string op, params int[] args)
    {
        if (!_active || _buffer == null) return;
        // Past the cap, ops are silently dropped and not mirrored to LiveTap either.
        if (_opCount >= MaxOps) return;
        // Created lazily and reused across recordings; Clear resets it per line.
        if (_lineBuilder == null) _lineBuilder = new StringBuilder(48);
        _lineBuilder.Clear();
        // Line format is elapsed ms since start, op name, then each int argument, separated by
        // ';'. For example "1520;drop;3;-1".
        _lineBuilder.Append(Time.GetTicksMsec() - _startTicksMs).Append(';').Append(op);
        foreach (var a in args) _lineBuilder.Append(';').Append(a);
        string line = _lineBuilder.ToString();
        _buffer.AppendLine(line);
        _opCount++;
        LiveTap?.Invoke(line);
    }

    /// <summary>
    /// Füllt den Aufnahme-Buffer mit bereits vorhandenen Zeilen (ohne sie erneut zu senden)
    /// und verankert die Aufnahme-Uhr beim Zeitpunkt der letzten Zeile.
    /// </summary>
    public static void RestoreFrom(IReadOnlyList<string> lines, long lastMs)
    {
        if (!_active || _buffer == null || lines == null) return;
        // Restored lines count toward _opCount, so they count for the MaxOps cap and the 20-op
        // minimum in Finish. They are not sent to LiveTap.
        foreach (var l in lines) { _buffer.AppendLine(l); _opCount++; }
        // Backdating the start makes later Log timestamps continue from lastMs. For example, with
        // lastMs 5000 the next op reads about 5000 plus real time since restore. Negative values
        // are clamped to 0 so the ulong subtraction cannot wrap.
        _startTicksMs = Time.GetTicksMsec() - (ulong)Math.Max(0L, lastMs);
        GD.Print($"🎬 ReplayV2: {lines.Count} Zeilen restauriert, Uhr bei {lastMs} ms verankert");
    }

    /// <summary>Aufnahme verwerfen (Partie abgebrochen ohne Ende → kein Replay).</summary>
    public static void Abort()
    {
        _active = false;
        _buffer = null;
        _opCount = 0;
    }

    /// <summary>Beendet und schreibt. Gibt den Dateipfad zurück, oder null wenn nichts da war.</summary>
    public static string Finish(int score, int lines, int takt, int duoWert)
    {
        if (!_active || _buffer == null) { Abort(); return null; }
        // Cleared before the length check so no further Log calls land in a buffer that is being
        // finished or dropped.
        _active = false;
        // Under 20 ops the recording is dropped and Finish returns null.
        if (_opCount < 20) { Abort(); return null; }  // zu kurz zum Üben
        _buffer.AppendLine(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["end"] = new Godot.Collections.Dictionary
            {
                ["score"] = score, ["lines"] = lines, ["takt"] = takt, ["duo"] = duoWert,
                ["dur_ms"] = (long)(Time.GetTicksMsec() - _startTicksMs), ["ops"] = _opCount
            }
        }));
        string content = _buffer.ToString();
        string hash = HashContent(content);
        // The hash covers header, ops and end summary. It is computed before this line is
        // appended, so VerifyFileHash must strip it again.
        content += "hash=" + hash + "\n";  // letzte Zeile: Integrität (wird beim Parsen übersprungen)
        DirAccess.MakeDirRecursiveAbsolute(Dir);
        // Local time to the second plus score; a second finish with the same values in the same
        // second targets the same path.
        string path = $"{Dir}/{DateTime.Now:yyyyMMdd_HHmmss}_{score}.duoreplay";
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (f == null) { Abort(); return null; }
        f.StoreString(content);
        GD.Print($"🎬 ReplayV2: gespeichert → {path} ({_opCount} Züge, Score {score})");
        _buffer = null;
        _opCount = 0;
        return path;
    }

    public static string HashContent(string content)
    {
        // SHA-256 über Inhalt + Salt (Godot-HashingContext)
        var hc = new HashingContext();
        hc.Start(HashingContext.HashType.Sha256);
        hc.Update(Encoding.UTF8.GetBytes(content + HashSalt));
        // Yields 64 lowercase hex characters.
        return Convert.ToHexString(hc.Finish()).ToLowerInvariant();
    }

    /// <summary>Prüft eine .duoreplay-Datei gegen ihren Integritäts-Hash.</summary>
    public static bool VerifyFileHash(string path)
    {
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null) return false;
        string text = f.GetAsText();
        // LastIndexOf finds the appended hash line, so body is exactly the string that Finish
        // hashed. That holds even if an earlier line contains "hash=".
        int idx = text.LastIndexOf("hash=", StringComparison.Ordinal);
        if (idx < 0) return false;
        string body = text[..idx];
        // Skips the five characters of "hash=". Trim drops the trailing newline written by Finish.
        string claimed = text[(idx + 5)..].Trim();
        return HashContent(body) == claimed;
    }
}
