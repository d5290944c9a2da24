using Godot;
using System.Collections.Generic;
using System;

/// <summary>
/// Lesen und Auspacken geteilter Läufe (Community-Replays, Feld "ms"): der Text ist ein .duoreplay
/// (Kopfzeile als JSON, dann "ms;op;args", dann {"end":…}, zuletzt "hash=…").
/// </summary>
public static class ReplayForm
{
    private const string ReplayDir = "user://replays_v2";

    /// <summary>
    /// Füllt <paramref name="into"/> aus dem Text. byBrdIdx ist das Spielfeld-Layout des Laufs (Kopf "layout"),
    /// seed sein Seed. false, wenn die Kopfzeile kein JSON-Objekt ist.
    /// </summary>
    public static bool TryDeserialize(string text, out int byBrdIdx, out int seed, Replay into)
    {
        byBrdIdx = 0;
        seed = 0;
        if (string.IsNullOrEmpty(text) || into == null) return false;
        string[] lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;
        var header = Json.ParseString(lines[0]);
        if (header.VariantType != Variant.Type.Dictionary) return false;
        into.Header = header.AsGodotDictionary();
        into.Ops.Clear();
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.StartsWith("hash=")) continue;
            if (line.StartsWith("{"))
            {
                var end = Json.ParseString(line);
                if (end.VariantType == Variant.Type.Dictionary && end.AsGodotDictionary().ContainsKey("end"))
                    into.End = end.AsGodotDictionary()["end"].AsGodotDictionary();
                continue;
            }
            string[] parts = line.Split(';');
            if (parts.Length < 2 || !long.TryParse(parts[0], out long ms)) continue;
            var args = new int[parts.Length - 2];
            for (int a = 0; a < args.Length; a++) int.TryParse(parts[a + 2], out args[a]);
            into.Ops.Add((ms, parts[1], args));
        }
        byBrdIdx = into.Header.GetValueOrDefault("layout", 0).AsInt32();
        seed = into.Header.GetValueOrDefault("seed", 0).AsInt32();
        return true;
    }

    /// <summary>
    /// Legt den geteilten Lauf als .duoreplay in die eigene Replay-Liste, damit er von dort
    /// importiert/herausgefordert werden kann. Liefert den Pfad oder "" bei Fehler.
    /// </summary>
    public static string UnpackExportedBoard(string text, int byBrdIdx)
    {
        DirAccess.MakeDirRecursiveAbsolute(ReplayDir);
        string path = $"{ReplayDir}/{DateTime.Now:yyyyMMdd_HHmmss}_race_L{byBrdIdx}.duoreplay";
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (f == null) return "";
        f.StoreString(text);
        GD.Print($"🎬 Geteilter Lauf ausgepackt: {path}");
        return path;
    }
}
