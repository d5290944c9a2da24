/*
 * Builds two text buttons along the bottom edge of the main menu: a tip ticker and a line
 * comparing the player with nearby Marathon leaderboard ranks. The ticker picks one tip per UTC
 * day through a seed from ProfileDataStore, and a timer and visibility events redraw it. The rival
 * line asks a leaderboard web service for the player's rank and neighbors, and shows the nearest
 * player above, or failing that one below. Both buttons open other menu dialogs when clicked.
 */
using Godot;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

/// <summary>Home / main menu screen.</summary>
public partial class MainMenu : Control
{
    /// <summary>
    /// Creates the tip button with its row, timer and visibility hook, then shows the first tip at
    /// once.
    /// </summary>
    private void CreateTipTicker()
    {
        var tips = new[] {
            Tr("Die Vorschau gilt für OBEN UND UNTEN — wer zuerst setzt, bekommt den Stein."),
            Tr("Harmonie: erst BEIDE Abbauten vorbereiten, dann klären — 4 Steine Zeit."),
            Tr("Stapel an der Mittellinie zusammenwachsen lassen = goldene Doppel-Linie."),
            Tr("Resonanz: die Spiegelreihe drüben füllen, DANN klären — jede Zelle zahlt."),
            Tr("Der Tausch rettet Steine, die auf der falschen Seite gelandet sind."),
            Tr("Blockierte Drehung? Der Stein weicht selbst aus — erst seitlich, dann von der Linie weg."),
            Tr("Höherer Takt = mehr Punkte pro Linie. Duelle gewinnt der Mutigere."),
            Tr("Ein bewusster Mittellinien-Schub schafft Platz — Timing ist alles."),
            Tr("⚔️ Nach dem Spiel: ›Herausfordern‹ kopiert einen Duell-Code — gleiche Steine, Freund schlagen!"),
            Tr("🌬️ 4 Sekunden innehalten, dann klären: Stille gibt +20 % auf den Clear."),
            Tr("🤝 Beide Seiten binnen 1,5 s setzen = Gleichklang-Bonus. Beidhändig denken!"),
        };
        // Clicking the ticker opens the manual's tactics chapter through OpenGuideChapter.
        _tipTicker = new Button { Flat = true, TooltipText = Tr("Anklicken: alle Taktik-Tipps im Handbuch lesen") };
        _tipTicker.AddThemeFontSizeOverride("font_size", 12);
        _tipTicker.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.45f));
        _tipTicker.AddThemeColorOverride("font_hover_color", new Color(1f, 0.9f, 0.55f, 0.9f));
        _tipTicker.Pressed += () => OpenGuideChapter("tipp");
        var tipRow = new CenterContainer();
        tipRow.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        // The row is 30 px tall and sits 6 px above the bottom edge; the rival row is placed just
        // above it.
        tipRow.OffsetTop = -36; tipRow.OffsetBottom = -6;
        tipRow.MouseFilter = Control.MouseFilterEnum.Pass;
        tipRow.AddChild(_tipTicker);
        AddChild(tipRow);
        // The double modulo keeps the index within the array even when the seed is negative: with
        // a seed of -3 and 11 tips, -3 % 11 is -3, plus 11 gives 8, and 8 % 11 is 8.
        int TipIndex() { int system = CurrentSystem(); var tagesTag = NowUtc(); return (ProfileDataStore.TipSeed(system, tagesTag) % tips.Length + tips.Length) % tips.Length; }
        void ShowTip() { _tipTicker.Text = Tr("💡 Tipp: ") + tips[TipIndex()]; }
        ShowTip();
        var tipTimer = new Timer { WaitTime = 15, Autostart = true };
        // Every 15 seconds the tip is redrawn, so a new UTC day brings a new tip without reopening
        // the menu.
        tipTimer.Timeout += () =>
        {
            // A hidden menu skips the work; the visibility hook redraws when it shows again.
            if (!Visible)
                return;
            _ = TodaysDoubleBlockSystem();
            appliedSystem = CurrentSystem();
            ShowTip();
        };
        AddChild(tipTimer);
        // The redraw is deferred so that it runs after the visibility change has been handled.
        VisibilityChanged += () => { appliedSystem = CurrentSystem(); Callable.From(ShowTip).CallDeferred(); };
    }

    /// <summary>
    /// Builds the hidden rival button above the tip row, refreshes it each time the menu becomes
    /// visible, and once right away.
    /// </summary>
    private void CreateRivalLine()
    {
        _rivalLine = new Button { Flat = true, Visible = false };
        _rivalLine.AddThemeFontSizeOverride("font_size", 13);
        _rivalLine.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.4f, 0.9f));
        _rivalLine.AddThemeColorOverride("font_hover_color", new Color(1f, 0.93f, 0.65f, 1f));
        _rivalLine.TooltipText = Tr("Anklicken: Marathon starten und den Platz holen");
        _rivalLine.Pressed += () => { ShowMarathonLevelDialog(); };
        var row = new CenterContainer();
        row.SetAnchorsPreset(Control.LayoutPreset.BottomWide); // über dem Tipp
        row.OffsetTop = -64; row.OffsetBottom = -34;
        row.MouseFilter = Control.MouseFilterEnum.Pass;
        row.AddChild(_rivalLine);
        AddChild(row);
        VisibilityChanged += () => { if (Visible) RefreshRivalLine(); };
        RefreshRivalLine();
    }

    /// <summary>
    /// Fetches the player's Marathon rank and neighbors and rewrites the rival line, at most once
    /// per 90 seconds.
    /// </summary>
    private void RefreshRivalLine()
    {
        if (_rivalLine == null || !PrivacySettings.OnlineAllowed)
            return;
        ulong now = Godot.Time.GetTicksMsec();
        // A zero stamp means no fetch yet; otherwise a fetch stamped at 100000 ms blocks refreshes
        // until 190000 ms.
        if (_rivalFetchedMs != 0 && now - _rivalFetchedMs < 90_000)
            return;
        var who = CommunityGoalManager.Instance?.VoterId ?? "";
        if (who.Length < 8)
            return;
        // The stamp is set before the request, so a failed request also waits out the 90 seconds.
        _rivalFetchedMs = now;
        var http = new HttpRequest { Timeout = 8 };
        http.UseThreads = true;
        AddChild(http);
        http.RequestCompleted += (_, code, _, bytes) =>
        {
            try
            {
                // The button may have been freed or left the tree while the request was running.
                if (!GodotObject.IsInstanceValid(_rivalLine) || !_rivalLine.IsInsideTree())
                    return;
                // Any status outside 200–299 or an empty body hides the line.
                if (code < (long)HttpClient.ResponseCode.Ok || code >= (long)HttpClient.ResponseCode.MultipleChoices || bytes is not { Length: > 0 })
                {
                    _rivalLine.Visible = false;
                    return;
                }
                var doc = System.Text.Json.JsonDocument.Parse(bytes);
                int you = doc.RootElement.GetProperty("you").GetInt32();
                // A rank of zero or less is treated as not ranked, and the line stays hidden.
                if (you <= 0)
                {
                    _rivalLine.Visible = false;
                    return;
                }
                string above = "", below = "";
                int gap = 0;
                // The entry flagged as the player is skipped; each other entry counts as above or
                // below by rank, and a later entry on the same side replaces an earlier one.
                foreach (var r in doc.RootElement.GetProperty("neighbors").EnumerateArray())
                {
                    bool isYou = r.TryGetProperty("you", out var y) && y.GetBoolean();
                    if (isYou)
                        continue;
                    int rank = r.GetProperty("rank").GetInt32(), sc = r.GetProperty("score").GetInt32();
                    string nm = r.GetProperty("name").GetString() ?? "";
                    if (rank < you)
                    {
                        above = string.Format(Tr("{0} (#{1} · {2})"), nm, rank, sc.ToString("N0"));
                        // The gap is the neighbor's score minus the player's last score, at least
                        // 1: 5000 against 4200 gives 800.
                        gap = Math.Max(1, sc - CommunityGoalManager.Instance.LastScore);
                    }
                    else
                        below = string.Format(Tr("{0} (#{1} · {2})"), nm, rank, sc.ToString("N0"));
                }
                // The player above is preferred; with neither neighbor the text is empty and the
                // button hides.
                string text = above.Length > 0
                    ? string.Format(Tr("🏅 Marathon · #{0} — {1} ist{2} Punkte entfernt · holen? →"), you, above, gap.ToString("N0"))
                    : (below.Length > 0 ? string.Format(Tr("🏅 Marathon · #{0} — nach oben offen! {1} liegt dahinter · genießen? →"), you, below) : "");
                _rivalLine.Text = text;
                _rivalLine.Visible = text.Length > 0;
            }
            catch { }
            finally
            {
                // The request node is freed whether parsing succeeded or not.
                try
                {
                    http.QueueFree();
                }
                catch
                {
                }
            }
        };
        var url = $"https://duoblock.example/api/leaderboard.php?action=list&mode={GameMode.Marathon}&voter={who}";
        // If the request cannot be started, the node is freed at once.
        if (http.Request(url) != Error.Ok)
            http.QueueFree();
    }

    // Opens the manual at the named chapter; "tipp" is the tactics page, as the tip rotation opens it.
    private void OpenGuideChapter(string chapter) => ShowHowToPlayDialog(false, null, chapter == "tipp" ? HelpPageTips : 0);

    /// <summary>The tip system the ticker last drew its tip for.</summary>
    private int appliedSystem;

    // Now by the server clock; its UTC day picks the tip.
    private DateTime NowUtc() => ServerTime.UtcNow;

    /// <summary>
    /// Today's tip system: the count of UTC days since 1970-01-01 (2026-12-13 gives 20800), so it
    /// moves on once a day.
    /// </summary>
    private int TodaysDoubleBlockSystem() => (int)(NowUtc().Date - DateTime.UnixEpoch).TotalDays;

    // The tip system in force is today's.
    private int CurrentSystem() => TodaysDoubleBlockSystem();
}
