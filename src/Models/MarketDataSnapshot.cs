/*
 * Carries a reference price and its recent change and volatility figures from a named source, with
 * two computed checks on which inputs are present.
 */
namespace LPGuardians.Models;

public sealed class MarketDataSnapshot
{
    public decimal? ReferencePrice { get; init; }
    public string ReferenceSymbol { get; init; } = string.Empty;
    public string SourceName { get; init; } = string.Empty;
    public decimal? Change24hPercent { get; init; }
    public decimal? Change7dPercent { get; init; }
    public decimal? Change30dPercent { get; init; }
    public decimal? Volatility7dPercent { get; init; }
    public DateTimeOffset? LastUpdatedUtc { get; init; }
    public bool IsLive { get; init; }
    public bool HasReferencePrice => ReferencePrice.HasValue;

    /// <summary>
    /// True only when the 7-day change, 30-day change and 7-day volatility are all present; the
    /// 24-hour change is not required.
    /// </summary>
    public bool HasRegimeInputs =>
        Change7dPercent.HasValue &&
        Change30dPercent.HasValue &&
        Volatility7dPercent.HasValue;
}
