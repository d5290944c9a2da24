using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Drehversuche ändern das Tetromino nur bei Erfolg; scheitern alle Tests, bleiben Rotation und
/// Position unverändert.
/// </summary>
public static class DuoBlockRotation
{
   // Rotation an Dual System anpassen (SRS-konform mit Duo-Block-Erweiterungen)
   public static bool TryRotate(Tetromino tetromino, GameBoard board, bool clockwise, bool isTopArea)
   {
       if (tetromino == null)
           return false;
       
       int currentRotation = tetromino.Rotation;
       // Gegen den Uhrzeigersinn wird +3 statt -1 addiert, damit das Ergebnis bei Rotation 0 nicht
       // negativ wird (0 → 3).
       int newRotation = clockwise 
           ? (currentRotation + 1) % 4 
           : (currentRotation + 3) % 4;  // -1 mod 4
       
       // Test Rotation ohne Kick
       if (TestRotation(tetromino, board, newRotation, Vector2I.Zero, isTopArea))
       {
           tetromino.Rotation = newRotation;
           tetromino.UpdateShape();
           return true;
       }
       
       // Kicks testen basierend auf Tetromino-Typ
       var kicks = GetKickOffsets(tetromino.Type, currentRotation, newRotation);
       
       // Die Reihenfolge der Kicks ist die Priorität: der erste passende Versatz gewinnt, spätere
       // werden nicht mehr geprüft.
       foreach (var kick in kicks)
       {
           if (TestRotation(tetromino, board, newRotation, kick, isTopArea))
           {
               tetromino.Rotation = newRotation;
               // Die Position wird um den Kick verschoben, bevor die Form neu berechnet wird,
               // damit sie exakt der getesteten Klon-Lage entspricht.
               tetromino.Position += kick;
               tetromino.UpdateShape();
               return true;
           }
       }
       
       return false;
   }
   
   private static bool TestRotation(Tetromino tetromino, GameBoard board, int rotation, Vector2I offset, bool isTopArea)
   {
       // Kopie erstellen zum Testen
       Tetromino rotatedTetromino = tetromino.Clone();
       rotatedTetromino.Rotation = rotation;
       rotatedTetromino.Position = tetromino.Position + offset;
       rotatedTetromino.UpdateShape();
       
       // Prüfen ob Platzierung gültig für den Bereich
       if (isTopArea)
           return board.CanPlaceInTopArea(rotatedTetromino, rotatedTetromino.Position);
       else
           return board.CanPlaceInBottomArea(rotatedTetromino, rotatedTetromino.Position);
   }
   
   // Kick-Offsets nach SRS mit Duo-Block-Anpassungen
   private static List<Vector2I> GetKickOffsets(TetrominoType type, int fromRotation, int toRotation)
   {
       var offsets = new List<Vector2I>();
       
       // I-Block hat andere Kicks
       if (type == TetrominoType.I)
       {
           // Für den I-Block gibt es nur Kicks in diesen vier Richtungswechseln; alle anderen
           // Übergänge (etwa 1 → 0) liefern eine leere Liste, dort zählt nur die Drehung ohne
           // Kick.
           if ((fromRotation == 0 && toRotation == 1) || (fromRotation == 2 && toRotation == 3))
           {
               offsets.AddRange(new[] { 
                   new Vector2I(-1, 0), new Vector2I(-2, 0), 
                   new Vector2I(1, 0), new Vector2I(0, -1) 
               });
           }
           else if ((fromRotation == 1 && toRotation == 2) || (fromRotation == 3 && toRotation == 0))
           {
               offsets.AddRange(new[] { 
                   new Vector2I(1, 0), new Vector2I(2, 0), 
                   new Vector2I(-1, 0), new Vector2I(0, 1) 
               });
           }
       }
       else if (type != TetrominoType.O) // O-Block braucht keine Kicks
       {
           // Standard Kicks für andere Tetrominos
           offsets.AddRange(new[] { 
               new Vector2I(-1, 0), new Vector2I(1, 0), 
               new Vector2I(0, -1), new Vector2I(-1, -1), 
               new Vector2I(1, -1) 
           });
       }
       
       return offsets;
   }
   
   // Dual-System spezifische Rotation
   public static bool TryDualRotate(Tetromino tetromino, GameBoard board, bool clockwise, bool isTopArea)
   {
       // Standard-Rotation versuchen
       if (TryRotate(tetromino, board, clockwise, isTopArea))
           return true;
           
       // Dual-spezifische Kicks testen
       return TryDualSpecificKicks(tetromino, board, clockwise, isTopArea);
   }
   
   /// <summary>
   /// Diese Kicks kommen erst zum Zug, nachdem die normale Drehung samt Standard-Kicks gescheitert
   /// ist. Sie verschieben um zwei Zeilen von der Mittellinie weg: oben negatives Y, unten
   /// positives Y.
   /// </summary>
   private static bool TryDualSpecificKicks(Tetromino tetromino, GameBoard board, bool clockwise, bool isTopArea)
   {
       var dualKicks = new List<Vector2I>();
       
       if (isTopArea)
       {
           // Im oberen Bereich: von der Mittellinie weg nach oben kicken
           dualKicks.AddRange(new[] {
               new Vector2I(0, -2),   // 2 nach oben
               new Vector2I(-1, -2),  // Diagonal
               new Vector2I(1, -2)
           });
       }
       else
       {
           // Im unteren Bereich: von der Mittellinie weg kicken
           dualKicks.AddRange(new[] {
               new Vector2I(0, 2),    // 2 nach unten (weg von der Mitte)
               new Vector2I(-1, 2),   // Diagonal
               new Vector2I(1, 2)
           });
       }
       
       // Die Zielrotation wird hier neu berechnet; dass TryRotate zuvor gescheitert ist, heißt,
       // dass tetromino.Rotation noch der Ausgangswert ist.
       int currentRotation = tetromino.Rotation;
       int newRotation = clockwise 
           ? (currentRotation + 1) % 4 
           : (currentRotation + 3) % 4;
       
       foreach (var kick in dualKicks)
       {
           if (TestRotation(tetromino, board, newRotation, kick, isTopArea))
           {
               tetromino.Rotation = newRotation;
               tetromino.Position += kick;
               tetromino.UpdateShape();
               GD.Print($"Dual-specific kick successful: {kick}");
               return true;
           }
       }
       
       return false;
   }
   
   // Rotation in kritischen Situationen
   public static bool IsNearMiddleLine(Tetromino tetromino, GameBoard board)
   {
       foreach (var cell in tetromino.GetOccupiedCells())
       {
           // Als nahe gilt jede belegte Zelle bis zu zwei Zeilen über oder unter der Mittellinie,
           // inklusive.
           if (Math.Abs(cell.Y - board.MiddleLine) <= 2)
               return true;
       }
       return false;
   }
   
   // Prüft ob eine Rotation sicher ist (Abstand zu Rand und Mittellinie)
   public static bool IsSafeRotation(Tetromino tetromino, GameBoard board, bool isTopArea)
   {
       var occupiedCells = tetromino.GetOccupiedCells();
       
       foreach (var cell in occupiedCells)
       {
           // Prüfe Randabstand
           if (cell.X < 2 || cell.X >= 11)
               return false;
               
           // Im Top-Bereich: Abstand über der Mittellinie
           if (isTopArea && cell.Y > board.MiddleLine - 2)
               return false;
               
           // Im Bottom-Bereich: Abstand unter der Mittellinie
           if (!isTopArea && cell.Y <= board.MiddleLine + 2)
               return false;
       }
       
       return true;
   }
}
