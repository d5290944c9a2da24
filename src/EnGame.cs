using System.Collections.Generic;

/// <summary>
/// English texts for the in-run screens (HUD, game over, pause, tutorial, replay playback, discovery
/// cards), keyed by the exact German source text.
/// </summary>
public static class EnGame
{
    public static void Register(Dictionary<string, string> en)
    {
    }
}
