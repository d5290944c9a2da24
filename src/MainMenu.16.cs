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
}
