/*
 * Tracks a saved progress tower of ordered floors, each with a test run on a finished game's
 * snapshot and an optional statistics service. State loads lazily from a JSON file the first time
 * any member calls EnsureLoaded, with CurrentFloor at -1 meaning not yet loaded. At game end,
 * Evaluate tests floors starting at CurrentFloor and climbs up to three in a row while the tests
 * pass. It then saves and keeps those climbs for one later ConsumeRecentClimbs call.
 * SetServerExpansions can only raise the unlocked expansion count, which appends expansion floors
 * to the active list, and titles come from comparing CurrentFloor with a milestone table.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Duo-Turm — der Sog-Layer: ein Turm aus Etagen. Jede Partie, die neue
/// Etagen erreicht (Punkte/Linien/Harmonien/Takt/Duo-Wert), steigt bis zu
/// drei Stockwerke hoch — Etagen-Titel für die UI.
/// </summary>
public static class DuoTowerManager
{
   // Basis-Etagen + ein geshippter Anbau. Weitere Anbauten werden vom Server
   // freigeschaltet; die Freigabe wird gespeichert.
   public const int AvailableExpansions = 1;

   /// <summary>
   /// Values from one finished game that the floor tests read; nothing in this class fills them.
   /// </summary>
   public class GameSnapshot
   {
      public int Score;
      public int Lines;
      public int Takt;
      public int DuoWert;
      public float BalanceAvg;
      public int HarmonicClears;
      public int MaxHarmonieStreak;
      public int KeystoneClears;
      public float MaxSpeedSeconds; // Sekunden in Folge auf Takt 21
      public GameMode Mode;
   }

   public class Floor
   {
      public string Icon;
      public string Title;
      /// <summary>
      /// Tests for lifetime totals use s?., so a null stats service gives a null int? and the
      /// comparison is false, leaving that floor unreached.
      /// </summary>
      public Func<GameSnapshot, UserStatisticsService, bool> Check;
      public Floor(string icon, string title, Func<GameSnapshot, UserStatisticsService, bool> check) { Icon = icon; Title = title; Check = check; }
   }

   // Etage 1 ist dein erstes Spiel (Onboarding) — der Turm wächst mit den
   // Partien über die ganze Session.
   private static readonly List<Floor> BaseFloors = new List<Floor>
   {
      new Floor("🏁", "Beende dein erstes Spiel", (g, s) => true),
      new Floor("🏁", "Kläre 5 Linien in einer Partie", (g, s) => g.Lines >= 5),
      new Floor("🎵", "Schaffe deine erste Harmonie", (g, s) => g.HarmonicClears >= 1),
      new Floor("🥁", "Erreiche Takt 3", (g, s) => g.Takt >= 3),
      new Floor("🏁", "Erziele 5.000 Punkte in einer Partie", (g, s) => g.Score >= 5000),
      new Floor("🤝", "Beide Welten: 4 Linien + 1 Harmonie in einer Partie", (g, s) => g.Lines >= 4 && g.HarmonicClears >= 1),
      new Floor("⚖️", "Duo-Wert 300+ in einer Partie", (g, s) => g.DuoWert >= 300),
      new Floor("🏁", "Kläre 12 Linien in einer Partie", (g, s) => g.Lines >= 12),
      new Floor("🎵", "3 Harmonien in einer Partie", (g, s) => g.HarmonicClears >= 3),
      new Floor("🥁", "Erreiche Takt 5", (g, s) => g.Takt >= 5),
      new Floor("🏁", "100 Linien insgesamt", (g, s) => s?.GetStat<int>("total_lines_cleared", 0) >= 100),
      new Floor("⚖️", "Balance-Disziplin: ⌀-Differenz unter 2,5 halten", (g, s) => g.DuoWert > 0 && g.BalanceAvg < 2.5f),
      new Floor("🎵", "Harmonie-Kette ×2", (g, s) => g.MaxHarmonieStreak >= 2),
      new Floor("🏁", "Erziele 20.000 Punkte in einer Partie", (g, s) => g.Score >= 20000),
      new Floor("🎵", "4 Harmonien in einer Partie", (g, s) => g.HarmonicClears >= 4),
      new Floor("⚖️", "Duo-Wert 450+ in einer Partie", (g, s) => g.DuoWert >= 450),
      new Floor("🥁", "Erreiche Takt 8", (g, s) => g.Takt >= 8),
      new Floor("🏁", "Spiele eine Daily Challenge zu Ende", (g, s) => g.Mode == GameMode.DailyChallenge),
      new Floor("🎵", "5 Harmonien in einer Partie", (g, s) => g.HarmonicClears >= 5),
      new Floor("🏁", "Kläre 25 Linien in einer Partie", (g, s) => g.Lines >= 25),
      new Floor("⚖️", "Balance-Disziplin: ⌀-Differenz unter 1,8", (g, s) => g.DuoWert > 0 && g.BalanceAvg < 1.8f),
      new Floor("⚖️", "Duo-Wert 500+ bei 15+ Linien", (g, s) => g.DuoWert >= 500 && g.Lines >= 15),
      new Floor("🎵", "Harmonie-Kette ×3", (g, s) => g.MaxHarmonieStreak >= 3),
      new Floor("🏁", "500 Linien insgesamt", (g, s) => s?.GetStat<int>("total_lines_cleared", 0) >= 500),
      new Floor("⚖️", "Duo-Wert 600+ in einer Partie", (g, s) => g.DuoWert >= 600),
      new Floor("🥁", "Erreiche Takt 12", (g, s) => g.Takt >= 12),
      new Floor("🏁", "Erziele 75.000 Punkte in einer Partie", (g, s) => g.Score >= 75000),
      new Floor("🎵", "Harmonie-Kette ×4", (g, s) => g.MaxHarmonieStreak >= 4),
      new Floor("🎵", "8 Harmonien in einer Partie", (g, s) => g.HarmonicClears >= 8),
      new Floor("⚖️", "Meister-Etage: Duo-Wert 800+", (g, s) => g.DuoWert >= 800),
   };
   // Anbau 1
   private static readonly List<Floor> ExpansionPack1 = new List<Floor>
   {
      new Floor("🏁", "Kläre 35 Linien in einer Partie", (g, s) => g.Lines >= 35),
      new Floor("🥁", "Erreiche Takt 15", (g, s) => g.Takt >= 15),
      new Floor("🎵", "7 Harmonien in einer Partie", (g, s) => g.HarmonicClears >= 7),
      new Floor("⚖️", "Balance-Disziplin: ⌀-Differenz unter 1,4", (g, s) => g.DuoWert > 0 && g.BalanceAvg < 1.4f),
      new Floor("🎵", "Goldene Serie: Harmonie-Kette ×4 + Duo-Wert 500", (g, s) => g.MaxHarmonieStreak >= 4 && g.DuoWert >= 500),
      new Floor("🏁", "Erziele 150.000 Punkte in einer Partie", (g, s) => g.Score >= 150000),
      new Floor("🎵", "Harmonie-Kette ×5", (g, s) => g.MaxHarmonieStreak >= 5),
      new Floor("🏁", "2.000 Linien insgesamt", (g, s) => s?.GetStat<int>("total_lines_cleared", 0) >= 2000),
      new Floor("⚖️", "Duo-Wert 700+ bei Takt 10+", (g, s) => g.DuoWert >= 700 && g.Takt >= 10),
      new Floor("🗼", "Anbau-Krone: Duo-Wert 900+", (g, s) => g.DuoWert >= 900),
      new Floor("⚡", "Erreiche MAX SPEED (Takt 21)", (g, s) => g.Takt >= 21),
      new Floor("⚡", "Halte MAX SPEED 3 Minuten in einer Partie", (g, s) => g.MaxSpeedSeconds >= 180f),
   };
   // Freigeschaltete Anbauten — Etagen DAHINTER sind noch gesperrt.
   public static int UnlockedExpansions { get; private set; } = 0;

   public static IReadOnlyList<Floor> Floors
   {
      // Returns the current active list instance, which RebuildActiveFloors replaces rather than
      // changes in place.
      get { EnsureLoaded(); return _activeFloors; }
   }

   /// <summary>Serverseitige Freigabe von Anbauten.</summary>
   public static void SetServerExpansions(int count)
   {
      // Loading first makes sure the saved expansion count is read before it is compared, so a
      // later load cannot overwrite the raised value.
      EnsureLoaded();
      // Requests are clamped to 0..AvailableExpansions and can never lower the count, e.g. a
      // request of 5 becomes 1, and does nothing if 1 is already unlocked.
      count = Mathf.Clamp(count, 0, AvailableExpansions);
      if (count <= UnlockedExpansions) return;
      UnlockedExpansions = count;
      RebuildActiveFloors();
      Save(); // Freigabe überlebt Neustarts
      GD.Print($"🗼 Duo-Turm: Anbau {count} von der Community freigeschaltet!");
   }

   private static void RebuildActiveFloors()
   {
      // Copies BaseFloors so that AddRange never grows the static base list.
      _activeFloors = new List<Floor>(BaseFloors);
      if (UnlockedExpansions >= 1) _activeFloors.AddRange(ExpansionPack1);
   }
   private static List<Floor> _activeFloors;

   // Etagen-Titel für deinen Lauf im Anbau.
   private static readonly (int floor, string title)[] TitleMilestones =
   {
      (5, "Balancierer"), (10, "Harmoniker"), (15, "Taktgeber"),
      (20, "Baumeister"), (25, "Resonanzmeister"),
      (30, "Duo-Meister"), (40, "Wolkenschreiter"), (42, "Tempo-Legende"),
   };

   public static string CurrentTitle
   {
      get
      {
         EnsureLoaded();
         // The milestones are ascending, so the last one reached wins, e.g. CurrentFloor 22 gives
         // "Baumeister", and below floor 5 the title is an empty string.
         string t = "";
         foreach (var m in TitleMilestones)
            if (CurrentFloor >= m.floor) t = m.title;
         return t;
      }
   }

   /// <summary>Etagen-Titel genau an einer Etage.</summary>
   public static string TitleForFloor(int floorNumber)
   {
      foreach (var m in TitleMilestones)
         if (m.floor == floorNumber) return m.title;
      return "";
   }

   // ------------------------------------------------------------- Lauf-State

   public static int CurrentFloor { get; private set; } = -1;
   /// <summary>
   /// CurrentFloor is the index of the next unclimbed floor, so it also counts the floors done.
   /// </summary>
   public static int FloorsDone { get { EnsureLoaded(); return CurrentFloor; } }
   public static int TotalFloors => Floors.Count;

   public static Floor NextFloor
   {
      // Null once every active floor is climbed.
      get { EnsureLoaded(); return CurrentFloor >= Floors.Count ? null : Floors[CurrentFloor]; }
   }

   private const string SavePath = "user://duo_tower.json";

   private static void EnsureLoaded()
   {
      // The -1 start value means that setting CurrentFloor to 0 here makes every later call return
      // at once, even if the file is missing or unreadable.
      if (CurrentFloor >= 0) return; // bereits geladen/gesetzt
      CurrentFloor = 0;
      RebuildActiveFloors();
      if (!FileAccess.FileExists(SavePath)) return;
      using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Read);
      if (file == null) return;
      var result = Json.ParseString(file.GetAsText());
      if (result.VariantType != Variant.Type.Dictionary) return;
      var data = result.AsGodotDictionary();
      if (data.TryGetValue("expansions", out var ex))
      {
         // Godot's JSON parser reads numbers as doubles, so the value is cast back to int and
         // clamped.
         UnlockedExpansions = Mathf.Clamp((int)ex.AsDouble(), 0, AvailableExpansions);
         RebuildActiveFloors();
      }
      // This must come after reading expansions, because the clamp uses the active floor count: a
      // saved floor of 35 would be cut to 30 if the expansion floors were not appended yet.
      if (data.TryGetValue("floor", out var f))
         CurrentFloor = Mathf.Clamp((int)f.AsDouble(), 0, _activeFloors.Count);
   }

   private static void Save()
   {
      using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);
      // If the file cannot be opened, progress stays only in memory.
      if (file == null) return;
      var data = new Godot.Collections.Dictionary { ["floor"] = CurrentFloor, ["expansions"] = UnlockedExpansions };
      file.StoreString(Json.Stringify(data));
   }

   /// <summary>
   /// Prüft am Spielende, ob der Run eine oder mehrere neue Etagen erreicht hat
   /// (pro Partie max. 3 Etagen hoch). Liefert die aufgestiegenen Etagen in der
   /// Reihenfolge.
   /// </summary>
   private const int MaxClimbsPerGame = 3;

   /// <summary>
   /// Holds the climbs from the most recent Evaluate that climbed at least once; an Evaluate with
   /// no climbs leaves it unchanged.
   /// </summary>
   private static readonly List<(string icon, string title)> _recentClimbs = new List<(string, string)>();

   public static List<(string icon, string title)> Evaluate(GameSnapshot game, UserStatisticsService stats)
   {
      EnsureLoaded();
      var climbed = new List<(string icon, string title)>();
      // Climbing stops at the first failing floor or after three climbs. Example: starting at
      // floor 0, a game with 6 lines and 1 harmony passes floors 0, 1 and 2, then stops at the
      // cap, so "Takt 3" is only tested next game.
      while (CurrentFloor < Floors.Count && climbed.Count < MaxClimbsPerGame)
      {
         Floor floor = Floors[CurrentFloor];
         bool ok;
         // A test that throws counts as a failure and ends the climb for this game.
         try { ok = floor.Check(game, stats); }
         catch { ok = false; }
         if (!ok) break;
         climbed.Add((floor.Icon, floor.Title));
         CurrentFloor++;
         // Logged after the increment, so the floor number shown starts at 1.
         GD.Print($"🗼 Duo-Turm: Etage {CurrentFloor}/{Floors.Count} erklommen — {floor.Title}");
      }
      if (climbed.Count > 0)
      {
         // Writes the file only when progress changed.
         Save();
         _recentClimbs.Clear();
         _recentClimbs.AddRange(climbed);
      }
      return climbed;
   }

   /// <summary>Etagen, die der lokale Turm zuletzt frisch erklommen hat.
   /// Danach leeren.</summary>
   public static List<(string icon, string title)> ConsumeRecentClimbs()
   {
      // Copies the list before clearing it, so each batch of climbs is handed out only once.
      var result = new List<(string, string)>(_recentClimbs);
      _recentClimbs.Clear();
      return result;
   }
}
