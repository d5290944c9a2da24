using System.Collections.Generic;
using Godot;

/// <summary>
/// Verifizierte Gast-Sitzung am Display: Name, Voter-ID, Token und das eigene
/// DAS/ARR-Timing des Gasts, dazu weitere per QR verifizierte Gäste.
/// </summary>
public static class GuestSession
{
    private const string PersistPath = "user://guest_session.cfg";
    private const string OthersPath = "user://verified_guests.cfg";
    private static bool _restoreTried;

    public static bool Active { get; private set; }
    public static string Name { get; private set; } = "";
    public static string VoterId { get; private set; } = "";
    public static string Token { get; private set; } = "";
    public static int DasMs { get; private set; }
    public static int ArrMs { get; private set; }

    /// <summary>Voter-Name exakt wie am Leaderboard (mit #-Suffix auf Namensgleichheit).</summary>
    public static string DisplayName =>
        Name + (VoterId.Length >= 5 ? " #" + VoterId.Substring(0, 5).ToUpperInvariant() : "");

    public static void Start(string name, string voterId, string token)
    {
        Name = name;
        VoterId = voterId ?? "";
        Token = token ?? "";
        DasMs = 0;
        ArrMs = 0;
        // A null or empty name leaves the session inactive even though the token and voter id are
        // stored.
        Active = !string.IsNullOrEmpty(Name);
        GD.Print("🔑 Gast verifiziert: " + DisplayName);
    }

    public static void SetTiming(int dasMs, int arrMs)
    {
        // DAS is kept in 0..500 ms and ARR in 0..200 ms; AddVerified uses the same bounds.
        DasMs = Mathf.Clamp(dasMs, 0, 500);
        ArrMs = Mathf.Clamp(arrMs, 0, 200);
    }

    public static void Clear()
    {
        Active = false;
        Name = "";
        VoterId = "";
        Token = "";
        DasMs = 0;
        ArrMs = 0;
    }

    /// <summary>Stimmt ein (gesetzter) Slot-Name mit dem verifizierten Gast überein?</summary>
    public static bool Matches(string slotName) =>
        Active && !string.IsNullOrEmpty(slotName) && slotName.Trim() == DisplayName;

    public static void Persist()
    {
        var c = new ConfigFile();
        c.SetValue("guest", "token", Token);
        c.SetValue("guest", "name", Name);
        c.SetValue("guest", "voter", VoterId);
        c.Save(PersistPath);
    }

    public static void ForgetPersisted()
    {
        var c = new ConfigFile();
        // Only an empty token is written; name and voter are dropped too, because a fresh
        // ConfigFile replaces the file.
        c.SetValue("guest", "token", "");
        c.Save(PersistPath);
    }

    public static void TryRestore()
    {
        if (Active || _restoreTried) return;
        _restoreTried = true;
        var c = new ConfigFile();
        if (c.Load(PersistPath) != Error.Ok) return;
        string token = c.GetValue("guest", "token", "").AsString();
        // Tokens shorter than 16 characters are treated as absent, so no fetch is made and the
        // file is left as it is.
        if (token.Length < 16) return;
        var account = AccountManager.Instance;
        if (account == null)
        {
            // Resetting the flag lets a later call try again once AccountManager.Instance exists;
            // every other early return keeps the flag set, so those paths never retry.
            _restoreTried = false; // Account noch nicht fertig — nochmal probieren
            return;
        }
        account.FetchTiming(token, (ok, data) =>
        {
            // A failed or empty fetch blanks the stored token, so the next restore stops at the
            // length check instead of fetching again.
            if (!ok || data == null) { ForgetPersisted(); return; }
            // Start zeroes DAS/ARR, so SetTiming must follow it; the reverse order would lose the
            // fetched timing.
            Start(
                data.TryGetValue("name", out var n) ? n.AsString() : "",
                data.TryGetValue("voter_id", out var v) ? v.AsString() : "",
                token);
            // Timing comes in as a number and is cut to int before clamping, so 180.9 ms becomes
            // 180.
            SetTiming(
                data.TryGetValue("das_ms", out var d) ? (int)d.AsDouble() : 0,
                data.TryGetValue("arr_ms", out var a) ? (int)a.AsDouble() : 0);
            GD.Print("🔑 Gemerkte Gast-Sitzung wiederhergestellt");
        });
    }

    // ---------------- QR-verifizierte zusätzliche Gäste -------
    // Neben dem ersten Gast können weitere Gäste per Handy-QR verifiziert werden. Slot-Namen,
    // die zu einem von ihnen passen, bekommen dessen eigenes DAS/ARR-Timing.

    public readonly record struct Verified(string Name, string VoterId, int DasMs, int ArrMs);

    private static readonly List<Verified> _others = new List<Verified>();

    /// <summary>
    /// Same suffix rule as DisplayName: a voter id "ab12cd" yields "Name #AB12C"; ids shorter than
    /// 5 characters add no suffix.
    /// </summary>
    public static string DisplayNameOf(in Verified g) =>
        g.Name + (g.VoterId.Length >= 5 ? " #" + g.VoterId.Substring(0, 5).ToUpperInvariant() : "");

    /// <summary>QR-Scan (oder gespeicherter Wiedereintritt). Ein wiederholter Scan derselben
    /// VoterId überschreibt den vorigen Eintrag statt eines zweiten Eintrags — dieselbe
    /// Person soll nicht doppelt erscheinen.</summary>
    public static void AddVerified(string name, string voterId, int dasMs, int arrMs)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        voterId ??= "";
        // Comparing with VoterId even when both are empty means a second guest without a voter id
        // is dropped while the first guest is active.
        if (Active && voterId == VoterId) return; // ist schon der erste Gast — nicht doppelt
        var g = new Verified
        {
            Name = name.Trim(),
            VoterId = voterId,
            DasMs = Mathf.Clamp(dasMs, 0, 500),
            ArrMs = Mathf.Clamp(arrMs, 0, 200),
        };
        for (int i = 0; i < _others.Count; i++)
        {
            // Replacing in place keeps the guest's position, so AllDisplayNames keeps its order
            // after a rescan.
            if (_others[i].VoterId == voterId) { _others[i] = g; return; }
        }
        _others.Add(g);
        GD.Print($"🔑 QR-Gast verifiziert: {name}");
    }

    /// <summary>"Dieses Gerät merken" — ein Schalter für alle zusätzlichen Gäste zusammen.</summary>
    public static void PersistOthers(bool remember)
    {
        var c = new ConfigFile();
        if (remember)
        {
            // Keys are numbered 0 to count-1 in list order, matching the loop in RestoreOthers.
            c.SetValue("guests", "count", _others.Count);
            for (int i = 0; i < _others.Count; i++)
            {
                c.SetValue("guests", $"name_{i}", _others[i].Name);
                c.SetValue("guests", $"voter_{i}", _others[i].VoterId);
                c.SetValue("guests", $"das_{i}", _others[i].DasMs);
                c.SetValue("guests", $"arr_{i}", _others[i].ArrMs);
            }
        }
        else
        {
            // Only count = 0 is written, and Save replaces the whole file, so earlier name_/voter_
            // entries are gone.
            c.SetValue("guests", "count", 0);
        }
        c.Save(OthersPath);
    }

    private static bool _othersLoaded;

    /// <summary>Lädt die gemerkten zusätzlichen Gäste (Display-Neustart), höchstens 16.</summary>
    public static void RestoreOthers()
    {
        if (_othersLoaded) return;
        _othersLoaded = true;
        var c = new ConfigFile();
        if (c.Load(OthersPath) != Error.Ok) return;
        int n = c.GetValue("guests", "count", 0).AsInt32();
        // At most 16 entries are read even if count is larger; a missing name entry is skipped by
        // AddVerified.
        for (int i = 0; i < Mathf.Min(n, 16); i++)
        {
            AddVerified(
                c.GetValue("guests", $"name_{i}", "").AsString(),
                c.GetValue("guests", $"voter_{i}", "").AsString(),
                c.GetValue("guests", $"das_{i}", 0).AsInt32(),
                c.GetValue("guests", $"arr_{i}", 0).AsInt32());
        }
        // The message counts entries read, not entries added; skipped or merged entries are still
        // counted.
        if (n > 0) GD.Print($"🔑 {Mathf.Min(n, 16)} gemerkte QR-Gäste wiederhergestellt");
    }

    /// <summary>Alle Anzeigenamen (mit #-Suffix bei Namensgleichheit) — der erste Gast zuerst,
    /// wenn er aktiv ist.</summary>
    public static IEnumerable<string> AllDisplayNames()
    {
        if (Active) yield return DisplayName;
        foreach (var g in _others) yield return DisplayNameOf(g);
    }

    /// <summary>Stimmt <paramref name="slotName"/> mit <b>irgendeinem</b> verifizierten
    /// Gast überein (erster Gast oder QR-Gast)?</summary>
    public static bool MatchesAny(string slotName)
    {
        if (Matches(slotName)) return true;
        if (string.IsNullOrEmpty(slotName)) return false;
        string n = slotName.Trim();
        foreach (var g in _others) if (DisplayNameOf(g) == n) return true;
        return false;
    }

    /// <summary>Timing (DAS, ARR) des Gasts, der zu <paramref name="slotName"/> gehört —
    /// <c>null</c>, wenn <b>keiner</b> der verifizierten Gäste den Namen gesetzt hat.</summary>
    public static (int das, int arr)? TimingOfSlot(string slotName)
    {
        // The first guest is checked before the QR guests, so if names collide, its timing wins.
        if (Matches(slotName)) return (DasMs, ArrMs);
        if (string.IsNullOrEmpty(slotName)) return null;
        string n = slotName.Trim();
        // The first QR guest whose display name matches decides; the slot name is trimmed, the
        // stored name was trimmed when added.
        foreach (var g in _others) if (DisplayNameOf(g) == n) return (g.DasMs, g.ArrMs);
        return null;
    }
}
