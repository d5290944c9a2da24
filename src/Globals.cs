using Godot;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

// Gemeinsamer Raum: trägt den aktiven Code ins Menü zurück.
public static class RoomMemory
{
    const string Path = "user://room_active.cfg";
    public static void Remember(string code)
    {
        // This builds a fresh config without loading the file, so each save replaces the whole
        // file, and Forget simply stores an empty code.
        var cfg = new ConfigFile();
        cfg.SetValue("room", "code", code);
        cfg.Save(Path);
    }
    public static void Forget() { Remember(""); }
    public static string Recall()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(Path) != Error.Ok) return "";
        return (string)cfg.GetValue("room", "code", "");
    }
}

// Turnier-Code + anvisierter Partner: Überleben Szenenwechsel UND Neustart.
public static class TournamentMemory
{
    const string Path = "user://tournament_active.cfg";
    public static void Remember(string code)
    {
        var cfg = new ConfigFile();
        // The file is loaded first so the partner saved by RememberPartner survives; if the load
        // fails, the config starts empty.
        cfg.Load(Path);
        cfg.SetValue("tournament", "code", code);
        cfg.Save(Path);
    }
    public static void RememberPartner(string partnerName)
    {
        var cfg = new ConfigFile();
        cfg.Load(Path);
        cfg.SetValue("tournament", "partner", partnerName ?? "");
        cfg.Save(Path);
    }
    public static string RecallPartner()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(Path) != Error.Ok) return "";
        return (string)cfg.GetValue("tournament", "partner", "");
    }
    public static void Forget()
    {
        // There is no load here, so the file is rewritten with both keys set to empty strings.
        var cfg = new ConfigFile();
        cfg.SetValue("tournament", "code", "");
        cfg.SetValue("tournament", "partner", "");
        cfg.Save(Path);
    }
    public static string Recall()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(Path) != Error.Ok) return "";
        return (string)cfg.GetValue("tournament", "code", "");
    }
}
