/// <summary>
/// Score limits a run may claim.
/// </summary>
public static class ScoreValidation
{
    /// <summary>Highest score counted for a run; bests above it are capped to it.</summary>
    public const int MaxScoreAllowed = 9_999_999;
}
