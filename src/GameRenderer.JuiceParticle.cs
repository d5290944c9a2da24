using Godot;

public partial class GameRenderer : Control
{
    // One display-only particle for clear and impact effects.
    private struct JuiceParticle
    {
        public Vector2 Pos;
        public Vector2 Vel;
        /// <summary>
        /// Life counts down toward zero, with MaxLife as its starting value.
        /// </summary>
        public float Life;
        public float MaxLife;
        public float Size;
        public Color Col;
        public bool PullToLine;
    }
}
