/*
 * Records a regime classification with its change and volatility inputs, the count of valid price
 * points, the time span covered and whether that history suffices for the 7-day and 30-day
 * windows.
 */
namespace LPGuardians.Models;

public sealed class PoolMarketRegimeAnalysisSnapshot
{
    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public MarketRegime Regime { get; init; }

    public int ConfidenceScore { get; init; }

    /// <summary>
    /// Text fields default to empty, unlike the French defaults in MarketRegimeAnalysisSnapshot,
    /// and there is no reliability check here.
    /// </summary>
    public string Summary { get; init; } = string.Empty;

    public string Explanation { get; init; } = string.Empty;

    public decimal? Change24hPercent { get; init; }

    public decimal? Change7dPercent { get; init; }

    public decimal? Change30dPercent { get; init; }

    public decimal? Volatility7dPercent { get; init; }

    public int ValidPricePointCount { get; init; }

    public TimeSpan Coverage { get; init; }

    public bool HasSufficient7dHistory { get; init; }

    public bool HasSufficient30dHistory { get; init; }
}
