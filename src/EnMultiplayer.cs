/// <summary>
/// Fills the caller's dictionary with English texts for the local multiplayer, hot-seat, co-op team
/// and tournament screens, keyed by the exact German text the UI shows. Localization.Initialize
/// runs this once together with the other tables and then copies every pair into a Godot
/// Translation for the "en" locale. A lookup finds the English text only when the German string
/// matches character for character, including markup, emoji, escapes, newlines and format
/// placeholders.
/// </summary>
public static class EnMultiplayer
{
    /// <summary>
    /// Writes through the indexer, so a key already present in the dictionary is silently
    /// overwritten instead of throwing. The dictionary must not be null, or the first assignment
    /// throws.
    /// </summary>
    public static void Register(System.Collections.Generic.Dictionary<string, string> en)
    {
        en["Spielfelder nebeneinander. Ideal für Widescreen-Monitore."] = "Boards side by side. Ideal for widescreen monitors.";
        en["Spielfelder übereinander. Ideal für 4:3 oder Portrait-Monitore."] = "Boards stacked on top of each other. Ideal for 4:3 or portrait monitors.";
        en["Automatisches Grid-Layout. Optimal für 2-8 Spieler."] = "Automatic grid layout. Optimal for 2-8 players.";
        // The escaped \n\n is part of the key, so the caller's German text must end in the same
        // two newlines. The BBCode-style tags are repeated unchanged in the value so the
        // formatting survives translation.
        en["[center][b]Steuerung:[/b][/center]\n\n"] = "[center][b]Controls:[/b][/center]\n\n";
        en["[b]Player 1:[/b] WASD + Q/E, IJKL + U/O, Space/T\n[b]Player 2:[/b] Pfeiltasten + O/P, Numpad + 7/9, Enter/0"] = "[b]Player 1:[/b] WASD + Q/E, IJKL + U/O, Space/T\n[b]Player 2:[/b] Arrow keys + O/P, Numpad + 7/9, Enter/0";
        en["[b]Players 1-4:[/b] Controller empfohlen\n[b]Player 1:[/b] Kann auch Keyboard verwenden\n[b]Steuerung:[/b] Individuell zuweisbar pro Spieler"] = "[b]Players 1-4:[/b] Controllers recommended\n[b]Player 1:[/b] Can also use the keyboard\n[b]Controls:[/b] Individually assignable per player";
        // The {0} placeholder stays in both key and value, so the count is inserted after
        // translation: formatting the English value with 3 gives "[b]3 Player Mode:[/b]" followed
        // by the three bullet lines.
        en["[b]{0} Spieler Modus:[/b]\n• Controller für alle Spieler empfohlen\n• Automatisches Grid-Layout\n• Individuell zuweisbare Controller"] = "[b]{0} Player Mode:[/b]\n• Controllers recommended for all players\n• Automatic grid layout\n• Individually assignable controllers";
        en["Kein Controller verfügbar"] = "No controller available";
        en["Bereit"] = "Ready";
        en["Benötigt"] = "Needed";
        // This key and the next differ only by the trailing colon and space, so they are separate
        // entries and each needs its own translation.
        en["Spieler {0}: "] = "Player {0}: ";
        en["Spieler {0}"] = "Player {0}";
        en["Name eingeben..."] = "Enter name...";
        en["[center][b]Wechsel nach jedem Stein[/b][/center]\nSpieler wechseln sich nach jedem platzierten Stein ab. Schnell und dynamisch!"] = "[center][b]Switch After Every Piece[/b][/center]\nPlayers take turns after every placed piece. Fast and dynamic!";
        en["[center][b]Wechsel nach jeder Reihe[/b][/center]\nSpieler wechseln sich ab, wenn eine oder mehrere Reihen abgebaut wurden. Strategischer Ansatz!"] = "[center][b]Switch After Every Line[/b][/center]\nPlayers take turns whenever one or more lines are cleared. A more strategic approach!";
        en["[center][b]Wechsel bei Game Over[/b][/center]\nJeder Spieler spielt eine komplette Runde. Der Spieler mit dem höchsten Score gewinnt!"] = "[center][b]Switch on Game Over[/b][/center]\nEach player plays a full round. The player with the highest score wins!";
        // A fixed starting text. The running clock uses the formatted key further down, where
        // {0:D2} and {1:D2} pad to two digits, so 5 and 7 give "Time: 05:07".
        en["Zeit: 00:00"] = "Time: 00:00";
        en["Beenden"] = "Quit";
        en["{0} - Viel Erfolg!"] = "{0} - Good luck!";
        // {0} is named as the top (WASD) player and {1} as the bottom (IJKL) player, so swapping
        // the arguments swaps the roles shown.
        en["🤝 {0} spielt OBEN (WASD)   •   {1} spielt UNTEN (IJKL)"] = "🤝 {0} plays TOP (WASD)   •   {1} plays BOTTOM (IJKL)";
        en["Spieler {0} ist ausgeschieden! {1} Spieler verbleiben."] = "Player {0} has been eliminated! {1} players remaining.";
        en["Niemand"] = "Nobody";
        en["Game Over! {0} gewinnt!"] = "Game Over! {0} wins!";
        en["{0} - Spiel läuft"] = "{0} - Game in progress";
        en["Spiel läuft"] = "Game in progress";
        en["Pausiert"] = "Paused";
        en["Zeit: {0:D2}:{1:D2}"] = "Time: {0:D2}:{1:D2}";
        en["⚡ Druck von {0}!"] = "⚡ Pressure from {0}!";
        en["⚡ {0} erhöht den Druck ({1} +{2})!"] = "⚡ {0} turns up the pressure ({1} +{2})!";
        // These are standalone lowercase words. The uppercase OBEN and UNTEN inside the co-op and
        // team labels are parts of those longer keys and are not looked up through these two.
        en["oben"] = "top";
        en["unten"] = "bottom";
        // The English value puts {1} before {0}, because indexed placeholders let a translation
        // reorder them. The arguments 2 and "P1" give "⏸ P1's controller (2) was disconnected —
        // game paused".
        en["⏸ Controller {0} von {1} ist nicht mehr verbunden — Spiel pausiert"] = "⏸ {1}'s controller ({0}) was disconnected — game paused";
        en["🎮 Controller {0} von {1} wieder verbunden — weiter mit Pause/ESC"] = "🎮 {1}'s controller ({0}) reconnected — press Pause/ESC to continue";
        // ---- time-based hot-seat switch ----
        en["⏱ Wechsel nach Zeit"] = "⏱ Switch on a Timer";
        en["[center][b]⏱ Wechsel nach Zeit[/b][/center]\nDie Spieler wechseln sich nach einem festen Zeit-Intervall ab — der Countdown läuft sichtbar mit!"] = "[center][b]⏱ Switch on a Timer[/b][/center]\nPlayers take turns after a fixed time interval — with a visible countdown!";
        en["Wechsel-Intervall:"] = "Switch interval:";
        // {0:F0} prints no decimals and rounds the value, so 4.6 becomes "⏱ Switch in 5s".
        en["⏱ Wechsel in {0:F0}s"] = "⏱ Switch in {0:F0}s";
        en["Aktueller Spieler: "] = "Current player: ";
        en["Wechsel zu {0} in {1:F0}s"] = "Switching to {0} in {1:F0}s";
        en["🎮 {0} ist dran!"] = "🎮 {0}'s turn!";
        // {0:N0} adds digit grouping and drops decimals, so 12345 becomes "Score: 12,345" under an
        // English number culture. The grouping symbol follows the .NET formatting culture in use.
        en["Punkte: {0:N0}"] = "Score: {0:N0}";
        en["{0} gewinnt!\n\nEndstände:\n"] = "{0} wins!\n\nFinal scores:\n";
        en["{0}: {1:N0} Punkte\n"] = "{0}: {1:N0} points\n";
        // ---- 2v2 team tournament ----
        en["🤝 Team-Turnier (2er-Teams spielen das Koop-Feld)"] = "🤝 Team Tournament (teams of 2 play the co-op board)";
        // The embedded \n line breaks and the em dash belong to the key. Rewrapping the German
        // text elsewhere without changing this key leaves it untranslated.
        en["Je zwei aufeinanderfolgende Spieler bilden ein Team.\nBeide Teams spielen nacheinander mit denselben Steinen —\nder höhere Score gewinnt das Match. Gerade Spielerzahl, mind. 4."] = "Every two consecutive players form a team.\nBoth teams play one after another with the same pieces —\nthe higher score wins the match. Even number of players, at least 4.";
        en["⚡ Live-Duell: beide Teams gleichzeitig (mind. 2 Controller)"] = "⚡ Live Duel: both teams at once (at least 2 controllers)";
        en["Beide Boards laufen gleichzeitig mit denselben Steinen.\nGeräteverteilung: Controller zuerst an Team 2, dann Team 1 —\nfreie Sitze übernimmt die Tastatur (WASD oben, IJKL unten).\nGeht mit 2, 3 oder 4 Controllern; ohne 2 Controller läuft das Match nacheinander."] = "Both boards run at the same time with the same pieces.\nDevice assignment: controllers go to Team 2 first, then Team 1 —\nthe keyboard covers any free seats (WASD top, IJKL bottom).\nWorks with 2, 3 or 4 controllers; without 2 controllers the match is played back to back.";
        en["⚡ Live-Duell — Sitze zuweisen"] = "⚡ Live Duel — Assign Seats";
        en["Abbrechen"] = "Cancel";
        en["Weise jedem Sitz ein Gerät zu. Tastatur: WASD = Oben-Sitz, IJKL = Unten-Sitz."] = "Assign a device to each seat. Keyboard: WASD = top seat, IJKL = bottom seat.";
        en["⌨\uFE0F Tastatur"] = "⌨\uFE0F Keyboard";
        en["Team 1 — OBEN"] = "Team 1 — TOP";
        en["Team 1 — UNTEN"] = "Team 1 — BOTTOM";
        en["Team 2 — OBEN"] = "Team 2 — TOP";
        en["Team 2 — UNTEN"] = "Team 2 — BOTTOM";
        en["▶\uFE0F Duell starten"] = "▶\uFE0F Start Duel";
        en["Teamwechsel"] = "Team Handover";
        // {1} appears twice and is filled from one argument both times: "Team 1", 900 and "Team 2"
        // give "🏁 Team 1: 900 points!" and later "beat 900 points!".
        en["🏁 {0}: {1:N0} Punkte!\n\nJetzt seid ihr dran: {2}\nIhr bekommt dieselben Steine — schlagt {1:N0} Punkte!"] = "🏁 {0}: {1:N0} points!\n\nNow it's your turn: {2}\nYou get the same pieces — beat {1:N0} points!";
        en["▶\uFE0F Los geht's"] = "▶\uFE0F Let's go";
        // The arguments "A", "B", 3 and 1 give "A defeats B (3-1)".
        en["{0} besiegt {1} ({2}-{3})"] = "{0} defeats {1} ({2}-{3})";
        en["Abgeschlossen — Champion: {0}"] = "Complete — Champion: {0}";
        // Three round-label keys coexist: this one with an em dash, the plain "Runde {0}", and
        // "Runde {0}: {1}" with a colon. Each must be looked up with its exact separator.
        en["Runde {0} — {1}"] = "Round {0} — {1}";
        en["Turnier läuft"] = "Tournament in progress";
        en["Finale"] = "Final";
        en["Halbfinale"] = "Semifinal";
        en["Viertelfinale"] = "Quarterfinal";
        en["Achtelfinale"] = "Round of 16";
        en["Runde der 32"] = "Round of 32";
        en["Runde {0}"] = "Round {0}";
        en["Lokales Multiplayer"] = "Local Multiplayer";
        en["Split-Screen Modus:"] = "Split-Screen Mode:";
        en["Vertikal (Nebeneinander)"] = "Vertical (Side by Side)";
        en["Horizontal (Übereinander)"] = "Horizontal (Stacked)";
        en["Grid Layout (Automatisch)"] = "Grid Layout (Automatic)";
        en["🤝 Koop: Geteiltes Feld (P1 oben, P2 unten)"] = "🤝 Co-op: Shared Board (P1 top, P2 bottom)";
        en["Anzahl Spieler:"] = "Number of Players:";
        en["Spielmodus:"] = "Game Mode:";
        en["⚡ Angriff bei Mehrfach-Clears:"] = "⚡ Attack on multi-line clears:";
        // These are the four attack options for multi-line clears. "Beides" and "Aus" are short
        // generic words, so any other screen using the same words shares these translations.
        en["Mittellinien-Druck"] = "Middle-line pressure";
        en["Linien senden (mit Lücken)"] = "Send lines (with gaps)";
        en["Beides"] = "Both";
        en["Aus"] = "Off";
        en["Spieler Setup:"] = "Player Setup:";
        en["Zurück"] = "Back";
        en["Hot-Seat Modus"] = "Hot-Seat Mode";
        en["Hot-Seat Modus:"] = "Hot-Seat Mode:";
        // These are short labels for the hot-seat choices. The long BBCode descriptions near the
        // top are separate keys and must be kept in step by hand.
        en["Wechsel nach jedem Stein"] = "Switch After Every Piece";
        en["Wechsel nach jeder Reihe"] = "Switch After Every Line";
        en["Wechsel bei Game Over"] = "Switch on Game Over";
        en["Spielernamen:"] = "Player Names:";
        en["Steuerung: Standard WASD + QE (Drehen) oder Pfeiltasten + OP (Drehen)"] = "Controls: Standard WASD + QE (rotate) or arrow keys + OP (rotate)";
        en["Spiel starten"] = "Start Game";
        en["Turnier"] = "Tournament";
        en["Kein Turnier aktiv"] = "No tournament active";
        en["Nächstes Match starten"] = "Start Next Match";
        en["Turnierbaum anzeigen"] = "View Bracket";
        en["Ergebnisse"] = "Results";
        en["Turnierbaum"] = "Tournament Bracket";
        en["Zurück zur Übersicht"] = "Back to Overview";
        en["Match läuft"] = "Match in progress";
        en["Turnierergebnisse"] = "Tournament Results";
        en["Noch offen"] = "TBD";
        en["🥈 Zweiter Platz"] = "🥈 Runner-up";
        en["Endstand:"] = "Final Rankings:";
        en["Als Nächstes: {0}"] = "Next: {0}";
        en["Keine ausstehenden Matches"] = "No pending matches";
        en["Verliererrunde"] = "Loser Bracket";
        en["Runde {0}: {1}"] = "Round {0}: {1}";
        en["{0} (kampflos weiter)"] = "{0} (walkover)";
        en["Freilos"] = "BYE";
        en["Sieger: {0} ({1}-{2})"] = "Winner: {0} ({1}-{2})";
        en["Spielername eingeben..."] = "Enter player name...";
        // Each format description carries its heading and three bullet lines in one key, so
        // changing a single bullet in the German text requires updating this whole key.
        en["[center][b]K.-o.-System[/b][/center]\nKlassisches Ausscheidungsturnier. Einmal verlieren und du bist raus! Schnell und entscheidend.\n• Nur Gewinnerrunde\n• Kürzeste Turnierdauer\n• Matches unter Hochdruck"] = "[center][b]Single Elimination[/b][/center]\nTraditional knockout tournament. Lose once and you're out! Fast and decisive.\n• Winner bracket only\n• Shortest tournament time\n• High pressure matches";
        en["[center][b]Doppel-K.-o.[/b][/center]\nJeder Spieler bekommt eine zweite Chance. Zwei Runden: Gewinner und Verlierer.\n• Fairer als einfaches K.-o.\n• Längere Turnierdauer\n• Komplexer Turnierbaum"] = "[center][b]Double Elimination[/b][/center]\nEvery player gets a second chance. Two brackets: winners and losers.\n• More fair than single elimination\n• Longer tournament time\n• Complex bracket structure";
        en["[center][b]Jeder gegen jeden[/b][/center]\nAlle spielen gegen alle. Das gründlichste Format.\n• Fairstes Format\n• Längste Turnierdauer\n• Ideal für kleinere Gruppen (4-8 Spieler)"] = "[center][b]Round Robin[/b][/center]\nEveryone plays everyone else. Most comprehensive format.\n• Most fair format\n• Longest tournament time\n• Best for smaller groups (4-8 players)";
        // The trailing \n and \n\n belong to the keys and values, so preview line spacing is the
        // same in both languages.
        en["[b]Typ:[/b] {0}\n"] = "[b]Type:[/b] {0}\n";
        en["[b]Spielmodus:[/b] {0}\n"] = "[b]Game Mode:[/b] {0}\n";
        en["[b]Spieler:[/b] {0}\n\n"] = "[b]Players:[/b] {0}\n\n";
        en["[b]Struktur:[/b]\n"] = "[b]Structure:[/b]\n";
        en["• Matches gesamt: {0}\n"] = "• Total Matches: {0}\n";
        en["• Maximale Runden: {0}\n"] = "• Maximum Rounds: {0}\n";
        en["• K.-o.-Runden: {0}\n"] = "• Elimination Rounds: {0}\n";
        en["• Matches pro Spieler: {0}\n"] = "• Matches per Player: {0}\n";
        en["[b]Teilnehmer:[/b]\n"] = "[b]Participants:[/b]\n";
        en["• ... und {0} weitere Spieler\n"] = "• ... and {0} more players\n";
        en["Geschätzte Dauer: {0} Std. {1} Min."] = "Estimated Duration: {0}h {1}m";
        en["Geschätzte Dauer: {0} Minuten"] = "Estimated Duration: {0} minutes";
        en["Turnier einrichten"] = "Tournament Setup";
        en["Turniername:"] = "Tournament Name:";
        en["DuoFall-Turnier"] = "DuoFall Tournament";
        en["Turniername eingeben..."] = "Enter tournament name...";
        en["Turniertyp:"] = "Tournament Type:";
        en["K.-o.-System"] = "Single Elimination";
        en["Doppel-K.-o."] = "Double Elimination";
        en["Jeder gegen jeden"] = "Round Robin";
        en["Match-Format:"] = "Match Format:";
        en["Namen generieren"] = "Generate Names";
        en["Spieler:"] = "Players:";
        en["Turnier-Vorschau:"] = "Tournament Preview:";
        en["Geschätzte Dauer: 30-45 Minuten"] = "Estimated Duration: 30-45 minutes";
        en["Turnier starten"] = "Start Tournament";
        // A fixed starting score text, distinct from the formatted "Punkte: {0:N0}" key.
        en["Punkte: 0"] = "Score: 0";
    }
}
