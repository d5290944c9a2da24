/*
 * Supplies English text for German interface strings by writing pairs into a dictionary that the
 * caller passes in, with the exact German wording as the key. Register is the only entry point,
 * and it does nothing but indexer assignments. Those assignments add a missing key or replace an
 * existing one without throwing. Many values are composite format strings with numbered
 * placeholders, or carry bracket markup, emoji and embedded line breaks. Each translation keeps
 * those tokens so whatever formats or renders the German text can do the same with the English.
 * The class keeps no state of its own, so all results live in the caller's dictionary.
 */
using System.Collections.Generic;

/// <summary>Ergänzungen: fehlende Uebersetzungen nachgezogen.</summary>
public static class EnGaps
{
    /// <summary>
    /// Fills the given dictionary in place and returns nothing. The caller must pass a non-null
    /// dictionary, because the first assignment dereferences it. Every line uses the indexer setter
    /// rather than Add, so calling Register twice, or after other code has stored the same German
    /// key, just replaces the value; whichever write runs last wins. Under the default ordinal
    /// comparer, a lookup must match the German text character for character, including emoji,
    /// spaces, trailing newlines and invisible selectors.
    /// </summary>
    public static void Register(Dictionary<string, string> en)
    {
        // Single-word keys sit beside whole paragraphs, and the dictionary treats both alike. With
        // the default comparer, a key that differs only in case, such as a lowercase "zeit", would
        // miss this entry.
        en["Zeit"] = "Time";
        // The legend keeps all four symbols in the same order in the English value. Status texts
        // elsewhere in this method start with the same ✅, ☑ and ⏳ glyphs, so translated screens
        // still pair each marker with its meaning.
        en["✅ = unabhängig nachgeprüft · ☑ = Server-geprüft · ⏳ = offen (jedes ⚡ hilft!) · 🌊 = Ruhiger Start"] =
            "✅ = independently verified · ☑ = server-checked · ⏳ = pending (every ⚡ helps!) · 🌊 = Calm Start";
        en["🏆 Heute vorn"] = "🏆 Today's leaders";
        // {0} is a composite format placeholder, and the English keeps exactly one index, so the
        // same single argument fills both languages. With argument 5 the formatted result reads
        // "Today's goal: 5".
        en["Heutiges Tagesziel: {0}"] = "Today's goal: {0}";
        en["🌟 Heute mitspielen"] = "🌟 Play today's challenge";
        // The placeholder sits in the same spot before the ⚡MAX marker in both texts. An argument
        // of 21 would give "Tempo: 21 ⚡MAX".
        en["Takt: {0} ⚡MAX"] = "Tempo: {0} ⚡MAX";
        en["Controller {0}"] = "Controller {0}";
        // Takes five arguments. {2:N0} formats a number with group separators and no decimals,
        // following the current culture. For example, ("A", "B", 12345, 40, 7) under an English
        // culture gives "A + B", a newline, then "12,345 points · 40 lines · tempo 7".
        en["{0} + {1}\n{2:N0} Punkte · {3} Linien · Takt {4}"] = "{0} + {1}\n{2:N0} points · {3} lines · tempo {4}";
        en["⏸ Pause"] = "⏸ Paused";
        en["▶ Weiter"] = "▶ Resume";
        en["🏠 Zum Menü"] = "🏠 Back to menu";
        en["🔁 Nochmal"] = "🔁 Play again";
        en["🤝 Gemeinsamer Lauf beendet"] = "🤝 Shared run finished";
        // Four placeholders alternate name and device for the top and bottom seat. The English
        // keeps the same index order and the triple spaces around the bullet, so the two halves
        // stay visually separated just as in German.
        en["🤝 {0} spielt OBEN ({1})   •   {2} spielt UNTEN ({3})"] = "🤝 {0} plays TOP ({1})   •   {2} plays BOTTOM ({3})";
        en["Controller nötig"] = "Controller required";
        en["Ein gemeinsames Feld: Spieler 1 lenkt die fallenden Steine oben, Spieler 2 die aufsteigenden unten. Punkte und Schicksal geteilt!"] =
            "One shared field: player 1 steers the falling pieces on top, player 2 the rising ones below. Points and fate shared!";
        // Six placeholders; each index stays attached to its matching action word. {2} still
        // precedes "soft" where German had "sanft", so the argument list used for the German text
        // produces a correct English line unchanged.
        en["{0}/{1} bewegen · {2} sanft · {3} Hard Drop · {4}/{5} drehen"] = "{0}/{1} move · {2} soft · {3} hard drop · {4}/{5} rotate";
        // Three placeholders keep their order top, bottom, swap, so arguments passed in that order
        // land in the right slots in both languages.
        en["oben {0} — unten {1} — Tausch {2}"] = "top {0} — bottom {1} — swap {2}";
        // Two placeholders, {0} for the top seat and {1} for the bottom seat, keep the same
        // pairing in the English value.
        en["Weise jedem Sitz ein Gerät zu. Tastatur: {0} = Oben-Sitz, {1} = Unten-Sitz."] = "Assign a device to each seat. Keyboard: {0} = top seat, {1} = bottom seat.";
        en["Exakt dieselben Steine — sein Lauf läuft sichtbar als Geist mit. Schlag die Punktzahl!"] = "Exactly the same pieces — their run plays alongside as a ghost. Beat the score!";
        en["Prüfstatus"] = "Verification";
        en["Spieler-Karte öffnen (ansehen · prüfen · herausfordern)"] = "Open player card (watch · verify · challenge)";
        en["Version"] = "Version";
        en["mit Ruhigem Start gespielt"] = "played with Calm Start";
        en["⏱\uFE0F Spielzeit"] = "⏱\uFE0F Play time";
        // Same ⏳ marker as in the legend above, so the pending state reads alike in the legend and
        // on the card.
        en["⏳ offen — prüf ihn mit ⚡!"] = "⏳ pending — verify it with ⚡!";
        en["☑ Server-geprüft"] = "☑ server-checked";
        en["⚔\uFE0F Herausfordern"] = "⚔\uFE0F Challenge";
        en["⚔\uFE0F Nochmal schlagen"] = "⚔\uFE0F Beat it again";
        en["⚡ Prüfen"] = "⚡ Verify";
        en["✅ unabhängig nachgeprüft"] = "✅ independently verified";
        en["🏆 Punkte"] = "🏆 Points";
        en["💠 Duo-Wert des Laufs"] = "💠 Run's Duo score";
        en["📅 Gespielt am"] = "📅 Played on";
        en["📏 Linien"] = "📏 Lines";
        // The \n escapes are real line breaks. The English keeps the same three lines, so a label
        // that shows the German as three lines shows the English as three lines too.
        en["Beim ERSTEN Erfüllen eines Systems (Harmonie, Tausch, Druckgold …)\npausiert kurz eine bebilderte Erklär-Karte — genau einmal pro Entdeckung.\nProfi-Stufe (Onboarding) sieht nie welche."] =
            "The FIRST time you fulfil a system (harmony, swap, pressure gold …)\na short illustrated card pauses the game — exactly once per discovery.\nPro tier (onboarding) never sees any.";
        // The backslash-escaped quotes are literal quote characters inside the text. The English
        // replaces the quoted German option name with its English label, and the trailing count of
        // 3 games stays the same number in both versions.
        en["Das Herz des Spiels: Einseitiges Spielen verschiebt die Linie.\nAusgeschaltet bleibt sie fest verankert (Übungs-Assist) —\nsolche Läufe zählen mit 🌊-Kennzeichen für die Bestenliste.\nBei \"Neu dabei\" sind die ersten 3 Partien automatisch verankert."] =
            "The heart of the game: one-sided play shifts the line.\nTurned off it stays firmly anchored (practice assist) —\nsuch runs count for the leaderboard with a 🌊 marker.\nWith \"I'm new\", the first 3 games are anchored automatically.";
        // Two lines in both languages. The 🌊 marker is kept as is, because the same glyph appears
        // in other entries that describe Calm Start runs.
        en["Sanfter Einstieg: Die ersten beiden Takte fallen gemächlicher.\nSolche Läufe zählen für die Bestenliste — mit 🌊-Kennzeichen."] =
            "Gentle start: the first two tempo levels fall more calmly.\nSuch runs count for the leaderboard — with a 🌊 marker.";
        en["⚖\uFE0F Mittellinie wandert (aus = verankert, nur Marathon)"] = "⚖\uFE0F Middle line drifts (off = anchored, marathon only)";
        en["✨ Entdeckt-Karten (Systeme beim ersten Mal erklärt)"] = "✨ Discovery cards (systems explained on first trigger)";
        en["zählt für die Bestenliste — mit 🌊-Kennzeichen"] = "counts for the leaderboard — with a 🌊 marker";
        en["🌊 Einsteiger-Assist"] = "🌊 Beginner assist";
        en["🔒 Die goldene Linie ist in deinen ersten Partien verankert — danach wandert sie! (abschaltbar in den Einstellungen)"] =
            "🔒 The golden line is anchored during your first games — after that it drifts! (can be disabled in settings)";
        en["🗼 Nächstes Ziel"] = "🗼 Next goal";
        // Short hint labels like this are translated literally, and the multiplication sign ×
        // stays a plain character. Only braces have formatting meaning here.
        en["+40 × Takt"] = "+40 × tempo";
        // "4 s" is plain text, not a format, so the number is copied as written rather than
        // produced from an argument.
        en["4 s innehalten … dann setzen — der Clear zahlt mehr"] = "Pause 4 s … then place — the clear pays more";
        en["11 Paare × Takt!"] = "11 pairs × tempo!";
        en["Leeres Feld — jetzt spielt OBEN bewusst vor …"] = "Empty field — now TOP deliberately plays ahead …";
        // {0} is the surplus count. With 3 the English reads "3 more pieces on top — the side is
        // CROWDED".
        en["{0} Steine mehr oben — die Seite ist ÜBERFÜLLT"] = "{0} more pieces on top — the side is CROWDED";
        en["Stein in die Lücke: oben klären … dann unten — HARMONIE"] = "Piece into the gap: clear on top … then below — HARMONY";
        en["früh tauschen!"] = "swap early!";
        // "1,5 s" is literal text with a German decimal comma. No culture formatting applies to
        // literals, so the English value writes "1.5 s" by hand.
        en["Beide Seiten binnen 1,5 s — echtes Beidhand-Spiel"] = "Both sides within 1.5 s — true two-handed play";
        en["Eng eingebaut, sauber gesetzt — unter Druck entsteht Gold"] = "Boxed in, placed cleanly — pressure forges gold";
        en["GOLD!"] = "GOLD!";
        en["Gleiche Spalten, andere Seite — die Spiegelreihe zahlt mit"] = "Same columns, other side — the mirror row pays too";
        en["Takt 21 = Deckel: Wie lange hältst du das aus?"] = "Tempo 21 = the cap: how long can you hold it?";
        en["Tempo steht — Punkte steigen weiter"] = "Speed holds — points keep climbing";
        en["Stapel bis zur Linie = DRUCK"] = "Stack up to the line = PRESSURE";
        en["Dieser Lauf läuft jetzt ganz normal weiter — der PERFEKTE Moment, beide Seiten zum ersten Mal frei und gleichzeitig zu spielen. Ohne Druck: Hier zählt nichts für Bestenlisten.\n\n✨ NOCH MEHR ZU ENTDECKEN: DuoFall hat weitere Techniken mit eigenen Namen — die 🌬\uFE0F Stille, der 🤝 Gleichklang, die 🪞 Resonanz, das ⛏\uFE0F Druckgold … Sie stellen sich dir SELBST vor: Schaffst du eine zum ersten Mal, erklärt eine kurze Entdeckt-Karte, was gerade passiert ist.\n\n💠 DUO-WERT (0–1000): Deine DuoFall-Meisterschaft aus vier Disziplinen — Balance halten, Harmonien ketten, Punkte pro Stein, sauber abbauen. Er steht nach jedem Spiel im Ergebnis und als Schnitt im Hauptmenü. Später vergleicht er dich weltweit.\n\n🌍 COMMUNITY-ZIEL: JEDE Linie, die du ab jetzt klärst, zählt zum weltweiten Gemeinschaftsziel — erreicht ihr es zusammen, wird für ALLE neuer Inhalt freigeschaltet (Fortschritt links oben im Hauptmenü, abstimmen inklusive).\n\n📖 Alles Weitere — Punkte, Boni, Takt — steht in der ANLEITUNG im Hauptmenü. Viel Spaß — die Community zählt auf dich!"] =
            "This run now simply continues — the PERFECT moment to play both sides freely and simultaneously for the first time. No pressure: nothing here counts for leaderboards.\n\n✨ MORE TO DISCOVER: DuoFall has further techniques with names of their own — the 🌬\uFE0F Stillness, the 🤝 Unison, the 🪞 Resonance, ⛏\uFE0F Pressure Gold … They introduce THEMSELVES: the first time you pull one off, a short discovery card explains what just happened.\n\n💠 DUO SCORE (0–1000): Your DuoFall mastery across four disciplines — keeping balance, chaining harmonies, points per piece, clean clearing. It appears after every game in the results and as an average in the main menu. Later it compares you worldwide.\n\n🌍 COMMUNITY GOAL: EVERY line you clear from now on counts towards the worldwide community goal — reach it together and new content unlocks for EVERYONE (progress top-left in the main menu, voting included).\n\n📖 Everything else — points, bonuses, tempo — is in the MANUAL in the main menu. Have fun — the community is counting on you!";
        en["📖 Nochmal lesen"] = "📖 Read again";

        // Tutorial-Ueberlauf
        en["🎓 Tutorial-Lauf"] = "🎓 Tutorial run";
        // The leading lowercase word follows the German, which starts lowercase too.
        en["zählt — außer für Bestenliste & Duo-Wert"] = "counts — except for leaderboard & Duo score";
        // A single {0} inside parentheses is the only argument. The paragraph breaks (\n\n) are
        // repeated exactly, so the English keeps the five-block layout of the German.
        en["Ab jetzt gehören dir BEIDE Seiten ({0}).\n\nDie goldene Mittellinie ist der Boden BEIDER Felder: Oben fallen die Steine zu ihr HINUNTER, unten steigen sie zu ihr HINAUF.\n\n🔮 Wichtig: Die Stein-VORSCHAU gilt für beide Felder zusammen — es gibt EINEN Vorrat, und der nächste Stein geht an die Seite, die zuerst setzt. Wer vorausplant, reserviert sich den passenden Stein!\n\nSetzt du auf einer Seite 3 Steine mehr als auf der anderen, wandert die Linie zur fleißigen Seite — dort wird deine Baufläche KLEINER, drüben größer (die Demo unten zeigt es). Ihre Farbe warnt dich: eisblau = oben drückt, orange = unten drückt.\n\nDeine Aufgabe: Spiele eine Seite bewusst vor und SIEH ZU, wie die Linie wandert."] =
            "From now on BOTH sides are yours ({0}).\n\nThe golden middle line is the floor of BOTH fields: on top, pieces fall DOWN to it; below, they rise UP to it.\n\n🔮 Important: the piece PREVIEW is shared by both fields — there is ONE supply, and the next piece goes to whichever side places first. Plan ahead and reserve the right piece!\n\nPlace 3 more pieces on one side than the other and the line drifts towards the busy side — your building space shrinks there and grows across (the demo below shows it). Its colour warns you: ice blue = top presses, orange = bottom presses.\n\nYour task: deliberately play one side ahead and WATCH the line drift.";

        // Tutorial
        en["{0} von 3 Steinen mehr oben …"] = "{0} of 3 extra pieces on top …";
        // The arrow glyph and capitalised words are copied in position, so the English keeps the
        // emphasis the German places on "MIT".
        en["⬆ 3 mehr! Die Linie wandert — MIT allen Steinen"] = "⬆ 3 more! The line drifts — WITH all pieces";
        en["zählt beim Abbau ×2"] = "counts ×2 when cleared";
        // Same key pattern as other tempo labels. With argument 12 the result is "Tempo 12".
        en["Takt {0}"] = "Tempo {0}";

        // Tutorial — Entdeckt-Karten (vollständig ergänzt)
        en["✨ Entdeckt!"] = "✨ Discovered!";
        en["Weiter!"] = "Continue!";
        // Two placeholders for current index and total. The arguments (2, 7) give "Discovery 2 of
        // 7".
        en["Entdeckung {0} von {1}"] = "Discovery {0} of {1}";
        en["⚖\uFE0F Die wandernde Linie"] = "⚖\uFE0F The drifting line";
        en["Du hast mehrere Steine mehr auf EINER Seite gesetzt — darum ist die goldene Linie gewandert und hat der vollen Seite Platz genommen. Sie ist das Herz des Spiels: Spiele beide Seiten im Wechsel, dann bleibt sie ruhig. Mehrfach-Abbau gleicht deine Balance wieder aus."] =
            "You placed several more pieces on ONE side — that's why the golden line drifted and took space from the crowded side. It is the heart of the game: play both sides in turns and it stays calm. Multi-line clears rebalance you.";
        en["✨ Harmonie"] = "✨ Harmony";
        // The figures 4 and the combo examples ×2, ×3 are literal text. They are copied unchanged
        // so the English describes the same rule values as the German.
        en["Oben geklärt, dann unten (oder umgekehrt) — das ist eine Harmonie! Sie gibt Bonuspunkte, holt die Linie Richtung Mitte zurück, und jede weitere in Folge erhöht die Combo (×2, ×3 …). Aber bleib dran: Der Gegenzug muss innerhalb der nächsten 4 Steine kommen."] =
            "Cleared on top, then below (or vice versa) — that's a harmony! It grants bonus points, pulls the line back towards the middle, and each one in a row raises the combo (×2, ×3 …). Stay on it: the counter-clear must come within the next 4 pieces.";
        en["🔄 Der Seiten-Tausch"] = "🔄 The side swap";
        // The charge rules (+1 per line, +1 extra on harmony, max 3, once per piece) are copied
        // number for number. The same figures also appear in the controls page text further down.
        en["Beide aktiven Steine haben die Seite gewechselt! Perfekt, wenn ein Stein oben nutzlos, unten aber ideal wäre. Der Tausch kostet eine Ladung: +1 pro geklärter Linie (+1 extra bei Harmonie, maximal 3 auf Vorrat) — höchstens einmal pro Stein."] =
            "Both active pieces switched sides! Perfect when a piece is useless on top but ideal below. The swap costs a charge: +1 per cleared line (+1 extra on harmony, max 3 in stock) — at most once per piece.";
        en["🌬\uFE0F Die Stille"] = "🌬\uFE0F The stillness";
        en["Vor deinem letzten Clear hast du 4 Sekunden lang keinen Stein gesetzt — und dafür gerade +20 % Bonus kassiert! Bedacht schlägt Hektik: Wer vor dem entscheidenden Stein kurz innehält, klärt wertvoller. Der 🌬\uFE0F-Chip an der Mittellinie zeigt dir, wann die Stille bereit ist."] =
            "Before your last clear you placed no piece for 4 seconds — and just earned a +20 % bonus for it! Calm beats haste: pausing briefly before the decisive piece makes your clear worth more. The 🌬\uFE0F chip on the middle line shows when stillness is ready.";
        en["🤝 Der Gleichklang"] = "🤝 The unison";
        // "+40 × Takt" here matches the standalone hint label earlier in this method. Both English
        // values use "tempo" so the card and the hint read alike.
        en["Beide Seiten haben innerhalb von 1,5 Sekunden je einen Stein gesetzt — dafür gab es soeben einen Sofort-Bonus (+40 × Takt). Echtes Beidhand-Spiel zahlt sich aus: Je höher dein Takt, desto wertvoller wird jeder Gleichklang."] =
            "Both sides placed a piece within 1.5 seconds — that just earned an instant bonus (+40 × tempo). True two-handed play pays off: the higher your tempo, the more each unison is worth.";
        en["🪞 Die Resonanz"] = "🪞 The resonance";
        // The rule text keeps "× tempo" in parentheses, matching the German "× Takt!" placement.
        en["Deine geklärte Linie hatte gefüllte Zellen in ihrer SPIEGELREIHE — gleiche Spalten, gleicher Abstand zur Mittellinie, andere Seite. Jedes Spiegel-Paar gibt Bonuspunkte (× Takt!). Meister bauen spiegelbildlich: erst die Spiegelreihe füllen, dann drüben klären."] =
            "Your cleared line had filled cells in its MIRROR ROW — same columns, same distance from the middle line, other side. Every mirror pair grants bonus points (× tempo!). Masters build mirrored: fill the mirror row first, then clear across.";
        en["⛏\uFE0F Druckgold"] = "⛏\uFE0F Pressure gold";
        // The cap of 4 golds per pressure phase and the DOUBLE emphasis are carried over
        // literally. They are not format arguments.
        en["Deine Seite stand unter Druck (wenig Baufläche) — und du hast trotzdem sauber gesetzt, ohne neue Lücke: Der Stein ist vergoldet! Gold bleibt liegen und wandert mit der Linie; eine Linie mit Gold zählt beim Abräumen DOPPELT. Unter Druck entsteht Gold — maximal 4 pro Druck-Phase."] =
            "Your side was under pressure (little building space) — and you still placed cleanly, no new gap: the piece turned to gold! Gold stays put and drifts with the line; a line containing gold counts DOUBLE when cleared. Pressure forges gold — at most 4 per pressure phase.";
        en["⚡ MAX SPEED"] = "⚡ MAX SPEED";
        // "Takt 21" is literal, not a placeholder. The English repeats 21 by hand, matching the
        // other MAX SPEED hint in this method.
        en["Takt 21 — schneller wird es nicht mehr! Ab hier steht das Tempo, aber die Punkte steigen mit jedem weiteren Takt ungebremst. Jetzt zählt nur noch eins: Wie lange hältst du das aus? Deine längste MAX-Zeit steht in der Statistik — und im Duo-Turm wartet die Tempo-Legende."] =
            "Tempo 21 — it gets no faster! From here the speed holds, but points keep climbing with every further tempo level. Only one thing matters now: how long can you hold it? Your longest MAX time is in the statistics — and the Tempo Legend awaits in the Duo Tower.";
        en["🌀 Das Drehmoment"] = "🌀 The torque";
        // Long explanation without placeholders. Capitalised words such as DOUBLE keep the same
        // emphasis positions as the German.
        en["Du hast einen Stein in seine Nische GEDREHT — er passte nicht von oben hinein, nur die Drehung im letzten Moment brachte ihn unter den Überhang. Genau das ist ein Drehmoment: Der komplette Clear zählt DOPPELT. Wichtig ist nur die letzte Aktion — drehst du ihn hinein und lässt ihn einrasten, gehört der Bonus dir. Mehrfaches Nachdrehen ist erlaubt."] =
            "You TWISTED a piece into its niche — it wouldn't fit from above, only the last-moment rotation slid it under the overhang. That's a torque: the whole clear counts DOUBLE. Only the final action matters — twist it in, let it lock, and the bonus is yours. Twisting multiple times is allowed.";
        en["🌀 DREHMOMENT ×2!"] = "🌀 TORQUE ×2!";
        en["Passt nicht von oben? REINDREHEN — der Clear zählt ×2"] = "Won't fit from above? TWIST IT IN — the clear counts ×2";
        en["🌀 Drehmoment-Clears"] = "🌀 Torque clears";

        // Config
        en["Die Tastatur kann nur einen Oben-Sitz ({0}) und einen Unten-Sitz ({1}) bedienen."] = "The keyboard can only serve one top seat ({0}) and one bottom seat ({1}).";
        // Two placeholders for keyboard keys. This key's first sentence, with a trailing \n, is
        // also a separate entry further down. Keys match only as whole strings, so the two are
        // independent entries.
        en["Beide Boards laufen gleichzeitig mit denselben Steinen.\nGeräteverteilung: Controller zuerst an Team 2, dann Team 1 —\nfreie Sitze übernimmt die Tastatur ({0} oben, {1} unten).\nGeht mit 2, 3 oder 4 Controllern; ohne 2 Controller läuft das Match nacheinander."] =
            "Both boards run at the same time with the same pieces.\nDevice assignment: controllers go to Team 2 first, then Team 1 —\nthe keyboard covers any free seats ({0} top, {1} bottom).\nWorks with 2, 3 or 4 controllers; without 2 controllers the match is played back to back.";
        // Thirteen placeholders, {0} to {12}, sit inside bracket tags such as [center],
        // [font_size=20], [b] and [i], which are copied verbatim. Composite formatting treats
        // square brackets as literal and only braces as special. When formatted with
        // string.Format, an index above the number of supplied arguments throws FormatException,
        // while an omitted index just drops that argument.
        en["[center][font_size=20]⌨\uFE0F Steuerung[/font_size][/center]\n\n[b]Oberer Bereich:[/b]\n• {0}/{1}: Bewegen   • {2}: Soft Drop   • {3}: Hard Drop   • {4}/{5}: Drehen\n\n[b]Unterer Bereich:[/b]\n• {6}/{7}: Bewegen   • {8}: Soft Drop   • {9}: Hard Drop   • {10}/{11}: Drehen\n\n[b]Spezial:[/b]\n• {12}: Steine tauschen — Top- und Bottom-Stein wechseln die Seite! Kostet eine [b]Tausch-Ladung[/b]: +1 pro geklärter Linie (+1 extra bei Harmonie, max 3 auf Vorrat), höchstens 1 Tausch pro Stein. Status im HUD unter Balance.\n• ESC oder Gamepad-Start: Pause\n\nGamepad wird unterstützt; Tasten sind in den Settings anpassbar — diese Seite zeigt immer deine aktuelle Belegung.\n[i]Wird ein Controller getrennt (Batterie leer), pausiert das Spiel automatisch.[/i]"] =
            "[center][font_size=20]⌨\uFE0F Controls[/font_size][/center]\n\n[b]Top area:[/b]\n• {0}/{1}: Move   • {2}: Soft drop   • {3}: Hard drop   • {4}/{5}: Rotate\n\n[b]Bottom area:[/b]\n• {6}/{7}: Move   • {8}: Soft drop   • {9}: Hard drop   • {10}/{11}: Rotate\n\n[b]Special:[/b]\n• {12}: Swap pieces — the top and bottom piece switch sides! Costs one [b]swap charge[/b]: +1 per cleared line (+1 extra on harmony, max 3 in stock), at most 1 swap per piece. Status in the HUD below balance.\n• ESC or gamepad Start: pause\n\nGamepad is supported; keys are remappable in the settings — this page always shows your current bindings.\n[i]If a controller disconnects (battery dead), the game pauses automatically.[/i]";
        // This value ends with \n and the next one does not. If the two are joined in this order,
        // player 2's line starts on a new row without an extra blank line at the end.
        en["[b]Spieler 1 — OBEN:[/b] {0}\n"] = "[b]Player 1 — TOP:[/b] {0}\n";
        en["[b]Spieler 2 — UNTEN:[/b] {0}"] = "[b]Player 2 — BOTTOM:[/b] {0}";
        // Two placeholders, number and device. The arguments (3, "Controller 1") give "[b]Player
        // 3:[/b] Controller 1" before markup is rendered.
        en["[b]Spieler {0}:[/b] {1}"] = "[b]Player {0}:[/b] {1}";
        en["🎮 Controller {0}"] = "🎮 Controller {0}";

        // ControlSettings (komplett)
        en["⚙\uFE0F Steuerungseinstellungen"] = "⚙\uFE0F Control settings";
        // Most entries in this block are plain labels without arguments. The trailing colon is
        // part of both the key and the value.
        en["Spieler-Konfiguration:"] = "Player configuration:";
        en["Einzelspieler"] = "Single player";
        en["Spieler 1 (Multiplayer)"] = "Player 1 (multiplayer)";
        en["Spieler 2 (Multiplayer)"] = "Player 2 (multiplayer)";
        en["Controller:"] = "Controller:";
        en["Layout:"] = "Layout:";
        en["Standard"] = "Standard";
        en["Alternative"] = "Alternative";
        en["Erweiterte Einstellungen"] = "Advanced settings";
        en["DAS Verzögerung (Delayed Auto Shift):"] = "DAS delay (Delayed Auto Shift):";
        en["ARR Rate (Auto Repeat Rate):"] = "ARR rate (Auto Repeat Rate):";
        en["Controller Dead Zone:"] = "Controller dead zone:";
        en["Controller Vibration"] = "Controller vibration";
        en["Vibrationsstärke:"] = "Vibration strength:";
        en["Vibration testen"] = "Test vibration";
        en["Touch-Steuerung"] = "Touch controls";
        en["Touch-Steuerung aktiviert"] = "Touch controls enabled";
        en["Touch-Sensitivität:"] = "Touch sensitivity:";
        en["Gesten-Schwellenwert:"] = "Gesture threshold:";
        en["Haptisches Feedback"] = "Haptic feedback";
        en["Zurücksetzen"] = "Reset";
        en["Speichern"] = "Save";
        en["Standard (alles aktiv)"] = "Standard (everything active)";
        en["Digital — D-Pad + Tasten (Sticks aus)"] = "Digital — D-pad + buttons (sticks off)";
        en["Nur Sticks (Richtungs-Knöpfe aus)"] = "Sticks only (directional buttons off)";
        en["oben drehen"] = "rotate top";
        en["unten drehen"] = "rotate bottom";
        en["Start = Pause"] = "Start = pause";
        en["OBERES Feld: bewegen + fallen"] = "TOP field: move + drop";
        en["UNTERES Feld: wie ein zweites D-Pad"] = "BOTTOM field: like a second D-pad";
        // Two placeholders for button names. The L3/R3 text and the 🔄 glyph are literals kept
        // unchanged.
        en["↑ bzw. {0} = Hard-Drop · ↓ bzw. {1} = schneller · L3/R3 = 🔄 Tausch"] = "↑ or {0} = hard drop · ↓ or {1} = faster · L3/R3 = 🔄 swap";
        // The plain hyphen-minus, rather than the dash used in most other entries, is part of the
        // key. A lookup with an em dash would not find it.
        en["⚠\uFE0F Deine Belegung weicht vom Standard ab - es gilt deine Liste unten."] = "⚠\uFE0F Your bindings differ from the default - your list below is what counts.";

        // Lobby
        en["🏛\uFE0F Online-Lobby"] = "🏛\uFE0F Online lobby";
        en["🏛\uFE0F Wer ist gerade da?"] = "🏛\uFE0F Who's around?";
        // {0} is the online count. With 4 the result is "Who's around? (4 online)".
        en["🏛\uFE0F Wer ist gerade da? ({0} online)"] = "🏛\uFE0F Who's around? ({0} online)";
        // "~12" is literal text. The line break after "seed," is kept, so the English wraps at the
        // same point.
        en["Herausfordern startet ein Live-Match: gleiche Steine, gleicher Seed,\nLive-Blick aufs Gegnerfeld. Die Einladung kommt binnen ~12 Sekunden an."] =
            "Challenging starts a live match: same pieces, same seed,\nlive view of each other's field. The invite arrives within ~12 seconds.";
        en["Gerade ist niemand online."] = "Nobody is online right now.";
        en["Gerade online: {0}"] = "Online right now: {0}";
        // Uses plain hyphens like the other lobby texts nearby. The \n splits both versions into
        // two lines.
        en["Schau später wieder rein - oder erstelle ein Live-Match\nund schick den Code direkt an einen Freund."] =
            "Check back later - or create a live match\nand send the code straight to a friend.";
        en["Unbenannt"] = "Unnamed";
        // This key and value already appear earlier in this method. The indexer simply overwrites
        // the entry with identical text, so the dictionary count does not grow and no exception is
        // raised.
        en["⚔\uFE0F Herausfordern"] = "⚔\uFE0F Challenge";
        en["Erstelle Match..."] = "Creating match...";
        en["Gerade im Spiel"] = "In a game right now";
        en["⚔\uFE0F Herausforderung!"] = "⚔\uFE0F Challenge!";
        en["Annehmen"] = "Accept";
        en["Ablehnen"] = "Decline";
        // {0} is the challenger's name. The line break before "Same pieces" matches the German.
        en["{0} fordert dich zu einem Live-Match heraus!\nGleiche Steine, gleicher Seed - wer mehr Punkte holt, gewinnt."] =
            "{0} challenges you to a live match!\nSame pieces, same seed - most points wins.";
        en["Ein Spieler"] = "A player";
        // A plain message without arguments. The hyphen is again the ASCII hyphen, as in the
        // nearby lobby strings.
        en["Das Match ist nicht mehr da - vielleicht wurde es zurückgezogen."] = "The match is gone - it may have been withdrawn.";

        // Leaderboard
        en["Sortieren:"] = "Sort by:";
        en["Duo-Wert"] = "Duo score";
        en["Spiele"] = "Games";
        en["Abschlussquote"] = "Finish rate";
        // "≥" is a literal character in both the key and the value.
        en["nur ≥ 5 Matches"] = "only ≥ 5 matches";
        en["noch keine Live-Matches"] = "no live matches yet";
        // German S and N become W and L. The arguments (3, 2, 5) give "3W 2L · only 5 matches".
        en["{0}S {1}N · erst {2} Matches"] = "{0}W {1}L · only {2} matches";
        // The German "{2} %" with a space becomes "{2}%" without one. The arguments (3, 2, 80)
        // give "3W 2L · 80% finished".
        en["{0}S {1}N · {2} % beendet"] = "{0}W {1}L · {2}% finished";
        // The leading space and middle dot belong to the key, so this is a fragment for appending.
        // A lookup without the leading space misses it.
        en[" · Duo Ø {0}"] = " · Duo avg {0}";

        // Liga-Strings: Fortschritts-Anzeige in der Lobby
        en["Kiesel-Liga"] = "Pebble League";
        // League names are separate keys. A placeholder such as {1} in the fragments below can
        // receive one of these already-translated names.
        en["Bronze-Liga"] = "Bronze League";
        en["Silber-Liga"] = "Silver League";
        en["Gold-Liga"] = "Gold League";
        en["Goldene Linie"] = "Golden Line";
        // Two placeholders, amount then target name. The arguments (50, "Gold League") give " · 50
        // to go until Gold League".
        en[" · noch {0} bis {1}"] = " · {0} to go until {1}";
        en[" · die Spitze!"] = " · the very top!";
        en["🏅 AUFSTIEG: {0}!"] = "🏅 PROMOTED: {0}!";
        // Two placement entries differ only in the unit word after {0}, so each needs its own key.
        en["🏅 Einstufung: noch {0} Läufe"] = "🏅 Placement: {0} runs to go";
        en["🏅 Einstufung: noch {0} Linien"] = "🏅 Placement: {0} lines to go";
        // Three placeholders, order kept. The arguments (20, 5, "Silver League") give " · 20 Duo +
        // 5 lines to go until Silver League".
        en[" · noch {0} Duo + {1} Linien bis {2}"] = " · {0} Duo + {1} lines to go until {2}";
        en[" · noch {0} Duo bis {1}"] = " · {0} Duo to go until {1}";
        en[" · noch {0} Linien bis {1}"] = " · {0} lines to go until {1}";
        // {0} comes first in both languages. With "Gold League" the fragment reads " · Gold League
        // within reach!".
        en[" · {0} zum Greifen nah!"] = " · {0} within reach!";

        // Werte-Anzeigen der Einstellungen
        en["150ms"] = "150ms";
        // The value equals the key. The entry is still stored, so a lookup here finds the same
        // text rather than missing.
        en["30ms"] = "30ms";
        en["30px"] = "30px";
        en["1.0x"] = "1.0x";

        // Multiplayer & Match
        en["Beide klicken Revanche — dann startet ein neues Match mit frischen Steinen"] =
            "Both click rematch — then a new match starts with fresh pieces";
        en["Linien {0} · Takt {1}"] = "Lines {0} · beat {1}";
        // {0:N0} uses group separators and no decimals. 12345 becomes "Score 12,345" under an
        // English culture.
        en["Punkte {0:N0}"] = "Score {0:N0}";
        // D2 zero-pads an integer to at least two digits, so (5, 7) gives "Time 05:07". The D
        // specifier accepts only integral types; a floating-point argument throws FormatException.
        en["Zeit {0:D2}:{1:D2}"] = "Time {0:D2}:{1:D2}";
        // Only the minutes are padded. The arguments (3, 5) give "⏳ Daily: 3h 05m", and 12 hours
        // stays "12h".
        en["⏳ Daily: {0}h {1:D2}m"] = "⏳ Daily: {0}h {1:D2}m";
        en["⏳ Gegner scheint weg zu sein…"] = "⏳ Your opponent seems to be gone…";
        en["⏳ Gegner will auch — starte…"] = "⏳ Opponent is in — starting…";
        en["⏳ Warte auf Gegner…"] = "⏳ Waiting for opponent…";
        // Both values use N0 formatting. The arguments (12000, 345) give "Opponent finished at
        // 12,000", a newline, then "345 points to WIN!".
        en["🎯 Gegner fertig mit {0:N0}\nNoch {1:N0} Punkte bis zum SIEG!"] = "🎯 Opponent finished at {0:N0}\n{1:N0} points to WIN!";
        en["🏆 Endstand überboten — Sieg kommt!"] = "🏆 Final score beaten — victory incoming!";
        en["💠 Duo {0}"] = "💠 Duo {0}";
        en["🔁 R halten für Neustart…"] = "🔁 Hold R to restart…";
        // The trailing \n is part of the key and the value. It differs from the longer key that
        // starts with the same sentence, so each is looked up separately.
        en["Beide Boards laufen gleichzeitig mit denselben Steinen.\n"] = "Both boards run at the same time with the same pieces.\n";
        // Also ends in \n, so if appended after the previous line each sentence starts on its own
        // row.
        en["Je zwei aufeinanderfolgende Spieler bilden ein Team.\n"] = "Every two consecutive players form a team.\n";
        en["Live-Duell: beide Teams gleichzeitig (mind. 2 Controller)"] = "Live duel: both teams at once (needs 2+ controllers)";
        en["Schnell hinzufügen:"] = "Quick add:";
        // The trailing space is kept in both texts, so text appended after it stays separated by
        // one space.
        en["Spieler "] = "Player ";
        en["Turnier & Regeln"] = "Tournament & rules";
        en["Weiter →"] = "Next →";
        en["Wer spielt?"] = "Who's playing?";
        // [b] tags stay untranslated. The trailing \n is kept so the next line starts below.
        en["[b]Format:[/b] {0}\n"] = "[b]Format:[/b] {0}\n";
        en["Übersicht & Start"] = "Overview & start";
        en["← Schritt zurück"] = "← Step back";

        // Sonstige Reste
        en["Credits"] = "Credits";
        // This heading is the exact opening of the long controls page key above, but as its own
        // whole-string key it is a separate entry. All the headings in this group end with \n\n,
        // keeping one blank line before the body.
        en["[center][font_size=20]⌨\uFE0F Steuerung[/font_size][/center]\n\n"] = "[center][font_size=20]⌨\uFE0F Controls[/font_size][/center]\n\n";
        en["[center][font_size=20]⚖\uFE0F Die Mittellinie[/font_size][/center]\n\n"] = "[center][font_size=20]⚖\uFE0F The centerline[/font_size][/center]\n\n";
        en["[center][font_size=20]✨ Harmonie & Resonanz[/font_size][/center]\n\n"] = "[center][font_size=20]✨ Harmony & resonance[/font_size][/center]\n\n";
        en["[center][font_size=20]🎮 Das duale Spielfeld[/font_size][/center]\n\n"] = "[center][font_size=20]🎮 The dual playfield[/font_size][/center]\n\n";
        en["[center][font_size=20]🏁 Spielmodi[/font_size][/center]\n\n"] = "[center][font_size=20]🏁 Game modes[/font_size][/center]\n\n";
        en["[center][font_size=20]💡 Taktik-Tipps[/font_size][/center]\n\n"] = "[center][font_size=20]💡 Tactics tips[/font_size][/center]\n\n";
        en["[center][font_size=20]💰 Was ist was wert?[/font_size][/center]\n\n"] = "[center][font_size=20]💰 What's worth what?[/font_size][/center]\n\n";
        en["[center][font_size=20]📊 Die Zahlen verstehen[/font_size][/center]\n\n"] = "[center][font_size=20]📊 Understanding the numbers[/font_size][/center]\n\n";
        // The bracket markup, including the color tag and its hex value, is copied character for
        // character. Only the text between tags would ever be translated, and here it is the
        // unchanged game name.
        en["[center][font_size=26][color=#ffd27a]DuoFall[/color][/font_size]\n"] = "[center][font_size=26][color=#ffd27a]DuoFall[/color][/font_size]\n";
        // These mode and format names map to themselves, so lookups succeed and return the same
        // text.
        en["Best of 1"] = "Best of 1";
        en["Best of 3"] = "Best of 3";
        en["Best of 5"] = "Best of 5";
        en["Best of 7"] = "Best of 7";
        en["Direct Fight"] = "Direct Fight";
        en["Marathon"] = "Marathon";
        en["Sprint"] = "Sprint";
        en["Time Attack"] = "Time Attack";
        en["Hot-Seat"] = "Hot-Seat";
        en["Split-Screen"] = "Split-Screen";
        en["Tournament"] = "Tournament";
        en["Gleiche Steine wie damals — der Lauf des Gegners\nspielt als Geisterfeld mit, sein Endstand ist dein Ziel."] = "Same pieces as back then — your opponent's run\nplays along as a ghost field, their final score is your target.";
        en["Historie gerade nicht erreichbar."] = "History is unavailable right now.";
        en["Lade…"] = "Loading…";
        en["Meine Online-Matches"] = "My online matches";
        en["Noch keine Online-Matches — Zeit für das erste! ⚡"] = "No online matches yet — time for your first! ⚡";
        en["gegen"] = "vs";
        en["👻 Nochmal"] = "👻 Again";
        en["Dein alter Lauf"] = "Your previous run";
        // Both values use N0. The arguments (1200, 1500) give "1,200 / 1,500 lines".
        en["{0:N0} / {1:N0} Linien"] = "{0:N0} / {1:N0} lines";
        en["Name"] = "Name";
        en["Live-Duell — Sitze zuweisen"] = "Live duel — assign seats";
        en["Match {0}"] = "Match {0}";
        en["Pause"] = "Pause";
        en["Resume"] = "Resume";
        // {1:N0} appears twice, and composite formatting allows reusing an index, so three
        // arguments fill four slots. ("Team A", 12345, "Team B") gives "Team A: 12,345 points!", a
        // blank line, "Your turn now: Team B", then "You get the same pieces — beat 12,345
        // points!".
        en["{0}: {1:N0} Punkte!\n\nJetzt seid ihr dran: {2}\nIhr bekommt dieselben Steine — schlagt {1:N0} Punkte!"] = "{0}: {1:N0} points!\n\nYour turn now: {2}\nYou get the same pieces — beat {1:N0} points!";
        en["🏆 Champion"] = "🏆 Champion";
        en["Balance"] = "Balance";
        en["Debug Info"] = "Debug info";
        en["GAME OVER"] = "GAME OVER";
        en["Theme: Current"] = "Theme: Current";
        en["Weather: Clear"] = "Weather: Clear";
        en["[b]Player 1:[/b] WASD + Q/E, IJKL + U/O, Space/T\n"] = "[b]Player 1:[/b] WASD + Q/E, IJKL + U/O, Space/T\n";
        en["[b]Players 1-4:[/b] Controller empfohlen\n"] = "[b]Players 1-4:[/b] controllers recommended\n";
        // {0} is the player count. With 4 the result is "[b]4 player mode:[/b]" followed by a
        // newline.
        en["[b]{0} Spieler Modus:[/b]\n"] = "[b]{0} player mode:[/b]\n";
        en["Druck von {0}!"] = "Pressure from {0}!";
        // Three placeholders, order kept. ("Ann", "Top", 2) would give "Ann turns up the pressure
        // (Top +2)!".
        en["{0} erhöht den Druck ({1} +{2})!"] = "{0} turns up the pressure ({1} +{2})!";
        en["Dein Gruppen-Raum ist inzwischen fertig — hier ist das Ergebnis:"] = "Your group room has finished — here's the result:";
        en["Dein Gruppen-Raum läuft noch. Dein letzter Stand bleibt gewertet — das Brett lässt sich bei Räumen (noch) nicht wiederherstellen. Hier kannst du das Ergebnis live verfolgen:"] = "Your group room is still running. Your last state stays counted — room boards can't be restored (yet). You can follow the result live here:";
        en["Gruppen-Raum lief noch"] = "Group room was still running";
        en["Dein Gruppen-Raum läuft noch! Dein Brett kann WIEDERHERGESTELLT werden: Deine Züge liegen auf dem Server und werden nachgespielt — du steigst genau dort ein, wo du warst."] = "Your group room is still running! Your board CAN BE RESTORED: your moves are on the server and will be replayed — you rejoin exactly where you were.";
        en["🔁 Wieder einsteigen (Brett wiederherstellen)"] = "🔁 Rejoin (restore board)";
        en["Im Team spielt ihr ZUSAMMEN ein Feld: Partner oben, du unten — wie im Koop. Der Team-Score zählt fürs Bracket."] = "As a team you play ONE field together: partner on top, you below — like co-op. The team score counts for the bracket.";
        en["Name des Team-Partners (spielt an diesem Gerät mit)"] = "Team partner's name (plays on this device)";
        en["👥 Als Team antreten? (optional)"] = "👥 Enter as a team? (optional)";
        en["Spieler 1"] = "Player 1";
        en["Verwerfen"] = "Discard";
        // Language names map to themselves, so each language keeps its own name in the English
        // interface.
        en["Deutsch"] = "Deutsch";
        en["English"] = "English";
        // The English value reverses the two words so the active language comes first. The key
        // stays the German-first form.
        en["Sprache / Language:"] = "Language / Sprache:";
        en["⚙\uFE0F Einstellungen"] = "⚙\uFE0F Settings";
        en["🍃 Ruhig & meditativ"] = "🍃 Calm & meditative";
        en["🎵 Musik-Stil:"] = "🎵 Music style:";
        en["🔇 Ohne Musik"] = "🔇 No music";
        en["Los!"] = "Go!";
        en["🌍 Community"] = "🌍 Community";
        en["👤 Profil & Konto"] = "👤 Profile & account";
        en["DUOFALL"] = "DUOFALL";
        en["EIN KOPF · ZWEI FELDER · VIELE STEINE"] = "ONE MIND · TWO FIELDS · MANY BLOCKS";
        en["Tutorial"] = "Tutorial";
        en["Vorschau pausiert"] = "Preview paused";
        en["Updates"] = "Updates";
        en["🎮 Aufwärm-Spiel: ALLE ziehen am SELBEN Stein!\n"] = "🎮 Warm-up game: EVERYONE steers the SAME piece!\n";
        en["PASST!"] = "FITS!";
        en["Fünf kurze Aufgaben, und du beherrschst das duale Spielfeld. Das Spiel pausiert bei jeder Erklärung — lies in Ruhe.\n\nWähle deine Steuerung, damit alle Erklärungen zu deinen Tasten passen:"] = "Five short tasks and you'll master the dual playfield. The game pauses for every explanation — read at your own pace.\n\nPick your input so all explanations match your keys:";
        en["Details"] = "Details";
        en["🗑\uFE0F Daten löschen"] = "🗑\uFE0F Delete data";
        en["Offline"] = "Offline";
        // Final entry. The markup and the trailing \n\n are kept so body text appended after this
        // heading starts after a blank line.
        en["[b]Datenschutzerklärung — DuoFall (Alpha)[/b]\n\n"] = "[b]Privacy policy — DuoFall (alpha)[/b]\n\n";
    }
}
