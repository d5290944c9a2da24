/// <summary>
/// Fills a German-to-English string table for the main menu and its dialogs by writing German
/// source texts as keys and English texts as values into a dictionary that the caller passes in.
/// The single Register method is a flat run of indexer assignments, grouped by screen: the title
/// menu, online dialogs, community goal, mode setup overlays, guide pages, privacy texts, duels,
/// leaderboards, group rooms, tournaments, the daily challenge, live matches, version notices and
/// onboarding. A lookup only hits when a key matches the German text character for character.
/// Values keep their key's placeholders and markup tags.
/// </summary>
public static class EnMainMenu
{
    /// <summary>
    /// Writes every entry through the indexer rather than Add. A key that is already present, from
    /// an earlier call or from a repeat further down this method, is replaced instead of throwing,
    /// and the last write for a key wins. The method never creates or clears the dictionary, so
    /// calling it twice leaves the same contents. Entries the caller placed under other keys are
    /// left untouched. A null dictionary makes the very first assignment throw
    /// NullReferenceException, before any entry is written.
    /// </summary>
    public static void Register(System.Collections.Generic.Dictionary<string, string> en)
    {
        // ---- MainMenu: Welcome/First-Run-Dialog ----
		en["Willkommen bei DuoFall!"] = "Welcome to DuoFall!";

		// ---- MainMenu: feste UI-Texte (Vollbild-Hauptmenü) ----
		en["🎮 DUOFALL"] = "🎮 DUOFALL";
		// Section headings keep the all-caps style of their German keys, so the English menu looks
		// the same as the German one.
		en["EINZELSPIELER"] = "SINGLE PLAYER";
		// The \n in both key and value is a real newline character. It splits the tile into a mode
		// name and a subtitle. The key only matches a source text that has the newline in exactly
		// the same place, with no extra spaces around it.
		en["Marathon\nEndlos"] = "Marathon\nEndless";
		en["Sprint\nGegen Zeit"] = "Sprint\nAgainst the Clock";
		en["Daily Challenge\nTäglich neu"] = "Daily Challenge\nNew Every Day";
		en["Herausforderung\nFreunde & Custom"] = "Challenge\nFriends & Custom";
		// Same two-line tile pattern. "Weltweit" becomes "Worldwide" on the second line, so the
		// English tile also has two lines.
		en["Online Spiele\nWeltweit"] = "Online Games\nWorldwide";
		en["Couch-Modus\nSplit & Hot Seat"] = "Couch Mode\nSplit & Hot Seat";
		en["Turnier\nLokales Bracket"] = "Tournament\nLocal Bracket";
		// The player range "2-4" is literal text, not a format item. It matches the hot-seat line
		// in the couch dialog below, so both describe the same player count.
		en["Hot Seat\n2-4 Spieler"] = "Hot Seat\n2-4 Players";
		en["Couch-Modus"] = "Couch Mode";
		// The English value opens with two controller emoji that the German key does not have.
		// Only the value changed; the key must stay the plain German text, or the lookup would no
		// longer match.
		en["Split-Screen\n2 Spieler gleichzeitig — jeder sein Duo-Feld"] = "🎮🎮 Split screen\n2 players at once — each with their own duo field";
		en["🔄 Hot Seat\n2-4 Spieler abwechselnd am selben Rechner"] = "🔄 Hot seat\n2-4 players taking turns on one machine";
		en["MEHRSPIELER"] = "MULTIPLAYER";
		en["🎓 Tutorial"] = "🎓 Tutorial";
		en["📊 Stats"] = "📊 Stats";
		// Emoji such as this gear can carry an invisible variation selector after the base symbol.
		// That character is part of the key, so a source text typed without it would be a
		// different string.
		en["⚙️ Mehr"] = "⚙️ More";
		// "Beenden" is assigned again in the alpha-expiry group with the same "Quit". The later
		// indexer write replaces this entry with an equal value, so the table holds one entry for
		// it.
		en["Beenden"] = "Quit";

		// ---- MainMenu: Online-Dialoge ----
		en["Online Modi"] = "Online Modes";
		// This key and the next stay in English in both languages. They are still registered so
		// the lookup finds them.
		en["Direct Fight (Top vs Bottom)"] = "Direct Fight (Top vs Bottom)";
		en["Direct Fight (Dual Field)"] = "Direct Fight (Dual Field)";
		en["Challenge erstellen"] = "Create Challenge";
		en["Challenge beitreten"] = "Join Challenge";
		// The left arrow "←" is part of the key. The guide's "◀ Zurück" uses a different arrow, so
		// it is a separate key that maps to a separate value.
		en["← Zurück"] = "← Back";
		en["Weitere Optionen"] = "More Options";
		en["Profil, Erfolge, Replays & Einstellungen"] = "Profile, Achievements, Replays & Settings";
		// "Profil" is written again in the Duo-score group with the same "Profile". The second
		// write replaces this one with an identical value.
		en["Profil"] = "Profile";
		en["Erfolge"] = "Achievements";
		en["🚧 Bald verfügbar"] = "🚧 Coming Soon";
		en["Replays\nPartien ansehen"] = "Replays\nWatch your games";
		en["Deine aufgezeichneten Partien ansehen"] = "Watch your recorded games";
		en["Anleitung"] = "How to Play";
		en["Feedback"] = "Feedback";
		en["Online Multiplayer"] = "Online Multiplayer";
		// The trailing colon is part of the key and is kept in the value, so a label built as
		// "Spielername:" maps to "Player name:".
		en["Spielername:"] = "Player name:";
		en["Dein Name..."] = "Your name...";
		en["Passwort-geschützt"] = "Password-protected";
		en["Lobby-Passwort..."] = "Lobby password...";
		en["Spiel erstellen"] = "Create Game";
		en["Oder Lobby-Code eingeben:"] = "Or enter a lobby code:";
		en["Passwort (falls erforderlich)"] = "Password (if required)";
		en["Spiel beitreten"] = "Join Game";
		en["Zurück zum Hauptmenü"] = "Back to Main Menu";
		en["Lobby"] = "Lobby";
		// The six dashes are literal text, not a placeholder. Only this exact string matches; a
		// label that already shows a real code is a different key.
		en["Code: ------"] = "Code: ------";
		// The counts here are fixed digits, not format items. This entry only matches the exact
		// initial text with "0/2" and "0". The "{0}/{1} Spieler im Raum" template further down is
		// a separate key.
		en["Spieler: 0/2 | Zuschauer: 0"] = "Players: 0/2 | Spectators: 0";
		en["Chat:"] = "Chat:";
		en["Nachricht eingeben... (Enter zum Senden)"] = "Type a message... (Enter to send)";
		// "Senden" is registered again in the group-room chat with the same "Send". The later
		// write wins and changes nothing.
		en["Senden"] = "Send";
		en["Spiel starten"] = "Start Game";
		en["Lobby verlassen"] = "Leave Lobby";
		en["Spiel läuft..."] = "Game in progress...";
		en["Spiel beenden"] = "End Game";

		// ---- MainMenu: Community-Goal, Vorschläge, Updates ----
		en["🌍 Community-Ziel"] = "🌍 Community Goal";
		en["Level-Layout-Paket freischalten"] = "Unlock the level layout pack";
		// {0:N0} and {1:N0} group thousands and drop decimals. {2:P0} multiplies by 100 and rounds
		// to a whole percent. So 12345, 50000 and 0.2469 give about "12,345 / 50,000 lines (25%)"
		// under an English culture. The value keeps indices 0–2 with the same specifiers. An index
		// at or beyond the number of supplied arguments would throw FormatException when the text
		// is formatted.
		en["{0:N0} / {1:N0} Linien ({2:P0})"] = "{0:N0} / {1:N0} lines ({2:P0})";
		en["Dein Beitrag: {0:N0} Linien"] = "Your contribution: {0:N0} lines";
		en["🎉 FREIGESCHALTET!"] = "🎉 UNLOCKED!";
		// The parenthesised offline note. A near variant with a radio emoji and no parentheses
		// appears later and ends in "will sync later" instead. Because the texts differ, both keys
		// coexist with their own values.
		en["(Offline — zählt lokal, wird nachgemeldet)"] = "(Offline — counting locally, will be reported later)";
		en["💡 Vorschlag einreichen"] = "💡 Submit a suggestion";
		en["📢 Neuigkeiten"] = "📢 News";
		en["Dein Name (optional):"] = "Your name (optional):";
		en["Dein Vorschlag:"] = "Your suggestion:";
		// "Absenden" and "Senden" both map to "Send". Distinct keys may share a value; only keys
		// must be unique.
		en["Absenden"] = "Send";
		en["Sende..."] = "Sending...";
		en["Danke! Dein Vorschlag ist angekommen. 🎉"] = "Thanks! Your suggestion has been received. 🎉";
		en["💬 Feedback senden"] = "💬 Send Feedback";
		en["Dein Feedback:"] = "Your feedback:";
		en["Gesendet als: {0}"] = "Sent as: {0}";
		en["Danke! Dein Feedback ist angekommen. 🎉"] = "Thanks! Your feedback has been received. 🎉";
		// The four greetings without a name pair with the four "{0}" greetings further down. Each
		// variant is its own key, so a named greeting never falls back to one of these entries.
		en["Gute Nacht!"] = "Good night!";
		en["Guten Morgen!"] = "Good morning!";
		en["Schönen Tag!"] = "Have a nice day!";
		en["Guten Abend!"] = "Good evening!";
		// {1:D2} pads an integer to two digits, so 3 hours and 7 minutes render as "Still playable
		// for 3h 07m". D2 only accepts integral types. Formatting a double through it throws
		// FormatException.
		en["⏳ Noch {0}h {1:D2}m spielbar"] = "⏳ Still playable for {0}h {1:D2}m";
		en["Senden fehlgeschlagen — bitte später erneut versuchen."] = "Sending failed — please try again later.";

		// ---- MainMenu: Duo-Wert, Statistiken, Profil & Updates ----
		en["Mehr"] = "More";
		// The "Ø" sign is carried over unchanged. {0} has no specifier, so the argument's default
		// string form appears, e.g. 742 gives "Ø 742 / 1000".
		en["💠 Duo-Wert Ø {0} / 1000"] = "💠 Duo Score Ø {0} / 1000";
		en["{0:N0} Punkte  ·  {1:N0} Linien"] = "{0:N0} points  ·  {1:N0} lines";
		// Differs from the earlier community-progress key only in {2:P1}, which keeps one decimal:
		// 0.2469 becomes 24.7%. Because the specifier differs, the two are separate keys with
		// separate values.
		en["{0:N0} / {1:N0} Linien ({2:P1})"] = "{0:N0} / {1:N0} lines ({2:P1})";
		// {1:P1} formats the player's share as a fraction times 100 with one decimal: 0.0123
		// becomes "1.2%", next to {0:N0} lines.
		en["Dein Beitrag: {0:N0} Linien ({1:P1})"] = "Your contribution: {0:N0} lines ({1:P1})";
		en["Statistiken"] = "Statistics";
		en["Profil"] = "Profile";
		// {0} has no P specifier, so the number appears as given and the percent sign is literal
		// text. 87 gives "Better than 87% of players". English drops the space that the German key
		// puts before %.
		en["Besser als {0} % der Spieler"] = "Better than {0}% of players";
		en["Besser als {0} %"] = "Better than {0}%";
		en["Community:"] = "Community:";
		en["🗳️ Nächstes Ziel wählen"] = "🗳️ Vote for the next goal";
		en["🗳️ Nächstes Community-Ziel wählen"] = "🗳️ Vote for the Next Community Goal";
		// Two sentences joined by a dash. The one-vote rule is repeated in the shorter tooltip
		// "Eine Stimme pro Spieler…" further down with matching wording.
		en["Wofür sollen wir als Nächstes bauen? Eine Stimme pro Spieler — Umentscheiden ist erlaubt."] = "What should we build next? One vote per player — changing your mind is allowed.";
		en["Lade Kandidaten..."] = "Loading candidates...";
		en["Abstimmung derzeit nicht erreichbar."] = "Voting is currently unavailable.";
		en["Danke für deine Stimme! 🗳️"] = "Thanks for your vote! 🗳️";
		en["Willkommen zurück, {0}!"] = "Welcome back, {0}!";
		// The key name "F1" is kept in the value because it names a physical key. The warm-up
		// overlay text further down uses the same key.
		en["F1: Aufwärm-Spiel — alle ziehen am selben Stein! 🎮"] = "F1: Warm-up game — everyone pulls on the same piece! 🎮";
		en["Drücke F1 für ein Aufwärm-Spiel!"] = "Press F1 for a warm-up game!";

		// ---- MainMenu: Spielmodus-Overlays (Sprint / Marathon / Challenge) ----
		en["Sprint Modus Konfiguration"] = "Sprint Mode Setup";
		en["Wähle die Spieldauer:"] = "Choose the game duration:";
		en["🕐 1 Minute (Blitz)"] = "🕐 1 minute (blitz)";
		en["🕔 5 Minuten"] = "🕔 5 minutes";
		en["🕙 10 Minuten"] = "🕙 10 minutes";
		en["🕞 30 Minuten"] = "🕞 30 minutes";
		en["🕛 60 Minuten"] = "🕛 60 minutes";
		// The largest sprint duration, 120 minutes, is also the upper bound quoted in the
		// game-modes guide page ("1-120 Minuten"). Changing one text without the other would leave
		// them inconsistent.
		en["🔥 120 Minuten (Ausdauer!)"] = "🔥 120 minutes (endurance!)";
		en["Marathon - Konfiguration"] = "Marathon - Setup";
		en["Abbrechen"] = "Cancel";
		en["Startlevel (höher = schneller & mehr Punkte):"] = "Starting level (higher = faster & more points):";
		// Plain {0} with no specifier: 3 gives "Level 3". The later "Takt {0}" entries use the
		// same shape for tempo.
		en["Level {0}"] = "Level {0}";
		en["Level-Layout (Start-Hindernisse im Spielfeld):"] = "Level layout (starting obstacles on the field):";
		// The layout tiles use the two-line pattern: a name, then a short description after the
		// newline. Emoji prefixes with variation selectors are part of the keys.
		en["Klassisch\nLeeres Feld"] = "Classic\nEmpty Field";
		en["🏰 Festung\nMauern mit Lücken"] = "🏰 Fortress\nWalls with Gaps";
		en["🕳️ Tunnel\nHohe Ränder"] = "🕳️ Tunnel\nTall Edges";
		en["🔺 Pyramide\nBerg in der Mitte"] = "🔺 Pyramid\nMountain in the Middle";
		en["🎲 Zufall\nJedes Spiel anders"] = "🎲 Random\nDifferent Every Game";
		en["Hintergrund-Stimmung:"] = "Background mood:";
		// The mood tiles use the same two-line pattern. "Auto" maps to the real-weather option
		// that the privacy texts describe as off by default.
		en["🌍 Auto\nEchtes Wetter"] = "🌍 Auto\nReal Weather";
		en["☀️ Tag\nSonnig & klar"] = "☀️ Day\nSunny & Clear";
		en["🌇 Abend\nGoldene Stunde"] = "🌇 Evening\nGolden Hour";
		en["🌙 Nacht\nSternenhimmel"] = "🌙 Night\nStarry Sky";
		en["❄️ Schnee\nWinterlandschaft"] = "❄️ Snow\nWinter Landscape";
		en["⛈️ Gewitter\nSturm & Blitze"] = "⛈️ Thunderstorm\nStorm & Lightning";
		en["⚖️ Abbauen rebalanciert die Mittellinie (belohnend)"] = "⚖️ Clearing rebalances the middle line (rewarding)";
		// A two-line tooltip. The German "An:" / "Aus =" pairing becomes "On:" / "Off =", so the
		// two lines still contrast the two settings.
		en["An: abgebaute Linien holen die Mittellinie zurück.\nAus = harte Regeln für Profis: nur Verteilen rebalanciert."] = "On: cleared lines pull the middle line back toward the center.\nOff = hard rules for pros: only spreading your pieces rebalances.";
		en["▶️ Spiel starten"] = "▶️ Start Game";
		en["Daily Challenge"] = "Daily Challenge";
		// {0} is the daily attempt count, e.g. 3 gives "All 3 attempts used up for today." The
		// newline keeps the second sentence on its own line.
		en["Alle {0} Versuche für heute verbraucht.\nMorgen wartet ein neues Tagesziel!"] = "All {0} attempts used up for today.\nA new daily goal awaits tomorrow!";
		en["Herausforderung - Eigenes Spiel"] = "Challenge - Custom Game";
		en["Startlevel:"] = "Starting level:";
		en["Level-Layout:"] = "Level layout:";
		// One-line versions of the layout tiles above for the custom-game overlay. The text
		// differs from the two-line keys, so each needs its own entry.
		en["Klassisch"] = "Classic";
		en["🏰 Festung"] = "🏰 Fortress";
		en["🕳️ Tunnel"] = "🕳️ Tunnel";
		en["🔺 Pyramide"] = "🔺 Pyramid";
		en["🎲 Zufall"] = "🎲 Random";
		en["🌍 Auto"] = "🌍 Auto";
		en["☀️ Tag"] = "☀️ Day";
		en["🌇 Abend"] = "🌇 Evening";
		en["🌙 Nacht"] = "🌙 Night";
		en["❄️ Schnee"] = "❄️ Snow";
		// The storm mood is "Sturm" here but "Gewitter" in the two-line tile. The values differ
		// too ("Storm" and "Thunderstorm"), each following its own key.
		en["⛈️ Sturm"] = "⛈️ Storm";
		en["Spielregeln:"] = "Game rules:";
		en["🔄 Bereichs-Tausch"] = "🔄 Zone Swap";
		en["Top- und Bottom-Stein tauschen erlaubt"] = "Swapping the top and bottom pieces is allowed";
		en["🃏 Getrennte Vorräte"] = "🃏 Separate Queues";
		en["Eigener Steinvorrat für Top und Bottom"] = "Separate piece queue for top and bottom";
		en["✨ Sonderformen"] = "✨ Special Shapes";
		en["Erweiterte Tetrominos mit Bonuspunkten"] = "Extended tetrominoes with bonus points";
		en["⚖️ Abbauen rebalanciert"] = "⚖️ Clearing Rebalances";
		en["Abgebaute Linien holen die Mittellinie zurück (belohnend).\nAus = harte Turnier-Regeln: nur Verteilen rebalanciert."] = "Cleared lines pull the middle line back toward the center (rewarding).\nOff = hard tournament rules: only spreading your pieces rebalances.";
		// The seed label states the rule that the same seed gives the same game. The duel and
		// replay texts further down depend on the same promise of identical pieces.
		en["Seed (gleicher Seed = gleiches Spiel — fordere Freunde heraus!):"] = "Seed (same seed = same game — challenge your friends!):";
		en["Zahl oder Wort eingeben"] = "Enter a number or word";
		en["🎲 Neu"] = "🎲 New";
		en["▶️ Herausforderung starten"] = "▶️ Start Challenge";
		en["🌦️ Echtwetter-Hintergrund (nutzt IP-Ortung)"] = "🌦️ Real-weather background (uses IP location)";
		// The newline sits at a different word in English than in German, but both texts stay two
		// lines. The "Default: off" note matches the onboarding and privacy texts.
		en["Fragt Standort (per IP) und Wetter bei externen Diensten ab,\num den Spielhintergrund ans echte Wetter anzupassen. Standard: aus."] = "Requests your location (via IP) and the weather from external services\nto match the game background to the real weather. Default: off.";

		// ---- MainMenu: Anleitung, Tipps, Credits & Feedback ----
		en["Spielanleitung"] = "How to Play";
		en["Schließen"] = "Close";
		en["◀ Zurück"] = "◀ Back";
		en["Weiter ▶"] = "Next ▶";
		en["🎓 Tutorial starten (Schritt für Schritt)"] = "🎓 Start Tutorial (Step by Step)";
		en["Diese Anleitung beim Spielstart nicht mehr automatisch anzeigen"] = "Don't show this guide automatically at startup anymore";
		// The first guide page. The value keeps the key's [center], [font_size=20], [b] and
		// [color=#…] tags with the same hex colours, so the top area stays blue and the bottom
		// area orange in both languages. Each \n\n pair leaves a blank line between paragraphs.
		en["[center][font_size=20]🎮 Das duale Spielfeld[/font_size][/center]\n\nDuoFall ist ein Fall-Block-Puzzle mit einem Dreh: Du spielst [b]zwei Spielfelder gleichzeitig[/b].\n\n• Im [color=#8cd0ff]oberen Bereich[/color] fallen die Steine nach [b]unten[/b] zur Mittellinie.\n• Im [color=#ffb878]unteren Bereich[/color] steigen die Steine nach [b]oben[/b] zur Mittellinie.\n\nBeide Stapel wachsen aufeinander zu. Volle Reihen werden abgebaut — egal in welchem Bereich."] = "[center][font_size=20]🎮 The Dual Playfield[/font_size][/center]\n\nDuoFall is a falling-block puzzle with a twist: you play [b]two playfields at once[/b].\n\n• In the [color=#8cd0ff]top area[/color], pieces fall [b]down[/b] toward the middle line.\n• In the [color=#ffb878]bottom area[/color], pieces rise [b]up[/b] toward the middle line.\n\nBoth stacks grow toward each other. Full rows are cleared — no matter which area they're in.";
		// The middle-line page reuses the blue and orange colours of the first page and adds
		// #ff5050 for the red pressure state. The "3+" threshold stays as digits inside [b] tags.
		en["[center][font_size=20]⚖️ Die Mittellinie[/font_size][/center]\n\nDie leuchtende Linie in der Mitte ist das Herz des Spiels:\n\n• Platzierst du [b]3+ Steine mehr[/b] in einem Bereich, [b]verschiebt sich die Mittellinie[/b] — samt allen Steinen!\n• Der überfüllte Bereich verliert Platz, der andere gewinnt.\n• [b]Doppel-Clears und mehr[/b] gleichen deine Balance wieder aus.\n\n[b]Die Linie warnt dich:[/b]\n• [color=#8cd0ff]Eisblau[/color] = oben drückt, [color=#ffb878]Orange[/color] = unten drückt\n• [b]Schnelles Pulsieren + Zittern[/b] = die nächste einseitige Platzierung verschiebt!\n• [color=#ff5050]Rot[/color] = der Druck staut sich (kein Platz zum Verschieben)"] = "[center][font_size=20]⚖️ The Middle Line[/font_size][/center]\n\nThe glowing line in the middle is the heart of the game:\n\n• Place [b]3+ more pieces[/b] in one area and the [b]middle line shifts[/b] — taking all the pieces with it!\n• The overfilled area loses space, the other one gains it.\n• [b]Double clears and better[/b] restore your balance.\n\n[b]The line warns you:[/b]\n• [color=#8cd0ff]Ice blue[/color] = top is pushing, [color=#ffb878]orange[/color] = bottom is pushing\n• [b]Fast pulsing + shaking[/b] = the next one-sided placement will shift it!\n• [color=#ff5050]Red[/color] = pressure is building up (no room left to shift)";
		// The harmony page keeps every number: a 4-piece window, 4 seconds of stillness for +20 %,
		// 1.5 seconds for unison at +40 × tempo, and at most 4 gold pieces per phase. The German
		// decimal comma "1,5" becomes "1.5", and the German quotation marks around the chip name
		// become English curly quotes.
		en["[center][font_size=20]✨ Harmonie & Resonanz[/font_size][/center]\n\n[b]⚖️ Harmonie:[/b] Kläre abwechselnd oben und unten! Jeder Wechsel-Clear gibt Bonuspunkte, die Mittellinie schnappt zur Mitte zurück — und die [b]Combo wächst[/b]: x2, x3, x4 … Die pulsierende Umrandung zeigt dir, auf welcher Seite der nächste Harmonie-Bonus wartet.\n\n[b]Wichtig — das Harmonie-Fenster:[/b] Der Gegenseiten-Clear muss innerhalb der nächsten [b]4 Steine[/b] kommen, sonst reißt die Kette. Der kleine [b]⚖️-Zähler am Ende der Mittellinie[/b] zeigt, wie viele Steine dir bleiben.\n\n[b]🪞 Resonanz:[/b] Beim Clear zählt die [b]Spiegelreihe[/b] deiner Linie — gleiche Spalten, gleicher Abstand zur Mittellinie, andere Seite. Jede dort gefüllte Zelle ist ein [b]Resonanz-Paar[/b] und gibt Bonuspunkte (Formen egal, nur die Silhouette zählt). Erst die Spiegelreihe vorbereiten, dann drüben klären — Meister bauen spiegelbildlich!\n\n[b]🌬️ Stille:[/b] Halte vor dem entscheidenden Stein [b]4 Sekunden[/b] inne (kein Stein setzt auf) — der Chip „🌬️ Stille“ erscheint an der Mittellinie. Klärt dein nächster Stein, gibt es [b]+20 % auf diesen Clear[/b]. Bedacht schlägt Hektik.\n\n[b]🤝 Gleichklang:[/b] Setzen beide Seiten innerhalb von [b]1,5 Sekunden[/b] je einen Stein, gibt es sofort einen kleinen Bonus (+40 × Takt). Belohnt echtes Beidhand-Spiel.\n\n[b]⛏️ Druckgold:[/b] Steht die Mittellinie stark gegen eine Seite (wenig Platz), ist sie [b]unter Druck[/b] — wer dort sauber setzt (ohne neue Lücke), [b]vergoldet den Stein[/b] (max. 4 pro Druck-Phase). Gold bleibt liegen; eine Linie mit Gold zählt beim Abräumen [b]doppelt[/b]. Das Risiko-Manöver für Könner: absichtlich in die Enge, präzise bauen, per Harmonie zurück — dann ernten.\n\n[b]★ DuoClear:[/b] 4 Linien auf einmal — die Königsdisziplin."] = "[center][font_size=20]✨ Harmony & Resonance[/font_size][/center]\n\n[b]⚖️ Harmony:[/b] Clear lines alternately on top and bottom! Every alternating clear grants bonus points, the middle line snaps back to the center — and the [b]combo grows[/b]: x2, x3, x4 … The pulsing outline shows you which side the next Harmony bonus is waiting on.\n\n[b]Important — the harmony window:[/b] The opposite-side clear must come within the next [b]4 pieces[/b], or the chain breaks. The small [b]⚖️ counter at the end of the middle line[/b] shows how many pieces you have left.\n\n[b]🪞 Resonance:[/b] On every clear, the [b]mirror row[/b] of your line counts — same columns, same distance from the middle line, other side. Every filled cell there is a [b]resonance pair[/b] worth bonus points (shapes don't matter, only the silhouette). Prepare the mirror row first, then clear across — masters build mirrored!\n\n[b]🌬️ Stillness:[/b] Pause for [b]4 seconds[/b] before the decisive piece (no piece locks) — the “🌬️ Stillness” chip appears at the middle line. If your next piece clears, that clear earns [b]+20%[/b]. Thought beats haste.\n\n[b]🤝 Unison:[/b] If both sides lock a piece within [b]1.5 seconds[/b], you instantly earn a small bonus (+40 × tempo). Rewards true two-handed play.\n\n[b]⛏️ Pressure gold:[/b] When the middle line stands hard against one side (little room), that side is [b]under pressure[/b] — place cleanly there (no new gap) and the piece [b]turns to gold[/b] (max 4 per pressure phase). Gold stays put; clearing a line with gold pays [b]double[/b]. The expert manoeuvre: squeeze yourself on purpose, build precisely, snap back with a harmony — then harvest.\n\n[b]★ DuoClear:[/b] 4 lines at once — the ultimate feat.";
		// The numbers page states rules that recur elsewhere. The 50-line and 10-line unlocks
		// match the "Ab 50/10 geklärten Linien" hints, and the 5-player comparison matches
		// "Vergleich ab 5 Online-Spielern". Changing one figure here needs matching edits in those
		// entries.
		en["[center][font_size=20]📊 Die Zahlen verstehen[/font_size][/center]\n\n[b]Punkte = Können.[/b] Sie steigen mit dem Takt (Tempo-Multiplikator!), mit Harmonie-Ketten und Resonanz. In [b]Duellen[/b] (gleicher Seed) zählt darum der Punktestand.\n\n[b]Linien = Fleiß.[/b] Sie zählen zum 🌍 Community-Ziel, schalten Mitsprache frei (💡 Vorschläge ab 50, 🗳️ Abstimmen ab 10 Linien) und tragen den 🗼 Duo-Turm.\n\n[b]🥁 Takt = Tempo.[/b] Steigt alle [b]12 Linien[/b] ODER alle [b]90 Sekunden[/b] — was zuerst kommt. Die Uhr hebt dich höchstens bis [b]Takt 7[/b]; darüber zählt nur Können. Schnelles Abbauen bringt dich also früher in hohe Takte, und dort zählt jede Linie mehr. Die Mittellinie pulsiert im Takt. Höher einsteigen ([b]Start-Takt[/b]) darf, wer den Takt schon einmal erreicht hat.\n\n[b]💠 Duo-Wert (0–1000) = Meisterschaft.[/b] Vier Disziplinen: Balance halten, Harmonien ketten, Punkte pro Stein, sauber abbauen. 900+ ist Meister-Territorium. Dein Schnitt steht im Hauptmenü — ab 5 Online-Spielern samt Welt-Vergleich."] = "[center][font_size=20]📊 Understanding the numbers[/font_size][/center]\n\n[b]Points = skill.[/b] They grow with tempo (multiplier!), harmony chains and resonance. That's why [b]duels[/b] (same seed) are decided by score.\n\n[b]Lines = effort.[/b] They count toward the 🌍 community goal, unlock your voice (💡 suggestions at 50, 🗳️ voting at 10 lines) and carry the 🗼 Duo Tower.\n\n[b]🥁 Tempo.[/b] Rises every [b]12 lines[/b] OR every [b]90 seconds[/b] — whichever comes first. The clock lifts you to [b]tempo 7[/b] at most; beyond that, only skill counts. Clearing fast gets you into high tempo earlier, where every line is worth more. The middle line pulses to it. Starting higher ([b]starting tempo[/b]) must be earned by reaching that tempo in play.\n\n[b]💠 Duo score (0–1000) = mastery.[/b] Four disciplines: keeping balance, chaining harmonies, points per piece, clean clearing. 900+ is master territory. Your average lives in the main menu — with a worldwide comparison from 5 online players.";
		// Key letters WASD, IJKL, Q/E, U/O, X and ESC stay untranslated because they name physical
		// keys. The swap charge rules (+1 per line, +1 on harmony, at most 3 stored, 1 swap per
		// piece) carry over one to one.
		en["[center][font_size=20]⌨️ Steuerung[/font_size][/center]\n\n[b]Oberer Bereich (WASD):[/b]\n• A/D: Bewegen   • S: Soft Drop   • W: Hard Drop   • Q/E: Drehen\n\n[b]Unterer Bereich (IJKL):[/b]\n• J/L: Bewegen   • I: Soft Drop   • K: Hard Drop   • U/O: Drehen\n\n[b]Spezial:[/b]\n• X: Steine tauschen — Top- und Bottom-Stein wechseln die Seite! Kostet eine [b]Tausch-Ladung[/b]: +1 pro geklärter Linie (+1 extra bei Harmonie, max 3 auf Vorrat), höchstens 1 Tausch pro Stein. Status im HUD unter Balance.\n• ESC oder Gamepad-Start: Pause\n\nGamepad wird unterstützt; Tasten sind in den Settings anpassbar.\n[i]Wird ein Controller getrennt (Batterie leer), pausiert das Spiel automatisch.[/i]"] = "[center][font_size=20]⌨️ Controls[/font_size][/center]\n\n[b]Top area (WASD):[/b]\n• A/D: Move   • S: Soft Drop   • W: Hard Drop   • Q/E: Rotate\n\n[b]Bottom area (IJKL):[/b]\n• J/L: Move   • I: Soft Drop   • K: Hard Drop   • U/O: Rotate\n\n[b]Special:[/b]\n• X: Swap pieces — the top and bottom pieces switch sides! Costs one [b]swap charge[/b]: +1 per cleared line (+1 extra on Harmony, max 3 in reserve), at most 1 swap per piece. Status shown in the HUD under Balance.\n• ESC or gamepad Start: Pause\n\nGamepads are supported; keys can be remapped in the settings.\n[i]If a controller disconnects (battery dead), the game pauses automatically.[/i]";
		// The modes page names each mode as the menu tiles above do, with a [b]-wrapped title per
		// bullet. The sprint range 1-120 minutes matches the sprint overlay buttons.
		en["[center][font_size=20]🏁 Spielmodi[/font_size][/center]\n\n• [b]Marathon:[/b] Endlos mit steigendem Tempo. Start-Takt (erspielbar!), Level-Layout und Hintergrund wählbar.\n• [b]Sprint:[/b] Maximale Punkte in 1-120 Minuten.\n• [b]Daily Challenge:[/b] Jeden Tag weltweit dieselben Steine und dasselbe Ziel — mit Welt-Quote der Schaffer.\n• [b]🧘 Zen:[/b] Ohne Game Over — eine volle Seite wird sanft geleert. Üben im Fluss; Linien zählen fürs Community-Ziel.\n• [b]Herausforderung:[/b] Eigene Regeln + teilbarer Seed — gleicher Seed, gleiches Spiel: fordere deine Freunde heraus!\n• [b]⚡ Live-Match:[/b] Online → Code teilen, beide BEREIT, gleichzeitig dieselben Steine — mit Live-Blick aufs Gegnerfeld!\n• [b]👻 Geist-Duell:[/b] Nimm ein Duell oder Replay an — der fremde Lauf spielt als Mini-Feld synchron neben dir.\n• [b]🏠 Couch-Modus:[/b] Split-Screen oder Hot Seat, 2-4 Spieler an einem Rechner.\n• [b]⚡ Versus-Angriff:[/b] Im lokalen Mehrspieler verschieben deine Doppel-/Dreifach-Clears die [b]gegnerische[/b] Mittellinie! (im Startmenü abschaltbar)\n\n[i]Tipp: Höherer Start-Takt bringt mehr Punkte pro Linie.[/i]"] = "[center][font_size=20]🏁 Game Modes[/font_size][/center]\n\n• [b]Marathon:[/b] Endless with rising speed. Starting tempo (earned!), level layout and background selectable.\n• [b]Sprint:[/b] Score as many points as you can in 1-120 minutes.\n• [b]Daily Challenge:[/b] The same pieces and the same objective worldwide — with a global clear rate.\n• [b]🧘 Zen:[/b] No game over — a full side is gently cleared. Practice in flow; lines feed the community goal.\n• [b]Challenge:[/b] Custom rules + shareable seed — same seed, same game: challenge your friends!\n• [b]⚡ Live match:[/b] Online → share a code, both press READY, identical pieces at the same time — with a live view of your opponent's field!\n• [b]👻 Ghost duel:[/b] Accept a duel or replay — the other run plays as a mini field in sync beside you.\n• [b]🏠 Couch mode:[/b] Split screen or hot seat, 2-4 players on one machine.\n• [b]⚡ Versus Attack:[/b] In local multiplayer, your double/triple clears shift your [b]opponent's[/b] middle line! (can be turned off in the start menu)\n\n[i]Tip: A higher starting tempo earns more points per line.[/i]";
		en["Feedback geben"] = "Send Feedback";
		// Two lines: a question line, then the note that feedback opens as an email draft. The "📧
		// Per E-Mail senden" button just below uses the same wording.
		en["Was gefällt dir? Was nervt? Was fehlt?\nDein Feedback öffnet sich als E-Mail-Entwurf."] = "What do you like? What bugs you? What's missing?\nYour feedback will open as an email draft.";
		en["Dein Feedback..."] = "Your feedback...";
		en["📧 Per E-Mail senden"] = "📧 Send via Email";
		// The warm-up overlay. The bullet separators "•" and the two-space padding around them are
		// part of the key and are copied into the value so the line reads the same.
		en["🎮 Aufwärm-Spiel: ALLE ziehen am SELBEN Stein!\nController: beliebige Taste zum Mitspielen  •  Steuerung wie im Spiel (W / D-Pad hoch = Hard Drop)  •  F1 beendet"] = "🎮 Warm-up game: EVERYONE pulls on the SAME piece!\nController: press any button to join in  •  Controls as in the main game (W / D-Pad Up = Hard Drop)  •  F1 to quit";

		// ---- MainMenu: Tageszeit-Grüße ----
		en["Gute Nacht, {0}!"] = "Good night, {0}!";
		en["Guten Morgen, {0}!"] = "Good morning, {0}!";
		en["Schönen Tag, {0}!"] = "Have a nice day, {0}!";
		en["Guten Abend, {0}!"] = "Good evening, {0}!";

		// ---- MainMenu: weitere Texte ----
		en["Vergleich ab 5 Online-Spielern"] = "Comparison from 5 online players";
		en["Online-Funktionen aus · Spielstand lokal"] = "Online features off · progress stored locally";
		en["🔗 Community verbunden · Spielstand lokal"] = "🔗 Community connected · progress stored locally";
		en["🔐 Konto: {0} · Online-Werte geräteübergreifend"] = "🔐 Account: {0} · online data cross-device";
		en["📡 Offline · alles wird lokal gespeichert"] = "📡 Offline · everything is stored locally";
		en["Online-Funktionen deaktiviert (⋯-Menü)"] = "Online features disabled (⋯ menu)";
		// A variant of the parenthesised offline note near the top. The radio emoji and missing
		// parentheses make it a different key, and its English ends in "will sync later".
		en["📡 Offline — zählt lokal, wird nachgemeldet"] = "📡 Offline — counting locally, will sync later";
		en["📡 Gerade offline — sobald Verbindung besteht, wieder verfügbar."] = "📡 Currently offline — available again once connected.";
		// The value adds a lock emoji that the key does not have. The key must remain the exact
		// German text for the lookup to hit.
		en["In den Datenschutz-Einstellungen (⋯-Menü) deaktiviert."] = "🔒 Disabled in the privacy settings (⋯ menu).";
		en["Geht direkt an den Entwickler — mit deinem Spielernamen."] = "Goes straight to the developer — with your player name.";
		en["Eine Stimme pro Spieler, Umentscheiden erlaubt."] = "One vote per player, changing your mind is allowed.";
		en["🌟 Noch {0}h {1:D2}m"] = "🌟 {0}h {1:D2}m left";
		en["Spiel beenden?"] = "Quit game?";
		en["DuoFall wirklich beenden?"] = "Really quit DuoFall?";
		en["❌ Beenden"] = "❌ Quit";
		en["Weiterspielen"] = "Keep playing";
		en["🌍 Online-Funktionen (Community-Ziel, Voting)"] = "🌍 Online features (community goal, voting)";
		// Two-line tooltip: the newline is kept, and the parenthesised list of what is not sent
		// stays on the second line.
		en["Sendet anonym Linien-Zähler und Duo-Wert an den DuoFall-Server\n(zufällige Geräte-ID, keine E-Mail, kein Konto). Abschalten = rein lokal spielen."] = "Anonymously sends line counters and Duo score to the DuoFall server\n(random device ID, no email, no account). Turn off to play fully local.";
		en["👋 Kurz vorweg: Deine Daten"] = "👋 One thing first: your data";
		en["✔ Alles klar, los geht's!"] = "✔ Got it, let's go!";
		// The German capital emphasis on "DIESEM" carries over as "THIS". The ⋯ symbol refers to
		// the menu that the other privacy entries also name.
		en["DuoFall läuft komplett ohne Konto. Dein Spielstand bleibt auf DIESEM Gerät. Zwei optionale Online-Funktionen kannst du hier (und jederzeit im ⋯-Menü) an- oder abschalten:"] = "DuoFall runs entirely without an account. Your progress stays on THIS device. Two optional online features can be toggled here (and any time in the ⋯ menu):";
		en["🌍 Community-Funktionen (empfohlen)"] = "🌍 Community features (recommended)";
		// The longest consent text. Its list of sent data (device ID, game numbers, replays, name
		// only on shared content, IPs as hashes) matches the privacy policy entry further down.
		en["Zählt deine Linien zum weltweiten Community-Ziel, vergleicht deinen Duo-Wert und sichert deine Replays (Zugfolgen) zur Fehlersuche im Server-Archiv. Gesendet werden zufällige Geräte-ID + Spielzahlen; dein selbstgewählter Spielername erscheint nur an Inhalten, die du aktiv teilst. Keine E-Mail, kein Tracking; IPs speichern wir nur als Hash."] = "Counts your lines toward the worldwide community goal, compares your Duo score and archives your replays (move sequences) server-side for debugging. Sent: random device ID + game numbers; your chosen player name only appears on content you actively share. No email, no tracking; IPs are stored as hashes only.";
		en["🌦️ Echtwetter-Hintergrund"] = "🌦️ Real-weather background";
		en["Passt den Spielhintergrund an dein echtes Wetter an. Fragt dafür Standort (grob, per IP) und Wetter bei externen Diensten ab. Standard: aus."] = "Matches the game background to your real weather. Queries approximate location (via IP) and weather from external services. Default: off.";
		en["💾 Alpha: Spielstand lokal (Konten folgen)"] = "💾 Alpha: progress stored locally (accounts coming)";
		en["Kein Profil gewählt"] = "No profile selected";
		// {0} fills the progress before the literal "/50", e.g. 37 gives "(37/50)". The 50 is
		// fixed text matching the suggestion unlock on the numbers guide page.
		en["🔓 Ab 50 geklärten Linien ({0}/50) — spiel dich erst ein!"] = "🔓 Unlocks at 50 cleared lines ({0}/50) — play a bit first!";
		// The same pattern with a literal 10, matching the voting unlock on the numbers guide
		// page.
		en["🔓 Ab 10 geklärten Linien ({0}/10)"] = "🔓 Unlocks at 10 cleared lines ({0}/10)";
		en["💡 Nichts dabei? Reiche deine eigene Idee ein!"] = "💡 Nothing for you? Submit your own idea!";
		// "Takt" is translated as "tempo" in this and every following tempo entry, keeping the
		// term consistent with the guide pages.
		en["Start-Takt (höher = schneller & mehr Punkte):"] = "Starting tempo (higher = faster & more points):";
		en["Start-Takt:"] = "Starting tempo:";
		en["Takt {0}"] = "Tempo {0}";
		// Repeats the previous key with an identical value. The indexer replaces the entry with
		// the same text, so the table is unchanged.
		en["Takt {0}"] = "Tempo {0}";
		// Two placeholders: {0} is the target tempo and {1} the best reached so far. 6 and 4 give
		// "Reach tempo 6 in a game to start here (so far: tempo 4)."
		en["Erreiche Takt {0} in einer Partie, um hier zu starten (bisher: Takt {1})."] = "Reach tempo {0} in a game to start here (so far: tempo {1}).";
		en["🎬 Replays — deine Partien"] = "🎬 Replays — your games";
		en["Jede Einzelspieler-Partie wird als Zugfolge aufgezeichnet (Seed + Züge — der Score ergibt sich beim Abspielen, fälschungssicher). ESC beendet die Wiedergabe."] = "Every single-player game is recorded as a move sequence (seed + moves — the score emerges on playback, tamper-proof). ESC ends playback.";
		// The English value drops the German clock word "Uhr" but keeps {0}, {1} and {2:N0} in
		// order. For example, two text arguments and 48210 end in "— 48,210 points".
		en["{0} {1} Uhr — {2:N0} Punkte"] = "{0} {1} — {2:N0} points";
		en["Noch keine Replays — spiele erst eine Einzelspieler-Partie zu Ende."] = "No replays yet — finish a single-player game first.";
		en["▶ Ansehen"] = "▶ Watch";
		en["Community-Replays ansehen"] = "Browse community replays";
		en["Teilen"] = "Share";
		en["Lade hoch..."] = "Uploading...";
		en["✔ Geteilt! Andere können deinen Lauf jetzt ansehen."] = "✔ Shared! Others can watch your run now.";
		en["Teilen fehlgeschlagen — bitte später erneut versuchen."] = "Sharing failed — please try again later.";
		en["Datei nicht lesbar."] = "File not readable.";
		en["Community-Replays"] = "Community Replays";
		en["Läufe anderer Spieler — direkt im Spiel ansehen. Jede Datei ist integritätsgeprüft; der Score entsteht beim Abspielen."] = "Runs from other players — watch them in-game. Every file is integrity-checked; the score emerges on playback.";
		en["Lade Liste..."] = "Loading list...";
		en["Community-Replays derzeit nicht erreichbar."] = "Community replays currently unavailable.";
		en["Noch keine geteilten Läufe — sei die/der Erste! (🌐 Teilen im Replay-Dialog)"] = "No shared runs yet — be the first! (🌐 Share in the replay dialog)";
		en["Lade Replay..."] = "Loading replay...";
		en["Warte auf deine Datenschutz-Bestätigung"] = "Waiting for your privacy confirmation";
		en["💬 Feedback / Kontakt"] = "💬 Feedback / Contact";
		en["📄 Datenschutzerklärung"] = "📄 Privacy Policy";
		en["📄 Datenschutzerklärung lesen"] = "📄 Read privacy policy";
		// The privacy policy is a single key. The value keeps every [b] heading and bullet in the
		// same order, so the rights, retention and weather sections line up with the German text.
		// Any edit to the German policy creates a new key that needs its own English value.
		en["[b]Datenschutzerklärung — DuoFall (Alpha)[/b]\n\n[b]Verantwortlicher:[/b] das DuoFall-Team („wir“) · Kontakt über den 💬-Knopf im Hauptmenü; vollständige Anbieter-Angaben stehen im jeweiligen Store-Eintrag.\n\n[b]Grundsatz:[/b] DuoFall läuft ohne Konto. Dein Spielstand (Statistiken, Erfolge, Duo-Turm, Replays) liegt lokal auf deinem Gerät. Online-Funktionen sind freiwillig und erst nach deiner Bestätigung aktiv.\n\n[b]Wenn Online-Funktionen aktiv sind, senden wir an unseren Server (spielserver.example):[/b]\n• eine zufällige Geräte-ID (kein Bezug zu deiner Person)\n• Spielzahlen: geklärte Linien (Community-Ziel), Duo-Wert-Schnitt (Vergleich)\n• Replays deiner Partien (Steinfolge + Züge) — automatisch ins nicht-öffentliche Archiv (Fehlersuche, Betrugs-Prüfung; Löschung nach 180 Tagen). Nur wenn DU teilst, wird ein Replay öffentlich sichtbar — dann mit deinem selbstgewählten Spielernamen.\n• Inhalte, die du aktiv sendest: Vorschläge, Feedback, Abstimmungen (mit Spielername + Geräte-ID)\n\n[b]Optionales Online-Konto (Profil):[/b] Wenn du eins erstellst, speichern wir E-Mail-Adresse, deinen Anzeigenamen und das Passwort ausschließlich als sicheren Hash (niemals im Klartext). Das Konto verknüpft deine Geräte-ID geräteübergreifend. Löschung jederzeit auf Zuruf (💬-Knopf).\n\n[b]IP-Adressen[/b] verarbeiten wir technisch bedingt beim Serverkontakt und speichern sie ausschließlich als nicht umkehrbaren Hash (Spam-Schutz).\n\n[b]Wetter-Funktion (Standard: AUS):[/b] Fragt auf Wunsch deinen ungefähren Standort (per IP) und das Wetter bei externen Diensten ab — nur zur Hintergrund-Gestaltung, keine Speicherung bei uns.\n\n[b]Deine Rechte:[/b] Auskunft, Berichtigung, Löschung. Schick uns über den 💬-Knopf deinen Spieler-Tag (steht im Profil) — wir löschen alle zugehörigen Serverdaten.\n\n[b]Keine Weitergabe[/b] an Dritte, keine Werbe-Tracker, keine Analyse-SDKs."] = "[b]Privacy Policy — DuoFall (Alpha)[/b]\n\n[b]Controller:[/b] the DuoFall team (\"we\") · contact via the 💬 button in the main menu; full provider details are listed on the respective store page.\n\n[b]Principle:[/b] DuoFall runs without an account. Your progress (statistics, achievements, Duo Tower, replays) lives locally on your device. Online features are optional and only active after your confirmation.\n\n[b]With online features enabled, we send to our server (spielserver.example):[/b]\n• a random device ID (no link to your person)\n• game numbers: cleared lines (community goal), Duo score average (comparison)\n• replays of your games (piece sequence + moves) — automatically into the non-public archive (debugging, cheat checks; deleted after 180 days). Only when YOU share does a replay become publicly visible — then with your chosen player name.\n• content you actively send: suggestions, feedback, votes (with player name + device ID)\n\n[b]Optional online account (profile):[/b] If you create one, we store your email address, display name, and the password exclusively as a secure hash (never in plain text). The account links your device ID across devices. Deletion any time on request (💬 button).\n\n[b]IP addresses[/b] are processed technically during server contact and stored exclusively as irreversible hashes (spam protection).\n\n[b]Weather feature (default: OFF):[/b] On request, queries your approximate location (via IP) and the weather from external services — only for background styling, nothing stored by us.\n\n[b]Your rights:[/b] access, correction, deletion. Send us your player tag (shown in your profile) via the 💬 button — we delete all associated server data.\n\n[b]No sharing[/b] with third parties, no ad trackers, no analytics SDKs.";
		en["Neueste zuerst"] = "Newest first";
		en["Beste Punkte"] = "Best score";
		en["Bester Duo-Wert"] = "Best Duo score";
		en["Spielername filtern..."] = "Filter by player name...";
		en["Kein Treffer für diesen Filter."] = "No match for this filter.";
		en["📨 Kontakt & Feedback"] = "📨 Contact & Feedback";
		en["👋 Willkommen in der DuoFall-Alpha!"] = "👋 Welcome to the DuoFall alpha!";
		en["Kandidaten durchsuchen..."] = "Search candidates...";
		en["📰 Alle Neuigkeiten"] = "📰 All news";
		en["⚔️ Herausforderung annehmen"] = "⚔️ Accept challenge";
		en["Abbrechen"] = "Cancel";
		en["Füge den Duell-Code deines Freundes ein (aus seinem Spielende-Screen). Ihr spielt exakt dieselben Steine — schlag seine Punktzahl!"] = "Paste your friend's duel code (from their game-over screen). You play exactly the same pieces — beat their score!";
		// "DUO1:" and "DUEL-" are literal code formats and stay verbatim, so the example in the
		// message matches what players paste.
		en["Das ist kein gültiger Duell-Code (Format: DUO1:... oder DUEL-...)."] = "That's not a valid duel code (format: DUO1:... or DUEL-...).";
		en["Hole Duell-Daten..."] = "Fetching duel data...";
		en["Duell nicht gefunden — schon entschieden, abgelaufen oder Tippfehler?"] = "Duel not found — already decided, expired, or a typo?";
		en["Lade deine Online-Duelle..."] = "Loading your online duels...";
		// The value adds a scroll emoji that the key does not have. The lookup still depends only
		// on the German text.
		en["Noch keine Online-Duelle — erstelle eins nach einer Partie!"] = "📜 No online duels yet — create one after a game!";
		en["Deine Online-Duelle:"] = "Your online duels:";
		// The literal "DUEL-" prefix before {0} mirrors the code format in the invalid-code
		// message. {1} is the stake, so "AB12" and 20 give "DUEL-AB12 · stake 20 · waiting for
		// opponent".
		en["⏳ DUEL-{0} · Einsatz {1} · wartet auf Gegner"] = "⏳ DUEL-{0} · stake {1} · waiting for opponent";
		en["🤝 Unentschieden gegen {0}"] = "🤝 Draw against {0}";
		// {0} and {1} sit side by side with no separator. The two suffix entries just below start
		// with " · ", so they carry their own spacing when placed in that slot.
		en["🏆 Gewonnen gegen {0}{1}"] = "🏆 Won against {0}{1}";
		// The leading space and middle dot are part of the key and are mirrored in the value. {0}
		// gives e.g. " · 🏅 +15 bonus".
		en[" · 🏅 +{0} Prämie"] = " · 🏅 +{0} bonus";
		en[" · Prämie verfallen"] = " · bonus forfeited";
		en["❌ Verloren gegen {0}"] = "❌ Lost against {0}";
		en["Offene Duelle:"] = "Open duels:";
		en["Spieler suchen..."] = "Search player...";
		// The leading space is part of the key. It is kept in the value so the text still reads
		// correctly when joined onto a name.
		en[" (deins)"] = " (yours)";
		en["⚔️ Antreten"] = "⚔️ Take on";
		en["Keine offenen Duelle — erstelle nach einer Partie das erste! (🌐 Online-Duell)"] = "No open duels — create the first one after a game! (🌐 Online duel)";
		en["Kein Treffer für diese Suche."] = "No match for this search.";
		en["Lade offene Duelle..."] = "Loading open duels...";
		en["Brett derzeit nicht erreichbar."] = "Board currently unavailable.";
		en["Online-Funktionen aus — Brett nicht verfügbar."] = "Online features off — board unavailable.";
		en["— oder Code direkt eingeben: —"] = "— or enter a code directly: —";
		en["⚔️ Bereit?"] = "⚔️ Ready?";
		en["Bereit — los!"] = "Ready — go!";
		en["Noch nicht"] = "Not yet";
		// Five placeholders across four lines: opponent, target score with N0, stake, bonus
		// coverage and starting tempo. The value keeps indices 0–4 in the same order of lines.
		en["Gegner: {0}\nZiel: {1:N0} Punkte schlagen\nEinsatz: {2} Linien (Prämien-Deckung: {3} Linien)\nStart-Takt: {4}"] = "Opponent: {0}\nGoal: beat {1:N0} points\nStake: {2} lines (bonus coverage: {3} lines)\nStarting tempo: {4}";
		en["Ziel: {0:N0} Punkte schlagen\nStart-Takt: {1}\nGleiche Steine, gleiches Layout — faire Bedingungen."] = "Goal: beat {0:N0} points\nStarting tempo: {1}\nSame pieces, same layout — fair conditions.";
		en["Zen\nOhne Game Over"] = "Zen\nNo game over";
		// The minus sign before 5 is the character used in the key, not a hyphen. The English
		// copies it, and the text notes that Zen runs stay off the leaderboard and tower.
		en["Übungsraum: Läuft eine Seite voll, wird sie sanft geleert (−5 % Punkte) — kein Tod, kein Druck. Zählt nicht für Bestenliste/Turm."] = "Practice space: if a side fills up it's gently cleared (−5% points) — no death, no pressure. Doesn't count for leaderboard/tower.";
		en["⚔️ Duell starten"] = "⚔️ Start duel";
		en["⚔️ Duell-Code einlösen (von einem Freund)"] = "⚔️ Redeem duel code (from a friend)";
		en["Nachspielen: exakt dieselben Steine, schlag die Punktzahl dieses Laufs!"] = "Replay it yourself: exactly the same pieces — beat this run's score!";
		en["Dieses Replay trägt noch nicht alle Duell-Daten (zu altes Format)."] = "This replay doesn't carry all duel data yet (format too old).";
		en["Anklicken: alle Neuigkeiten lesen"] = "Click to read all news";
		en["Ansehen, abstimmen oder eigene Idee einreichen."] = "Browse, vote, or submit your own idea.";
		en["🏆 Bestenliste"] = "🏆 Leaderboard";
		// Leaderboard caption. "proof replay" and "▶" tie into the "Beleg-Replay ansehen" tooltip
		// further down.
		en["Jeder Eintrag ist durch ein nachspielbares Replay belegt — ▶ zeigt dir den Lauf."] = "Every entry is backed by a replayable proof — ▶ shows you the run.";
		en["Bestenliste derzeit nicht erreichbar."] = "Leaderboard currently unavailable.";
		en["Noch keine Einträge — spiel dich auf Platz 1!"] = "No entries yet — play your way to #1!";
		en["Dein Rang: #{0}"] = "Your rank: #{0}";
		en["Beleg-Replay ansehen"] = "Watch the proof replay";
		en["Herausforderung"] = "Challenge";
		en["DuoVerify: Lauf in Sekunden nachsimulieren und prüfen — dein Urteil wird automatisch an die Liste gemeldet (✅)"] = "DuoVerify: re-simulate and check the run in seconds — your verdict is reported to the board automatically (✅)";
		// The legend keeps all three status symbols (✅, ☑, ⏳) in the same order, so it lines up
		// with the list entries that use them.
		en["✅ = unabhängig nachgeprüft · ☑ = Server-geprüft · ⏳ = offen (jedes ⚡ hilft!)"] = "✅ = independently verified · ☑ = server-checked · ⏳ = pending (every ⚡ helps!)";
		// The two leading spaces and the emoji are part of the key. The abbreviation "L." becomes
		// "li.", e.g. 42 gives "  📏 42 li.".
		en["  📏 {0} L."] = "  📏 {0} li.";
		en["🏅 Beitragende"] = "🏅 Contributors";
		en["🏅 Beitragende — Community-Ziel"] = "🏅 Contributors — community goal";
		en["Jede geklärte Linie zahlt aufs gemeinsame Ziel ein — hier stehen die fleißigsten Helfer."] = "Every cleared line feeds the shared goal — these are the busiest helpers.";
		en["Liste derzeit nicht erreichbar."] = "List currently unavailable.";
		en["Noch keine Einträge — kläre die erste Linie!"] = "No entries yet — clear the first line!";
		en["Anonym"] = "Anonymous";
		// {2:0.#} is a custom format with at most one decimal, dropping a trailing zero: 12.34
		// gives 12.3 and 12.0 gives 12. Unlike P it does not multiply by 100, so the argument is
		// already a percentage and the % sign is literal text.
		en["🌍 {0:N0} / {1:N0} Linien ({2:0.#} %) — 🟢 live"] = "🌍 {0:N0} / {1:N0} lines ({2:0.#} %) — 🟢 live";
		en["Linien"] = "Lines";
		en["% vom Ziel"] = "% of goal";
		en["Dein Rang: #{0} — {1:N0} Linien"] = "Your rank: #{0} — {1:N0} lines";
		// The floor range 31–40 uses an en dash. It is literal text copied unchanged into the
		// value.
		en["☁️ Anbau (Etagen 31–40): schaltet die Community gemeinsam frei — als kommendes Community-Ziel."] = "☁️ Annex (floors 31–40): unlocked together by the community — as an upcoming community goal.";
		en["Anklicken: alle Taktik-Tipps im Handbuch lesen"] = "Click to read all tactics tips in the manual";
		// The short tips from here on each condense a paragraph of the tactics page below. Their
		// numbers (4 pieces, 4 seconds, +20 %, 1.5 s) match the guide pages.
		en["Die Vorschau gilt für OBEN UND UNTEN — wer zuerst setzt, bekommt den Stein."] = "The preview feeds TOP AND BOTTOM — whoever locks first gets the piece.";
		en["Harmonie: erst BEIDE Abbauten vorbereiten, dann klären — 4 Steine Zeit."] = "Harmony: set up BOTH clears first, then clear — you have 4 pieces.";
		en["Stapel an der Mittellinie zusammenwachsen lassen = goldene Doppel-Linie."] = "Let the stacks meet at the middle line = golden double line.";
		en["Resonanz: die Spiegelreihe drüben füllen, DANN klären — jede Zelle zahlt."] = "Resonance: fill the mirror row across, THEN clear — every cell pays.";
		en["Der Tausch rettet Steine, die auf der falschen Seite gelandet sind."] = "The swap rescues pieces that ended up on the wrong side.";
		en["Höherer Takt = mehr Punkte pro Linie. Duelle gewinnt der Mutigere."] = "Higher tempo = more points per line. Duels favor the brave.";
		en["Ein bewusster Mittellinien-Schub schafft Platz — Timing ist alles."] = "A deliberate middle-line push makes room — timing is everything.";
		en["⚔️ Nach dem Spiel: ›Herausfordern‹ kopiert einen Duell-Code — gleiche Steine, Freund schlagen!"] = "⚔️ After the game: 'Challenge' copies a duel code — same pieces, beat your friend!";
		en["🌬️ 4 Sekunden innehalten, dann klären: Stille gibt +20 % auf den Clear."] = "🌬️ Pause 4 seconds, then clear: Stillness grants +20% on that clear.";
		// The German "1,5 s" becomes "1.5s" in English; the decimal separator is literal text
		// here, not a format specifier.
		en["🤝 Beide Seiten binnen 1,5 s setzen = Gleichklang-Bonus. Beidhändig denken!"] = "🤝 Lock both sides within 1.5s = Unison bonus. Think two-handed!";
		// The tactics page keeps the [center]/[font_size=20] heading and one [b] title per
		// paragraph. The German single guillemets around "Herausfordern" become straight quotes
		// around "Challenge", matching the short duel tip above.
		en["[center][font_size=20]💡 Taktik-Tipps[/font_size][/center]\n\n[b]🔮 Die Vorschau gilt für BEIDE Felder:[/b] Es gibt EINEN Steinvorrat — der nächste Stein geht an die Seite, die zuerst setzt. Wer vorausplant, ›reserviert‹ sich den passenden Stein für das richtige Feld!\n\n[b]⚖️ Harmonie vorbereiten:[/b] Baue BEIDE Abbauten fertig, BEVOR du den ersten klärst — das 4-Steine-Fenster läuft schneller ab, als man denkt.\n\n[b]🪞 Resonanz planen:[/b] Fülle erst die Spiegelreihe (gleicher Abstand, andere Seite) fast voll, DANN kläre drüben — jede gespiegelte Zelle zahlt mit.\n\n[b]🔄 Tausch als Rettung:[/b] Der Tausch wirft beide Steine frisch von den Enden ein. Perfekt, wenn ein Stein oben nutzlos, unten aber ideal wäre. Harmonien laden ihn auf.\n\n[b]🥁 Mut zum Takt:[/b] Höherer Takt bringt mehr Punkte pro Linie — Duelle gewinnt Risiko, nicht Vorsicht.\n\n[b]⚡ Die Linie als Werkzeug:[/b] Ein bewusster Mittellinien-Schub kann Platz schaffen, wenn die volle Seite gleich abräumt — Timing ist alles.\n\n[b]⚔️ Geheimtipp Duell:[/b] Nach jedem Spielende kopiert ›Herausfordern‹ einen Duell-Code für Freunde — exakt dieselben Steine, wer schafft mehr Punkte?"] = "[center][font_size=20]💡 Tactics Tips[/font_size][/center]\n\n[b]🔮 The preview feeds BOTH fields:[/b] There is ONE piece supply — the next piece goes to whichever side locks first. Plan ahead and you 'reserve' the right piece for the right field!\n\n[b]⚖️ Prepare your Harmony:[/b] Set up BOTH clears BEFORE you take the first one — the 4-piece window runs out faster than you think.\n\n[b]🪞 Plan your Resonance:[/b] Fill the mirror row (same distance, other side) almost full FIRST, then clear across — every mirrored cell pays out.\n\n[b]🔄 The swap as a lifesaver:[/b] Swapping re-enters both pieces fresh from the ends. Perfect when a piece is useless up top but ideal below. Harmonies recharge it.\n\n[b]🥁 Dare the tempo:[/b] A higher tempo pays more points per line — duels are won by risk, not caution.\n\n[b]⚡ The line as a tool:[/b] A deliberate middle-line push can make room right before your full side clears — timing is everything.\n\n[b]⚔️ Insider tip — duels:[/b] After every game, 'Challenge' copies a duel code for friends — exactly the same pieces, who scores more?";
		// The credits block keeps its three heading colours, its font sizes and [center] wrapping.
		// Only the headings and the closing thanks line are translated; the listed names are
		// copied unchanged.
		en["[center][font_size=26][color=#ffd27a]DuoFall[/color][/font_size]\n[font_size=13][color=#99a5b5]Alpha[/color][/font_size]\n\n[font_size=17][color=#8cd0ff]Entwicklung & Design[/color][/font_size]\nAlex Muster aka [b]pixelfox[/b]\n\n[font_size=17][color=#ffb878]Testing[/color][/font_size]\nAnna · Ben · Clara · David · Emil\n\n[font_size=17][color=#ffd27a]Engine[/color][/font_size]\nGodot Engine (MIT)\n\n[i]Danke an alle, die mittesten - die Liste wächst.[/i][/center]"] = "[center][font_size=26][color=#ffd27a]DuoFall[/color][/font_size]\n[font_size=13][color=#99a5b5]Alpha[/color][/font_size]\n\n[font_size=17][color=#8cd0ff]Development & Design[/color][/font_size]\nAlex Muster aka [b]pixelfox[/b]\n\n[font_size=17][color=#ffb878]Testing[/color][/font_size]\nAnna · Ben · Clara · David · Emil\n\n[font_size=17][color=#ffd27a]Engine[/color][/font_size]\nGodot Engine (MIT)\n\n[i]Thanks to everyone testing - the list keeps growing.[/i][/center]";
		en["Willkommen bei DuoFall"] = "Welcome to DuoFall";
		en["Los geht's!"] = "Let's go!";
		// The text promises four questions. The experience, name, sound and weather prompts that
		// follow in this group are four entries.
		en["Vier kurze Fragen, dann geht es los —\nalles lässt sich später in den Optionen ändern."] = "Four quick questions and you're in —\neverything can be changed later in the options.";
		en["Wie viel Erfahrung hast du mit Tetris-Spielen?"] = "How much Tetris experience do you have?";
		en["Ich bin neu dabei"] = "I'm new to this";
		en["Ich kenne mich aus"] = "I know my way around";
		en["Turnier-/Profi-Niveau"] = "Tournament / pro level";
		// DAS and ARR stay as abbreviations in both languages. The per-player handling entries
		// further down use the same terms with "0 = global".
		en["Profi-Tipp: DAS/ARR stellst du unter Optionen → Steuerung millisekundengenau ein."] = "Pro tip: fine-tune DAS/ARR down to the millisecond under Options → Controls.";
		en["Wie dürfen wir dich nennen?"] = "What should we call you?";
		// Placeholder text for the name field. An empty name means anonymous, which matches
		// "Anonym" → "Anonymous" in the contributors list.
		en["Leer lassen = anonym"] = "Leave empty = anonymous";
		en["Wie soll DuoFall klingen?"] = "How should DuoFall sound?";
		en["Ruhig & meditativ (Empfehlung)"] = "Calm & meditative (recommended)";
		en["Energisch"] = "Energetic";
		en["Ohne Musik"] = "No music";
		en["Echtwetter-Hintergrund (nutzt grobe IP-Ortung)"] = "Real-weather background (uses coarse IP location)";
		en["Dein Spielhintergrund folgt dann Tageszeit und echtem Wetter."] = "Your game background will follow the time of day and the real weather.";
		en["Anklicken: Marathon starten und den Platz holen"] = "Click to start a Marathon and claim that rank";
		en["Jemand"] = "Someone";
		// Three placeholders: your score, the chaser's name and the chaser's score, both scores
		// with N0. 52340, a name and 49800 give "…with 52,340 — … is chasing you at 49,800."
		en["🏅 Du führst den Marathon mit {0:N0} an — {1} ist dir mit {2:N0} auf den Fersen."] = "🏅 You lead the Marathon with {0:N0} — {1} is chasing you at {2:N0}.";
		// Same layout as the leading-player text, but {1} is a rank number and {2:N0} the score to
		// beat.
		en["🏅 {0} ist im Marathon besser als du — hol dir Platz {1} mit über {2:N0} Punkten!"] = "🏅 {0} is ahead of you in Marathon — take rank {1} by scoring over {2:N0} points!";
		en["🏅 {0} ist im Marathon besser als du — ein Listenplatz braucht über {1:N0} Punkte!"] = "🏅 {0} is ahead of you in Marathon — a spot on the board takes over {1:N0} points!";

        // ---- Matches & Drehung ----
		en["Meine Matches"] = "My matches";
		// The rotation tip lists the kick order (sideways first, then away from the line). The
		// English keeps that order.
		en["Blockierte Drehung? Der Stein weicht selbst aus — erst seitlich, dann von der Linie weg."] = "Rotation blocked? The piece now dodges on its own — sideways first, then away from the line.";
		// ---- Optionen: Grafik-Abschnitt ----
		en["🖥️ Grafik"] = "🖥️ Graphics";
		// ---- Optionen: Tabs + Anzeige & Grafik ----
		en["🖥️ Anzeige & Grafik"] = "🖥️ Display & graphics";
		// Options tab labels keep their emoji prefixes, which are part of each key.
		en["🌍 Allgemein"] = "🌍 General";
		en["Hintergrund-Qualität"] = "Background quality";
		en["Automatisch"] = "Automatic";
		en["Voll"] = "Full";
		en["Ausgewogen"] = "Balanced";
		en["Sparsam (für schwache Geräte)"] = "Economy (for weak devices)";
		// The lowest quality tier. Its parenthesised explanation (still image) is part of the key
		// and is translated in the value.
		en["Möhre (Standbild, läuft auf allem)"] = "Potato (still image, runs on anything)";
		// Starts with " · " so it can follow other text directly. {0:0.#} shows at most one
		// decimal, e.g. 3.25 gives " · 3.3% of goal progress"; the percent sign is literal.
		en[" · {0:0.#} % vom Ziel-Fortschritt"] = " · {0:0.#}% of goal progress";
		// ---- Gruppenraum + Online-Turnier ----
		en["Gruppen-Raum (2-16 Spieler)"] = "Group room (2-16 players)";
		// "0 = global" is the rule shown to players: a zero DAS or ARR falls back to the global
		// setting. The two labels further down repeat it.
		en["DAS/ARR nur für diesen Spieler (0 = globale Einstellung)"] = "DAS/ARR just for this player (0 = global setting)";
		en["Per ▾ auswählen — neue Namen über ➕"] = "Pick via ▾ — add new names via ➕";
		en["➕ Neuer Spieler …"] = "➕ New player …";
		en["Neuer Spieler"] = "New player";
		en["Anlegen"] = "Create";
		en["Wie heißt der neue Mitspieler?"] = "What's the new player's name?";
		en["🔑 Gast mit eigenem Konto anmelden …"] = "🔑 Guest sign-in with own account …";
		en["Gast-Anmeldung"] = "Guest sign-in";
		en["Anmelden"] = "Sign in";
		en["Nur für diese Sitzung — es wird nichts auf diesem Gerät gespeichert."] = "For this session only — nothing is stored on this device.";
		en["E-Mail"] = "Email";
		en["Passwort"] = "Password";
		en["Melde an ..."] = "Signing in ...";
		en["Auf diesem Gerät angemeldet bleiben"] = "Stay signed in on this device";
		en["Bitte E-Mail und Passwort eingeben."] = "Please enter email and password.";
		en["Anmeldung fehlgeschlagen — bitte nochmal versuchen."] = "Sign-in failed — please try again.";
		en["🟢 live"] = "🟢 live";
		en["🔴 offline"] = "🔴 offline";
		en["📱 Gäste per QR-Code anmelden …"] = "📱 Guest sign-in via QR code …";
		en["Gäste per QR anmelden"] = "Guest sign-in via QR";
		en["Fertig"] = "Done";
		// The capital "DENSELBEN" carries over as "SAME" for emphasis. "#Tag" is kept as "#tag".
		en["Alle Mitspieler scannen DENSELBEN Code und melden sich am eigenen Handy an — mit E-Mail oder #Tag + Passwort. Das Passwort bleibt auf ihrem Gerät."] = "All players scan the SAME code and sign in on their own phone — with email or #tag + password. The password never leaves their device.";
		en["Erzeuge Code …"] = "Creating code …";
		en["Code: {0}"] = "Code: {0}";
		en["Angemeldet: —"] = "Signed in: —";
		// {0} is a count and {1} a list of names, e.g. 2 and two names give "Signed in (2): …".
		en["Angemeldet ({0}): {1}"] = "Signed in ({0}): {1}";
		en["Gäste auf diesem Gerät merken"] = "Remember guests on this device";
		en["Dein Beitrag: {0:N0} Linien · Platz {1}"] = "Your contribution: {0:N0} lines · rank {1}";
		en["🗳️ Ziel wählen"] = "🗳️ Vote next goal";
		en["Handling für {0}"] = "Handling for {0}";
		en["DAS (ms, 0 = global)"] = "DAS (ms, 0 = global)";
		en["ARR (ms, 0 = global)"] = "ARR (ms, 0 = global)";
		// {1:F0} and {2:F0} round to whole milliseconds: 133.6 gives "DAS 134 ms". The fixed-point
		// format accepts both integers and floating-point values.
		en["Wirksam für {0}: DAS {1:F0} ms · ARR {2:F0} ms"] = "Effective for {0}: DAS {1:F0} ms · ARR {2:F0} ms";
		// Three lines plus a parenthesised note. The F0 placeholders here are {0} and {1}, one
		// less than in the effective-handling line above, because no player name is inserted.
		en["Kommt vom Konto des Gasts:\nDAS {0:F0} ms · ARR {1:F0} ms\n(im eigenen Spiel unter Optionen → Steuerung änderbar)"] = "Comes from the guest's account:\nDAS {0:F0} ms · ARR {1:F0} ms\n(changeable in their own game under Options → Controls)";
		en["Alles klar"] = "Got it";
		en["Gruppen-Raum"] = "Group room";
		// The group-room rules: same pieces, run until all are done, the winner gets all lines.
		// The "Raum-Ergebnis" winner line further down restates the same credit.
		en["Alle spielen gleichzeitig dieselben Steine. Es läuft, bis ALLE durch sind — dann zählt der Score. Der Sieger bekommt die Linien aller Teilnehmer fürs Community-Ziel gutgeschrieben."] = "Everyone plays the same pieces at the same time. The match runs until EVERYONE is done — then score decides. The winner gets all players' lines credited to the community goal.";
		en["Neuen Raum erstellen"] = "Create a new room";
		en["Spieler (max.)"] = "Players (max.)";
		en["Spielzeit"] = "Play time";
		en["Bis alle durch sind"] = "Until everyone is done";
		en["2 Minuten"] = "2 minutes";
		en["3 Minuten"] = "3 minutes";
		en["5 Minuten"] = "5 minutes";
		en["10 Minuten"] = "10 minutes";
		en["Start-Takt"] = "Starting tempo";
		en["Sonderformen"] = "Special shapes";
		en["aktiv"] = "on";
		en["Raum erstellen"] = "Create room";
		en["Oder Raum-Code eingeben"] = "Or enter a room code";
		// "QK7PM" is a sample code and stays as is. Like the live-match sample "K7KWX", it has
		// five characters, matching the length rule in the code-entry message.
		en["z. B. QK7PM"] = "e.g. QK7PM";
		en["Beitreten"] = "Join";
		en["Erstelle Raum ..."] = "Creating room ...";
		en["Trete bei ..."] = "Joining ...";
		en["Server nicht erreichbar — gleich nochmal versuchen."] = "Server unreachable — try again in a moment.";
		en["Kein Raum mit diesem Code gefunden."] = "No room found with this code.";
		en["Dieser Raum ist schon voll."] = "This room is already full.";
		en["Dieser Raum spielt bereits."] = "This room is already playing.";
		en["Beitritt fehlgeschlagen — Code prüfen."] = "Join failed — check the code.";
		// The 5-character rule matches the live-match "Der Match-Code hat 5 Zeichen" message.
		en["Bitte den 5-stelligen Code eingeben."] = "Please enter the 5-character code.";
		en["Raum-Lobby"] = "Room lobby";
		en["Verlassen"] = "Leave";
		en["Code kopieren"] = "Copy code";
		en["Kopiert!"] = "Copied!";
		en["Spielzeit {0} Min"] = "Play time {0} min";
		// Leading separator entries such as this one and " · Sonderformen" below carry their own "
		// · ". {0} is the tempo, e.g. " · starting tempo 4".
		en[" · Start-Takt {0}"] = " · starting tempo {0}";
		en[" · Sonderformen"] = " · special shapes";
		en["Warte auf Mitspieler ..."] = "Waiting for players ...";
		en["{0}/{1} Spieler im Raum"] = "{0}/{1} players in the room";
		en["Der Host startet das Spiel."] = "The host starts the game.";
		en["Der Host hat die Lobby aufgelöst."] = "The host closed the lobby.";
		en["Start in {0} ..."] = "Starting in {0} ...";
		en["Raum {0}"] = "Room {0}";
		// {1:D2} pads seconds, so 2 and 5 give "Time left 2:05". Both arguments must be integers
		// for the D specifier.
		en["Restzeit {0}:{1:D2}"] = "Time left {0}:{1:D2}";
		en["Online-Turnier (4-16 Spieler)"] = "Online tournament (4-16 players)";
		en["Online-Turnier"] = "Online tournament";
		// The knockout rules: same pieces per pairing, score decides, and the champion earns all
		// lines. The champion messages further down restate the same credit.
		en["K.-o.-System: Jede Paarung spielt dieselben Steine, der Score entscheidet, Sieger rücken weiter. Der Turniersieger bekommt die Linien ALLER Matches fürs Community-Ziel."] = "Knockout bracket: each pairing plays the same pieces, score decides, winners advance. The champion earns the lines of ALL matches for the community goal.";
		en["Neues Turnier erstellen"] = "Create a new tournament";
		en["Teilnehmer (max.)"] = "Players (max.)";
		en["Spielzeit pro Match"] = "Time per match";
		en["⚖️ Abbauen rebalanciert die Mittellinie"] = "⚖️ Clearing rebalances the centerline";
		en["Turnier erstellen"] = "Create tournament";
		en["Oder Turnier-Code eingeben"] = "Or enter a tournament code";
		en["Erstelle Turnier ..."] = "Creating tournament ...";
		en["Kein Turnier mit diesem Code gefunden."] = "No tournament found for this code.";
		en["Dieses Turnier ist schon voll."] = "This tournament is already full.";
		en["Dieses Turnier läuft bereits."] = "This tournament is already running.";
		en["Turnier {0}"] = "Tournament {0}";
		en["Code zum Weitergeben: {0}"] = "Code to share: {0}";
		en["Kopieren"] = "Copy";
		en["Turnier verlassen"] = "Leave tournament";
		en["Lobby — {0} von {1} Teilnehmern"] = "Lobby — {0} of {1} players";
		// Four placeholders separated by middle dots: name, Duo score, best with N0, lines with
		// N0. 812, 31200 and 940 give "Duo 812 · Best 31,200 · 940 L".
		en["{0}  ·  Duo {1} · Best {2:N0} · {3:N0} L"] = "{0}  ·  Duo {1} · Best {2:N0} · {3:N0} L";
		// {0} is minutes per match and {1} the starting tempo. The draw rule with byes is literal
		// text.
		en["Regeln: {0} min pro Match · Start-Takt {1} · Auslosung zufällig, Freilose füllen auf."] = "Rules: {0} min per match · starting beat {1} · random draw, byes fill the bracket.";
		en["🎲 Auslosen & starten"] = "🎲 Draw & start";
		en["Runde {0} — läuft"] = "Round {0} — in progress";
		en["Runde {0}"] = "Round {0}";
		en["🏆 DU bist Turniersieger! Die Linien aller Matches gehen als dein Community-Beitrag ein."] = "🏆 YOU are the champion! The lines of all matches count as your community contribution.";
		en["🏆 Turniersieger: {0}"] = "🏆 Champion: {0}";
		en["▶️ Dein Match spielen (Runde {0})"] = "▶️ Play your match (round {0})";
		en["Dein Gegner wartet — gleiche Steine, der Score entscheidet."] = "Your opponent is waiting — same pieces, score decides.";
		en["Endmeldung abgegeben — warte auf den Gegner."] = "Final result submitted — waiting for your opponent.";
		en["Du bist nicht mehr im Rennen — zuschauen oder verlassen."] = "You're out of the running — watch or leave.";
		en["🏆 Turnier {0}"] = "🏆 Tournament {0}";
		en["🏆 Turnier {0} — Runde {1}"] = "🏆 Tournament {0} — round {1}";
		en["🏆 DU hast das Turnier gewonnen!"] = "🏆 YOU won the tournament!";
		en["Turnier beendet — Ergebnis im Hauptmenü."] = "Tournament over — results in the main menu.";
		en["Dein Match ist vorbei — Bracket im Hauptmenü verfolgen."] = "Your match is over — follow the bracket in the main menu.";
		en["Freilos — du bist eine Runde weiter!"] = "Bye — you advance a round!";
		en["Gegner {0}: {1:N0}"] = "Opponent {0}: {1:N0}";
		en["✅ Match gewonnen! Nächste Runde im Hauptmenü starten."] = "✅ Match won! Start the next round from the main menu.";
		en["Ausgeschieden — im Hauptmenü zuschauen oder verlassen."] = "Eliminated — watch or leave from the main menu.";
		en["Gegner ist fertig — dein Stand zählt bei deiner Endmeldung."] = "Your opponent has finished — your score counts once you submit yours.";
		en["Zeit! Dein Ergebnis steht — warten auf die anderen …"] = "Time! Your result is locked — waiting for the others …";
		en["Raum-Ergebnis"] = "Room result";
		// A results row: {0} rank, {1} name, {2:N0} points, {3} lines, e.g. "1. … — 48,210 points
		// · 152 lines".
		en["{0}. {1} — {2:N0} Punkte · {3} Linien"] = "{0}. {1} — {2:N0} points · {3} lines";
		en["Sieger: {0} — bekommt {1:N0} Linien fürs Community-Ziel gutgeschrieben"] = "Winner: {0} — gets {1:N0} lines credited to the community goal";
		en["Duo {0} · Best {1:N0} · {2:N0} L"] = "Duo {0} · best {1:N0} · {2:N0} L";
		en["Entfernen"] = "Remove";
		en["Du wurdest aus dem Raum entfernt."] = "You were removed from the room.";
		en["Nachricht ..."] = "Message ...";
		en["Senden"] = "Send";
		en["Lauf beenden & werten"] = "End run & score it";
		// {0} appears twice. Composite formatting allows repeating an index, and the value repeats
		// it too. The English moves the line breaks for its own wording but keeps five lines with
		// the blank line in second place.
		en["Gegen {0} läuft noch ein Match — Stand: Du {1:N0} : {2:N0}.\n\nDein Brett kann WIEDERHERGESTELLT werden: Deine Züge liegen\nauf dem Server und werden nachgespielt. Tust du nichts, gewinnt\n{0} nach ~2 Minuten Abwesenheit durch Aufgabe."] = "A match against {0} is still running — score: you {1:N0} : {2:N0}.\n\nYour board CAN BE RESTORED: your moves are on the server\nand will be replayed. If you do nothing, {0} wins by\nforfeit after ~2 minutes of absence.";
		en["Wieder einsteigen (Brett wiederherstellen)"] = "Rejoin (restore board)";
		en["Hole Spielstand ..."] = "Fetching game state ...";
		en["Spielstand gerade nicht abrufbar — gleich nochmal versuchen."] = "Game state unavailable right now — try again in a moment.";
		en["Spielstand unvollständig"] = "Game state incomplete";
		// The scoring page. Its worked example traces as 300 for a double × 2 harmony × 2 gold × 5
		// tempo = 6,000, and Stillness adds 20 % of that, 1,200. "6.000" and "1,5" in German
		// become "6,000" and "1.5"; these are literal text, not format items.
		en["[center][font_size=20]💰 Was ist was wert?[/font_size][/center]\n\n[b]Der Clear — alles multipliziert sich:[/b]\n• 1 Linie [b]100[/b] · 2 Linien [b]300[/b] · 3 Linien [b]500[/b] · DuoClear [b]800[/b]\n• × Harmonie-Kette: ×1,5 / ×2 / ×2,5 … bis [b]×4[/b] (Kette 6)\n• × [b]2[/b] bei Druckgold in der Linie\n• × dein [b]Takt[/b] — der große Hebel: dieselbe Linie zählt auf Takt 8 achtmal so viel wie auf Takt 1\n\n[b]Obendrauf — wird addiert, nichts verschluckt sich:[/b]\n• 🌬️ Stille: [b]+20 %[/b] auf genau diesen Clear (nach 4 s Innehalten)\n• 🤝 Gleichklang: [b]+40 × Takt[/b] sofort (beide Seiten binnen 1,5 s)\n• 🪞 Resonanz: [b]+12 × Takt je Spiegel-Paar[/b] · Vollresonanz ×3\n• Soft Drop +1, Hard Drop +2 je Zeile\n\n[b]Beispiel (Takt 5):[/b] Doppel-Clear mit Gold in Harmonie-Kette ×2:\n300 × 2 × 2 × 5 = [b]6.000[/b] — mit Stille davor sogar +1.200 obendrauf."] = "[center][font_size=20]💰 What is worth what?[/font_size][/center]\n\n[b]The clear — everything multiplies:[/b]\n• 1 line [b]100[/b] · 2 lines [b]300[/b] · 3 lines [b]500[/b] · DuoClear [b]800[/b]\n• × harmony chain: ×1.5 / ×2 / ×2.5 … up to [b]×4[/b] (chain 6)\n• × [b]2[/b] with pressure gold in the line\n• × your [b]tempo[/b] — the big lever: the same line is worth eight times as much at tempo 8 as at tempo 1\n\n[b]On top — added, nothing gets swallowed:[/b]\n• 🌬️ Stillness: [b]+20%[/b] on that exact clear (after 4 s of calm)\n• 🤝 Unison: [b]+40 × tempo[/b] instantly (both sides within 1.5 s)\n• 🪞 Resonance: [b]+12 × tempo per mirror pair[/b] · full resonance ×3\n• Soft drop +1, hard drop +2 per row\n\n[b]Example (tempo 5):[/b] double clear with gold during a ×2 harmony chain:\n300 × 2 × 2 × 5 = [b]6,000[/b] — with Stillness before it, another +1,200 on top.";

        // ---- Daily Challenge & Live-Match ----
		en["neu in {0}h {1:D2}m"] = "new in {0}h {1:D2}m";
		// Four placeholders: tries left, tries total, hours and zero-padded minutes, e.g. 2, 3, 5
		// and 4 give "2/3 tries left · 5h 04m".
		en["{0}/{1} Versuche übrig · {2}h {3:D2}m"] = "{0}/{1} tries left · {2}h {3:D2}m";
		en["Versuche verbraucht · neu in {0}h {1:D2}m"] = "No tries left · new in {0}h {1:D2}m";
		en["Daily Challenge"] = "Daily Challenge";
		en["HEUTIGES TAGESZIEL"] = "TODAY'S OBJECTIVE";
		// Two lines: the shared pieces and goal, then what counts for the leaderboard and for the
		// community goal.
		en["Weltweit spielen heute ALLE mit denselben Steinen und demselben Ziel.\nDein bester Lauf zählt für die Bestenliste — und jede Linie fürs Community-Ziel."] = "Everyone worldwide plays with the same pieces and the same objective today.\nYour best run counts for the leaderboard — and every line feeds the community goal.";
		en["Noch {0} von {1} Versuchen übrig · {2}"] = "{0} of {1} tries left · {2}";
		en["Bereit — los!"] = "Ready — go!";
		en["✔ GESCHAFFT"] = "✔ DONE";
		// {0} players cleared out of {1}, e.g. "Cleared today: 1,204 of 3,000 players" only if the
		// numbers arrive already formatted, since both are plain {n}.
		en["🌍 Heute geschafft: {0} von {1} Spielern"] = "🌍 Cleared today: {0} of {1} players";
		en["🌍 Sei heute unter den Ersten!"] = "🌍 Be among today's first!";
		en["Online spielen"] = "Play online";
		// The value adds a lightning emoji. The fairness rules (at most 3 pauses of 60 s, 2
		// minutes away = forfeit) match the ~2 minutes in the rejoin texts.
		en["LIVE-MATCH: Ihr spielt GLEICHZEITIG mit denselben Steinen\nund seht live die Punkte des anderen — wer am Ende mehr hat, gewinnt.\nEiner erstellt das Match und gibt den Code weiter (Discord, WhatsApp ...).\n⏸️ Fairness: max. 3 Pausen à 60 s · 2 Min. weg = Sieg durch Aufgabe."] = "⚡ LIVE MATCH: You play AT THE SAME TIME with the same pieces\nand see each other's score live — whoever has more at the end wins.\nOne player creates the match and shares the code (Discord, WhatsApp ...).\n⏸️ Fairness: max. 3 pauses of 60 s · gone for 2 min = win by forfeit.";
		en["Online-Funktionen sind in den Einstellungen (Datenschutz) deaktiviert."] = "🔒 Online features are disabled in Settings (privacy).";
		en["Live-Match erstellen"] = "Create live match";
		en["Erstelle Match auf dem Server..."] = "Creating match on the server...";
		en["❌ Server nicht erreichbar — später erneut versuchen."] = "❌ Server unreachable — please try again later.";
		en["Code (z. B. K7KWX)"] = "Code (e.g. K7KWX)";
		en["Beitreten"] = "Join";
		// The 5-character rule matches the group-room code message and the five-letter sample code
		// above it.
		en["Der Match-Code hat 5 Zeichen."] = "The match code has 5 characters.";
		en["Trete bei..."] = "Joining...";
		en["❌ Match nicht gefunden, schon voll oder vorbei."] = "❌ Match not found, already full, or over.";
		en["Offene Duelle & Challenge-Codes (zeitversetzt)"] = "Open duels & challenge codes (asynchronous)";
		en["Live-Match Lobby"] = "Live match lobby";
		en["Verlassen"] = "Leave";
		en["Match-Code (weitergeben!):"] = "Match code (share it!):";
		en["Warte auf Mitspieler..."] = "Waiting for your opponent...";
		en["Verbunden — gleich geht's los."] = "Connected — starting soon.";
		en["BEREIT!"] = "READY!";
		en["Das Match ist bereits gestartet — zu spät dran."] = "The match has already started — too late.";
		en["START IN {0}..."] = "STARTING IN {0}...";
		en["Warte auf Mitspieler... Code weitergeben!"] = "Waiting for your opponent... share the code!";
		// {0} is the opponent's name, e.g. "✔ You are ready — waiting for …". The two following
		// entries insert the same name.
		en["✔ Du bist bereit — warte auf {0}..."] = "✔ You are ready — waiting for {0}...";
		en["🎮 {0} ist BEREIT — drück den Knopf!"] = "🎮 {0} is READY — hit the button!";
		en["🎮 {0} ist da! Beide auf BEREIT drücken."] = "🎮 {0} joined! Both press READY.";
		en["Gegner"] = "Opponent";
		en["Offenes Live-Match gefunden!"] = "Open live match found!";
		en["Später entscheiden"] = "Decide later";
		// A variant of the restorable-board text for a board that cannot be restored. It uses the
		// same three placeholders, with {0} twice, and keeps the ~2-minute forfeit rule.
		en["Gegen {0} läuft noch ein Match — Stand: Du {1:N0} : {2:N0}.\n\nDein Brett ging beim Schließen verloren (Wiederherstellung\nkommt in einer späteren Alpha). Tust du nichts, gewinnt {0}\nnach ~2 Minuten Abwesenheit durch Aufgabe."] = "A match against {0} is still running — score: you {1:N0} : {2:N0}.\n\nYour board was lost when the game closed (restore is coming\nin a later alpha). If you do nothing, {0} wins by forfeit\nafter ~2 minutes of absence.";
		en["Jetzt aufgeben (fair beenden)"] = "Forfeit now (end it fairly)";

        // ---- Updates, Version, UI-Größe ----
		en["⬆️ Updates\nNach neuer Version suchen"] = "⬆️ Updates\nCheck for a new version";
		en["Version & Updates"] = "Version & updates";
		en["ℹ️ Version"] = "ℹ️ Version";
		// The "v" before {0} is literal, so "1.4.2" gives "Installed: v1.4.2". The version-support
		// message further down builds both versions the same way.
		en["Installiert: v{0}"] = "Installed: v{0}";
		en["Server-Stand: (noch nicht geprüft — Online nötig)"] = "Server status: (not checked yet — requires online)";
		// {0} is the version and {1} a following text. One of the two suffix entries just below
		// ("— ⬆️ update available!" or "— ✅ you are up to date") carries its own leading dash.
		en["Aktuelle Alpha: v{0} {1}"] = "Latest alpha: v{0} {1}";
		en["— ⬆️ Update verfügbar!"] = "— ⬆️ update available!";
		en["— ✅ du bist aktuell"] = "— ✅ you are up to date";
		en["⬇️ Neueste Version herunterladen"] = "⬇️ Download the latest version";
		en["📋 Versionsinfo kopieren (für Bug-Reports)"] = "📋 Copy version info (for bug reports)";
		en["📋 Kopiert!"] = "📋 Copied!";
		en["🔎 UI-Größe:"] = "🔎 UI size:";
		en["Automatisch (empfohlen)"] = "Automatic (recommended)";
		en["⏳ Alpha abgelaufen"] = "⏳ Alpha expired";
		en["Beenden"] = "Quit";
		// {0} is the day count, e.g. 30 gives "more than 30 days old". The newline splits the
		// notice from the download request.
		en["Diese Alpha-Version ist über {0} Tage alt und abgelaufen.\nBitte lade die aktuelle Version — die Alpha entwickelt sich schnell weiter!"] = "This alpha build is more than {0} days old and has expired.\nPlease grab the current version — the alpha evolves quickly!";
		en["Danke fürs Testen! 💙"] = "Thanks for testing! 💙";
		en["⏳ Diese Alpha läuft in {0} Tagen ab"] = "⏳ This alpha expires in {0} days";
		// Two versions, each after a literal "v": the installed one and the server's minimum.
		en["Diese Version (v{0}) wird vom Server nicht mehr unterstützt (mindestens: v{1})."] = "This version (v{0}) is no longer supported by the server (minimum: v{1}).";
		en["⬆️ Neue Alpha v{0} verfügbar!"] = "⬆️ New alpha v{0} available!";
		en["Frag nach dem neuen ZIP — oder bald bequem über itch.io."] = "Ask for the fresh ZIP — or soon conveniently via itch.io.";
		en["Anklicken: Download-Seite öffnen"] = "Click to open the download page";

        // ---- Onboarding-Übersichtsseite ----
		en["🎓 Zum ersten Mal hier?"] = "🎓 First time here?";
		en["🚀 Direkt losspielen"] = "🚀 Play right away";
		// The onboarding text promises about 3 minutes and 6 tasks. The tutorial buttons nearby
		// use the same "recommended" wording.
		en["DuoFall spielt sich anders als alles, was du kennst:\nZWEI Felder, EINE wandernde Mittellinie.\n\nDas Tutorial führt dich in ~3 Minuten mit 6 kleinen\nAufgaben hinein — sehr empfohlen für den ersten Lauf!"] = "DuoFall plays differently from anything you know:\nTWO fields, ONE wandering middle line.\n\nThe tutorial takes ~3 minutes and walks you in with\n6 small tasks — highly recommended for your first run!";
		en["🎓 Tutorial starten (empfohlen)"] = "🎓 Start tutorial (recommended)";

    }
}
