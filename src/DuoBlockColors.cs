using Godot;
using System;
using System.Linq;
/// <summary>
/// Zentrale Farbdefinitionen für Duo Block
/// </summary>
public static class DuoBlockColors
{
   // Standard Duo Block Farben
   public static readonly Godot.Color IBlock = new Godot.Color(0.88f, 0.28f, 0.70f, 1.0f);     // #E048B0 I-Block (Cyan → Duo Pink)
   public static readonly Godot.Color OBlock = new Godot.Color(0.95f, 0.68f, 0.18f, 1.0f);     // #F2AC2E O-Block (Gelb → Duo Gold)
   public static readonly Godot.Color TBlock = new Godot.Color(0.15f, 0.72f, 0.70f, 1.0f);     // #26B8B2 T-Block (Lila → Duo Mint)
   public static readonly Godot.Color SBlock = new Godot.Color(0.28f, 0.45f, 0.90f, 1.0f);     // #4772E6 S-Block (Grün → Duo Blau)
   public static readonly Godot.Color ZBlock = new Godot.Color(0.55f, 0.80f, 0.30f, 1.0f);     // #8CCC4D Z-Block (Rot → Duo Grün)
   public static readonly Godot.Color JBlock = new Godot.Color(0.58f, 0.38f, 0.85f, 1.0f);     // #9461D9 J-Block (Blau → Duo Violett)
   public static readonly Godot.Color LBlock = new Godot.Color(0.97f, 0.48f, 0.34f, 1.0f);     // #F77A57 L-Block (Orange → Duo Korall)
   
   // Spezielle Blöcke
   public static readonly Godot.Color SpecialBlock = new Godot.Color(1.0f, 0.9f, 0.0f, 1.0f);  // Duo Gold Spezial
   public static readonly Godot.Color GhostBlock = new Godot.Color(1.0f, 1.0f, 1.0f, 0.3f);    // Duo Ghost
   public static readonly Godot.Color BankBlock = new Godot.Color(1.0f, 0.8f, 0.0f, 1.0f);     // Duo Gold für Bank-Blöcke
   public static readonly Godot.Color PreservationZone = new Godot.Color(0.4f, 0.8f, 1.0f, 0.5f); // Hellblaue Schutzzone
   
   // Alters-Farben
   public static readonly Godot.Color YoungAge = new Godot.Color(1.0f, 1.0f, 1.0f, 1.0f);     // Weiß für junge Blöcke
   public static readonly Godot.Color MatureAge = new Godot.Color(0.9f, 0.9f, 0.7f, 1.0f);    // Leicht gelblich
   public static readonly Godot.Color OldAge = new Godot.Color(0.7f, 0.6f, 0.4f, 1.0f);       // Bräunlich
   public static readonly Godot.Color AncientAge = new Godot.Color(0.4f, 0.3f, 0.2f, 1.0f);   // Dunkelbraun
   
   // Fusion-Farben
   public static readonly Godot.Color CrystalFusion = new Godot.Color(1.0f, 0.9f, 0.0f, 1.0f); // Kristall-Fusion (Gold)
   public static readonly Godot.Color AlloyFusion = new Godot.Color(0.8f, 0.8f, 0.9f, 1.0f);   // Legierung (Silbrig)
   public static readonly Godot.Color CompoundFusion = new Godot.Color(0.7f, 0.5f, 0.3f, 1.0f); // Verbindung (Bronzefarben)
   
   // UI-Farben
   public static readonly Godot.Color MiddleLine = new Godot.Color(1.0f, 1.0f, 0.0f, 0.7f);   // Duo Gold
   public static readonly Godot.Color TopArea = new Godot.Color(0.2f, 0.4f, 0.8f, 0.1f);       // Schwaches Duo Blau
   public static readonly Godot.Color BottomArea = new Godot.Color(0.8f, 0.4f, 0.2f, 0.1f);    // Schwaches Duo Koralle
   
   /// <summary>
   /// Holt die Standardfarbe für einen Tetromino-Typ
   /// </summary>
   public static Godot.Color GetTetrominoColor(TetrominoType type)
   {
      return type switch
      {
         TetrominoType.I => IBlock,
         TetrominoType.O => OBlock,
         TetrominoType.T => TBlock,
         TetrominoType.S => SBlock,
         TetrominoType.Z => ZBlock,
         TetrominoType.J => JBlock,
         TetrominoType.L => LBlock,
         _ => Godot.Colors.Gray
      };
   }
   
   /// <summary>
   /// Holt die Farbe für einen Spezial-Block
   /// </summary>
   public static Godot.Color GetSpecialColor(TetrominoType type)
   {
      // Spezial-Farbe hellt die Grundfarbe auf: Rot +0.2, Grün +0.1, Blau auf 80 % plus 0.2,
      // jeweils bei 1.0 gekappt; Alpha ist immer 1. Beispiel I-Block (0.88, 0.28, 0.70) ergibt
      // (1.0, 0.38, 0.76). Unbekannte Typen starten vom Grau des Fallbacks.
      Godot.Color baseColor = GetTetrominoColor(type);
      return new Godot.Color(
         Math.Min(1.0f, baseColor.R + 0.2f),
         Math.Min(1.0f, baseColor.G + 0.1f),
         Math.Min(1.0f, baseColor.B * 0.8f + 0.2f),
         1.0f
      );
   }
   
   /// <summary>
   /// Holt die Farbe basierend auf dem Alter eines Blocks
   /// </summary>
   public static Godot.Color GetAgedColor(Godot.Color baseColor, float age)
   {
      // Blöcke unter 5 Sekunden Alter behalten ihre Farbe unverändert; negative Werte landen
      // ebenfalls hier.
      if (age < 5.0f) return baseColor;
      
      // Altersfaktor berechnen
      if (age < 15.0f)
      {
         // Reift langsam
         float factor = (age - 5.0f) / 10.0f;
         // Zwischen 5 und 15 wird höchstens 30 % Richtung MatureAge gemischt; bei Alter 10 ist
         // factor 0.5, also 15 %.
         return baseColor.Lerp(MatureAge, factor * 0.3f);
      }
      else if (age < 30.0f)
      {
         // Mittleres Alter
         float factor = (age - 15.0f) / 15.0f;
         // Beim Übergang auf 15 springt die Mischung von knapp 30 % Richtung MatureAge auf 0 %
         // Richtung OldAge zurück; die Stufen sind nicht stetig.
         return baseColor.Lerp(OldAge, factor * 0.5f);
      }
      else
      {
         // Sehr alt
         float factor = Math.Min(1.0f, (age - 30.0f) / 30.0f);
         // Ab 60 Sekunden ist factor auf 1 gekappt, der Block erreicht also höchstens 70 %
         // AncientAge; bei Alter 45 sind es 35 %.
         return baseColor.Lerp(AncientAge, factor * 0.7f);
      }
   }
   
   /// <summary>
   /// Holt die Farbe für Fusion-Blöcke
   /// </summary>
   public static Godot.Color GetFusionColor(FusionBlockSystem.FusionType fusionType)
   {
      // Nicht zugeordnete Fusionstypen fallen wie bei den Tetrominos auf Grau zurück.
      return fusionType switch
      {
         FusionBlockSystem.FusionType.Crystal => CrystalFusion,
         FusionBlockSystem.FusionType.Alloy => AlloyFusion,
         FusionBlockSystem.FusionType.Compound => CompoundFusion,
         _ => Godot.Colors.Gray
      };
   }
   
   /// <summary>
   /// Erstellt einen pulsierenden Farbeffekt
   /// </summary>
   public static Godot.Color GetPulsingColor(Godot.Color baseColor, float time, float intensity = 0.2f)
   {
      // Der Faktor schwingt zwischen 1 - intensity und 1 + intensity, Periode etwa 2,09 Sekunden
      // (2π/3). Nur die aufhellende Hälfte wird bei 1.0 gekappt, Alpha bleibt unverändert.
      float pulse = (float)(Math.Sin(time * 3.0) * intensity + 1.0);
      return new Godot.Color(
         Math.Min(1.0f, baseColor.R * pulse),
         Math.Min(1.0f, baseColor.G * pulse),
         Math.Min(1.0f, baseColor.B * pulse),
         baseColor.A
      );
   }
}
