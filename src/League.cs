using Godot;

/// <summary>
/// Duo-Einstufung: Ligen nach dem Duo-Durchschnitt und den gespielten
/// Gesamtlinien, mit Platzierungsphase und Abstiegs-Puffer.
/// </summary>
public static class League
{
    /// <summary>
    /// Gesamtlinien, ab denen die Einstufung abgeschlossen ist.
    /// </summary>
    public const int PlacementLines = 150;

    /// <summary>
    /// Abstiegs-Puffer: so weit darf der Duo-Durchschnitt unter die Untergrenze
    /// der gespeicherten Liga fallen, bevor abgestiegen wird.
    /// </summary>
    public const int DemotionGrace = 25;

    /// <summary>
    /// Order matters. FromAvg keeps the last tier whose Min is met, so Min must rise with position.
    /// Index must equal the array position, because ByIndex and Resolve look tiers up by it.
    /// </summary>
    private static readonly Info[] Tiers = new[]
    {
        new Info(0, "Kiesel-Liga",   "🪨", new Color(0.62f, 0.65f, 0.72f), 0,   0),
        new Info(1, "Bronze-Liga",   "🥉", new Color(0.80f, 0.55f, 0.35f), 300,    100),
        new Info(2, "Silber-Liga",   "🥈", new Color(0.78f, 0.82f, 0.90f), 550,    400),
        new Info(3, "Gold-Liga",     "🥇", new Color(1.00f, 0.84f, 0.35f), 750, 1000),
        new Info(4, "Goldene Linie", "🌟", new Color(1.00f, 0.92f, 0.55f), 900, 2000),
    };

    /// <summary>Erreichte Liga: höchste Stufe, deren Untergrenze das Duo-Gleichgewicht hält.</summary>
    public static Info FromAvg(int duoAvg)
    {
        Info reached = Tiers[0];
        foreach (var tier in Tiers)
        {
            if (duoAvg >= tier.Min)
                reached = tier;
        }
        return reached;
    }

    /// <summary>
    /// Nächste Liga über der aktuellen samt fehlendem Durchschnitt und fehlenden
    /// Gesamtlinien; null auf der höchsten Stufe.
    /// </summary>
    public static (Info Next, int AvgMissing, int LinesMissing)? NextFor(int duoAvg, int totalLines, int currentIndex)
    {
        // An index at or beyond the top clamps to the top tier and yields null. Example: index 1,
        // average 500 and 250 lines give Silber-Liga with 50 average and 150 lines missing.
        int current = Mathf.Clamp(currentIndex, 0, Tiers.Length - 1);
        if (current >= Tiers.Length - 1)
            return null;
        Info next = Tiers[current + 1];
        return (next, Mathf.Max(0, next.Min - duoAvg), Mathf.Max(0, next.GateLines - totalLines));
    }

    public static string Label(Node tr, int duoAvg)
    {
        Info i = FromAvg(duoAvg);
        return i.Icon + " " + tr.Tr(i.Name);
    }

    #region Placement & persistente Liga

    /// <summary>
    /// Effektive Liga: höchste Stufe, deren Untergrenze der Duo-Durchschnitt hält
    /// UND deren Linien-Gate erreicht ist. Der Abstieg ist pufferbehaftet (siehe
    /// <see cref="DemotionGrace"/>): knapp unter der Untergrenze bleibt die
    /// gespeicherte Liga erhalten.
    /// </summary>
    public static int Resolve(int duoAvg, int totalLines, int storedIndex)
    {
        int reached = 0;
        foreach (var t in Tiers)
        {
            // Unlike FromAvg, the line gate also counts. An average of 560 with 300 lines reaches
            // only Bronze, because Silver needs 400 lines.
            if (duoAvg >= t.Min && totalLines >= t.GateLines)
                reached = t.Index;
        }
        if (storedIndex < 0)
            return reached; // noch nie platziert: erreichte Liga
        if (reached >= storedIndex)
            return reached; // Gate gehalten oder Aufstieg
        var stored = Tiers[Mathf.Clamp(storedIndex, 0, Tiers.Length - 1)];
        // Example: a stored Gold (Min 750) is kept down to an average of 725. At 724 the result
        // drops to the reached tier.
        if (duoAvg >= stored.Min - DemotionGrace)
            return storedIndex; // Abstiegs-Puffer: gespeicherte Liga halten
        return reached;
    }

    /// <summary>Liga per Index (auf den gültigen Bereich begrenzt).</summary>
    public static Info ByIndex(int index) => Tiers[Mathf.Clamp(index, 0, Tiers.Length - 1)];

    public static string LabelByIndex(Node tr, int index)
    {
        Info i = ByIndex(index);
        return i.Icon + " " + tr.Tr(i.Name);
    }

    /// <summary>Anzeige-Index: gespeicherte Liga, sonst die Liga des aktuellen Duo-Durchschnitts.</summary>
    public static int EffectiveIndex(int duoAvg, int storedIndex)
    {
        // This ignores the line gate and the demotion buffer, which only Resolve applies.
        if (storedIndex < 0)
            return FromAvg(duoAvg).Index;
        return Mathf.Clamp(storedIndex, 0, Tiers.Length - 1);
    }

    /// <summary>
    /// Anzeigezeile fürs HUD/Profil: vor <see cref="PlacementLines"/> Gesamtlinien
    /// die Einstufungszeile, danach die effektive Liga.
    /// </summary>
    public static string Display(Node tr, int duoAvg, int totalLines, int storedIndex)
    {
        // Example: 120 lines shows 30 remaining.
        if (!IsPlaced(totalLines))
            return string.Format(tr.Tr("🏅 Einstufung: noch {0} Linien"), PlacementLines - totalLines);
        return LabelByIndex(tr, EffectiveIndex(duoAvg, storedIndex));
    }

    /// <summary>Platzierung abgeschlossen (>= <see cref="PlacementLines"/> Gesamtlinien).</summary>
    public static bool IsPlaced(int totalLines) => totalLines >= PlacementLines;

    #endregion

    public readonly record struct Info(int Index, string Name, string Icon, Color Color, int Min, int GateLines);
}
