namespace DuoBlock2.Logic.Core
{
    /// <summary>
    /// Der Spielzustand unter dem Namen, den Main.cs importiert: dieselben Werte wie das globale
    /// <see cref="global::GameState"/> aus Enums.cs, damit beide Schreibweisen an derselben
    /// Eigenschaft (<c>GameManager.CurrentState</c>) zusammenpassen.
    /// </summary>
    public static class GameState
    {
        public const global::GameState Menu = global::GameState.Menu;
        public const global::GameState Playing = global::GameState.Playing;
        public const global::GameState Paused = global::GameState.Paused;
        public const global::GameState GameEnded = global::GameState.GameEnded;
    }
}
