using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class MainMenu : Control
{
    private string DisplayNameOf(Godot.Collections.Dictionary d)
    {
        // Missing or empty names both get the translated placeholder.
        return (d.TryGetValue("name", out Variant v) && v.AsString() != "") ? v.AsString() : Tr("Unbenannt");
    }

    private static void AddGridLabel(GridContainer grid, string text, int minX, HorizontalAlignment align = HorizontalAlignment.Left, bool clip = false) {
        var lbl = new Label { Text = text, HorizontalAlignment = align };
        lbl.AddThemeFontSizeOverride("font_size", 12);
        lbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.89f, 0.97f));
        lbl.CustomMinimumSize = new Vector2(minX, 0);
        // Clipped text can't widen its column; overflow ends in an ellipsis.
        if (clip) { lbl.ClipText = true; lbl.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; }
        grid.AddChild(lbl);
    }

    private static long ScoreAt(Godot.Collections.Array entries, int idx) {
        // Expects idx in range and every entry to hold a "score" key.
        return entries[idx].AsGodotDictionary()["score"].AsInt64();
    }

    /// <summary>The rival line's board reply: the "entries" array of the Marathon list.</summary>
    private struct RivalBoard
    {
        public Godot.Collections.Array entries;
    }

    /// <summary>The grid that the daily top list fills row by row.</summary>
    private struct DailyTopGrid
    {
        public GridContainer grid;
    }

    // Score of the board entry at idx, as ScoreAt reads it.
    private static long RivalScoreAt(int idx, ref RivalBoard board) => ScoreAt(board.entries, idx);

    // One cell of the daily top list, as AddGridLabel builds it.
    private static void AddDailyTopCell(string text, int minX, HorizontalAlignment align, bool clip, ref DailyTopGrid cells) => AddGridLabel(cells.grid, text, minX, align, clip);

    // A whole-number field of a community replay entry, read as ReadLong does (missing key gives 0).
    private static long ReplayEntryNum(Godot.Collections.Dictionary entry, string key) => ReadLong(entry, key);

    // A number field of a lobby player, read as ReadInt does (missing key gives the fallback).
    private static int DictNum(Godot.Collections.Dictionary d, string key, int fallback) => ReadInt(d, key, fallback);

    // The lobby player's shown name, as DisplayNameOf reads it.
    private string DictName(Godot.Collections.Dictionary d) => DisplayNameOf(d);
}
