using Godot;

public struct MountainPoint {
	public Vector2 Position { get; set; }   // position abstraite de base
	public float   Height { get; set; }     // hauteur en unités "élevées"
	public float   Noise { get; set; }      // micro‑relief pour le crénelage local
}

/// <summary>
/// Being a struct, each copy of a layer still shares the same Points array, so point edits made
/// through one copy show in every copy.
/// </summary>
public struct MountainLayer {
	public string Name { get; set; }
	public float  Parallax { get; set; }    // facteur de parallaxe horizontale/verticale
	public float  BaseHeight { get; set; }  // décalage vertical de toute la couche
	public float  Roughness { get; set; }   // amplitude du bruit secondaire
	public float  Scale { get; set; }       // échelle des sommets (1 = largeur écran, 2 = double…)
	public Color  BaseColor { get; set; }   // mid‑tone de la montagne
	public Color  ShadowColor { get; set; } // couleur des ombres
	public MountainPoint[] Points { get; set; }
}

/// <summary>
/// As a value type, changing a copy read from a property or list leaves the stored layer unchanged;
/// write the whole struct back.
/// </summary>
public struct CloudLayer {
	public Vector2 Position { get; set; }
	public Vector2 Size { get; set; }
	public Color   Color { get; set; }
	public float   Speed { get; set; }
	public float   Alpha { get; set; }
}
