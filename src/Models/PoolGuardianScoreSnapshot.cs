/*
 * Pairs a discovered pool with its overall score, verdict and component scores, plus lists of
 * strength and risk texts.
 */
namespace LPGuardians.Models;

public sealed class PoolGuardianScoreSnapshot
{
    public PoolDiscoverySnapshot Pool { get; init; } = new();

    /// <summary>
    /// Defaults to true, so a pool counts as matching unless set otherwise.
    /// </summary>
    public bool MatchesTargetToken { get; init; } = true;

    public int Score { get; init; }

    public PoolGuardianVerdict Verdict { get; init; }

    public int LiquidityScore { get; init; }

    public int ActivityScore { get; init; }

    public int FeeObservationScore { get; init; }

    public int CapitalFitScore { get; init; }

    public int DataQualityScore { get; init; }

    /// <summary>
    /// Both lists default to empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> Strengths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Risks { get; init; } = Array.Empty<string>();

    public string Summary { get; init; } = string.Empty;
}
